namespace HardwareLib.Dto;

/// <summary>
/// A logging interval the unit accepts. The archive info reply is matched against Intervals by
/// IntervalMiliseconds, so the same instances come back.
/// </summary>
public class LoggingInterval
{
    public static readonly IList<LoggingInterval> Intervals = new List<LoggingInterval>
    {
        new("1 сек.", 1000),
        new("5 сек.", 5000),
        new("10 сек.", 10000),
        new("30 сек.", 30000),
        new("1 мин.", 60000),
        new("5 мин.", 300000),
        new("10 мин.", 600000),
        new("30 мин.", 1800000),
        new("1 ч.", 3600000),
    };

    public string Name { get; }
    public uint IntervalMiliseconds { get; }

    private LoggingInterval(string name, uint intervalMiliseconds)
    {
        Name = name;
        IntervalMiliseconds = intervalMiliseconds;
    }

    public override string ToString() => Name;
}
