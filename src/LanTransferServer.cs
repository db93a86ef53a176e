/*
 * Runs a short-lived HTTPS server on a private LAN address so that a paired field device or client
 * can read from and post to the local workspace. StartAsync checks the address, confirms the id
 * appears in the last sync, then creates a self-signed certificate and a random bearer token. It
 * builds a slim Kestrel app whose middleware turns away any request without that exact token, or
 * any request after a twelve-hour expiry. clientMode decides which endpoints answer; the rest
 * return 403. Each handler locks the workspace before touching it. DisposeAsync stops the app and
 * releases the certificate.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dradazo.Desktop;

public sealed class LanTransferServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly X509Certificate2 certificate;
    /// <summary>
    /// The serialized pairing object, which includes the bearer token, so holding it is enough to
    /// call the server until expiry.
    /// </summary>
    public string PairingCode { get; }
    private LanTransferServer(WebApplication app, X509Certificate2 certificate, string code)
    { this.app = app; this.certificate = certificate; PairingCode = code; }

    public static async Task<LanTransferServer> StartAsync(LocalWorkspace workspace, IPAddress address, long workerId, string workerName, string cloudUrl, bool clientMode = false)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4 || bytes[0] != 10 && (bytes[0] != 192 || bytes[1] != 168) && (bytes[0] != 172 || bytes[1] < 16 || bytes[1] > 31))
            throw new InvalidOperationException("Selecione um endereço da rede local privada.");
        // A missing list parses as an empty array, so the id is not found and startup fails.
        var workers = JsonNode.Parse((workspace.Get(clientMode ? "clients" : "workers") ?? "[]")!)!.AsArray();
        if (!workers.Any(worker => worker?["id"]?.GetValue<long>() == workerId))
            throw new InvalidOperationException("Profissional não encontrado na última sincronização.");
        using var identity = RSA.Create(2048);
        var request = new CertificateRequest("CN=DRADAZO Desktop Local", identity, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var subject = new SubjectAlternativeNameBuilder();
        subject.AddIpAddress(address);
        request.CertificateExtensions.Add(subject.Build());
        // Marks the certificate as a non-CA end-entity certificate, with critical key usage
        // limited to TLS server needs.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        // Backdating five minutes lets peers with a slightly slow clock accept it; the one-day
        // lifetime outlasts the twelve-hour token.
        using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // The PFX round trip gives a certificate that carries its private key apart from
        // `generated` and `identity`, both disposed when the method returns.
        var certificate = new X509Certificate2(generated.Export(X509ContentType.Pfx));
        // 32 random bytes become 64 uppercase hex characters.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        DateTimeOffset expiry = DateTimeOffset.UtcNow.AddHours(12);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Caps bodies at 200,000 bytes for the command and request posts.
            options.Limits.MaxRequestBodySize = 200_000;
            options.Listen(address, 9043, listener => listener.UseHttps(certificate));
        });
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            var auth = context.Request.Headers.Authorization.ToString();
            var expected = System.Text.Encoding.UTF8.GetBytes("Bearer " + secret);
            // The header must equal "Bearer " plus the secret byte for byte; FixedTimeEquals
            // returns false on a length mismatch. Expiry is checked per request, so after twelve
            // hours the server keeps running but answers only 401.
            if (DateTimeOffset.UtcNow > expiry || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(auth), expected)) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            context.Response.Headers.CacheControl = "no-store";
            await next(context);
        });
        app.MapGet("/lan/orders", () =>
        {
            if (clientMode) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Returns only synced (not pending) orders assigned to this worker that are neither
            // completed nor cancelled, as their raw Data objects.
            lock (workspace) return Results.Json(new { orders = workspace.Orders().Where(order => !order.Pending && order.Data["assignee_id"]?.GetValue<long>() == workerId && order.Status is not ("completed" or "cancelled")).Select(order => order.Data).ToArray(), client_id = workerId, client_name = workerName });
        });
        app.MapPost("/lan/commands", async (HttpContext context) =>
        {
            if (clientMode) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var payload = await context.Request.ReadFromJsonAsync<JsonObject>();
            // A missing payload becomes an empty object. ReceiveFromWorker alone decides validity,
            // and a refusal is answered with its message.
            lock (workspace) { try { workspace.ReceiveFromWorker(workerId, payload ?? new JsonObject()); return Results.Ok(new { ok = true }); } catch (InvalidOperationException error) { return Results.BadRequest(new { error = error.Message }); } }
        });
        app.MapGet("/lan/client", () =>
        {
            if (!clientMode) return Results.StatusCode(StatusCodes.Status403Forbidden);
            lock (workspace)
            {
                // Clients are re-read on every call, so a client removed by a later sync gets 403
                // here.
                var client = JsonNode.Parse((workspace.Get("clients") ?? "[]")!)!.AsArray().FirstOrDefault(item => item?["id"]?.GetValue<long>() == workerId);
                return client is null ? Results.StatusCode(StatusCodes.Status403Forbidden) : Results.Json(new { client, requests = workspace.Requests().Where(item => item["requester_id"]?.GetValue<long>() == workerId).Select(item => new { submission_id = item["submission_id"]!.ToString(), result = item["_result"], error = item["_error"] }).ToArray() });
            }
        });
        app.MapPost("/lan/requests", async (HttpContext context) =>
        {
            if (!clientMode) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var payload = await context.Request.ReadFromJsonAsync<JsonObject>();
            // Anything but a JSON object under "command" is rejected before the lock is taken.
            if (payload?["command"] is not JsonObject command) return Results.BadRequest(new { error = "Pedido inválido." });
            lock (workspace)
            {
                var client = JsonNode.Parse((workspace.Get("clients") ?? "[]")!)!.AsArray().FirstOrDefault(item => item?["id"]?.GetValue<long>() == workerId);
                // The body's client_id must match the session's id, so one client cannot file a
                // request in another's name.
                if (client is null || command["client_id"]?.GetValue<long>() != workerId) return Results.BadRequest(new { error = "Cliente da sessão inválido." });
                // Requester identity comes from the session, not the body: ReceiveRequest adds it.
                // The command's fields go to the top level, as LocalRequestWindow stores them.
                // DeepClone is required because a JsonNode can belong to only one parent.
                var request = new JsonObject { ["submission_id"] = Convert.ToString(payload?["submission_id"]) };
                foreach (var field in new[] { "equipment_id", "type", "period", "description", "meter", "items" }) request[field] = command[field]?.DeepClone();
                // The boolean from ReceiveRequest is reported as 1 or 0.
                try { var queued = workspace.ReceiveRequest(workerId, request); return Results.Accepted(value: new { submission_id = request["submission_id"]!.ToString(), queued = queued ? 1 : 0 }); }
                catch (InvalidOperationException error) { return Results.BadRequest(new { error = error.Message }); }
            }
        });
        var pairing = new JsonObject
        {
            ["dradazo_lan"] = 1,
            ["kind"] = clientMode ? "client" : "field",
            ["url"] = $"https://{address}:9043",
            ["fingerprint"] = Convert.ToHexString(SHA256.HashData(certificate.RawData)),
            ["token"] = secret,
            [clientMode ? "requester_id" : "worker_id"] = workerId,
            ["worker_name"] = workerName,
            ["cloud_url"] = cloudUrl,
            ["expires_at"] = expiry.ToString("O"),
        };
        // If startup fails, the app and certificate are released before the error is rethrown.
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); certificate.Dispose(); throw; }
        return new LanTransferServer(app, certificate, pairing.ToJsonString());
    }

    /// <summary>
    /// The app is stopped before it is disposed, and the certificate is disposed last because
    /// Kestrel uses it until shutdown.
    /// </summary>
    public async ValueTask DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); certificate.Dispose(); }
}
