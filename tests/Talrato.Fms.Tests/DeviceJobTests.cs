using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Xunit;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.Tests;

/// <summary>
/// The SCC5Net and CSI jobs of the management program (M5, M10, M11, M12), each against its own
/// device stand-ins (stubs/DeviceStandIn, login u/p). Regions, units, firmware and batches are
/// inserted directly, as the licence check refuses new units.
/// </summary>
[Collection("programs")]
public class DeviceJobTests(Programs programs) : IDisposable
{
    /// <summary>
    /// This single signed-in client serves every request in the test and is disposed in Dispose.
    /// </summary>
    private readonly HttpClient _admin = programs.SignedIn("admin-session");
    private readonly List<ProgramHost> _standIns = new();
    private readonly List<TalratoDevice> _units = new();

    [Fact]
    public async Task Scc5NetRegisterPushesRegionCredentialsAndPin()
    {
        // Region credentials and PIN are stored encrypted, while the unit itself starts with the
        // login u/p.
        var region = NewRegion(r => (r.Scc5NetUsername, r.Scc5NetPassword, r.Scc5NetInRoomPin) = (Crypto.Encrypt("ru"), Crypto.Encrypt("rp"), Crypto.Encrypt("2468")));
        var unit = NewUnit<Scc5Net>(region, false, "4.8.0.3");

        // After registration the unit answers to the region's login ru/rp, which is why the later
        // reads use those credentials.
        var result = await Post("api1/scc5net/register", new { unit.Id, Username = "u", Password = "p" });

        Assert.True((bool)result["Success"], result.ToString());
        Assert.Equal(MacOf(unit), (string)result["ReturnObject"]["MacAddress"]);
        Assert.Equal("SCC5Net-4.8.0.3", (string)result["ReturnObject"]["FirmwareVersion"]);
        Assert.Equal(SerialOf(unit), (string)result["ReturnObject"]["SerialNumber"]);
        // The test takes the disappearance of the unit's queued DeviceUpdate rows as the sign that
        // every push has finished.
        TestData.Until(db => !db.Set<DeviceUpdate>().Any(e => e.Scc5NetId == unit.Id));
        Assert.Equal("2468", (string)(await OnUnit(unit, "ru", "rp", "inroom/pin"))["AppliedPin"]);
        using var check = ProgramHost.Db();
        var row = check.Scc5Net.Single(e => e.Id == unit.Id);
        Assert.True(row.IsRegistered);
        // The username is stored in plain text and the password encrypted.
        Assert.Equal(("ru", Crypto.Encrypt("rp")), (row.Username, row.Password));
    }

    [Fact]
    public async Task CsiRegisterTestsTheConnectionWhenTheRegionHasNoCredentials()
    {
        var unit = NewUnit<Csi>(NewRegion(), false);

        var result = await Post("api1/csi/register", new { unit.Id, Username = "u", Password = "p" });

        Assert.True((bool)result["Success"], result.ToString());
        using var db = ProgramHost.Db();
        var row = db.Csi.Single(e => e.Id == unit.Id);
        Assert.True(row.IsRegistered);
        Assert.Equal((MacOf(unit), "1.3.0.4", SerialOf(unit)), (row.MacAddress, row.FirmwareVersion, row.SerialNumber));
        Assert.Equal(Crypto.Encrypt("p"), row.Password);
    }

