// Part of the device stand-in (see Program.cs): what the device holds.
namespace DeviceStandIn;

/// <summary>
/// The login body of all three kinds; names match in any case (UserName, Username).
/// </summary>
public record LoginRequest(string UserName, string Password);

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
    public string Mac { get; set; }
    public string Serial { get; set; }

    /// <summary>Major.Minor.Patch.Build of the running firmware.</summary>
    public string Firmware { get; set; }

    /// <summary>A second user that may sign in (a Mercury sign's API user), or null.</summary>
    public LoginRequest ApiLogin { get; set; }

    public IResult Login(HttpContext context, LoginRequest login)
    {
        lock (this)
        {
            if ((login.UserName != Username || login.Password != Password) && login != ApiLogin)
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
}
