// Stand-in for the Ixvanor site (/api/app/*.php), the agent model and the update service.
namespace Ixvanor.Stub;

public static partial class Site
{
    public static void Map(WebApplication app, State state)
    {
    }
}