    [Fact]
    public async Task RetryUpdatesPushesQueuedCredentialsPinAndFirmware()
    {
        var region = NewRegion(r => (r.Scc5NetUsername, r.Scc5NetPassword, r.Scc5NetInRoomPin) = (Crypto.Encrypt("ru"), Crypto.Encrypt("rp"), Crypto.Encrypt("1357")));
        var unit = NewUnit<Scc5Net>(region, true, updates: [UpdateType.RegionAdminCredentials, UpdateType.RegionInRoomPin, UpdateType.Firmware]);
        var (firmwareId, version) = NewFirmware(HardwareVersion.Scc5Net);
        // NewBatch inserts a failed task, which gives the queued Firmware update a batch to retry.
        var batchId = NewBatch(firmwareId, unit);

        var result = await _admin.PostAsync($"api1/scc5net/update/{unit.Id}", null);

        Assert.Equal(HttpStatusCode.OK, result.StatusCode);
        TestData.Until(db => !db.Set<DeviceUpdate>().Any(e => e.Scc5NetId == unit.Id));
        Assert.Equal("1357", (string)(await OnUnit(unit, "ru", "rp", "inroom/pin"))["AppliedPin"]);
        Assert.Equal(version, string.Join(".", (await OnUnit(unit, "ru", "rp", "firmware")).Properties().Select(p => p.Value)));
        using var db = ProgramHost.Db();
        Assert.Equal((short)AsyncTaskStatus.Complete, db.FirmwareTask.Single(e => e.FirmwareBatchId == batchId).Status);
        // In these tests, audit Status 1 marks a successful retry and Status 2 a failed one.
        TestData.Until(db => db.AuditLog.Any(e => e.Scc5NetId == unit.Id && e.Action.Name == "RetryScc5Net" && e.Status == 1));
    }

    [Fact]
    public async Task RegionCredentialChangeReachesEachRegisteredScc5Net()
    {
        var region = NewRegion();
        var unit = NewUnit<Scc5Net>(region, true);

        // Value becomes the new password and Value2 the new username, as the login with nu/np
        // below shows.
        var result = await Post("api1/passwords/update", new { Id = -2, RegionId = region, Value = "np", Value2 = "nu" });

        Assert.True((bool)result["Success"], result.ToString());
        TestData.Until(db => db.Scc5Net.Any(e => e.Id == unit.Id && e.Username == "nu") && !db.Set<DeviceUpdate>().Any(e => e.Scc5NetId == unit.Id));
        Assert.NotNull(await OnUnit(unit, "nu", "np", "networkinfo"));
    }

    [Fact]
    public async Task RegionPinChangeReachesEachRegisteredCsi()
    {
        var region = NewRegion();
        var unit = NewUnit<Csi>(region, true);

        var result = await Post("api1/passwords/update", new { Id = -7, RegionId = region, Value = "97531" });

        Assert.True((bool)result["Success"], result.ToString());
        TestData.Until(db => !db.Set<DeviceUpdate>().Any(e => e.CsiId == unit.Id));
        // The Csi route spells the field appliedPin in lower camel case, unlike SCC5Net's
        // AppliedPin.
        Assert.Equal("97531", (string)(await OnUnit(unit, "u", "p", "irc/pin/0"))["appliedPin"]);
    }

    [Fact]
    public async Task RegionMoveRegistersTheUnitWithTheNewRegionsCredentialsAndPin()
    {
        var target = NewRegion(r => (r.CsiUsername, r.CsiPassword, r.CsiInRoomPin) = (Crypto.Encrypt("tu"), Crypto.Encrypt("tp"), Crypto.Encrypt("8642")));
        var unit = NewUnit<Csi>(NewRegion(), true);

        // After the move, the unit is registered again and answers to the target region's login
        // tu/tp.
        var result = await Post("api1/csi/region", new { csiIds = new[] { unit.Id }, regionId = target });

        Assert.True((bool)result["Success"], result.ToString());
        TestData.Until(db => db.Csi.Any(e => e.Id == unit.Id && e.IsRegistered && e.RegionId == target) && !db.Set<DeviceUpdate>().Any(e => e.CsiId == unit.Id));
        Assert.Equal("8642", (string)(await OnUnit(unit, "tu", "tp", "irc/pin/0"))["appliedPin"]);
    }

    [Fact]
    public async Task ListRefreshesFirmwareVersionAndMissingSerial()
    {
        var unit = NewUnit<Csi>(NewRegion(), true);
        using (var db = ProgramHost.Db())
        {
            // An older version is stored so the list has something to refresh. NewUnit never sets
            // SerialNumber, so the serial starts out missing.
            db.Csi.Single(e => e.Id == unit.Id).FirmwareVersion = "1.3.0.0";
            db.SaveChanges();
        }

        // The list call returns before the refresh finishes, so the check below polls for it.
        var result = JObject.Parse(await _admin.GetStringAsync("api1/csi/list"));

        Assert.True((bool)result["Success"], result.ToString());
        TestData.Until(db => db.Csi.Any(e => e.Id == unit.Id && e.FirmwareVersion == "1.3.0.4" && e.SerialNumber == SerialOf(unit)));
    }

