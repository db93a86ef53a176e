/*
 * Builds a dialog for recording a technical or supply request while offline, using requesters and
 * their equipment from the workspace's cached "clients" JSON. Picking a requester refills the
 * equipment list, and picking the supply type reveals the supply and quantity fields. The send
 * handler checks the input and builds a JSON payload with a fresh submission id. It refuses a
 * second pending local request for the same equipment, hands the payload to the workspace and
 * closes with a true result; any failure is shown as red text instead.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradazo.Desktop;

public sealed class LocalRequestWindow : DradazoWindow
{
    public LocalRequestWindow(LocalWorkspace workspace)
    {
        Title="DRADAZO · Nova solicitação offline"; Width=680; Height=730; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // A missing "clients" entry parses as "[]", so the requester list is empty and sending
        // later fails with the sync message; each client row is read for "id", "name" and an
        // "equipment" array.
        var clients = JsonNode.Parse(workspace.Get("clients") ?? "[]")!.AsArray().Select(item=>item!.AsObject()).ToList();
        var person = new ComboBox { ItemsSource=clients.Select(item=>new Choice(item["id"]!.ToString(), item["name"]!.ToString())).ToList(), DisplayMemberPath="Label", Padding=new Thickness(8) };
        var equipment = new ComboBox { DisplayMemberPath="Label", Padding=new Thickness(8) };
        person.SelectionChanged += (_,_) => {
            var selected=person.SelectedItem as Choice;
            var row=clients.FirstOrDefault(item=>item["id"]!.ToString()==selected?.Key);
            // Each device label joins customer, name and serial with " · "; the Choice key is the
            // equipment id that the payload later parses as a number.
            equipment.ItemsSource = row==null ? null : row["equipment"]!.AsArray().Select(item=>new Choice(item!["id"]!.ToString(), $"{item["customer"]} · {item["name"]} · {item["serial"]}")).ToList();
            equipment.SelectedIndex=0;
        };
        // Set only after the handler is attached, so the first requester's equipment is loaded on
        // open.
        person.SelectedIndex=0;
        var type = Select(new Choice("technical","Chamado técnico"), new Choice("supply","Suprimentos"));
        var period = Select(new Choice("any","Qualquer horário"), new Choice("morning","Manhã"), new Choice("afternoon","Tarde"));
        var supply = Select(new Choice("pb","Preto e branco"), new Choice("black","Preto"), new Choice("cyan","Ciano"), new Choice("yellow","Amarelo"), new Choice("magenta","Magenta"), new Choice("other","Outro"));
        var quantity = new TextBox { Text="1", Padding=new Thickness(8) };
        var meter = new TextBox { Padding=new Thickness(8) };
        var description = new TextBox { AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, Height=110, MaxLength=5000 };
        var supplyPanel = new StackPanel { Visibility=Visibility.Collapsed };
        supplyPanel.Children.Add(Program.Label("Suprimento")); supplyPanel.Children.Add(supply);
        supplyPanel.Children.Add(Program.Label("Quantidade")); supplyPanel.Children.Add(quantity);
        // This only hides the fields; their values are read only when the type is "supply".
        type.SelectionChanged += (_,_) => supplyPanel.Visibility=((Choice)type.SelectedItem).Key=="supply" ? Visibility.Visible : Visibility.Collapsed;
        var message = new TextBlock { Foreground=Brushes.Firebrick, TextWrapping=TextWrapping.Wrap };
        var send = Program.Button("Guardar solicitação neste computador");
        // Every rule below throws, and the single catch turns the message into the red error text
        // while leaving the dialog open.
        send.Click += (_,_) => {
            try {
                // A description is required only for technical requests; supply requests may leave
                // it blank.
                if(person.SelectedItem is not Choice who || equipment.SelectedItem is not Choice device) throw new InvalidOperationException("Sincronize e selecione um solicitante com equipamento autorizado."); var selectedType=((Choice)type.SelectedItem).Key; if(selectedType=="technical" && string.IsNullOrWhiteSpace(description.Text)) throw new InvalidOperationException("Descreva o problema.");
                long? reading=null;
                if(!string.IsNullOrWhiteSpace(meter.Text))
                {
                    // A blank meter stays null; "0" is accepted, while "-5" or "abc" are rejected.
                    if(!long.TryParse(meter.Text, out var value) || value<0) throw new InvalidOperationException("Informe um contador válido.");
                    reading=value;
                }
                // A new GUID is generated on each successful click, so every stored request
                // carries its own submission id.
                var payload = new JsonObject { ["submission_id"]=Guid.NewGuid().ToString(), ["equipment_id"]=long.Parse(device.Key), ["type"]=selectedType, ["period"]=((Choice)period.SelectedItem).Key, ["description"]=description.Text.Trim(), ["meter"]=reading };
                if(selectedType=="supply")
                {
                    // Quantity must be 1 to 100 inclusive; choosing cyan with 3 stores items as
                    // {"cyan": 3}.
                    if(!int.TryParse(quantity.Text,out var amount) || amount<1 || amount>100) throw new InvalidOperationException("Informe quantidade entre 1 e 100."); payload["items"]=new JsonObject { [((Choice)supply.SelectedItem).Key]=amount };
                }
                // Checked before storing, so a device that already has a matching pending local
                // request gets no second one.
                if(workspace.Requests(true).Any(item=>item["equipment_id"]!.ToString()==device.Key)) throw new InvalidOperationException("Este equipamento já possui uma solicitação local pendente.");
                // The requester id is passed separately from the payload, and setting DialogResult
                // closes the modal window.
                workspace.ReceiveRequest(long.Parse(who.Key), payload); DialogResult=true;
            } catch(Exception ex){ message.Text=ex.Message; }
        };
        var panel = new StackPanel { Margin=new Thickness(24) };
        panel.Children.Add(new TextBlock{ Text="Nova solicitação offline", FontSize=24});
        panel.Children.Add(Program.Label("Solicitante autorizado")); panel.Children.Add(person);
        panel.Children.Add(Program.Label("Cliente / equipamento")); panel.Children.Add(equipment);
        panel.Children.Add(Program.Label("Tipo de solicitação")); panel.Children.Add(type);
        panel.Children.Add(Program.Label("Descrição")); panel.Children.Add(description);
        panel.Children.Add(supplyPanel);
        panel.Children.Add(Program.Label("Contador atual (opcional)")); panel.Children.Add(meter);
        panel.Children.Add(Program.Label("Período")); panel.Children.Add(period);
        panel.Children.Add(Program.Label("O protocolo será gerado na sincronização. A nuvem verificará novamente a autorização e o contrato."));
        panel.Children.Add(send); panel.Children.Add(message);
        // The form is wrapped in a ScrollViewer so that it can still be scrolled within the
        // 730-pixel height, for example when the supply fields appear.
        Content = new ScrollViewer { Content=panel };
    }

    /// <summary>
    /// Preselecting the first option keeps the casts of SelectedItem in the handlers from meeting
    /// null.
    /// </summary>
    private static ComboBox Select(params Choice[] options) => new() { ItemsSource=options, DisplayMemberPath="Label", SelectedIndex=0, Padding=new Thickness(8) };
    /// <summary>
    /// Key is the value written to the payload; Label is what the combo boxes display.
    /// </summary>
    private sealed record Choice(string Key,string Label);
}
