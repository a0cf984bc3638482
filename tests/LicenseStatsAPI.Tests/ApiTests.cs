using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace LicenseStatsAPI.Tests
{
    /// <summary>
    /// Each job of api/1 through the running program, on the rows of ServerFixture, then the rules they rest on.
    /// </summary>
    public class ApiTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ApiTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task StartWritesClientConfigFromAppConfig()
        {
            string config = await server.Client.GetStringAsync("config.js");

            Assert.Equal("window.config = {\"dateFormat\":\"MM/DD/YYYY\",\"timeFormat\":\"HH:mm\",\"apiUrl\":\"http://localhost:5000\"," +
                "\"endpoint\":\"api/1\",\"updateInterval\":\"60000\"};", config);
        }

        [Fact]
        public async Task LeaseCountInRangePerDay()
        {
            var counts = await server.Post<Dictionary<string, int>>("GetLeaseCountInRangePerDay", ("start", "2026-11-02"), ("end", "2026-11-04"));

            Assert.Equal(new Dictionary<string, int> { ["2026-11-02T00:00:00"] = 4, ["2026-11-03T00:00:00"] = 1 }, counts);
        }

        [Fact]
        public async Task MaxConcurrentLeasedLeavesOutNAAndStartsAfreshEachDay()
        {
            var counts = await server.Post<Dictionary<string, int>>("GetMaxConcurrentLeasedInRangePerDay",
                ("start", "2026-11-02"), ("end", "2026-11-04"), ("licType", "Premium"));

            // P1 and P2 on the first day, not NA's 9; on the second P1 alone, though P2 was last seen leased the day before
            Assert.Equal(new Dictionary<string, int> { ["2026-11-02T00:00:00"] = 2, ["2026-11-03T00:00:00"] = 1 }, counts);
        }

        [Fact]
        public async Task TotalLeaseCountInRangePerDayFillsEveryDayOfEachField()
        {
            var chart = await server.Post<JsonElement>("GetTotalLeaseCountInRangePerDay",
                ("start", "2026-11-01"), ("end", "2026-11-04"), ("fields", "total"), ("fields", "concurrent_runtime"));

            Assert.Equal("{\"labels\":[\"2026-11-01T00:00:00\",\"2026-11-02T00:00:00\",\"2026-11-03T00:00:00\",\"2026-11-04T00:00:00\"]," +
                "\"datasets\":[{\"label\":\"total\",\"data\":[0,4,1,0]},{\"label\":\"concurrent_runtime\",\"data\":[0,1,0,0]}]}", chart.GetRawText());
        }

        [Fact]
        public async Task LeaseReleaseHistoryKeepsTheLastPointBeforeEachStepAndTheCountAtEnd()
        {
            var history = await server.Post<Dictionary<string, int>>("GetLeaseReleaseHistoryInRange",
                ("start", "2026-11-02 08:55"), ("end", "2026-11-02 09:10"));

            var expected = new Dictionary<string, int>
            {
                ["2026-11-02T08:55:00"] = 0,
                ["2026-11-02T09:04:00"] = 3,
                ["2026-11-02T09:08:00"] = 3,
                ["2026-11-02T09:10:00"] = 11
            };
            Assert.Equal(expected, history);
        }

        [Fact]
        public async Task CurrentLeasedCountSumsEachLicensesLatestRow()
        {
            Assert.Equal(12, await server.Post<int>("GetCurrentLeasedCount", ("date", "2026-11-02 09:07")));
        }

        [Fact]
        public async Task AllCurrentLeasedCountGivesEachLicensesLatestRow()
        {
            var counts = await server.Post<Dictionary<string, int>>("GetAllCurrentLeasedCount", ("date", "2026-11-03 12:00"));

            Assert.Equal(new Dictionary<string, int> { ["P1"] = 1, ["P2"] = 1, ["NA"] = 9, ["R1"] = 0 }, counts);
        }

        [Fact]
        public async Task UserLeaseHistoryInRange()
        {
            var history = await server.Post<Dictionary<string, Dictionary<string, string>>>("GetUserLeaseHistoryInRange",
                ("start", "2026-11-02"), ("end", "2026-11-04"));

            var expected = new[]
            {
                "2026-11-02T09:00:00 alice pc1",
                "2026-11-02T09:02:00 bob pc2",
                "2026-11-02T09:04:00 dave pc4",
                "2026-11-02T09:06:00 carol pc3",
                "2026-11-03T09:00:00 alice pc1"
            };
            Assert.Equal(expected, history.Select(lease => $"{lease.Key} {lease.Value["user"]} {lease.Value["computer"]}").OrderBy(lease => lease));
        }

        [Fact]
        public async Task AllCurrentUserListsThoseWhoseLatestRowIsALease()
        {
            var users = await server.Post<JsonElement>("GetAllCurrentUser", ("date", "2026-11-02 09:09"));

            Assert.Equal("[{\"name\":\"bob\",\"licenseType\":\"Premium\",\"computerName\":\"pc2\"}," +
                "{\"name\":\"carol\",\"licenseType\":\"Runtime\",\"computerName\":\"pc3\"}," +
                "{\"name\":\"dave\",\"licenseType\":\"Premium\",\"computerName\":\"pc4\"}]", users.GetRawText());
        }

        [Fact]
        public async Task LicenseTypesSumMaxLeasesOfEachLicensesLatestRow()
        {
            var types = await server.Post<Dictionary<string, int>>("GetLicenseTypes");

            Assert.Equal(new Dictionary<string, int> { ["Premium"] = 9, ["Runtime"] = 4 }, types);
        }

        [Fact]
        public async Task OwnedLeaseCountSumsMaxLeasesOfEachLicensesLatestRow()
        {
            Assert.Equal(13, await server.Post<int>("GetOwnedLeaseCount"));
        }

        [Fact]
        public async Task PastRangesAndDatesAreCachedWhileThoseReachingTodayAreComputedAnew()
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            string end_of_today = today + " 23:59:59";
            var past_counts = await server.Post<Dictionary<string, int>>("GetLeaseCountInRangePerDay", ("start", "2026-11-02"), ("end", "2026-11-02 23:59"));
            var counts_to_today = await server.Post<Dictionary<string, int>>("GetLeaseCountInRangePerDay", ("start", "2026-11-02"), ("end", today));
            int past_leased = await server.Post<int>("GetCurrentLeasedCount", ("date", "2026-11-02 13:00"));
            int leased_today = await server.Post<int>("GetCurrentLeasedCount", ("date", end_of_today));

            server.Execute("INSERT INTO LeaseLog (TimeStamp, Action, License, LicenseType, LeasedCount, MaxLeases, UserName, ComputerName) " +
                "VALUES ('2026-11-02 12:00:00', 'Lease', 'P1', 'Premium', 2, 6, 'erin', 'pc5')");
            try
            {
                Assert.Equal(past_counts, await server.Post<Dictionary<string, int>>("GetLeaseCountInRangePerDay", ("start", "2026-11-02"), ("end", "2026-11-02 23:59")));
                Assert.Equal(past_leased, await server.Post<int>("GetCurrentLeasedCount", ("date", "2026-11-02 13:00")));
                var counts_to_today_after = await server.Post<Dictionary<string, int>>("GetLeaseCountInRangePerDay", ("start", "2026-11-02"), ("end", today));
                Assert.Equal(counts_to_today["2026-11-02T00:00:00"] + 1, counts_to_today_after["2026-11-02T00:00:00"]);
                Assert.Equal(leased_today + 1, await server.Post<int>("GetCurrentLeasedCount", ("date", end_of_today)));
            }
            finally
            {
                server.Execute("DELETE FROM LeaseLog WHERE UserName = 'erin'");
            }
        }

        [Fact]
        public async Task ApiRequestsAllowAnyOriginAndIndexLeaseLog()
        {
            var response = await server.Client.PostAsync("api/1/GetOwnedLeaseCount", null);

            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("Idx_Action,Idx_License,Idx_LicenseType,Idx_TimeStamp",
                server.Execute("SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type = 'index' ORDER BY name)"));
        }
    }
}
