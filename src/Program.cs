/*
 * Handles three licence flags from the command line before any window exists, logging each outcome
 * and returning an exit code; with none of them, it builds the WPF App and runs it. Paths.Init
 * runs before any of this.
 */
using Morph.Core;
using Mint.Client;

namespace Morph;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Paths.Init(args);

        // --activate takes a key from the command line, --licence says what this installation thinks it is,
        // and --deactivate gives the activation back.
        var argv = args.ToList();
        var at = argv.IndexOf("--activate");
        // The key is the argument after --activate; if the flag is last, this branch is skipped
        // and the other flags are tried.
        if (at >= 0 && at + 1 < args.Length)
        {
            // Main is synchronous, so the async calls are blocked on here.
            var result = Licensing.Client.ActivateAsync(argv[at + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (result.Success ? "ok" : result.Error) + " - " + result.Message);
            return result.Success ? 0 : 1;
        }
        if (argv.Contains("--licence"))
        {
            var status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | may run: {status.CanRun} | {status.Message}");
            // Exit codes are 0 for success, 1 for a failed activation or deactivation, and 2 when
            // the status does not allow running.
            return status.CanRun ? 0 : 2;
        }
        if (argv.Contains("--deactivate"))
        {
            var given = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (given ? "ok" : "the licence server could not be reached"));
            return given ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
