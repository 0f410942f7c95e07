// Stand-in for the maker's Talrato.Common library, which no registry serves: written from its callers in Talrato.Fms.Common.
namespace Talrato.Common;

/// <summary>
/// What a product tells ConnectionStringUtil about its registry key, its encryption key and its
/// database defaults.
/// </summary>
public interface IConnectionStringConsumer
{
    string RegistryKey { get; }
    string RegistryValueDb { get; }
    bool Use32BitHive { get; }
    string EncryptionKey { get; }
    string DefaultHost { get; }
    string DefaultDatabase { get; }
    string DefaultUsername { get; }
    string DefaultPassword { get; }
    bool DefaultWindowsAuthentication { get; }
}
