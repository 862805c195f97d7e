// Stand-in: the outside HTTP services of the program, which can't be had on this machine. One
// program on one port (5090 by default) answers each service under a path named after the
// service's host (/maps.googleapis.com/..., /graph.facebook.com/...), computing every answer from
// the request. The program's settings point there in Development (appsettings.Development.json).
namespace OutsideServices;

public static class StandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in with every service mapped; listens on --urls, else on <see cref="DefaultUrl"/>.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();
        app.MapGoogleMaps();
        app.MapFcm();
        app.MapGoogleOAuth();
        app.MapAiProviders();
        app.MapFacebookGraph();
        app.MapZalo();
        app.MapMisaInvoice();
        app.MapSearchConsole();
        app.MapBankQr();
        app.MapVieNeu();
        return app;
    }
}
