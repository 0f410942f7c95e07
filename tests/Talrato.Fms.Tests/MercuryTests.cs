using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Xunit;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.Tests;

/// <summary>
/// M13: Mercury signs through the management program, each sign a device stand-in of its own
/// (user u, password p). Signs, regions, configurations, authorities, images and firmware are
/// inserted as rows behind the licence; each test puts away what it made.
/// </summary>
[Collection("programs")]
public sealed class MercuryTests(Programs programs) : IDisposable
{
    /// <summary>
    /// Content of every stored image. ImageGet expects these exact bytes back as image/png,
    /// ImageAdd accepts them as an image, and appending one byte gives the changed upload.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    /// <summary>
    /// One admin client is used for every request of a test and is disposed in Dispose.
    /// </summary>
    private readonly HttpClient _admin = programs.SignedIn("admin-session");
    private readonly List<ProgramHost> _standIns = [];
    /// <summary>
    /// Undo actions for inserted rows. Dispose runs them in the order they were added, in one
    /// context, followed by a single SaveChanges.
    /// </summary>
    private readonly List<Action<SccContext>> _cleanup = [];
    /// <summary>
    /// The first eight hex characters of a fresh Guid. They go into names, serials and file names
    /// so this test's rows can be told apart from other rows in the shared database, e.g. "sign-" +
    /// _tag or "ft-sign-" + _tag + ".bin".
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task ListRefreshesFirmwareAndSerialFromRegisteredSigns()
    {
        var sign = Sign(StandIn("--Firmware", "1.6.0.2", "--Serial", "SN-" + _tag), firmware: "1.5.1.0");

        var body = await Send(HttpMethod.Get, "api1/mercury/list");

        Assert.Contains(body["ReturnObject"], e => (Guid)e["Id"] == sign);
        // Polled rather than read once, because the row may be brought up to date after the list
        // has answered.
        TestData.Until(db => db.MercurySign.Any(e => e.Id == sign && e.FirmwareVersion == "1.6.0.2" && e.SerialNumber == "SN-" + _tag));
    }

    [Fact]
    public async Task GetShowsTheSignWithItsPendingUpdates()
    {
        var sign = Sign(null, updates: UpdateType.CertificateAuthorities);

        var body = await Send(HttpMethod.Get, $"api1/mercury/get/{sign}");

        Assert.Equal("sign-" + _tag, (string)body["ReturnObject"]["DeviceName"]);
        // The queued update type comes back by its display name, not by its enum name or number.
        Assert.Equal(new[] { "Certificate Authorities" }, body["ReturnObject"]["PendingUpdates"].ToObject<string[]>());
    }

    [Fact]
    public async Task AddIsRefusedWithoutALicence()
    {
        var mac = TestData.NewMac();

        // Guid.Empty is passed as the region. Without a licence the refusal message is the only
        // entry, and the MAC lookup below shows that no row was written.
        var body = await Send(HttpMethod.Post, "api1/mercury/add", new { DeviceName = "new-" + _tag, MacAddress = mac, RegionId = Guid.Empty });

        Assert.Equal(new[] { "The maximum number of Mercury Signs has been reached." }, body["MessageList"].ToObject<string[]>());
        using var db = ProgramHost.Db();
        Assert.False(db.MercurySign.Any(e => e.MacAddress == mac));
    }

