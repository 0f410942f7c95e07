/*
 * A settings object of plain settable properties that reuses the ReturnCode pairs for its
 * ReturnCodes table.
 */
namespace Talrato.Fms.SccApi.Business.Utils;

public class UpdateSccPythonSettings
{
    public string Path { get; set; }

    public string FileName { get; set; }

    public string Parameters { get; set; }

    public string CertificateFile { get; set; }

    public int Timeout { get; set; }

    public string TimeoutMessage { get; set; }

    public ReturnCode[] ReturnCodes { get; set; }
}
