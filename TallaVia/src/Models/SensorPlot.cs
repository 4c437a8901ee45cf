/*
 * Records one sensor's readings in two parallel lists and draws them as a scatter on its own
 * AvaPlot. A value timer samples Sensor.LastValue every Sensor.PlotInterval and appends it with
 * the elapsed time. A separate 30 fps timer redraws, and the scatter's MaxRenderIndex sets how
 * many samples are drawn. Pausing freezes that index and stops redraws while samples keep
 * arriving; after Play, the next sample moves the index up again. Moving the pointer shows the
 * nearest sample in a tooltip.
 */
using System.Collections.Generic;
using System;
using Color = ScottPlot.Colors;
using System.Linq;
using Avalonia.Input;
using Avalonia.Threading;
using ReactiveUI;
using ScottPlot;
using ScottPlot.Interactivity.UserActionResponses;
using ScottPlot.TickGenerators;
using TallaVia.Helpers;
using TallaVia.Helpers.Extensions;
using TallaVia.Models.Sensors.Base;
using ScatterPlot = ScottPlot.Plottables.Scatter;
using Tooltip = ScottPlot.Plottables.Tooltip;


namespace TallaVia.Models;

public class SensorPlot : ReactiveObject
{
	private const int FramesPerSecond = 30;
	private const int InitialCapacity = 64;

	private readonly DateTime _startTime;

	/// <summary>
	/// Parallel lists: _time[i], in seconds since construction, pairs with _values[i]. Times only
	/// grow, which the binary search in GetPointNearestX relies on.
	/// </summary>
	private readonly List<double> _time;
	private readonly List<double> _values;

	private readonly ScatterPlot _lineChart;
	private readonly Tooltip _tracker;

	private readonly PlotFollowingManager _plotFollowingManager;

	private readonly DispatcherTimer _updateTimer = new()
	{
		Interval = TimeSpan.FromSeconds(1.0 / FramesPerSecond)
	};

	private readonly DispatcherTimer _updateValueTimer;

	private double _maxLimit;
	private double _minLimit;

	private bool _isFixed;
	private bool _isPaused;
	private bool _isSelected;


	public readonly ScottPlot.Avalonia.AvaPlot Plot;

	public double MaxLimit
	{
		get => _maxLimit;
		set => this.RaiseAndSetIfChanged(ref _maxLimit, value);
	}

	public double MinLimit
	{
		get => _minLimit;
		set => this.RaiseAndSetIfChanged(ref _minLimit, value);
	}

	/// <summary>
	/// The lock is applied on every set, even when the value does not change.
	/// </summary>
	public bool IsFixed
	{
		get => _isFixed;
		set
		{
			this.RaiseAndSetIfChanged(ref _isFixed, value);
			Plot.LockVerticalAxis(value);
		}
	}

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

	public Sensor Sensor { get; }

	public SensorPlot(Sensor sensor)
	{
		_time = new List<double>(InitialCapacity);
		_values = new List<double>(InitialCapacity);

		Sensor = sensor;
		_startTime = DateTime.Now;

		Plot = new ScottPlot.Avalonia.AvaPlot();

		Plot.UserInputProcessor.UserActionResponses.RemoveAll(r => r is SingleClickContextMenu);

		// Добавляем точки в массив
		_time.Add(0);
		// Together with the 0 added above, this seeds one sample at time 0. The lists are
		// therefore never empty, and the line starts at the origin of the time axis.
		_values.Add(sensor.LastValue);

		// Create the line chart
		_lineChart = Plot.Plot.Add.Scatter(_time, _values);
		_lineChart.MarkerSize = (float)Sensor.MarkerSize;
		_lineChart.MarkerColor = Sensor.MarkerColor.ToColor();
		_lineChart.LineWidth = Sensor.LineSize;
		_lineChart.LineColor = Sensor.LineColor.ToColor();

		// Line hides the markers and Dots hides the line; any other format keeps both.
		switch (Settings.ChartFormat)
		{
			case ChartFormat.Line:
				_lineChart.MarkerColor = Color.Transparent;
				break;
			case ChartFormat.Dots:
				_lineChart.LineColor = Color.Transparent;
				break;
		}

		_tracker = Plot.Plot.Add.Tooltip(10, 10, ".", 10, 10);
		_tracker.IsVisible = false;

		Plot.Plot.XLabel($"Время [ {Settings.TimeFormatString} ]");

		Plot.Plot.Axes.Bottom.TickGenerator = new NumericAutomatic { LabelFormatter = TimeConverter.SecondsToString };

		Plot.Plot.YLabel(sensor.Name + " [" + sensor.Unit + "]");

		Plot.PointerMoved += OnMouseMove;

		Plot.PointerExited += (_, _) => { _tracker.IsVisible = false; };

		Plot.PointerEntered += (_, _) => { _tracker.IsVisible = true; };


		// Set default limits
		Plot.Plot.Axes.SetLimitsX(-Settings.ExperimentTime / 2, Settings.ExperimentTime / 2);
		// Wheel zoom is removed from this single plot but kept on the combined plot.
		Plot.UserInputProcessor.UserActionResponses.RemoveAll(r => r is MouseWheelZoom);

		// The limits are set before ResetZoom and ApplyYAxisLimits, which both read them.
		// ApplyYAxisLimits then resets the view once more.
		MinLimit = sensor.SelectedRange.Min;
		MaxLimit = sensor.SelectedRange.Max;
		ResetZoom();
		ApplyYAxisLimits();

		// Прописаный метод отрисовки графика
		// Запускается с помощью таймера Avalonia
		_updateTimer.Tick += (_, _) => { Update(); };

		_plotFollowingManager = new PlotFollowingManager(Plot, FramesPerSecond);

		// Запускаем в цикле добавление новых точек
		// Период взаимодействия с графиком - Sensor.Plotinterval 
		_updateValueTimer = new DispatcherTimer(DispatcherPriority.Render)
		{
			Interval = TimeSpan.FromMilliseconds(sensor.PlotInterval)
		};
		// The timer runs at Render priority and stores one sample per tick. With a PlotInterval of
		// 100, that is about 10 points a second, whatever the sensor's own rate.
		_updateValueTimer.Tick += (_, _) => { AddValue(sensor.LastValue); };
	}

