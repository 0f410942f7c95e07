// Stand-in for NLog.Targets.Syslog, which no registry serves: the settings that both Program.cs set.
namespace NLog.Targets.Syslog.Settings
{
    public enum RfcNumber { Rfc3164, Rfc5424 }

    /// <summary>Numbered as in the syslog protocol.</summary>
    public enum Facility
    {
        Kernel, User, Mail, Daemons, Authorization, Syslog, Printer, News, Uucp, Clock, Authorization2,
        Ftp, Ntp, Audit, Alert, Clock2, Local0, Local1, Local2, Local3, Local4, Local5, Local6, Local7
    }

    public enum ProtocolType { Udp, Tcp }

    public class EnforcementConfig
    {
        public bool SplitOnNewLine { get; set; }
    }

    public class Rfc5424Config
    {
        public bool DisableBom { get; set; }
    }

    public class MessageBuilderConfig
    {
        public RfcNumber Rfc { get; set; } = RfcNumber.Rfc5424;
        public Facility Facility { get; set; } = Facility.User;
        public Rfc5424Config Rfc5424 { get; set; } = new Rfc5424Config();
    }

    public class TlsConfig
    {
        public bool Enabled { get; set; }
        public bool UseClientCertificates { get; set; }
    }

    public class TcpConfig
    {
        public string Server { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 514;
        public TlsConfig Tls { get; set; }
    }

    public class UdpConfig
    {
        public string Server { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 514;
    }

    public class MessageTransmitterConfig
    {
        public ProtocolType Protocol { get; set; } = ProtocolType.Udp;
        /// <summary>
        /// Tcp and Udp, and Tcp's Tls, start as null here, while the library creates them;
        /// InitializeTarget treats a null one as its defaults.
        /// </summary>
        public TcpConfig Tcp { get; set; }
        public UdpConfig Udp { get; set; }
    }
}
