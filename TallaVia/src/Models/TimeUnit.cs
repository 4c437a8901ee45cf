/*
 * Names a time unit with its length in seconds (1, 60, 3600); ToString returns the label, so lists
 * show it directly.
 */
namespace TallaVia.Models;

public class TimeUnit
{
    public static TimeUnit[] TimeUnits =
    {
        new("Секунда", 1 ),
        new("Минута", 60 ),
        new("Час", 60 * 60 )
    };
    
    public string Label { get; }
    public int Multiplier { get; }

    public TimeUnit(string label, int multiplier)
    {
        Label = label;
        Multiplier = multiplier;
    }
    
    public override string ToString() => Label;
}
