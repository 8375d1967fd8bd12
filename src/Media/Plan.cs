namespace Morph.Media;

/// <summary>Where a job in the queue stands.</summary>
public enum JobState { Waiting, Running, Paused, Done, Failed, Skipped, Cancelled }

/// <summary>What becomes of one track: copied bit for bit, or made again.</summary>
public enum Act { Copy, Encode }

/// <summary>
/// The whole of a plan in one word: every track copied (the file only re-wrapped), only sound
/// made, the picture made, or nothing to be done.
/// </summary>
public enum PlanKind { Instant, Partial, Reencode, Refused }

/// <summary>What becomes of one track of the file.</summary>
public sealed class StreamPlan
{
    public required StreamInfo Src;
    public Act Act;
    /// <summary>The codec family written: the source's own when it is copied.</summary>
    public string Family = "";
    /// <summary>The ffmpeg encoder, when it is encoded.</summary>
    public string Encoder = "";
    public bool KeepHdr;
    /// <summary>The channel count written.</summary>
    public int Channels;
    /// <summary>The soundtrack players start with.</summary>
    public bool Default;
}

/// <summary>What one file becomes, track by track, and why: decided before anything starts.</summary>
public sealed class Plan
{
    public required MediaFile File;
    public required Target Target;
    public PlanKind Kind;
    public string Refusal = "";
    public string Headline = "";
    public string ShortKind = "";
    public List<string> Lines = new();
    public List<string> Notes = new();
    public StreamPlan? Video;
    public List<StreamPlan> Audio = new();
    public List<StreamPlan> Subs = new();
    public StreamPlan? Cover;
    /// <summary>The subtitle track drawn into the picture.</summary>
    public StreamInfo? BurnSub;
    /// <summary>The part kept, in seconds; a clean cut's start may move to a keyframe.</summary>
    public double Start;
    public double End;
    public bool CleanCut;

    /// <summary>How long the result should be: from Start to End, or to the end of the file.</summary>
    public double ExpectedDuration => Math.Max(0, (End > 0 ? End : File.Duration) - Start);
}
