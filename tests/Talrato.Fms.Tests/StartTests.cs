/*
 * Starts the real programs from the shared "programs" collection, changes settings in the database
 * directly, and checks what the programs answer over HTTP or send out. The syslog test builds its
 * own SccApi host, so settings written just before it starts are picked up.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Data.Models;
using Xunit;

namespace Talrato.Fms.Tests;

/// <summary>
/// Each program starts through its own Program and Startup against the database and answers.
/// </summary>
[Collection("programs")]
public class StartTests(Programs programs)
{
    [Fact]
    public async Task ManagementAnswersTheBannerSetting()
    {
        // The GUID suffix makes the value unique, so an earlier run's banner cannot make the
        // assertion pass.
        var banner = "Authorised use only " + Guid.NewGuid();
        using (var db = ProgramHost.Db())
        {
            db.Setting.Single(e => e.Key == "Banner").Value = banner;
            db.SaveChanges();
        }

        var body = JObject.Parse(await programs.Management.Client.GetStringAsync("api1/banner"));

        Assert.Equal(banner, (string)body["ReturnObject"]);
    }

    [Fact]
    public async Task SccApiRefusesAWrongPassword()
    {
        // The Basic credentials repeat the MAC from the path but give a wrong password, so only
        // the password check can cause the 401.
        var request = new HttpRequestMessage(HttpMethod.Get, "api1/data/00:11:22:33:44:55");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes("00:11:22:33:44:55:wrong")));

        var response = await programs.SccApi.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task AuditEntriesReachSyslogAsRfc5424()
    {
        // Port 0 lets the OS choose a free loopback port, which is then written into the
        // SyslogPort setting.
        using var listener = new UdpClient(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        var syslog = new[]
        {
            new Setting { Key = "SyslogIp", Value = "127.0.0.1" },
            new Setting { Key = "SyslogPort", Value = port.ToString() },
            new Setting { Key = "SyslogTcp", Value = "False" },
        };
        using (var db = ProgramHost.Db())
        {
            db.Setting.AddRange(syslog);
            db.SaveChanges();
        }
        // The Syslog rows are removed in finally even if startup throws, so hosts started by later
        // tests never see them.
        ProgramHost sccApi;
        try
        {
            sccApi = new ProgramHost("Talrato.Fms.SccApi", "Talrato.Fms.SccApi");
        }
        finally
        {
            using var db = ProgramHost.Db();
            db.Setting.RemoveRange(db.Setting.Where(e => e.Key.StartsWith("Syslog")));
            db.SaveChanges();
        }
        using (sccApi)
        {
            var mac = TestData.NewMac();
            var response = await sccApi.Client.SendAsync(TestData.StateRequest(mac, TestData.DefaultSccPassword, TestData.Codec()));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var received = listener.ReceiveAsync();
            // Assert.Same fails if the 10-second delay wins the race, which means no datagram
            // arrived.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
            var text = Encoding.UTF8.GetString(received.Result.Buffer);
            // PRI 166 is facility 20 times 8 plus severity 6, followed by syslog version 1.
            Assert.StartsWith("<166>1 ", text);
            Assert.Contains($"[{mac}] successfully updated its state.", text);
        }
    }
}
