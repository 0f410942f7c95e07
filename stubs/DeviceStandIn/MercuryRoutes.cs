// Part of the device stand-in (see Program.cs): the requests of a Mercury sign under /api/v1/, as
// MercurySignOperation makes them: network, firmware version, serial number, credentials (admin or
// API user), firmware load/upgrade/reboot (a zip package whose firmware.bin is a zip holding a
// *.data file with FirmwareVersion Major/Minor/Patch/Build), configuration export and import,
// certificate authorities and images. It keeps what it is sent, so an export after an import
// returns it.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace DeviceStandIn;

/// <summary>
/// What a Mercury sign holds beyond DeviceState: its configuration sections (network from the
/// start, the others once imported), its certificate authorities by lowercase thumbprint and its
/// images by file name.
/// </summary>
public class MercuryState
{
    public JsonObject Config { get; } = new() { ["network"] = new JsonObject { ["deviceName"] = "Mercury sign" } };
    public Dictionary<string, string> Authorities { get; } = new();
    public Dictionary<string, byte[]> Images { get; } = new();
}

public static class MercuryRoutes
{
    private static readonly string[] Sections = ["network", "portSecurity", "security", "dateTime", "features", "integrations"];

    public static void Map(WebApplication app, DeviceState device)
    {
        var sign = new MercuryState();
        var api = app.MapGroup("/api/v1/setup").AddEndpointFilter(async (context, next) =>
        {
            lock (sign) { return next(context).AsTask().Result; }
        });
        api.MapGet("network", () =>
        {
            var network = sign.Config["network"]!.DeepClone();
            network["interfaces"] = new JsonArray(new JsonObject { ["name"] = "eth0", ["enabled"] = true, ["address"] = device.Mac });
            return Results.Json(network);
        });
        api.MapGet("firmware/version", () => Results.Json(new { currentVersion = device.Firmware }));
        api.MapGet("serial-number", () => Results.Json(new { serialNumber = device.Serial }));
        api.MapPost("security/credentials", (JsonObject body) =>
        {
            // An empty pair removes the API user; the admin user cannot be removed, so an empty
            // admin pair (a region without them) changes nothing.
            var login = new LoginRequest((string)body["UserName"], (string)body["Password"]);
            var empty = string.IsNullOrEmpty(login.UserName) || string.IsNullOrEmpty(login.Password);
            if (!(bool)body["Usertype"])
            {
                (device.ApiUsername, device.ApiPassword) = empty ? (null, null) : (login.UserName, login.Password);
            }
            else if (!empty)
            {
                (device.Username, device.Password) = (login.UserName, login.Password);
            }
            return Results.Ok(new { });
        });
        api.MapPost("firmware/load", (HttpRequest request) =>
        {
            try
            {
                using var package = new ZipArchive(request.Form.Files["newFirmwareFile"]!.OpenReadStream());
                using var inner = new ZipArchive(package.GetEntry("firmware.bin")!.Open());
                var version = JsonNode.Parse(inner.Entries.First(e => e.Name.EndsWith(".data")).Open())!["FirmwareVersion"]!;
                device.LoadedFirmware = $"{version["Major"]}.{version["Minor"]}.{version["Patch"]}.{version["Build"]}";
                return Results.Ok(new { });
            }
            catch (Exception e) when (e is InvalidDataException or NullReferenceException or InvalidOperationException or System.Text.Json.JsonException)
            {
                return DeviceState.Error("Invalid firmware package");
            }
        });
        api.MapPost("firmware/upgrade", device.UpgradeFirmware);
        api.MapPost("reboot", device.Reboot);
        api.MapPost("export", (JsonObject options) =>
        {
            var export = new JsonObject { ["version"] = device.Firmware };
            foreach (var section in Sections.Where(s => options[s]?.GetValue<bool>() == true && sign.Config[s] != null))
            {
                export[section] = sign.Config[section]!.DeepClone();
            }
            return Results.Json(export);
        });
        api.MapPost("import", (HttpRequest request) =>
        {
            var options = JsonNode.Parse(request.Form["configOptions"].ToString())!;
            var file = JsonNode.Parse(request.Form.Files["configFile"]!.OpenReadStream())!;
            foreach (var section in Sections.Where(s => options[s]?.GetValue<bool>() == true && file[s] != null))
            {
                sign.Config[section] = file[section]!.DeepClone();
            }
            return Results.Ok(new { });
        });
        api.MapGet("security/authority", () =>
            Results.Json(sign.Authorities.Select(a => new { Thumbprint = a.Key, X509Certificate2.CreateFromPem(a.Value).Subject }).ToList()));
        api.MapPost("security/authority", (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Form.Files["authority"]!.OpenReadStream());
            var pem = reader.ReadToEnd();
            try
            {
                sign.Authorities[X509Certificate2.CreateFromPem(pem).Thumbprint.ToLower()] = pem;
                return Results.Ok(new { });
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return DeviceState.Error("Not a PEM certificate");
            }
        });
        api.MapDelete("security/authority/{thumbprint}", (string thumbprint) =>
            sign.Authorities.Remove(thumbprint.ToLower()) ? Results.Ok(new { }) : Results.NotFound(new { ErrorMessage = "No such authority" }));
        api.MapGet("features/image", () => Results.Json(sign.Images.Keys.ToList()));
        api.MapPost("features/image/save", (HttpRequest request) =>
        {
            var image = request.Form.Files["imageFile"]!;
            using var bytes = new MemoryStream();
            image.CopyTo(bytes);
            sign.Images[image.FileName] = bytes.ToArray();
            return Results.Ok(new { });
        });
    }
}