    [Fact]
    public async Task EditMovesARegisteredSignAndAppliesTheNewRegionsCredentials()
    {
        var standIn = StandIn();
        var sign = Sign(standIn);
        var region = Region(admin: "boss:b055");
        Task<JObject> MoveTo(Guid target) => Send(HttpMethod.Post, $"api1/mercury/edit/{sign}",
            new { Id = sign, DeviceName = "moved-" + _tag, IpAddress = $"127.0.0.1:{standIn.Port}", RegionId = target });

        var body = await MoveTo(region);

        Assert.True((bool)body["Success"]);
        // Success alone would not show the move; the row must also be registered, carry the
        // region's admin user "boss", and have no queued update left.
        TestData.Until(db => db.MercurySign.Any(e => e.Id == sign && e.Name == "moved-" + _tag && e.IsRegistered && e.Username == "boss" && !e.DeviceUpdate.Any()));
        Assert.NotNull(await Device(standIn, "boss", "b055"));

        // A region without Mercury credentials sends an empty pair, which leaves the admin user.
        var bare = Region();
        // Region() with no pairs stores Crypto.Encrypt(null), which RuleTests shows is the empty
        // string.
        body = await MoveTo(bare);

        Assert.True((bool)body["Success"]);
        TestData.Until(db => db.MercurySign.Any(e => e.Id == sign && e.RegionId == bare && e.IsRegistered && e.Username == "boss" && !e.DeviceUpdate.Any()));
        // The pair set by the first move still logs in after the second move.
        Assert.NotNull(await Device(standIn, "boss", "b055"));

        // A sign that is not there is not edited, and the failed edit is audited.
        int mark;
        using (var db = ProgramHost.Db())
        {
            // The highest audit id before the failing call, so that only entries written by that
            // call are examined.
            mark = db.AuditLog.Max(e => e.Id);
        }
        var missing = Guid.NewGuid();
        // A fresh Guid matches no sign, so the edit has no row to change.
        body = await Send(HttpMethod.Post, $"api1/mercury/edit/{missing}", new { Id = missing, DeviceName = "none", RegionId = bare });

        Assert.False((bool)body["Success"]);
        using (var db = ProgramHost.Db())
        {
            // The failed edit is recorded with Status 2 and no sign id, because no sign exists to
            // link it to.
            Assert.Contains(db.AuditLog.Where(e => e.Id > mark && e.Action.Name == "UpdateMercurySign"), e => e.Status == 2 && e.MercurySignId == null);
        }
    }

    [Fact]
    public async Task DeleteMarksTheSignDeletedAndDropsItsUpdates()
    {
        // A queued image-list update that the delete must drop together with the sign.
        var sign = Sign(null, updates: UpdateType.MercuryImageList);

        var body = await Send(HttpMethod.Delete, $"api1/mercury/delete/{sign}");

        Assert.True((bool)body["Success"]);
        using var db = ProgramHost.Db();
        Assert.True(db.MercurySign.Single(e => e.Id == sign).Deleted);
        // Pending without a type matches any queued update, so this proves the queue for the sign
        // is empty.
        Assert.False(Pending(db, sign));
    }

    [Fact]
    public async Task BulkDeleteMarksEverySignDeleted()
    {
        Guid[] signs = [Sign(null), Sign(null)];

        // The ids travel as a JSON array in the body of a DELETE request.
        var body = await Send(HttpMethod.Delete, "api1/mercury/delete", signs);

        Assert.True((bool)body["Success"]);
        using var db = ProgramHost.Db();
        Assert.Equal(2, db.MercurySign.Count(e => signs.Contains(e.Id) && e.Deleted));
    }

    [Fact]
    public async Task RegionMovesSignsAndReregistersTheRegisteredOnes()
    {
        var standIn = StandIn();
        Guid registered = Sign(standIn), unregistered = Sign(null, registered: false);
        var region = Region(admin: "boss:b055", api: "robot:r0b0t");

        // This endpoint takes lower-case property names, unlike the others.
        var body = await Send(HttpMethod.Post, "api1/mercury/region", new { signIds = new[] { registered, unregistered }, regionId = region });

        Assert.True((bool)body["Success"]);
        TestData.Until(db => db.MercurySign.Any(e => e.Id == registered && e.RegionId == region && e.IsRegistered && !e.DeviceUpdate.Any()));
        // The API pair robot/r0b0t now logs in, so moving a registered sign also applied the
        // region's API credentials.
        Assert.NotNull(await Device(standIn, "robot", "r0b0t"));
        using var db = ProgramHost.Db();
        // The unregistered sign is moved to the region but stays unregistered.
        Assert.False(db.MercurySign.Single(e => e.Id == unregistered && e.RegionId == region).IsRegistered);
    }

