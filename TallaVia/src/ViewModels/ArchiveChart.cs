/*
 * Pairs one ScottPlot scatter series with the archive data it draws, exposing that data's sensor
 * type, unit and display name along with the series color as a brush-ready Color. It also lets a
 * view switch the series on and off. Switching needs the owning AvaPlot, which is redrawn after
 * each change.
 */
using ScottPlot.Avalonia;
using HardwareLib.Dto;
using HardwareLib.Enums;
using ScatterPlot = ScottPlot.Plottables.Scatter;
using HardwareLib.Constants;
using Avalonia.Media;
using ReactiveUI;
using System.Text.Json.Serialization;
using TallaVia.Helpers.Extensions;

namespace TallaVia.ViewModels
{
    public class ArchiveChart : ReactiveObject
    {
        public ScatterPlot Scatter;

        public ArchiveData ArchiveData;

        public SensorType SensorType => ArchiveData.SensorType;

        public string Unit => ArchiveData.Unit;

        public string SensorName => SensorConstants.SensorsName[ArchiveData.SensorType];

        public Color ChartColor => Scatter.Color.ToColor();

        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Visibility is written to the scatter before the refresh, so the redraw already shows
            // the new state.
            set
            {
                Scatter.IsVisible = value;
                _isEnabled = value;
                _plot.Refresh();
            }
        }

        private bool _isEnabled = true;

        readonly AvaPlot _plot;

        public ArchiveChart(ScatterPlot scatter, ArchiveData archiveData, AvaPlot plot)
        {
            Scatter = scatter;
            ArchiveData = archiveData;
            _plot = plot;
        }
    }
}
