/*
 * Builds the main store window: a sidebar of section buttons, a header with company branding and
 * the signed-in user, action buttons, a search box, and a content area that shows either a
 * DataGrid or a horizontal kanban board. Navigate records the current section, and Reload rebuilds
 * the columns, rows, labels and counts from the LocalWorkspace on each call. ReloadFooter derives
 * the connection indicator and the pending and review totals. The Loaded event and a 45-second
 * timer poll the server through CheckConnection and CheckUpdates, and Synchronize runs the cloud
 * sync. The shared syncing flag blocks navigation, editing, creation and closing while a sync
 * runs, and closed keeps async continuations from touching the UI after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dradazo.Updates;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace Dradazo.Desktop;
public sealed class StoreWindow : DradazoWindow
{
 private readonly LocalWorkspace workspace; private readonly CloudConnection cloud;
 private readonly DataGrid list=new(){SelectionMode=DataGridSelectionMode.Single,HeadersVisibility=DataGridHeadersVisibility.All,RowHeaderWidth=42,RowHeight=56,Margin=new Thickness(0,12,0,0)};
 private readonly StackPanel board=new StackPanel{Orientation=Orientation.Horizontal}; private readonly ScrollViewer boardScroll; private readonly TextBlock heading=new(){FontSize=28,FontWeight=FontWeights.SemiBold},subtitle=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,6,0,12)},count=new(){Margin=new Thickness(0,12,0,0),FontWeight=FontWeights.SemiBold},footer=new(){TextWrapping=TextWrapping.Wrap},connection=new(){FontWeight=FontWeights.SemiBold};
 private readonly Border indicator=new(){Width=12,Height=12,CornerRadius=new CornerRadius(6),Margin=new Thickness(0,0,10,0)};
 private readonly TextBox search=new(){MinWidth=260,Margin=new Thickness(0,4,12,4),ToolTip="Buscar por cliente, equipamento, nome, código ou protocolo"};
 private readonly Button sync=Program.Button("Sincronizar agora"),create=Program.Button("Nova solicitação"),open=Program.Button("Abrir atendimento"),lan=Program.Button("Carga e descarga local"),requests=Program.Button("Solicitações recebidas");
 private readonly Image companyLogo=new(){Height=44,Width=80,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,12,0)};private readonly TextBlock companyName=new(){FontSize=18,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,MaxWidth=440,TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// The timer drives the periodic connection and update checks. navigation maps a sidebar key to
 /// its button, so Reload can highlight the current section and CheckUpdates can relabel the
 /// "updates" entry.
 /// </summary>
 private readonly DispatcherTimer monitor=new() {Interval=TimeSpan.FromSeconds(45)}; private readonly Dictionary<string,Button> navigation=new();
 /// <summary>
 /// section holds "orders", "kanban", "sync" or a CatalogWindow.Kinds key. Any other value falls
 /// into Reload's catalog branch, which indexes Kinds with it. lastMessage becomes the second line
 /// of the footer.
 /// </summary>
 private string section="orders"; private string lastMessage="Os dados disponíveis neste computador podem ser consultados sem internet.";
 /// <summary>
 /// Timer ticks can arrive while an earlier check is still awaiting. checking and checkingUpdates
 /// stop those checks from overlapping, and syncing is set only inside Synchronize.
 /// </summary>
 private bool syncing,checking,online,remoteChanges,closed,checkingUpdates;
 /// <summary>
 /// MinValue makes the first automatic update check run at once. After that, CheckUpdates pushes
 /// this value forward.
 /// </summary>
 private DateTimeOffset nextUpdateCheck=DateTimeOffset.MinValue;
 private readonly Button updates=Program.Button("Verificar atualizações");
 public StoreWindow(LocalWorkspace workspace,CloudConnection cloud)
 {
  this.workspace=workspace;this.cloud=cloud;Title="DRADAZO Desktop · Ambiente da loja";Width=1280;Height=820;MinWidth=980;MinHeight=650;WindowState=WindowState.Maximized;
  boardScroll=new ScrollViewer{Content=board,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,Visibility=Visibility.Collapsed,Margin=new Thickness(0,16,0,0)};
  var shell=new DockPanel();
  var foot=new StackPanel();var conn=new StackPanel{Orientation=Orientation.Horizontal};conn.Children.Add(indicator);conn.Children.Add(connection);foot.Children.Add(conn);foot.Children.Add(footer);
  var footerBox=new Border{Background=Brushes.White,Padding=new Thickness(20,12,20,12),Child=foot};DockPanel.SetDock(footerBox,Dock.Bottom);shell.Children.Add(footerBox);
  var sidebar=new StackPanel{Margin=new Thickness(14)};var mark=Program.Logo();mark.Source=new BitmapImage(new Uri("pack://application:,,,/DRADAZO.Desktop;component/Assets/logo-dark.png"));mark.Width=mark.Height=44;mark.Margin=new Thickness(0,0,10,0);sidebar.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(6,8,0,24),Children={mark,new TextBlock{Text="DRADAZO",Foreground=Brushes.White,FontSize=28,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center}}});
  // Each Nav call adds a sidebar button whose action runs only when no sync is in progress (see
  // Nav).
  Nav("orders","Atendimentos","\uE8A5",()=>Navigate("orders"),sidebar);Nav("kanban","Kanban","\uE8FD",()=>Navigate("kanban"),sidebar);
  // Catalog sections come from CatalogWindow.Kinds. Customers and equipment get their own icons,
  // and every other kind shares one.
  foreach (var kind in CatalogWindow.Kinds)Nav(kind.Key,kind.Value,kind.Key=="customers"?"\uE716":kind.Key=="equipment"?"\uE7F4":"\uE8B7",()=>Navigate(kind.Key),sidebar);
  // The "about", "updates" and "lock" entries never change section, so Reload never highlights
  // them. Lock opens a new LoginWindow only if CanClose allows it. The following Close runs
  // CanClose again through Closing, and the Closed handler then disposes the cloud connection.
  Nav("sync","Sincronização","\uE895",()=>Navigate("sync"),sidebar);Nav("about","Sobre","\uE946",()=>DesktopUi.About(this),sidebar);Nav("updates","Atualizações","\uE895",()=>_=CheckUpdates(true),sidebar);Nav("lock","Bloquear / trocar conta","\uE72E",()=>{if(CanClose()){new LoginWindow().Show();Close();}},sidebar);
  var nav=new Border{Width=250,Background=new SolidColorBrush(Color.FromRgb(18,55,89)),Child=new ScrollViewer{Content=sidebar,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};DockPanel.SetDock(nav,Dock.Left);shell.Children.Add(nav);
  var page=new DockPanel{Margin=new Thickness(24)};var top=new StackPanel();
  var brand=new StackPanel{Orientation=Orientation.Horizontal};brand.Children.Add(companyLogo);brand.Children.Add(companyName);top.Children.Add(brand);
  // The user photo path is built from the stored user_id. The label falls back to "Usuário" and
  // adds the server host name.
  var userLine=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,16)};userLine.Children.Add(new DesktopThumbnail{Workspace=workspace,Cloud=cloud,Kind="user",Tag="/offline/users/"+workspace.Get("user_id")+"/photo",Width=32,Height=32});userLine.Children.Add(new TextBlock{Text=(workspace.Get("user_name")??"Usuário")+" · "+new Uri(cloud.Server).Host,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.SlateGray});
  top.Children.Add(userLine);top.Children.Add(heading);top.Children.Add(subtitle);
  updates.HorizontalAlignment=HorizontalAlignment.Left;updates.Click+=async(_,_)=>await CheckUpdates(true);
  var searchBar=new WrapPanel{Children={new TextBlock{Text="Buscar",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,10,0)},search}};var clear=Program.Button("Limpar busca");clear.Click+=(_,_)=>search.Clear();searchBar.Children.Add(clear);
  top.Children.Add(new WrapPanel{Margin=new Thickness(0,4,0,16),Children={create,open,sync,lan,requests}});
  top.Children.Add(new Border{Background=Brushes.White,CornerRadius=new CornerRadius(10),Padding=new Thickness(16),Child=searchBar});
  // In a catalog section, create opens an empty CatalogWindow (null record) for that kind. In
  // orders or kanban it opens a LocalRequestWindow, and in sync the button is hidden. Reload runs
  // after each dialog closes so the grid and counts reflect any change.
  top.Children.Add(count);create.Click+=(_,_)=>{if(syncing)return;if(CatalogWindow.Kinds.ContainsKey(section))new CatalogWindow(workspace,section,null){Owner=this}.ShowDialog();else new LocalRequestWindow(workspace){Owner=this}.ShowDialog();Reload();};open.Click+=(_,_)=>Edit(list.SelectedItem);
  // Open is enabled only when a row is selected and no sync is running. Reload repeats the same
  // rule after rebuilding the rows.
  list.MouseDoubleClick+=(_,_)=>Edit(list.SelectedItem);list.SelectionChanged+=(_,_)=>open.IsEnabled=!syncing&&list.SelectedItem!=null;
  // Row headers show a 1-based position, so the first row reads "1".
  list.LoadingRow+=(_,e)=>e.Row.Header=(e.Row.GetIndex()+1).ToString();
  // Each change to the search text rebuilds the current section.
  sync.Click+=async(_,_)=>await Synchronize();search.TextChanged+=(_,_)=>Reload();
  lan.Click+=(_,_)=>{if(!syncing){new LanTransferWindow(workspace,cloud.Server){Owner=this}.ShowDialog();Reload();}};requests.Click+=(_,_)=>ShowRequests();
  DockPanel.SetDock(top,Dock.Top);page.Children.Add(top);var contentArea=new Grid();contentArea.Children.Add(list);contentArea.Children.Add(boardScroll);page.Children.Add(contentArea);shell.Children.Add(page);Content=shell;
  // On Loaded, cached branding appears first without a network call. The timer then starts, and
  // the connection and update checks follow. Closed sets closed before stopping the timer and
  // disposing cloud, and the async methods test that flag after each await.
  Closing+=(_,e)=>{if(!CanClose())e.Cancel=true;};Closed+=(_,_)=>{closed=true;monitor.Stop();cloud.Dispose();};monitor.Tick+=async(_,_)=>{await CheckConnection();await CheckUpdates(false);};Loaded+=async(_,_)=>{await LoadBranding(false);monitor.Start();await CheckConnection();await CheckUpdates(false);};Navigate("orders");
 }
 /// <summary>
 /// Creates one sidebar button and registers it under key. A repeated key replaces the earlier map
 /// entry, but both buttons stay in the sidebar.
 /// </summary>
 private void Nav(string key,string label,string glyph,Action action,StackPanel sidebar)
 {
  var button=Program.Button(label);button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Margin=new Thickness(0,3,0,3);
  // This content replaces the label passed to Program.Button. The glyph string is drawn with the
  // Segoe MDL2 Assets icon font.
  button.Content=new StackPanel{Orientation=Orientation.Horizontal,Children={new TextBlock{Text=glyph,FontFamily=new FontFamily("Segoe MDL2 Assets"),Width=26,VerticalAlignment=VerticalAlignment.Center},new TextBlock{Text=label}}};
  // Every sidebar action is ignored while syncing is true.
  button.Background=Brushes.Transparent;button.Click+=(_,_)=>{if(!syncing)action();};
  sidebar.Children.Add(button);navigation[key]=button;
 }
 private bool CanClose()
 {
  // Closing is refused while a sync runs or while any owned dialog is visible. The reason is
  // written to the footer instead of a message box.
  if(syncing||OwnedWindows.Cast<Window>().Any(window=>window.IsVisible)){lastMessage=syncing?"Aguarde a sincronização terminar antes de fechar.":"Feche as janelas abertas antes de sair ou trocar de conta.";ReloadFooter();return false;}return true;
 }
 /// <summary>
 /// Clearing the search box can itself raise TextChanged and reload. The explicit Reload covers the
 /// case where the text was already empty.
 /// </summary>
 private void Navigate(string target){section=target;search.Text="";Reload();}
 /// <summary>
 /// Widths are star units, so a column with width 2 gets twice the share of a column with width 1.
 /// No column shrinks below 100 pixels.
 /// </summary>
 private void Column(string label,string binding,double width=1) {list.Columns.Add(new DataGridTextColumn{Header=label,Binding=new Binding(binding),MinWidth=100,Width=new DataGridLength(width,DataGridLengthUnitType.Star)});}
 private void ImageColumn(string label,string kind)
 {
  // The factory creates one DesktopThumbnail per cell, sharing the workspace, cloud and kind. Each
  // thumbnail's DataContext is the row item the cell belongs to.
  var image=new FrameworkElementFactory(typeof(DesktopThumbnail));image.SetValue(DesktopThumbnail.WorkspaceProperty,workspace);image.SetValue(DesktopThumbnail.CloudProperty,cloud);image.SetValue(DesktopThumbnail.KindProperty,kind);
  list.Columns.Add(new DataGridTemplateColumn {Header=label,Width=66,CellTemplate=new DataTemplate{VisualTree=image}});
 }
 private void Reload()
 {
  // After the window closes, late TextChanged or dialog callbacks do nothing here.
  if(closed)return;
  // Columns are rebuilt from scratch on every call because each section has a different layout.
  list.Columns.Clear();
  var query=search.Text.Trim();
  foreach(var item in navigation)item.Value.Background=item.Key==section?new SolidColorBrush(Color.FromRgb(18,100,163)):Brushes.Transparent;
  // Button captions and visibility depend on the section. The LAN and request buttons show only in
  // orders and sync, and open is hidden on the kanban board.
  create.Visibility=section=="sync"?Visibility.Collapsed:Visibility.Visible;create.Content=CatalogWindow.Kinds.ContainsKey(section)?"Novo cadastro":"Nova solicitação";open.Content=section=="sync"?"Revisar pendência":section=="orders"?"Abrir atendimento":"Editar cadastro";open.Visibility=section=="kanban"?Visibility.Collapsed:Visibility.Visible;lan.Visibility=requests.Visibility=(section=="orders"||section=="sync")?Visibility.Visible:Visibility.Collapsed;
  list.Visibility=section=="kanban"?Visibility.Collapsed:Visibility.Visible;boardScroll.Visibility=section=="kanban"?Visibility.Visible:Visibility.Collapsed;
  if(section=="orders"||section=="kanban")
  {
   heading.Text=section=="kanban"?"Kanban de atendimentos":"Atendimentos";subtitle.Text="Consulte o protocolo, cliente e equipamento. Abra um atendimento para revisar ou registrar uma alteração.";
   // An order matches when its ToString text or its "serial" data field contains the query,
   // ignoring case. An empty query keeps every order.
   var rows=workspace.Orders().Where(order=>query.Length==0||(order.ToString()??"").Contains(query,StringComparison.OrdinalIgnoreCase)||(order.Data["serial"]?.ToString()??"").Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
   // In kanban, RenderBoard draws the cards, and the collapsed grid keeps its previous
   // ItemsSource.
   if(section=="kanban")RenderBoard(rows);else{ImageColumn("Cliente","customer");ImageColumn("Equip.","equipment");ImageColumn("Equipe","user");Column("Protocolo","Protocol",.8);Column("Cliente","Customer",1.4);Column("Equipamento","Serial");Column("Situação","StatusLabel");Column("Sincronização","SyncStatus");list.ItemsSource=rows;}
   // Shows filtered against total, for example "3 atendimento(s) · Total local: 40" when the
   // search keeps 3 of 40 orders.
   count.Text=$"{rows.Count} atendimento(s) · Total local: {workspace.Orders().Count}";
  }
  else if(section=="sync")
  {
   heading.Text="Central de sincronização";subtitle.Text=remoteChanges?"Há alterações no web. Sincronize para recebê-las e revisar possíveis conflitos.":"Revise os itens abaixo. Alterações conflitantes não substituem automaticamente a versão do servidor.";
   // Catalog records count as pending when Pending is non-null, and orders when Pending is true.
   // Both are wrapped in SyncEntry so one grid can hold them and Edit can unwrap the target. The
   // query is matched against "Name · Status".
   var pending=workspace.Catalog().Where(row=>row.Pending!=null).Select(row=>new SyncEntry(row.Name,row.SyncStatus,row))
    .Concat(workspace.Orders().Where(row=>row.Pending).Select(row=>new SyncEntry(row.Protocol+" · "+row.Customer,row.SyncStatus,row))).Where(row=>query.Length==0||row.ToString().Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
   Column("Cadastro / ordem","Name",2);Column("Situação","Status");list.ItemsSource=pending;count.Text=$"{pending.Count} pendência(s) exibida(s)";
  }
  else
  {
   // section must be a key of CatalogWindow.Kinds here, since its value becomes the heading.
   heading.Text=CatalogWindow.Kinds[section];subtitle.Text="Cadastros disponíveis neste computador. As alterações são confirmadas pelo servidor na sincronização.";
   // Customers use the customer thumbnail. Equipment and models both use the equipment thumbnail,
   // and other kinds get no image column.
   if(section=="customers"||section=="equipment"||section=="models")ImageColumn("Imagem",section=="customers"?"customer":"equipment");
   Column("Nome","Name",2);Column("Código","Code");Column("Sincronização","SyncStatus");
   var rows=workspace.Catalog(section).Where(row=>query.Length==0||row.ToString().Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
   list.ItemsSource=rows;count.Text=$"{rows.Count} registro(s) · Total local: {workspace.Catalog(section).Count}";
  }
  // The footer is refreshed on every reload so its counts follow local edits.
  open.IsEnabled=!syncing&&list.SelectedItem!=null;ReloadFooter();
 }
 private void RenderBoard(IReadOnlyList<CachedOrder> rows)
 {
  // One lane is built for each OrderWindow.Statuses entry, in that order. An order whose Status
  // matches no key appears in no lane.
  board.Children.Clear();
  foreach(var status in OrderWindow.Statuses)
  {
   var orders=rows.Where(row=>row.Status==status.Key).ToList();var cards=new StackPanel();
   foreach(var order in orders)
   {
    var button=Program.Button("");button.HorizontalContentAlignment=HorizontalAlignment.Stretch;button.Background=Brushes.White;button.Foreground=Brushes.DarkSlateGray;
    var thumbnails=new StackPanel{Orientation=Orientation.Horizontal};
    // Each card's thumbnails get the order as DataContext, mirroring what the grid's template
    // columns receive from their row.
    thumbnails.Children.Add(new DesktopThumbnail{Workspace=workspace,Cloud=cloud,Kind="customer",DataContext=order});
    thumbnails.Children.Add(new DesktopThumbnail{Workspace=workspace,Cloud=cloud,Kind="equipment",DataContext=order});
    thumbnails.Children.Add(new DesktopThumbnail{Workspace=workspace,Cloud=cloud,Kind="user",DataContext=order});
    button.Content=new StackPanel{Children={thumbnails,new TextBlock{Text=order.Protocol,FontWeight=FontWeights.Bold},new TextBlock{Text=order.Customer,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,6)},new TextBlock{Text=order.Serial,TextWrapping=TextWrapping.Wrap},new TextBlock{Text=order.SyncStatus,FontSize=12,Foreground=order.Pending?Brushes.DarkOrange:Brushes.SlateGray,TextWrapping=TextWrapping.Wrap}}};
    button.Click+=(_,_)=>Edit(order);cards.Children.Add(button);
   }
   // The lane title shows the status label and its card count, such as "label · 5".
   var panel=new DockPanel();var title=new TextBlock{Text=status.Value+" · "+orders.Count,FontWeight=FontWeights.SemiBold,Margin=new Thickness(8,12,8,12)};DockPanel.SetDock(title,Dock.Top);panel.Children.Add(title);panel.Children.Add(new ScrollViewer{Content=cards,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
   board.Children.Add(new Border{Width=260,Margin=new Thickness(0,0,12,0),Background=new SolidColorBrush(Color.FromRgb(231,239,247)),Padding=new Thickness(10),CornerRadius=new CornerRadius(12),Child=panel});
  }
 }
 private void ReloadFooter()
 {
  // pending adds up queued orders, requests from Requests(true) and pending catalog rows. For
  // example, 2 + 1 + 0 gives "3 pendente(s)".
  int pending=workspace.Pending().Count+workspace.Requests(true).Count+workspace.CatalogPending().Count;
  // reviews counts pending catalog rows with an "error" value plus orders whose Error is set.
  int reviews=workspace.CatalogPending().Count(row=>row["error"]!=null)+workspace.Orders().Count(row=>row.Error!=null);
  // The color follows a fixed priority: syncing, offline, reviews, then remote changes or pending
  // items, and finally all clear. For example, online with 0 reviews and 2 pending items gives
  // Goldenrod.
  indicator.Background=syncing?Brushes.DodgerBlue:!online?Brushes.Firebrick:reviews>0?Brushes.DarkOrange:remoteChanges||pending>0?Brushes.Goldenrod:Brushes.SeaGreen;
  // The text uses the same priority as the color, but it checks remoteChanges before pending.
  // Remote changes and local pending items share the Goldenrod color yet get different messages.
  connection.Text=syncing?"Sincronizando":!online?"Sem conexão com o servidor · trabalhando offline":reviews>0?"Online · há alterações para revisar":remoteChanges?"Online · atualizações disponíveis no web":pending>0?"Online · alterações locais aguardando envio":"Online · dados sincronizados";
  // A missing or unparseable "last_sync" value shows "ainda não realizada" instead of a date.
  string latest=DateTimeOffset.TryParse(workspace.Get("last_sync"),out var at)?at.ToString("dd/MM/yyyy HH:mm"):"ainda não realizada";
  footer.Text=$"Última sincronização: {latest}  ·  {pending} pendente(s)  ·  {reviews} revisão(ões)  ·  DRADAZO {DesktopUi.Version}\n{lastMessage}";
 }
 private void Edit(object selected)
 {
  // Sync-center rows arrive as SyncEntry and are unwrapped to their order or catalog record. A
  // null or unknown selection opens nothing but still reloads.
  if(syncing)return;if(selected is SyncEntry e)selected=e.Target;
  if(selected is CachedOrder order)new OrderWindow(workspace,order,cloud){Owner=this}.ShowDialog();
  if(selected is CatalogRecord row)new CatalogWindow(workspace,row.Kind,row){Owner=this}.ShowDialog();
  Reload();
 }
 private void ShowRequests()
 {
  // Each line is numbered from 1. It shows the protocol from "_result" when present, otherwise the
  // "_error" text, otherwise "Aguardando envio".
  var pending=workspace.Requests(false);var lines=pending.Select((item,index)=>$"{index+1}. Equipamento {item["equipment_id"]} · "+(item["_result"]?["protocol"]?.ToString()??item["_error"]?.ToString()??"Aguardando envio")).ToArray();
  new DradazoWindow{Title=$"Solicitações recebidas · {lines.Length}",Owner=this,Width=850,Height=520,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new ListBox{ItemsSource=lines,Margin=new Thickness(24)}}.ShowDialog();
 }
 /// <summary>
 /// ToString feeds both the sync-center search filter and the default text display of the entry.
 /// </summary>
 private sealed record SyncEntry(string Name,string Status,object Target){public override string ToString()=>Name+" · "+Status;}
 public async Task Synchronize()
 {
  // The call returns silently when a sync is already running or an owned dialog is open. The
  // sidebar and button handlers rely on this guard.
  if(syncing||OwnedWindows.Cast<Window>().Any(window=>window.IsVisible))return;
  // The buttons and grid are disabled and the footer turns blue before the first await, so the UI
  // reflects the sync at once.
  syncing=true;sync.IsEnabled=list.IsEnabled=create.IsEnabled=lan.IsEnabled=requests.IsEnabled=false;ReloadFooter();
  // A successful sync marks the server reachable and clears remoteChanges, then refreshes branding
  // from the server.
  try{int confirmed=await cloud.SyncAsync();online=true;remoteChanges=false;lastMessage=$"{confirmed} alteração(ões) confirmada(s). Itens com erro continuam preservados para revisão.";await LoadBranding(true);}
  catch(Exception e){online=false;lastMessage=e.Message+" Seus dados locais foram mantidos.";}
  finally{syncing=false;sync.IsEnabled=list.IsEnabled=create.IsEnabled=lan.IsEnabled=requests.IsEnabled=true;Reload();}
  // This runs after syncing is cleared in finally, so the connection check is not skipped by its
  // syncing guard and can pick up any newer remote revision.
  await CheckConnection();
 }
 private async Task CheckConnection()
 {
  // The check is skipped when the window has closed, a check is already awaiting, or a sync owns
  // the connection state.
  if(closed||checking||syncing)return;checking=true;
  try
  {
   // If a sync started during the await, the result is dropped so it cannot override the sync's
   // state. remoteChanges is true whenever the stored "remote_revision" differs from the server's
   // revision string, including when nothing is stored yet.
   var state=await cloud.StateAsync();if(closed||syncing)return;online=true;remoteChanges=workspace.Get("remote_revision")!=state["revision"]?.ToString();workspace.Set("company_name",state["company_name"]!.ToString());lastMessage=remoteChanges?"Use Sincronizar agora para receber as alterações do web. Seus registros locais serão conferidos antes do envio.":"Conexão com o servidor confirmada.";await LoadBranding(true);
  }catch{if(!closed){online=false;lastMessage="Servidor indisponível. Continue trabalhando com os dados locais; tentaremos a conexão novamente.";}}
  finally{checking=false;if(!closed)ReloadFooter();}
 }
 private async Task LoadBranding(bool refresh)
 {
  // Name and logo collapse together when the name is blank or equals "DRADAZO Informática".
  companyName.Text=workspace.Get("company_name")??"";if(companyName.Text=="DRADAZO Informática")companyName.Text="";companyName.Visibility=companyLogo.Visibility=string.IsNullOrWhiteSpace(companyName.Text)?Visibility.Collapsed:Visibility.Visible;
  // The cached logo is stored as base64 under a media key and shown before any network fetch. A
  // server logo replaces it only when refresh is set, the download is non-null and the window is
  // still open. Any failure leaves the current image in place.
  var cached=workspace.Get("media:/offline/company/logo");
  try{if(cached!=null)companyLogo.Source=DesktopMedia.Bitmap(Convert.FromBase64String(cached));if(refresh){var logo=await cloud.MediaAsync("/offline/company/logo");if(logo!=null&&!closed)companyLogo.Source=DesktopMedia.Bitmap(logo);}}catch{}
 }
 private async Task CheckUpdates(bool manual)
 {
  // Automatic checks wait until nextUpdateCheck, while manual checks skip that throttle. Both
  // respect the in-progress guard.
  if(closed||checkingUpdates||(!manual&&DateTimeOffset.UtcNow<nextUpdateCheck))return;
  checkingUpdates=true;updates.IsEnabled=false;
  try{
   var release=await AppUpdates.CheckAsync(cloud.Server,"desktop-windows");if(closed)return;
   // A successful check defers the next automatic one by 6 hours. A failure in the catch below
   // defers it by only 15 minutes.
   nextUpdateCheck=DateTimeOffset.UtcNow.AddHours(6);
   // The release is compared against the running assembly version. With no published release,
   // available stays false.
   var available=release!=null&&AppUpdates.IsNewer(release,typeof(Program).Assembly.GetName().Version!);
   updates.Content=available?$"Atualização disponível · {release!.Version}":"Verificar atualizações";
   // This plain text replaces the icon layout that Nav set on the sidebar button.
   navigation["updates"].Content=available?"● Nova versão disponível":"⟳ Atualizações";
   // Automatic checks end here, having only relabeled the buttons. Dialogs appear only for manual
   // checks.
   if(!manual)return;
   string message=release==null?"Ainda não há uma versão publicada para este Desktop.":available?$"Versão instalada: {DesktopUi.Version}\nNova versão: {release.Version}\n\n{release.Notes}\n\nBaixar o instalador? Depois do download, feche o Desktop antes de instalar.":"Seu Desktop está atualizado (versão "+DesktopUi.Version+").";
   // The installer is downloaded only when the user answers Yes and a newer release exists.
   if(MessageBox.Show(this,message,"Atualizações do DRADAZO Desktop",available?MessageBoxButton.YesNo:MessageBoxButton.OK,MessageBoxImage.Information)==MessageBoxResult.Yes&&available)AppUpdates.Download(release!);
  }catch(Exception){nextUpdateCheck=DateTimeOffset.UtcNow.AddMinutes(15);if(manual&&!closed)MessageBox.Show(this,"Não foi possível verificar atualizações agora. Confira a conexão com a loja e tente novamente.","Atualizações");}
  finally{checkingUpdates=false;if(!closed)updates.IsEnabled=true;}
 }
}
