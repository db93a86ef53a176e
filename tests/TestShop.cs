using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Dradazo.Desktop.Tests;

/// <summary>
/// The cloud stand-in hosted in this process on a free loopback port with the tests' own seed,
/// and a workspace and connection for its account, made as LoginWindow makes them.
/// </summary>
sealed class TestShop : IAsyncDisposable
{
    public const string Password = "senha-de-teste";
    public required WebApplication App { get; init; }
    public required string Api { get; init; }
    public required LocalWorkspace Workspace { get; init; }
    public required CloudConnection Cloud { get; init; }

    /// <summary>
    /// Every shop has its own account e-mail, so no two tests share a local store.
    /// </summary>
    public static async Task<TestShop> StartAsync(bool sync = true, string password = Password)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shop.json")))!.AsObject();
        var email = $"{Guid.NewGuid():N}@loja.test";
        seed["account"]!["email"] = email;
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("https://127.0.0.1:0");
        var app = CloudStub.Build(builder, seed);
        await app.StartAsync();
        var api = app.Urls.First() + "/api";
        var workspace = new LocalWorkspace(api, email);
        var shop = new TestShop { App = app, Api = api, Workspace = workspace, Cloud = new CloudConnection(api, email, password, workspace) };
        if (sync) await shop.Cloud.SyncAsync();
        return shop;
    }
    public CachedOrder Order(long id) => Workspace.Orders().Single(order => order.Id == id);
    public CatalogRecord Record(string key) => Workspace.Catalog().Single(row => row.Key == key);
    /// <summary>
    /// The record as a copy cached before a web change would hold it: an older revision.
    /// </summary>
    public CatalogRecord Stale(string key)
    {
        var record = Record(key);
        var data = record.Data.DeepClone().AsObject();
        data["revision"] = 0;
        return record with { Data = data };
    }
    public async ValueTask DisposeAsync() { Cloud.Dispose(); await App.DisposeAsync(); }
}
