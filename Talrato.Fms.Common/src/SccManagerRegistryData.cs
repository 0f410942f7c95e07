/*
 * Reads registry data under Crypto's registry key plus a subkey, read-only unless writable.
 */
using Talrato.Common;
using Microsoft.Win32;

namespace Talrato.Fms.Common;

public class SccManagerRegistryData : RegistryData
{
    public SccManagerRegistryData(string subKey, bool writable = false)
        : base(new Crypto().RegistryKey, subKey, RegistryView.Default, writable)
    {
    }
}