    [Fact]
    public async Task RegisterSetsTheRegionsAdminAndApiCredentialsOnTheSign()
    {
        var mac = TestData.NewMac();
        var standIn = StandIn("--Mac", mac, "--Serial", "SN-" + _tag);
        // Inserted unregistered with u/p in a region that holds both pairs.
        var sign = Sign(standIn, Region(admin: "boss:b055", api: "robot:r0b0t"), registered: false);

        var body = await Send(HttpMethod.Post, "api1/mercury/register", new { Id = sign, Username = "u", Password = "p" });

        Assert.True((bool)body["Success"]);
        Assert.Equal(mac, (string)body["ReturnObject"]["MacAddress"]);
        TestData.Until(db => db.MercurySign.Any(e => e.Id == sign && e.IsRegistered && e.Username == "boss" && e.SerialNumber == "SN-" + _tag && !e.DeviceUpdate.Any()));
        Assert.NotNull(await Device(standIn, "boss", "b055"));
        Assert.NotNull(await Device(standIn, "robot", "r0b0t"));
        // Device with its defaults u/p now returns null: once the region's admin pair is set, the
        // original login no longer works.
        Assert.Null(await Device(standIn));
    }

    [Fact]
    public async Task RegisterFailsWhenTheSignRefusesTheLogin()
    {
        var sign = Sign(StandIn(), registered: false);

        var body = await Send(HttpMethod.Post, "api1/mercury/register", new { Id = sign, Username = "u", Password = "wrong" });

        Assert.False((bool)body["Success"]);
        // The MessageList entries are joined so the text can be found in any one of them.
        Assert.Contains("Invalid username or password", string.Join("\n", body["MessageList"]));
        using var db = ProgramHost.Db();
        Assert.False(db.MercurySign.Single(e => e.Id == sign).IsRegistered);
    }

    [Fact]
    public async Task UpdateRetriesEveryQueuedUpdateOnTheSign()
    {
        var standIn = StandIn();
        // All four update types are queued, so a single call must retry every one of them.
        var sign = Sign(standIn, Region(admin: "boss:b055", api: "robot:r0b0t"), updates:
            [UpdateType.RegionAdminCredentials, UpdateType.RegionApiCredentials, UpdateType.CertificateAuthorities, UpdateType.MercuryImageList]);
        // The authority and image are stored before the call, so the retried updates have
        // something to send and the device lists can be checked for them.
        var (_, thumbprint) = Authority();
        var image = Image();

        var body = await Send(HttpMethod.Post, $"api1/mercury/update/{sign}");

        Assert.True((bool)body["Success"]);
        // The queue must be empty and exactly two successful credential audits must exist for the
        // sign, one for the admin pair and one for the API pair.
        TestData.Until(db => !Pending(db, sign) && db.AuditLog.Count(e => e.MercurySignId == sign && e.Status == 1
            && (e.Action.Name == "MercuryAdminCredentials" || e.Action.Name == "MercuryApiCredentials")) == 2);
        Assert.NotNull(await Device(standIn, "robot", "r0b0t"));
        var device = await Device(standIn, "boss", "b055");
        // The device's authority list must hold the stored authority's thumbprint.
        Assert.Contains(thumbprint, await device.GetStringAsync("setup/security/authority"));
        Assert.Contains(image.Filename, await device.GetStringAsync("setup/features/image"));
    }

    [Fact]
    public async Task FirmwarePushLoadsUpgradesAndRebootsTheSign()
    {
        var standIn = StandIn();
        var sign = Sign(standIn);
        // Version here holds the hardware kind (MercurySign), not a version number; the tag keeps
        // the file name apart from other tests' files.
        var firmware = new Firmware { FileName = $"ft-sign-{_tag}.bin", Display = "ft-sign-" + _tag, Version = (short)HardwareVersion.MercurySign, DateCreated = DateTime.UtcNow };
        firmware.UpdateFirmwareContent(Package(2, 1, 0, "7"));
        // Cleanup reloads the row in the cleanup context and calls DeleteFirmware on it there.
        Add(firmware, db => db.Firmware.Single(e => e.Id == firmware.Id).DeleteFirmware(db));

        var body = await Send(HttpMethod.Post, "api1/mercury/firmware", new { mercurySignIds = new[] { sign }, firmwareId = firmware.Id });

        Assert.True((bool)body["Success"]);
        // Done only when the firmware task for this sign is Complete and nothing remains queued
        // for the sign.
        TestData.Until(db => db.FirmwareTask.Any(e => e.MercurySignId == sign && e.Status == (short)AsyncTaskStatus.Complete)
            && !Pending(db, sign));
        Assert.Contains("\"2.1.0.7\"", await (await Device(standIn)).GetStringAsync("setup/firmware/version"));
    }

