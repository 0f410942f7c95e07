/*
 * Calls the running SCC API the way SCC units do and checks the answers, the stored rows and the
 * audit entries. Approved inserts a registered unit with its own MAC, and NewRegion a region with
 * encrypted credentials. Send signs requests with Basic auth from the unit's MAC and password.
 * Text and Json assert the status code and parse the body. Tests of the legacy SccEvent.aspx job
 * also read the SCC API program's printed output, where the update program's runs appear.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Xunit;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.Tests;

/// <summary>
/// The jobs that SCC units call (S1-S8), over HTTP against the running SCC API, each behind the
/// licence check: the unit is approved by inserting it with IsRegistered = 1.
/// </summary>
[Collection("programs")]
public class SccApiTests(Programs programs)
{
    /// <summary>
    /// The HTTP client of the running SCC API program.
    /// </summary>
    private HttpClient Api => programs.SccApi.Client;

    /// <summary>An approved unit of its own codec, inserted as an admin's approval leaves it.</summary>
    private static Scc Approved(string codecType = null, Guid regionId = default, short version = 2)
    {
        using var db = ProgramHost.Db();
        // A null codec type falls back to TestData.Codec(), and the codec row is loaded in the
        // same context so it attaches to the new unit.
        codecType ??= TestData.Codec();
        var mac = TestData.NewMac();
        // The name takes the MAC from its tenth character on; the unit's password is the encrypted
        // default password.
        var scc = new Scc
        {
            Id = Guid.NewGuid(), RegionId = regionId, Codec = db.Codec.Single(e => e.Type == codecType),
            MacAddress = mac, Name = "SCC " + mac[9..], IpAddress = "127.0.0.1", Username = "sysop",
            Password = Crypto.Encrypt(TestData.DefaultSccPassword), IsRegistered = true, Version = version,
            LastStateChangeTime = DateTime.UtcNow, FirmwareVersion = "SCC-2.1.0.5", AssignedFirmwareVersion = "",
            CodecSystemName = "", SerialNumber = "", Updated = true,
        };
        db.Scc.Add(scc);
        db.SaveChanges();
        return scc;
    }

    /// <summary>
    /// The SCC password is stored encrypted with the fixed user name "operator"; callers decrypt it
    /// to know what the unit must send.
    /// </summary>
    private static Region NewRegion(string sccPassword)
    {
        using var db = ProgramHost.Db();
        var region = new Region
        {
            Id = Guid.NewGuid(), Name = "Region " + Guid.NewGuid().ToString("N")[..8],
            SccPassword = Crypto.Encrypt(sccPassword), SccUsername = Crypto.Encrypt("operator"),
        };
        db.Region.Add(region);
        db.SaveChanges();
        return region;
    }

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, Scc scc, JToken body = null, string password = TestData.DefaultSccPassword)
    {
        // The unit authenticates with its MAC as user name, using the default SCC password unless
        // the test passes another.
        var request = new HttpRequestMessage(method, path) { Headers = { Authorization = TestData.Basic(scc.MacAddress, password) } };
        if (body != null)
        {
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        }
        return Api.SendAsync(request);
    }

    private static async Task<string> Text(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The body is included in the failure message, so an unexpected status shows the server's
        // answer.
        Assert.True(status == response.StatusCode, response.StatusCode + " " + text);
        return text;
    }

    private static async Task<JToken> Json(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        return JToken.Parse(await Text(response, status));
    }

    private static string[] Audited(Guid sccId, string action)
    {
        using var db = ProgramHost.Db();
        // Returns the audit messages of one action for one unit, so tests can count entries or
        // look for an exact text.
        return db.AuditLog.Where(e => e.SccId == sccId && e.Action.Name == action).Select(e => e.Message).ToArray();
    }


    [Fact]
    public async Task StateCreatesAnUnknownUnitUnregisteredInTheDefaultRegion()
    {
        var mac = TestData.NewMac();

        // The first state report from an unknown MAC with the default password creates the unit.
        var body = await Json(await Api.SendAsync(TestData.StateRequest(mac, TestData.DefaultSccPassword, TestData.Codec())));

        Assert.Equal(200, (int)body["ReturnObject"]);
        using var db = ProgramHost.Db();
        var scc = db.Scc.Single(e => e.MacAddress == mac);
        Assert.False(scc.IsRegistered);
        // The unit is placed in the Guid.Empty region and stays unregistered until approved.
        Assert.Equal(Guid.Empty, scc.RegionId);
        Assert.Equal("SCC-3.1.2.7", scc.FirmwareVersion);
        Assert.Equal((short)SccState.OnNetwork, db.StateChange.Single(e => e.SccId == scc.Id).ToState);
        Assert.Single(Audited(scc.Id, "SccUpdateState"));
    }

    [Fact]
    public async Task StateOfAnApprovedUnitIsStoredWithItsFirmwareVersion()
    {
        var scc = Approved();
        // "JoiningNetwork" is stored as EnteringNetwork, as in RuleTests.
        await Json(await Api.SendAsync(TestData.StateRequest(scc.MacAddress, TestData.DefaultSccPassword, scc.Codec.Type, "JoiningNetwork")));

        using var db = ProgramHost.Db();
        var change = db.StateChange.Single(e => e.SccId == scc.Id);
        Assert.Equal((short)SccState.EnteringNetwork, change.ToState);
        // The version is written both on the state change and on the unit.
        Assert.Equal("SCC-3.1.2.7", change.FirmwareVersion);
        var stored = db.Scc.Single(e => e.Id == scc.Id);
        Assert.Equal((short)SccState.EnteringNetwork, stored.State);
        Assert.Equal("SCC-3.1.2.7", stored.FirmwareVersion);
        Assert.Contains(scc.Label + " successfully updated its state.", Audited(scc.Id, "SccUpdateState"));
    }

    [Fact]
    public async Task DataAnswersHashesAndTheRegionPasswordThatTheUnitThenUses()
    {
        var region = NewRegion("region-" + Guid.NewGuid().ToString("N")[..8]);
        var scc = Approved(regionId: region.Id);
        // The region password decrypted, as the unit receives it and then logs in with it.
        var password = Crypto.Decrypt(region.SccPassword);
        var pin = "Pin-" + Guid.NewGuid().ToString("N")[..8];
        using (var db = ProgramHost.Db())
        {
            // The unit holds a setting named as a password of its codec that the region sets.
            db.CodecData.Add(new CodecData { RegionId = region.Id, Value = Crypto.Encrypt("Codec-Pass-1"), UpdateTime = DateTime.UtcNow,
                CodecSetting = new CodecSetting { CodecId = scc.Codec.Id, Name = pin, Description = pin, IsPassword = true } });
            // The unit holds its own value "1234" for the pin setting, while the region holds the
            // encrypted "Codec-Pass-1".
            db.SccData.Add(new SccData { SccId = scc.Id, Setting = new SccSetting { Name = pin, Description = pin, ValueType = "string" }, Value = "1234",
                VersionNumber = 1, Status = (short)SccSettingStatus.Current, CodecId = scc.Codec.Id, FirmwareVersion = scc.FirmwareVersion, DateCreated = DateTime.UtcNow });
            db.SaveChanges();
        }

        // Without a list of names the job answers hashes; with a comma list it answers the named
        // values.
        var hashes = await Json(await Send(HttpMethod.Get, $"api1/data/{scc.MacAddress}", scc));
        var values = await Json(await Send(HttpMethod.Get, $"api1/data/{scc.MacAddress}/SccPassword,SccName,SccUsername", scc));

        // The SccPassword hash is of the region's password, not of the default password the unit
        // still uses.
        Assert.Equal(Crypto.Hash(password), (string)hashes["SccPassword"]["Hash"]);
        Assert.Equal(Crypto.Hash(scc.Name), (string)hashes["SccName"]["Hash"]);
        Assert.Equal("Merge", (string)hashes["LicenseKeys"]["Master"]);
        // The pin's hash is of the region's decrypted codec password, not of the unit's "1234",
        // and its master is "Manager".
        Assert.Equal((Crypto.Hash("Codec-Pass-1"), "Manager"), ((string)hashes[pin]["Hash"], (string)hashes[pin]["Master"]));
        Assert.Equal(new Dictionary<string, string> { ["SccPassword"] = password, ["SccName"] = scc.Name, ["SccUsername"] = "operator" },
            values.ToObject<Dictionary<string, string>>());
        // The unit can now log in with the region password instead of the default one.
        await Json(await Send(HttpMethod.Get, $"api1/data/{scc.MacAddress}", scc, password: password));
        // Only one SccGetData entry is expected across the three reads.
        Assert.Single(Audited(scc.Id, "SccGetData"));
    }

    [Fact]
    public async Task DataIsCreatedSetAndDeleted()
    {
        var scc = Approved();
        var name = "Setting-" + Guid.NewGuid().ToString("N")[..8];
        var definition = new JObject { ["Description"] = "Volume", ["ValueList"] = "", ["ValueType"] = "int", ["Value"] = "5" };

        // Creates the setting with value "5" as version 1.
        await Json(await Send(HttpMethod.Post, $"api1/newdata/{scc.MacAddress}", scc, new JObject { [name] = definition }));
        // Sets the value to "7" and, through SerialNumber, the unit's serial; the answer lists
        // only the names that were set.
        var set = await Json(await Send(HttpMethod.Post, "api1/data", scc,
            new JObject { ["SccMacAddress"] = scc.MacAddress, [name] = "7", ["SerialNumber"] = "SN-1" }));
        Assert.Equal([name], set["ReturnObject"].ToObject<string[]>());
        using (var db = ProgramHost.Db())
        {
            var setting = db.SccSetting.Single(e => e.Name == name);
            var data = db.SccData.Where(e => e.SettingId == setting.Id).OrderBy(e => e.VersionNumber).ToList();
            Assert.Equal(new[] { "5", "7" }, data.Select(e => e.Value));
            // The earlier value is kept as Passive, and the new one becomes Current.
            Assert.Equal(new[] { (short)SccSettingStatus.Passive, (short)SccSettingStatus.Current }, data.Select(e => e.Status));
            Assert.Equal("SN-1", db.Scc.Single(e => e.Id == scc.Id).SerialNumber);
        }

        await Json(await Send(HttpMethod.Post, $"api1/deldata/{scc.MacAddress}", scc, new JArray(name)));

        using (var db = ProgramHost.Db())
        {
            // Deleting the data marks the current row, version 2, deleted.
            Assert.True(db.SccData.Single(e => e.SccId == scc.Id && e.VersionNumber == 2).Deleted);
        }
        Assert.Single(Audited(scc.Id, "SccInitData"));
        Assert.Single(Audited(scc.Id, "SccSetData"));
        Assert.Single(Audited(scc.Id, "SccDelData"));
    }

    [Fact]
    public async Task AlertsReplaceTheUnitsAlerts()
    {
        var scc = Approved();

        await Json(await Send(HttpMethod.Post, $"api1/alert/{scc.MacAddress}", scc, new JArray("FanFail", "Hot")));
        // The second upload replaces the first: only "Hot" remains.
        await Json(await Send(HttpMethod.Post, $"api1/alert/{scc.MacAddress}", scc, new JArray("Hot")));

        using var db = ProgramHost.Db();
        Assert.Equal(new[] { "Hot" }, db.Set<SccAlert>().Where(e => e.SccId == scc.Id).Select(e => e.Alert));
        // The audit of the first upload lists the alerts comma-separated inside brackets.
        Assert.Contains(scc.Label + " successfully uploaded alerts [FanFail,Hot].", Audited(scc.Id, "SccAlerts"));
    }

    /// <summary>A firmware row of its own, with its file where Firmware.GetFirmwareContent reads it.</summary>
    private static Firmware NewFirmware(byte[] content)
    {
        // A random six-digit build keeps the file name and Display apart from other tests'
        // firmware.
        var build = Random.Shared.Next(100000, 999999).ToString();
        var firmware = new Firmware
        {
            FileName = $"scc-{build}.tar", Display = $"SCC-4.2.1.{build}", Major = 4, Minor = 2, Patch = 1, Build = build,
            DateCreated = DateTime.UtcNow, Version = (short)HardwareVersion.SccGen2, Hash = Crypto.Hash(content),
        };
        // The file is written where the program reads firmware content from.
        File.WriteAllBytes("/home/app/var/fmsfirmware/" + firmware.FileName, content);
        using var db = ProgramHost.Db();
        db.Firmware.Add(firmware);
        db.SaveChanges();
        return firmware;
    }

    [Fact]
    public async Task AssignedFirmwareIsAnsweredAndDownloaded()
    {
        var firmware = NewFirmware(Encoding.ASCII.GetBytes("firmware image"));
        var scc = Approved();
        using (var db = ProgramHost.Db())
        {
            // The unit is assigned this firmware by its Display text.
            db.Scc.Single(e => e.Id == scc.Id).AssignedFirmwareVersion = firmware.Display;
            db.SaveChanges();
        }

        var assigned = await Json(await Send(HttpMethod.Get, $"api1/firmware/assigned/{scc.MacAddress}", scc));
        // The package path is major/minor/patch/build, matching Major 4, Minor 2, Patch 1.
        var download = await Send(HttpMethod.Get, $"api1/firmware/packages/4/2/1/{firmware.Build}", scc);

        Assert.True((bool)assigned["Assigned"]);
        // Build is stored as text but answered as a number.
        Assert.Equal(int.Parse(firmware.Build), (int)assigned["AssignedFirmware"]["Build"]);
        Assert.Equal("firmware image", await download.Content.ReadAsStringAsync());
        Assert.Equal(firmware.FileName, download.Content.Headers.ContentDisposition.FileName);
        Assert.Single(Audited(scc.Id, "SccDownloadFirmware"));
    }

    [Fact]
    public async Task DownloadOfAnUnknownFirmwareAnswers404Whole()
    {
        var scc = Approved();

        // An unknown build answers 404 with a JSON message.
        var body = await Json(await Send(HttpMethod.Get, "api1/firmware/packages/4/2/1/none", scc), HttpStatusCode.NotFound);

        Assert.Equal("Firmware not found.", (string)body["MessageList"].Single());
        // The audit names the version built from the path, SCC-4.2.1.none.
        Assert.Contains(scc.Label + " could not download the firmware SCC-4.2.1.none.", Audited(scc.Id, "SccDownloadFirmware"));
    }

    [Fact]
    public async Task LogsAreStored()
    {
        var scc = Approved();

        await Json(await Send(HttpMethod.Post, "api1/logs", scc,
            new JObject { ["SccMacAddress"] = scc.MacAddress, ["LogData"] = "line 1\nline 2", ["SccMode"] = "update", ["Success"] = "true" }));

        using var db = ProgramHost.Db();
        var log = db.LogFile.Single(e => e.SccId == scc.Id);
        Assert.Equal(("line 1\nline 2", "update", true), (log.Content, log.SccMode, log.Success));
        Assert.Single(Audited(scc.Id, "SccSetLogFile"));
    }

    [Fact]
    public async Task AuditMessagesAreStored()
    {
        var scc = Approved();

        await Json(await Send(HttpMethod.Post, "api1/audit", scc, new JObject { ["SccMacAddress"] = scc.MacAddress, ["Message"] = "Reset pressed" }));

        Assert.Equal([scc.Label + ":  Reset pressed"], Audited(scc.Id, "SccAudit"));
    }

    private Task<HttpResponseMessage> SccEvent(string mac, string type, string mode, string version = "SCC-2.1.0.5")
    {
        return Api.GetAsync($"SccEvent.aspx?ip=127.0.0.1&mac={mac}&version={version}&type={type}&mode={mode}");
    }

    [Fact]
    public async Task SccEventRegistersAnOlderUnitUnapproved()
    {
        var mac = TestData.NewMac();

        var response = await SccEvent(mac, TestData.Codec(), "enter");

        Assert.Equal("Cannot update an unapproved SCC", await Text(response, HttpStatusCode.InternalServerError));
        using var db = ProgramHost.Db();
        var scc = db.Scc.Include(e => e.SccUpdate).Single(e => e.MacAddress == mac);
        // The unit is created unregistered with Version 1 and State 2, and the job answers the
        // unapproved error.
        Assert.Equal((false, (short)1, (short)2), (scc.IsRegistered, scc.Version, scc.State));
        // Exactly one update is queued for the new unit: the SCC password.
        Assert.Equal((short)UpdateType.SccPassword, scc.SccUpdate.Single().UpdateType);
        Assert.Single(db.StateChange.Where(e => e.SccId == scc.Id));
    }

    [Fact]
    public async Task SccEventSendsQueuedSettingsThroughTheUpdateProgram()
    {
        var password = "region-" + Guid.NewGuid().ToString("N")[..8];
        var region = NewRegion(password);
        var scc = Approved(regionId: region.Id, version: 1);
        using (var db = ProgramHost.Db())
        {
            // A plain value and a password value, as the management program stores them, and the updates that it
            // queues for a region's new SCC credentials.
            db.CodecData.Add(new CodecData { RegionId = region.Id, Value = "42", UpdateTime = DateTime.UtcNow,
                CodecSetting = new CodecSetting { CodecId = scc.Codec.Id, Name = "Volume", Description = "Volume", ValueType = "int" } });
            // A password value containing '&' and '=', to show how it is encoded on the update
            // program's command line.
            db.CodecData.Add(new CodecData { RegionId = region.Id, Value = Crypto.Encrypt("Codec&Pass=1"), UpdateTime = DateTime.UtcNow,
                CodecSetting = new CodecSetting { CodecId = scc.Codec.Id, Name = "AdminPassword", Description = "Admin Password", IsPassword = true } });
            db.SccUpdate.Add(new SccUpdate(scc.Id, UpdateType.SccPassword));
            db.SccUpdate.Add(new SccUpdate(scc.Id, UpdateType.SccUsername));
            // Updated false marks the unit as having work pending.
            db.Scc.Single(e => e.Id == scc.Id).Updated = false;
            db.SaveChanges();
        }

        var response = await SccEvent(scc.MacAddress, scc.Codec.Type, "enter");

        // The answer says new data is on its way; the update program runs afterwards.
        Assert.Equal("<!--newdata-->", await Text(response));
        // Done when the unit has taken the region's encrypted password, is marked Updated, and has
        // no queued update left.
        TestData.Until(db => db.Scc.Any(e => e.Id == scc.Id && e.Updated && e.Password == region.SccPassword && !e.SccUpdate.Any()));
        // The update program prints one line a run; the values end at '&' or at the ", password" that follows.
        string[] Runs() => programs.SccApi.Output.Split('\n').Where(e => e.Contains($"data sccpass={password}&")).ToArray();
        // There must be exactly one run. Its commas become '&', so each value checked below is
        // bounded by '&' on both sides.
        var run = Assert.Single(Runs()).Replace(",", "&");
        Assert.Contains("&Volume=42&", run);
        // '&' and '=' inside the value are percent-encoded as %26 and %3D.
        Assert.Contains("&AdminPassword=Codec%26Pass%3D1&", run);

        // With nothing queued the second event answers nodata.
        Assert.Equal("<!--nodata-->", await Text(await SccEvent(scc.MacAddress, scc.Codec.Type, "enter")));
        // Gives a second run, if one were started, time to print before the count is checked.
        Thread.Sleep(500);
        Assert.Single(Runs());
    }

    [Fact]
    public async Task SccEventPushesAssignedFirmwareThroughNetBurner()
    {
        var codec = TestData.Codec();
        using (var db = ProgramHost.Db())
        {
            // A CodecSupport row for this test's codec, inserted with raw SQL; ExecuteSql passes
            // the interpolated values as parameters.
            db.Database.ExecuteSql($"INSERT INTO CodecSupport (CodecType, UdpUpToVersion) VALUES ({codec}, {"SCC-2.0"})");
        }
        var firmware = NewFirmware([1, 2, 3]);
        // An older unit (Version 1) of that codec, at the default version SCC-2.1.0.5.
        var scc = Approved(codec, version: 1);
        using (var db = ProgramHost.Db())
        {
            db.Scc.Single(e => e.Id == scc.Id).AssignedFirmwareVersion = firmware.Display;
            db.SaveChanges();
        }

        var response = await SccEvent(scc.MacAddress, codec, "update");

        // With firmware assigned, an "update" event answers firmware.
        Assert.Equal("<!--firmware-->", await Text(response));
        // Done when a NetBurner task for this unit and firmware has finished with success and
        // return code 0.
        TestData.Until(db => db.NetBurnerTask.Any(e => e.SccId == scc.Id && e.FirmwareId == firmware.Id && e.Success && e.ReturnCode == 0));
        using (var db = ProgramHost.Db())
        {
            // A finished push clears the assignment.
            Assert.Equal("", db.Scc.Single(e => e.Id == scc.Id).AssignedFirmwareVersion);
        }
    }

    [Fact]
    public async Task SccEventRefusesAnUnknownCodecType()
    {
        var response = await SccEvent(TestData.NewMac(), "no-such-codec", "enter");

        // An unknown codec type answers 500 with the type named in the text.
        Assert.Equal("Codec of type no-such-codec could not be found", await Text(response, HttpStatusCode.InternalServerError));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StateRefusesAWrongPassword(bool known)
    {
        // The same wrong password is checked for a known unit and for an unknown MAC; each gets
        // its own message.
        var mac = known ? Approved().MacAddress : TestData.NewMac();

        var body = await Json(await Api.SendAsync(TestData.StateRequest(mac, "wrong", TestData.Codec())), HttpStatusCode.Unauthorized);

        Assert.Equal(known ? "Incorrect SCC Password." : "Incorrect default SCC Password.", (string)body["MessageList"][0]);
    }

    [Fact]
    public async Task AnUnapprovedUnitGets401()
    {
        var mac = TestData.NewMac();
        var codec = TestData.Codec();
        // The first report creates the unit unapproved; the second is refused.
        await Json(await Api.SendAsync(TestData.StateRequest(mac, TestData.DefaultSccPassword, codec)));

        var state = await Json(await Api.SendAsync(TestData.StateRequest(mac, TestData.DefaultSccPassword, codec)), HttpStatusCode.Unauthorized);
        // The data job also refuses the unapproved unit.
        var data = await Api.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"api1/data/{mac}") { Headers = { Authorization = TestData.Basic(mac, TestData.DefaultSccPassword) } });

        Assert.Equal("SCC is not approved yet.", (string)state["MessageList"][0]);
        Assert.Equal(HttpStatusCode.Unauthorized, data.StatusCode);
    }

    [Fact]
    public async Task StateRefusesAnUnknownCodecType()
    {
        var body = await Json(await Api.SendAsync(TestData.StateRequest(TestData.NewMac(), TestData.DefaultSccPassword, "no-such-codec")), HttpStatusCode.InternalServerError);

        // The state job's message differs from the text that SccEvent.aspx gives for the same
        // case.
        Assert.Equal("Codec not found.", (string)body["MessageList"][0]);
    }

    [Fact]
    public async Task StateRefusesABadStateString()
    {
        var scc = Approved();
        // "Sleeping" is the string ParseState rejects in RuleTests; over HTTP it gives a 500
        // answer.
        var body = await Json(await Api.SendAsync(TestData.StateRequest(scc.MacAddress, TestData.DefaultSccPassword, scc.Codec.Type, "Sleeping")), HttpStatusCode.InternalServerError);

        Assert.Equal("Invalid Scc State", (string)body["MessageList"][0]);
    }
}
