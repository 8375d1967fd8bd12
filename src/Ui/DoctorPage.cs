using System.Windows;
using System.Windows.Controls;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// <summary>"Why won't this play?": what in one file commonly causes trouble, and a fix that converts only those parts.</summary>
public sealed class DoctorPage : PageBase, IDropTarget
{
    readonly FileSlot _slot = new("Choose a file that will not play…");
    readonly StackPanel _report = new();
    Report? _last;

    public override string Title => "Why won't this play?";

    public DoctorPage()
    {
        _slot.Changed += Examine;
        Content = Kit.Stack(14,
            Kit.T("Morph looks at one file and says which parts of it commonly cause trouble on phones, TVs and web browsers, " +
                  "and offers a fix that converts only those parts.", Kit.Dim),
            _slot, _report);
    }

    public void Take(IReadOnlyList<string> paths) => _slot.Load(paths[0]);
    public override void Stage() { if (Sample.Count > 0) _slot.Load(Sample[0]); }

    void Examine()
    {
        if (_slot.File is not { } f) return;
        _report.Children.Clear();
        _report.Children.Add(Kit.T("Looking…", 13, Kit.Dim));
        // The encoders are tried on the first look of all, which takes a moment; not on the window's thread.
        Task.Run(() =>
        {
            var report = Doctor.Examine(f, Capabilities.Get());
            Dispatcher.BeginInvoke(() => { if (_slot.File == f) Show(report); });
        });
    }

    void Show(Report r)
    {
        _last = r;
        _report.Children.Clear();
        var parts = new List<UIElement> { Kit.T(r.Verdict, 16, bold: true, wrap: true) };
        if (r.Inside.Count > 0) parts.Add(Kit.T(string.Join("\n", r.Inside), 12.5, Kit.Dim, wrap: true));
        _report.Children.Add(Kit.Card(Kit.Stack(10, parts.ToArray()), 16));

        foreach (var area in r.Findings.GroupBy(x => x.Area))
            _report.Children.Add(Kit.Titled(area.Key, Kit.Stack(12, area.Select(x =>
            {
                var what = Kit.Inline(0, Kit.T(x.What, 13.5, bold: true));
                if (x.Fixable) what.Children.Add(Kit.Badge("Fixable", Kit.Watch, "The fix below converts this part."));
                return (UIElement)Kit.Stack(3, what, Kit.T(x.Detail, 12.5, Kit.Dim, wrap: true));
            }).ToArray())).At(0, 12));

        if (r.Fix == null || r.FixPlan == null) return;
        var refused = r.FixPlan.Kind == PlanKind.Refused;
        var fix = new Button { Content = "Fix it", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !refused };
        fix.Click += (_, _) => Fix();
        _report.Children.Add(Kit.Titled("The fix: " + r.Fix.Summary(), Kit.Stack(10,
            Kit.T(refused ? r.FixPlan.Refusal : string.Join("\n", r.FixPlan.Lines.Concat(r.FixPlan.Notes)), 12.5, refused ? Kit.Bad : Kit.Fg, wrap: true),
            fix)).At(0, 12));
    }

    /// <summary>Queues the file with the fix as its own settings, and starts the queue.</summary>
    void Fix()
    {
        if (_last?.Fix is not { } target) return;
        Work.Add(_last.File, target, Session.Data.LoadSettings()).OwnSettings = true;
        Kit.Navigate?.Invoke("Convert");
        (Application.Current.MainWindow as MainWindow)?.Convert.StartQuietly();
    }
}
