/*
 * Drives the management program over HTTP the way the admin front end does, and checks each
 * outcome three ways: the JSON envelope it answers with, the rows it leaves in the database and
 * the audit entries it writes. Each test inserts the rows it needs directly through
 * ProgramHost.Db, calls endpoints through Send or Ok, then reads the results back with a fresh
 * context. Send asserts HTTP 200 and parses the body, while Ok also asserts Success with an empty
 * MessageList and unwraps ReturnObject. Codecs handed out by NewCodec are collected in _codecs,
 * and Dispose marks them deleted after each test, since xUnit makes a new instance per test.
 * AuditMark and AuditEntries narrow audit lookups to entries written after a point or holding
 * unique text, so repeated runs do not see each other's rows.
 */
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Xunit;

namespace Talrato.Fms.Tests;

/// <summary>
/// The management jobs M1-M9, M14 and M15 as the admin front end runs them: HTTP against the
/// running management program with a session cookie of stubs/session-service/sessions.json. The rows that
/// a job needs behind the licence (SCCs, codecs, settings) are inserted directly.
/// </summary>
[Collection("programs")]
public class ManagementTests(Programs programs) : IDisposable
{
    /// <summary>
    /// Short aliases, so that each call reads as a verb and a path.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Delete = HttpMethod.Delete;
    /// <summary>
    /// The client signed in as admin-session; Send and Ok use it whenever no other client is
    /// passed.
    /// </summary>
    private readonly HttpClient _admin = programs.SignedIn("admin-session");
    /// <summary>
    /// Ids of the codecs this instance handed out, kept so that Dispose can mark them and their
    /// settings deleted.
    /// </summary>
    private readonly List<int> _codecs = [];

    [Fact]
    public async Task SignedInUsersSeeTheirRoleAndTheKindOfLogin()
    {
        // The same endpoint answers according to the session: the admin cookie yields the
        // superadmin role and the user cookie the plain user role.
        var admin = await Send(Get, "api1/current-user");
        var user = await Send(Get, "api1/current-user", client: programs.SignedIn("user-session"));

        Assert.Equal("superadmin", (string)admin["role"]);
        Assert.Equal("administrator", (string)admin["name"]);
        Assert.Equal("user", (string)user["role"]);
        // The ReturnObject of api1/windows is false, which matches the Windows setting read as
        // "false" in the settings test.
        Assert.False((bool)await Ok(Get, "api1/windows"));
    }

