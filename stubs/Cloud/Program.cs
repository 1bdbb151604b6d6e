// Stand-in for the cloud's agent endpoints that DorbeTix talks to (POST /api/v1/qbd/agent/poll and
// /result), which can't be had here. It hands out only the qbXML requests put in its queue folder,
// once each and in name order, and records only what the agent posts back.
//
//   dotnet run --project stubs/Cloud -- --urls http://127.0.0.1:5080 --username U --password P --queue DIR
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var username = builder.Configuration["username"] ?? throw new ArgumentException("--username is required");
var password = builder.Configuration["password"] ?? throw new ArgumentException("--password is required");
var queue = Path.GetFullPath(builder.Configuration["queue"] ?? throw new ArgumentException("--queue is required"));
var sent = Directory.CreateDirectory(Path.Combine(queue, "sent")).FullName;
var results = Directory.CreateDirectory(Path.Combine(queue, "results")).FullName;
// Polls and results may overlap; one lock keeps a request from being handed out twice.
var gate = new object();

// Request-by-request framework logs would bury the poll and result lines.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();

app.MapPost("/api/v1/qbd/agent/poll", async (HttpRequest request) =>
{
    var (body, _) = await ReadBody(request);
    if (!Authorized(body))
    {
        return Results.Unauthorized();
    }

    string? requestXml = null;
    string? handedOut = null;
    lock (gate)
    {
        handedOut = Directory.GetFiles(queue, "*.xml").Order(StringComparer.Ordinal).FirstOrDefault();
        if (handedOut is not null)
        {
            requestXml = File.ReadAllText(handedOut);
            File.Move(handedOut, Path.Combine(sent, Path.GetFileName(handedOut)), overwrite: true);
        }
    }

    Console.WriteLine($"poll user={username} supported_qbxml_version={Field(body, "supported_qbxml_version")} "
        + $"company_file={Field(body, "company_file")} -> {(handedOut is null ? "nothing queued" : Path.GetFileName(handedOut))}");
    return Results.Json(new { request_xml = requestXml });
});

app.MapPost("/api/v1/qbd/agent/result", async (HttpRequest request) =>
{
    var (body, raw) = await ReadBody(request);
    if (!Authorized(body))
    {
        return Results.Unauthorized();
    }

    string file;
    lock (gate)
    {
        file = Path.Combine(results, $"{Directory.GetFiles(results).Length + 1:D4}.json");
        File.WriteAllText(file, raw);
    }

    Console.WriteLine($"result user={username} hresult={Field(body, "hresult")} message={Field(body, "message")} "
        + $"response_xml={Field(body, "response_xml")?.Length ?? 0} chars -> {Path.GetFileName(file)}");
    return Results.Ok();
});

app.Run();

bool Authorized(JsonElement? body) =>
    Field(body, "username") == username && Field(body, "password") == password;

static string? Field(JsonElement? body, string name) =>
    body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        ? v.GetString()
        : null;

static async Task<(JsonElement? Body, string Raw)> ReadBody(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    var raw = await reader.ReadToEndAsync();
    try
    {
        return (JsonSerializer.Deserialize<JsonElement>(raw), raw);
    }
    catch (JsonException)
    {
        // Not JSON at all: no credentials either, so the caller answers 401.
        return (null, raw);
    }
}
