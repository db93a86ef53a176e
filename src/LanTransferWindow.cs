/*
 * Builds a window that opens a local-network transfer session for one chosen worker or client.
 * People come from the workspace's stored JSON lists, and addresses from this machine's network
 * interfaces. Clicking start launches a LanTransferServer on the chosen address and shows its
 * pairing code. Closing the window disposes that server before the close is allowed. The shared
 * busy flag keeps a start and a close from running at the same time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace Dradazo.Desktop;

public sealed class LanTransferWindow : DradazoWindow
{
  /// <summary>
  /// A non-null value means a session is running, so start ignores further clicks and closing must
  /// dispose the server first.
  /// </summary>
  LanTransferServer? server;
  bool busy;

  public LanTransferWindow(LocalWorkspace workspace,string cloudUrl){
    Title="DRADAZO · Carga e descarga local";
    Width=720;
    Height=670;
    WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;

    // A missing "workers" entry parses as an empty array, giving an empty list; each stored entry
    // needs "id" and "name", or the null-forgiving accesses throw.
    var loadedPeople=JsonNode.Parse(workspace.Get("workers")??"[]")?.AsArray()??[];
    var people=loadedPeople.Select(worker=>new Worker(worker!["id"]!.GetValue<long>(),worker["name"]!.ToString())).ToArray();
    var professional=new ComboBox{ItemsSource=people,SelectedIndex=0,Padding=new(8)};
    var clientMode=new CheckBox{Content="Parear solicitante do app Cliente",Margin=new(0,12,0,8)};

    void RefreshPeople(){
      // The checkbox chooses whether "clients" or "workers" fills the same combo box, and the
      // selection resets to the first entry.
      var loaded=JsonNode.Parse(workspace.Get(clientMode.IsChecked==true?"clients":"workers")??"[]")?.AsArray()??[];
      professional.ItemsSource=loaded.Select(person=>new Worker(person!["id"]!.GetValue<long>(),person["name"]!.ToString())).ToArray();
      professional.SelectedIndex=0;
    }
    clientMode.Checked+=(_,_)=>RefreshPeople();
    clientMode.Unchecked+=(_,_)=>RefreshPeople();
    // Keeps only IPv4 addresses of interfaces that are up, drops loopback, and removes addresses
    // repeated across interfaces.
    var addresses=NetworkInterface.GetAllNetworkInterfaces()
      .Where(network=>network.OperationalStatus==OperationalStatus.Up)
      .SelectMany(network=>network.GetIPProperties().UnicastAddresses)
      .Select(address=>address.Address)
      .Where(address=>address.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(address))
      .Distinct().ToArray();
    var networkAddress=new ComboBox{ItemsSource=addresses,SelectedIndex=0,Padding=new(8)};
    var pairing=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=System.Windows.TextWrapping.Wrap,Height=160,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    var message=Program.Label("Sincronize primeiro com a nuvem para carregar a equipe e as O.S. Depois, esta transferência funciona sem internet.");
    var start=Program.Button("Abrir transferência para esta pessoa");
    start.Click+=async (_,_)=>{
      // On failure the catch re-enables start, but after a successful start it stays disabled.
      if(busy||server!=null)return;busy=true;start.IsEnabled=false;
      try{
        if(professional.SelectedItem is not Worker worker||networkAddress.SelectedItem is not IPAddress address)throw new InvalidOperationException("Selecione a pessoa autorizada e um endereço da rede local.");
        server=await LanTransferServer.StartAsync(workspace,address,worker.Id,worker.Name,cloudUrl,clientMode.IsChecked==true);
        pairing.Text=server.PairingCode;
        // Locks the selectors so the shown code stays tied to the person and address the server
        // was started with.
        networkAddress.IsEnabled=clientMode.IsEnabled=professional.IsEnabled=false;
        message.Text="Transferência ativa por até 12 horas enquanto esta janela estiver aberta. No app escolhido, abra Rede local e informe o código abaixo. Use a mesma rede Wi-Fi. Se o Windows solicitar, permita a porta 9043 somente na rede privada. A conclusão na nuvem acontece na próxima sincronização do Desktop.";
      }catch(Exception error){message.Text=error.Message;start.IsEnabled=true;}
      finally{busy=false;}
    };
    var copy=Program.Button("Copiar código de pareamento");
    copy.Click+=(_,_)=>{if(pairing.Text.Length>0)System.Windows.Clipboard.SetText(pairing.Text);};

    Closing+=async(_,eventArgs)=>{
      // WPF may request closure while an async server action is still running.
      if(busy){eventArgs.Cancel=true;return;}
      if(server==null)return;
      // The close is cancelled because the handler cannot await disposal before returning.
      eventArgs.Cancel=true;busy=true;
      try{await server.DisposeAsync();server=null;}
      catch(Exception error){message.Text=error.Message;}
      finally{busy=false;}
      // Close runs the handler again with server null, so it passes; if disposal threw, the window
      // stays open with the error shown.
      if(server==null)Close();
    };

    Content=new ScrollViewer{Content=new StackPanel{Margin=new(28),Children={
      Program.Logo(),clientMode,Program.Label("Pessoa autorizada"),professional,Program.Label("Endereço deste computador na rede"),networkAddress,start,message,pairing,copy,
      Program.Label("O código dá acesso somente aos dados autorizados desta pessoa. Compartilhe somente com ela. Fechar esta janela encerra a conexão e invalida o código.")
    }}};
  }

  /// <summary>
  /// ToString supplies the name the combo box displays.
  /// </summary>
  sealed record Worker(long Id,string Name){
    public override string ToString()=>Name;
  }
}
