using LicenseStatsAPI.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;

namespace LicenseStatsAPI.Controllers
{
    /// <summary>
    /// All actions are POST endpoints under this prefix. Their date arguments are strings parsed
    /// with DateTime.Parse in the current culture, so unparseable input throws FormatException.
    /// </summary>
    [Route("api/1")]
    public class ApiController : Controller
    {
        private readonly IMemoryCache cache;
        private readonly Database database;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cache">DI for Cache</param>
        public ApiController(IMemoryCache cache)
        {
            // A Database is created for each controller instance and shares the injected cache.
            database = new Database(cache);
            this.cache = cache;
        }

        /// <summary>
        /// Collects data between dates, returns with linefill data format in mind.  Filterable based on params
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        [HttpPost("GetTotalLeaseCountInRangePerDay")]
        public Dictionary<string, object> GetTotalLeaseCountInRangePerDay(string start, string end, List<string> fields)
        {
            var start_date = DateTime.Parse(start);
            var end_date = DateTime.Parse(end);
            // The key is built from the raw argument strings and the field order. Equal dates
            // written differently, or the same fields in another order, get separate cache
            // entries.
            var key = string.Format("GetTotalLeaseCountInRangePerDay_{0}_{1}_{2}", start, end, string.Join(",", fields));

            var use_cache = true;
            // Only ranges that lie wholly before today are cached, since their log rows are
            // treated as final. Any range touching today or a later day is queried on every call.
            if (start_date.Date >= DateTime.Now.Date || end_date.Date >= DateTime.Now.Date)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<string, object> value_cache))
                {
                    return value_cache;
                }
            }

            // create labels list of dates and the list of datasets
            List<DateTime> labels = new List<DateTime>();
            List<Dictionary<string, object>> datasets = new List<Dictionary<string, object>>();

            // fill initial data points
            List<Dictionary<DateTime, int>> values = new List<Dictionary<DateTime, int>>();
            // Each recognised field adds one per-day dictionary in field order. Unrecognised names
            // add nothing.
            foreach (string field in fields)
            {
                switch (field)
                {
                    case "total":
                        values.Add(GetLeaseCountInRangePerDay(start, end));
                        break;
                    case "concurrent_premium":
                        values.Add(GetMaxConcurrentLeasedInRangePerDay(start, end, "Premium"));
                        break;
                    case "concurrent_runtime":
                        values.Add(GetMaxConcurrentLeasedInRangePerDay(start, end, "Runtime"));
                        break;
                }
            }

            // create range of dates between start and end dates
            for (var dt = start_date.Date; dt.Date <= end_date.Date; dt = dt.AddDays(1))
            {
                labels.Add(dt);
            }

            // for each dataset requested, fill to contenate, fill 0's where suitable
            // add labels in at the end
            foreach (var value in values)
            {
                // Every series is padded to the full label list, so all data arrays have the same
                // length as labels. For example, labels 1-3 Jan with a count only on 2 Jan give
                // [0, n, 0].
                List<int> data = new List<int>();
                
                foreach (var label in labels)
                {
                    // Labels are midnight values, matching the .Date keys the per-day helpers
                    // produce.
                    if (value.ContainsKey(label))
                    {
                        data.Add(value[label]);
                    }
                    else
                    {
                        data.Add(0);
                    }
                }

                datasets.Add(new Dictionary<string, object>()
                {
                    { "label", fields[values.IndexOf(value)] },
                    { "data", data }
                });
            }

            // create response object
            var ret = new Dictionary<string, object>()
            {
                { "labels", labels },
                { "datasets", datasets }
            };

            // if caching is available for this date range, store that
            if (use_cache)
            {
                cache.Set(key, ret);
            }

            return ret;
        }

        /// <summary>
        /// Gets the number of leases taken between the two dates, broken up into daily bins.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        [HttpPost("GetLeaseCountInRangePerDay")]
        public Dictionary<DateTime, int> GetLeaseCountInRangePerDay(string start, string end)
        {
            var start_date = DateTime.Parse(start);
            var end_date = DateTime.Parse(end);
            var key = string.Format("GetLeaseCountInRangePerDay_{0}_{1}", start, end);

            var use_cache = true;
            if (start_date.Date >= DateTime.Now.Date || end_date.Date >= DateTime.Now.Date)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<DateTime, int> value))
                {
                    return value;
                }
            }
            
            // do SQL query to read from server
            SqlCeParameter param_start = new SqlCeParameter("start", SqlDbType.DateTime) { Value = start_date };
            SqlCeParameter param_end = new SqlCeParameter("end", SqlDbType.DateTime) { Value = end_date };
            // @end is compared against the full timestamp, so a date-only end includes only rows
            // at its midnight from that day.
            DataTable dt = database.Query(
                "SELECT COUNT(*), MIN(TimeStamp) FROM LeaseLog " +
                "WHERE Action='Lease' " +
                "AND TimeStamp >= @start " +
                "AND TimeStamp <= @end " +
                "GROUP BY DATEADD(DAY, 0, DATEDIFF(DAY, 0, TimeStamp))", // does a group by by date
                new SqlCeParameter[] { param_start, param_end });

            // format data into dic
            Dictionary<DateTime, int> dic = new Dictionary<DateTime, int>();
            foreach (DataRow row in dt.Rows)
            {
                // MIN(TimeStamp) stands in for the group's day, and .Date turns it back into the
                // midnight key. Days without leases have no entry.
                DateTime dateTime = ((DateTime)row[1]).Date;
                int count = (int)row[0];
                dic[dateTime] = count;
            }

            // if caching is available for this date range, put that in cache
            if (use_cache)
            {
                cache.Set(key, dic);
            }
            
            return dic;
        }

        /// <summary>
        /// Gets the max concurrent leases in between two dates, broken up into daily bins.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        [HttpPost("GetMaxConcurrentLeasedInRangePerDay")]
        public Dictionary<DateTime, int> GetMaxConcurrentLeasedInRangePerDay(string start, string end, string licType)
        {
            var start_date = DateTime.Parse(start);
            var end_date = DateTime.Parse(end);
            var key = string.Format("GetMaxConcurrentLeasedInRangePerDay_{0}_{1}_{2}", start, end, licType);

            var use_cache = true;
            if (start_date.Date >= DateTime.Now.Date || end_date.Date >= DateTime.Now.Date)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<DateTime, int> value))
                {
                    return value;
                }
            }

            // do SQL query to read from server
            SqlCeParameter param_start = new SqlCeParameter("start", SqlDbType.DateTime) { Value = start };
            SqlCeParameter param_end = new SqlCeParameter("end", SqlDbType.DateTime) { Value = end };
            SqlCeParameter param_licType = new SqlCeParameter("licType", SqlDbType.NVarChar) { Value = licType };
            DataTable dt = database.Query(
                "SELECT TimeStamp, License, LeasedCount FROM LeaseLog " +
                "WHERE (Action='Lease' OR Action='Release') " +
                "AND TimeStamp >= @start " +
                "AND TimeStamp <= @end  " +
                "AND LicenseType = @licType " +
                "ORDER BY TimeStamp ASC",
                new SqlCeParameter[] { param_start, param_end, param_licType });

            // format data into dic
            Dictionary<DateTime, int> dic = new Dictionary<DateTime, int>();
            // Holds the latest LeasedCount per license for the current day. Their sum is the
            // number in use at that row.
            Dictionary<string, int> license_data = new Dictionary<string, int>();
            // The default DateTime marks that no day has started yet, so the first row does not
            // save an empty day.
            DateTime current_date = new DateTime();
            int max_concurrent_leased = 0;
            // rows must be in ordered by TimeStamp to come across a 'Release' where the total concurrent in use is not immediately evident
            foreach (DataRow row in dt.Rows)
            {
                DateTime dateTime = (DateTime)row["TimeStamp"];
                string license = (string)row["License"];
                int leasedCount = (int)row["LeasedCount"];
                
                if (current_date != dateTime.Date)
                {
                    // save previous days data
                    if (current_date != new DateTime())
                    {
                        // The day's maximum is stored only when the next day's first row arrives.
                        // The final day is stored after the loop.
                        dic[current_date] = max_concurrent_leased;
                    }

                    // reset for new day
                    max_concurrent_leased = 0;
                    current_date = dateTime.Date;
                    // Each day starts empty, so only licenses with a row on that day contribute to
                    // its maximum.
                    license_data.Clear();
                }

                // Rows for license "NA" do not change the running total.
                if (license != "NA")
                {
                    license_data[license] = leasedCount;

                    // Example: A at 2 and B at 1 give 3. A later row setting A to 1 gives 2, and
                    // the day's maximum stays 3.
                    int concurrent_leased = license_data.Values.Sum();
                    if (concurrent_leased > max_concurrent_leased)
                    {
                        max_concurrent_leased = concurrent_leased;
                    }
                }
            }

            // save last item
            dic[current_date] = max_concurrent_leased;

            if (use_cache)
            {
                cache.Set(key, dic);
            }

            return dic;
        }

        /// <summary>
        /// Compiles lease-release history taken between the two datetimes broken up every 5 minutes.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        [HttpPost("GetLeaseReleaseHistoryInRange")]
        public Dictionary<DateTime, int> GetLeaseReleaseHistoryInRange(string start, string end)
        {
            var start_date = DateTime.Parse(start);
            var end_date = DateTime.Parse(end);
            var key = string.Format("GetLeaseReleaseHistoryInRange_{0}_{1}", start, end);

            var use_cache = true;
            if (start_date.Date >= DateTime.Now.Date || end_date.Date >= DateTime.Now.Date)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<DateTime, int> value))
                {
                    return value;
                }
            }

            // do SQL query to read from server
            SqlCeParameter param_start = new SqlCeParameter("start", SqlDbType.DateTime) { Value = start };
            SqlCeParameter param_end = new SqlCeParameter("end", SqlDbType.DateTime) { Value = end };
            DataTable dt = database.Query(
                "SELECT Action, TimeStamp FROM LeaseLog " +
                "WHERE (Action='Lease' OR Action='Release') " +
                "AND TimeStamp >= @start " +
                "AND TimeStamp <= @end",
                new SqlCeParameter[] { param_start, param_end });

            // format data into dic
            Dictionary<DateTime, int> dic = new Dictionary<DateTime, int>();
            Dictionary<DateTime, int> dic_final = new Dictionary<DateTime, int>();
            // The running count starts from the snapshot at start and then moves by +1 per Lease
            // and -1 per any other action. Rows sharing a timestamp overwrite each other with the
            // later running value.
            var current = GetCurrentLeasedCount(start);
            dic[start_date] = current;
            foreach (DataRow row in dt.Rows)
            {
                DateTime dateTime = (DateTime)row[1];

                if (row[0].ToString() == "Lease")
                {
                    current++;
                }
                else
                {
                    current--;
                }

                dic[dateTime] = current;
            }

            // Samples every 5 minutes. Each sample keeps the last entry strictly before the tick,
            // under that entry's own time rather than the tick's. For example, with start 10:00
            // and a row at 10:02, tick 10:05 stores the 10:02 value at 10:02.
            for (DateTime date = start_date; date <= end_date; date = date.AddMinutes(5))
            {
                try
                {
                    // Last throws when no key is earlier than the tick. The empty catch skips
                    // those ticks, which always includes the first tick at start_date.
                    var old = dic.Last(pair => pair.Key < date);

                    dic_final[old.Key] = old.Value;
                }
                catch
                {
                }
            }

            // The closing point sits at the earlier of now and end_date, and is recomputed from
            // the per-license snapshot rather than the running count.
            DateTime now_or_end = DateTime.Now;
            if (end_date < now_or_end)
            {
                now_or_end = end_date;
            }
            dic_final[now_or_end] = GetCurrentLeasedCount(now_or_end.ToString());

            if (use_cache)
            {
                cache.Set(key, dic_final);
            }

            return dic_final;
        }

        /// <summary>
        /// Computes how many licenses are leased at any given time.  Takes the LeaseLog entries closest to the requested timestamp and
        /// sums up the number of leases.
        /// </summary>
        /// <param name="date">DateTime to look at</param>
        /// <returns></returns>
        [HttpPost("GetCurrentLeasedCount")]
        public int GetCurrentLeasedCount(string date)
        {
            var req_date = DateTime.Parse(date);
            var key = string.Format("GetCurrentLeasedCount_{0}", req_date);

            var use_cache = true;
            // This caches per exact instant, not per day. Any time before now is cached.
            if (req_date >= DateTime.Now)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out int value))
                {
                    return value;
                }
            }

            // Get info from database.
            Dictionary<string, int> data = GetAllCurrentLeasedCount(date);

            // sum up data.
            int sum = 0;
            // Adds the latest LeasedCount of every license, including "NA" if it has rows.
            foreach (KeyValuePair<string, int> entry in data)
            {
                sum += entry.Value;
            }

            // if caching is available for this date range, store that
            if (use_cache)
            {
                cache.Set(key, sum);
            }

            return sum;
        }

        /// <summary>
        /// Gets all leased counts on all licenses taken as closed to the requested timestamp.
        /// </summary>
        /// <param name="date">DateTime to look at</param>
        /// <returns></returns>
        [HttpPost("GetAllCurrentLeasedCount")]
        public Dictionary<string, int> GetAllCurrentLeasedCount(string date)
        {
            var req_date = DateTime.Parse(date);
            var key = string.Format("GetAllCurrentLeasedCount_{0}", req_date);

            var use_cache = true;
            if (req_date >= DateTime.Now)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<string, int> value))
                {
                    return value;
                }
            }

            // Get info from database.
            SqlCeParameter param = new SqlCeParameter("date", SqlDbType.DateTime) { Value = date };
            // MAX(Id) per License picks each license's most recent row at or before @date. This
            // relies on Id growing in the same order as TimeStamp.
            string query_text =
                "SELECT License, LeasedCount FROM LeaseLog WHERE Id IN (" +
                "  SELECT MAX(Id) " +
                "  FROM LeaseLog " +
                "  WHERE TimeStamp <= @date " +
                "  GROUP BY License " +
                ");";
            var response = database.Query(query_text, new SqlCeParameter[] { param });

            // Turn data into key-value pairs
            Dictionary<string, int> data = new Dictionary<string, int>();
            foreach (DataRow dr in response.Rows)
            {
                string license = dr[0].ToString();
                int leasedCount = (int)dr[1];
                // A license appearing twice keeps the value read last.
                data[license] = leasedCount;
            }

            // if caching is available for this date range, store that
            if (use_cache)
            {
                cache.Set(key, data);
            }

            return data;
        }

        [HttpPost("GetUserLeaseHistoryInRange")]
        public Dictionary<DateTime, Dictionary<string, string>> GetUserLeaseHistoryInRange(string start, string end)
        {
            var start_date = DateTime.Parse(start);
            var end_date = DateTime.Parse(end);
            var key = string.Format("GetUserLeaseHistoryInRange_{0}_{1}", start, end);

            var use_cache = true;
            if (start_date.Date >= DateTime.Now.Date || end_date.Date >= DateTime.Now.Date)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out Dictionary<DateTime, Dictionary<string, string>> value))
                {
                    return value;
                }
            }

            // do SQL query to read from server
            SqlCeParameter param_start = new SqlCeParameter("start", SqlDbType.DateTime) { Value = start };
            SqlCeParameter param_end = new SqlCeParameter("end", SqlDbType.DateTime) { Value = end };
            DataTable dt = database.Query(
                "SELECT TimeStamp, UserName, Computername FROM LeaseLog " +
                "WHERE (Action='Lease') " +
                "AND TimeStamp >= @start " +
                "AND TimeStamp <= @end " +
                "ORDER BY Id DESC",
                new SqlCeParameter[] { param_start, param_end });

            // format data into dic
            Dictionary <DateTime, Dictionary<string, string>> dic = new Dictionary<DateTime, Dictionary<string, string>>();
            // Rows arrive newest Id first and are keyed by timestamp. When two leases share a
            // timestamp, the row read later, which has the lower Id, is kept.
            foreach (DataRow row in dt.Rows)
            {
                DateTime dateTime = (DateTime)row[0];
                string user = row[1].ToString();
                string computer = row[2].ToString();
                
                dic[dateTime] = new Dictionary<string, string>() { { "user", user }, { "computer", computer } };
            }

            // if caching is available for this date range, put that in cache
            if (use_cache)
            {
                cache.Set(key, dic);
            }

            return dic;
        }

        /// <summary>
        /// Gets all current users from the server at the requested date/time.
        /// </summary>
        /// <param name="date">DateTime to look at</param>
        /// <returns></returns>
        [HttpPost("GetAllCurrentUser")]
        public List<UserInfo> GetAllCurrentUser(string date)
        {
            var req_date = DateTime.Parse(date);
            var key = string.Format("GetAllCurrentUser_{0}", req_date);

            var use_cache = true;
            if (req_date >= DateTime.Now)
            {
                use_cache = false;
            }

            // if caching is available for this date range, return that
            if (use_cache)
            {
                if (cache.TryGetValue(key, out List<UserInfo> value))
                {
                    return value;
                }
            }

            // Get info from database
            SqlCeParameter param = new SqlCeParameter("date", SqlDbType.DateTime) { Value = date };
            // This takes each user's latest row at or before @date and keeps it only if that row
            // is a Lease. A user whose last action was a release is left out.
            string query_text =
                "SELECT UserName, ComputerName, LicenseType FROM LeaseLog WHERE Id IN (" +
                "  SELECT MAX(Id) " +
                "  FROM LeaseLog " +
                "  WHERE TimeStamp <= @date " +
                "  GROUP BY UserName " +
                ")" +
                "AND (Action='Lease') " +
                "ORDER BY Id";
            var response = database.Query(query_text, new SqlCeParameter[] { param });

            // Parse into data structure.
            List<UserInfo> data = new List<UserInfo>();
            foreach (DataRow dr in response.Rows)
            {
                data.Add(new UserInfo() { Name = dr[0].ToString(), ComputerName = dr[1].ToString(), LicenseType = dr[2].ToString() });
            }
            // The database order is by Id, so the list is re-sorted by user name.
            data.Sort((UserInfo a, UserInfo b) => a.Name.CompareTo(b.Name));

            // if caching is available for this date range, store that
            if (use_cache)
            {
                cache.Set(key, data);
            }

            return data;
        }

        /// <summary>
        /// Gets all license types and counts from the server.
        /// </summary>
        /// <returns></returns>
        [HttpPost("GetLicenseTypes")]
        public Dictionary<string, int> GetLicenseTypes()
        {
            // This key has no date part and is set without expiry options. It is served from the
            // cache until evicted, whatever rows are added later.
            var key = "GetLicenseTypes";

            // if a cached value is available, return that
            if (cache.TryGetValue(key, out Dictionary<string, int> value))
            {
                return value;
            }
            else
            {
                // Get info from database
                string query_text =
                    "SELECT LicenseType, SUM(MaxLeases) FROM LeaseLog WHERE Id IN (" +
                    "   SELECT MAX(Id) " +
                    "  FROM LeaseLog " +
                    "  WHERE License != 'NA' " +
                    "  GROUP BY License " +
                    ") GROUP BY LicenseType;";
                var response = database.Query(query_text);

                // Parse into data structure.
                Dictionary<string, int> data = new Dictionary<string, int>();
                foreach (DataRow dr in response.Rows)
                {
                    string license_type = dr[0].ToString();
                    int max_count = (int)dr[1];
                    data[license_type] = max_count;
                }

                // store the result in the cache
                cache.Set(key, data);

                return data;
            }
        }

        /// <summary>
        /// Gets the total number of leases on the server.
        /// </summary>
        /// <returns></returns>
        [HttpPost("GetOwnedLeaseCount")]
        public int GetOwnedLeaseCount()
        {
            // Cached without expiry in the same way as GetLicenseTypes.
            var key = "GetOwnedLeaseCount";

            // if a cached value is available, return that
            if (cache.TryGetValue(key, out int value))
            {
                return value;
            }
            else
            {
                // Get info from database
                string query_text =
                    "SELECT SUM(MaxLeases) FROM LeaseLog WHERE Id IN (" +
                    "  SELECT MAX(Id) " +
                    "  FROM LeaseLog " +
                    " WHERE License != 'NA' " +
                    "  GROUP BY License " +
                    ");";
                var response = database.Query(query_text);

                // Parse into data structure.
                int data = (int)response.Rows[0][0];

                // store the result in the cache
                cache.Set(key, data);

                return data;
            }
        }

        /// <summary>
        /// One row of GetAllCurrentUser, serialised as the response item.
        /// </summary>
        public class UserInfo
        {
            public string Name { get; set; }
            public string LicenseType { get; set; }
            public string ComputerName { get; set; }
        }
    }
}
