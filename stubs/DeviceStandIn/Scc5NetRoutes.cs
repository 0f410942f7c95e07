// Part of the device stand-in (see Program.cs): the requests of Scc5Net.
namespace DeviceStandIn;

public static class Scc5NetRoutes
{
    public static void Map(WebApplication app, DeviceState device)
    {
    }
}
