/*
 * Starts the web host. It loads an NLog configuration file chosen by platform, then builds the
 * host with Startup and NLog as the logging backend. Before the host runs, it reads syslog
 * settings from the database and, when an address is set, adds a syslog target for audit log
 * entries. Crypto.Windows selects the configuration files and the logging providers.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using NLog.Web;
using System;
using Microsoft.Extensions.Logging;
using NLog;
using System.Linq;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Common;
using NLog.Targets.Syslog;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Talrato.Management
{
    public class Program
    {

        public static NLog.Logger Logger { get; private set; }

        public static void Main(string[] args)
        {
            var nLogSetup = NLog.LogManager.Setup()
                .LoadConfigurationFromFile(Crypto.Windows ? "nlog.config" : "nlog.linux.config");

             Logger = nLogSetup.GetCurrentClassLogger();

            Logger.Debug("Starting Talrato Management Suite");

            var host = CreateHostBuilder(args).Build();
            // Syslog is added after Build because its settings come from the database through the
            // built service provider; entries logged before this call do not reach syslog.
            ConfigureSysLog(host, nLogSetup.LogFactory, Logger);

            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((config) =>
                {
                    // Outside Windows, appsettings.linux.json is added on top of the default
                    // sources. The file is not optional, so Build throws if it is missing.
                    if (!Crypto.Windows)
                    {
                        config.AddJsonFile("appsettings.linux.json");
                    }

                }) 
             .ConfigureWebHostDefaults(webBuilder =>
             {
                 if (!Crypto.Windows)
                 {
                     webBuilder.ConfigureAppConfiguration((config) =>
                     {
                         config.AddJsonFile("appsettings.linux.json");
                     });
                 }

                 webBuilder.UseStartup<Startup>().ConfigureLogging(logging =>
                     {
                         // Default providers are removed first. Debug is always added and Console
                         // only outside Windows. Microsoft and System categories are held at
                         // Information, while everything else logs from Trace.
                         logging.ClearProviders();
                         logging.AddDebug();
                         if (!Crypto.Windows)
                         {
                             logging.AddConsole();
                         }
                         logging.AddFilter("Microsoft", LogLevel.Information);
                         logging.AddFilter("System", LogLevel.Information);
                         logging.SetMinimumLevel(LogLevel.Trace);
                     })
                     .UseNLog();
                 
             });




        /// <summary>
        /// Reads the Syslog* settings and wires an RFC 5424 syslog target into NLog. SccContext is
        /// scoped, so it is resolved inside a scope that is disposed before the target is built. A
        /// failed database read is logged and leaves logging without syslog instead of stopping
        /// startup.
        /// </summary>
        public static void ConfigureSysLog(IHost host, NLog.LogFactory factory, NLog.Logger logger)
        {
            var ip = string.Empty;
            var port = 0;
            var isTcp = true;
            bool isSyslogEncrypted = false;

            using (var scope = host.Services.CreateScope())
            {
                var services = scope.ServiceProvider;
                try
                {

                    var baseContext = services.GetRequiredService<SccContext>();

                    var syslogSettings = baseContext.Setting.Where(s => s.Key.StartsWith("Syslog")).ToList();
                    // Unknown Syslog keys are ignored, and a repeated key keeps its last value.
                    foreach (var setting in syslogSettings)
                    {
                        switch (setting.Key)
                        {
                            case "SyslogIp":
                                ip = setting.Value;
                                break;

                            case "SyslogPort":
                                // An unparsable port leaves 0, so no port is set on the transport
                                // config below.
                                int.TryParse(setting.Value, out port);
                                break;

                            case "SyslogTcp":
                                // Only the exact text "True" switches a flag on; "true" or "1"
                                // count as false. TCP stays on unless SyslogTcp is present and not
                                // "True".
                                isTcp = setting.Value == "True";
                                break;
                            case "SyslogEncrypted":
                                isSyslogEncrypted = setting.Value == "True";
                                break;
                        }


                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to configure syslog.");
                    return;
                }

            }

            // Without a SyslogIp, no target is added and syslog stays off.
            if (!string.IsNullOrEmpty(ip))
            {
                var syslogTarget = new SyslogTarget();
                syslogTarget.Name = "Splunk";

                syslogTarget.Enforcement = new NLog.Targets.Syslog.Settings.EnforcementConfig();
                // A multi-line message is split into one syslog message per line.
                syslogTarget.Enforcement.SplitOnNewLine = true;
                syslogTarget.MessageCreation = new NLog.Targets.Syslog.Settings.MessageBuilderConfig();
                syslogTarget.MessageCreation.Rfc = NLog.Targets.Syslog.Settings.RfcNumber.Rfc5424;
                syslogTarget.MessageCreation.Facility = NLog.Targets.Syslog.Settings.Facility.Local4;
                syslogTarget.MessageCreation.Rfc5424 = new NLog.Targets.Syslog.Settings.Rfc5424Config();
                syslogTarget.MessageCreation.Rfc5424.DisableBom = false;
                syslogTarget.MessageSend = new NLog.Targets.Syslog.Settings.MessageTransmitterConfig();
                if (isTcp)
                {
                    syslogTarget.MessageSend.Protocol = NLog.Targets.Syslog.Settings.ProtocolType.Tcp;
                    syslogTarget.MessageSend.Tcp = new NLog.Targets.Syslog.Settings.TcpConfig();
                    syslogTarget.MessageSend.Tcp.Server = ip;
                    if (port > 0)
                    {
                        syslogTarget.MessageSend.Tcp.Port = port;
                    }

                    // TLS applies only to TCP, so SyslogEncrypted has no effect with UDP; no
                    // client certificate is presented.
                    if (isSyslogEncrypted)
                    {
                        syslogTarget.MessageSend.Tcp.Tls = new NLog.Targets.Syslog.Settings.TlsConfig();
                        syslogTarget.MessageSend.Tcp.Tls.Enabled = true;
                        syslogTarget.MessageSend.Tcp.Tls.UseClientCertificates = false;
                    }
                }
                else
                {
                    syslogTarget.MessageSend.Protocol = NLog.Targets.Syslog.Settings.ProtocolType.Udp;
                    syslogTarget.MessageSend.Udp = new NLog.Targets.Syslog.Settings.UdpConfig();
                    syslogTarget.MessageSend.Udp.Server = ip;
                    if (port > 0)
                    {
                        syslogTarget.MessageSend.Udp.Port = port;
                    }
                }

                factory.Configuration.AddTarget(syslogTarget);
                // Only the logger named after AuditManager is routed to this target, at every
                // level; other loggers never write to it.
                factory.Configuration.AddRuleForAllLevels(syslogTarget, "Talrato.Fms.AuditLogManager.Business.AuditManager");

                // Loggers created before this call keep their old rules, and so miss the new
                // target, until they are reconfigured.
                factory.ReconfigExistingLoggers();

            }


        }
    }
}
