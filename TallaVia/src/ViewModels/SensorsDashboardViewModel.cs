/*
 * Runs the measurement screen for a set of sensors: it builds a plot for each sensor with an
 * enabled range, joins the pack sensors into one combined plot when there are any, and adds a
 * timestamped row of the plots' latest values to a table every 250 ms. Only the selected single
 * plot or the pack plot is played; SelectSensorPlot and OpenSensorsPackPlot swap the active one,
 * and IsPaused halts them all. A second timer pauses everything once the configured experiment
 * time has passed. GoToMainMenu, after the user confirms, stops the plots and timers before
 * handing control back through the menu callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using ReactiveUI;
using ScottPlot.Avalonia;
using TallaVia.Helpers;
using TallaVia.Helpers.Extensions;
using TallaVia.Models;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;

namespace TallaVia.ViewModels;

public class SensorsDashboardViewModel : ViewModelBase
{
    public SensorPlot[] SensorPlots { get; }

    private bool _isPaused;
    /// <summary>
    /// Pausing stops every plot and the pack plot; resuming plays only the selected plot, or the
    /// pack plot when none is selected, and afterwards each plot redraws.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            this.RaiseAndSetIfChanged(ref _isPaused, value);
            if (value)
            {
                foreach (var plot in SensorPlots) plot.Pause();
                SensorsPackPlot?.Pause();    
            }
            else
            {
                if (SelectedSensorPlot is not null) SelectedSensorPlot?.Play();
                else SensorsPackPlot?.Play();
            }

            foreach (var plot in SensorPlots)
            {
                plot.Update();
                SensorsPackPlot?.Update();
            }
        }
    }

    private MeasureGraphicsEnum _measureGraphics;
    /// <summary>
    /// Private mode switch; it also raises Title and MeasureGraphicsToggle, since both are computed
    /// from it.
    /// </summary>
    private MeasureGraphicsEnum MeasureGraphics
    {
        get => _measureGraphics;
        set
        {
            this.RaiseAndSetIfChanged(ref _measureGraphics, value);
            this.RaisePropertyChanged(nameof(Title));
            this.RaisePropertyChanged(nameof(MeasureGraphicsToggle));
        }
    }

    /// <summary>
    /// True means Graphics; false means Measure.
    /// </summary>
    public bool MeasureGraphicsToggle
    {
        get => MeasureGraphics == MeasureGraphicsEnum.Graphics;
        set => MeasureGraphics = value ? MeasureGraphicsEnum.Graphics : MeasureGraphicsEnum.Measure;
    }

    private SensorPlot? _selectedSensorPlot;
    public SensorPlot? SelectedSensorPlot
    {
        get => _selectedSensorPlot;
        private set => this.RaiseAndSetIfChanged(ref _selectedSensorPlot, value);
    }
    
    public string Title => _measureGraphics == MeasureGraphicsEnum.Graphics ? "Графики" : "Измерения";

    public DataGrid Table { get; }

    private AvaPlot? _plot;
    public AvaPlot? Plot
    {
        get => _plot;
        set => this.RaiseAndSetIfChanged(ref _plot, value);
    }
    
    public void Save()
    {
        // In Graphics mode the current plot is saved; otherwise the table headers and all rows are
        // exported to Excel.
        if (MeasureGraphics == MeasureGraphicsEnum.Graphics)
        {
            Plot.SavePlot();
        }
            
        else
        {
            var headers = Table.Columns.Select(c => (string)c.Header).ToArray();
            TableExporter.SaveToExcel(headers, _dataSource.ToArray());
        }
    }
    
    public MultiSensorPlot? SensorsPackPlot { get; }
    
    public bool HasSensorsPackPlot => SensorsPackPlot is not null;

    /// <summary>
    /// Each row holds elapsed seconds at index 0, then the last value of each SensorPlot in array
    /// order, matching the column bindings [0], [1] and so on.
    /// </summary>
    private readonly ObservableCollection<double[]> _dataSource;
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DateTime _startTime = DateTime.Now;
    private Action OpenMainMenu;
    private readonly IDisposable _experimentTimer;

    /// <summary>
    /// Design-time setup over the test sensors, with a menu callback that does nothing.
    /// </summary>
    public SensorsDashboardViewModel() : this(Sensor.TestSensors, () => {})
    {
    }
    
    public SensorsDashboardViewModel(IList<Sensor> sensors, Action openMainMenu)
    {
        OpenMainMenu = openMainMenu;

        // Sensors whose range equals PlotRange.Disabled get no plot and no table column; each plot
        // is paused before it is started, and only selection plays it later.
        SensorPlots = sensors.Where(s => !s.SelectedRange.Equals(PlotRange.Disabled)).Select(sensor =>
        {
            var sensorPlot = new SensorPlot(sensor);
            sensorPlot.Pause();
            sensorPlot.Start();
            return sensorPlot;
        }).ToArray();
        
        // Pack plots are the plots whose sensor is InPack and not Disabled; when there are any,
        // the pack plot is shown and marked selected first.
        var plotsInPack = SensorPlots.Where(sp => sp.Sensor.InPack && !sp.Sensor.Disabled).ToArray();
        if (plotsInPack.Length != 0)
        {
            SensorsPackPlot = new MultiSensorPlot(plotsInPack);
            Plot = SensorsPackPlot.Plot;
            SensorsPackPlot.Start();
            SensorsPackPlot.IsSelected = true;
        }
        else
        {
            // SelectSensorPlot switches to Graphics, so Measure must be set after it to open this
            // case on the table.
            SelectSensorPlot(SensorPlots[0]);
            MeasureGraphics = MeasureGraphicsEnum.Measure;
        }

        Table = new DataGrid();
        Table.Classes.Add("SensorsDataGrid");
        _dataSource = new ObservableCollection<double[]>();
        Table.CanUserReorderColumns = false;
        // The time column reads index 0 through TimeConverter, and its header carries
        // Settings.TimeFormatString.
        var timeColumn = new DataGridTextColumn()
        {
            Header = $"Время ({Settings.TimeFormatString})", Binding = new Binding("[0]")
            {
                Mode = BindingMode.OneWay, Converter = new TimeConverter() 
            }
        };
        Table.Columns.Add(timeColumn);
        // Column i + 1 binds index i + 1 because index 0 holds the time.
        for (int i = 0; i < SensorPlots.Length; i++)
        {
            Table.Columns.Add(new DataGridTextColumn()
            {
                Header = $"{SensorPlots[i].Sensor.Name} ({SensorPlots[i].Sensor.Unit})",
                Binding = new Binding($"[{i + 1}]"){Mode = BindingMode.OneWay}
            });
        }
        
        // Turned off so the grid shows only the columns built above.
        Table.AutoGenerateColumns = false;
        Table.ItemsSource = _dataSource;

        // A DispatcherTimer ticks on the UI thread, so the grid and its rows can be changed here
        // directly.
        _updateTimer.Tick += (_, _) => UpdateDataGrid();
        _updateTimer.Start();

        // The experiment pauses after ExperimentTime × Multiplier seconds. For example, 5 with a
        // multiplier of 60 gives 300 s. The timer fires on a pool thread, so the pause is posted
        // to the UI thread, which owns the plots.
        _experimentTimer = Observable
            .Timer(TimeSpan.FromSeconds(Settings.ExperimentTime * Settings.TimeUnit.Multiplier))
            .Subscribe(_ => Dispatcher.UIThread.Post(() => IsPaused = true));
    }

    private void UpdateDataGrid()
    {
        // No row is added while paused or while every plot's last value is NaN.
        if (IsPaused || SensorPlots.All(plot => plot.LastValueIsNaN))
            return;
        
        try
        {
            // Elapsed time is rounded to two decimals; 12.3456 s becomes 12.35.
            var time = Math.Round((DateTime.Now - _startTime).TotalSeconds, 2);
            var measures = SensorPlots.Select(measure => measure.LastValue).ToArray();
            var dataToAdd = new[] { time }.Concat(measures);
            _dataSource.Add(dataToAdd.ToArray());
            // Sorting by time, descending, puts the newest row at the top.
            Table.Columns[0].Sort(ListSortDirection.Descending);
        }
        catch
        {
            // Any failure while adding a row pauses the whole experiment instead of throwing from
            // the timer.
            IsPaused = true;
        }
    }

    /// <summary>
    /// The previous selection is paused and unmarked, and the new plot plays unless the dashboard
    /// is paused; a non-null choice also pauses and unmarks the pack plot, while null clears the
    /// selection and Plot.
    /// </summary>
    public void SelectSensorPlot(SensorPlot? sensorPlot)
    {
        if (SelectedSensorPlot is not null)
        {
            SelectedSensorPlot.Pause();
            SelectedSensorPlot.IsSelected = false;
        }

        if (!_isPaused) sensorPlot?.Play();

        if (sensorPlot is not null && SensorsPackPlot is not null)
        {
            SensorsPackPlot.Pause();
            SensorsPackPlot.IsSelected = false;
        }
            
        Plot = sensorPlot?.Plot;
        MeasureGraphics = MeasureGraphicsEnum.Graphics;
        SelectedSensorPlot = sensorPlot;
        if (SelectedSensorPlot is not null) SelectedSensorPlot.IsSelected = true;
    }

    /// <summary>
    /// Clears the single-plot selection, shows the pack plot, and plays it and marks it selected
    /// only when not paused.
    /// </summary>
    public void OpenSensorsPackPlot()
    {
        SelectSensorPlot(null);
        Plot = SensorsPackPlot!.Plot;
        if (IsPaused || SensorsPackPlot is null) return;
        SensorsPackPlot.Play();
        SensorsPackPlot.IsSelected = true;
    }

    /// <summary>
    /// Affects only a selected single plot; with the pack plot shown nothing happens.
    /// </summary>
    public void ResetZoom()
    {
        SelectedSensorPlot?.ResetZoom();
    }

    public void ZoomIn()
    {
        ProcessEvent(true);
    }
    
    public void ZoomOut()
    {
        ProcessEvent(false);
    }

    /// <summary>
    /// ZoomIn passes true and ZoomOut false.
    /// </summary>
    public void ProcessEvent(bool scrolledUp)
    {
        // ScottPlot 4's defaults: a zoom fraction of 0.15, and nothing locks the horizontal axis.
        var config = new { ScrollWheelZoomFraction = 0.15, LockHorizontalAxis = false, LockVerticalAxis = Plot!.IsVerticalAxisLocked() };
        double fraction = 1 + (config.ScrollWheelZoomFraction);

        // With the 0.15 fraction, scrolledUp gives a factor of 1.15 on each axis and otherwise
        // 0.85; a locked vertical axis keeps its factor at 1.
        double hFrac = scrolledUp ? fraction : 1 - config.ScrollWheelZoomFraction;
        double vFrac = scrolledUp ? fraction : 1 - config.ScrollWheelZoomFraction;

        if (config.LockHorizontalAxis)
            hFrac = 1;
        if (config.LockVerticalAxis)
            vFrac = 1;

        // The zoom is centred on the current view of the primary axes.
        Plot.Plot.Axes.Zoom(hFrac, vFrac);
        Plot.Refresh();
    }

    /// <summary>
    /// If the user declines the prompt, nothing is stopped and the dashboard stays open.
    /// </summary>
    public async Task GoToMainMenu()
    {
        if (!await MessageBoxProvider.PromptMessage("**Выход из режима измерения** \r\n\r\n" +
                "## Вы уверены что хотите завершить эксперимент?\r\n"
                + "## **Внимание!** Все несохраненные данные будут потеряны!",
                "Выход из режима измерения"))
            return;
        
        foreach (var plot in SensorPlots)
            plot.Stop();
        SensorsPackPlot?.Stop();
        // Disposing the experiment timer stops it from pausing the dashboard after it has been
        // left.
        _experimentTimer.Dispose();
        _updateTimer.Stop();
        OpenMainMenu.Invoke();
    }
}

/// <summary>
/// Display mode of the dashboard; the shown code compares it only with Graphics, treating any other
/// value as Measure.
/// </summary>
[Flags]
public enum MeasureGraphicsEnum
{
    Measure,
    Graphics,
    Both = Measure | Graphics
}
