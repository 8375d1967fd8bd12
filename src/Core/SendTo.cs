using System.Reflection;
using System.Runtime.InteropServices;

namespace Morph.Core;

/// <summary>
/// The right-click "Convert with Morph" on files and folders. Windows has no simple API for adding to
/// Send To, so this puts a shortcut in the user's own SendTo folder, with the program as the target and
/// the selected paths as the arguments, which is exactly what Send To does for any shortcut. Removing it
/// deletes the shortcut. Done through COM late binding so nothing extra is referenced.
/// </summary>
public static class SendTo
{
    public const string Name = "Convert with Morph";
    private const string PresetPrefix = "Morph - ";

    private static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    /// The file a Send To entry called preset lives in. Its file-name characters go away (a preset named
    /// "TV / streaming" would otherwise put "/" in a path).
    private static string LinkFile(string? preset) =>
        Path.Combine(Folder, (preset == null ? Name : PresetPrefix + string.Concat(preset.Split(Path.GetInvalidFileNameChars())).Trim()) + ".lnk");

    public static bool Exists(string? preset = null) => File.Exists(LinkFile(preset));

    public static void Create(string? preset = null)
    {
        // The shortcut has to point at a real file, so an unknown process path stops here before
        // any COM object is made.
        string? exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own path is not known.");
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is not available on this PC.");
        object shell = Activator.CreateInstance(shellType)!;
        try
        {
            // CreateShortcut only builds the object in memory; nothing is on disk until Save.
            object? link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { LinkFile(preset) });
            shell.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link!, new object[] { exe });
            shell.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link!, new object[] { Path.GetDirectoryName(exe)! });
            // A Send To preset's shortcut carries --preset with the preset's name.
            if (preset != null)
                shell.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, link!, new object[] { "--preset \"" + preset.Replace("\"", "") + "\"" });
            shell.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link!, new object[]
                { preset == null ? "Convert the selected files with Morph" : $"Run the Morph preset \"{preset}\" on the selected files" });
            shell.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link!, Array.Empty<object>());
            // Only reached when every call succeeded; the finally releases the shell either way.
            Marshal.FinalReleaseComObject(link!);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    public static void Remove(string? preset = null)
    {
        string link = LinkFile(preset);
        // Removing a shortcut that is not there does nothing, so this can be called without
        // checking Exists first.
        if (File.Exists(link)) File.Delete(link);
    }
}
