using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Morph.Core;
using Morph.Media;
using Morph.Ui;

namespace Morph;

/// <summary>The application: its shared look, what is cleared at start, and the window.</summary>
public sealed class App : Application
{
    /// <summary>True when the command line chose the theme, which then stands over the saved one.</summary>
    public static bool ThemeForced { get; private set; }

    /// <summary>Puts what the pages look up by name into the resources, and applies the theme.</summary>
    public void InitializeComponent()
    {
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Resources["Pill"] = PillStyle();
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--theme");
        if (at >= 0 && at + 1 < args.Length && args[at + 1] is "light" or "dark")
        {
            ThemeForced = true;
            Kit.ApplyTheme(args[at + 1]);
        }
        else Kit.ApplyTheme(Session.Data.LoadSettings().Theme);
    }

    /// <summary>A rounded choice that fills with the accent colour when it is the one chosen.</summary>
    static Style PillStyle()
    {
        // The brushes are bound rather than set: a style freezes the values it is given, and the
        // theme must still be able to change their colours.
        static Binding Of(Brush brush) => new() { Source = brush };
        var border = new FrameworkElementFactory(typeof(Border), "pill");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        border.SetValue(Border.PaddingProperty, new Thickness(14, 6, 14, 6));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // The gap is the template's, since a Margin set on the button stands over a style's.
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        border.SetBinding(Border.BorderBrushProperty, Of(Kit.Line));
        border.SetBinding(Border.BackgroundProperty, Of(Kit.Panel));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = border };
        var chosen = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        chosen.Setters.Add(new Setter(Border.BackgroundProperty, Of(Kit.Accent), "pill"));
        chosen.Setters.Add(new Setter(Border.BorderBrushProperty, Of(Kit.Accent), "pill"));
        chosen.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        template.Triggers.Add(chosen);
        var style = new Style(typeof(RadioButton));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Of(Kit.Fg)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        return style;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // What a conversion cut off last time left behind goes before anything new starts.
        Journal.CleanUp();
        Paths.EmptyTemp();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        window.Open(e.Args);
    }

    /// <summary>Stops the queue and closes, so the installer can replace Morph's files.</summary>
    public static void QuitForUpdate()
    {
        Work.CancelAll();
        Current.Shutdown();
    }
}
