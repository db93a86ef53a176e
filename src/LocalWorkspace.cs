/*
 * Keeps an offline copy of one account's data in a SQLite file and queues local changes until they
 * can be sent. Catalogue data is a single JSON document in the settings table, holding records,
 * queued commands keyed by local key, and an aliases map; every catalogue method loads that
 * document, edits it and writes it back whole. Service orders sit in the orders table, with at
 * most one queued update per order in pending, which Pending lists and Acknowledge, Error and
 * Discard settle. Changes submitted by workers and requests from requesters pass duplicate, size
 * and permission checks before storage, and almost every stored payload is encrypted for the
 * current Windows user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Dradazo.Desktop;

public sealed class LocalWorkspace
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string connection;
    /// <summary>
    /// Per-account directory under local application data, named by the hash built in the
    /// constructor.
    /// </summary>
    public string Folder { get; }
    /// <summary>
    /// When nothing has been saved yet, an empty state with no records, no commands and no aliases
    /// stands in, so every caller can index records and commands directly.
    /// </summary>
    private JsonObject CatalogState() => JsonNode.Parse(Get("catalog_state") ?? "{\"records\":{},\"commands\":{}}")!.AsObject();
    private void SaveCatalog(JsonObject state) => Set("catalog_state", state.ToJsonString());
    /// <summary>
    /// Each call decrypts and parses the full state again, so the list reflects the latest save.
    /// </summary>
    public List<CatalogRecord> Catalog(string? kind = null)
    {
        var state = CatalogState();
        var commands = state["commands"]!.AsObject();
        // Each record is paired with its queued command, or null when none is waiting. Clones keep
        // callers from editing the state that was parsed, the kind filter applies only when one is
        // given, and rows are ordered by name.
        return state["records"]!.AsObject().Select(pair => new CatalogRecord(pair.Key, pair.Value!.DeepClone().AsObject(), commands[pair.Key]?.DeepClone().AsObject())).Where(row => kind is null || row.Kind == kind).OrderBy(row => row.Name).ToList();
    }
    /// <summary>
    /// Returns the stored command entries, each holding local_key and body, plus any error,
    /// conflict or rejected marks that a failed send recorded.
    /// </summary>
    public List<JsonObject> CatalogPending() => CatalogState()["commands"]!.AsObject().Select(pair => pair.Value!.DeepClone().AsObject()).ToList();
    /// <summary>
    /// A locally created record moves to its server id once confirmed, so an old GUID key maps
    /// through aliases to that id; any key without an alias comes back unchanged.
    /// </summary>
    public string ResolveCatalogKey(string key) => CatalogState()["aliases"]?[key]?.ToString() ?? key;
    /// <summary>
    /// Marks a command as sent but not yet confirmed, which makes QueueCatalog refuse further edits
    /// to it. An unknown key is ignored.
    /// </summary>
    public void MarkCatalogAttempt(string key)
    {
        var state = CatalogState();
        if (state["commands"]?[key] is JsonObject command)
        {
            command["attempted"] = true;
            SaveCatalog(state);
        }
    }
    /// <summary>
    /// Replaces the records with a server snapshot, keyed by each row's id. Records that still have
    /// a queued command keep their local version, so unsent edits survive a refresh.
    /// </summary>
    public void ReplaceCatalog(IEnumerable<JsonObject> snapshot)
    {
        var state = CatalogState();
        var offline = state["records"]!.AsObject();
        var fresh = new JsonObject();
        foreach (var row in snapshot) fresh[row["id"]!.ToString()] = row.DeepClone();
        foreach (var pending in state["commands"]!.AsObject())
            if (offline[pending.Key] is JsonNode value) fresh[pending.Key] = value.DeepClone();
        state["records"] = fresh;
        SaveCatalog(state);
    }
    /// <summary>
    /// Queues a create, update or delete and applies it to the local record at once. A record with
    /// an unsent command keeps that single command, which absorbs the new values, so the server
    /// receives one change per record.
    /// </summary>
    public void QueueCatalog(CatalogRecord? record, string kind, JsonObject values, bool delete = false)
    {
        var state = CatalogState();
        // A create has no record, so it gets a fresh GUID as its local key. CatalogResult later
        // re-keys it to the server id and adds an alias.
        var key = record?.Key ?? Guid.NewGuid().ToString();
        var old = state["commands"]![key] as JsonObject;
        // Once a command is marked attempted the server may already hold it, so it cannot change
        // until CatalogResult, ReviseRejectedCatalog, ResolveCatalog or AcceptServerCatalog
        // settles it.
        if (old?["attempted"]?.GetValue<bool>() == true)
            throw new InvalidOperationException("Existe um envio pendente de confirmação. Sincronize ou resolva o conflito antes de editar novamente.");
        if (delete && record is null) throw new InvalidOperationException("Selecione um cadastro para excluir.");
        // Starts a new command for a record with none pending; the action comes from the delete
        // flag and from whether a record exists.
        var body = new JsonObject { ["command_id"] = Guid.NewGuid().ToString(), ["kind"] = kind, ["action"] = delete ? "delete" : record is null ? "create" : "update" };
        // Reusing the old body keeps its command_id, entity_key or record_id and revision; only
        // values or the action change. For example, a pending update with name A followed by a
        // save with name B still sends one update, now carrying B.
        if (old is not null)
        {
            body = old["body"]!.DeepClone().AsObject();
            // A save over a pending delete confirms the delete, as the catalogue window offers it,
            // so it takes no values and the local record keeps its data.
            delete |= body["action"]?.ToString() == "delete";
            if (delete)
            {
                if (body["action"]?.ToString() == "create") throw new InvalidOperationException("Sincronize o cadastro novo antes de solicitar sua exclusão.");
                body["action"] = "delete";
                body.Remove("values");
            }
        }
        else if (record is null) body["entity_key"] = key;
        else
        {
            // Updates and deletes carry the record's id and revision as loaded, which lets the
            // server detect edits made elsewhere.
            body["record_id"] = record.Data["id"]!.DeepClone();
            body["revision"] = record.Data["revision"]!.DeepClone();
        }
        // Values replace the previous set whole rather than merging with it.
        if (!delete) body["values"] = values.DeepClone();
        // Rebuilding the entry drops any error, remote, conflict or rejected marks that an earlier
        // failure left on it.
        state["commands"]![key] = new JsonObject { ["local_key"] = key, ["body"] = body };
        // A delete leaves the local data unchanged; other actions overlay the new values on a copy
        // of the record, or on a stub holding only the kind when creating.
        var fields = record?.Data.DeepClone().AsObject() ?? new JsonObject { ["kind"] = kind };
        if (!delete) foreach (var pair in values) fields[pair.Key] = pair.Value?.DeepClone();
        state["records"]![key] = fields;
        SaveCatalog(state);
    }
    /// <summary>
    /// Records the server's answer for one queued command. On success the command is removed and
    /// the record replaced by the saved copy; on failure the command stays, still marked attempted,
    /// together with the error details.
    /// </summary>
    public void CatalogResult(string key, JsonObject? result, string? error, JsonObject? remote = null, bool conflict = false, bool rejected = false)
    {
        var state = CatalogState();
        var commands = state["commands"]!.AsObject();
        // An answer for a key with no queued command is ignored.
        if (commands[key] is not JsonObject pending) return;
        if (result is not null)
        {
            // The confirmation has to name the command_id currently queued; an answer meant for an
            // earlier send of this key is refused rather than applied.
            if (result["command_id"]?.ToString() != pending["body"]?["command_id"]?.ToString()) throw new InvalidOperationException("Confirmação de cadastro inválida.");
            // The local key's record goes first, because a created record comes back under its
            // server id.
            state["records"]!.AsObject().Remove(key);
            if (result["record"] is JsonObject saved)
            {
                state["records"]![saved["id"]!.ToString()] = saved.DeepClone();
                // Only GUID keys, meaning records created here, get an alias. A local key g
                // confirmed as id 42 stores records["42"] and aliases[g] = "42". A delete answer
                // without a record just removes the entry.
                if (Guid.TryParse(key, out _)) (state["aliases"] ??= new JsonObject())[key] = saved["id"]!.ToString();
            }
            commands.Remove(key);
        }
        else
        {
            // Each failure overwrites the previous details; a null remote clears any earlier
            // server copy.
            pending["error"] = error;
            pending["remote"] = remote?.DeepClone();
            pending["conflict"] = conflict;
            pending["rejected"] = rejected;
        }
        SaveCatalog(state);
    }
    /// <summary>
    /// Retries a command the server rejected, using corrected values. The new command_id makes the
    /// resend a separate command, and clearing attempted allows it to be sent again.
    /// </summary>
    public void ReviseRejectedCatalog(string key, JsonObject values)
    {
        var state = CatalogState();
        // Only commands flagged rejected qualify; any other state, or a missing command, throws.
        if (state["commands"]?[key]?.AsObject() is not { } pending || pending["rejected"]?.GetValue<bool>() != true) throw new InvalidOperationException("Envio ainda não confirmado. Tente sincronizar novamente.");
        pending["body"]!["command_id"] = Guid.NewGuid().ToString();
        pending["body"]!["values"] = values.DeepClone();
        pending.Remove("error");
        pending["rejected"] = false;
        pending["attempted"] = false;
        // The local record mirrors the revised values straight away.
        foreach (var pair in values) state["records"]![key]![pair.Key] = pair.Value?.DeepClone();
        SaveCatalog(state);
    }
    /// <summary>
    /// Drops the local change in favour of the server's copy. This is allowed only after a
    /// conflict, when the server's state is known.
    /// </summary>
    public void AcceptServerCatalog(string key)
    {
        var state = CatalogState();
        if (state["commands"]?[key]?.AsObject() is not { } pending || pending["conflict"]?.GetValue<bool>() != true) throw new InvalidOperationException("Aguarde a resposta do servidor antes de descartar um envio que pode ter sido recebido.");
        state["records"]!.AsObject().Remove(key);
        // When the conflict carried no server copy, meaning the record is gone on the server, the
        // local record just disappears.
        if (pending["remote"] is JsonObject remote) state["records"]![remote["id"]!.ToString()] = remote.DeepClone();
        state["commands"]!.AsObject().Remove(key);
        SaveCatalog(state);
    }
    /// <summary>
    /// Rebases a conflicted command on the server's current copy, keeping the reviewed values, so
    /// the resend can succeed.
    /// </summary>
    public void ResolveCatalog(string key, JsonObject reviewedValues)
    {
        var state = CatalogState();
        // Requires a conflict that came with a server copy; without that copy the record no longer
        // exists to rebase on.
        if (state["commands"]?[key]?.AsObject() is not { } pending || pending["conflict"]?.GetValue<bool>() != true || pending["remote"] is not JsonObject remote) throw new InvalidOperationException("O cadastro foi excluído no servidor. Use a versão da nuvem antes de criar outro cadastro.");
        var body = pending["body"]!.AsObject();
        body["command_id"] = Guid.NewGuid().ToString();
        // Taking the server's revision makes the resend target the version the user just reviewed.
        body["revision"] = remote["revision"]!.DeepClone();
        if (body["action"]?.ToString() != "delete") body["values"] = reviewedValues.DeepClone();
        pending.Remove("error");
        pending.Remove("remote");
        pending["conflict"] = false;
        pending["attempted"] = false;
        // The local record becomes the server copy overlaid with the reviewed values, even for a
        // delete.
        var fields = remote.DeepClone().AsObject();
        foreach (var pair in reviewedValues) fields[pair.Key] = pair.Value?.DeepClone();
        state["records"]![key] = fields;
        SaveCatalog(state);
    }
    /// <summary>
    /// Opens or creates the store for one server and email and ensures its tables exist.
    /// </summary>
    public LocalWorkspace(string server, string email)
    {
        // Trimming the trailing slash from the server, and trimming and lower-casing the email,
        // means small differences in typing reach the same SHA-256 folder name of 64 hex
        // characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.TrimEnd('/') + "|" + email.Trim().ToLowerInvariant())));
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRADAZO", "Desktop", hash);
        Directory.CreateDirectory(Folder);
        connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(Folder, "workspace.sqlite") }.ToString();
        using var db = Open();
        using var command = db.CreateCommand();
        // The UNIQUE order_id in pending allows at most one queued update per order.
        command.CommandText = "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value BLOB NOT NULL); CREATE TABLE IF NOT EXISTS orders (id INTEGER PRIMARY KEY, body BLOB NOT NULL); CREATE TABLE IF NOT EXISTS pending (id TEXT PRIMARY KEY, order_id INTEGER NOT NULL UNIQUE, body BLOB NOT NULL, error BLOB, created_at TEXT NOT NULL);";
        command.ExecuteNonQuery();
        // Holds the id, worker and hash of each accepted worker change so a resend can be
        // recognised.
        command.CommandText = "CREATE TABLE IF NOT EXISTS lan_receipts (id TEXT PRIMARY KEY, worker_id INTEGER NOT NULL, hash TEXT NOT NULL);";
        command.ExecuteNonQuery();
        // Requests are pending until a result is stored; the hash lets a resend with the same id
        // be recognised.
        command.CommandText = "CREATE TABLE IF NOT EXISTS local_requests (id TEXT PRIMARY KEY, requester_id INTEGER NOT NULL, body BLOB NOT NULL, hash TEXT NOT NULL, result BLOB, error BLOB);";
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Each operation opens its own connection and disposes it when done.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connection);
        db.Open();
        return db;
    }
    /// <summary>
    /// DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user on this
    /// machine can decrypt stored values.
    /// </summary>
    private static byte[] Seal(string value) => ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
    private static string Unseal(byte[] value) => Encoding.UTF8.GetString(ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser));
    public void Set(string key, string value)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // Upsert: a second Set for the same key overwrites the value.
        command.CommandText = "INSERT INTO settings(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", Seal(value));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns null when the key has never been set.
    /// </summary>
    public string? Get(string key)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key=$key";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() is byte[] value ? Unseal(value) : null;
    }
    /// <summary>
    /// Stores a local password for offline unlock, keeping only a salted hash.
    /// </summary>
    public void SetPin(string pin)
    {
        if (pin.Length < 8) throw new InvalidOperationException("Use uma senha local de pelo menos 8 caracteres.");
        var salt = RandomNumberGenerator.GetBytes(32);
        // PBKDF2-SHA256 with a random 32-byte salt, 600000 iterations and a 32-byte output, saved
        // as base64 salt and hash joined by a colon.
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, 600000, HashAlgorithmName.SHA256, 32);
        Set("offline_pin", $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}");
    }
    /// <summary>
    /// Derives a hash from the entered password with the stored salt and compares it in constant
    /// time.
    /// </summary>
    public bool Unlock(string pin)
    {
        var record = Get("offline_pin")?.Split(':');
        // Base64 never contains a colon, so a valid record splits into exactly two parts; no
        // password or a malformed one returns false.
        if (record is not { Length: 2 }) return false;
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(record[0]), 600000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(record[1]));
    }
    /// <summary>
    /// Lists cached orders, newest id first, each flagged when an update is queued and carrying
    /// that update's last error.
    /// </summary>
    public IReadOnlyList<CachedOrder> Orders()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // The LEFT JOIN keeps orders with nothing queued; a non-null p.id marks a pending update.
        command.CommandText = "SELECT o.body,p.error,p.id FROM orders o LEFT JOIN pending p ON p.order_id=o.id ORDER BY o.id DESC";
        using var result = command.ExecuteReader();
        var orders = new List<CachedOrder>();
        while (result.Read()) orders.Add(new CachedOrder(JsonNode.Parse(Unseal((byte[])result[0]))!.AsObject(), !result.IsDBNull(2), result.IsDBNull(1) ? null : Unseal((byte[])result[1])));
        return orders;
    }
    /// <summary>
    /// Refreshes the cache from a server list inside one transaction, so a failure leaves the
    /// previous cache in place.
    /// </summary>
    public void ReplaceSnapshot(IEnumerable<JsonObject> orders)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var clean = db.CreateCommand())
        {
            clean.Transaction = transaction;
            // Orders with a queued update stay, keeping their locally edited body.
            clean.CommandText = "DELETE FROM orders WHERE id NOT IN (SELECT order_id FROM pending)";
            clean.ExecuteNonQuery();
        }
        foreach (var order in orders)
        {
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            // OR IGNORE skips orders kept above, so the server copy never overwrites an unsent
            // edit.
            command.CommandText = "INSERT OR IGNORE INTO orders(id,body) VALUES($id,$body)";
            command.Parameters.AddWithValue("$id", order["id"]!.GetValue<long>());
            command.Parameters.AddWithValue("$body", Seal(order.ToJsonString()));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Queues a status and report update for one order and shows it locally at once, in a single
    /// transaction.
    /// </summary>
    public void Queue(CachedOrder order, string status, string notes, string receiver)
    {
        // Pending updates are never merged; the UNIQUE order_id would also refuse a second row.
        if (order.Pending) throw new InvalidOperationException("Esta O.S. já tem alteração pendente. Sincronize ou descarte a alteração antes de editar novamente.");
        // The existing report is copied so that fields other than notes and receiver carry
        // through.
        var report = order.Data["report"] is JsonObject value ? value.DeepClone().AsObject() : new JsonObject();
        report["notes"] = notes;
        report["receiver"] = receiver;
        // The revision the order was loaded with travels along so the server can detect edits made
        // elsewhere.
        var package = new JsonObject { ["command_id"] = Guid.NewGuid().ToString(), ["order_id"] = order.Id, ["revision"] = order.Data["revision"]!.DeepClone(), ["status"] = status, ["message"] = "Atualização pelo DRADAZO Desktop", ["report"] = report };
        var local = order.Data.DeepClone().AsObject();
        local["status"] = status;
        local["report"] = package["report"]!.DeepClone();
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO pending(id,order_id,body,created_at) VALUES($id,$order,$body,$at)";
            command.Parameters.AddWithValue("$id", package["command_id"]!.GetValue<string>());
            command.Parameters.AddWithValue("$order", order.Id);
            command.Parameters.AddWithValue("$body", Seal(package.ToJsonString()));
            // UTC round-trip format always has the same shape, so sorting the text in Pending
            // follows queue time.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE orders SET body=$body WHERE id=$id";
            command.Parameters.AddWithValue("$id", order.Id);
            command.Parameters.AddWithValue("$body", Seal(local.ToJsonString()));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Returns queued order updates, oldest first.
    /// </summary>
    public IReadOnlyList<JsonObject> Pending()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // Ordering by created_at sends updates in the order they were queued.
        command.CommandText = "SELECT body FROM pending ORDER BY created_at";
        using var result = command.ExecuteReader();
        var pending = new List<JsonObject>();
        while (result.Read()) pending.Add(JsonNode.Parse(Unseal((byte[])result[0]))!.AsObject());
        return pending;
    }
    /// <summary>
    /// Accepts a change from a worker and queues it as if made here, checking for resends,
    /// ownership, revision, status and report.
    /// </summary>
    public void ReceiveFromWorker(long workerId, JsonObject input)
    {
        var commandId = input["command_id"]?.ToString();
        if (!Guid.TryParse(commandId, out _)) throw new InvalidOperationException("Identificador da alteração inválido.");
        // actor_id is set from the caller's workerId, replacing any value in the input.
        var package = input.DeepClone().AsObject();
        package["actor_id"] = workerId;
        var rawPackage = package.ToJsonString();
        // The limit is measured in characters of the serialised package.
        if (rawPackage.Length > 180_000) throw new InvalidOperationException("Alteração excede o limite de envio.");
        // Hashes the package including actor_id, so a resend matches only when both content and
        // worker are the same.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawPackage)));
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var check = db.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT hash,worker_id FROM lan_receipts WHERE id=$id";
            check.Parameters.AddWithValue("$id", commandId);
            using var result = check.ExecuteReader();
            // A known id with matching hash and worker is a resend and returns with no change;
            // anything else reusing the id is refused.
            if (result.Read())
            {
                if (result.GetString(0) != hash || result.GetInt64(1) != workerId) throw new InvalidOperationException("Identificador já utilizado em outra alteração.");
                return;
            }
        }
        var orderId = package["order_id"]!.GetValue<long>();
        JsonObject local;
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            // Orders that already have a queued update are treated like missing ones.
            command.CommandText = "SELECT body FROM orders WHERE id=$id AND id NOT IN (SELECT order_id FROM pending)";
            command.Parameters.AddWithValue("$id", orderId);
            var raw = command.ExecuteScalar() as byte[] ?? throw new InvalidOperationException("O.S. indisponível ou já possui alteração pendente.");
            local = JsonNode.Parse(Unseal(raw))!.AsObject();
        }
        // The order must be assigned to this worker and still be at the revision the worker saw,
        // compared as text.
        if (local["assignee_id"]?.GetValue<long>() != workerId || local["revision"]?.ToString() != package["revision"]?.ToString()) throw new InvalidOperationException("O.S. alterada ou atribuída a outro profissional. Recarregue os atendimentos.");
        var status = package["status"]?.ToString() ?? "";
        // Only these four statuses are accepted from a worker.
        if (!new[] { "en_route", "in_progress", "pending", "completed" }.Contains(status)) throw new InvalidOperationException("Situação não permitida para descarga local.");
        if (package["report"] is not JsonObject report) throw new InvalidOperationException("Relato inválido.");
        // Completion requires non-blank notes, receiver and signature in the report.
        if (status == "completed" && new[] { "notes", "receiver", "signature" }.Any(key => string.IsNullOrWhiteSpace(report[key]?.ToString()))) throw new InvalidOperationException("Informe relato, recebedor e assinatura para concluir.");
        local["status"] = status;
        local["report"] = report.DeepClone();
        using (var queue = db.CreateCommand())
        {
            queue.Transaction = transaction;
            // The queued update, the local order body and the receipt are written together, so a
            // resend after this point is always recognised.
            queue.CommandText = "INSERT INTO pending(id,order_id,body,created_at) VALUES($id,$order,$body,$at); UPDATE orders SET body=$local WHERE id=$order; INSERT INTO lan_receipts(id,worker_id,hash) VALUES($id,$worker,$hash);";
            queue.Parameters.AddWithValue("$id", commandId);
            queue.Parameters.AddWithValue("$order", orderId);
            queue.Parameters.AddWithValue("$body", Seal(rawPackage));
            queue.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            queue.Parameters.AddWithValue("$local", Seal(local.ToJsonString()));
            queue.Parameters.AddWithValue("$worker", workerId);
            queue.Parameters.AddWithValue("$hash", hash);
            queue.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Stores a request from a requester. Returns true when stored and false for an exact resend of
    /// a known submission.
    /// </summary>
    public bool ReceiveRequest(long requesterId, JsonObject input)
    {
        var submissionId = input["submission_id"]?.ToString();
        if (!Guid.TryParse(submissionId, out _)) throw new InvalidOperationException("Identificador da solicitação inválido.");
        // requester_id is set from the caller's requesterId, replacing any value in the input.
        var package = input.DeepClone().AsObject();
        package["requester_id"] = requesterId;
        var raw = package.ToJsonString();
        // Limited to 20,000 characters of serialised JSON.
        if (raw.Length > 20_000) throw new InvalidOperationException("Solicitação excede o tamanho permitido.");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var check = db.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT hash FROM local_requests WHERE id=$id";
            check.Parameters.AddWithValue("$id", submissionId);
            // Same id and hash means a resend, so false; same id with different content throws.
            if (check.ExecuteScalar() is string known)
            {
                if (known != hash) throw new InvalidOperationException("Identificador já utilizado para outra solicitação.");
                return false;
            }
        }
        // Finds the requester in the clients list saved in settings; an unknown requester fails
        // the check below.
        var requester = JsonNode.Parse(Get("clients") ?? "[]")!.AsArray().FirstOrDefault(item => item?["id"]?.GetValue<long>() == requesterId);
        var equipmentId = package["equipment_id"]?.GetValue<long>();
        // The equipment_id has to match an id in the requester's equipment list. A null entry in
        // that list, or one without an id, matches a request that names no equipment.
        if (requester?["equipment"] is not JsonArray equipment || !equipment.Any(item => item is null ? equipmentId is null : item["id"]?.GetValue<long>() == equipmentId)) throw new InvalidOperationException("Equipamento não autorizado nesta carga.");
        using (var insert = db.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO local_requests(id,requester_id,body,hash) VALUES($id,$requester,$body,$hash)";
            insert.Parameters.AddWithValue("$id", submissionId);
            insert.Parameters.AddWithValue("$requester", requesterId);
            insert.Parameters.AddWithValue("$body", Seal(raw));
            insert.Parameters.AddWithValue("$hash", hash);
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        return true;
    }
    /// <summary>
    /// Returns stored requests, each with _result and _error fields added when set.
    /// </summary>
    public IReadOnlyList<JsonObject> Requests(bool onlyPending = true)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // By default only requests still waiting for a result; a request with only an error stays
        // listed.
        command.CommandText = "SELECT body,result,error FROM local_requests" + (onlyPending ? " WHERE result IS NULL" : "");
        using var result = command.ExecuteReader();
        var rows = new List<JsonObject>();
        while (result.Read())
        {
            var row = JsonNode.Parse(Unseal((byte[])result[0]))!.AsObject();
            if (!result.IsDBNull(1)) row["_result"] = JsonNode.Parse(Unseal((byte[])result[1]));
            if (!result.IsDBNull(2)) row["_error"] = Unseal((byte[])result[2]);
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// Overwrites both result and error; passing null stores NULL, which returns the request to the
    /// pending list.
    /// </summary>
    public void RequestResult(string id, JsonObject? result, string? error)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE local_requests SET result=$result,error=$error WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$result", result is null ? DBNull.Value : Seal(result.ToJsonString()));
        command.Parameters.AddWithValue("$error", error is null ? DBNull.Value : Seal(error));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Applies the server's confirmed order and removes the queued update in one transaction, so
    /// the order is never left flagged with the server version already in place.
    /// </summary>
    public void Acknowledge(string commandId, JsonObject order)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE orders SET body=$body WHERE id=$id";
            command.Parameters.AddWithValue("$id", order["id"]!.GetValue<long>());
            command.Parameters.AddWithValue("$body", Seal(order.ToJsonString()));
            command.ExecuteNonQuery();
        }
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM pending WHERE id=$id";
            command.Parameters.AddWithValue("$id", commandId);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Saves an error on the queued update, which keeps it queued; Orders then shows the message.
    /// </summary>
    public void Error(string commandId, string error)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE pending SET error=$error WHERE id=$id";
        command.Parameters.AddWithValue("$id", commandId);
        command.Parameters.AddWithValue("$error", Seal(error));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Removes the queued update and the cached order together, so the order returns only when a
    /// later ReplaceSnapshot brings the server copy.
    /// </summary>
    public void Discard(long orderId)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM pending WHERE order_id=$id; DELETE FROM orders WHERE id=$id;";
        command.Parameters.AddWithValue("$id", orderId);
        command.ExecuteNonQuery();
        transaction.Commit();
    }
}
