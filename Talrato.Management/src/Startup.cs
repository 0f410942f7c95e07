/*
 * Registers services and builds the request pipeline. It sets up the platform's database context,
 * configuration binding, scoped business classes and three global MVC filters. The pipeline then
 * rewrites URLs, falls back to index.html for unknown extensionless paths, serves static files,
 * applies platform-specific transport handling and routes to controllers.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Talrato.Management.Business.Operations;
using Talrato.Management.Business.Utils;
using Talrato.Management.Controllers;
using Talrato.Management.Filters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Serialization;
using System;
using Talrato.Fms.AuditLogManager.Business;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using System.IO;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Net.Http.Headers;

namespace Talrato.Management
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // The same connection string feeds SQL Server on Windows and MySQL elsewhere; for
            // MySQL, AutoDetect connects to the server to read its version when the options are
            // built.
            var connection = Crypto.GetConnectionString();

            if (Crypto.Windows)
            {
                services.AddDbContext<SccContext>
             (options => options.UseSqlServer(connection), ServiceLifetime.Scoped);
            }
            else
            {
                services.AddDbContext<SccContext>
                    (options => options.UseMySql(connection, ServerVersion.AutoDetect(connection)), ServiceLifetime.Scoped);
            }
            


            services.Configure<LogFileSettings>(Configuration.GetSection("LogFileSettings"));

             
             services.AddScoped(typeof(AuditManager));
             services.AddScoped(typeof(ManagerOperation));

            // Filters added by type are created from the container for each request, so
            // ManagerAuthorizeFilter gets the request's scoped SccContext.
            services.AddControllers(options =>
            {
                options.Filters.Add(typeof(ManagerAuthorizeFilter));
                options.Filters.Add(typeof(ManagerExceptionFilter));
                options.Filters.Add(typeof(CacheControlFilter));
            })
            .AddNewtonsoftJson(options =>
            {
                // DefaultContractResolver keeps property names as declared, so replies use
                // MessageList rather than messageList.
                options.SerializerSettings.ContractResolver = new DefaultContractResolver();

            });

            services.AddOptions();

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            var options = new RewriteOptions();

            // this is true for all sites that are proxied back to the $host:port that
            //  originated the request
            options.AddRewrite("^fms/(.*)", "$1", skipRemainingRules: false);

            app.UseRewriter(options);

            // Runs the rest of the pipeline first. If that produced a 404 for a path without a
            // file extension, the path becomes /index.html and the pipeline runs again. So
            // /dashboard loads the single page, while a missing /app.js stays 404.
            app.Use(async (context, next) =>
            {
                await next();
                if (context.Response.StatusCode == 404)
                {
                    if (!Path.HasExtension(context.Request.Path.Value))
                    {
                        context.Request.Path = "/index.html";
                        await next();
                    }
                }
            });

            app.UseStaticFiles();


            if (Crypto.Windows)
            {
                // On Windows, HTTP is redirected to HTTPS. Elsewhere, X-Forwarded-For and
                // X-Forwarded-Proto headers sent by a proxy replace the client address and scheme.
                app.UseHttpsRedirection();
            }
            else
            {
                app.UseForwardedHeaders(new ForwardedHeadersOptions
                {
                    ForwardedHeaders =
                        ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
                });

            }
            


            app.UseRouting();

            
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();

                
            });
        }

    }
}