	public void Update()
	{
		if (IsPaused)
			return;

		Plot.Refresh();
	}

	public void Start()
	{
		// Запускаем таймер отрисовки
		_updateTimer.Start();

		// Запускаем таймер отображения данных
		_updateValueTimer.Start();

		// Запускаем таймер считывания данных с датчика
		Sensor.Start();

		_plotFollowingManager.Start();
	}

	public void Stop()
	{
		// Останавливаем таймер отрисовки
		_updateTimer.Stop();

		// Останавливаем запись датчика
		Sensor.Stop();

		// Останавливаем таймер отображения данных
		_updateValueTimer.Stop();

		_plotFollowingManager.Stop();
	}

	public void Pause()
	{
		_plotFollowingManager.Pause();
		_tracker.IsVisible = false;

		// Runs before the index is frozen, so the paused frame includes every sample gathered up
		// to this call.
		UpdateLineChart();

		_plotFollowingManager.UpdateAxisLimits();

		// Drawn once more before IsPaused stops Update from rendering.
		Update();
		IsPaused = true;
	}

	public void Play()
	{
		IsPaused = false;
		_plotFollowingManager.Play();
	}


	private void AddValue(double value)
	{
		// NaN and infinities are skipped and flagged; a reading of exactly 0 is kept.
		LastValueIsNaN = !double.IsFinite(value);

		if (LastValueIsNaN)
			return;

		// Time counts from construction, not from Start. If the plot is started 5 s after
		// construction, a first tick 0.1 s later is stored at 5.1 and joined to the seed at 0.
		var timeSpan = DateTime.Now - _startTime;

		_time.Add(timeSpan.TotalSeconds);
		_values.Add(value);

		// While paused, the sample is stored but the drawn count stays frozen.
		if (!IsPaused)
			UpdateLineChart();
	}

	public void UpdateLineChart()
	{
		// The chart reads both lists in place and draws the samples up to the last one added before
		// this call.
		_lineChart.MaxRenderIndex = _time.Count - 1;
	}

	public void AddLineChartToPlot(Plot plot)
	{
		plot.Add.Plottable(new ScatterPlot(_lineChart.Data) { LineStyle = _lineChart.LineStyle, MarkerStyle = _lineChart.MarkerStyle });
	}

	/// <summary>
	/// Returns arrays built by ToArray, so callers can keep them while the lists grow.
	/// </summary>
	public (double[] time, double[] values) GetData()
	{
		return (_time.ToArray(), _values.ToArray());
	}

	public (double time, double value) GetData(int index)
	{
		return (_time[index], _values[index]);
	}

	/// <summary>
	/// Takes the first sample at or after the pivot, clamped to the last one. With times 0, 0.5 and
	/// 1.0, pivot 0.7 gives index 2 (time 1.0), pivot 5 gives index 2 and pivot -1 gives index 0;
	/// an exact match returns that sample.
	/// </summary>
	public Point GetPointNearestX(double timePivot)
	{
		if (_time.Count < 1)
			return new Point(0, 0);

		var index = _time.BinarySearch(timePivot);

		if (index < 0)
			index = ~index;

		index = Math.Clamp(index, 0, _time.Count - 1);

		return new Point(_time[index], _values[index]);
	}


	/// <summary>
	/// The last stored value, which is the seed or the latest sample AddValue kept. Later
	/// non-finite readings are skipped, so it can differ from Sensor.LastValue.
	/// </summary>
	public double LastValue => _values.Last();
	public bool LastValueIsNaN { get; private set; }

	private void OnMouseMove(object? sender, PointerEventArgs e)
	{
		var mouseCoordinates = Plot.GetMouseCoordinates(e);

		// The index comes from the chart's possibly older view. The lists only grow, so the index
		// stays valid for GetData.
		var (pointX, pointY, index) = _lineChart.GetNearestX(new(mouseCoordinates.x, mouseCoordinates.y), Plot.Plot.LastRender, float.PositiveInfinity);

		var (time, value) = GetData(index);

		// Unlike the combined plot, the tooltip sits on the sample rather than at the pointer.
		_tracker.TipLocation = new(pointX, pointY);
		_tracker.LabelLocation = new(pointX, pointY);
		_tracker.LabelText = $"{Sensor.Name}" +
		                 $"\n{value} {Sensor.Unit}" +
		                 "\nt: " + TimeConverter.SecondsToString(time);

		if (IsPaused)
			Plot.Refresh();
	}

	public void ResetZoom()
	{
		// Get X last time
		var timeNow = _time.LastOrDefault();
		if (_time.Count < 1)
			timeNow = 0;

		// Follows the last sample time: a last time of 120 with ExperimentTime 60 gives X from 90
		// to 123.
		Plot.Plot.Axes.SetLimits(
			timeNow - Settings.ExperimentTime / 2,
			timeNow + 3,
			MinLimit,
			MaxLimit
		);
	}

	public void ApplyYAxisLimits()
	{
		Plot.Plot.SetOuterViewLimits(
			double.NegativeInfinity,
			double.PositiveInfinity,
			MinLimit,
			MaxLimit
		);

		// Resets the view so it fits inside the new bounds.
		ResetZoom();
	}
}
