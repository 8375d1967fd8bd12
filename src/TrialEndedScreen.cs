/*
 * A licence screen where the user can enter a key, open the store, re-check the licence, open the
 * last output folder or export presets. The constructor builds the layout once and wires the
 * handlers. Render rewrites the texts and button states from Licensing.Status and has to be called
 * again to reflect a new status. Activate and Check both go through Busy, which shares the _busy
 * flag so only one server call runs at a time, and both hand the returned status to Licensing.Set.
 * Results and errors appear in the _note line through Say.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Morph.Core;
using Morph.Ui;
using Mint.Client;
using DC = System.Windows.Controls;
using DI = System.Windows.Input;
using DW = System.Windows;

namespace Morph;

public sealed class TrialEndedScreen : DC.Grid
{
    readonly DC.TextBlock _title = Kit.T("", 24, bold: true, centre: true);
    readonly DC.TextBlock _message = Kit.T("", 14, Kit.Dim, centre: true);
    readonly DC.TextBlock _note = Kit.T("", 13, Kit.Bad, centre: true);
    readonly DC.TextBox _key = new() { Width = 340, TextAlignment = DW.TextAlignment.Left, CharacterCasing = DC.CharacterCasing.Upper, FontSize = 14 };
    readonly DC.Button _activate = new() { Content = "Enter licence key", Margin = new DW.Thickness(10, 0, 0, 0) };
    readonly DC.Button _buy = Kit.Ghost("Buy a licence");
    readonly DC.Button _check = Kit.Ghost("Check my licence again");
    readonly DC.Button _folder = Kit.Ghost("Open my last output folder");
    readonly DC.Button _export = Kit.Ghost("Export my presets");
    /// <summary>
    /// Set and cleared only by Busy; while true, further licence actions are ignored.
    /// </summary>
    bool _busy;


    public TrialEndedScreen()
    {
        Background = Kit.Bg;
        _message.TextAlignment = _note.TextAlignment = _title.TextAlignment = DW.TextAlignment.Center;
        // The note stays hidden until Say is given non-empty text.
        _note.Visibility = DW.Visibility.Collapsed;
        _buy.Margin = new DW.Thickness(10, 0, 0, 0); _buy.FontSize = 13;
        _check.HorizontalAlignment = DW.HorizontalAlignment.Center;

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box takes the same path as the button, so the Busy guard covers both.
        _key.KeyDown += async (_, e) => { if (e.Key == DI.Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the store URL; the returned Process is disposed
            // at once, and failures are only logged.
            try { Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Write("Open store: " + ex.Message); }
        };
        _check.Click += async (_, _) => await Check();
        _folder.Click += (_, _) => Say(OpenLastFolder(true), good: true);
        _export.Click += (_, _) => Export();

        var logo = MainWindow.Logo(56);
        logo.HorizontalAlignment = DW.HorizontalAlignment.Center;

        var key = Kit.Inline(0, _key, _activate, _buy);
        key.HorizontalAlignment = DW.HorizontalAlignment.Center;

        var detail = Kit.T("Every file Morph made for you is an ordinary video or audio file: it plays anywhere, and it is yours. "
            + "Your presets and history are kept, and are there again as soon as a key is entered. "
            + "Until then these two things still work:", 12.5, Kit.Faint, centre: true);
        detail.TextAlignment = DW.TextAlignment.Center;

        var aside = Kit.Inline(10, _folder, _export);
        aside.HorizontalAlignment = DW.HorizontalAlignment.Center;

        var card = Kit.Card(Kit.Stack(16, logo, _title, _message, key, _note, _check, detail, aside), 36);
        card.MaxWidth = 780; card.VerticalAlignment = DW.VerticalAlignment.Center; card.Margin = new DW.Thickness(30);
        Children.Add(card);
    }


    public void Render()
    {
        var status = Licensing.Status;
        _title.Text = status.State == LicenceState.TrialEnded ? "Your free trial has ended" : Licensing.ShortLabel(status);
        _message.Text = status.State == LicenceState.TrialEnded
            ? "The 14-day trial of Morph is over. Enter a licence key to carry on, or buy one from the store."
            : status.Message;

        // Re-checking is offered only when a licence is on record or the state is Mismatch.
        _check.Visibility = status.Licence is not null || status.State == LicenceState.Mismatch ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        var folder = Session.Data.LastOutputFolder();
        // An empty folder string means nothing has been written, so the button is disabled and the
        // tooltip says why; SetShowOnDisabled lets that tooltip appear on the disabled button.
        _folder.IsEnabled = folder.Length > 0;
        _folder.ToolTip = folder.Length > 0 ? folder : "Morph has not written any files yet.";
        DC.ToolTipService.SetShowOnDisabled(_folder, true);
    }


    void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        // Empty text hides the note, so Say("") clears any earlier message.
        _note.Visibility = text.Length == 0 ? DW.Visibility.Collapsed : DW.Visibility.Visible;
    }


    /// <summary>Buttons are single shot: a second click while the first is still talking to the server does nothing.</summary>
    async Task Busy(Func<Task> action)
    {
        // A second call while one is running returns without running its action.
        if (_busy) return;
        _busy = true;

        // Failures are logged in full and shown as their message; finally clears the flag so later
        // clicks work again.
        try { await action(); }
        catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message); }
        finally { _busy = false; }
    }


    Task Activate()
    {
        return Busy(async () =>
        {
            var key = _key.Text.Trim();
            // The key is trimmed first; a blank key ends here with a prompt and no server call.
            if (key.Length == 0) { Say("Type or paste the licence key from your purchase email first."); return; }

            Say("");
            var result = await Licensing.Client.ActivateAsync(key);
            // Success clears the box and failure shows the server message, but the returned status
            // is stored in both cases.
            if (result.Success) _key.Clear(); else Say(result.Message);
            Licensing.Set(result.Status);
        });
    }


    Task Check()
    {
        return Busy(async () =>
        {
            var result = await Licensing.Client.RefreshAsync(true);
            // Even when the server is unreachable, the status from the result is still passed to
            // Set.
            if (result.Outcome == CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.");
            Licensing.Set(result.Status);
        });
    }


    /// <summary>Says where the last output folder is, and opens it when asked.</summary>
    public string OpenLastFolder(bool open)
    {
        var folder = Session.Data.LastOutputFolder();
        // Checks run in order: nothing written yet, folder gone, then open it only if asked.
        if (folder.Length == 0) return "Morph has not written any files yet.";
        if (!Directory.Exists(folder)) return folder + " is no longer there.";
        if (open) Kit.OpenPath(folder);
        return "Your last files are in " + folder + ".";
    }


    void Export()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Morph presets {DateTime.Now:yyyy-MM-dd}.morphpresets",
            Filter = "Morph presets (*.morphpresets)|*.morphpresets|All files (*.*)|*.*",
            DefaultExt = ".morphpresets",
            Title = "Save a copy of your presets",
        };
        // ShowDialog returns a nullable bool, so cancel and null both leave without saving.
        if (dialog.ShowDialog(DW.Window.GetWindow(this)) != true) return;

        // Only IO and access errors are reported here; any other exception propagates.
        try { Say(ExportTo(dialog.FileName), good: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Could not save there: " + ex.Message); }
    }


    public string ExportTo(string file)
    {
        var saved = Session.Data.ExportPresets(file);
        // The count that ExportPresets returns is worded by Fmt.Count, which is passed both the
        // singular and plural word.
        return $"Saved {Fmt.Count(saved, "preset", "presets")} to {file}.";
    }
}
