// Stand-in for the Ixvanor servers (site, phone API, agent model, update service), which can't be
// had here: one small ASP.NET Core program, all state in memory, every answer computed from that
// state and the request.
//
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --email you@example.com --password secret
//
// The one account's email and password come from --email/--password, else the environment
// (IXVANOR_STUB_EMAIL, IXVANOR_STUB_PASSWORD), else demo@ixvanor.test / demo-password.
namespace Ixvanor.Stub;

public static class Program
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    /// <summary>The server, ready to start; tests start it on a loopback port of their own.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Uploads go up to the largest file the library takes (SiteFiles.cs), with room for the form around it.
        var upload = Site.Kinds.Max(k => k.Max) + (1 << 20);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = upload);
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(f => f.MultipartBodyLengthLimit = upload);
        var cfg = builder.Configuration;
        var state = new State(
            cfg["email"] ?? Environment.GetEnvironmentVariable("IXVANOR_STUB_EMAIL") ?? "demo@ixvanor.test",
            cfg["password"] ?? Environment.GetEnvironmentVariable("IXVANOR_STUB_PASSWORD") ?? "demo-password",
            int.TryParse(cfg["step-ms"], out var ms) ? ms : 1500);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        Site.Map(app, state);
        Phones.Map(app, state);
        return app;
    }
}
