using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Data.Models;

namespace Talrato.Fms.Tests;

/// <summary>
/// Rows and requests that the tests make, as an SCC unit or the deployment would.
/// </summary>
public static class TestData
{
    /// <summary>The default password of a new unit, as SccOperation holds it.</summary>
    public const string DefaultSccPassword = "<default-scc-password>";

    private static readonly Random Random = new();

    public static string NewMac()
    {
        var bytes = new byte[6];
        Random.NextBytes(bytes);
        bytes[0] = 0x02;
        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>A codec type of its own, as the deployment's reference data would hold it.</summary>
    public static string Codec()
    {
        using var db = ProgramHost.Db();
        var codec = new Codec { Type = "Codec-" + Guid.NewGuid().ToString("N")[..8] };
        db.Codec.Add(codec);
        db.SaveChanges();
        return codec.Type;
    }

    public static AuthenticationHeaderValue Basic(string mac, string password)
    {
        return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(mac + ":" + password)));
    }

    public static HttpRequestMessage StateRequest(string mac, string password, string codecType, string state = "OnNetwork")
    {
        var body = new JObject
        {
            ["SccMacAddress"] = mac,
            ["IpAddress"] = "127.0.0.1",
            ["State"] = state,
            ["CodecType"] = codecType,
            ["Firmware"] = new JObject { ["Major"] = "3", ["Minor"] = "1", ["Patch"] = "2", ["Build"] = "7" },
        };
        return new HttpRequestMessage(HttpMethod.Post, "api1/state")
        {
            Headers = { Authorization = Basic(mac, password) },
            Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"),
        };
    }

    /// <summary>Background work of a program: waits up to fifteen seconds for its effect in the database.</summary>
    public static void Until(Func<SccContext, bool> effect)
    {
        for (var i = 0; i < 150; i++)
        {
            using var db = ProgramHost.Db();
            if (effect(db))
            {
                return;
            }
            Thread.Sleep(100);
        }
        Xunit.Assert.Fail("The background work left no effect in the database.");
    }
}
