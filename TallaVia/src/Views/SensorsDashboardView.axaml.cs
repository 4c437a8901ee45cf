/*
 * A user control for the sensors dashboard; its constructor loads the XAML content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TallaVia.Views;

public partial class SensorsDashboardView : UserControl
{
    
    public SensorsDashboardView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
