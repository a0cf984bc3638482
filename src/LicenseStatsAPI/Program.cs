/*
 * Starts the web API on Kestrel at the address in the ApiUrl app setting, uses the working
 * directory as the content root, and lets Startup set up services and the request pipeline.
 */
using System.IO;
using Microsoft.AspNetCore.Hosting;
using System.Configuration;

namespace LicenseStatsAPI
{
    public class Program
    {
        public static void Main(string[] args)
        {
            IWebHost host = new WebHostBuilder()
                .UseKestrel()
                .UseUrls(ConfigurationManager.AppSettings["ApiUrl"])
                .UseContentRoot(Directory.GetCurrentDirectory())
                .UseStartup<Startup>()
                .Build();

            host.Run();
        }
    }
}
