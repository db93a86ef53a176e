/*
 * Starts the LAN transfer server on a workspace synced from the test shop, and talks to it the way
 * a paired phone would. The tests check which orders and client data a phone sees, how sent
 * commands and requests land in the workspace, and which callers or addresses are refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Dradazo.Desktop.Tests;

/// <summary>
/// The server listens on the private address in LAN_ADDRESS (tests/run gives it) at its fixed
/// port, so these tests share one class and run one at a time.
/// </summary>
public class LanTransferTests
{
    /// <summary>
    /// The address is read once for the whole class. When LAN_ADDRESS is unset, the fixed fallback
    /// is used.
    /// </summary>
    private static readonly IPAddress Address = IPAddress.Parse(Environment.GetEnvironmentVariable("LAN_ADDRESS") ?? "10.77.0.1");

    /// <summary>
    /// A phone paired by the code: it pins the certificate's fingerprint and sends the token.
    /// </summary>
    private static HttpClient Phone(LanTransferServer server, bool withToken = true)
    {
        var pairing = JsonNode.Parse(server.PairingCode)!;
        // Only a certificate whose SHA-256 hash of its raw bytes matches the fingerprint is
        // accepted. Convert.ToHexString writes uppercase hex, so the code's fingerprint has to be
        // written that way too.
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => Convert.ToHexString(SHA256.HashData(certificate!.RawData)) == pairing["fingerprint"]!.ToString() };
        var http = new HttpClient(handler) { BaseAddress = new Uri(pairing["url"]!.ToString()) };
        // A client built without the token still trusts the pinned certificate, so a 401 it gets
        // comes from the token check, not from TLS.
        if (withToken) http.DefaultRequestHeaders.Authorization = new("Bearer", pairing["token"]!.ToString());
        return http;
    }

    [Fact]
    public async Task WorkerSeesOnlyOwnOpenOrdersAndSendsAChange()
    {
        await using var shop = await TestShop.StartAsync();
        await using var server = await LanTransferServer.StartAsync(shop.Workspace, Address, 2, "Técnico A", shop.Api);
        using var http = Phone(server);
        var orders = (await http.GetFromJsonAsync<JsonObject>("/lan/orders"))!["orders"]!.AsArray();
        // Of the orders 101 to 103 from the sync, only 101 is expected for this worker.
        Assert.Equal([101L], orders.Select(order => order!["id"]!.GetValue<long>()));

        var change = new JsonObject { ["command_id"] = Guid.NewGuid().ToString(), ["order_id"] = 101, ["revision"] = 0, ["status"] = "en_route", ["report"] = new JsonObject { ["notes"] = "Saindo" } };
        var stale = await http.PostAsJsonAsync("/lan/commands", change);
        // A stale revision is refused with 400, not the 409 that the cloud uses, and with its own
        // message.
        Assert.Equal(HttpStatusCode.BadRequest, stale.StatusCode);
        Assert.StartsWith("O.S. alterada", (await stale.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.ToString());
        change["revision"] = 1;
        var accepted = await http.PostAsJsonAsync("/lan/commands", change);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        // An accepted change is only queued in the workspace: the order stays pending until the
        // next cloud sync.
        Assert.Equal((true, "en_route"), (shop.Order(101).Pending, shop.Order(101).Status));

        using var stranger = Phone(server, withToken: false);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/lan/orders")).StatusCode);
    }

    [Fact]
    public async Task ClientRequestForItsEquipmentIsQueuedOnce()
    {
        await using var shop = await TestShop.StartAsync();
        await using var server = await LanTransferServer.StartAsync(shop.Workspace, Address, 21, "Cliente A", shop.Api, clientMode: true);
        using var http = Phone(server);
        Assert.Equal("Cliente A", (await http.GetFromJsonAsync<JsonObject>("/lan/client"))!["client"]!["name"]!.ToString());

        // The client's request wraps its fields in "command". The stored form (checked below) has
        // them flat, with requester_id taken from client_id.
        var request = new JsonObject { ["submission_id"] = Guid.NewGuid().ToString(), ["command"] = new JsonObject { ["client_id"] = 21, ["equipment_id"] = 11, ["type"] = "technical", ["period"] = "any", ["description"] = "Não liga", ["meter"] = 1200 } };
        async Task<(HttpStatusCode, int?)> Send()
        {
            var response = await http.PostAsJsonAsync("/lan/requests", request);
            return (response.StatusCode, (await response.Content.ReadFromJsonAsync<JsonObject>())!["queued"]?.GetValue<int>());
        }
        Assert.Equal((HttpStatusCode.Accepted, 1), await Send());
        // Sending the same submission_id again is still accepted, but queued reports 0 and no
        // second request is stored.
        Assert.Equal((HttpStatusCode.Accepted, 0), await Send());
        var stored = shop.Workspace.Requests().Single();
        Assert.Equal((11L, 21L, "Não liga"), (stored["equipment_id"]!.GetValue<long>(), stored["requester_id"]!.GetValue<long>(), stored["description"]!.ToString()));
        var shown = (await http.GetFromJsonAsync<JsonObject>("/lan/client"))!["requests"]!.AsArray().Single()!;
        Assert.Equal(request["submission_id"]!.ToString(), shown["submission_id"]!.ToString());

        request["submission_id"] = Guid.NewGuid().ToString();
        request["command"]!["equipment_id"] = 12;
        // A new submission for equipment 12 is refused with 400, and its answer has no queued
        // field.
        Assert.Equal((HttpStatusCode.BadRequest, null), await Send());
    }

    [Fact]
    public async Task PublicAddressIsRefusedBeforeAnyServerStarts()
    {
        // A random account e-mail gives a fresh workspace that no other test shares.
        var workspace = new LocalWorkspace("https://loja.test/api", $"{Guid.NewGuid():N}@loja.test");
        // The address is outside the private LAN ranges. The refusal comes from StartAsync itself,
        // so no server is left to dispose.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LanTransferServer.StartAsync(workspace, IPAddress.Parse("203.0.113.9"), 2, "Técnico A", "https://loja.test/api"));
        Assert.Equal("Selecione um endereço da rede local privada.", error.Message);
    }
}