    [Fact]
    public async Task ConfigListShowsStoredConfigurationsWithSecretsMasked()
    {
        var config = Config();

        var body = await Send(HttpMethod.Get, "api1/mercury/config/list");

        // Config ids are ints, so the listed entry is found by casting Id to int.
        var listed = body["ReturnObject"].Single(e => (int)e["Id"] == config.Id);
        // The stored password is Crypto.Encrypt("wifi"). The list must show asterisks instead, and
        // the next line checks that even the cipher text is not shown.
        Assert.Contains("********", (string)listed["PortSecurity"]);
        Assert.DoesNotContain(Crypto.Encrypt("wifi"), (string)listed["PortSecurity"]);
    }

    [Fact]
    public async Task ConfigPullStoresTheExportWithSecretsEncrypted()
    {
        var standIn = StandIn();
        var sign = Sign(standIn);
        var import = new MultipartFormDataContent
        {
            { new StringContent("{\"portSecurity\": {\"networks\": [{\"name\": \"lan\", \"password\": \"wifi\"}]}}"), "configFile", "import.json" },
            { new StringContent("{\"portSecurity\": true}"), "configOptions" },
        };
        (await (await Device(standIn)).PostAsync("setup/import", import)).EnsureSuccessStatusCode();

        var body = await Send(HttpMethod.Post, "api1/mercury/config/pull", new { SignId = sign, ConfigName = "pulled-" + _tag, Network = true, PortSecurity = true });

        Assert.True((bool)body["Success"]);
        // Cleanup is registered only now, because the row exists only after a successful pull; it
        // marks the row deleted.
        _cleanup.Add(db => db.MercuryConfig.Single(e => e.Name == "pulled-" + _tag).Deleted = true);
        using var db = ProgramHost.Db();
        var config = db.MercuryConfig.Single(e => e.Name == "pulled-" + _tag);
        Assert.Contains("Mercury sign", config.Network);
        // Crypto.Encrypt gives the same cipher for the same text (RuleTests), so the stored
        // password can be compared to a fresh encryption of "wifi".
        Assert.Equal(Crypto.Encrypt("wifi"), (string)JObject.Parse(config.PortSecurity)["networks"][0]["password"]);
    }

    [Fact]
    public async Task ConfigPullFailsWhenTheExportLacksARequestedSection()
    {
        var sign = Sign(StandIn());

        var body = await Send(HttpMethod.Post, "api1/mercury/config/pull", new { SignId = sign, ConfigName = "pulled-" + _tag, Network = true, Integrations = true });

        Assert.False((bool)body["Success"]);
        using var db = ProgramHost.Db();
        // A failed pull saves nothing, not even the sections that were present.
        Assert.False(db.MercuryConfig.Any(e => e.Name == "pulled-" + _tag));
    }

    [Fact]
    public async Task ConfigPushImportsTheSectionsWithSecretsDecrypted()
    {
        var standIn = StandIn();
        var sign = Sign(standIn);

        // The config is inserted inside the body expression; its network deviceName is "source".
        var body = await Send(HttpMethod.Post, "api1/mercury/config/push",
            new { SignId = sign, ConfigId = Config().Id, Network = true, PortSecurity = true, Integrations = true });

        Assert.True((bool)body["Success"]);
        var export = await Export(standIn);
        // The device keeps the sign's stored name, not the config's "source", so the network
        // section is applied under the sign's own name.
        Assert.Equal("sign-" + _tag, (string)export["network"]["deviceName"]);
        // The stored cipher reaches the device decrypted, as "wifi".
        Assert.Equal("wifi", (string)export["portSecurity"]["networks"][0]["password"]);
        // The integrations section reached the device as stored: mqtt holds the tag.
        Assert.Equal(_tag, (string)export["integrations"]["mqtt"]);
    }

