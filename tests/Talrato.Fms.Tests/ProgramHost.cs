using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Talrato.Fms.Data.Models;
using Xunit;

namespace Talrato.Fms.Tests;

/// <summary>
/// One of the two programs, built by the solution and started as its README starts it: from its
/// project folder, on a free port of 127.0.0.1, against the database of setup.sh. The device
/// stand-in starts the same way, over https, with its own arguments.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process _process;
    private readonly System.Text.StringBuilder _output = new();
    public HttpClient Client { get; }
    public int Port { get; }

    /// <summary>What the program and the programs it starts have printed so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    static ProgramHost()
    {
        if (Environment.GetEnvironmentVariable("FMS_HOST") == null)
        {
            Environment.SetEnvironmentVariable("FMS_HOST", "127.0.0.1");
        }
    }

    public ProgramHost(string folder, string assembly, string scheme = "http", params string[] arguments)
    {
        var port = Port = FreePort();
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.Combine(Root, folder),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(Root, folder, "bin", configuration, "net10.0", assembly + ".dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"{scheme}://127.0.0.1:{port}");
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        for (var i = 0; i < 300 && !Listening(port); i++)
        {
            Assert.False(_process.HasExited, folder + " exited at start: " + _output);
            Thread.Sleep(100);
        }
    }

    public static SccContext Db() => SccContext.GetDb();

    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Talrato.Fms.slnx")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }

    public void Dispose()
    {
        Client.Dispose();
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// Both programs, started once for the tests that share them, and the session stand-in on TCP
/// 2312 unless one already answers there (its sessions.json gives the tokens).
/// </summary>
public sealed class Programs : IDisposable
{
    private readonly Process _sessions;

    public Programs()
    {
        if (!ProgramHost.Listening(2312))
        {
            _sessions = Process.Start("python3", Path.Combine(ProgramHost.Root, "stubs", "session-service", "session_service.py"));
            for (var i = 0; i < 100 && !ProgramHost.Listening(2312); i++)
            {
                Thread.Sleep(100);
            }
        }
    }

    public ProgramHost SccApi { get; } = new("Talrato.Fms.SccApi", "Talrato.Fms.SccApi");
    public ProgramHost Management { get; } = new("Talrato.Management", "Talrato.Management");

    /// <summary>A management client signed in with a token of stubs/session-service/sessions.json.</summary>
    public HttpClient SignedIn(string token)
    {
        var client = new HttpClient { BaseAddress = Management.Client.BaseAddress };
        client.DefaultRequestHeaders.Add("Cookie", "OpisSession=" + token);
        return client;
    }

    public void Dispose()
    {
        SccApi.Dispose();
        Management.Dispose();
        _sessions?.Kill();
        _sessions?.Dispose();
    }
}

[CollectionDefinition("programs")]
public class ProgramsCollection : ICollectionFixture<Programs>
{
}
