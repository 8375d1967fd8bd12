namespace Morph.Media;

/// <summary>
/// Loudness figures of a file: integrated loudness (I), true peak (TP),
/// loudness range (LRA), threshold and target offset.
/// </summary>
public sealed record Loudness(string I, string TP, string LRA, string Thresh, string Offset);
