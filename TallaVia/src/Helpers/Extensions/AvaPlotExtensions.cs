using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using ScottPlot;
using ScottPlot.AxisRules;
using ScottPlot.Avalonia;

namespace TallaVia.Helpers.Extensions;

public static class AvaPlotExtensions
{
    /// <summary>
    /// Asks for a file name and saves the plot as a PNG of its size on screen. Nothing is saved when
    /// the dialog is cancelled.
    /// </summary>
    public static async Task SavePlot(this AvaPlot plot)
    {
        var file = await MessageBoxProvider.GetMainWindow().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить график",
            SuggestedFileName = "График.png",
            DefaultExtension = "png",
            FileTypeChoices = new[] { FilePickerFileTypes.ImagePng }
        });
        if (file?.TryGetLocalPath() is not { } path)
            return;

        plot.Plot.SavePng(path, (int)plot.Bounds.Width, (int)plot.Bounds.Height);
    }

    /// <summary>
    /// The pointer's position in plot units.
    /// </summary>
    public static (double x, double y) GetMouseCoordinates(this AvaPlot plot, PointerEventArgs e)
    {
        var position = e.GetPosition(plot);
        var coordinates = plot.Plot.GetCoordinates(new Pixel(position.X, position.Y));
        return (coordinates.X, coordinates.Y);
    }

    /// <summary>
    /// Bounds how far the view may be panned or zoomed out, replacing earlier bounds; the current
    /// view is corrected at the next render.
    /// </summary>
    public static void SetOuterViewLimits(this Plot plot, double xMin, double xMax, double yMin, double yMax)
    {
        plot.Axes.Rules.RemoveAll(rule => rule is MaximumBoundary);
        plot.Axes.Rules.Add(new MaximumBoundary(plot.Axes.Bottom, plot.Axes.Left, new AxisLimits(xMin, xMax, yMin, yMax)));
    }

    /// <summary>
    /// While locked, the vertical axis keeps the range it had when locked.
    /// </summary>
    public static void LockVerticalAxis(this AvaPlot plot, bool locked)
    {
        plot.Plot.Axes.Rules.RemoveAll(rule => rule is LockedVertical);
        if (locked)
            plot.Plot.Axes.Rules.Add(new LockedVertical(plot.Plot.Axes.Left, plot.Plot.Axes.Left.Min, plot.Plot.Axes.Left.Max));
    }

    public static bool IsVerticalAxisLocked(this AvaPlot plot) =>
        plot.Plot.Axes.Rules.OfType<LockedVertical>().Any();

    public static void Deconstruct(this DataPoint point, out double x, out double y, out int index)
    {
        x = point.X;
        y = point.Y;
        index = point.Index;
    }
}
