namespace Morph.Media;

/// <summary>What a stream is. Cover art is a picture stream kept apart from the real video.</summary>
public enum Kind { Video, Audio, Subtitle, Cover, Other }
