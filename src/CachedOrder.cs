/*
 * Wraps an order's cached JSON with a pending-edit flag and sync error, exposing display text
 * where missing fields become empty strings.
 */
using System.Text.Json.Nodes;

namespace Dradazo.Desktop;

public sealed record CachedOrder(JsonObject Data, bool Pending, string Error)
{
    public long Id => Data["id"].GetValue<long>();
    public string Customer => Data["customer"]?.ToString() ?? "";
    public string Serial => Data["serial"]?.ToString() ?? "";
    public string Status => Data["status"]?.ToString() ?? "";
    /// <summary>
    /// Without a stored protocol, the id is zero-padded to six digits, so id 42 gives "SG-000042".
    /// </summary>
    public string Protocol => Data["protocol"]?.ToString() ?? $"SG-{Id:000000}";
    /// <summary>
    /// Unknown status codes show as the raw code.
    /// </summary>
    public string StatusLabel => OrderWindow.Statuses.GetValueOrDefault(Status, Status);
    /// <summary>
    /// A non-null Error outranks the pending flag.
    /// </summary>
    public string SyncStatus => Error ?? (Pending ? "Alteração local pendente" : "Sincronizado");
    public override string ToString() => $"{Protocol} · {Customer} · {OrderWindow.Statuses.GetValueOrDefault(Status, Status)}{(Pending ? " · Alteração local pendente" : "")}{(Error is null ? "" : " · Revisão necessária")}";
}
