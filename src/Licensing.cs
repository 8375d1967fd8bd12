using Mint.Client;
using Morph.Core;

namespace Morph;

/// <summary>The licence as the rest of Morph sees it: what the client says, kept and passed on.</summary>
public static class Licensing
{
    private static MintClient? _client;
    private static LicenceStatus? _status;

    /// <summary>Made on first use, after --data has had its say about where the licence folder is.</summary>
    public static MintClient Client => _client ??= new MintClient(Paths.LicenceDir);

    public static LicenceStatus Status => _status ??= Client.Status;

    /// <summary>Whether Morph may do its work.</summary>
    public static bool Full => Status.CanRun;

    /// <summary>An update that was offered and has not been installed yet.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    public static event Action? Changed;

    public const string StoreUrl = "https://bratavioapps.com/morph/buy";
    public const string ManageUrl = "https://bratavioapps.com/account";

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Reads the status again without telling anyone, so it is safe from a background thread.</summary>
    public static void Reload() => _status = Client.Status;

    /// <summary>Takes a status the client gave back, and tells whoever shows it.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Trial => "Free trial",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Valid => "Licensed",
        _ => "Licence for another PC",
    };
}
