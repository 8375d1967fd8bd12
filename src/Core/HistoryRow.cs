/*
 * Holds a plain record of a finished job: its action, input and output, byte sizes before and
 * after, seconds taken, and what was requested.
 */
namespace Morph.Core;

/// <summary>A finished job.</summary>
public sealed class HistoryRow
{
    public long Id;
    public long Ts;
    public string Action = "";
    public string Input = "";
    public string Output = "";
    public long BytesBefore;
    public long BytesAfter;
    public double Seconds;

    // What was asked.
    public string From = "";
    public string To = "";
    public string Kind = "";
    public string Target = "";
}