    [Fact]
    public async Task TheVersionAndTheSettingsAreReadAndWritten()
    {
        // A unique key keeps repeated runs from colliding. The value holds a space and quotes, so
        // both the JSON round trip and the audited value are tested with characters that need
        // escaping.
        var key = Unique("TestSetting");
        const string value = "on \"all\"";
        try
        {
            // Settings are posted as an array, so one call may write several keys.
            await Ok(Post, "api1/settings", new[] { new { Key = key, Value = value, Version = 0 } });

            var settings = await Ok(Get, "api1/settings");
            Assert.Contains(settings, e => (string)e["Key"] == key && (string)e["Value"] == value);
            Assert.Contains(settings, e => (string)e["Key"] == "Windows" && (string)e["Value"] == "false");
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)await Ok(Get, "api1/version"));
            // The audit entry's NewValue is a JSON object keyed by the setting key, so the value
            // is read back through that key.
            Assert.Equal(1, Audit("SCCManagerSettingsUpdate", key).Status);
            Assert.Equal(value, (string)JObject.Parse(Audit("SCCManagerSettingsUpdate", key).NewValue)[key]);
        }
        finally
        {
            // The row is removed directly in finally, so a failed assertion does not leave the
            // setting behind.
            using var db = ProgramHost.Db();
            db.Setting.RemoveRange(db.Setting.Where(e => e.Key == key));
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task AdminGroupsAndTheAdminPasswordAreSet()
    {
        // The whole settings object is kept, so that finally can post it back unchanged.
        var groups = await Ok(Get, "api1/setting");
        string password;
        using (var db = ProgramHost.Db())
        {
            // The stored password, in its encrypted form, is saved so that finally can restore it
            // without knowing the plain text.
            password = db.AdminUser.Single(e => e.UserName == "sysop").Password;
        }
        // The marker serves as both the group name and the new password; because it is unique, it
        // also finds the group audit entry.
        var marker = Unique("CN=Operators");
        try
        {
            // DeepClone leaves groups intact for the restore, and only UserGroups is changed on
            // the copy.
            var changed = (JObject)groups.DeepClone();
            changed["UserGroups"] = marker;
            await Ok(Post, "api1/setting/groups", changed);
            // The mark is taken after the group update. The password audit is then searched only
            // among later entries, because its text "admin password" is not unique.
            var mark = AuditMark();
            await Ok(Post, "api1/setting/password", new { Password = marker, PasswordRepeat = marker });

            Assert.Equal(marker, (string)(await Ok(Get, "api1/setting"))["UserGroups"]);
            using var db = ProgramHost.Db();
            // The stored password is compared with a fresh encryption of the marker, so this
            // assertion holds only if Crypto.Encrypt gives the same output for the same input.
            Assert.Equal(Crypto.Encrypt(marker), db.AdminUser.Single(e => e.UserName == "sysop").Password);
            Assert.Equal(1, Audit("AdminGroupUpdate", marker).Status);
            Assert.Equal(1, Audit("AdminPasswordChange", "admin password", mark).Status);
        }
        finally
        {
            // Groups are restored through the API, and the password is restored directly by
            // writing back the saved encrypted value.
            await Ok(Post, "api1/setting/groups", groups);
            using var db = ProgramHost.Db();
            db.AdminUser.Single(e => e.UserName == "sysop").Password = password;
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task TheLicenceIsUnlicensedAndAKeyFileThatDoesNotMatchIsRefused()
    {
        // The licence check reads the host's MAC from the environment, as the deployment sets it.
        Environment.SetEnvironmentVariable("MAC", "02:00:00:00:00:05");
        // This test starts a host of its own while MAC is set, so that host's licence check sees
        // the value. The variable is cleared right after, so hosts started later in this process
        // do not inherit it.
        using var management = new ProgramHost("Talrato.Management", "Talrato.Management");
        Environment.SetEnvironmentVariable("MAC", null);
        // A new HttpClient aimed at this host carries the admin cookie, and it is passed to Send
        // explicitly.
        var client = new HttpClient { BaseAddress = management.Client.BaseAddress };
        client.DefaultRequestHeaders.Add("Cookie", "OpisSession=admin-session");
        // The key file has the shape the upload reads (a key code object and a licence key), but
        // the upload refuses it for this host.
        var keyFile = new JObject
        {
            ["FmsKeyCode"] = new JObject { ["Version"] = 1, ["NumSccs"] = 1000 },
            ["LicenseKey"] = "3a1b2c3d-4e5f6a7b-8c9d0e1f-2a3b4c5d-0000001",
        };
        // The mark is taken before the upload, so the refusal is found by its generic "could not
        // update" text.
        var mark = AuditMark();

        var licence = await Send(Get, "api1/setting/keycode", client: client);
        var refused = await Send(Post, "api1/setting/keycode", Form(("file", "licence.json", keyFile.ToString())), client);

        // With no licence stored, the key code reports zero SCCs.
        Assert.Equal(0, (int)licence["ReturnObject"]["NumSccs"]);
        Assert.False((bool)refused["Success"]);
        Assert.Equal("Invalid license key!", (string)refused["MessageList"][0]);
        using var db = ProgramHost.Db();
        // Neither licence setting is written when the key is refused.
        Assert.False(db.Setting.Any(e => e.Key == "FmsLicenseKey" || e.Key == "FmsKeyCode"));
        Assert.Equal(2, Audit("LicenseUpdate", "could not update", mark).Status);
    }

    [Fact]
    public async Task RegionsAreAddedWithTheCodecDefaultsEditedAndDeleted()
    {
        var codec = NewCodec();
        // A codec setting with default 42. Adding a region must create a CodecData row for it that
        // carries that default.
        var setting = Insert(new CodecSetting { CodecId = codec.Id, Name = "Volume", Description = "Volume", ValueType = "int", DefaultValue = "42" });
        var name = Unique("Region");

        var id = (Guid)(await Ok(Post, "api1/region/add", new { Name = name, Description = "first" }))["Id"];
        await Ok(Post, "api1/region/edit", new { Id = id, Name = name, Description = "second" });
        var region = await Ok(Get, $"api1/region/get/{id}");
        var list = await Ok(Get, "api1/region/list");
        // An SCC is placed in the region before the region is deleted, so the deletion's effect on
        // its SCCs can be checked.
        var scc = NewScc(codec.Id, id);
        await Ok(Delete, $"api1/region/delete/{id}");

        // Once the region is deleted, getting it still answers 200, but with Success false.
        Assert.False((bool)(await Send(Get, $"api1/region/get/{id}"))["Success"]);
        Assert.Equal("second", (string)region["Description"]);
        Assert.Contains(list, e => (Guid)e["Id"] == id);
        using var db = ProgramHost.Db();
        var data = db.CodecData.Single(e => e.RegionId == id && e.CodecSettingId == setting.Id);
        // The region's CodecData row holds the default and ActionType 1, and it remains after the
        // region row itself is gone.
        Assert.Equal(("42", (short)1), (data.Value, data.ActionType));
        Assert.False(db.Region.Any(e => e.Id == id));
        // Deleting the region resets the SCC's RegionId to Guid.Empty instead of deleting the SCC.
        Assert.Equal(Guid.Empty, db.Scc.Single(e => e.Id == scc.Id).RegionId);
        // The queued update types are sorted before they are compared, so the order in which the
        // rows were written does not matter.
        Assert.Equal([1, 10], Updates(db, scc.Id).Select(e => (int)e.UpdateType).Order());
        // Each region action is audited once with Status 1, and its entry is found by the unique
        // region name.
        Assert.All(new[] { "AddRegion", "UpdateRegion", "DeleteRegion" }, action => Assert.Equal(1, Audit(action, name).Status));
    }

    [Fact]
    public async Task RegionPasswordsAreListedAndQueuedForTheSccsOfTheRegion()
    {
        var codec = NewCodec();
        var setting = Insert(new CodecSetting { CodecId = codec.Id, Name = "AdminPassword", Description = "Admin Password", IsPassword = true });
        var region = NewRegion();
        var scc = NewScc(codec.Id, region.Id);

        // Id -1 addresses the region's own SCC password, which is stored on the Region row and
        // takes Value2 as its second value; no CodecId is sent for it.
        await Ok(Post, "api1/passwords/update", new { Id = -1, RegionId = region.Id.ToString(), Value = "Scc-Pass-1", Value2 = "operator" });
        // A positive Id addresses a codec password setting, which is stored as a CodecData row for
        // the region.
        await Ok(Post, "api1/passwords/update", new { Id = setting.Id, CodecId = codec.Id, RegionId = region.Id.ToString(), Value = "Codec-Pass-1" });
        var types = await Ok(Get, "api1/passwords/list");
        var rows = (await Ok(Get, "api1/passwords/all")).Where(e => (Guid)e["RegionId"] == region.Id).ToList();

        // The listed description reads "Codec Admin Password" for a setting described as "Admin
        // Password".
        Assert.Contains(types, e => (int)e["Id"] == setting.Id && (string)e["Description"] == "Codec Admin Password");
        Assert.Equal("operator", (string)rows.Single(e => (int)e["CodecSettingId"] == -1)["Value2"]);
        Assert.Equal(1, (int)rows.Single(e => (int)e["CodecSettingId"] == setting.Id)["ActionType"]);
        using var db = ProgramHost.Db();
        Assert.Equal(Crypto.Encrypt("Scc-Pass-1"), db.Region.Single(e => e.Id == region.Id).SccPassword);
        Assert.Equal(Crypto.Encrypt("Codec-Pass-1"), db.CodecData.Single(e => e.RegionId == region.Id && e.CodecSettingId == setting.Id).Value);
        // Tuples are (UpdateType, UpdatedParamId), sorted. The codec password row carries its
        // setting id, and the other rows carry -1.
        Assert.Equal([(1, -1), (2, setting.Id), (10, -1)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)).Order());
        // The two password changes give two successful audit entries under the region's name.
        Assert.Equal(2, AuditEntries("ChangeRegionPassword", region.Name).Count(e => e.Status == 1));
    }

    [Fact]
    public async Task AWeakCodecUserPasswordIsRefusedInStrongSecurityMode()
    {
        var codec = NewCodec();
        var region = NewRegion();
        var mode = Insert(new CodecSetting { CodecId = codec.Id, Name = "StrongSecurityMode", Description = "Strong security", ValueType = "bool" });
        var password = Insert(new CodecSetting { CodecId = codec.Id, Name = "UserPassword", Description = "User Password", IsPassword = true, IsCodecUser = true });
        // Strong security mode is switched on for the region by a CodecData row that holds "True"
        // for the bool setting.
        Insert(new CodecData { CodecSettingId = mode.Id, RegionId = region.Id, Value = "True", ActionType = 1, UpdateTime = DateTime.UtcNow });
        var mark = AuditMark();

        // The password targets a codec user setting (IsCodecUser), which is checked for strength
        // while the mode is on; this one is refused.
        var result = await Send(Post, "api1/passwords/update", new { Id = password.Id, CodecId = codec.Id, RegionId = region.Id.ToString(), Value = "Short-Pass-1", IsCodecUser = true });

        Assert.False((bool)result["Success"]);
        Assert.Equal("Password is too weak.", (string)result["MessageList"][0]);
        using var db = ProgramHost.Db();
        // No value is stored for the refused password.
        Assert.False(db.CodecData.Any(e => e.CodecSettingId == password.Id));
        Assert.Equal(2, Audit("ChangeRegionPassword", "could not change", mark).Status);
    }

    [Fact]
    public async Task RegionDataIsListedAndSetForTheCodecOfTheRegion()
    {
        var codec = NewCodec();
        var setting = Insert(new CodecSetting { CodecId = codec.Id, Name = "Volume", Description = "Volume", ValueType = "int" });
        var region = NewRegion();
        var scc = NewScc(codec.Id, region.Id);

        var codecs = await Ok(Get, "api1/codec/list");
        var types = await Ok(Get, "api1/region-data/list");
        // The region-data list already holds a row for the new region and the new setting. That
        // row is edited in place and posted back to its own Id.
        var row = (await Ok(Get, "api1/region-data")).Single(e => (Guid)e["RegionId"] == region.Id && (int)e["CodecSettingId"] == setting.Id);
        row["Value"] = "7";
        // The post answers with the Id of the stored row, which is then fetched to check its value
        // and ActionType 1.
        var id = (int)(await Ok(Post, $"api1/region-data/{row["Id"]}", row))["Id"];
        var datum = await Ok(Get, $"api1/region-data/{id}");

        Assert.Contains(codecs, e => (string)e["Type"] == codec.Type);
        Assert.Contains(types, e => (int)e["Id"] == setting.Id);
        Assert.Equal(("7", 1), ((string)datum["Value"], (int)datum["ActionType"]));
        using var db = ProgramHost.Db();
        // Exactly one update is queued, type 2 for this setting, so no sort is needed.
        Assert.Equal([(2, setting.Id)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)));
        // The newest audit entry for the region carries the new value as NewValue.
        Assert.Equal("7", Audit("ChangeRegionSetting", region.Name).NewValue);
    }

    [Fact]
    public async Task AnSccIsListedWithItsStateChangesKeysLogsAndCertificate()
    {
        // Guid.Empty places the SCC in no region. The certificate string is only stored and
        // compared as text.
        var scc = NewScc(NewCodec().Id, Guid.Empty, certificate: "-----BEGIN CERTIFICATE-----");
        // A unique key ensures that the licence key read back belongs to this test.
        var key = "1" + Unique("-KEY");
        Insert(new StateChange { SccId = scc.Id, FromState = 1, ToState = 2, FirmwareVersion = scc.FirmwareVersion, IpAddress = "127.0.0.1", MacAddress = scc.MacAddress, StateChangeTime = DateTime.UtcNow });
        Insert(new SccKey { SccId = scc.Id, LicenseKey = key });
        Insert(new LogFile { SccId = scc.Id, Content = "log", Success = true, SccMode = "Normal", DateCreated = DateTime.UtcNow });
        // The log filter takes dates as MM/dd/yyyy in the invariant culture. Today in UTC matches
        // the log row's DateCreated, and EndDate is sent empty.
        var today = DateTime.UtcNow.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

        var all = await Ok(Get, "api1/scc/list");
        // The number in the list path selects the SCC version. NewScc makes Version 2 SCCs, so
        // this one appears under 2 and not under 1.
        var gen4 = await Ok(Get, "api1/scc/list/2");
        var gen2 = await Ok(Get, "api1/scc/list/1");
        var got = await Ok(Get, $"api1/scc/get/{scc.Id}");
        var withCertificate = await Ok(Get, $"api1/scc/get-cert/{scc.Id}");
        var states = await Ok(Get, $"api1/scc/statechange/{scc.Id}");
        var keys = await Ok(Get, $"api1/scc/licensekey/{scc.Id}");
        var logs = await Ok(Post, $"api1/scc/logfiles/{scc.Id}", new { StartDate = today, EndDate = "" });
        var missing = Guid.NewGuid();

        Assert.Contains(all, e => (Guid)e["Id"] == scc.Id);
        Assert.Contains(gen4, e => (Guid)e["Id"] == scc.Id);
        Assert.DoesNotContain(gen2, e => (Guid)e["Id"] == scc.Id);
        // get returns the key stored in SccKey as FirmwareLicenseKey, next to the SCC's own
        // fields.
        Assert.Equal((scc.MacAddress, key), ((string)got["MacAddress"], (string)got["FirmwareLicenseKey"]));
        // get-cert returns the certificate row nested under Certificate, with its text in a field
        // of the same name.
        Assert.Equal("-----BEGIN CERTIFICATE-----", (string)withCertificate["Certificate"]["Certificate"]);
        Assert.Equal(2, (int)states.Single()["ToState"]);
        Assert.Equal(key, (string)keys.Single()["LicenseKey"]);
        Assert.Equal("log", (string)logs.Single()["Content"]);
        // An unknown id answers 200 with Success false on both get endpoints.
        Assert.False((bool)(await Send(Get, $"api1/scc/get/{missing}"))["Success"]);
        Assert.False((bool)(await Send(Get, $"api1/scc/get-cert/{missing}"))["Success"]);
    }

    [Fact]
    public async Task AnSccIsEditedMovedToARegionAndAssignedFirmware()
    {
        var codec = NewCodec();
        var region = NewRegion();
        var scc = NewScc(codec.Id, Guid.Empty);
        // The Display is randomized so it differs from firmware made by other runs; the assignment
        // below is expected to copy it to the SCC.
        var firmware = Insert(new Firmware { FileName = "fw.bin", Display = $"SCC-4.{Random.Shared.Next(1000)}.0.1", Major = 4, Minor = 0, Patch = 0, Build = "1", Version = 2, DateCreated = DateTime.UtcNow });
        // The edit posts back the object just fetched, so only the three fields changed here
        // differ from the stored SCC.
        var edited = await Ok(Get, $"api1/scc/get/{scc.Id}");
        edited["Name"] = "Room 12";
        edited["FirmwareLicenseKey"] = "1" + Unique("-KEY");
        // AssignedFirmwareVersion is sent as null in the edit; the firmware call below is what
        // sets it.
        edited["AssignedFirmwareVersion"] = null;

        await Ok(Post, "api1/scc/edit", edited);
        // The region and firmware calls both take a list of SCC ids, so one call can move or
        // assign several SCCs.
        await Ok(Post, "api1/scc/region", new { sccIds = new[] { scc.Id }, regionId = region.Id });
        await Ok(Post, "api1/scc/firmware", new { sccIds = new[] { scc.Id }, firmwareId = firmware.Id });

        using var db = ProgramHost.Db();
        var stored = db.Scc.Single(e => e.Id == scc.Id);
        Assert.Equal(("Room 12", region.Id, firmware.Display), (stored.Name, stored.RegionId, stored.AssignedFirmwareVersion));
        // The licence key from the edit ends up in SccKey, not on the Scc row.
        Assert.Equal((string)edited["FirmwareLicenseKey"], db.SccKey.Single(e => e.SccId == scc.Id).LicenseKey);
        // Sorted (UpdateType, UpdatedParamId) pairs from the edit, the move and the assignment
        // together; type 5 carries -2 as its parameter.
        Assert.Equal([(1, -1), (4, -1), (5, -2), (6, -1), (10, -1)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)).Order());
        Assert.All(new[] { "UpdateScc", "UpdateSccRegion", "AssignSccFirmware" }, action => Assert.Equal(1, Audit(action, scc.Id.ToString()).Status));
    }

    [Fact]
    public async Task SccsAreDeletedOneByOneAndInBulk()
    {
        var codec = NewCodec().Id;
        var region = NewRegion().Id;
        // One SCC goes through the single delete. The bulk pair holds one SCC without a
        // certificate and one with, so both cases pass through the bulk path.
        var one = NewScc(codec, region, certificate: "-----BEGIN CERTIFICATE-----");
        var bulk = new[] { NewScc(codec, region), NewScc(codec, region, certificate: "-----BEGIN CERTIFICATE-----") };

        await Ok(Delete, $"api1/scc/delete/{one.Id}");
        // The bulk delete takes the id list as a JSON body on a DELETE request.
        await Ok(Delete, "api1/scc/delete", bulk.Select(e => e.Id));

        using var db = ProgramHost.Db();
        foreach (var id in bulk.Select(e => e.Id).Append(one.Id))
        {
            var scc = db.Scc.Single(e => e.Id == id);
            // Deletion is soft: the row stays, marked Deleted, unregistered, out of its region and
            // without a certificate.
            Assert.Equal((true, false, Guid.Empty, (int?)null), (scc.Deleted, scc.IsRegistered, scc.RegionId, scc.CertificateId));
            Assert.Equal(1, Audit("DeleteScc", id.ToString()).Status);
        }
        // The certificate rows themselves are gone. Their ids come from the objects NewScc
        // returned, which EF filled in when it saved them.
        Assert.False(db.Set<ServerCertificate>().Any(e => e.Id == one.CertificateId || e.Id == bulk[1].CertificateId));
    }

    [Fact]
    public async Task ApprovingAnSccBeyondTheLicenceIsRefused()
    {
        // An unregistered SCC is created, and approval is expected to fail on the SCC count of the
        // licence.
        var scc = NewScc(NewCodec().Id, Guid.Empty, registered: false);

        var result = await Send(Post, "api1/scc/approve", new[] { scc.Id });

        Assert.False((bool)result["Success"]);
        Assert.Equal("The maximum number of SCC's has been reached.", (string)result["MessageList"][0]);
        using var db = ProgramHost.Db();
        // The refused approval leaves the row unregistered.
        Assert.False(db.Scc.Single(e => e.Id == scc.Id).IsRegistered);
    }

    [Fact]
    public async Task SccDataIsListedAndItsCodecUsersAreChanged()
    {
        var scc = NewScc(NewCodec().Id, Guid.Empty);
        // The first version mixes a user object, whose password is encrypted, with a bare string;
        // the current-data call below still succeeds with it.
        var users = NewSccData(scc, "Users", JsonConvert.SerializeObject(new object[] { new { Username = "admin", Password = Crypto.Encrypt("Old-Pass-1") }, "note" }));
        // The new value carries plain-text passwords; the stored version is later expected to hold
        // them encrypted.
        var value = JsonConvert.SerializeObject(new[] { new { Username = "admin", Password = "New-Pass-2" }, new { Username = "guest", Password = "New-Pass-3" } });

        // The current data is returned with the password field blanked to an empty string.
        var current = await Ok(Get, $"api1/scc/data/current/{scc.Id}");
        // This update writes version 2 of the Users setting.
        await Ok(Post, "api1/scc/data/update", new { SccId = scc.Id, SettingId = users, Value = value });
        // The codecusers form changes the password of one named user and writes version 3.
        await Ok(Post, "api1/scc/codecusers", Form(("sccId", null, scc.Id.ToString()), ("settingId", null, users.ToString()),
            ("username", null, "guest"), ("password", null, "New-Pass-4")));
        var versions = await Ok(Get, $"api1/scc/data/list/{scc.Id}/{users}");

        Assert.Equal(users, (int)current.Single()["SettingId"]);
        Assert.Equal("", (string)JArray.Parse((string)current.Single()["Value"])[0]["Password"]);
        // Versions are listed newest first.
        Assert.Equal([3, 2, 1], versions.Select(e => (int)e["VersionNumber"]));
        using var db = ProgramHost.Db();
        // Only the current version has Status 1, so Single finds exactly that version.
        var stored = JArray.Parse(db.SccData.Single(e => e.SccId == scc.Id && e.Status == 1).Value);
        // Both users of version 3 are stored with encrypted passwords; guest holds the password
        // from the form, not the one from version 2.
        Assert.Equal(["New-Pass-2", "New-Pass-4"], stored.Select(e => Crypto.Decrypt((string)e["Password"])));
        // The data changes queue a single update of type 3 for the Users setting.
        Assert.Equal([(3, users)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)));
        // Two successful UpdateSccData entries are expected, one from the data update and one from
        // the codecusers form.
        Assert.Equal(2, AuditEntries("UpdateSccData", scc.Id.ToString()).Count(e => e.Status == 1));
    }

    [Fact]
    public async Task CertificatesAreUploadedGivenTheirServicesAndDeleted()
    {
        var scc = NewScc(NewCodec().Id, Guid.Empty);
        // The Certificates setting starts with an empty array as its first version.
        var certificates = NewSccData(scc, "Certificates", "[]");
        // Both certificates are self-signed; their subjects only label the role each one plays in
        // the uploads.
        using var authority = Certificate("CN=Test CA");
        using var server = Certificate("CN=SCC");
        // The server's private key is exported as PKCS#8 PEM, and the stored entry is expected to
        // hold this exact text.
        var key = server.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem();
        (string, string, object)[] Fields(params (string, string, object)[] fields) =>
            [("sccId", null, scc.Id.ToString()), ("settingId", null, certificates.ToString()), .. fields];

        await Ok(Post, "api1/scc/certificate/upload/ca", Form(Fields(("caFile", "ca.pem", authority.ExportCertificatePem()))));
        await Ok(Post, "api1/scc/certificate/upload/sc", Form(Fields(("scFile", "sc.pem", server.ExportCertificatePem()), ("pkFile", "sc.key", key), ("password", null, "Key-Pass-1"))));
        // Each service flag is posted as a form field named after the service, and the certificate
        // is addressed by its lowercase thumbprint.
        await Ok(Post, "api1/scc/certificate/updateservices", Form(Fields(("Fingerprint", null, server.Thumbprint.ToLower()),
            ("HTTPS", null, "true"), ("802.1X", null, "false"), ("SIP", null, "true"), ("Audit", null, "false"))));
        // Deleting the CA leaves only the server certificate in the array, which the assertions
        // read with Single.
        await Ok(Post, "api1/scc/certificate/delete", Form(Fields(("fingerprint", null, authority.Thumbprint.ToLower()))));
        // upload/scc stores a certificate on the Scc row's ServerCertificate rather than in the
        // Certificates data.
        await Ok(Post, "api1/scc/certificate/upload/scc", Form(Fields(("scFile", "web.pem", server.ExportCertificatePem()), ("pkFile", "web.key", key), ("password", null, "Web-Pass-1"))));

        using var db = ProgramHost.Db();
        var stored = (JObject)JArray.Parse(db.SccData.Single(e => e.SccId == scc.Id && e.Status == 1).Value).Single();
        // The private key is stored as uploaded, while the password is stored encrypted.
        Assert.Equal((server.Thumbprint.ToLower(), key, "Key-Pass-1"), ((string)stored["Fingerprint"], (string)stored["PrivateKey"], Crypto.Decrypt((string)stored["Password"])));
        Assert.Equal((true, false, true, false), ((bool)stored["HTTPS"], (bool)stored["802.1X"], (bool)stored["SIP"], (bool)stored["Audit"]));
        var web = db.Set<ServerCertificate>().Single(e => e.Id == db.Scc.Single(s => s.Id == scc.Id).CertificateId);
        Assert.Equal((key, "Web-Pass-1"), (web.PrivateKey, Crypto.Decrypt(web.Password)));
        // One update of type 3 for the Certificates setting, plus one of type 9 with parameter -1
        // from the web certificate.
        Assert.Equal([(3, certificates), (9, -1)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)).Order());
        // Four data changes are audited: the CA upload, the server upload, the service flags and
        // the delete.
        Assert.Equal(4, AuditEntries("UpdateSccData", scc.Id.ToString()).Count(e => e.Status == 1));
        // The web certificate upload is audited as UpdateScc, not as a data change.
        Assert.Equal(1, Audit("UpdateScc", scc.Id.ToString()).Status);
    }

    [Fact]
    public async Task FirmwareIsUploadedAssignedDownloadedAndDeleted()
    {
        var scc = NewScc(NewCodec().Id, Guid.Empty);
        // A random major keeps the Display unique across runs, since the audit entries are
        // searched by it.
        var major = Random.Shared.Next(1000, 30000);
        var package = FirmwarePackage($"SCC-{major}.1.2.3", major);

        // The upload also assigns the new firmware to the listed SCC.
        var firmware = await Ok(Post, "api1/firmware/upload", Form(("file", Unique("scc") + ".bin", package), ("sccIds", null, scc.Id.ToString())));
        // A .s19 file is read by its name: Product becomes SCC Gen-2, and Display and Build come
        // from the version in the name.
        var older = await Ok(Post, "api1/firmware/upload", Form(("file", $"SCC-{major}.4.5.6.s19", "S00600004844521B")));
        var id = (int)firmware["Id"];
        var gen4 = await Ok(Get, "api1/firmware/list/2");
        // The download returns the uploaded package unchanged, byte for byte.
        var download = await _admin.GetByteArrayAsync($"api1/firmware/download/{id}");
        // Deleting firmware that is still assigned to an SCC answers with Success false, and the
        // refusal is audited with Status 2.
        var assigned = await Send(Delete, $"api1/firmware/delete/{id}");
        using (var db = ProgramHost.Db())
        {
            Assert.Equal($"SCC-{major}.1.2.3", db.Scc.Single(e => e.Id == scc.Id).AssignedFirmwareVersion);
            Assert.Equal([(4, -1)], Updates(db, scc.Id).Select(e => ((int)e.UpdateType, e.UpdatedParamId)));
            // The assignment is cleared directly in the database, so that the second delete
            // succeeds.
            db.Scc.Single(e => e.Id == scc.Id).AssignedFirmwareVersion = "";
            db.SaveChanges();
        }
        await Ok(Delete, $"api1/firmware/delete/{id}");
        await Ok(Delete, $"api1/firmware/delete/{older["Id"]}");
        var all = await Ok(Get, "api1/firmware/list");

        // The release date from the metadata comes back as a date string, and only its date part
        // is compared.
        Assert.Equal(("SCC", $"SCC-{major}.1.2.3", "2026-01-31"), ((string)firmware["Product"], (string)firmware["Display"], DateTime.Parse((string)firmware["ReleaseDate"], CultureInfo.InvariantCulture).ToString("yyyy-MM-dd")));
        Assert.Equal(("SCC Gen-2", $"SCC-{major}.4.5.6", "6"), ((string)older["Product"], (string)older["Display"], (string)older["Build"]));
        Assert.Contains(gen4, e => (int)e["Id"] == id);
        Assert.Equal(package, download);
        Assert.False((bool)assigned["Success"]);
        Assert.DoesNotContain(all, e => (int)e["Id"] == id || (int)e["Id"] == (int)older["Id"]);
        Assert.Equal(1, Audit("AddFirmware", $"SCC-{major}.1.2.3").Status);
        // Entries come newest first: the successful delete (1), then the earlier refused one (2).
        Assert.Equal([1, 2], AuditEntries("DeleteFirmware", $"SCC-{major}.1.2.3").Select(e => e.Status));
    }

    [Fact]
    public async Task AFirmwareFileThatIsNoArchiveIsRefused()
    {
        var mark = AuditMark();

        // The uploaded text is not a zip archive, so the upload is refused.
        var result = await Send(Post, "api1/firmware/upload", Form(("file", "broken.bin", "no archive at all")));

        Assert.False((bool)result["Success"]);
        Assert.Equal("Invalid firmware file format.", (string)result["MessageList"][0]);
        // The refusal is audited with Status 2 under a generic message, which is found through the
        // mark.
        Assert.Equal(2, Audit("AddFirmware", "could not add firmware", mark).Status);
    }

    [Fact]
    public async Task AuditEntriesAreQueriedByDeviceAndAction()
    {
        // A fresh SccId with no Scc row behind it, so the only match for the query is the entry
        // inserted below.
        var sccId = Guid.NewGuid();
        int action;
        using (var db = ProgramHost.Db())
        {
            action = db.Action.Single(e => e.Name == "UpdateScc").Id;
            var user = db.AdminUser.First(e => e.UserName == "administrator");
            // Insert opens its own context; the outer one is used only to read the action and user
            // ids.
            Insert(new AuditLog { ActionId = action, ActionTime = DateTimeOffset.Now, SccId = sccId, Message = "edited " + sccId, Status = 1, UserId = user.Id, UserName = user.UserName, UserTypeId = 1 });
        }
        // Unused filters are sent as empty strings with Status -1, asking for page 1 with 10 rows.
        var filter = new { StartDate = "", EndDate = "", UserIds = "", ActionIds = action.ToString(), SccIds = sccId.ToString(), Scc5NetIds = "",
            MercurySignIds = "", CsiIds = "", Status = -1, NumberOfRecordsOnPage = 10, CurrentPageNumber = 1 };

        var logs = await Send(Post, "api1/audit/logs", filter);
        // The same query, with the unused filters left out entirely, must return the same entry.
        var unlisted = await Send(Post, "api1/audit/logs", new { ActionIds = action.ToString(), SccIds = sccId.ToString(), Status = -1, NumberOfRecordsOnPage = 10, CurrentPageNumber = 1 });

        Assert.Equal("edited " + sccId, (string)logs["ReturnObject"].Single()["Message"]);
        // The total count comes back in the Filter part of the response, not in ReturnObject.
        Assert.Equal(1, (int)logs["Filter"]["TotalRecords"]);
        Assert.Equal("edited " + sccId, (string)unlisted["ReturnObject"].Single()["Message"]);
        Assert.Contains(await Ok(Get, "api1/audit/users"), e => (string)e["UserName"] == "administrator");
        Assert.Contains(await Ok(Get, "api1/audit/actions"), e => (int)e["Id"] == action);
        foreach (var devices in new[] { "sccs", "scc5nets", "mercury", "csi" })
        {
            // Each device list is only required to be a JSON array, which may be empty.
            Assert.IsType<JArray>(await Ok(Get, "api1/audit/" + devices));
        }
    }

    [Fact]
    public async Task TheLogFilesOfBothProgramsAreValidatedAndZipped()
    {
        // Log files are named by local date, so DateTime.Now is used here and not UtcNow.
        var today = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        var query = $"FromDate={today}&ToDate={today}&IncludeApiLogs=true&IncludeManagerLogs=true&IncludeSystemLogs=true";

        var valid = await Ok(Post, "api1/logs/validate", new { FromDate = today, ToDate = today, IncludeApiLogs = true, IncludeManagerLogs = true });
        // With no kind of log selected, validation answers Success false.
        var none = await Send(Post, "api1/logs/validate", new { FromDate = today, ToDate = today });
        using var zip = new ZipArchive(await _admin.GetStreamAsync("api1/logs/download?" + query));
        // A day with a log of the management program only: the SCC API's logs alone find nothing.
        var managementOnly = "/home/app/var/log/management/fms-management-own-1999-01-02.log";
        // An empty management log is created for that old day, so that only the management side
        // has a file for it.
        File.WriteAllText(managementOnly, "");
        var apiOnly = await Send(Post, "api1/logs/validate", new { FromDate = "01/02/1999", ToDate = "01/02/1999", IncludeApiLogs = true });
        // The file is deleted before the assertions run, so a failing assertion does not leave it
        // behind.
        File.Delete(managementOnly);

        Assert.True((bool)valid);
        Assert.False((bool)none["Success"]);
        // Validating only API logs for that day fails, which shows the kinds of log are checked
        // separately.
        Assert.Equal("No log files matching the filter criteria found", (string)apiOnly["MessageList"].Single());
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        // Subset requires every expected name to be in the zip, but the zip may hold more entries.
        Assert.Subset(zip.Entries.Select(e => e.Name).ToHashSet(), new[] { "sccapi-all", "sccapi-own", "management-all", "management-own" }
            .Select(e => $"fms-{e}-{date}.log").ToHashSet());
    }

    [Fact]
    public async Task RequestsWithoutASessionOrWritesOfAPlainUserAreForbidden()
    {
        // A request without a cookie is answered 403 with "Login required."
        var anonymous = await programs.Management.Client.GetAsync("api1/region/list");
        var user = programs.SignedIn("user-session");
        var read = await user.GetAsync("api1/region/list");
        var browser = new HttpClient { BaseAddress = programs.Management.Client.BaseAddress };
        // The session cookie is still found when it is sent among other cookies.
        browser.DefaultRequestHeaders.Add("Cookie", "theme=dark; OpisSession=admin-session");
        var amongOthers = await browser.GetAsync("api1/current-user");
        // A plain user may read but not write: the POST is answered 403 with "Not authorized."
        var write = await user.PostAsync("api1/region/add", Json(new { Name = Unique("Region") }));

        Assert.Equal((HttpStatusCode.Forbidden, HttpStatusCode.OK, HttpStatusCode.Forbidden), (anonymous.StatusCode, read.StatusCode, write.StatusCode));
        Assert.Contains("Login required.", await anonymous.Content.ReadAsStringAsync());
        Assert.Contains("Not authorized.", await write.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, amongOthers.StatusCode);
    }

    /// <summary>
    /// The body is either ready-made content, such as a form, or an object serialized to JSON; null
    /// sends no body. Any status other than 200 fails the test with the path, status and body.
    /// Otherwise the body is parsed whatever its Success flag says, so callers can check refusals.
    /// </summary>
    private async Task<JToken> Send(HttpMethod method, string path, object body = null, HttpClient client = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body as HttpContent ?? (body == null ? null : Json(body)) };
        var response = await (client ?? _admin).SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {response.StatusCode} {text}");
        return JToken.Parse(text);
    }

    /// <summary>The ReturnObject of a request that succeeds.</summary>
    private async Task<JToken> Ok(HttpMethod method, string path, object body = null)
    {
        // Always uses _admin. The full response goes into the failure message when Success is
        // false or any message is present.
        var result = await Send(method, path, body);
        Assert.True((bool)result["Success"] && !result["MessageList"].Any(), path + ": " + result);
        return result["ReturnObject"];
    }

    /// <summary>
    /// Serialized with Newtonsoft's defaults, so the property names of anonymous objects go out
    /// exactly as written.
    /// </summary>
    private static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>A form as the front end posts it: (name, file name or null for a field, content).</summary>
    private static MultipartFormDataContent Form(params (string Name, string File, object Content)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, file, content) in fields)
        {
            // A null file name makes a plain field, and its content must then be a string.
            if (file == null)
            {
                form.Add(new StringContent((string)content), name);
            }
            else
            {
                // A file part takes a byte array as given, or encodes a string as UTF-8.
                form.Add(new ByteArrayContent(content as byte[] ?? Encoding.UTF8.GetBytes((string)content)), name, file);
            }
        }
        return form;
    }

    /// <summary>
    /// The first eight hex digits of a new Guid are appended, giving names such as Region-1a2b3c4d.
    /// </summary>
    private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Each insert uses and disposes its own context and saves at once, so generated keys are
    /// already set on the returned row.
    /// </summary>
    private static T Insert<T>(T row) where T : class
    {
        using var db = ProgramHost.Db();
        db.Add(row);
        db.SaveChanges();
        return row;
    }

    private Codec NewCodec()
    {
        // The codec is looked up by the type TestData.Codec returns; Single requires exactly one
        // codec of that type.
        var type = TestData.Codec();
        using var db = ProgramHost.Db();
        var codec = db.Codec.Single(e => e.Type == type);
        _codecs.Add(codec.Id);
        return codec;
    }

    /// <summary>
    /// The codecs made here and their settings are marked deleted, so that the region lists, which
    /// read every setting of every codec for every region, do not grow with each run.
    /// </summary>
    public void Dispose()
    {
        using var db = ProgramHost.Db();
        // Codecs and their settings are loaded and flagged Deleted, not removed, and both are
        // saved in one SaveChanges.
        db.Codec.Where(e => _codecs.Contains(e.Id)).ToList().ForEach(e => e.Deleted = true);
        db.CodecSetting.Where(e => _codecs.Contains(e.CodecId)).ToList().ForEach(e => e.Deleted = true);
        db.SaveChanges();
    }

    /// <summary>
    /// Regions get a caller-made Guid and a unique name.
    /// </summary>
    private static Region NewRegion() => Insert(new Region { Id = Guid.NewGuid(), Name = Unique("Region"), Description = "test" });

    /// <summary>An SCC of the fourth generation (Version 2), approved unless said otherwise.</summary>
    private static Scc NewScc(int codecId, Guid regionId, bool registered = true, string certificate = null)
    {
        // The SCC's name uses the MAC from index 9 on.
        var mac = TestData.NewMac();
        // A non-null certificate string becomes a new ServerCertificate row that is inserted
        // together with the SCC.
        return Insert(new Scc
        {
            Id = Guid.NewGuid(), RegionId = regionId, CodecId = codecId, MacAddress = mac, IpAddress = "127.0.0.1", Name = "SCC " + mac[9..],
            Version = 2, IsRegistered = registered, State = 2, FirmwareVersion = "SCC-3.1.2.7", AssignedFirmwareVersion = "", Updated = true,
            LastStateChangeTime = DateTime.UtcNow, Certificate = certificate == null ? null : new ServerCertificate { Certificate = certificate },
        });
    }

    /// <summary>The current first version of an SCC setting (made once by name, as the SCC API makes it); returns the setting id.</summary>
    private static int NewSccData(Scc scc, string setting, string value)
    {
        using var db = ProgramHost.Db();
        // An existing setting of that name that is not deleted is reused; otherwise one is
        // inserted, with its ValueType set to the name.
        var id = db.SccSetting.FirstOrDefault(e => e.Name == setting && !e.Deleted)?.Id
            ?? Insert(new SccSetting { Name = setting, Description = setting, ValueType = setting, IsEditable = true }).Id;
        // Version 1 with Status 1 becomes the current value, the one the tests later select by
        // Status 1.
        Insert(new SccData { SccId = scc.Id, SettingId = id, Value = value, VersionNumber = 1, Status = 1, CodecId = scc.CodecId, FirmwareVersion = scc.FirmwareVersion, DateCreated = DateTime.UtcNow });
        return id;
    }

    /// <summary>
    /// Updates flagged Deleted are left out, so only the queued ones are compared.
    /// </summary>
    private static List<SccUpdate> Updates(SccContext db, Guid sccId) => db.SccUpdate.Where(e => e.SccId == sccId && !e.Deleted).ToList();

    private static int AuditMark()
    {
        using var db = ProgramHost.Db();
        // The highest audit Id so far, or 0 on an empty table; the nullable cast makes Max yield
        // null instead of throwing when there are no rows.
        return db.AuditLog.Max(e => (int?)e.Id) ?? 0;
    }

    /// <summary>The entries of an action after mark whose message, values or SCC id hold the text.</summary>
    private static List<AuditLog> AuditEntries(string action, string text, int mark = 0)
    {
        using var db = ProgramHost.Db();
        var id = db.Action.Single(e => e.Name == action).Id;
        // Only the 200 newest entries of the action after mark are searched. The text is then
        // matched in memory against the concatenation of message, both values and SCC id, where a
        // null part adds nothing.
        return db.AuditLog.Where(e => e.ActionId == id && e.Id > mark).OrderByDescending(e => e.Id).Take(200).AsEnumerable()
            .Where(e => (e.Message + e.NewValue + e.OldValue + e.SccId).Contains(text)).ToList();
    }

    /// <summary>
    /// The newest matching entry; when nothing matches, the test fails naming the action and the
    /// text.
    /// </summary>
    private static AuditLog Audit(string action, string text, int mark = 0) =>
        AuditEntries(action, text, mark).FirstOrDefault() ?? throw new Xunit.Sdk.XunitException($"no {action} entry for {text}");

    private static X509Certificate2 Certificate(string subject)
    {
        // A 2048-bit RSA key signs a certificate valid from now for one year.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>
    /// A firmware package as ManagerOperation.UploadFirmware reads it: a zip holding firmware.bin,
    /// itself a gzipped tar whose .data entry is the metadata (DataVersion 2).
    /// </summary>
    private static byte[] FirmwarePackage(string display, int major)
    {
        // ReleaseNotes is itself a JSON string holding an array, nested inside the metadata.
        var metadata = new JObject
        {
            ["DataVersion"] = 2, ["ProductCode"] = "scc", ["ReleaseNotes"] = "[\"first\"]",
            ["ReleaseDate"] = new JObject { ["Year"] = 2026, ["Month"] = 1, ["Day"] = 31 },
            ["FirmwareVersion"] = new JObject { ["VersionString"] = display, ["Major"] = major, ["Minor"] = 1, ["Patch"] = 2, ["Build"] = "3" },
        };
        // leaveOpen keeps inner readable after the using block. The tar writer is disposed first
        // and the gzip stream second, which writes out the compressed data before inner is read.
        var inner = new MemoryStream();
        using (var gzip = new GZipStream(inner, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gzip))
        {
            // The archive holds a single entry, scc.data, whose content is the metadata JSON.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "scc.data") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(metadata.ToString())) });
        }
        var outer = new MemoryStream();
        // The zip also leaves outer open, and the entry stream is disposed before the archive, so
        // the entry is complete when outer is read.
        using (var zip = new ZipArchive(outer, ZipArchiveMode.Create, true))
        using (var entry = zip.CreateEntry("firmware.bin").Open())
        {
            entry.Write(inner.ToArray());
        }
        // The finished zip is returned as bytes and posted as the firmware file.
        return outer.ToArray();
    }
}
