namespace Morph.Core;

/// <summary>What the whole process shares: the one database, opened the first time it is asked for.</summary>
public static class Session
{
    private static readonly object Gate = new();
    private static Db? _data;

    /// <summary>Opened on first use, so --data has moved the data folder before anything is written there.</summary>
    public static Db Data
    {
        get { lock (Gate) return _data ??= new Db(); }
    }
}
