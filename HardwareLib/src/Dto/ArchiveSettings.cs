using HardwareLib.Enums;
using ReactiveUI;

namespace HardwareLib.Dto;

/// <summary>
/// Archive state as the unit reports it, and the settings StartRecording sends. ArchiveStatus and
/// LoggingInterval raise change notifications; a new object starts with the first interval.
/// </summary>
public class ArchiveSettings : ReactiveObject
{
    private LoggingInterval _loggingInterval = LoggingInterval.Intervals[0];
    private ArchiveStatus _archiveStatus;

    public LoggingInterval LoggingInterval
    {
        get => _loggingInterval;
        set => this.RaiseAndSetIfChanged(ref _loggingInterval, value);
    }

    public byte RecordsCount { get; set; }

    public DateTime StartRecordDate { get; set; }

    public ArchiveStatus ArchiveStatus
    {
        get => _archiveStatus;
        set => this.RaiseAndSetIfChanged(ref _archiveStatus, value);
    }
}
