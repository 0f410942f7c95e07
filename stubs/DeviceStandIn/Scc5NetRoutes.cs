// Part of the device stand-in (see Program.cs): the requests of Scc5Net (Scc5NetOperation), at the
// root of the device.
namespace DeviceStandIn;

public record Scc5NetPinRequest(int PinEnabled, string NewPin);

public static class Scc5NetRoutes
{
    public static void Map(WebApplication app, DeviceState device)
    {
        app.MapGet("/networkinfo", () => Results.Ok(new { mac = device.Mac }));
        app.MapGet("/config/management", () => Results.Ok(new { SerialNumber = device.Serial }));
        app.MapPost("/credentials", (CredentialsRequest credentials) => device.SetCredentials(credentials));
        app.MapPost("/inroom/pin", (Scc5NetPinRequest pin) => device.SetInRoomPin(pin.NewPin));
        app.MapGet("/inroom/pin", () => Results.Ok(new { NewPin = device.InRoomPin, AppliedPin = device.AppliedInRoomPin }));
        app.MapPost("/config/in-room-settings/apply", () => device.ApplyInRoomPin());
        // Busy while an upgrade waits for its reboot; otherwise idle on the main network.
        app.MapGet("/status", () => Results.Ok(new { switching = false, upgrading = device.UpgradedFirmware != null, current_network = 0 }));
        app.MapGet("/firmware", () =>
        {
            var parts = device.FirmwareParts;
            return Results.Ok(new { Major = parts[0], Minor = parts[1], Patch = parts[2], Build = parts[3] });
        });
        app.MapPost("/firmware", (HttpRequest request) => device.LoadFirmware(request, "file"));
        app.MapPost("/upgrade", () => device.UpgradeFirmware());
        app.MapPost("/reboot", () => device.Reboot());
    }
}
