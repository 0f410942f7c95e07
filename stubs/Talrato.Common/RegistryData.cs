// Stand-in for the maker's Talrato.Common library, which no registry serves: written from its callers in Talrato.Fms.Common.
using Microsoft.Win32;

namespace Talrato.Common;

/// <summary>
/// A subkey of a product key under HKEY_LOCAL_MACHINE (Windows only).
/// </summary>
public class RegistryData
{
    protected RegistryKey Key { get; }

    public RegistryData(string key, string subKey, RegistryView view, bool writable)
    {
        var path = string.IsNullOrEmpty(subKey) ? key : key + "\\" + subKey;
        Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path, writable);
    }
}
