/*
 * Shows several sensor plots on one shared AvaPlot, with one scatter added per sensor. A 30 fps
 * timer calls Update, which raises each sensor's drawn sample count and redraws. Start and Stop
 * drive only this timer and the axis-following manager, so data grows only while each SensorPlot's
 * own timers run. Pause draws one last frame and then sets IsPaused, which Update checks. A
 * pointer release picks the sensor whose sample lies closest to the click and writes that sample
 * into a shared tooltip.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Linq;
using Avalonia.Input;
using Avalonia.Threading;
using DynamicData;
using ReactiveUI;
using ScottPlot.Interactivity.UserActionResponses;
using ScottPlot.TickGenerators;
using Tooltip = ScottPlot.Plottables.Tooltip;
using TallaVia.Helpers;
using TallaVia.Helpers.Extensions;

namespace TallaVia.Models;

public class MultiSensorPlot : ReactiveObject
{
    /// <summary>
    /// At 30 the timer interval is 1/30 s, about 33 ms, and the following manager gets the same
    /// rate.
    /// </summary>
    private const int FramesPerSecond = 30;
    
    private readonly Tooltip? _tracker;
    private readonly PlotFollowingManager _plotFollowingManager;
    
    private bool _isPaused;
    private bool _isSelected;

    /// <summary>
    /// Set at construction. ResetZoom measures the current time from here, not from the sensor
    /// plots' own start times.
    /// </summary>
    private DateTime _startTime;

    private readonly DispatcherTimer _updateTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1.0/FramesPerSecond)
    };
    
    public readonly ScottPlot.Avalonia.AvaPlot Plot;
    
    
    
    public bool IsPaused
    {
        get => _isPaused;
        set => this.RaiseAndSetIfChanged(ref _isPaused, value);
    }
    
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
    
    public double MaxLimit { get; set; }
    public double MinLimit { get; set; }
    
    public bool IsFixed { get; set; }

    public IEnumerable<SensorPlot> SensorPlots { get; }
    
    /// <summary>
    /// Charts are added only for the sensors in the collection when the constructor runs, while
    /// Update walks the collection on every tick.
    /// </summary>
    public MultiSensorPlot(ICollection<SensorPlot> sensorPlots)
    {
        _startTime = DateTime.Now;
        
        SensorPlots = sensorPlots;

        
        Plot = new ScottPlot.Avalonia.AvaPlot();
        
        Plot.UserInputProcessor.UserActionResponses.RemoveAll(r => r is SingleClickContextMenu);
        
        foreach (var sensorPlot in sensorPlots)
        {
            // A scatter over the sensor's own data source and styles is added, so this plot and the
            // sensor's own plot draw the same chart and see the same data.
            sensorPlot.AddLineChartToPlot(Plot.Plot);
        }
        
        _tracker = Plot.Plot.Add.Tooltip(10, 10, ".", 10, 10);
        _tracker.IsVisible = false;
        
        Plot.Plot.XLabel($"Время [{Settings.TimeFormatString}]");


        Plot.Plot.Axes.Bottom.TickGenerator = new NumericAutomatic { LabelFormatter = TimeConverter.SecondsToString };
        
        Plot.PointerReleased += OnMouseClick;

        Plot.PointerExited += (_, _) =>
        {
            if (_tracker != null)
                _tracker.IsVisible = false;
        };

        Plot.PointerEntered += (_, _) =>
        {
            if (_tracker != null)
                _tracker.IsVisible = true;
        };
        
        // Set default limits
        Plot.Plot.Axes.SetLimitsX(-Settings.ExperimentTime / 2 ,Settings.ExperimentTime / 2);
        // The Y range spans every sensor's selected range: ranges -2..2 and 0..200 give limits -2
        // and 200.
        MinLimit = sensorPlots.Min(s => s.Sensor.SelectedRange.Min);
        MaxLimit = sensorPlots.Max(s => s.Sensor.SelectedRange.Max);
        ResetZoom();

        _plotFollowingManager = new PlotFollowingManager(Plot, FramesPerSecond);
        
        
        // Прописаный метод отрисовки графика
        // Запускается с помощью таймера Avalonia
        _updateTimer.Tick += (_, _) =>
        {
            Update();
        };
    }

    public void Update()
    {
        if (IsPaused)
            return;
        
        foreach (var sensorPlot in SensorPlots)
        {
            sensorPlot.UpdateLineChart();
        }
        
        Plot.Refresh();
    }

    public void Start()
    {
        _updateTimer.Start();
        
        _plotFollowingManager.Start();
    }

    public void Stop()
    {
        // Останавливаем таймер отрисовки
        _updateTimer.Stop();
        
        _plotFollowingManager.Stop();
    }

    public void Pause()
    {
        _plotFollowingManager.Pause();
        
        if (_tracker != null)
            _tracker.IsVisible = false;
        
        _plotFollowingManager.UpdateAxisLimits();
        // Drawn once more before IsPaused stops Update from rendering.
        Update();
        IsPaused = true;
    }
    
    /// <summary>
    /// IsPaused is cleared first, so the next timer tick advances every chart to all the samples
    /// gathered during the pause.
    /// </summary>
    public void Play()
    {
        IsPaused = false;
        _plotFollowingManager.Play();
    }
    
    
    /// <summary>
    /// Runs on any pointer release. Distance is in axis units, so seconds and value units weigh
    /// alike. A click at (10, 5) with samples (10.2, 5) and (10.1, 8) gives 0.2 and about 3.0, so
    /// the first sensor wins. Ties go to the later sensor, since only a larger distance is skipped,
    /// and a distance of 0 ends the search.
    /// </summary>
    private void OnMouseClick(object? sender, PointerEventArgs e)
    {
        var (x, y) = Plot.GetMouseCoordinates(e);

        var currentPoint = new Point(x, y);
        
        SensorPlot? nearestSensor = null;
        var shortestDistance = double.PositiveInfinity;
        
        foreach (var sensorPlot in SensorPlots)
        {
            var sensorPoint = sensorPlot.GetPointNearestX(x);
            var distance = Point.Distance(currentPoint, sensorPoint);
            
            if (distance > shortestDistance)
                continue;
            
            nearestSensor = sensorPlot;
            shortestDistance = distance;

            if (shortestDistance == 0)
                break;
        }

        if (nearestSensor == null)
            return;

        // The sample is looked up again for the label text, while the tooltip itself is placed at
        // the click, not at the sample.
        var (pointX, pointY) = nearestSensor.GetPointNearestX(x);
        
        _tracker.TipLocation = new(x, y);
        _tracker.LabelLocation = new(x, y);
        _tracker.LabelText = 
            $"{nearestSensor.Sensor.Name}" +
            $"\n{pointY} {nearestSensor.Sensor.Unit}" +
            "\nt: " + TimeConverter.SecondsToString(pointX);

        // The plot refreshes here only while paused; otherwise the draw timer shows the change on
        // its next tick.
        if (IsPaused)
            Plot.Refresh();
    }
    
    /// <summary>
    /// Shows the last half of the experiment time plus 3 s ahead: with ExperimentTime 60 and 100 s
    /// elapsed, X runs from 70 to 103. Y uses MinLimit and MaxLimit.
    /// </summary>
    public void ResetZoom()
    {
        var timeNow = (DateTime.Now - _startTime).TotalSeconds;
        
        Plot.Plot.Axes.SetLimits(
            timeNow - Settings.ExperimentTime / 2,
            timeNow + 3,
            MinLimit,
            MaxLimit
        );
    }

    /// <summary>
    /// Bounds Y to MinLimit..MaxLimit and leaves X unbounded. Unlike the SensorPlot version, this
    /// does not reset the view.
    /// </summary>
    public void ApplyYAxisLimits()
    {
        Plot.Plot.SetOuterViewLimits(
            double.NegativeInfinity,
            double.PositiveInfinity,
            MinLimit,
            MaxLimit
        );
    }

    public void ApplyYAxisFixed()
    {
        // MinLimit, MaxLimit and IsFixed are plain properties here, so these Apply methods must be
        // called after changing them.
        Plot.LockVerticalAxis(IsFixed);
    }
}
