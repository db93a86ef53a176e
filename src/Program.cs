/*
 * Entry point: allows one running copy per Windows user, loads the theme and opens the login
 * window. It also supplies shared factories for the logo, buttons and labels.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace Dradazo.Desktop;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // The mutex name includes the user name, so each user on the same machine gets one copy.
        // The using declaration holds it until Main returns.
        using var single=new Mutex(true,@"DRADAZO.Desktop."+Environment.UserName,out var first);
        if(!first){MessageBox.Show("O DRADAZO Desktop já está aberto. Acesse a janela pela barra de tarefas.","DRADAZO Desktop");return;}
        // The theme is merged before the first window is built so DradazoWindow can find its Window
        // style.
        var resources = new ResourceDictionary { Source = new Uri("pack://application:,,,/Theme.xaml") };
        // The app exits only when its last window closes, so the login window can hand over to
        // another window.
        var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose, Resources = { MergedDictionaries = { resources } } };
        app.Run(new LoginWindow());
    }
    public static Image Logo()=>new(){Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/DRADAZO.Desktop;component/Assets/logo.png")),Height=80,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,0,0,20)};
    public static Button Button(string text)=>new(){Content=text,Padding=new(16,10,16,10),Margin=new(0,8,10,0)};
    public static TextBlock Label(string text)=>new(){Text=text,Margin=new(0,12,0,6),TextWrapping=TextWrapping.Wrap};
}
