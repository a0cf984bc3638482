using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace LicenseStatsAPI.Tests
{
    /// <summary>
    /// Runs the built program as README starts it, in a scratch folder holding appsettings.json, an empty wwwroot/
    /// and a database made from stubs/LeaseLog.sql with a few rows: two days, three licenses, four users.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private readonly string folder = Path.Combine(Path.GetTempPath(), "LicenseStatsAPI." + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public HttpClient Client { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:5000/") };

        public ServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(folder, "wwwroot"));
            File.Copy(Path.Combine(root, "src/LicenseStatsAPI/appsettings.json"), Path.Combine(folder, "appsettings.json"));
            Execute(File.ReadAllText(Path.Combine(root, "stubs/LeaseLog.sql")) +
                "INSERT INTO LeaseLog (TimeStamp, Action, License, LicenseType, LeasedCount, MaxLeases, UserName, ComputerName) VALUES " +
                "('2026-11-02 09:00:00', 'Lease', 'P1', 'Premium', 1, 5, 'alice', 'pc1'), " +
                "('2026-11-02 09:02:00', 'Lease', 'P2', 'Premium', 1, 3, 'bob', 'pc2'), " +
                "('2026-11-02 09:04:00', 'Lease', 'NA', 'Premium', 9, 2, 'dave', 'pc4'), " +
                "('2026-11-02 09:06:00', 'Lease', 'R1', 'Runtime', 1, 4, 'carol', 'pc3'), " +
                "('2026-11-02 09:08:00', 'Release', 'P1', 'Premium', 0, 5, 'alice', 'pc1'), " +
                "('2026-11-03 09:00:00', 'Lease', 'P1', 'Premium', 1, 6, 'alice', 'pc1'), " +
                "('2026-11-03 09:07:00', 'Release', 'R1', 'Runtime', 0, 4, 'carol', 'pc3');");

            string program = AppContext.BaseDirectory.Replace(Path.Combine("tests", "LicenseStatsAPI.Tests"), Path.Combine("src", "LicenseStatsAPI"));
            server = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(program, "LicenseStatsAPI.dll")) { WorkingDirectory = folder });
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Client.GetAsync("config.js").Result.EnsureSuccessStatusCode();
                    break;
                }
                catch when (attempt < 150 && !server.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Runs SQL on the program's database and returns the first value it gives.
        /// </summary>
        public object Execute(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "LeaseLog.sdf")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// POSTs form fields to api/1/job and reads the JSON answer.
        /// </summary>
        public async Task<T> Post<T>(string job, params (string, string)[] form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            foreach (var (name, value) in form)
            {
                fields.Add(new KeyValuePair<string, string>(name, value));
            }
            var response = await Client.PostAsync("api/1/" + job, new FormUrlEncodedContent(fields));
            return JsonSerializer.Deserialize<T>(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        }

        public void Dispose()
        {
            server.Kill(true);
            server.WaitForExit();
            Client.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
