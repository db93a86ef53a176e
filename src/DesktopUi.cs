/*
 * Builds WPF pieces for an order screen and an about dialog. DesktopMedia turns image bytes into
 * frozen bitmaps and lays out three captioned thumbnails per order. It also lists the order's
 * attachments as buttons that load the media, from the cloud connection when one is given and
 * otherwise from the workspace's cached base64 copy, then open it in a modal viewer. Videos are
 * written to a temporary file for MediaElement and deleted when the viewer closes. DesktopUi
 * supplies the version string, a white card border and the about dialog.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json.Nodes;
using System.IO;

namespace Dradazo.Desktop;

public static class DesktopMedia
{
    public static BitmapImage Bitmap(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var result = new BitmapImage();
        result.BeginInit();
        // OnLoad makes the decoder read the whole stream during EndInit, so the MemoryStream can
        // be disposed when the method returns. Freezing lets the bitmap be used from other
        // threads.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.StreamSource = stream;
        result.EndInit();
        result.Freeze();
        return result;
    }

    public static UIElement OrderImages(LocalWorkspace workspace, CloudConnection cloud, CachedOrder order)
    {
        var panel = new WrapPanel();
        // Each tuple pairs a thumbnail kind with its caption. The thumbnail reads the order
        // through DataContext.
        foreach (var (kind, label) in new[]{("customer","Cliente"), ("equipment","Equipamento"), ("user","Responsável")})
        {
            panel.Children.Add(new StackPanel { Margin = new Thickness(0, 8, 20, 8 ), Children = { new DesktopThumbnail { Workspace = workspace, Cloud = cloud, Kind = kind, DataContext = order, Width = 64, Height = 64 }, new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center } } });
        }
        return panel;
    }

    public static UIElement Attachments(LocalWorkspace workspace, CloudConnection? cloud, CachedOrder order, Window owner)
    {
        var panel = new StackPanel();
        // A missing, non-array or empty attachments value yields an empty panel with no heading.
        if (order.Data["attachments"] is not JsonArray items || items.Count == 0) return panel;
        panel.Children.Add(Program.Label($"Fotos e vídeos do atendimento ({items.Count})"));
        foreach (var item in items)
        {
            if (item is null) continue;
            // An item without an id gets a null path, so its button always reports the media as
            // unavailable.
            var path = item["id"] is null ? null : "/offline/files/" + item["id"];
            var name = item["name"]?.ToString() ?? "Mídia";
            var button = Program.Button("Abrir · " + name);
            button.Click += async (_, _) =>
            {
                // The button stays disabled during the await so repeated clicks cannot start
                // overlapping loads.
                button.IsEnabled = false;
                try
                {
                    var cached = path is null ? null : workspace.Get("media:" + path);
                    // When a cloud connection exists, the bytes always come from it, even if a
                    // cached copy is present. Offline, for id 7 the path is "/offline/files/7" and
                    // the cache key is "media:/offline/files/7".
                    var bytes = path is null ? null : cloud is not null ? await cloud.MediaAsync(path) : cached is null ? null : Convert.FromBase64String(cached);
                    if (bytes is null) throw new InvalidOperationException("Mídia indisponível neste computador. Conecte-se para carregá-la.");
                    Show(bytes, name, owner);
                }
                catch (Exception exception)
                {
                    // Any failure, such as a network error or an invalid base64 string, is shown
                    // in a message box instead of propagating.
                    MessageBox.Show(owner, exception.Message, "Mídia do atendimento");
                }
                finally { button.IsEnabled = true; }
            };
            panel.Children.Add(button);
        }
        return panel;
    }

    private static void Show(byte[] bytes, string name, Window owner)
    {
        var dialog = new DradazoWindow { Title = name, Owner = owner, Width = 900, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // Any name whose extension is not in this video list is treated as an image. Bytes that do
        // not decode as an image throw in Bitmap and reach the caller's catch.
        if (!new[]{".mp4",".webm",".mov",".avi",".wmv",".mkv"}.Contains(extension))
        {
            dialog.Content = new Image { Source = Bitmap(bytes), Stretch = Stretch.Uniform, Margin = new Thickness(16) };
            dialog.ShowDialog();
            return;
        }

        // The GUID keeps concurrent viewers from sharing a file. Keeping the extension lets
        // Windows pick a matching decoder.
        var path = Path.Combine(Path.GetTempPath(), "dradazo-media-" + Guid.NewGuid().ToString("N") + extension);
        File.WriteAllBytes(path, bytes);
        // With Manual behavior, playback starts only through Play, which is called here when the
        // dialog loads.
        var video = new MediaElement { Source = new Uri(path), LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
        var play = Program.Button("Reproduzir"); play.Click += (_, _) => video.Play();
        var pause = Program.Button("Pausar"); pause.Click += (_, _) => video.Pause();
        var controls = new StackPanel { Orientation = Orientation.Horizontal }; controls.Children.Add(play); controls.Children.Add(pause);
        DockPanel.SetDock(controls, Dock.Bottom);
        dialog.Content = new DockPanel { Margin = new Thickness(16), Children = { controls, video } };
        video.MediaFailed += (_, _) => MessageBox.Show(dialog, "O Windows não conseguiu reproduzir este formato de vídeo.", "Mídia do atendimento");
        dialog.Loaded += (_, _) => video.Play();
        // The media is closed before deleting so the file is no longer in use. A failed delete is
        // ignored and leaves the temporary file behind.
        try { dialog.ShowDialog(); }
        finally { video.Close(); try { File.Delete(path); } catch (IOException) { } }
    }
}

public static class DesktopUi
{
    /// <summary>
    /// ToString(3) gives major.minor.build. The literal is used only when the assembly has no
    /// version.
    /// </summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";
    public static Border Card(UIElement content) => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(28),
        Child = content,
    };
    public static void About(Window owner)
    {
        var content = new StackPanel();
        content.Children.Add(Program.Logo());
        content.Children.Add(new TextBlock { Text = "DRADAZO Desktop", FontSize = 28, FontWeight = FontWeights.SemiBold });
        content.Children.Add(Program.Label("Versão " + Version));
        content.Children.Add(Program.Label("Ambiente da loja · Windows\nAtendimentos, cadastros locais e sincronização com revisão de conflitos."));
        content.Children.Add(Program.Label("Seus dados locais ficam separados por servidor e conta. Alterações pendentes só são concluídas após confirmação da nuvem."));
        var close = Program.Button("Fechar");
        content.Children.Add(close);
        var dialog = new Window { Title = "Sobre o DRADAZO Desktop", Owner = owner, Width = 470, Height = 470, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = Card(content) };
        close.Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
    }
}
