/*
 * Wraps a catalog entry's JSON data and its optional pending change, exposing kind, name, a
 * fallback code and a sync status label for display.
 */
using System.Text.Json.Nodes;
namespace Dradazo.Desktop;
/// <summary>
/// Code tries "code", then data serial, number and sku, else empty; the status checks a conflict
/// first, then an error, then a pending delete.
/// </summary>
public sealed record CatalogRecord(string Key, JsonObject Data, JsonObject? Pending){public string Kind=>Data["kind"]?.ToString()??""; public string Name=>Data["name"]?.ToString()??""; public string Code=>Data["code"]?.ToString()??Data["data"]?["serial"]?.ToString()??Data["data"]?["number"]?.ToString()??Data["data"]?["sku"]?.ToString()??""; public string SyncStatus=>Pending is null?"Sincronizado":Pending?["conflict"]?.GetValue<bool>()==true?"Conflito · revisar":Pending?["error"]is not null?"Envio pendente · verificar":Pending?["body"]?["action"]?.ToString()=="delete"?"Exclusão pendente":"Alteração local"; public override string ToString()=>$"{Name} · {Code} · {SyncStatus}";}
