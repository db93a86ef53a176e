/*
 * Shows one cached order for local editing. Status, report notes and receiver are read from the
 * order's JSON data. On save they are handed to workspace.Queue as a pending change, and the
 * dialog closes with DialogResult true. While the order already has a pending change, editing is
 * locked and only discarding it through workspace.Discard is offered. The image and attachment
 * panels come from DesktopMedia and receive the cloud connection when one is given.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradazo.Desktop;

public sealed class OrderWindow : DradazoWindow
{
    /// <summary>
    /// Maps status keys to display labels: the combo box shows Value and selects by Key.
    /// </summary>
    public static readonly Dictionary<string,string> Statuses=new(){["new"]="Recebido",["approved"]="Em preparação",["assigned"]="Agendado",["en_route"]="Em rota",["in_progress"]="Em atendimento",["pending"]="Pendente",["completed"]="Concluído",["cancelled"]="Cancelado"};
    public OrderWindow(LocalWorkspace workspace, CachedOrder order, CloudConnection cloud=null)
    {
        // Without a stored protocol, the id is padded to six digits, e.g. 42 becomes SG-000042.
        Title=$"DRADAZO · {order.Protocol}"; Width=700; Height=680; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // A status not found among the keys leaves nothing selected.
        var status=new ComboBox{ItemsSource=Statuses,DisplayMemberPath="Value",SelectedValuePath="Key",SelectedValue=order.Status,Padding=new(8),IsEnabled=!order.Pending};
        // A missing report or notes node yields empty text through the null-conditional chain.
        var notes=new TextBox{Text=order.Data["report"]?["notes"]?.ToString()??"",AcceptsReturn=true,Height=140,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,IsReadOnly=order.Pending};
        var receiver=new TextBox{Text=order.Data["report"]?["receiver"]?.ToString()??"",Padding=new(8),IsReadOnly=order.Pending}; var message=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};
        var save=Program.Button("Salvar alteração neste computador"); save.IsEnabled=!order.Pending; save.Click+=(_,_)=>{
            // With no selection, the order's current status is kept.
            try{var id=status.SelectedValue?.ToString()??order.Status;
                // Completing requires non-blank notes and receiver. The exception is caught below
                // and shown in the message, so the window stays open.
                if(id=="completed"&&(string.IsNullOrWhiteSpace(notes.Text)||string.IsNullOrWhiteSpace(receiver.Text)))throw new InvalidOperationException("Informe o relato e o recebedor para concluir.");
                // DialogResult is set only after Queue succeeds, which closes the dialog.
                workspace.Queue(order,id,notes.Text,receiver.Text);DialogResult=true;}
            catch(Exception e){message.Text=e.Message;}};
        // The local change is discarded, and the dialog closed, only when the user answers Yes.
        var discard=Program.Button("Descartar alteração local e recarregar depois");discard.Visibility=order.Pending?Visibility.Visible:Visibility.Collapsed;discard.Click+=(_,_)=>{if(MessageBox.Show(this,"Descartar esta alteração local? Depois, sincronize para trazer novamente a versão da nuvem.","DRADAZO Desktop",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;workspace.Discard(order.Id);DialogResult=true;};
        // The order's stored error, when present, replaces the default sync hint above the
        // buttons.
        Content=new ScrollViewer{Content=new StackPanel{Margin=new(28),Children={
            new TextBlock{Text=order.Customer,FontSize=24,FontWeight=FontWeights.SemiBold},Program.Label($"Equipamento: {order.Data["serial"]}"),Program.Label($"Solicitante: {order.Data["requester"]} · {order.Data["phone"]}"),Program.Label(order.Data["address"]?.ToString()??""),Program.Label(order.Data["description"]?.ToString()??""),
            Program.Label("Situação"),status,Program.Label("Relato do atendimento"),notes,Program.Label("Recebedor"),receiver,DesktopMedia.OrderImages(workspace,cloud,order),DesktopMedia.Attachments(workspace,cloud,order,this),Program.Label(order.Error??"A alteração fica neste computador até sincronizar. O servidor verificará permissões e possíveis conflitos."),save,discard,message}}};
    }
}
