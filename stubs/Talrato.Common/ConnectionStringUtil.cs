// Stand-in for the maker's Talrato.Common library, which no registry serves: written from its callers in Talrato.Fms.Common.
using Microsoft.Win32;

namespace Talrato.Common;

public static class ConnectionStringUtil
{
    /// <summary>
    /// SQL Server string (Windows only) from the consumer's defaults, the database name read from
    /// its registry key when set there. Every setting ends in ';' so callers may append more.
    /// </summary>
    public static string GetConnectionString(IConnectionStringConsumer consumer)
    {
        var view = consumer.Use32BitHive ? RegistryView.Registry32 : RegistryView.Registry64;
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(consumer.RegistryKey);
        var database = key?.GetValue(consumer.RegistryValueDb) as string;
        var result = $"Server={consumer.DefaultHost};Database={(string.IsNullOrEmpty(database) ? consumer.DefaultDatabase : database)};";
        return consumer.DefaultWindowsAuthentication
            ? result + "Integrated Security=true;"
            : result + $"User Id={consumer.DefaultUsername};Password={consumer.DefaultPassword};";
    }
}