    [Fact]
    public async Task ConfigBulkPushImportsIntoEverySign()
    {
        ProgramHost[] standIns = [StandIn(), StandIn()];

        var body = await Send(HttpMethod.Post, "api1/mercury/config/bulk-push",
            new { SignIds = standIns.Select(e => Sign(e)).ToArray(), ConfigId = Config().Id, Integrations = true });

        Assert.True((bool)body["Success"]);
        foreach (var standIn in standIns)
        {
            Assert.Equal(_tag, (string)(await Export(standIn))["integrations"]["mqtt"]);
        }
    }

    [Fact]
    public async Task ConfigDeleteMarksTheConfigurationDeleted()
    {
        var config = Config();

        var body = await Send(HttpMethod.Delete, $"api1/mercury/config/delete/{config.Id}");

        Assert.True((bool)body["Success"]);
        using var db = ProgramHost.Db();
        // Delete marks the row; it is not removed.
        Assert.True(db.MercuryConfig.Single(e => e.Id == config.Id).Deleted);
    }

    [Fact]
    public async Task CaListShowsTheStoredAuthorities()
    {
        var (_, thumbprint) = Authority();

        var body = await Send(HttpMethod.Get, "api1/mercury/ca/list");

        // Fingerprint is the lower-case thumbprint, and Name is the certificate subject "CA " +
        // tag without "CN=".
        Assert.Contains(body["ReturnObject"], e => (string)e["Fingerprint"] == thumbprint && (string)e["Name"] == "CA " + _tag);
    }

    [Fact]
    public async Task CaAddStoresTheAuthorityAndQueuesItForRegisteredSigns()
    {
        var sign = Sign(null);
        // NewAuthority only makes a certificate; the upload below is what stores it.
        var (pem, thumbprint) = NewAuthority();
        // Cleanup finds rows by certificate text, because only the program knows the id of the row
        // it inserts.
        _cleanup.Add(db => db.MercuryCertificateAuthority.RemoveRange(db.MercuryCertificateAuthority.Where(e => e.Certificate == pem)));

        // The PEM goes up as a multipart file under the form field "caFile".
        var body = await Send(HttpMethod.Post, "api1/mercury/ca/add", File("caFile", "ca.pem", Encoding.UTF8.GetBytes(pem)));

        Assert.Equal(thumbprint, (string)body["ReturnObject"]["Fingerprint"]);
        using var db = ProgramHost.Db();
        Assert.True(db.MercuryCertificateAuthority.Any(e => e.Certificate == pem));
        // The new authority queues an authority update for the existing registered sign.
        Assert.True(Pending(db, sign, UpdateType.CertificateAuthorities));
    }

    [Fact]
    public async Task CaDeleteRemovesTheAuthorityAndQueuesTheChange()
    {
        var sign = Sign(null);
        var (pem, _) = Authority();
        // The context stays open across the call; the queries after it run against the database,
        // so they see the program's changes.
        using var db = ProgramHost.Db();
        var id = db.MercuryCertificateAuthority.Single(e => e.Certificate == pem).Id;

        var body = await Send(HttpMethod.Delete, $"api1/mercury/ca/delete/{id}");

        Assert.True((bool)body["Success"]);
        // The row is removed outright, not just marked deleted.
        Assert.False(db.MercuryCertificateAuthority.Any(e => e.Id == id));
        Assert.True(Pending(db, sign, UpdateType.CertificateAuthorities));
    }

    [Fact]
    public async Task CaSyncMakesTheSignHoldExactlyTheStoredAuthorities()
    {
        var standIn = StandIn();
        var sign = Sign(standIn, updates: UpdateType.CertificateAuthorities);
        var device = await Device(standIn);
        // This authority is put on the device directly and never stored, so a correct sync must
        // remove it.
        var (other, otherThumbprint) = NewAuthority();
        (await device.PostAsync("setup/security/authority", File("authority", "ca.pem", Encoding.UTF8.GetBytes(other)))).EnsureSuccessStatusCode();
        // Stored after the device was seeded, so the sync must add it.
        var (_, thumbprint) = Authority();

        // The body is an array of sign ids, and the answer holds one result per sign.
        var body = await Send(HttpMethod.Post, "api1/mercury/ca/sync", new[] { sign });

        Assert.True((bool)body["ReturnObject"][0]["Succeeded"]);
        // The device lists its authorities as JSON objects; their thumbprints are compared with
        // the lower-case ones from NewAuthority.
        var held = JArray.Parse(await device.GetStringAsync("setup/security/authority")).Select(e => (string)e["Thumbprint"]).ToList();
        Assert.Contains(thumbprint, held);
        Assert.DoesNotContain(otherThumbprint, held);
        using var db = ProgramHost.Db();
        // A successful sync also clears the queued authority update.
        Assert.False(Pending(db, sign));
    }

