/*
 * A user control whose content is loaded from its XAML on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TallaVia.Views;

public partial class LoggingView : UserControl
{
    public LoggingView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
