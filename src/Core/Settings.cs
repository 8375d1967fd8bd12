namespace Morph.Core;

/// <summary>Preferences.</summary>
public sealed class Settings
{
    /// <summary>Whether the first-run welcome has been shown.</summary>
    public bool Welcomed { get; set; } = false;

    /// <summary>Overwrite the originals when the tidy-up asks, rather than keep a copy in the basket.</summary>
    public bool ReplaceOriginals { get; set; } = false;

    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";

    /// <summary>Where converted files are written: "beside", "folder" or "ask".</summary>
    public string OutputMode { get; set; } = "beside";

    /// <summary>The folder used when OutputMode is "folder".</summary>
    public string OutputFolder { get; set; } = "";

    /// <summary>Name pattern. {name} is replaced with the source file's own name.</summary>
    public string Pattern { get; set; } = "{name}";

    /// <summary>Let a video card's own encoder do the work.</summary>
    public bool Hardware { get; set; } = true;

    /// <summary>Last save-the-file location, so the next file starts there.</summary>
    public string LastOutputFolder { get; set; } = "";

    /// <summary>Last recipe used.</summary>
    public string LastTarget { get; set; } = "";
}
