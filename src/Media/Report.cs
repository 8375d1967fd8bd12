namespace Morph.Media;

/// <summary>What "Why won't this play?" found in one file, and the fix where there is one.</summary>
public sealed class Report
{
    public required MediaFile File;
    public string Verdict = "";
    public List<Finding> Findings = new();
    /// <summary>What is in the file, a line a part.</summary>
    public List<string> Inside = new();
    /// <summary>The settings that fix what can be fixed, and what they would do to this file.</summary>
    public Target? Fix;
    public Plan? FixPlan;
}

/// <summary>One thing about a file that commonly causes trouble, under the part it concerns.</summary>
public sealed record Finding(string Area, string What, string Detail, bool Fixable);
