// Part of the device stand-in (see Program.cs): the requests of Csi.
namespace DeviceStandIn;

public static class CsiRoutes
{
    public static void Map(WebApplication app, DeviceState device)
    {
    }
}
