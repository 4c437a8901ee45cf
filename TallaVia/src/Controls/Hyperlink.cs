using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TallaVia.Controls;

/// <summary>
/// Shows Text as a link. Its template holds a button; a click on it opens Url with the system's
/// default handler, so a file path opens in the browser.
/// </summary>
public class Hyperlink : TemplatedControl
{
    public static readonly StyledProperty<string> UrlProperty =
        AvaloniaProperty.Register<Hyperlink, string>(nameof(Url));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<Hyperlink, string>(nameof(Text));

    public string Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Hyperlink()
    {
        // The Click of the template's button bubbles up to the control.
        AddHandler(Button.ClickEvent, (_, _) => Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }));
    }
}
