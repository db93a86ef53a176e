using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Dradazo.Desktop;

public sealed record CachedOrder(JsonObject Data, bool Pending, string Error)
{
    /// <summary>
    /// No fallback here: a missing or non-numeric id throws when read.
    /// </summary>
    public long Id => Data["id"].GetValue<long>();
    public string Customer => Data["customer"]?.ToString() ?? "";
    public string Serial => Data["serial"]?.ToString() ?? "";
    public string Status => Data["status"]?.ToString() ?? "";
    /// <summary>
    /// Without a stored protocol, the number comes from Id padded to six digits, e.g. 42 gives
    /// SG-000042.
    /// </summary>
    public string Protocol => Data["protocol"]?.ToString() ?? $"SG-{Id:000000}";
    /// <summary>
    /// Unknown status codes show as they are.
    /// </summary>
    public string StatusLabel => OrderWindow.Statuses.GetValueOrDefault(Status, Status);
    /// <summary>
    /// A sync error takes precedence over the pending flag.
    /// </summary>
    public string SyncStatus => Error ?? (Pending ? "Alteração local pendente" : "Sincronizado");
    public override string ToString() => $"{Protocol} · {Customer} · {OrderWindow.Statuses.GetValueOrDefault(Status, Status)}{(Pending ? " · Alteração local pendente" : "")}{(Error is null ? "" : " · Revisão necessária")}";
}
