// Stand-in for NLog.Targets.Syslog, which no registry serves: the members that both Program.cs call,
// handing the sending to NLog.Targets.Network's SyslogTarget.
using System;
using System.Security.Authentication;
using NLog.Common;
using NLog.Layouts;
using NLog.Targets.Syslog.Settings;

namespace NLog.Targets.Syslog
{
    public class SyslogTarget : NLog.Targets.SyslogTarget
    {
        public EnforcementConfig Enforcement { get; set; } = new EnforcementConfig();
        public MessageBuilderConfig MessageCreation { get; set; } = new MessageBuilderConfig();
        public MessageTransmitterConfig MessageSend { get; set; } = new MessageTransmitterConfig();

        protected override void InitializeTarget()
        {
            Rfc5424 = MessageCreation.Rfc == RfcNumber.Rfc5424;
            Rfc3164 = !Rfc5424;
            SyslogFacility = (SyslogFacility)(int)MessageCreation.Facility;
            if (Rfc5424 && !(MessageCreation.Rfc5424?.DisableBom ?? false))
            {
                SyslogMessage = "\uFEFF${message}";
            }
            if (MessageSend.Protocol == ProtocolType.Tcp)
            {
                var tcp = MessageSend.Tcp ?? new TcpConfig();
                Address = $"tcp://{tcp.Server}:{tcp.Port}";
                // Only Enabled is read here, and UseClientCertificates is ignored; the library,
                // with it set, presents client certificates from the certificate store.
                if (tcp.Tls?.Enabled == true)
                {
                    SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                }
            }
            else
            {
                var udp = MessageSend.Udp ?? new UdpConfig();
                Address = $"udp://{udp.Server}:{udp.Port}";
            }
            base.InitializeTarget();
        }

        /// <summary>
        /// With SplitOnNewLine each line of the message goes as a message of its own.
        /// </summary>
        protected override void Write(AsyncLogEventInfo logEvent)
        {
            var lines = logEvent.LogEvent.FormattedMessage?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (!Enforcement.SplitOnNewLine || lines == null || lines.Length < 2)
            {
                base.Write(logEvent);
                return;
            }
            for (var i = 0; i < lines.Length; i++)
            {
                var line = LogEventInfo.Create(logEvent.LogEvent.Level, logEvent.LogEvent.LoggerName, lines[i]);
                line.TimeStamp = logEvent.LogEvent.TimeStamp;
                base.Write(new AsyncLogEventInfo(line, i == lines.Length - 1 ? logEvent.Continuation : _ => { }));
            }
        }
    }
}