    [Fact]
    public async Task ImageListShowsTheStoredImages()
    {
        var image = Image();

        var body = await Send(HttpMethod.Get, "api1/mercury/image/list");

        // The listed hash equals Crypto.Hash of the stored bytes.
        Assert.Contains(body["ReturnObject"], e => (string)e["Filename"] == image.Filename && (string)e["Hash"] == image.Hash);
    }

    [Fact]
    public async Task ImageGetReturnsTheImageBytes()
    {
        var image = Image();

        // Read through the raw client, because the answer is bytes, not the JSON that Send parses.
        var response = await _admin.GetAsync($"api1/mercury/image/{image.Id}");

        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Png, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ImageAddStoresTheImageAndQueuesItForRegisteredSigns()
    {
        var sign = Sign(null);
        var name = $"add-{_tag}.png";
        // Cleanup includes the content row so that both rows go, and it finds them by the name the
        // upload uses.
        _cleanup.Add(db => db.MercuryImage.RemoveRange(db.MercuryImage.Include(e => e.MercuryImageContent).Where(e => e.Filename == name)));

        var body = await Send(HttpMethod.Post, "api1/mercury/image/add", File("imageFile", name, Png));

        // The answered hash is Crypto.Hash of the uploaded bytes.
        Assert.Equal(Crypto.Hash(Png), (string)body["ReturnObject"]["Hash"]);
        using var db = ProgramHost.Db();
        // The bytes are stored in the separate content row.
        Assert.Equal(Png, db.MercuryImage.Include(e => e.MercuryImageContent).Single(e => e.Filename == name).MercuryImageContent.Image);
        Assert.True(Pending(db, sign, UpdateType.MercuryImageList));

        // Re-uploading the name replaces the content and hash of the same row.
        byte[] changed = [.. Png, 4];
        body = await Send(HttpMethod.Post, "api1/mercury/image/add", File("imageFile", name, changed));

        Assert.Equal(Crypto.Hash(changed), (string)body["ReturnObject"]["Hash"]);
        // The id in the answer serves the new bytes, so the same row was updated.
        Assert.Equal(changed, await _admin.GetByteArrayAsync($"api1/mercury/image/{body["ReturnObject"]["Id"]}"));
        var id = db.MercuryImage.Single(e => e.Filename == name).Id;
        // Only one content row exists for the id after the second upload.
        Assert.Single(db.MercuryImageContent.Where(e => e.Id == id));
    }

    [Fact]
    public async Task ImageAddRefusesAFileThatIsNotAnImage()
    {
        var name = $"drawing-{_tag}.png";

        // An SVG text sent under a .png name must be refused for its content, whatever its name.
        var body = await Send(HttpMethod.Post, "api1/mercury/image/add",
            File("imageFile", name, Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"><script/></svg>")));

        Assert.Equal(new[] { "Invalid file format" }, body["MessageList"].ToObject<string[]>());
        using var db = ProgramHost.Db();
        Assert.False(db.MercuryImage.Any(e => e.Filename == name));
    }

    [Fact]
    public async Task ImageDeleteRemovesTheImage()
    {
        var image = Image();

        var body = await Send(HttpMethod.Delete, $"api1/mercury/image/delete/{image.Id}");

        Assert.True((bool)body["Success"]);
        using var db = ProgramHost.Db();
        // Both the image row and its content row are gone.
        Assert.False(db.MercuryImage.Any(e => e.Id == image.Id) || db.MercuryImageContent.Any(e => e.Id == image.Id));
    }

