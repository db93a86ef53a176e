using System.Text.Json;

namespace Dradazo.Desktop;

public sealed partial class LoginWindow
{
    /// <summary>
    /// Online, the first sync prepares the local store and the typed password becomes the offline
    /// password; offline, only that password opens the store. Any failure is shown in message.
    /// </summary>
    private async Task Enter(bool offline)
    {
        // The whole window is disabled, buttons included, until this finishes.
        if (!IsEnabled) return;
        IsEnabled = false; message.Text = "";
        CloudConnection? cloud = null;
        try
        {
            var (address, account) = (server.Text.Trim(), email.Text.Trim());
            if (!Uri.TryCreate(address, UriKind.Absolute, out _) || account.Length == 0) throw new InvalidOperationException("Informe o servidor da loja e o e-mail.");
            var workspace = new LocalWorkspace(address, account);
            cloud = new CloudConnection(address, account, password.Password, workspace);
            if (offline)
            {
                if (!workspace.Unlock(password.Password)) throw new InvalidOperationException("Senha incorreta, ou este computador ainda não foi preparado. Entre uma vez com internet.");
            }
            else
            {
                await cloud.SyncAsync();
                workspace.SetPin(password.Password);
                new RememberedAccount(address, account, workspace.Get("user_name") ?? account).Save();
            }
            new StoreWindow(workspace, cloud).Show();
            Close();
        }
        catch (Exception error)
        {
            cloud?.Dispose();
            message.Text = error.Message;
            IsEnabled = true;
        }
    }
}

/// <summary>
/// The last account that signed in online, kept beside the workspaces so the next start can greet
/// it and pre-fill server and e-mail.
/// </summary>
public sealed record RememberedAccount(string Server, string Email, string Name)
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRADAZO", "Desktop", "account.json");
    public static RememberedAccount? Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<RememberedAccount>(File.ReadAllText(FilePath)) : null;
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
