// Part of the device stand-in (see Program.cs): the requests of Csi (CsiOperation), under /api/v1/.
namespace DeviceStandIn;

public record CsiPinRequest(string pin);

public static class CsiRoutes
{
    public static void Map(WebApplication app, DeviceState device)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("/network", () => Results.Ok(new { interfaces = new[] { new { name = "eth0", enabled = true, address = device.Mac } } }));
        api.MapGet("/serial-number", () => Results.Ok(new { serialNumber = device.Serial }));
        api.MapPost("/security/credentials", (CredentialsRequest credentials) => device.SetCredentials(credentials));
        api.MapPut("/irc/pin/0", (CsiPinRequest pin) => device.SetInRoomPin(pin.pin));
        api.MapGet("/irc/pin/0", () => Results.Ok(new { pin = device.InRoomPin, appliedPin = device.AppliedInRoomPin }));
        api.MapPost("/irc/restart", () => device.ApplyInRoomPin());
        api.MapGet("/firmware/version", () => Results.Ok(new { currentVersion = device.Firmware }));
        api.MapPost("/firmware/load", (HttpRequest request) => device.LoadFirmware(request, "newFirmwareFile"));
        api.MapPost("/firmware/upgrade", () => device.UpgradeFirmware());
        api.MapPost("/reboot", () => device.Reboot());
        // Server-sent events: one upgradeProgress event for each upgrade after the stream opens.
        api.MapGet("/state-change", async (HttpContext context) =>
        {
            context.Response.ContentType = "text/event-stream";
            var seen = device.Upgrades;
            try
            {
                await context.Response.Body.FlushAsync(context.RequestAborted);
                while (true)
                {
                    if (device.Upgrades != seen)
                    {
                        seen = device.Upgrades;
                        await context.Response.WriteAsync("event: upgradeProgress\ndata: {\"percent\":100}\n\n", context.RequestAborted);
                        await context.Response.Body.FlushAsync(context.RequestAborted);
                    }
                    await Task.Delay(100, context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }
}
