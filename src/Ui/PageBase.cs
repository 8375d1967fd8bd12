using System.Collections.Generic;
using System.Windows.Controls;

namespace Morph.Ui;

/// <summary>
/// One page of the window.
/// </summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    public IReadOnlyList<string> Sample = System.Array.Empty<string>();

    public virtual bool Fills => false;

    /// <summary>Stale until first seen.</summary>
    private bool _stale = true;

    public virtual void Shown() { }

    public virtual void Stage() { }

    public virtual void Refresh() { }

    /// <summary>
    /// Only marks the page; nothing redraws until Catch runs.
    /// </summary>
    public void Invalidate() => _stale = true;

    /// <summary>Render on first show, or if an action ran elsewhere while this tab was away.</summary>
    public void Catch()
    {
        // Refresh runs at most once per Invalidate, however often the page is shown.
        if (!_stale) return;
        // The flag is cleared before Refresh, so an Invalidate raised during Refresh still holds.
        _stale = false;
        Refresh();
    }
}
