/*
 * A WPF dialog creates or edits one catalog record of a given kind, builds a JSON body from its
 * inputs and hands that body to LocalWorkspace to be saved locally and synced later. The
 * constructor lays out a name box, a two-column grid of the data fields listed for the kind, and
 * relation selectors. What the user may change depends on the flags in the record's Pending
 * object. When Pending marks a conflict, the local and web versions are shown side by side, and
 * the user either adopts the web version or resubmits a revision. Save chooses among
 * ResolveCatalog, ReviseRejectedCatalog and QueueCatalog by that state, then closes with
 * DialogResult true, while errors appear in a red text block.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradazo.Desktop;

public sealed class CatalogWindow : DradazoWindow
{
    /// <summary>
    /// The constructor indexes this map directly, so a kind that is not listed here throws
    /// KeyNotFoundException before any layout is built.
    /// </summary>
    public static readonly Dictionary<string, string> Kinds = new()
    {
        ["customers"] = "Clientes",
        ["equipment"] = "Equipamentos",
        ["manufacturers"] = "Fabricantes",
        ["models"] = "Modelos",
        ["supplies"] = "Produtos",
        ["contracts"] = "Contratos",
    };
    /// <summary>
    /// Keys without an entry fall back to the raw key through GetValueOrDefault, both on form
    /// captions and in Summary.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["document"] = "CPF / CNPJ", ["phone"] = "Telefone com DDD", ["email"] = "E-mail",
        ["cep"] = "CEP", ["address"] = "Endereço", ["number"] = "Número", ["complement"] = "Complemento", ["district"] = "Bairro",
        ["city"] = "Cidade", ["state"] = "UF", ["latitude"] = "Latitude", ["longitude"] = "Longitude", ["serial"] = "Número de série",
        ["asset"] = "Patrimônio", ["sector"] = "Setor", ["brand"] = "Marca", ["model"] = "Modelo", ["meter"] = "Contador",
        ["category"] = "Categoria", ["website"] = "Site", ["sku"] = "Código SKU", ["minimum"] = "Estoque mínimo",
        ["cost"] = "Custo", ["price"] = "Preço", ["color"] = "Cor", ["item_type"] = "Tipo de item",
        ["sla_hours"] = "SLA em horas", ["expires_at"] = "Vencimento (AAAA-MM-DD)", ["notes"] = "Observações",
    };
    /// <summary>
    /// The order sets the grid position, two fields per row, so reordering moves cells between
    /// columns.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    {
        ["customers"] = ["document", "phone", "email", "cep", "address", "number", "complement", "district", "city", "state", "latitude", "longitude", "sla_hours", "notes"],
        ["equipment"] = ["serial", "asset", "sector", "brand", "model", "meter", "category", "notes"],
        ["manufacturers"] = ["website", "notes"],
        ["models"] = ["category", "notes"],
        ["supplies"] = ["sku", "minimum", "cost", "price", "item_type", "color", "notes"],
        ["contracts"] = ["number", "sla_hours", "expires_at", "notes"],
    };

    public CatalogWindow(LocalWorkspace workspace, string kind, CatalogRecord? record = null)
    {
        Title = "DRADAZO · " + Kinds[kind];
        Width = 900;
        Height = 760;
        MinWidth = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new(28) };
        root.Children.Add(new TextBlock
        {
            Text = record is null ? "Novo cadastro · " + Kinds[kind] : record.Name,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
        });
        root.Children.Add(Program.Label("Salvo neste computador. A nuvem confirma permissões, vínculos e alterações concorrentes ao sincronizar."));

        // Stays false for a new record or one with no Pending, because the null chain compares
        // null to true.
        var conflict = record?.Pending?["conflict"]?.GetValue<bool>() == true;
        if (conflict)
        {
            root.Children.Add(new TextBlock
            {
                Text = "Este cadastro também mudou na web",
                Foreground = Brushes.Firebrick,
                FontWeight = FontWeights.Bold,
                FontSize = 18,
            });
            // A remote that is null or not an object is read as the record having been deleted on
            // the web.
            var server = record!.Pending!["remote"] as JsonObject;
            var compare = new Grid();
            compare.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            compare.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var mine = Program.Label("NESTE COMPUTADOR\n" + Summary(record.Data)); mine.Margin = new(8);
            var theirs = Program.Label("NA WEB\n" + (server is null ? "Cadastro excluído" : Summary(server))); theirs.Margin = new(8);
            // Only the web column is set explicitly, because the local summary stays in the
            // default column 0.
            Grid.SetColumn(theirs, 1); compare.Children.Add(mine); compare.Children.Add(theirs);
            root.Children.Add(compare);
            var keepServer = Program.Button("Usar a versão da web");
            keepServer.Click += (_, _) =>
            {
                if (MessageBox.Show(this, "Descartar a alteração local deste cadastro e adotar a versão da web?", "Resolver conflito", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                workspace.AcceptServerCatalog(record.Key);
                DialogResult = true;
            };
            root.Children.Add(keepServer);
        }

        var pending = record?.Pending is not null;
        // The inputs stay enabled when nothing is pending, the pending change was not yet
        // attempted, a conflict still has a web copy, or the server rejected it. For example, an
        // attempted change that is neither conflicting nor rejected leaves everything read-only
        // and Save disabled. A conflict whose web copy was deleted leaves only the adopt-web
        // button usable.
        var editable = !pending
            || record?.Pending?["attempted"]?.GetValue<bool>() != true
            || (conflict && record!.Pending!["remote"] is JsonObject)
            || record?.Pending?["rejected"]?.GetValue<bool>() == true;
        // A pending delete locks every input, but Save still follows only editable, so the
        // deletion can be confirmed without edits.
        var isDeleteChange = record?.Pending?["body"]?["action"]?.ToString() == "delete";
        var name = new TextBox { Text = record?.Name ?? "" };
        name.IsEnabled = editable && !isDeleteChange;
        root.Children.Add(Program.Label("Nome"));
        root.Children.Add(name);
        // The data is deep-copied so edits do not touch the record before saving, and data keys
        // that the form does not show are carried into the body unchanged.
        var data = record?.Data["data"]?.DeepClone().AsObject() ?? new JsonObject();
        var fields = new Dictionary<string, TextBox>();
        var options = new Dictionary<string, ComboBox>();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var index = 0;
        foreach (var p in Fields[kind])
        {
            // A row is added at each even index, and each cell goes to row index/2 and column
            // index%2. For example, the 14 customer fields make 7 rows, and cep (index 3) lands at
            // row 1, column 1.
            if (index % 2 == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // A missing category defaults to printing and a missing item_type defaults to supply,
            // so new records preselect a choice.
            var box = new TextBox { Text = data[p]?.ToString() ?? (p == "category" ? "printing" : p == "item_type" ? "supply" : "") };
            box.IsEnabled = editable && !isDeleteChange;
            Control input = box;
            // For these two keys the TextBox only carries the initial value into the ComboBox. It
            // is kept out of fields, so its text is never saved.
            if (p is "category" or "item_type")
            {
                var choices = p == "category" ? new Dictionary<string, string> { ["printing"] = "Impressão", ["computer"] = "Computador / notebook", ["network"] = "Rede / internet", ["server"] = "Servidor", ["software"] = "Software", ["peripheral"] = "Periféricos", ["other"] = "Outros serviços de TI" } : new Dictionary<string, string> { ["supply"] = "Suprimento", ["part"] = "Peça de reposição", ["product"] = "Produto / equipamento" };
                // A stored value that matches no key leaves SelectedValue null, and saving then
                // writes null for that key.
                var selector = new ComboBox { ItemsSource = choices, DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = box.Text };
                selector.IsEnabled = editable && !isDeleteChange;
                options[p] = selector;
                input = selector;
            }
            else
            {
                fields[p] = box;
            }
            var cell = new StackPanel { Margin = new(0, 0, 14, 4) };
            cell.Children.Add(Program.Label(Labels.GetValueOrDefault(p, p)));
            cell.Children.Add(input);
            Grid.SetRow(cell, index / 2); Grid.SetColumn(cell, index % 2); grid.Children.Add(cell);
            index++;
        }
        root.Children.Add(grid);
        var relations = new Dictionary<string, ComboBox>();
        foreach (var (part, entity, label) in new[]
        {
            ("customer_id", "customers", "Cliente"), ("contract_id", "contracts", "Contrato"),
            ("manufacturer_id", "manufacturers", "Fabricante"), ("model_id", "models", "Modelo cadastrado"),
        })
        {
            // Equipment shows all four relations, contracts shows only the customer, models shows
            // only the manufacturer, and the other kinds show none.
            var hidden =
                (part == "customer_id" && kind is not "equipment" and not "contracts") ||
                (part == "contract_id" && kind != "equipment") ||
                (part == "manufacturer_id" && kind is not "equipment" and not "models") ||
                (part == "model_id" && kind != "equipment");
            if (hidden) continue;
            // The empty key is the "none" choice, and the save handler turns it into a JSON null.
            var choices = new List<KeyValuePair<string, string>> { new("", "Selecione") };
            choices.AddRange(workspace.Catalog(entity).Select(row => new KeyValuePair<string, string>(row.Key, row.Name)));
            var selector = new ComboBox
            {
                ItemsSource = choices, DisplayMemberPath = "Value", SelectedValuePath = "Key",
                SelectedValue = workspace.ResolveCatalogKey(record?.Data[part]?.ToString() ?? ""),
            };
            selector.IsEnabled = editable && !isDeleteChange;
            relations[part] = selector;
            root.Children.Add(Program.Label(label));
            root.Children.Add(selector);
        }
        var error = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            Text = record?.Pending?["error"]?.ToString() ?? "",
            Margin = new(0, 14, 0, 4),
        };
        root.Children.Add(error);
        var save = Program.Button(
            conflict
                ? isDeleteChange ? "Confirmar exclusão após revisão" : "Salvar revisão e reenviar"
                : "Salvar neste computador");
        save.IsEnabled = editable;
        save.Click += (_, _) =>
        {
            try
            {
                // Any exception in this handler, including those from the workspace calls, is
                // shown in the error block and leaves the dialog open for a retry.
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("Informe o nome.");
                foreach (var field in fields) data[field.Key] = field.Value.Text.Trim();
                foreach (var selector in options) data[selector.Key] = selector.Value.SelectedValue?.ToString();
                // location_source is set only when both coordinates are non-blank. Otherwise any
                // stored value is kept as it is.
                if (kind == "customers" &&
                    !string.IsNullOrWhiteSpace(data["latitude"]?.ToString()) &&
                    !string.IsNullOrWhiteSpace(data["longitude"]?.ToString()))
                {
                    data["location_source"] = "map_pin";
                }
                // The body gets its own copy of data, so a retry after an error can change data
                // again without touching an earlier body.
                var body = new JsonObject { ["name"] = name.Text.Trim(), ["data"] = data.DeepClone() };
                foreach (var selector in relations)
                {
                    var value = selector.Value.SelectedValue?.ToString();
                    body[selector.Key] = string.IsNullOrEmpty(value) ? null : JsonValue.Create(value);
                }
                // Conflict takes precedence over rejection. A new record reaches QueueCatalog with
                // a null record, and false marks the change as an edit, not a deletion.
                if (conflict)
                {
                    // Answering No returns without setting DialogResult, so the dialog stays open.
                    if (MessageBox.Show(this, "Enviar os dados revisados acima? Uma nova alteração na web será verificada novamente.", "Confirmar revisão", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    workspace.ResolveCatalog(record!.Key, body);
                }
                else if (record?.Pending?["rejected"]?.GetValue<bool>() == true)
                {
                    workspace.ReviseRejectedCatalog(record.Key, body);
                }
                else
                {
                    workspace.QueueCatalog(record, kind, body, false);
                }
                DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
        };
        root.Children.Add(save);
        // Deletion is offered only for existing records with no pending change, so it cannot stack
        // on an unsynced edit.
        if (record is not null && !pending)
        {
            var remove = Program.Button("Excluir cadastro");
            remove.Background = Brushes.Firebrick;
            remove.Click += (_, _) =>
            {
                if (MessageBox.Show(this, "Solicitar exclusão deste cadastro? O servidor impedirá a exclusão se houver vínculos ou histórico.", "Excluir cadastro", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // An empty body with true queues a deletion request.
                workspace.QueueCatalog(record, kind, new(), true);
                DialogResult = true;
            };
            root.Children.Add(remove);
        }
        // The scroll viewer keeps long forms, such as the 14 customer fields plus a conflict
        // comparison, reachable within the fixed height.
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Builds a name line followed by one "Label: value" line for each non-blank data entry, in
    /// object order. For example, name Ana with data city Recife and empty notes gives
    /// "Ana\nCidade: Recife", and a missing name yields an empty first line.
    /// </summary>
    private static string Summary(JsonObject row)
    {
        var title = row["name"]?.ToString();
        var details = row["data"]?.AsObject() ?? new JsonObject();
        return title + "\n" + string.Join("\n", details
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value?.ToString()))
            .Select(pair => Labels.GetValueOrDefault(pair.Key, pair.Key) + ": " + pair.Value?.ToString()));
    }
}
