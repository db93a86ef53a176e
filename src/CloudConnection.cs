using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Dradazo.Desktop;

/// <summary>
/// Session with the shop's cloud API: signs in with the typed e-mail and password, sends what the
/// workspace queued offline and brings the snapshot back into it.
/// </summary>
public sealed class CloudConnection : IDisposable
{
    private readonly HttpClient http;
    private readonly string email, password;
    private readonly LocalWorkspace workspace;
    private string? token;
    public string Server { get; }
    public CloudConnection(string server, string email, string password, LocalWorkspace workspace)
    {
        Server = server; this.email = email; this.password = password; this.workspace = workspace;
        // No request is made here; the first call signs in.
        http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/") };
    }
    public async Task<int> SyncAsync()
    {
        if (token is null) await LoginAsync();
        var confirmed = 0;
        foreach (var package in workspace.Pending())
        {
            var commandId = package["command_id"]!.ToString();
            var (status, answer) = await SendAsync("offline/orders", package);
            if (status == HttpStatusCode.OK) { workspace.Acknowledge(commandId, answer["order"]!.AsObject()); confirmed++; }
            // A refused change stays queued with the server's reason, for review.
            else workspace.Error(commandId, Message(answer));
        }
        foreach (var command in workspace.CatalogPending())
        {
            // A conflict or a rejection waits for the user to resolve or revise it.
            if (command["conflict"]?.GetValue<bool>() == true || command["rejected"]?.GetValue<bool>() == true) continue;
            var key = command["local_key"]!.ToString();
            // Marked before sending: once the server may hold the command_id, its body must not
            // change locally.
            workspace.MarkCatalogAttempt(key);
            var (status, answer) = await SendAsync("offline/catalog", command["body"]!.AsObject());
            if (status == HttpStatusCode.OK) { workspace.CatalogResult(key, answer, null); confirmed++; }
            else if (status == HttpStatusCode.Conflict) workspace.CatalogResult(key, null, Message(answer), answer["remote"] as JsonObject, conflict: true);
            else workspace.CatalogResult(key, null, Message(answer), rejected: true);
        }
        foreach (var request in workspace.Requests(true))
        {
            var id = request["submission_id"]!.ToString();
            var body = request.DeepClone().AsObject();
            body.Remove("_error");
            var (status, answer) = await SendAsync("offline/requests", body);
            if (status == HttpStatusCode.OK) { workspace.RequestResult(id, answer, null); confirmed++; }
            else workspace.RequestResult(id, null, Message(answer));
        }
        var (_, snapshot) = await SendAsync("offline/snapshot", null);
        workspace.ReplaceSnapshot(snapshot["orders"]!.AsArray().Select(order => order!.AsObject()));
        workspace.ReplaceCatalog(snapshot["catalog"]!.AsArray().Select(row => row!.AsObject()));
        workspace.Set("workers", snapshot["workers"]!.ToJsonString());
        workspace.Set("clients", snapshot["clients"]!.ToJsonString());
        workspace.Set("user_id", snapshot["user"]!["id"]!.ToString());
        workspace.Set("user_name", snapshot["user"]!["name"]!.ToString());
        workspace.Set("company_name", snapshot["company_name"]?.ToString() ?? "");
        workspace.Set("remote_revision", snapshot["revision"]!.ToString());
        workspace.Set("last_sync", DateTimeOffset.UtcNow.ToString("O"));
        return confirmed;
    }
    public async Task<JsonObject> StateAsync()
    {
        if (token is null) await LoginAsync();
        return (await SendAsync("offline/state", null)).Answer;
    }
    public async Task<byte[]?> MediaAsync(string path)
    {
        try
        {
            if (token is null) await LoginAsync();
            using var response = await RequestAsync(path.TrimStart('/'));
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Stored as base64 under the path, so branding, thumbnails and attachments open offline.
            workspace.Set("media:" + path, Convert.ToBase64String(bytes));
            return bytes;
        }
        catch (HttpRequestException)
        {
            var cached = workspace.Get("media:" + path);
            return cached is null ? null : Convert.FromBase64String(cached);
        }
    }
    public void Dispose() => http.Dispose();
    private async Task LoginAsync()
    {
        var (_, answer) = await SendAsync("offline/login", new JsonObject { ["email"] = email, ["password"] = password });
        token = answer["token"]!.ToString();
    }
    private async Task<HttpResponseMessage> RequestAsync(string path, JsonObject? body = null)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Timeouts and refused connections both mean the server is out of reach.
        try { return await http.SendAsync(request); }
        catch (Exception error) when (error is TaskCanceledException or HttpRequestException) { throw new HttpRequestException("Servidor da loja indisponível. Confira a conexão e o endereço.", error); }
    }
    /// <summary>
    /// Answers the status and JSON body of a 2xx or 4xx reply. A 401 drops the token so the next
    /// call signs in again, and throws with the server's message; a 5xx throws.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonObject Answer)> SendAsync(string path, JsonObject? body)
    {
        using var response = await RequestAsync(path, body);
        if ((int)response.StatusCode >= 500) throw new HttpRequestException("O servidor da loja não conseguiu responder agora. Tente novamente.");
        var text = await response.Content.ReadAsStringAsync();
        var answer = text.Length == 0 ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        if (response.StatusCode == HttpStatusCode.Unauthorized) { token = null; throw new InvalidOperationException(Message(answer)); }
        return (response.StatusCode, answer);
    }
    private static string Message(JsonObject answer) => answer["error"]?.ToString() ?? "O servidor recusou a alteração.";
}
