// Stand-in for the Roger cloud server (not reachable here): start-up, request log, error envelopes and routing.
using RogerServer;

var dataArg = Array.IndexOf(args, "--data") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var dataPath = Path.GetFullPath(dataArg ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
var store = new Store(ServerData.Load(dataPath), new TokenService(Path.Combine(Path.GetDirectoryName(dataPath), "RogerServer.key")));

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

// stdout carries only the two start lines, the request log and the 2FA lines; framework warnings go to stderr.
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 1L << 30);

var app = builder.Build();
app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/api/api/", StringComparison.OrdinalIgnoreCase))
    {
        ctx.Request.Path = path[4..]; // "/api/" base address plus an "/api/..." path
    }

    try
    {
        await next(ctx);
        if (!ctx.Response.HasStarted && ctx.Response.StatusCode is 404 or 405)
        {
            await Api.WriteError(ctx, ctx.Response.StatusCode, ctx.Response.StatusCode == 404 ? "Not found" : "Method not allowed",
                $"No endpoint for {ctx.Request.Method} {path}");
        }
    }
    catch (ApiError e) when (!ctx.Response.HasStarted)
    {
        await Api.WriteError(ctx, e.Status, e.Message, e.Details);
    }
    catch (Exception e) when (!ctx.Response.HasStarted)
    {
        Console.Error.WriteLine(e);
        await Api.WriteError(ctx, 500, "An internal error occurred during your request!", e.Message);
    }
    finally
    {
        Api.Log($"{ctx.Request.Method} {path} -> {ctx.Response.StatusCode}");
    }
});
app.UseRouting();

AccountEndpoints.Map(app, store);
JobEndpoints.Map(app, store);

app.Lifetime.ApplicationStarted.Register(() =>
{
    Api.Log("Now listening on: " + string.Join(", ", app.Urls));
    Api.Log("Data file: " + dataPath);
});
app.Run();
