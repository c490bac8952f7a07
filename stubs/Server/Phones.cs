// Stand-in for the Ixvanor phone API (/v1: devices, runs, proxies, schedules).
namespace Ixvanor.Stub;

public static partial class Phones
{
    public static void Map(WebApplication app, State state)
    {
    }
}
