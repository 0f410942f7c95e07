/*
 * A settings object made only of settable properties with no logic. Its ReturnCodes array pairs
 * integer codes with messages.
 */
namespace Talrato.Fms.SccApi.Business.Utils;

public class NetBurnerSettings
{
    public int NumberOfTrials { get; set; }

    public int NumberOfTrialsInMinutes { get; set; }

    public string Path { get; set; }

    public string TcpFileName { get; set; }

    public string UdpFileName { get; set; }

    public string Parameters { get; set; }

    public string ParametersComments { get; set; }

    public int Timeout { get; set; }

    public string TimeoutMessage { get; set; }

    public ReturnCode[] ReturnCodes { get; set; }
}

/// <summary>
/// One ReturnCodes entry: a Code and the Message paired with it.
/// </summary>
public class ReturnCode
{
    public int Code { get; set; }

    public string Message { get; set; }
}
