using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using LicenseStatsAPI.Data;

namespace LicenseStatsAPI
{
    public class Startup
    {
        public Startup(IHostingEnvironment env)
        {
            // appsettings.json must exist. The environment file and then environment variables
            // override its values, because later sources win.
            var builder = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true);

            builder.AddEnvironmentVariables();
            Configuration = builder.Build();
        }

        public IConfigurationRoot Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMemoryCache();
            services.AddMvc();
            services.AddCors();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            //copy web config to client's dir
            Config.CopyToClient(env.WebRootPath);
            // Must come before UseStaticFiles. It only rewrites a folder request to its default
            // file, which UseStaticFiles then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            // Added after the static file middleware, so static files end the pipeline without
            // this header. Only responses that reach this point get the wildcard origin.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                await next.Invoke();
            });
            loggerFactory.AddConsole(Configuration.GetSection("Logging"));
            loggerFactory.AddDebug();
            app.UseMvc();
        }

    }
}
