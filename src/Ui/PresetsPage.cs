/*
 * Lists saved presets as cards with Use, Send to pin or unpin, and Delete for presets that are not
 * built in. It also imports and exports preset files. Refresh rebuilds every row from Session.Data
 * each time, and the click handlers call it again after a change. Changes that affect other pages
 * are announced with Kit.NotifyPresets. PresetsChanged refreshes this page at once when it is
 * visible and otherwise only invalidates it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Morph.Core;

namespace Morph.Ui;

/// <summary>Keeping finished settings to reuse, and pinning them to the Send to menu.</summary>
public sealed class PresetsPage : PageBase
{
    public override string Title => "Presets";

    readonly StackPanel _list = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public PresetsPage()
    {
        var import = Kit.Ghost("Import…");
        import.Click += (_, _) => Import();
        var export = Kit.Ghost("Export all…");
        export.Click += (_, _) => Export();

        Content = Kit.Stack(14,
            Kit.T("A preset is a saved set of conversion settings. Make one on the Convert page with \"Save as preset\". A preset pinned to " +
                  "the Send to menu converts the files you select in Explorer in one click: right-click, Send to, and its name.", 13, Kit.Dim, wrap: true),
            Kit.Inline(10, import, export, _note),
            _list);

        // Refreshing only while visible avoids rebuilding a hidden page; Invalidate leaves that
        // for later.
        Kit.PresetsChanged += () => { if (IsVisible) Refresh(); else Invalidate(); };
    }

    public override void Shown() { _note.Text = ""; Refresh(); }

    public override void Refresh()
    {
        // All rows are rebuilt from scratch. Each handler captures its own preset p, because the
        // foreach variable is fresh on every pass.
        _list.Children.Clear();
        foreach (var p in Session.Data.Presets())
        {
            var useButton = Kit.Ghost("Use");
            useButton.Click += (_, _) =>
            {
                (Application.Current.MainWindow as MainWindow)?.Convert?.Choose(p.Target);
                Kit.Navigate?.Invoke("Convert");
            };

            // This pin state is captured when the row is built. After a click, Refresh rebuilds
            // the row so the next click sees the new state.
            var pinned = SendTo.Exists(p.Name);
            var pin = Kit.Ghost(pinned ? "Remove from Send to" : "Pin to Send to");
            pin.Click += (_, _) =>
            {
                try
                {
                    if (pinned) SendTo.Remove(p.Name); else SendTo.Create(p.Name);
                    // The stored pinned flag changes only after the Send to change has succeeded;
                    // a failure leaves both the menu and the flag as they were.
                    Session.Data.SetPinned(p.Id, !pinned);
                    _note.Foreground = Kit.Good;
                    _note.Text = pinned ? $"\"{p.Name}\" was taken off the Send to menu."
                                        : $"\"Morph - {p.Name}\" is now in Explorer's Send to menu.";
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                              or System.Runtime.InteropServices.COMException)
                { _note.Foreground = Kit.Bad; _note.Text = "The Send to menu could not be changed: " + e.Message; }
                // Runs whether or not the change failed, so the row's label and badge match what
                // is actually on disk.
                Refresh();
            };

            var rowButtons = new List<UIElement> { useButton, pin };
            // Built-in presets get no Delete button.
            if (!p.BuiltIn)
            {
                var del = Kit.Ghost("Delete");
                del.Click += (_, _) =>
                {
                    if (!Dialog.Confirm(Window.GetWindow(this), $"Delete the preset \"{p.Name}\"?",
                            "Its entry in the Send to menu, if it has one, is removed too. Files already converted with it are not affected.", "Delete")) return;
                    // Only an IOException from removing the menu entry is ignored, so the preset
                    // is still deleted.
                    try { SendTo.Remove(p.Name); } catch (IOException) { }
                    Session.Data.DeletePreset(p.Id);
                    // Notifying raises PresetsChanged, which refreshes this page if visible; the
                    // explicit Refresh follows.
                    Kit.NotifyPresets();
                    Refresh();
                };
                rowButtons.Add(del);
            }

            var actions = Kit.Inline(8, rowButtons.ToArray());
            actions.VerticalAlignment = VerticalAlignment.Center;

            var title = Kit.Inline(0, Kit.T(p.Name, 14, null, bold: true));
            if (p.BuiltIn)
                title.Children.Add(Kit.Badge("Ready-made", Kit.Grey, null));
            if (pinned)
                title.Children.Add(Kit.Badge("In Send to", Kit.Accent, null));

            var row = new DockPanel();
            // The actions are docked right and added first, so the text stack added last fills the
            // remaining width.
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            row.Children.Add(Kit.Stack(3, title, Kit.T(p.Target.Summary(), 12.5, Kit.Dim, wrap: true)));

            _list.Children.Add(Kit.Card(row, 14).At(0, 0, 0, 10));
        }
    }

    void Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import presets",
            Filter = "Morph presets (*.morphpresets)|*.morphpresets|All files (*.*)|*.*",
        };
        // A cancelled dialog does nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            var names = Session.Data.ImportPresets(dialog.FileName);
            _note.Foreground = Kit.Good;
            // An empty import is reported as such, but listeners are still notified.
            _note.Text = names.Count == 0 ? "That file holds no presets." : $"Imported {Fmt.Count(names.Count, "preset", "presets")}: {string.Join(", ", names)}.";
            Kit.NotifyPresets();
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { _note.Foreground = Kit.Bad; _note.Text = e.Message; }
        // The list is rebuilt even after a failed import, in case part of the file was taken in
        // before the error.
        Refresh();
    }

    void Export()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Morph presets {DateTime.Now:yyyy-MM-dd}.morphpresets",
            Filter = "Morph presets (*.morphpresets)|*.morphpresets|All files (*.*)|*.*",
            DefaultExt = ".morphpresets",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Exporting does not change the presets, so no notification is raised.
            var n = Session.Data.ExportPresets(dialog.FileName);
            _note.Foreground = Kit.Good;
            _note.Text = $"Saved {Fmt.Count(n, "preset", "presets")} to {dialog.FileName}.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _note.Foreground = Kit.Bad; _note.Text = "Could not save there: " + e.Message; }
    }
}
