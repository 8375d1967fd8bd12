using System.Windows;
using System.Windows.Controls;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// <summary>A page that takes files dropped on the window.</summary>
public interface IDropTarget
{
    void Take(IReadOnlyList<string> paths);
}

/// <summary>A thin progress bar.</summary>
public sealed class Meter : ProgressBar
{
    public Meter(double height)
    {
        Height = height; Minimum = 0; Maximum = 100;
        Foreground = Kit.Accent; Background = Kit.Line; BorderThickness = new Thickness(0);
    }

    public void Set(double percent) => Value = Math.Clamp(percent, 0, 100);
}

/// <summary>One file for a tool: a button that asks for it, then shows its name and what it holds.</summary>
public sealed class FileSlot : Button
{
    readonly string _prompt;

    public MediaFile? File { get; private set; }

    public event Action? Changed;

    public FileSlot(string prompt)
    {
        _prompt = prompt;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(16, 12, 16, 12);
        Background = Kit.Panel; BorderBrush = Kit.Line;
        Cursor = System.Windows.Input.Cursors.Hand;
        Content = Kit.T(prompt, 14, Kit.Accent);
        Click += (_, _) => { if (Kit.AskMedia(_prompt, false) is [var path]) Load(path); };
    }

    /// <summary>Reads the file off the window's thread, then shows it.</summary>
    public void Load(string path)
    {
        Content = Kit.T("Looking inside " + Path.GetFileName(path) + "…", 14, Kit.Dim);
        Task.Run(() =>
        {
            // The encoders are known before the page plans anything with the file.
            Capabilities.Get();
            var read = Probe.Read(Path.GetFullPath(path));
            Dispatcher.BeginInvoke(() =>
            {
                File = read;
                var problem = read.Drm != null ? Drm.Refusal : read.Error;
                Content = Kit.Stack(2, Kit.T(read.Name, 14, bold: true),
                    Kit.T(problem ?? $"{Work.Describe(read)}  ·  {Fmt.Duration(read.Duration)}  ·  {Fmt.Size(read.Size)}  ·  click to choose another",
                        12, problem != null ? Kit.Bad : Kit.Dim, wrap: true));
                Changed?.Invoke();
            });
        });
    }
}

/// <summary>A tool's run: its progress, a line saying how it goes or how it ended, and a Stop button.</summary>
public sealed class Runner : StackPanel
{
    readonly Meter _meter = new(6) { Width = 280 };
    readonly Button _stop = Kit.Ghost("Stop");
    readonly TextBlock _line = Kit.T("", 12.5, Kit.Dim, wrap: true);
    Converter? _converter;

    public bool Busy => _converter != null;

    public Runner()
    {
        _stop.Click += (_, _) => _converter?.Cancel();
        // Closing the window ends the application, and a run stops with it.
        Application.Current.Exit += (_, _) => _converter?.Cancel();
        _meter.VerticalAlignment = VerticalAlignment.Center;
        var bar = Kit.Inline(10, _meter, _stop);
        bar.Visibility = Visibility.Collapsed;
        Children.Add(bar);
        Children.Add(_line.At(0, 6));
        _line.Visibility = Visibility.Collapsed;
    }

    /// <summary>Runs the work off the window's thread with a converter that Stop cancels, and shows how it ended.</summary>
    public async Task<Outcome> Run(string label, Func<Converter, Action<double, double>, Outcome> work)
    {
        var c = new Converter();
        _converter = c;
        _meter.Set(0);
        _line.Text = label; _line.Foreground = Kit.Dim;
        Children[0].Visibility = _line.Visibility = Visibility.Visible;
        Outcome outcome;
        try
        {
            outcome = await Task.Run(() => work(c, (fraction, speed) => Dispatcher.BeginInvoke(() =>
            {
                _meter.Set(fraction * 100);
                _line.Text = $"{label} {fraction * 100:0}%" + (speed > 0 ? $"  ·  {speed:0.#}× playing speed" : "");
            })));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Write(label + " " + e);
            outcome = new Outcome(false, e.Message);
        }
        finally { _converter = null; }
        Children[0].Visibility = Visibility.Collapsed;
        _line.Text = outcome.Message;
        _line.Foreground = outcome.Ok ? Kit.Good : outcome.Cancelled ? Kit.Dim : Kit.Bad;
        return outcome;
    }
}

/// <summary>What the tools share with the Convert page.</summary>
public static class ToolHelp
{
    /// <summary>A target that keeps the file's own format, so every track it can hold is copied.</summary>
    public static Target KeepFormat(MediaFile f) => Target.ForFormat(Joiner.SpecFor(f).Key);

    /// <summary>Where a tool's result goes: the Convert page's chosen folder, else beside the original.</summary>
    public static string OutputDir(string path)
    {
        var s = Session.Data.LoadSettings();
        return s.OutputMode == "folder" && s.OutputFolder.Length > 0 ? s.OutputFolder : Path.GetDirectoryName(path) ?? "";
    }
}
