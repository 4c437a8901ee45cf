/*
 * Makes a ScottPlot X axis scroll with real time, in seconds. Each tick of a UI-thread timer moves
 * the visible window forward by the time elapsed since the last tick. When following, the shift
 * starts from the plot's current limits, so the user's zoom width is kept. While paused, the
 * stored window keeps moving but is not applied. Play then moves the view to where following would
 * have reached. Start must be called to begin ticking and to reset the elapsed-time clock.
 */
using System;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;

namespace TallaVia.Helpers;

public class PlotFollowingManager
{
    private readonly DispatcherTimer FollowingTimer;
    
    private double _currentViewMin;
    private double _currentViewMax;
    
    private bool _isPaused;
    
    private DateTime _lastUpdate;
    private readonly AvaPlot _plot;
    
    public PlotFollowingManager(AvaPlot plot, int updatesPerSecond)
    {
        _plot = plot;
        var limits = plot.Plot.Axes.GetLimits();
        _currentViewMin = limits.Left;
        _currentViewMax = limits.Right;
        
        FollowingTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(1d / updatesPerSecond)
        };
        FollowingTimer.Tick += (_, _) =>
        {
            Update();
        };
    }
    
    public void Start()
    {
        _lastUpdate = DateTime.Now;
        FollowingTimer.Start();
    }
    
    public void Stop()
    {
        FollowingTimer.Stop();
    }
    
    public void Play()
    {
        UpdateAxisLimits();
        _isPaused = false;
    }
    
    public void Pause()
    {
        _isPaused = true;
    }

    private void Update()
    {
        // Real elapsed time is used rather than the nominal interval, so late ticks still keep the
        // axis in step with the clock.
        double deltaSeconds = (DateTime.Now - _lastUpdate).TotalSeconds;
        _lastUpdate = DateTime.Now;

        if (_isPaused)
        {
            _currentViewMin += deltaSeconds;
            _currentViewMax += deltaSeconds;
        }
        else
        {
            var max = _plot.Plot.Axes.GetLimits().Right;
            var min = _plot.Plot.Axes.GetLimits().Left;
            
            _currentViewMin = min + deltaSeconds;
            _currentViewMax = max + deltaSeconds;
        }
        if (_isPaused) return;

        UpdateAxisLimits();
    }

    public void UpdateAxisLimits()
    { 
        _plot.Plot.Axes.SetLimitsX(_currentViewMin, _currentViewMax);
    }
}
