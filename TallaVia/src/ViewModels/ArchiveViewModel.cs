/*
 * Shows recorded sensor archives as both a table and a chart and lets the user save either one.
 * The constructor turns the archives into rows of time plus one value per sensor. Those rows feed
 * the DataGrid columns and the Excel export. Each archive becomes one scatter line on a shared
 * time axis. A click on the chart moves a tooltip to the nearest visible point. MeasureGraphics,
 * driven by the toggle, decides whether Save writes the chart or the table.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using HardwareLib.Constants;
using HardwareLib.Dto;
using ReactiveUI;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.TickGenerators;
using ScatterPlot = ScottPlot.Plottables.Scatter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Unit = ReactiveUI.Primitives.RxVoid;
using TallaVia.Helpers;
using TallaVia.Helpers.Extensions;
using TallaVia.Models;
using TallaVia.ViewModels.Base;
using Tooltip = ScottPlot.Plottables.Tooltip;

namespace TallaVia.ViewModels;

public class ArchiveViewModel : ViewModelBase
{
    public IList<ArchiveData> Archives { get; }
    private MeasureGraphicsEnum _measureGraphics;

    /// <summary>
    /// The setter also raises MeasureGraphicsToggle, so bindings on the toggle refresh when the
    /// enum changes.
    /// </summary>
    private MeasureGraphicsEnum MeasureGraphics
    {
        set
        {
            this.RaiseAndSetIfChanged(ref _measureGraphics, value);
            this.RaisePropertyChanged(nameof(MeasureGraphicsToggle));
        }
        get => _measureGraphics;
    }

    public bool MeasureGraphicsToggle
    {
        // True selects Graphics; false resets to the enum's default value.
        set => MeasureGraphics = value ? MeasureGraphicsEnum.Graphics : default;
        get => MeasureGraphics == MeasureGraphicsEnum.Graphics;
    }
    public AvaPlot Plot { get; } = new AvaPlot();
    private readonly Tooltip _tracker;
    public List<ArchiveChart> ArchiveCharts { get; } = new();
    public ReactiveCommand<Unit, Unit> GoBackCommand { get; }
    public DataGrid Table { get; } = new ();
    /// <summary>
    /// One row per sample index: row[0] is the time in seconds and row[j + 1] is archive j's value
    /// at that index.
    /// </summary>
    private readonly double[][] _rows;

    public ArchiveViewModel(IList<ArchiveData> archives, uint intervalMs, Action goBackCallback)
    {
        GoBackCommand = ReactiveCommand.Create(goBackCallback);
        Archives = archives;

        // With no archives, the table, chart and rows stay empty.
        if (archives.Count == 0)
        {
            return;
        }

        // Time in seconds for each sample. i is cast to double before multiplying, so the product
        // cannot overflow as uint. For example, intervalMs 250 and i 4 give 1.0.
        double[] xs = Enumerable.Range(0, Archives[0].Values.Length)
            .Select(i => (double)i * intervalMs / 1000).ToArray();

        // The row count comes from the first archive, so every other archive must hold at least
        // that many values.
        _rows = new double[Archives[0].Values.Length][];

        for (int i = 0; i < _rows.Length; i++)
        {
            double[] row = new double[Archives.Count + 1];
            row[0] = xs[i];

            for (int j = 0; j < archives.Count; j++)
            {
                row[j + 1] = archives[j].Values[i];
            }

            _rows[i] = row;
        }

        Table.Classes.Add("SensorsDataGrid");
        Table.ItemsSource = _rows;
        Table.IsReadOnly = true;
        Table.AutoGenerateColumns = false;

        // The time column binds to index 0 through TimeConverter. The sensor columns below bind to
        // indexes 1 onward, matching the row layout.
        Table.Columns.Add(new DataGridTextColumn()
        {
            Header = "Время (" + Settings.TimeFormatString + ")",
            Binding = new Avalonia.Data.Binding("[0]")
            {
                Mode = Avalonia.Data.BindingMode.OneWay, Converter = new TimeConverter()
            }
        });

        for (int i = 0; i < Archives.Count; i++)
        {
            string currentName = SensorConstants.SensorsName[Archives[i].SensorType];

            Table.Columns.Add(new DataGridTextColumn()
            {
                Header = currentName + " (" + Archives[i].Unit + ")",
                Binding = new Avalonia.Data.Binding($"[{i + 1}]") { Mode = Avalonia.Data.BindingMode.OneWay }
            });
        }

        // Sorts the table by time, newest first.
        Table.Columns[0].Sort(ListSortDirection.Descending);

        foreach (ArchiveData archive in archives)
        {
            // All series share the same xs array, so every line uses one time axis.
            ScatterPlot scatter = Plot.Plot.Add.Scatter(xs, archive.Values);
            ArchiveCharts.Add(new ArchiveChart(scatter, archive, Plot));
        }

        Plot.Plot
            .XLabel(@$"Время [{Settings.TimeFormatString}]");
        // Tick labels use the same seconds-to-text formatting as the tooltip and the table.
        Plot.Plot.Axes.Bottom.TickGenerator = new NumericAutomatic { LabelFormatter = TimeConverter.SecondsToString };
        Plot.Plot.Title(string.Empty);
        // Created once and kept hidden. Clicks then only move it and change its text.
        _tracker = Plot.Plot.Add.Tooltip(0, 0, " ", 0, 0);
        _tracker.IsVisible = false;
        Plot.PointerReleased += (_, e) => OnMouseClick(e);
    }

    public ArchiveViewModel()
    {
    }

    /// <summary>
    /// For each visible series, GetNearestX finds the point closest in x to the click. The
    /// straight-line distance to that point is measured in axis units, and the closest series wins.
    /// </summary>
    private void OnMouseClick(Avalonia.Input.PointerEventArgs e)
    {
        _tracker.IsVisible = true;

        (double x1, double y1) = Plot.GetMouseCoordinates(e);

        Point mousePosition = new Point(x1, y1);
        int nearestPointIndex = -1;
        double nearestPointDistance = double.PositiveInfinity;
        Point? nearestPoint = null;

        for (int i = 0; i < ArchiveCharts.Count; i++)
        {
            ScatterPlot scatter = ArchiveCharts[i].Scatter;
            if (!scatter.IsVisible)
            {
                continue;
            }

            (double x2, double y2, _) = scatter.GetNearestX(new(x1, y1), Plot.Plot.LastRender, float.PositiveInfinity);
            Point currentPoint = new Point(x2, y2);

            double currentDistance = Point.Distance(mousePosition, currentPoint);

            // Using <= lets a later series win a tie. A distance of exactly 0 cannot be beaten, so
            // the loop stops there.
            if (currentDistance <= nearestPointDistance)
            {
                nearestPointIndex = i;
                nearestPointDistance = currentDistance;
                nearestPoint = currentPoint;

                if (currentDistance == 0)
                {
                    break;
                }
            }
        }

        if (nearestPointIndex == -1)
        {
            return;
        }

        ArchiveChart currentData = ArchiveCharts[nearestPointIndex];

        _tracker.TipLocation = new(x1, y1);
        _tracker.LabelLocation = new(x1, y1);
        // Three lines of text: sensor name, value with unit, then the time formatted as on the
        // axis.
        _tracker.LabelText = currentData.SensorName + "\n"
                         + $"{nearestPoint!.Value.Y} {currentData.Unit}" + "\nt: " + TimeConverter.SecondsToString(nearestPoint.Value.X);

        Plot.Refresh();
    }

    /// <summary>
    /// Fits the axes to all the data again and redraws.
    /// </summary>
    public void ResetZoom()
    {
        Plot.Plot.Axes.AutoScale();
        Plot.Refresh();
    }


    public void Save()
    {
        if (MeasureGraphics == MeasureGraphicsEnum.Graphics)
        {
            Plot.SavePlot();
            return;
        }

        // Headers are taken in column order, time first, so they line up with the columns of
        // _rows.
        string[] headers = Table.Columns.Select(c => (string)c.Header!).ToArray();
        TableExporter.SaveToExcel(headers, _rows);
    }
}
