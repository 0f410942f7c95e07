// Part of the device stand-in (see Program.cs): what the device holds.
using System.Text.RegularExpressions;

namespace DeviceStandIn;

/// <summary>
/// The login body of all three kinds; names match in any case (UserName, Username).
/// </summary>
public record LoginRequest(string UserName, string Password);

/// <summary>
/// The credentials body of all three kinds: Usertype true sets the admin login, false the API user.
/// </summary>
public record CredentialsRequest(string UserName, string Password, bool Usertype);

public class DeviceState
{
    private readonly HashSet<string> _sessions = new();

    public DeviceState(IConfiguration configuration)
    {
        Username = configuration["Username"] ?? "admin";
        Password = configuration["Password"] ?? "admin";
        Mac = configuration["Mac"] ?? "02:00:00:00:00:01";
        Serial = configuration["Serial"] ?? "SN-0001";
        Firmware = configuration["Firmware"] ?? "1.0.0.1";
    }

    public string Username { get; set; }
    public string Password { get; set; }
    public string ApiUsername { get; set; }
    public string ApiPassword { get; set; }
    public string Mac { get; set; }
    public string Serial { get; set; }

    /// <summary>Major.Minor.Patch.Build of the running firmware.</summary>
    public string Firmware { get; set; }

    /// <summary>The version of the firmware file loaded, then the one upgraded to until reboot.</summary>
    public string LoadedFirmware { get; set; }
    public string UpgradedFirmware { get; set; }

    /// <summary>Counts the upgrades, so a state-change stream sees each one.</summary>
    public int Upgrades { get; set; }

    /// <summary>The in-room PIN as set, and as applied (the PIN the in-room panel asks for).</summary>
    public string InRoomPin { get; set; }
    public string AppliedInRoomPin { get; set; }

    public int[] FirmwareParts => Firmware.Split('.').Select(int.Parse).ToArray();

    public IResult Login(HttpContext context, LoginRequest login)
    {
        lock (this)
        {
            if ((login.UserName != Username || login.Password != Password)
                && (ApiUsername == null || login.UserName != ApiUsername || login.Password != ApiPassword))
            {
                return Results.Json(new { ErrorMessage = "Invalid username or password" }, statusCode: StatusCodes.Status401Unauthorized);
            }
            var session = Guid.NewGuid().ToString("N");
            _sessions.Add(session);
            context.Response.Cookies.Append("session", session);
            return Results.Ok(new { });
        }
    }

    public bool HasSession(string session)
    {
        lock (this)
        {
            return session != null && _sessions.Contains(session);
        }
    }

    public IResult SetCredentials(CredentialsRequest credentials)
    {
        lock (this)
        {
            // Empty credentials (a region without them) change nothing.
            if (string.IsNullOrEmpty(credentials.UserName) || string.IsNullOrEmpty(credentials.Password))
            {
                return Results.Ok(new { });
            }
            if (credentials.Usertype)
            {
                (Username, Password) = (credentials.UserName, credentials.Password);
            }
            else
            {
                (ApiUsername, ApiPassword) = (credentials.UserName, credentials.Password);
            }
            return Results.Ok(new { });
        }
    }

    public IResult SetInRoomPin(string pin)
    {
        lock (this)
        {
            InRoomPin = pin;
            return Results.Ok(new { });
        }
    }

    public IResult ApplyInRoomPin()
    {
        lock (this)
        {
            AppliedInRoomPin = InRoomPin;
            return Results.Ok(new { });
        }
    }

    /// <summary>
    /// Takes the multipart file under the field name of the kind; its version comes from its file
    /// name (Major.Minor[.Patch[.Build]], missing parts are 0), as the management program names it.
    /// </summary>
    public async Task<IResult> LoadFirmware(HttpRequest request, string field)
    {
        var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files[field] : null;
        var version = file == null ? null : Regex.Match(file.FileName, @"\d+(\.\d+){1,3}");
        if (version == null || !version.Success)
        {
            return Error($"Expected a firmware file with a version in its name in field '{field}'");
        }
        lock (this)
        {
            var parts = version.Value.Split('.').ToList();
            parts.AddRange(Enumerable.Repeat("0", 4 - parts.Count));
            LoadedFirmware = string.Join(".", parts);
            return Results.Ok(new { });
        }
    }

    public IResult UpgradeFirmware()
    {
        lock (this)
        {
            if (LoadedFirmware == null)
            {
                return Error("No firmware loaded");
            }
            (UpgradedFirmware, LoadedFirmware) = (LoadedFirmware, null);
            Upgrades++;
            return Results.Ok(new { });
        }
    }

    /// <summary>A reboot after an upgrade starts the firmware that was upgraded to.</summary>
    public IResult Reboot()
    {
        lock (this)
        {
            if (UpgradedFirmware != null)
            {
                (Firmware, UpgradedFirmware) = (UpgradedFirmware, null);
            }
            return Results.Ok(new { });
        }
    }

    public static IResult Error(string message)
    {
        return Results.Json(new { ErrorMessage = message }, statusCode: StatusCodes.Status400BadRequest);
    }
}