    [Fact]
    public async Task ImageSyncUploadsTheStoredImagesToTheSign()
    {
        var standIn = StandIn();
        // An image-list update is queued, so a successful sync must clear it.
        var sign = Sign(standIn, updates: UpdateType.MercuryImageList);
        var image = Image();

        var body = await Send(HttpMethod.Post, "api1/mercury/image/sync", new[] { sign });

        // The answer holds one result per sign id sent.
        Assert.True((bool)body["ReturnObject"][0]["Succeeded"]);
        Assert.Contains(image.Filename, await (await Device(standIn)).GetStringAsync("setup/features/image"));
        using var db = ProgramHost.Db();
        Assert.False(Pending(db, sign));
    }

    private ProgramHost StandIn(params string[] arguments)
    {
        var standIn = new ProgramHost("stubs/DeviceStandIn", "DeviceStandIn", "https", ["--Username", "u", "--Password", "p", .. arguments]);
        _standIns.Add(standIn);
        return standIn;
    }

    /// <summary>Signs in to the stand-in; null when it refuses the pair.</summary>
    private static async Task<HttpClient> Device(ProgramHost standIn, string username = "u", string password = "p")
    {
        var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            // The trailing slash makes relative paths such as "setup/export" resolve under api/v1.
            BaseAddress = new Uri($"https://127.0.0.1:{standIn.Port}/api/v1/"),
        };
        var login = await client.PostAsync("login", new StringContent(new JObject { ["UserName"] = username, ["Password"] = password }.ToString(), Encoding.UTF8, "application/json"));
        // A refused login gives null, which the tests use to show that a pair no longer works.
        return login.IsSuccessStatusCode ? client : null;
    }

    private static async Task<JObject> Export(ProgramHost standIn)
    {
        // Asks the device for all three sections, so a test can check whichever one was pushed.
        var all = "{\"network\": true, \"portSecurity\": true, \"integrations\": true}";
        var response = await (await Device(standIn)).PostAsync("setup/export", new StringContent(all, Encoding.UTF8, "application/json"));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<JObject> Send(HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, path)
        {
            Content = body as HttpContent ?? (body == null ? null : new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")),
        };
        // The status code is not checked; every answer is parsed as JSON so that tests can read
        // Success, ReturnObject and MessageList.
        return JObject.Parse(await (await _admin.SendAsync(request)).Content.ReadAsStringAsync());
    }

    private static bool Pending(SccContext db, Guid sign, UpdateType? type = null)
    {
        // A null type matches any queued update; otherwise the enum is compared as the short that
        // the column holds.
        return db.Set<DeviceUpdate>().Any(e => e.MercurySignId == sign && (type == null || e.UpdateType == (short)type));
    }

    private static MultipartFormDataContent File(string field, string name, byte[] bytes)
    {
        // One file part under the given form field and file name.
        return new MultipartFormDataContent { { new ByteArrayContent(bytes), field, name } };
    }


    /// <summary>
    /// Each row is saved at once in its own context, and its cleanup is queued only after the save
    /// succeeds.
    /// </summary>
    private void Add<T>(T row, Action<SccContext> cleanup) where T : class
    {
        using var db = ProgramHost.Db();
        db.Add(row);
        db.SaveChanges();
        _cleanup.Add(cleanup);
    }

    /// <summary>A region with the given Mercury "user:password" pairs, stored encrypted.</summary>
    private Guid Region(string admin = null, string api = null)
    {
        // Each pair is split at ':', so "boss:b055" gives "boss" and "b055". A missing pair yields
        // null through ?., which Crypto.Encrypt turns into "".
        var region = new Region
        {
            Id = Guid.NewGuid(),
            Name = "Mercury " + _tag,
            MercuryAdminUsername = Crypto.Encrypt(admin?.Split(':')[0]),
            MercuryAdminPassword = Crypto.Encrypt(admin?.Split(':')[1]),
            MercuryApiUsername = Crypto.Encrypt(api?.Split(':')[0]),
            MercuryApiPassword = Crypto.Encrypt(api?.Split(':')[1]),
        };
        // Regions are removed outright, unlike signs and configurations.
        Add(region, db => db.Region.Remove(db.Region.Single(e => e.Id == region.Id)));
        return region.Id;
    }

    /// <summary>A sign that logs in as u/p at the stand-in (none: an address nothing answers).</summary>
    private Guid Sign(ProgramHost standIn, Guid region = default, bool registered = true, string firmware = null, params UpdateType[] updates)
    {
        // The default region is Guid.Empty, and every requested update type becomes a queued
        // DeviceUpdate row saved with the sign.
        var sign = new MercurySign
        {
            Id = Guid.NewGuid(),
            Name = "sign-" + _tag,
            IpAddress = $"127.0.0.1:{standIn?.Port ?? 9}",
            Username = "u",
            Password = Crypto.Encrypt("p"),
            IsRegistered = registered,
            FirmwareVersion = firmware,
            RegionId = region,
            DeviceUpdate = updates.Select(e => new DeviceUpdate(e, -1)).ToList(),
        };
        // Cleanup marks the sign deleted, as the delete endpoint does, rather than removing the
        // row.
        Add(sign, db => db.MercurySign.Single(e => e.Id == sign.Id).Deleted = true);
        return sign.Id;
    }

    private MercuryConfig Config()
    {
        // Version is held as a quoted JSON string. PortSecurity holds the password already
        // encrypted, as a pulled configuration stores it, and integrations carries the tag.
        var config = new MercuryConfig
        {
            Name = "config-" + _tag,
            Version = "\"1.0.0.1\"",
            Network = "{\"deviceName\": \"source\"}",
            PortSecurity = $"{{\"networks\": [{{\"name\": \"lan\", \"password\": \"{Crypto.Encrypt("wifi")}\"}}]}}",
            Integrations = $"{{\"mqtt\": \"{_tag}\"}}",
        };
        Add(config, db => db.MercuryConfig.Single(e => e.Id == config.Id).Deleted = true);
        return config;
    }

    private (string Pem, string Thumbprint) Authority()
    {
        var (pem, thumbprint) = NewAuthority();
        var row = new MercuryCertificateAuthority { Certificate = pem };
        // RemoveRange over a Where does nothing if CaDelete already removed the row, where Single
        // would throw.
        Add(row, db => db.MercuryCertificateAuthority.RemoveRange(db.MercuryCertificateAuthority.Where(e => e.Id == row.Id)));
        return (pem, thumbprint);
    }

    private (string Pem, string Thumbprint) NewAuthority()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=CA " + _tag, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Valid from a day before now, so a small clock difference does not make it not yet valid.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Lower-cased to match the form that the program answers and the device lists.
        return (certificate.ExportCertificatePem(), certificate.Thumbprint.ToLower());
    }

    private MercuryImage Image()
    {
        var image = new MercuryImage { Filename = $"image-{_tag}.png", Hash = Crypto.Hash(Png), MercuryImageContent = new MercuryImageContent { Image = Png } };
        // Like Authority, RemoveRange tolerates a row already removed by ImageDelete, and it also
        // takes the content row.
        Add(image, db => db.MercuryImage.RemoveRange(db.MercuryImage.Include(e => e.MercuryImageContent).Where(e => e.Id == image.Id)));
        return image;
    }

    /// <summary>A Mercury firmware package: firmware.bin inside, holding the .data metadata.</summary>
    private static byte[] Package(int major, int minor, int patch, string build)
    {
        // Builds a one-entry zip in memory; it is used twice, nesting one archive inside another.
        static byte[] Zip(string name, byte[] content)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The entry stream is closed before the archive, and the archive before ToArray,
                // so the archive is complete when its bytes are read.
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(content);
            }
            return stream.ToArray();
        }
        var metadata = new JObject { ["FirmwareVersion"] = new JObject { ["Major"] = major, ["Minor"] = minor, ["Patch"] = patch, ["Build"] = build } };
        // The outer zip holds firmware.bin, which is itself a zip holding ft-sign.data with the
        // JSON metadata.
        return Zip("firmware.bin", Zip("ft-sign.data", Encoding.UTF8.GetBytes(metadata.ToString())));
    }

    public void Dispose()
    {
        using (var db = ProgramHost.Db())
        {
            // All undo actions share one context, so the marks and removals are saved together
            // below.
            _cleanup.ForEach(e => e(db));
            db.SaveChanges();
        }
        _standIns.ForEach(e => e.Dispose());
        _admin.Dispose();
    }
}