    [Fact]
    public async Task FirmwarePushUpgradesEachUnitInTheBackground()
    {
        var region = NewRegion();
        Csi[] units = [NewUnit<Csi>(region, true), NewUnit<Csi>(region, true)];
        var (firmwareId, version) = NewFirmware(HardwareVersion.Csi);

        var result = await Post("api1/csi/firmware", new { csiIds = units.Select(e => e.Id), firmwareId });

        Assert.True((bool)result["Success"], result.ToString());
        // The push call returns the id of the batch it created, and the checks below follow that
        // batch.
        var batchId = (int)result["ReturnObject"]["Id"];
        TestData.Until(db => db.FirmwareBatch.Any(e => e.Id == batchId && e.Status == (short)AsyncTaskStatus.Complete));
        using var db = ProgramHost.Db();
        Assert.All(db.FirmwareTask.Where(e => e.FirmwareBatchId == batchId), e => Assert.Equal((short)AsyncTaskStatus.Complete, e.Status));
        // Once every upgrade has succeeded, no queued updates remain for either unit.
        Assert.False(db.Set<DeviceUpdate>().Any(e => e.CsiId == units[0].Id || e.CsiId == units[1].Id));
        foreach (var unit in units)
        {
            Assert.Equal(version, (string)(await OnUnit(unit, "u", "p", "firmware/version"))["currentVersion"]);
        }
    }

    [Fact]
    public async Task FirmwareBatchIsListedGotRetriedAndDeleted()
    {
        var unit = NewUnit<Scc5Net>(NewRegion(), true, updates: [UpdateType.Firmware]);
        var (firmwareId, version) = NewFirmware(HardwareVersion.Scc5Net);
        var batchId = NewBatch(firmwareId, unit);

        var list = JObject.Parse(await _admin.GetStringAsync("api1/firmware/batch"));
        var batch = JObject.Parse(await _admin.GetStringAsync($"api1/firmware/batch/{batchId}"));
        var retry = await Post($"api1/firmware/batch/retry/{batchId}");

        Assert.Contains(batchId, list["ReturnObject"].Select(e => (int)e["Id"]));
        // The batch's first task still shows the Error status that NewBatch inserted.
        Assert.Equal((short)AsyncTaskStatus.Error, (short)batch["ReturnObject"]["FirmwareTasks"][0]["Status"]);
        Assert.True((bool)retry["Success"], retry.ToString());
        TestData.Until(db => db.FirmwareTask.Any(e => e.FirmwareBatchId == batchId && e.Status == (short)AsyncTaskStatus.Complete)
            && db.FirmwareBatch.Any(e => e.Id == batchId && e.Status == (short)AsyncTaskStatus.Complete)
            && !db.Set<DeviceUpdate>().Any(e => e.Scc5NetId == unit.Id));
        Assert.Equal(version, string.Join(".", (await OnUnit(unit, "u", "p", "firmware")).Properties().Select(p => p.Value)));
        // Deletion keeps the row and only sets its Deleted flag, as the check below confirms.
        var deleted = JObject.Parse(await (await _admin.DeleteAsync($"api1/firmware/batch/delete/{batchId}")).Content.ReadAsStringAsync());
        Assert.True((bool)deleted["Success"], deleted.ToString());
        using var check = ProgramHost.Db();
        Assert.True(check.FirmwareBatch.Single(e => e.Id == batchId).Deleted);
    }

