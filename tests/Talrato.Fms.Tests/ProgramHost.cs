using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Xunit;

namespace Talrato.Fms.Tests;

/// <summary>
/// One of the two programs, built by the solution and started as its README starts it: from its
/// project folder, on a free port of 127.0.0.1, against the database of setup.sh.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process _process;
    private readonly System.Text.StringBuilder _output = new();
    public HttpClient Client { get; }

    static ProgramHost()
    {
        if (Environment.GetEnvironmentVariable("FMS_HOST") == null)
        {
            Environment.SetEnvironmentVariable("FMS_HOST", "127.0.0.1");
        }
    }

    public ProgramHost(string folder, string assembly)
    {
        var port = FreePort();
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.Combine(Root, folder),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(Root, folder, "bin", configuration, "net10.0", assembly + ".dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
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

    public static SccContext Db()
    {
        var connection = Crypto.GetConnectionString();
        return new SccContext(new DbContextOptionsBuilder<SccContext>()
            .UseMySql(connection, ServerVersion.AutoDetect(connection)).Options);
    }

    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    private static bool Listening(int port)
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
/// Both programs, started once for the tests that share them.
/// </summary>
public sealed class Programs : IDisposable
{
    public ProgramHost SccApi { get; } = new("001_TalratoFmsSccApi", "Talrato.Fms.SccApi");
    public ProgramHost Management { get; } = new("002_TalratoManagement", "Talrato.Management");

    public void Dispose()
    {
        SccApi.Dispose();
        Management.Dispose();
    }
}

[CollectionDefinition("programs")]
public class ProgramsCollection : ICollectionFixture<Programs>
{
}
