using Morph.Media;

namespace Morph.Core;

/// <summary>A saved target, like "Make a Spotify audio file".</summary>
public sealed class Preset
{
    /// <summary>
    /// Id identifies the saved row; BuiltIn marks recipes that ship with the program rather than
    /// ones the user made.
    /// </summary>
    public long Id;
    public string Name = "";
    /// <summary>
    /// Starts as an empty target so that a new preset never holds a null.
    /// </summary>
    public Target Target = new();
    public bool BuiltIn;

    /// <summary>Whether the picker offers it.</summary>
    public bool Pinned;
}
