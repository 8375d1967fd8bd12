using Morph.Core;

namespace Morph.Media;

/// <summary>One conversion and what became of it.</summary>
public sealed class Job
{
    /// <summary>Its number in the job history.</summary>
    public long Id;

    /// <summary>The file to convert.</summary>
    public required MediaFile Source;

    /// <summary>The container to convert to.</summary>
    public required Target Target;

    /// <summary>What the conversion would do.</summary>
    public Plan Plan;

    /// <summary>True when an existing file of the same name may be written over.</summary>
    public bool Overwrite;

    /// <summary>
    /// True when the original should move to the Recycle Bin once a clean conversion has
    /// been written, with the result taking its name.
    /// </summary>
    public bool ReplaceOriginal;

    /// <summary>True when this job's settings were the user's own rather than a recipe's or the ones remembered.</summary>
    public bool OwnSettings;

    /// <summary>Where it stands.</summary>
    public JobState State;

    /// <summary>How far along it is.</summary>
    public double Progress; // 0..1

    /// <summary>How fast, as a multiple of playing speed.</summary>
    public double Speed;

    /// <summary>How long it still has to go.</summary>
    public TimeSpan Left;

    /// <summary>How long it took.</summary>
    public double Seconds;

    /// <summary>How big the result is.</summary>
    public long OutputSize;

    /// <summary>Where the result went.</summary>
    public string Output = "";

    /// <summary>What it ended as.</summary>
    public string Message = "";

    /// <summary>Files written alongside the result: extracted subtitles.</summary>
    public List<string> Extras = new();
}

/// <summary>How a conversion ended.</summary>
public sealed record Outcome(
    bool Ok,
    string Message,
    string Output = "",
    bool Cancelled = false);
