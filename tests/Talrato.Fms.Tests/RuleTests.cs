/*
 * Checks the helpers the jobs rely on, without a database: Crypto encryption and hashing, firmware
 * version extraction and comparison, and the mapping of device state strings.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.Utils;
using Xunit;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.Tests;

/// <summary>
/// The rules that the jobs rest on and that need no database.
/// </summary>
public class RuleTests
{
    [Fact]
    public void CryptoIsDeterministicAndSymmetric()
    {
        var cipher = Crypto.Encrypt("s3cret:pw");
        Assert.NotEqual("s3cret:pw", cipher);
        // The same text always gives the same cipher, which is what lets other tests compare
        // stored ciphers directly.
        Assert.Equal(cipher, Crypto.Encrypt("s3cret:pw"));
        Assert.Equal("s3cret:pw", Crypto.Decrypt(cipher));
    }

    [Fact]
    public void CryptoTreatsEmptyAndForeignTextAsFailedDecrypt()
    {
        // Null and empty input, and text that is not a cipher, give "" instead of throwing.
        Assert.Equal("", Crypto.Encrypt(null));
        Assert.Equal("", Crypto.Decrypt(""));
        Assert.Equal("", Crypto.Decrypt(null));
        Assert.Equal("", Crypto.Decrypt("not a cipher"));
        Assert.Equal(Crypto.Hash(""), Crypto.Hash((string)null));
    }

    [Fact]
    public void FirmwareVersionIsExtractedAndPadded()
    {
        Assert.Equal("3.1.2.b7", "SCC-3.1.2.b7".ExtractFirmwareVersion().ReturnObject);
        Assert.Equal("3.1.2.0", "SCC-3.1.2".ExtractFirmwareVersion().ReturnObject);
        Assert.Equal("3.1.0.0", "SCC-3.1".ExtractFirmwareVersion().ReturnObject);
        var none = "SCC".ExtractFirmwareVersion();
        Assert.False(none.Success);
        Assert.Equal("", none.ReturnObject);
    }

    [Fact]
    public void FirmwareVersionsCompareByPartThenBuild()
    {
        Assert.True("1.2.3.4".CompareFirmwareVersion("1.3.0.0") < 0);
        Assert.True("1.2.9.1".CompareFirmwareVersion("1.2.3.7") > 0);
        // The build is compared as a number, so 10 is greater than 9.
        Assert.True("1.2.3.10".CompareFirmwareVersion("1.2.3.9") > 0);
        // Backslashes are accepted as separators.
        Assert.True(@"1\2\3\10".CompareFirmwareVersion("1.2.3.9") > 0);
        // Text that cannot be parsed sorts below any version.
        Assert.True("x".CompareFirmwareVersion("1.0.0.0") < 0);
        Assert.True("SCC-4.7.0.1".VersionAtLeast(4, 7, 0));
        Assert.False("4.6.9".VersionAtLeast(4, 7, 0));
    }

    [Fact]
    public void ParseStateMapsDeviceStringsAndRejectsOthers()
    {
        // Matching ignores case, and several device strings map to differently named states.
        Assert.Equal(SccState.OnNetwork, ParseState("onnetwork"));
        Assert.Equal(SccState.EnteringNetwork, ParseState("JoiningNetwork"));
        Assert.Equal(SccState.SccFirmwareUpdate, ParseState("UpdatingFirmware"));
        Assert.Equal(SccState.ErrorRecovery, ParseState("SwitchError"));
        Assert.Equal(SccState.UploadDone, ParseState("UploadDone"));
        // An unknown state string throws a plain Exception.
        Assert.Throws<Exception>(() => ParseState("Sleeping"));
    }
}