    [Fact]
    public async Task RefusedLoginFailsTheTaskKeepsTheUpdateAndIsAudited()
    {
        var unit = NewUnit<Scc5Net>(NewRegion(), true, password: "wrong");
        var (firmwareId, _) = NewFirmware(HardwareVersion.Scc5Net);

        var result = await Post("api1/scc5net/firmware", new { scc5NetIds = new[] { unit.Id }, firmwareId });

        var batchId = (int)result["ReturnObject"]["Id"];
        // The batch reaches Complete even though its only task failed.
        TestData.Until(db => db.FirmwareBatch.Any(e => e.Id == batchId && e.Status == (short)AsyncTaskStatus.Complete));
        using (var db = ProgramHost.Db())
        {
            var task = db.FirmwareTask.Single(e => e.FirmwareBatchId == batchId);
            Assert.Equal((short)AsyncTaskStatus.Error, task.Status);
            Assert.Contains("Invalid username or password", task.ErrorMessage);
            // The Firmware update stays queued after the failure, so a later retry can pick it up.
            Assert.True(db.Set<DeviceUpdate>().Any(e => e.Scc5NetId == unit.Id && e.UpdateType == (short)UpdateType.Firmware));
        }
        TestData.Until(db => db.AuditLog.Any(e => e.Scc5NetId == unit.Id && e.Action.Name == "EndPush" && e.Status == 2));

        // The retry still uses the wrong password, so it is also audited as failed.
        await _admin.PostAsync($"api1/scc5net/update/{unit.Id}", null);

        TestData.Until(db => db.AuditLog.Any(e => e.Scc5NetId == unit.Id && e.Action.Name == "RetryScc5Net" && e.Status == 2));
    }

    [Fact]
    public async Task UnreachableUnitIsNotRegistered()
    {
        var unit = NewUnit<Csi>(NewRegion(), false, address: $"127.0.0.1:{ProgramHost.FreePort()}");

        var result = await Post("api1/csi/register", new { unit.Id, Username = "u", Password = "p" });

        Assert.False((bool)result["Success"]);
        Assert.Contains("Connection refused", (string)result["MessageList"][0]);
        using var db = ProgramHost.Db();
        Assert.False(db.Csi.Single(e => e.Id == unit.Id).IsRegistered);
    }

    [Fact]
    public async Task AddRefusesUnitsBeyondTheLicence()
    {
        // The random name lets the final check confirm that no such unit was inserted.
        var name = "Unlicensed-" + Guid.NewGuid().ToString("N")[..8];

        var result = await Post("api1/scc5net/add", new { Name = name, IpAddress = "127.0.0.1:1", RegionId = Guid.Empty });

        Assert.False((bool)result["Success"]);
        Assert.Equal("The maximum number of SCC5Net's has been reached.", (string)result["MessageList"][0]);
        using var db = ProgramHost.Db();
        Assert.False(db.Scc5Net.Any(e => e.Name == name));
    }

    private async Task<JObject> Post(string path, object body = null)
    {
        // A null body is sent as an empty JSON object.
        var content = new StringContent(JObject.FromObject(body ?? new { }).ToString(), Encoding.UTF8, "application/json");
        return JObject.Parse(await (await _admin.PostAsync(path, content)).Content.ReadAsStringAsync());
    }

    private static Guid NewRegion(Action<Region> set = null)
    {
        using var db = ProgramHost.Db();
        // The random suffix keeps region names distinct across tests that share one database.
        var region = new Region { Id = Guid.NewGuid(), Name = "Devices-" + Guid.NewGuid().ToString("N")[..8] };
        set?.Invoke(region);
        db.Region.Add(region);
        db.SaveChanges();
        return region.Id;
    }

    /// <summary>A unit row of its own, served by a stand-in with login u/p unless an address is given.</summary>
    private T NewUnit<T>(Guid region, bool registered, string firmware = "1.3.0.4", string password = "p", string address = null, UpdateType[] updates = null)
        where T : TalratoDevice, new()
    {
        var unit = new T { Id = Guid.NewGuid(), RegionId = region, IsRegistered = registered, Username = "u", Password = Crypto.Encrypt(password) };
        unit.Name = typeof(T).Name + "-" + unit.Id.ToString("N")[..8];
        unit.DeviceUpdate = (updates ?? []).Select(e => new DeviceUpdate(e, -1)).ToList();
        if (address == null)
        {
            var standIn = new ProgramHost("stubs/DeviceStandIn", "DeviceStandIn", "https",
                "--Username", "u", "--Password", "p", "--Mac", MacOf(unit), "--Serial", SerialOf(unit), "--Firmware", firmware);
            _standIns.Add(standIn);
            address = $"127.0.0.1:{standIn.Port}";
        }
        unit.IpAddress = address;
        using var db = ProgramHost.Db();
        db.Add(unit);
        db.SaveChanges();
        _units.Add(unit);
        return unit;
    }

