/*
 * Starts the SCC API. It loads NLog from a file chosen by platform, then builds the generic host
 * with Startup, console and debug logging, and NLog. Before the host runs, ConfigureSysLog reads
 * the Syslog settings from the database and, if an address is set, attaches a syslog target for
 * the audit manager's logger. The order matters: the host must already be built because its
 * service provider supplies the SccContext, and the syslog setup must come first because Run
 * blocks until shutdown. The static Logger is shared by the whole program and is null until Main
 * sets it.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Web;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using NLog.Config;
using NLog.Targets.Syslog;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using NLog.Targets;
using NLog.Targets.Syslog.Settings;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using SyslogTarget = NLog.Targets.Syslog.SyslogTarget;

namespace Talrato.Fms.SccApi
{
    public class Program
    {
        public static NLog.Logger Logger { get; private set; }

        public static void Main(string[] args)
        {
            // Passing false makes the file required, so a missing nlog file stops startup with an
            // exception.
            var lc = NLog.LogManager.Setup().LoadConfigurationFromFile(Crypto.Windows ? "nlog.config" : "nlog.linux.config", false);
            Logger = lc.GetCurrentClassLogger();
            Logger.Debug("Starting SCC API");

            var host = CreateHostBuilder(args).Build();

            // This has to come after Build, which creates the service provider it reads from, and
            // before Run, which does not return until shutdown.
            ConfigureSysLog(host, lc.LogFactory, Logger);

            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) {
            var hostBuilder = Host.CreateDefaultBuilder(args);

            if (!Crypto.Windows)
            {
                // Add linux configuration
                hostBuilder.ConfigureAppConfiguration(config =>       
                {
                    // The file is required, so it must exist on Linux. It is added after the
                    // default sources, so its keys override appsettings.json, environment
                    // variables and command-line values.
                    config.AddJsonFile("appsettings.linux.json");
                });
            }
                      
            return hostBuilder.ConfigureWebHostDefaults(webBuilder =>
                    {
                        // register services
                        webBuilder.UseStartup<Startup>();

                        webBuilder.ConfigureLogging(logging =>
                        {
                            // The default providers are removed so that only Debug and Console
                            // remain. Microsoft and System categories are filtered at Information,
                            // and everything else passes from Trace up.
                            logging.ClearProviders();
                            logging.AddDebug();
                            logging.AddConsole();
                            logging.AddFilter("Microsoft", LogLevel.Information);
                            logging.AddFilter("System", LogLevel.Information);
                            logging.SetMinimumLevel(LogLevel.Trace);
                        });

                        // start NLog logging
                        webBuilder.UseNLog();
                    });
        }

        /// <summary>
        /// The defaults apply when a setting row is absent: no address means no syslog at all, port
        /// 0 keeps the target's own port, TCP is on, and TLS is off. For example, SyslogPort "6514"
        /// with SyslogTcp and SyslogEncrypted both "True" gives TCP with TLS on port 6514.
        /// </summary>
        public static void ConfigureSysLog(IHost host, LogFactory factory, Logger logger)
        {
            var ip = string.Empty;
            var port = 0;
            var tcpEnabled = true;
            var encrypted = false;
            // SccContext is resolved inside its own scope, and the scope is disposed before the
            // target is built.
            using (var scope = host.Services.CreateScope())
            {
                var services = scope.ServiceProvider;

                try
                {
                    var db = services.GetRequiredService<SccContext>();
                    // Only the four keys matched below are used; any other key that starts with
                    // Syslog is read and ignored.
                    var settings = db.Setting.Where(s => s.Key.StartsWith("Syslog")).ToList();

                    foreach (var setting in settings)
                    {
                        switch (setting.Key)
                        {
                            case "SyslogIp":
                                ip = setting.Value;
                                break;
                            case "SyslogPort":
                                // If parsing fails, port is set to 0. For example, "abc" gives 0,
                                // which later leaves the default port in place.
                                int.TryParse(setting.Value, out port);
                                break;
                            case "SyslogTcp":
                                // Only the exact text "True" counts, so "true" or "1" switches to
                                // UDP. A missing SyslogTcp row, by contrast, keeps TCP.
                                tcpEnabled = setting.Value == "True" ? true : false;
                                break;
                            case "SyslogEncrypted":
                                encrypted = setting.Value == "True" ? true : false;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an unreachable database, is logged and skips syslog;
                    // the host still starts and runs.
                    logger.Error(ex, "Failed to configure syslog.");
                    return;
                }
            }

            if (!string.IsNullOrEmpty(ip))
            {
                // The target uses RFC 5424 with facility Local4, keeps the byte order mark, and
                // sends each line of a multi-line message separately.
                var st = new SyslogTarget
                {
                    Name = "Splunk",
                    Enforcement = new EnforcementConfig
                    {
                        SplitOnNewLine = true
                    },
                    MessageCreation = new MessageBuilderConfig
                    {
                        Rfc = RfcNumber.Rfc5424,
                        Facility = Facility.Local4,
                        Rfc5424 = new Rfc5424Config
                        {
                            DisableBom = false
                        }
                    },
                    MessageSend = new MessageTransmitterConfig(),
                };

                if (tcpEnabled)
                {
                    st.MessageSend.Protocol = ProtocolType.Tcp;
                    st.MessageSend.Tcp = new TcpConfig
                    {
                        Server = ip
                    };

                    // Zero or negative ports leave the target's default port unchanged.
                    if(port > 0)
                    {
                        st.MessageSend.Tcp.Port = port;
                    }

                    // TLS is only set up on the TCP branch, so SyslogEncrypted has no effect under
                    // UDP.
                    if(encrypted)
                    {
                        st.MessageSend.Tcp.Tls = new TlsConfig
                        {
                            Enabled = true,
                            UseClientCertificates = false
                        };
                    }
                }
                else
                {
                    st.MessageSend.Protocol = ProtocolType.Udp;
                    st.MessageSend.Udp = new UdpConfig
                    {
                        Server = ip
                    };

                    if (port > 0)
                    {
                        st.MessageSend.Udp.Port = port;
                    }
                }
                

                factory.Configuration.AddTarget(st);
                // Only events from the AuditManager logger reach syslog; all other loggers keep
                // the rules loaded from the nlog file.
                factory.Configuration.AddRuleForAllLevels(st, "Talrato.Fms.AuditLogManager.Business.AuditManager");
                // Loggers created before this point, including Logger, pick up the new target only
                // after this call.
                factory.ReconfigExistingLoggers();
            }
        }
    }
}
