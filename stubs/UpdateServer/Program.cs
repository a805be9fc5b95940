// Stand-in for the application-versioning web API (the update server) that the Versioning library in src/ calls.
// It serves only the three calls the library makes, from apps.json and files/ beside the built program.
using System.Text;
using System.Text.Json;

var dir = AppContext.BaseDirectory;
var apps = JsonSerializer.Deserialize<List<App>>(File.ReadAllText(Path.Combine(dir, "apps.json")))!;
App? Find(int appId) => apps.Find(a => a.AppId == appId);

var app = WebApplication.Create(args);

// Sign-in is not rebuilt: any non-empty user and password is let in.
app.Use(async (context, next) =>
{
    var auth = context.Request.Headers.Authorization.ToString();
    var creds = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2) : [];
    if (creds.Length == 2 && creds[0] != "" && creds[1] != "")
        await next();
    else
        context.Response.StatusCode = 401;
});

// returnVals is optional; the answer always holds the details.
app.MapGet("api/Applications/get/isLatestVersion/{appId}/{version}/{returnVals?}", (int appId, string version) =>
{
    var a = Find(appId);
    if (a == null)
        return Results.NotFound();
    if (!Version.TryParse(version, out var yours))
        return Results.BadRequest();
    var latest = new { a.AppId, UsingLatest = yours >= Version.Parse(a.Version), a.Mandatory, a.DateReleased, a.AppName, a.Notes };
    return Results.Json(latest, JsonSerializerOptions.Default);
});

app.MapGet("api/Applications/getLatestVersionCode/{appId}", (int appId) =>
    Find(appId) is App a ? Results.File(Path.Combine(dir, a.File), "application/octet-stream") : Results.NotFound());

app.MapGet("api/Applications/set/{appId}/{userId}/{pcName}/{version}/", (int appId, string userId, string pcName, string version) =>
{
    var a = Find(appId);
    if (a == null)
        return "Failed";
    Console.WriteLine($"{userId}'s PC {pcName} runs {a.AppName} {version}");
    return "Success";
});

app.Run();

record App(int AppId, string AppName, string Version, bool Mandatory, string DateReleased, string Notes, string File);
