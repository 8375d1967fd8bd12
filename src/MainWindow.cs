using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Morph.Core;
using Morph.Ui;

namespace Morph;

/// <summary>The window: the pages listed on the left, the one shown on the right, and a line at the foot.</summary>
public sealed class MainWindow : Window
{
    public readonly ConvertPage Convert;
    public readonly IReadOnlyList<PageBase> Pages;

    readonly StackPanel _nav = new();
    readonly Border _holder = new();
    readonly TextBlock _foot = Kit.T("", 12.5, Kit.Dim);
    readonly DockPanel _layout = new();
    readonly TrialEndedScreen _trialEnded = new();
    readonly Dictionary<PageBase, Button> _buttons = new();
    readonly HashSet<PageBase> _staged = new();
    PageBase _shown;
    bool _staging;

    public MainWindow()
    {
        Title = "Morph";
        Width = 1180; Height = 820; MinWidth = 900; MinHeight = 600;
        Background = Kit.Bg; Foreground = Kit.Fg;
        AllowDrop = true;

        Convert = new ConvertPage();
        Pages = [Convert, new TrimPage(), new JoinPage(), new SplitPage(), new TagsPage(), new DoctorPage(),
                 new PresetsPage(), new HistoryPage(), new SettingsPage(), new HelpPage(), new LicencePage()];

        var brand = Kit.Inline(10, Logo(28), Kit.T("Morph", 18, bold: true, centre: true));
        _nav.Children.Add(brand.At(6, 0, 0, 18));
        foreach (var page in Pages)
        {
            var button = new Button
            {
                Content = page.Title, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 7, 12, 7),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Kit.Fg,
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 0, 2),
            };
            button.Click += (_, _) => Show(page);
            _buttons[page] = button;
            _nav.Children.Add(button);
        }
        var side = new Border { Child = _nav, Width = 200, Padding = new Thickness(12, 18, 12, 12), Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        var foot = new Border { Child = _foot, Padding = new Thickness(20, 6, 20, 8), BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(side, Dock.Left);
        DockPanel.SetDock(foot, Dock.Bottom);
        _holder.Padding = new Thickness(24, 20, 24, 16);
        _layout.Children.Add(side);
        _layout.Children.Add(foot);
        _layout.Children.Add(_holder);

        Kit.Navigate = title => { if (Pages.FirstOrDefault(p => p.Title == title) is { } page) Show(page); };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
            if (_shown is IDropTarget target) target.Take(paths);
            else { Show(Convert); Convert.Take(paths); }
        };
        _shown = Convert;
        Show(Convert);
        Licensing.Changed += () => Dispatcher.BeginInvoke(Follow);
        // The queue reads the licence again before each job, so a trial that ends while Morph is open shows here.
        Work.Changed += Follow;
        // Nothing goes on converting once the window has gone.
        Closed += (_, _) => Work.CancelAll();
        Follow();
    }

    /// <summary>The whole window is the trial-ended screen while Morph may not run, and the pages again once it may.</summary>
    void Follow()
    {
        if (Licensing.Full) { if (Content != _layout) { Content = _layout; Show(_shown); } }
        else { _trialEnded.Render(); Content = _trialEnded; }
    }

    void Show(PageBase page)
    {
        _shown = page;
        foreach (var (p, b) in _buttons)
        {
            b.Background = p == page ? Kit.Panel2 : Brushes.Transparent;
            b.FontWeight = p == page ? FontWeights.SemiBold : FontWeights.Normal;
        }
        // The page leaves the frame it was last shown in, since an element has one parent at a time.
        if (_holder.Child is ScrollViewer frame) frame.Content = null;
        _holder.Child = page.Fills ? page : new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        page.Catch();
        page.Shown();
        if (_staging && _staged.Add(page)) page.Stage();
    }

    /// <summary>A line at the foot of the window; red for a problem.</summary>
    public void Say(string text, bool problem = false)
    {
        _foot.Text = text;
        _foot.Foreground = problem ? Kit.Bad : Kit.Dim;
    }

    /// <summary>
    /// The command line, as Explorer's Send to gives it: the paths go into the queue, with
    /// --preset chosen first and the queue started once they are in; --stage gives every page
    /// the media files of a folder to show.
    /// </summary>
    public void Open(string[] args)
    {
        var paths = new List<string>();
        string? preset = null, stage = null;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--preset" when i + 1 < args.Length: preset = args[++i]; break;
                case "--stage" when i + 1 < args.Length: stage = args[++i]; break;
                case "--data" or "--theme": i++; break;
                default: if (!args[i].StartsWith("--", StringComparison.Ordinal)) paths.Add(Path.GetFullPath(args[i])); break;
            }

        if (stage != null && Directory.Exists(stage))
        {
            var sample = Kit.Expand([stage]).ToList();
            foreach (var page in Pages) page.Sample = sample;
            _staging = true;
            if (_staged.Add(_shown)) _shown.Stage();
        }
        if (preset != null)
        {
            if (Session.Data.FindPreset(preset) is { } p) Convert.Choose(p.Target);
            else
            {
                Say($"There is no preset called \"{preset}\", so the files wait with the settings last chosen.", true);
                preset = null;
            }
        }
        if (paths.Count == 0) return;
        Show(Convert);
        Convert.AddPaths(paths);
        if (preset == null) return;
        // The preset's shortcut promises the files are converted, so the queue starts once they are in.
        var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        wait.Tick += (_, _) =>
        {
            if (Convert.Adding) return;
            wait.Stop();
            Convert.StartQuietly();
        };
        wait.Start();
    }

    /// <summary>Morph's mark: an M on a rounded square of the accent colour.</summary>
    public static FrameworkElement Logo(double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = Kit.Accent,
        Child = new TextBlock
        {
            Text = "M", FontSize = size * 0.62, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };
}