    /// <summary>
    /// The MAC is derived from the Id so the tests can recompute it: "02:" followed by the first
    /// five Guid bytes in hex. For example, bytes 0A 1B 2C 3D 4E give "02:0A:1B:2C:3D:4E".
    /// </summary>
    private static string MacOf(TalratoDevice unit) => "02:" + string.Join(":", unit.Id.ToByteArray()[..5].Select(b => b.ToString("X2")));

    /// <summary>
    /// The serial is "SN-" followed by the first eight hex digits of the Id.
    /// </summary>
    private static string SerialOf(TalratoDevice unit) => "SN-" + unit.Id.ToString("N")[..8];

    /// <summary>A firmware file of the kind, with a version of its own in its name, as an upload stores it.</summary>
    private static (int Id, string Version) NewFirmware(HardwareVersion kind)
    {
        var version = $"{Random.Shared.Next(2, 99)}.{Random.Shared.Next(99)}.{Random.Shared.Next(99)}.{Random.Shared.Next(999)}";
        var firmware = new Firmware { FileName = $"Test-{kind}-{version}.bin", Display = $"{kind}-{version}", Version = (short)kind, DateCreated = DateTime.UtcNow };
        // The file must exist in this folder; writing throws if the folder is missing.
        File.WriteAllText("/home/app/var/fmsfirmware/" + firmware.FileName, "firmware " + version);
        using var db = ProgramHost.Db();
        db.Firmware.Add(firmware);
        db.SaveChanges();
        return (firmware.Id, version);
    }

    /// <summary>A finished batch whose task for the unit failed.</summary>
    private static int NewBatch(int firmwareId, TalratoDevice unit)
    {
        using var db = ProgramHost.Db();
        // Only one of the two ids is set, depending on whether the unit is an Scc5Net or a Csi.
        var task = new FirmwareTask { Status = (short)AsyncTaskStatus.Error, ErrorMessage = "", Scc5NetId = (unit as Scc5Net)?.Id, CsiId = (unit as Csi)?.Id };
        // A batch marked Complete that holds an Error task matches what a push leaves behind when
        // a unit fails.
        var batch = new FirmwareBatch { DateCreated = DateTime.UtcNow, FirmwareId = firmwareId, Status = (short)AsyncTaskStatus.Complete, FirmwareTask = [task] };
        db.FirmwareBatch.Add(batch);
        db.SaveChanges();
        return batch.Id;
    }

    /// <summary>Signs in on the unit with the given credentials and reads one of its routes.</summary>
    private static async Task<JObject> OnUnit(TalratoDevice unit, string username, string password, string path)
    {
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
        // Csi routes live under api/v1/ while SCC5Net routes are at the root. The trailing slash
        // makes relative paths append to the base address instead of replacing its last segment.
        using var client = new HttpClient(handler) { BaseAddress = new Uri($"https://{unit.IpAddress}/{(unit is Csi ? "api/v1/" : "")}") };
        var login = new StringContent(JObject.FromObject(new { UserName = username, Password = password }).ToString(), Encoding.UTF8, "application/json");
        // A refused login fails the test at this point rather than at the read that follows.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("login", login)).StatusCode);
        return JObject.Parse(await client.GetStringAsync(path));
    }


    /// <summary>The units are marked deleted, so later list refreshes leave them alone.</summary>
    public void Dispose()
    {
        _standIns.ForEach(e => e.Dispose());
        using var db = ProgramHost.Db();
        foreach (var unit in _units)
        {
            // Attach tracks the unit as unchanged, so SaveChanges updates only the Deleted flag.
            db.Attach(unit).Entity.Deleted = true;
        }
        db.SaveChanges();
        _admin.Dispose();
    }
}
