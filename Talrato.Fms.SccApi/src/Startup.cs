/*
 * Sets up dependency injection and the request pipeline for the SCC API. A scoped SccContext uses
 * SQL Server on Windows and MySQL elsewhere, both with the connection string from
 * Crypto.GetConnectionString. The NetBurnerSettings and UpdateSccPythonSettings configuration
 * sections are bound for controllers to receive as options. The authentication and exception
 * filters are added globally, so they apply to every controller action. Requests pass through a
 * rewriter that removes a sccmanager/ prefix, then forwarded-header handling off Windows, then
 * routing to attribute-routed controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.SccApi.Filters;
using Talrato.Fms.Common;
using Talrato.Fms.SccApi.Business.Operations;
using Talrato.Fms.Data.Models;
using Talrato.Fms.SccApi.Business.Utils;
using Talrato.Fms.AuditLogManager.Business;

namespace Talrato.Fms.SccApi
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
            var connection = Crypto.GetConnectionString();

            if (Crypto.Windows) { 
                services.AddDbContext<SccContext>(options => 
                options.UseSqlServer(connection),
                Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped);
            }
            else { 
                // ServerVersion.AutoDetect connects to the database server during startup to read
                // its version.
                services.AddDbContext<SccContext>(options =>
                options.UseMySql(connection, ServerVersion.AutoDetect(connection)),
                Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped);
            }

            services.Configure<NetBurnerSettings>(Configuration.GetSection("NetBurnerSettings"));
            services.Configure<UpdateSccPythonSettings>(Configuration.GetSection("UpdateSccPythonSettings"));
            
            services.AddScoped(typeof(AuditManager));
            services.AddScoped(typeof(SccOperation));

            services.AddControllers(options =>
                {
                    // Registered by type, so the container supplies the filter's SccContext.
                    options.Filters.Add(typeof(SccAuthenticationFilter));
                    options.Filters.Add(typeof(SccExceptionFilter));
                })
                .AddNewtonsoftJson(options =>
                {
                    // DefaultContractResolver keeps property names as declared instead of the
                    // camelCase that AddNewtonsoftJson applies by default.
                    options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                });

            services.AddOptions();
        } 

        public void Configure(IApplicationBuilder app) 
        {
            // Case-insensitive match: "SccManager/SccEvent.aspx" is rewritten to "SccEvent.aspx",
            // and the remaining rules still run.
            var options = new RewriteOptions()
                .AddRewrite(@"^(?i)sccmanager/(.*)", "$1", skipRemainingRules: false);
            app.UseRewriter(options);

            // Off Windows, the X-Forwarded-For and X-Forwarded-Proto headers replace the
            // connection's remote address and scheme.
            if (!Crypto.Windows)
            {
                // Used to when proxying through nginx to the back end fms scc api
                app.UseForwardedHeaders(new ForwardedHeadersOptions
                {
                    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
                });
            }

            // Routing comes after the rewriter, so endpoints are matched against the rewritten
            // path.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
