namespace TallaVia.Helpers.Extensions;

/// <summary>
/// Conversions between Avalonia colours (sensor settings, series swatches) and ScottPlot colours.
/// </summary>
public static class ColorExtensions
{
    public static ScottPlot.Color ToColor(this Avalonia.Media.Color color) =>
        new(color.R, color.G, color.B, color.A);

    public static Avalonia.Media.Color ToColor(this ScottPlot.Color color) =>
        new(color.A, color.R, color.G, color.B);
}
