// Stand-in for the HTTPS devices that the management program drives: an SCC5Net unit (routes at
// the root), a CSI unit and a Mercury sign (routes under /api/v1/). One process is one device; it
// keeps what it is sent, so the next request sees it.
// Usage: dotnet DeviceStandIn.dll --urls https://127.0.0.1:PORT [--Username U --Password P
//        --Mac M --Serial S --Firmware 1.2.3.4 --Certificate device.pem --Key device.key]
using System.Security.Cryptography.X509Certificates;
using DeviceStandIn;

var builder = WebApplication.CreateBuilder(args);
var keys = "/home/app/var/keys/";
var certificate = X509Certificate2.CreateFromPemFile(
    builder.Configuration["Certificate"] ?? keys + "device.pem", builder.Configuration["Key"] ?? keys + "device.key");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();
var device = new DeviceState(builder.Configuration);
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value!;
    if (!path.EndsWith("/login") && !device.HasSession(context.Request.Cookies["session"]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { ErrorMessage = "Login required" });
        return;
    }
    await next();
});
app.MapPost("/login", (HttpContext context, LoginRequest login) => device.Login(context, login));
app.MapPost("/api/v1/login", (HttpContext context, LoginRequest login) => device.Login(context, login));
Scc5NetRoutes.Map(app, device);
CsiRoutes.Map(app, device);
MercuryRoutes.Map(app, device);
app.Run();
