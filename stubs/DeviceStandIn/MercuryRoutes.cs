// Part of the device stand-in (see Program.cs): the requests of Mercury.
namespace DeviceStandIn;

public static class MercuryRoutes
{
    public static void Map(WebApplication app, DeviceState device)
    {
    }
}
