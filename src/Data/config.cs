/*
 * Writes a selected subset of app settings to a script under the web root so the browser can read
 * them as window.config. CopyToClient calls GenerateJson, which looks up each name in
 * clientFields, turns it into a camel-cased key and serializes the result as a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Configuration;
using System.IO;

namespace LicenseStatsAPI.Data
{
    public class Config
    {
        private static readonly string[] clientFields = new [] {
                "DateFormat",
                "TimeFormat",
                "ApiUrl",
                "Endpoint",
                "UpdateInterval"
            };

        public static string[] ClientFields
        {
            get { return clientFields; }
        }

        /// <summary>
        /// Copies a subset of this file to the client
        /// </summary>
        /// <param name="webRootPath">Wwwroot path</param>
        public static void CopyToClient(string webRootPath)
        {
            string json = GenerateJson();
            string clientPath = ConfigurationManager.AppSettings["ClientConfigPath"];
            clientPath = Path.Combine(webRootPath, clientPath);
            // Overwrites any existing file at that path.
            File.WriteAllText(clientPath, $"window.config = {json};");
        }

        private static string GenerateJson()
        {
            var dict = new Dictionary<string, string>();
            foreach (var field in ClientFields)
            {
                // Lowercases only the first character, so "UpdateInterval" becomes
                // "updateInterval"; a setting absent from AppSettings is stored as null and
                // appears as a JSON null.
                dict[field.First().ToString().ToLower() + field.Substring(1)] = ConfigurationManager.AppSettings[field];
            }
            string text = JsonConvert.SerializeObject(dict);
            return text;
        }
    }
}
