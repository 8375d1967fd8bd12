/*
 * Shows the licence status and the update controls, and runs licence and update actions against
 * Licensing.Client. Render rebuilds the status card from Licensing.Status; it runs on
 * construction, on every Licensing.Changed and whenever the page is shown. Activate, Check,
 * Deactivate, CheckUpdate and Install all run through Busy, so only one of them is in flight at a
 * time. Licence actions report in _note through Say, while update actions write to _updateText.
 * Licensing.PendingUpdate is shared state: CheckUpdate sets it, and ShowPendingUpdate and Install
 * read it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Morph.Core;

namespace Morph.Ui;

/// <summary>Everything a person needs to see about their licence, and nothing they need not see.</summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state = Kit.T("", 24, null, bold: true);
    readonly TextBlock _message = Kit.T("", 13.5, null, wrap: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    readonly Button _activate = Btn("Activate");
    readonly Button _buy = Btn("Buy a licence");
    readonly Button _check = Btn("Check licence now");
    readonly Button _deactivate = Btn("Deactivate this PC");
    readonly Button _manage = Btn("Manage licence online");
    readonly StackPanel _keyPanel;
    readonly StackPanel _ownerPanel;

    readonly TextBlock _updateText = Kit.T("", 13, null, wrap: true);
    readonly Button _updateCheck = Btn("Check for updates");
    readonly Button _install = Btn("Download and install");

    bool _busy;

    public override string Title => "Licence";

    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Builds a horizontal row and centres each element vertically, so the key box and the buttons
    /// line up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(k);
        }
        return p;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
                              Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        // Enter in the key box and the Activate button take the same path; Busy drops the second
        // call if both fire together.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var table = new Table(new[]
        {
            ("", 2.2, false),
            ("After the trial", 0.8, false),
            ("Licensed", 0.8, false),
        });
        // The colour callback picks by column index: the Licensed column (2) is Good, the feature
        // text (0) is Fg, and the trial column is Dim.
        table.SetRows(new[]
        {
            new[] { "Adding files, and seeing what is inside them and what would happen", "No", "Yes" },
            new[] { "Converting: every format, preset and setting", "No", "Yes" },
            new[] { "Trim, join and split", "No", "Yes" },
            new[] { "\"Why won't this play?\" and the tag editor", "No", "Yes" },
            new[] { "Presets, Send to menu entries and history", "No", "Yes" },
            new[] { "The files you already converted", "Yours", "Yours" },
        }, (_, c) => c == 2 ? Kit.Good : c == 0 ? Kit.Fg : Kit.Dim);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                table,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version " +
                      "you have keeps working after that. During the trial everything works, with no watermark and no limit on length. " +
                      "After the trial Morph shows only a screen for entering a key; your presets and history are kept, so they are there when you " +
                      "decide. Files Morph made are ordinary video and audio files and never need Morph to play.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Render is subscribed for the page's lifetime, so a status change made elsewhere, such as
        // a background re-check, also updates this page.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // The note is cleared before Render so that an old result message does not reappear when
        // the person comes back to the page.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Valid is Good; any other state that can still run is Accent; anything that cannot run is
        // Watch.
        _state.Foreground = s.State == LicenceState.Valid ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;

        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial, with no watermark and no limit on length. After it ends, Morph stops working until a " +
                                  "licence key is entered; your files are untouched and your presets and history are kept.",
            LicenceState.TrialEnded => "The trial has ended. Enter a licence key to carry on.",
            _ => s.Message,
        };

        // Detail sentences are joined with spaces into one paragraph. With no licence and no
        // rejected file the list is empty and the block collapses.
        var lines = new List<string>();
        if (s.Licence != null)
        {
            lines.Add($"Covers versions released until {s.Licence.UpdatesUntil:d MMM yyyy}.");
            lines.Add(s.Licence.OfflineUntil is { } offline
                ? $"Works without reaching the licence server until {offline.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Whether a licence object is present, not the state, decides which panel shows: the key
        // entry when there is none, the owner actions when there is one.
        var licensed = s.Licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // Visibility follows the note's current text, so a re-render triggered by Licensing.Set
        // does not hide a message Say has just shown.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        // UseShellExecute is needed so the URL opens in the default handler rather than being
        // started as a program. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    async Task Busy(Func<Task> action)
    {
        // A second action started while one runs is dropped, not queued. Exceptions a wrapped
        // action does not catch itself are logged and shown in the note.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, problem: true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // A blank or all-whitespace key is rejected here, without contacting the server.
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        // Clears any earlier note before the await, so a stale message is not shown during the
        // request.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is kept on failure so it can be corrected. The returned status is published
        // either way, because a failed attempt can still change it.
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        // Outcomes not listed in the switch below leave the note as it was; the status is still
        // published.
        var result = await Licensing.Client.RefreshAsync(onlyIfDue: true);
        Licensing.Set(result.Status);
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, problem: true); break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        // The confirmation runs inside Busy, so other actions are ignored while the dialog is
        // open.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
                "Morph", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;

        var done = await Licensing.Client.DeactivateAsync();
        // The status is re-read after the server call and published through Set, the same route
        // Activate and Check use.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", problem: !done);
    });

    void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } u) return;
        // The size is converted from bytes to megabytes with one decimal, e.g. 52,428,800 becomes
        // 50.0 MB. TrimEnd drops the trailing newline when the notes are empty.
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // The old offer is withdrawn before asking, so a failed check never leaves a stale
        // Download button.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update != null) { ShowPendingUpdate(); return; }
            _updateText.Text = check.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. " +
                  $"Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    Task Install() => Busy(async () =>
    {
        if (Licensing.PendingUpdate is not { } u) return;
        try
        {
            // Progress captures the UI context when it is created here, so the callbacks can set
            // the text. A fraction of 0.375 reads as 38%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
            var file = await Licensing.Client.DownloadUpdateAsync(u, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(file, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART", keepLogs: false);
            // Quitting is only reached if LaunchInstaller did not throw; a launch failure leaves
            // the app running with a message.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
