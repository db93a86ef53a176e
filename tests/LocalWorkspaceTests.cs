/*
 * Tests a workspace that keeps a shop's orders, catalogue records and requests offline, and checks
 * what it queues, merges, refuses and holds until sent. Every test after the first starts a
 * TestShop, which hosts the cloud stub, syncs once and hands over its workspace and connection.
 * Tests then queue changes through the workspace and, where the server's answer matters, call
 * SyncAsync and check the number it returns. The helpers build the JSON bodies the workspace takes
 * in, each with a fresh GUID as its id, so reusing one object is how a test sends the same command
 * twice.
 */
using System.Text.Json.Nodes;

namespace Dradazo.Desktop.Tests;

public class LocalWorkspaceTests
{
    /// <summary>
    /// Catalogue values as QueueCatalog takes them: a name plus an empty data object.
    /// </summary>
    private static JsonObject Values(string name) => new() { ["name"] = name, ["data"] = new JsonObject() };
    /// <summary>
    /// Each call gets a new submission_id, so a test reuses one object when it wants a repeat of
    /// the same submission.
    /// </summary>
    private static JsonObject Request(long equipment) => new() { ["submission_id"] = Guid.NewGuid().ToString(), ["equipment_id"] = equipment, ["type"] = "technical", ["period"] = "any", ["description"] = "Não liga", ["meter"] = null };
    /// <summary>
    /// Defaults are order 101, revision 1 and receiver "Cliente A"; the worker test changes
    /// revision, status or receiver one at a time to reach each refusal.
    /// </summary>
    private static JsonObject Change(string status, long revision = 1, string receiver = "Cliente A") => new()
    {
        ["command_id"] = Guid.NewGuid().ToString(), ["order_id"] = 101L, ["revision"] = revision, ["status"] = status,
        ["report"] = new JsonObject { ["notes"] = "Feito", ["receiver"] = receiver, ["signature"] = "assinatura" },
    };

    [Fact]
    public void OfflinePasswordOpensOnlyWithTheSignInPassword()
    {
        // A fresh e-mail gives a store with no local password yet.
        var (server, email) = ("https://loja.test/api", $"{Guid.NewGuid():N}@loja.test");
        var workspace = new LocalWorkspace(server, email);
        // Before SetPin, Unlock returns false even for the right password.
        Assert.False(workspace.Unlock(TestShop.Password));
        workspace.SetPin(TestShop.Password);
        // A later offline entry opens the same account's store again.
        var later = new LocalWorkspace(server + "/", email.ToUpperInvariant());
        // The trailing slash and upper-case e-mail still open the first store, so neither changes
        // which store is found.
        Assert.True(later.Unlock(TestShop.Password));
        Assert.False(later.Unlock("senha-errada"));
        // "curta" has 5 characters, under the 8 SetPin demands.
        var error = Assert.Throws<InvalidOperationException>(() => later.SetPin("curta"));
        Assert.Equal("Use uma senha local de pelo menos 8 caracteres.", error.Message);
        // The refused SetPin left the earlier password working.
        Assert.True(later.Unlock(TestShop.Password));
    }

    [Fact]
    public async Task QueuedOrderChangeIsPendingUntilDiscarded()
    {
        await using var shop = await TestShop.StartAsync();
        shop.Workspace.Queue(shop.Order(101), "en_route", "Saindo", "");
        var pending = shop.Order(101);
        // The cached order turns pending with the new status at once, and its report signature
        // stays "assinatura" although the last argument passed was empty.
        Assert.Equal((true, "en_route", "assinatura"), (pending.Pending, pending.Status, pending.Data["report"]!["signature"]!.ToString()));
        // An order that already has a pending change refuses another one.
        Assert.Throws<InvalidOperationException>(() => shop.Workspace.Queue(pending, "in_progress", "", ""));
        shop.Workspace.Discard(101);
        Assert.Empty(shop.Workspace.Pending());
        // After Discard the order is gone from Orders, not put back as it was.
        Assert.DoesNotContain(shop.Workspace.Orders(), order => order.Id == 101);
    }

    [Fact]
    public async Task UnsentCatalogueEditsStayOneCommandUntilSent()
    {
        await using var shop = await TestShop.StartAsync();
        var workspace = shop.Workspace;
        workspace.QueueCatalog(shop.Record("1"), "customers", Values("Empresa A1"));
        // Kept to show that the next edit reuses this command.
        var first = workspace.CatalogPending().Single()["body"]!["command_id"]!.ToString();
        workspace.QueueCatalog(shop.Record("1"), "customers", Values("Empresa A2"));
        var body = workspace.CatalogPending().Single()["body"]!;
        // A second edit before sending replaces the values but keeps the command_id and the update
        // action.
        Assert.Equal((first, "update", "Empresa A2"), (body["command_id"]!.ToString(), body["action"]!.ToString(), body["values"]!["name"]!.ToString()));

        // Once an attempt is marked, the command can no longer be edited.
        workspace.MarkCatalogAttempt("1");
        Assert.Throws<InvalidOperationException>(() => workspace.QueueCatalog(shop.Record("1"), "customers", Values("Empresa A3")));
        // A result whose command_id is not the pending one's is refused.
        var error = Assert.Throws<InvalidOperationException>(() => workspace.CatalogResult("1", new JsonObject { ["command_id"] = Guid.NewGuid().ToString() }, null));
        Assert.Equal("Confirmação de cadastro inválida.", error.Message);

        // A null record queues a new entry, listed locally at once.
        workspace.QueueCatalog(null, "customers", Values("Empresa Nova"));
        var created = workspace.Catalog().Single(row => row.Name == "Empresa Nova");
        // A record that exists only locally cannot be queued for deletion.
        error = Assert.Throws<InvalidOperationException>(() => workspace.QueueCatalog(created, "customers", new JsonObject(), delete: true));
        Assert.Equal("Sincronize o cadastro novo antes de solicitar sua exclusão.", error.Message);

        // Saving over a pending delete keeps the delete, with no values and the local copy unchanged.
        workspace.QueueCatalog(shop.Record("2"), "customers", new JsonObject(), delete: true);
        workspace.QueueCatalog(shop.Record("2"), "customers", Values("Empresa B2"));
        body = workspace.CatalogPending().Single(command => command["local_key"]!.ToString() == "2")["body"]!;
        // The later save leaves the action as delete with null values, and the cached name is
        // unchanged.
        Assert.Equal(("delete", null, "Empresa B"), (body["action"]!.ToString(), body["values"], shop.Record("2").Name));
    }

