using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradazo.Desktop;

/// <summary>
/// Small photo of an order's customer, equipment or technician, of a catalogue record, or of the
/// media path held in Tag. The cached copy shows at once; otherwise the server is asked.
/// </summary>
public sealed class DesktopThumbnail : Image
{
    public static readonly DependencyProperty WorkspaceProperty = DependencyProperty.Register(nameof(Workspace), typeof(LocalWorkspace), typeof(DesktopThumbnail));
    public static readonly DependencyProperty CloudProperty = DependencyProperty.Register(nameof(Cloud), typeof(CloudConnection), typeof(DesktopThumbnail));
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string), typeof(DesktopThumbnail));
    public LocalWorkspace? Workspace { get => (LocalWorkspace?)GetValue(WorkspaceProperty); set => SetValue(WorkspaceProperty, value); }
    public CloudConnection? Cloud { get => (CloudConnection?)GetValue(CloudProperty); set => SetValue(CloudProperty, value); }
    public string? Kind { get => (string?)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public DesktopThumbnail()
    {
        // Callers that set a size replace this default.
        Width = Height = 40; Stretch = Stretch.UniformToFill; Margin = new Thickness(0, 0, 6, 0);
        Loaded += async (_, _) => await Load();
        DataContextChanged += async (_, _) => await Load();
    }
    private string? MediaPath()
    {
        if (Tag is string path) return path;
        if (DataContext is CatalogRecord record) return record.Data["id"] is null ? null : $"/offline/{record.Kind}/{record.Data["id"]}/photo";
        if (DataContext is not CachedOrder order) return null;
        var (folder, id) = Kind switch { "customer" => ("customers", order.Data["customer_id"]), "equipment" => ("equipment", order.Data["equipment_id"]), "user" => ("users", order.Data["assignee_id"]), _ => ("", null) };
        return id is null ? null : $"/offline/{folder}/{id}/photo";
    }
    private async Task Load()
    {
        var path = MediaPath();
        Source = null;
        if (path is null || Workspace is null) return;
        // A failure leaves the thumbnail blank, as the company logo does.
        try
        {
            var cached = Workspace.Get("media:" + path);
            if (cached is not null) { Source = DesktopMedia.Bitmap(Convert.FromBase64String(cached)); return; }
            // Rows are reused while scrolling, so an answer is shown only if the path still matches.
            if (Cloud is not null && await Cloud.MediaAsync(path) is { } bytes && path == MediaPath()) Source = DesktopMedia.Bitmap(bytes);
        }
        catch { }
    }
}
