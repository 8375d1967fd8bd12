using System.Windows;
using System.Windows.Controls;
using Morph.Media;

namespace Morph.Ui;

/// <summary>Asks a question, owned by the window given, and waits for the answer.</summary>
public static class Dialog
{
    /// <summary>A modal window in Morph's look.</summary>
    internal static Window Make(Window? owner, string title, UIElement body, double width = 480) => new()
    {
        Owner = owner, Title = title, Width = width, SizeToContent = SizeToContent.Height,
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = Kit.Bg,
        Content = new Border { Padding = new Thickness(22), Child = body },
    };

    /// <summary>The buttons at a dialog's foot, on the right.</summary>
    internal static StackPanel Buttons(params Button[] buttons)
    {
        var row = Kit.Inline(8, buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return row;
    }

    internal static Button Ok(string text) => new() { Content = text, IsDefault = true, Padding = new Thickness(14, 4, 14, 4) };

    internal static Button Cancel()
    {
        var b = Kit.Ghost("Cancel");
        b.IsCancel = true;
        return b;
    }

    public static bool Confirm(Window? owner, string title, string message, string okText)
    {
        var ok = Ok(okText);
        var w = Make(owner, title, Kit.Stack(16, Kit.T(title, 16, bold: true, wrap: true), Kit.T(message, 13, Kit.Dim, wrap: true), Buttons(ok, Cancel())));
        ok.Click += (_, _) => w.DialogResult = true;
        return w.ShowDialog() == true;
    }
}

/// <summary>Asks for a name, saying as it is typed what that name would mean.</summary>
public static class NameDialog
{
    public static string? Ask(Window? owner, string title, string text, string initial, string okText, Func<string, string?> note)
    {
        var box = Kit.Input(0);
        box.Text = initial;
        var said = Kit.T("", 12, Kit.Watch, wrap: true);
        var ok = Dialog.Ok(okText);
        void Check()
        {
            var name = box.Text.Trim();
            ok.IsEnabled = name.Length > 0;
            said.Text = name.Length > 0 ? note(name) ?? "" : "";
            said.Visibility = said.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        box.TextChanged += (_, _) => Check();
        Check();
        var w = Dialog.Make(owner, title, Kit.Stack(12, Kit.T(title, 16, bold: true, wrap: true), Kit.T(text, 13, Kit.Dim, wrap: true),
            box, said, Dialog.Buttons(ok, Dialog.Cancel())));
        ok.Click += (_, _) => w.DialogResult = true;
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? box.Text.Trim() : null;
    }
}

/// <summary>One file's own settings, in the editor the queue uses, with its tracks to choose from.</summary>
public static class TargetDialog
{
    public static Target? Ask(Window? owner, Job job)
    {
        var editor = new TargetEditor(perFile: true) { Source = job.Source };
        editor.Set(job.Target);
        var ok = Dialog.Ok("Use for this file");
        var foot = Dialog.Buttons(ok, Dialog.Cancel()).At(0, 14);
        var body = new DockPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        body.Children.Add(foot);
        body.Children.Add(new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var w = Dialog.Make(owner, "Settings for " + job.Source.Name, body, 820);
        w.SizeToContent = SizeToContent.Manual;
        w.Height = 760;
        w.ResizeMode = ResizeMode.CanResize;
        ok.Click += (_, _) => w.DialogResult = true;
        return w.ShowDialog() == true ? editor.Get() : null;
    }
}

/// <summary>Files whose results would take names that are already there: what to do about them.</summary>
public static class ConflictDialog
{
    /// <summary>"rename", "replace", "skip", or null when the question was closed.</summary>
    public static string? Ask(Window? owner, IReadOnlyList<Job> jobs)
    {
        string? answer = null;
        var names = string.Join("\n", jobs.Take(8).Select(j => Path.GetFileName(j.Output) + "  in  " + Path.GetDirectoryName(j.Output)))
                    + (jobs.Count > 8 ? $"\n…and {jobs.Count - 8} more" : "");
        var rename = Dialog.Ok("Use new names");
        var replace = Kit.Ghost("Replace them");
        var skip = Kit.Ghost("Skip these files");
        var title = jobs.Count == 1 ? "A file with that name is already there" : $"{jobs.Count} files with those names are already there";
        var w = Dialog.Make(owner, title, Kit.Stack(14, Kit.T(title, 16, bold: true, wrap: true),
            Kit.T(names, 12.5, Kit.Dim, wrap: true),
            Kit.T("New names keep both. Replacing sends the files that are there to the Recycle Bin once each new one is finished and checked.", 12.5, Kit.Faint, wrap: true),
            Dialog.Buttons(rename, replace, skip, Dialog.Cancel())), 560);
        foreach (var (button, choice) in new[] { (rename, "rename"), (replace, "replace"), (skip, "skip") })
            button.Click += (_, _) => { answer = choice; w.DialogResult = true; };
        return w.ShowDialog() == true ? answer : null;
    }
}

/// <summary>A long text to read: read-only, scrolling.</summary>
public sealed class TextWindow : Window
{
    public TextWindow(Window? owner, string title, string text)
    {
        Owner = owner; Title = title; Width = 860; Height = 640; Background = Kit.Bg;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Content = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Padding = new Thickness(14), Background = Kit.Panel, Foreground = Kit.Fg,
        };
    }
}
