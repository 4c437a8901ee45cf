/*
 * A user control for the archive page; its constructor loads the matching XAML content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
namespace TallaVia.Views;

public partial class ArchiveView : UserControl
{

    public ArchiveView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
