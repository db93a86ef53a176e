/*
 * Drives CloudConnection against a running test shop, whose workspace is filled by a first sync
 * unless sync: false is passed. The tests then queue work in the workspace and check both the
 * count SyncAsync returns and what the workspace holds afterwards.
 */
using System.Text.Json.Nodes;

namespace Dradazo.Desktop.Tests;

public class CloudConnectionTests
{
    [Fact]
    public async Task FirstSyncFillsTheStoreAndLeavesNoRemoteChange()
    {
        await using var shop = await TestShop.StartAsync();
        Assert.Equal([101, 102, 103], shop.Workspace.Orders().Select(order => order.Id).Order());
        // The keys are strings, so after sorting, "11" comes between "1" and "2".
        Assert.Equal(["1", "11", "2"], shop.Workspace.Catalog().Select(row => row.Key).Order());
        Assert.Equal("Técnico B", JsonNode.Parse(shop.Workspace.Get("workers")!)![1]!["name"]!.ToString());
        Assert.Equal(11, JsonNode.Parse(shop.Workspace.Get("clients")!)![0]!["equipment"]![0]!["id"]!.GetValue<long>());
        Assert.Equal(("1", "Gerente", "Loja de Teste"), (shop.Workspace.Get("user_id"), shop.Workspace.Get("user_name"), shop.Workspace.Get("company_name")));
        // SyncAsync saves the snapshot's revision. Nothing has changed since then, so the server's
        // current state still reports the same value.
        Assert.Equal(shop.Workspace.Get("remote_revision"), (await shop.Cloud.StateAsync())["revision"]!.ToString());
    }

    [Fact]
    public async Task QueuedOrderChangeIsConfirmedAndAStaleOneStaysQueuedWithTheServersMessage()
    {
        await using var shop = await TestShop.StartAsync();
        var before = shop.Order(101);
        shop.Workspace.Queue(before, "en_route", "A caminho", "");
        // The count is 1 because SyncAsync counts only commands that got a 200 answer.
        Assert.Equal(1, await shop.Cloud.SyncAsync());
        var after = shop.Order(101);
        Assert.Equal(("en_route", "2", false), (after.Status, after.Data["revision"]!.ToString(), after.Pending));

        // This change is queued from the copy taken before the first sync, so its revision is out
        // of date. The refusal goes to workspace.Error, which keeps the change pending with the
        // server's text.
        shop.Workspace.Queue(before, "in_progress", "Revisão antiga", "");
        Assert.Equal(0, await shop.Cloud.SyncAsync());
        var stale = shop.Order(101);
        Assert.True(stale.Pending);
        Assert.Contains("alterada na web", stale.Error);
    }

    [Fact]
    public async Task CatalogueCommandsEndConfirmedInConflictOrRejected()
    {
        await using var shop = await TestShop.StartAsync();
        shop.Workspace.QueueCatalog(null, "customers", new JsonObject { ["name"] = "Empresa C", ["data"] = new JsonObject() });
        var created = shop.Workspace.CatalogPending().Single()["local_key"]!.ToString();
        // Stale gives the record with an out-of-date revision, so the server answers 409. Record 2
        // gets a blank name instead, which is refused with another status.
        shop.Workspace.QueueCatalog(shop.Stale("1"), "customers", new JsonObject { ["name"] = "Empresa A1" });
        shop.Workspace.QueueCatalog(shop.Record("2"), "customers", new JsonObject { ["name"] = " " });

        // Of the three commands, only the create gets a 200 answer. The conflict and the rejection
        // are stored, but they are not counted.
        Assert.Equal(1, await shop.Cloud.SyncAsync());

        // After confirmation, the local key of the new record resolves to the id the server gave
        // it.
        var id = shop.Workspace.ResolveCatalogKey(created);
        Assert.NotEqual(created, id);
        Assert.Equal(("Empresa C", "Sincronizado"), (shop.Record(id).Name, shop.Record(id).SyncStatus));
        var conflict = shop.Record("1").Pending!;
        // The conflict keeps the server's copy under "remote", so the name there is still the old
        // one.
        Assert.Equal((true, "Empresa A"), (conflict["conflict"]!.GetValue<bool>(), conflict["remote"]!["name"]!.ToString()));
        var rejected = shop.Record("2").Pending!;
        Assert.Equal((true, "Informe o nome do cadastro."), (rejected["rejected"]!.GetValue<bool>(), rejected["error"]!.ToString()));
    }

    [Fact]
    public async Task OfflineRequestComesBackWithAProtocol()
    {
        await using var shop = await TestShop.StartAsync();
        var submission = Guid.NewGuid().ToString();
        shop.Workspace.ReceiveRequest(21, new JsonObject { ["submission_id"] = submission, ["equipment_id"] = 11L, ["type"] = "technical", ["period"] = "any", ["description"] = "Não imprime", ["meter"] = null });
        Assert.Equal(1, await shop.Cloud.SyncAsync());
        var request = shop.Workspace.Requests(false).Single();
        Assert.Equal("SG-000104", request["_result"]!["protocol"]!.ToString());
        // An answered request leaves the list of requests still to send. Requests(false) still
        // shows it, together with its result.
        Assert.Empty(shop.Workspace.Requests(true));
        // The snapshot fetched at the end of the same sync already brings in the new order.
        Assert.Contains(shop.Workspace.Orders(), order => order.Id == 104);
    }

    [Fact]
    public async Task MediaFetchedOnceIsServedAgainWhenTheServerIsGone()
    {
        await using var shop = await TestShop.StartAsync();
        var logo = await shop.Cloud.MediaAsync("/offline/company/logo");
        // A 404 gives null and nothing is cached.
        Assert.Null(await shop.Cloud.MediaAsync("/offline/files/999"));
        await shop.App.StopAsync();
        // Once the server is stopped, the HttpRequestException is caught and the copy stored by
        // the first call is returned.
        Assert.Equal(logo, await shop.Cloud.MediaAsync("/offline/company/logo"));
        // This path was never fetched, so there is no cached copy to fall back on.
        Assert.Null(await shop.Cloud.MediaAsync("/offline/files/501"));
        // StateAsync has no cache, so the server being out of reach reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(shop.Cloud.StateAsync);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServersMessage()
    {
        await using var shop = await TestShop.StartAsync(sync: false, password: "senha-errada");
        // The sign-in gets a 401, so SendAsync throws InvalidOperationException with the server's
        // error text. No snapshot is ever read, so the workspace stays empty.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(shop.Cloud.SyncAsync);
        Assert.Equal("E-mail ou senha incorretos.", error.Message);
        Assert.Empty(shop.Workspace.Orders());
    }
}
