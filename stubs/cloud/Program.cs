// Stand-in for the shop's cloud server: the offline API that DRADAZO Desktop signs in to, syncs
// with and fetches media and update information from. It keeps its seed in memory and does the
// work of each call on it. Start: dotnet run --project stubs/cloud -- --urls https://127.0.0.1:5443
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var seed = JsonNode.Parse(File.ReadAllText(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
CloudStub.Build(builder, seed).Run();

public static class CloudStub
{
    public static WebApplication Build(WebApplicationBuilder builder, JsonObject seed)
    {
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"));
        // Loaded again from PKCS#12 so that TLS on Windows can use the key too.
        var certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var app = builder.Build();
        var shop = new Shop(seed);
        IResult Answer((int Status, JsonObject Body) answer) => Results.Json(answer.Body, statusCode: answer.Status);
        app.Use(async (context, next) =>
        {
            // Every offline call but the sign-in needs a token that the sign-in gave.
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api/offline") && path != "/api/offline/login" && !shop.Authorized(context.Request.Headers.Authorization.ToString()))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "Sessão expirada. Entre novamente." });
                return;
            }
            await next(context);
        });
        app.MapPost("/api/offline/login", async (HttpRequest request) => Answer(shop.Login(await request.ReadFromJsonAsync<JsonObject>())));
        app.MapGet("/api/offline/state", () => shop.State());
        app.MapGet("/api/offline/snapshot", () => shop.Snapshot());
        app.MapPost("/api/offline/orders", async (HttpRequest request) => Answer(shop.Order((await request.ReadFromJsonAsync<JsonObject>())!)));
        app.MapPost("/api/offline/catalog", async (HttpRequest request) => Answer(shop.Catalog((await request.ReadFromJsonAsync<JsonObject>())!)));
        app.MapPost("/api/offline/requests", async (HttpRequest request) => Answer(shop.Request((await request.ReadFromJsonAsync<JsonObject>())!)));
        app.MapGet("/api/offline/{**path}", (string path) => shop.Media("/offline/" + path) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
        // The installer link is on the host and port that the request came to, as the update check
        // demands.
        app.MapGet("/api/app-releases/{application}", (string application, HttpRequest request) => shop.Release(application) is { } release
            ? Results.Json(new { version = release["version"]?.ToString(), notes = release["notes"]?.ToString(), download_url = $"https://{request.Host}/apps/instaladores/{application}" })
            : Results.NotFound());
        return app;
    }
}

/// <summary>
/// The shop's data from the seed. Each accepted change raises the shop's revision; a repeated
/// command or submission id gets the first answer again.
/// </summary>
sealed class Shop(JsonObject seed)
{
    private static readonly string[] Kinds = ["customers", "equipment", "manufacturers", "models", "supplies", "contracts"];
    private static readonly string[] Relations = ["customer_id", "contract_id", "manufacturer_id", "model_id"];
    private readonly HashSet<string> tokens = [];
    private readonly Dictionary<string, (int, JsonObject)> answers = [];
    private readonly Dictionary<string, long> entityKeys = [];
    private long revision = seed["revision"]?.GetValue<long>() ?? 1;
    private JsonArray Orders => seed["orders"]!.AsArray();
    private JsonArray Records => seed["catalog"]!.AsArray();
    private static JsonObject Error(string message) => new() { ["error"] = message };
    private static JsonObject Conflict(string message, JsonNode? remote) => new() { ["error"] = message, ["remote"] = remote };
    private static long NextId(JsonArray rows) => rows.Select(row => row!["id"]!.GetValue<long>()).DefaultIfEmpty(0).Max() + 1;

    public (int, JsonObject) Login(JsonObject? body)
    {
        var account = seed["account"]!;
        lock (this)
        {
            if (!string.Equals(body?["email"]?.ToString().Trim(), account["email"]!.ToString(), StringComparison.OrdinalIgnoreCase) || body?["password"]?.ToString() != account["password"]!.ToString())
                return (401, Error("E-mail ou senha incorretos."));
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens.Add(token);
            return (200, new() { ["token"] = token });
        }
    }
    public bool Authorized(string header) { lock (this) return header.StartsWith("Bearer ") && tokens.Contains(header[7..]); }
    public JsonObject State() { lock (this) return new() { ["revision"] = revision, ["company_name"] = seed["company_name"]?.DeepClone() }; }
    public JsonObject Snapshot()
    {
        lock (this)
        {
            var snapshot = State();
            snapshot["user"] = seed["account"]!["user"]!.DeepClone();
            snapshot["orders"] = Orders.DeepClone();
            snapshot["catalog"] = Records.DeepClone();
            snapshot["workers"] = seed["workers"]!.DeepClone();
            snapshot["clients"] = seed["clients"]!.DeepClone();
            return snapshot;
        }
    }
    public byte[]? Media(string path) => seed["media"]?[path] is { } data ? Convert.FromBase64String(data.ToString()) : null;
    public JsonObject? Release(string application) => seed["releases"]?[application] as JsonObject;

    private (int, JsonObject) Once(string id, Func<(int, JsonObject)> apply)
    {
        lock (this)
        {
            if (!answers.TryGetValue(id, out var answer)) answers[id] = answer = apply();
            return (answer.Item1, answer.Item2.DeepClone().AsObject());
        }
    }
    public (int, JsonObject) Order(JsonObject body) => Once("order:" + body["command_id"], () =>
    {
        if (Orders.FirstOrDefault(row => row!["id"]!.ToString() == body["order_id"]?.ToString()) is not JsonObject order) return (422, Error("O.S. não encontrada."));
        if (order["revision"]!.ToString() != body["revision"]?.ToString()) return (409, Error("Esta O.S. foi alterada na web depois da última sincronização. Descarte a alteração local e sincronize."));
        order["status"] = body["status"]?.DeepClone();
        order["report"] = body["report"]?.DeepClone();
        order["revision"] = order["revision"]!.GetValue<long>() + 1;
        revision++;
        return (200, new() { ["order"] = order.DeepClone() });
    });
    public (int, JsonObject) Catalog(JsonObject body) => Once("catalog:" + body["command_id"], () =>
    {
        var kind = body["kind"]?.ToString();
        var action = body["action"]?.ToString();
        var values = body["values"] as JsonObject;
        if (!Kinds.Contains(kind) || action is not ("create" or "update" or "delete")) return (422, Error("Cadastro inválido."));
        if (action != "delete" && string.IsNullOrWhiteSpace(values?["name"]?.ToString())) return (422, Error("Informe o nome do cadastro."));
        // Relations name a record id, or the entity_key of a record created offline before.
        var links = new Dictionary<string, long?>();
        foreach (var part in Relations)
        {
            var key = values?[part]?.ToString();
            long? linked = string.IsNullOrEmpty(key) ? null : entityKeys.TryGetValue(key, out var created) ? created : long.TryParse(key, out var given) ? given : -1;
            if (linked is not null && !Records.Any(row => row!["id"]!.GetValue<long>() == linked)) return (422, Error("Cadastro vinculado não encontrado."));
            links[part] = linked;
        }
        var record = action == "create" ? new JsonObject { ["id"] = NextId(Records), ["kind"] = kind, ["revision"] = 0L } : Records.FirstOrDefault(row => row!["id"]!.ToString() == body["record_id"]?.ToString() && row["kind"]?.ToString() == kind) as JsonObject;
        if (record is null) return (409, Conflict("Este cadastro foi excluído na web.", null));
        if (action != "create" && record["revision"]!.ToString() != body["revision"]?.ToString()) return (409, Conflict("Este cadastro foi alterado na web.", record.DeepClone()));
        var id = record["id"]!.GetValue<long>();
        if (action == "delete")
        {
            if (Records.Any(row => Relations.Any(part => row![part]?.ToString() == id.ToString())) || Orders.Any(order => (kind == "customers" ? order!["customer_id"] : kind == "equipment" ? order!["equipment_id"] : null)?.ToString() == id.ToString()))
                return (422, Error("Este cadastro tem vínculos ou histórico e não pode ser excluído."));
            Records.Remove(record);
            revision++;
            return (200, new() { ["command_id"] = body["command_id"]?.DeepClone(), ["record"] = null });
        }
        if (action == "create")
        {
            Records.Add(record);
            if (body["entity_key"]?.ToString() is { } entityKey) entityKeys[entityKey] = id;
        }
        record["name"] = values!["name"]!.ToString().Trim();
        record["data"] = values["data"]?.DeepClone() ?? new JsonObject();
        foreach (var link in links) record[link.Key] = link.Value;
        record["revision"] = record["revision"]!.GetValue<long>() + 1;
        revision++;
        return (200, new() { ["command_id"] = body["command_id"]?.DeepClone(), ["record"] = record.DeepClone() });
    });
    public (int, JsonObject) Request(JsonObject body) => Once("request:" + body["submission_id"], () =>
    {
        var client = seed["clients"]!.AsArray().FirstOrDefault(row => row!["id"]!.ToString() == body["requester_id"]?.ToString());
        if (client?["equipment"]?.AsArray().FirstOrDefault(row => row!["id"]!.ToString() == body["equipment_id"]?.ToString()) is not JsonObject equipment)
            return (422, Error("Equipamento não autorizado para este solicitante."));
        var id = NextId(Orders);
        var order = new JsonObject
        {
            ["id"] = id, ["protocol"] = $"SG-{id:000000}", ["status"] = "new", ["revision"] = 1L,
            ["customer"] = equipment["customer"]?.DeepClone(), ["customer_id"] = Records.FirstOrDefault(row => row!["id"]!.ToString() == equipment["id"]!.ToString())?["customer_id"]?.DeepClone(),
            ["serial"] = equipment["serial"]?.DeepClone(), ["equipment_id"] = equipment["id"]!.DeepClone(), ["assignee_id"] = null, ["requester"] = client["name"]?.DeepClone(),
            ["description"] = body["description"]?.DeepClone(), ["report"] = new JsonObject(), ["attachments"] = new JsonArray(),
        };
        Orders.Add(order);
        revision++;
        return (200, new() { ["protocol"] = order["protocol"]!.DeepClone(), ["order_id"] = id });
    });
}