    [Fact]
    public async Task ConflictIsSettledByTheWebCopyOrResentOnTheWebRevision()
    {
        await using var shop = await TestShop.StartAsync();
        var workspace = shop.Workspace;
        // Stale copies carry revision 0, so neither edit is accepted and the sync returns 0.
        workspace.QueueCatalog(shop.Stale("1"), "customers", Values("Local A"));
        workspace.QueueCatalog(shop.Stale("2"), "customers", Values("Local B"));
        Assert.Equal(0, await shop.Cloud.SyncAsync());

        // The web copy wins: the name is back to "Empresa A" and Pending is cleared.
        workspace.AcceptServerCatalog("1");
        Assert.Equal(("Empresa A", null), (shop.Record("1").Name, shop.Record("1").Pending));
        // The new values are resent on the web revision and accepted on the next sync.
        workspace.ResolveCatalog("2", Values("Empresa B revisada"));
        Assert.Equal(1, await shop.Cloud.SyncAsync());
        Assert.Equal(("Empresa B revisada", "4", null), (shop.Record("2").Name, shop.Record("2").Data["revision"]!.ToString(), shop.Record("2").Pending));
    }

    [Fact]
    public async Task RejectedRecordIsRevisedAndSentAgain()
    {
        await using var shop = await TestShop.StartAsync();
        // A blank name is rejected, which leaves the record marked "Envio pendente · verificar".
        shop.Workspace.QueueCatalog(shop.Record("2"), "customers", Values(" "));
        Assert.Equal(0, await shop.Cloud.SyncAsync());
        Assert.Equal("Envio pendente · verificar", shop.Record("2").SyncStatus);
        shop.Workspace.ReviseRejectedCatalog("2", Values("Empresa B2"));
        Assert.Equal(1, await shop.Cloud.SyncAsync());
        Assert.Equal(("Empresa B2", "Sincronizado"), (shop.Record("2").Name, shop.Record("2").SyncStatus));
    }

    [Fact]
    public async Task RequestNeedsAuthorisedEquipmentAndItsOwnSubmissionId()
    {
        await using var shop = await TestShop.StartAsync();
        var workspace = shop.Workspace;
        // Equipment 12 is not authorised in worker 21's load.
        var error = Assert.Throws<InvalidOperationException>(() => workspace.ReceiveRequest(21, Request(12)));
        Assert.Equal("Equipamento não autorizado nesta carga.", error.Message);
        var request = Request(11);
        Assert.True(workspace.ReceiveRequest(21, request));
        // The same submission again returns false instead of adding a second request.
        Assert.False(workspace.ReceiveRequest(21, request));
        request["description"] = "Outro defeito";
        // Reusing a submission_id with a changed body throws, and the stored request keeps "Não
        // liga".
        Assert.Throws<InvalidOperationException>(() => workspace.ReceiveRequest(21, request));
        Assert.Equal("Não liga", workspace.Requests().Single()["description"]!.ToString());
    }

    [Fact]
    public async Task WorkerChangeNeedsItsWorkerRevisionStatusAndCompleteReport()
    {
        await using var shop = await TestShop.StartAsync();
        var workspace = shop.Workspace;
        void Refused(long worker, JsonObject change, string message) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => workspace.ReceiveFromWorker(worker, change)).Message);
        // Worker 3 and a revision of 0 both get the same message as a reassigned order.
        Refused(3, Change("en_route"), "O.S. alterada ou atribuída a outro profissional. Recarregue os atendimentos.");
        Refused(2, Change("en_route", revision: 0), "O.S. alterada ou atribuída a outro profissional. Recarregue os atendimentos.");
        Refused(2, Change("cancelled"), "Situação não permitida para descarga local.");
        // A completion needs notes, receiver and signature, and a blank receiver counts as
        // missing.
        Refused(2, Change("completed", receiver: " "), "Informe relato, recebedor e assinatura para concluir.");

        var change = Change("completed");
        workspace.ReceiveFromWorker(2, change);
        workspace.ReceiveFromWorker(2, change);
        // The repeated change leaves one pending command, stamped with worker 2 as actor_id.
        Assert.Equal(("completed", 2L), (workspace.Pending().Single()["status"]!.ToString(), workspace.Pending().Single()["actor_id"]!.GetValue<long>()));
        change["report"]!["notes"] = "Outro relato";
        // The same command_id with a different report is refused.
        Refused(2, change, "Identificador já utilizado em outra alteração.");
    }
}
