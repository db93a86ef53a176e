/*
 * Base window that takes the application's Window style, if one is registered, at construction.
 */
using System.Runtime.Versioning;
using System.Windows;

namespace Dradazo.Desktop;

public class DradazoWindow : Window
{
    public DradazoWindow()
    {
        if (Application.Current?.TryFindResource(typeof(Window)) is Style style) Style = style;
    }
}
