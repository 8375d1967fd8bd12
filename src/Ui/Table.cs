using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Morph.Ui;

/// <summary>
/// A borderless summary table: no outer grid box, no zebra striping, no cell borders.
/// A single grey line sits under the header. Each row carries one value per column; a column
/// may be right-aligned (numbers) or left-aligned (labels/paths).
/// </summary>
public sealed class Table : Grid
{
    private readonly (string Header, double Star, bool Right)[] _cols;

    /// <summary>
    /// Column count is fixed here; rows longer than this are cut off and shorter rows leave
    /// trailing cells blank.
    /// </summary>
    public Table(params (string Header, double Star, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new() { Width = new GridLength(c.Star, GridUnitType.Star) });
        SetRows([]);
    }

    /// <summary>
    /// Rebuild the rows. <paramref name="color"/> may tint a cell by row/col
    /// (used for the outcome column); return null to keep the default.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? color = null, string empty = "Nothing to show yet.")
    {
        // Everything is rebuilt on each call, so the header and empty hint are re-added every time
        // too.
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 always exists, even with no header, so data rows can start at index 1 either way.
        RowDefinitions.Add(new() { Height = GridLength.Auto });

        // The header is drawn only if at least one column has a non-empty heading.
        var header = _cols.Any(c => c.Header != "");
        if (header)
        {
            // Header row never hugs the heading; plain mid-grey, nothing glowing.
            for (int c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Header, 11.5, Kit.Dim, bold: true), 0, c, 0, 8);
            // The line shares row 0 with the headings and sits at its bottom edge, so it needs no
            // row of its own.
            Children.Add(new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 0) });
            // span the line over the full width
            Grid.SetColumnSpan(Children[^1], _cols.Length);
        }

        if (rows.Count == 0)
        {
            // the empty hint needs its own line even when there is no header row
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint);
            t.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(t, 1);
            Grid.SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }

        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            // The bound on both lengths keeps a short or overlong row from indexing past either
            // array.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var s = rows[r][c];
                // A null from the tint callback falls back to the default: the first column
                // bright, the rest dim.
                var fg = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                // Data rows are offset by one because row 0 is the header.
                Add(Kit.T(s, 12.5, fg), r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // first column takes no left gap so labels line up with the left edge
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
