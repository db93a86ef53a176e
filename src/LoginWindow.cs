/*
 * Builds the sign-in screen. It fills the server and e-mail fields from the remembered account, or
 * from defaults when none is stored. For a returning user those fields sit in a collapsed
 * expander, so only the password is asked for. Both sign-in buttons route to Enter, and only the
 * offline button passes true.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradazo.Desktop;

public sealed partial class LoginWindow : DradazoWindow
{
    readonly TextBox server = new(), email = new();
    readonly PasswordBox password = new();
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new(0, 12, 0, 0) };
    public LoginWindow()
    {
        Title = "DRADAZO Desktop · Entrar"; Width = 560; Height = 680; MinWidth = 460; MinHeight = 520; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var remembered = RememberedAccount.Load();
        // With nothing remembered, the server starts at the example address and the e-mail starts
        // blank.
        server.Text = remembered?.Server ?? "https://chamado.example/api"; email.Text = remembered?.Email ?? "";
        // The expander opens only on first setup, when no account is remembered.
        var account = new Expander { Header = remembered == null ? "Configurar acesso da loja" : "Trocar usuário ou servidor", IsExpanded = remembered == null, Margin = new(0, 12, 0, 12) };
        account.Content = new StackPanel { Children = { Program.Label("Servidor da loja"), server, Program.Label("E-mail"), email } };
        // IsDefault lets the Enter key trigger the online sign-in.
        var enter = Program.Button("Entrar"); enter.IsDefault = true; var offline = Program.Button("Entrar sem internet"); offline.Background = new SolidColorBrush(Color.FromRgb(76, 96, 121));
        enter.Click += async (_, _) => await Enter(false); offline.Click += async (_, _) => await Enter(true);
        var about = Program.Button("Sobre"); about.Click += (_, _) => DesktopUi.About(this);
        // The red message block sits below the buttons to show sign-in errors, and the greeting
        // uses the remembered Name.
        Content = new ScrollViewer { Content = new Border { Margin = new(28), Child = DesktopUi.Card(new StackPanel { Children = { Program.Logo(), new TextBlock { Text = remembered == null ? "Bem-vindo ao DRADAZO" : $"Olá, {remembered.Name}", FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }, Program.Label(remembered?.Email ?? "Entre uma vez com internet para preparar o ambiente da loja."), account, Program.Label("Senha"), password, enter, offline, message, Program.Label($"DRADAZO Desktop · {DesktopUi.Version}"), about } }) } };
        // Focus is set on Loaded because the password box is not yet in a displayed window while
        // the constructor runs.
        Loaded += (_, _) => password.Focus();
    }
}
