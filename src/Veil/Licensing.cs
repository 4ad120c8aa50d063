using Mint.Client;
using Veil.Core;

namespace Veil;

/// <summary>
/// Whether this computer may run Veil: the licence client, the status it last gave, and the
/// program's version and links to the store.
/// </summary>
public static class Licensing
{
    /// <summary>The days of the free trial.</summary>
    public const int TrialDays = 14;

    // The code names no store: these addresses wait for the real ones.
    public const string StoreUrl = "https://veil.example/buy";
    public const string ManageUrl = "https://veil.example/account";

    public static readonly string Version = typeof(Licensing).Assembly.GetName().Version!.ToString(3);

    static MintClient? _client;
    static LicenceStatus? _status;

    /// <summary>Made on first use, once Paths knows the data folder.</summary>
    public static MintClient Client => _client ??= new MintClient(Paths.LicenceDir, TrialDays);

    /// <summary>The status now. A trial runs out as the days pass, so it is asked for again each time.</summary>
    public static LicenceStatus Status =>
        _status is { State: not LicenceState.Trial } s ? s : _status = Client.Status;

    /// <summary>May run: everything works.</summary>
    public static bool Full => Status.CanRun;

    /// <summary>The status changed through an action on the licence.</summary>
    public static event Action? Changed;

    /// <summary>An update found and not yet installed.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>Takes the status an action came back with, and tells the program.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Asks the client again.</summary>
    public static void Reload() => _status = Client.Status;

    /// <summary>The state in a few words.</summary>
    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Trial => "Free trial",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Licensed => "Licensed",
        LicenceState.Invalid => "Licence not valid",
        _ => "No licence",
    };
}
