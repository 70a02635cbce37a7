/*
 * Turns two status sources into display text and state flags for a server panel: a backend
 * ServerStatus with a QueueOverview, or, when UsesWlp is set, a WlpServerStatus looked up by the
 * selected server id. The Apply methods push fresh data in, and the generated observable
 * properties raise change notifications for each derived text and flag that reads them.
 * ApplyWlpStatuses rebuilds the lookup and then reselects the current id, so the selected status
 * is refreshed before WlpStatusesChanged listeners run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// Holds live server status and queue summary.
/// </summary>
public partial class ServerInfoViewModel : ViewModelBase
{
    /// <summary>
    /// Used as the fixed capacity in the non-WLP online count.
    /// </summary>
    private const int MaxServerSlots = 100;

    /// <summary>
    /// Switches the derived texts and flags between the two sources; setting it raises no change
    /// notification of its own.
    /// </summary>
    public bool UsesWlp { get; internal set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerStateText))]
    [NotifyPropertyChangedFor(nameof(IsServerOnline))]
    [NotifyPropertyChangedFor(nameof(IsServerRestarting))]
    [NotifyPropertyChangedFor(nameof(IsServerOffline))]
    [NotifyPropertyChangedFor(nameof(IsServerUnknown))]
    [NotifyPropertyChangedFor(nameof(OnlineCountText))]
    [NotifyPropertyChangedFor(nameof(QueueLengthText))]
    private WlpServerStatus? _selectedWlpStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerStateText))]
    [NotifyPropertyChangedFor(nameof(IsServerOnline))]
    [NotifyPropertyChangedFor(nameof(IsServerRestarting))]
    [NotifyPropertyChangedFor(nameof(IsServerOffline))]
    [NotifyPropertyChangedFor(nameof(IsServerUnknown))]
    [NotifyPropertyChangedFor(nameof(OnlineCountText))]
    [NotifyPropertyChangedFor(nameof(QueueLengthText))]
    private string? _wlpConnectionError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DropBackEnabled))]
    [NotifyPropertyChangedFor(nameof(DropBackButtonText))]
    [NotifyPropertyChangedFor(nameof(ServerStatusText))]
    [NotifyPropertyChangedFor(nameof(ServerStateText))]
    [NotifyPropertyChangedFor(nameof(IsServerOnline))]
    [NotifyPropertyChangedFor(nameof(IsServerRestarting))]
    [NotifyPropertyChangedFor(nameof(IsServerOffline))]
    [NotifyPropertyChangedFor(nameof(IsServerUnknown))]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    private ServerStatus? _serverStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineCountText))]
    [NotifyPropertyChangedFor(nameof(QueueLengthText))]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    private QueueOverview? _overview;

    [ObservableProperty]
    private string _estimatedWaitText = "—";

    public bool DropBackEnabled
    {
        get
        {
            var status = ServerStatus;
            // Needs both a positive per-session limit and a positive duration; a null status
            // disables drop back.
            return status is not null && status.MaxDropBacksPerSession > 0
                && status.DropBackMinutes > 0;
        }
    }

    public string DropBackButtonText
    {
        get
        {
            var status = ServerStatus;
            // DropBackMinutes 15 gives "Drop back (15 min)"; zero, a negative value or a null
            // status gives the plain label.
            return status is null || status.DropBackMinutes <= 0
                ? "Drop back"
                : $"Drop back ({status.DropBackMinutes} min)";
        }
    }

    public string ServerStatusText
    {
        get
        {
            if (ServerStatus is null)
            {
                return "Server: …";
            }

            // Restarting is checked before IsOnline, so a status that reports both shows
            // Restarting.
            if (ServerStatus.IsRestarting)
            {
                return "Server: Restarting";
            }

            return ServerStatus.IsOnline
                ? "Server: Online"
                : "Server: Offline";
        }
    }

    /// <summary>
    /// Arm order matters: Enabled false wins first, and the named states map by name before
    /// WorldReady is tested, so a world-ready server in "Starting" still shows Starting. Only
    /// states not named earlier reach the WorldReady guard: "Running" gives Online when WorldReady
    /// is true and Starting when it is false, and "Stopped" with WorldReady true also gives Online.
    /// </summary>
    private string WlpState => SelectedWlpStatus is { } status
            ? (status.Enabled switch
            {
                false => "Closed",
                _ => status.State switch
                {
                    "HostOffline" => "Host offline",
                    "Unconfigured" => "Offline",
                    "AwaitingReport" => "Waiting for server",
                    "Starting" or "Updating" or "Stopping" or "Restarting" or "Installing" => status.State,
                    _ when status.WorldReady => "Online",
                    "Stopped" or "Uninstalled" or "Faulted" => "Offline",
                    "Running" => "Starting",
                    _ => "Status unavailable",
                },
            })
            : "Status unavailable";

    public string ServerStateText
    {
        get
        {
            if (!UsesWlp)
            {
                return ServerStatus is null ? "…"
                    : ServerStatus.IsRestarting ? "Restarting"
                    : ServerStatus.IsOnline ? "Online"
                    : "Offline";
            }
            // Checks run in order: no selection, then a connection error, then no status found for
            // the selected id.
            return _selectedWlpServerId is null ? "Select a server"
                : WlpConnectionError is not null ? "Status unavailable"
                : SelectedWlpStatus is null ? "Checking server"
                : WlpState;
        }
    }

    /// <summary>
    /// The WLP branches of these flags compare against WlpState labels, so changing a label there
    /// changes the flags too.
    /// </summary>
    public bool IsServerOnline => !UsesWlp
        ? ServerStatus is { IsOnline: true, IsRestarting: false }
        : WlpConnectionError is null && WlpState == "Online";

    public bool IsServerRestarting => UsesWlp
        ? WlpConnectionError is null && WlpState is "Starting" or "Restarting" or "Updating" or "Stopping" or "Installing"
        : ServerStatus is { IsRestarting: true };

    public bool IsServerOffline => !UsesWlp
        ? ServerStatus is { IsOnline: false, IsRestarting: false }
        : WlpConnectionError is null && WlpState is "Closed" or "Offline" or "Host offline";

    /// <summary>
    /// Covers whatever the other three flags miss, such as "Status unavailable", "Waiting for
    /// server", no selection, or a null ServerStatus.
    /// </summary>
    public bool IsServerUnknown => !IsServerOnline && !IsServerRestarting && !IsServerOffline;

    public string OnlineCountText
    {
        get
        {
            if (UsesWlp)
            {
                // Needs a known online count and a positive capacity; otherwise it shows a dash.
                if (WlpConnectionError is null && SelectedWlpStatus is { OnlineCount: { } online, Capacity: > 0 } status)
                {
                    return $"{online}/{status.Capacity}";
                }
                return "—";
            }
            if (Overview is null)
            {
                return $"…/{MaxServerSlots}";
            }
            // Joined players are inferred from open spots: OpenSpots 30 gives 70/100, a negative
            // value is treated as 0 and gives 100/100, and more than 100 open spots clamps to
            // 0/100.
            var openSpots = Math.Max(0, Overview.OpenSpots);
            var joinedPlayers = Math.Max(0, MaxServerSlots - openSpots);
            return $"{joinedPlayers}/{MaxServerSlots}";
        }
    }

    public string QueueLengthText => UsesWlp
        ? SelectedWlpStatus?.QueueLength.ToString() ?? "—"
        : Overview?.Length.ToString() ?? "—";

    public bool HasSummary => ServerStatus is not null || Overview is not null;

    /// <summary>
    /// Applies a refreshed queue overview from the backend.
    /// </summary>
    public void ApplyOverview(QueueOverview? overview)
    {
        // The wait text is formatted from the same overview, so a null overview yields a dash.
        Overview = overview;
        EstimatedWaitText = FormatWait(overview?.EstimatedWaitSeconds);
    }

    /// <summary>
    /// Applies a refreshed server status from the backend.
    /// </summary>
    public void ApplyStatus(ServerStatus? status)
    {
        ServerStatus = status;
    }

    public event EventHandler? WlpStatusesChanged;
    /// <summary>
    /// Keyed by ServerId and replaced as a whole on each apply.
    /// </summary>
    private IReadOnlyDictionary<Guid, WlpServerStatus> _wlpStatuses = new Dictionary<Guid, WlpServerStatus>();
    private Guid? _selectedWlpServerId;

    public bool IsWlpServerDisabled(Guid id)
    {
        var status = _wlpStatuses.GetValueOrDefault(id);
        return status is not null && !status.Enabled;
    }

    public void ApplyWlpStatuses(WlpServerStatus[] statuses)
    {
        // A null array is treated as empty; ToDictionary throws if two statuses share a ServerId.
        _wlpStatuses = (statuses ?? []).ToDictionary(status => status.ServerId);
        // Reselecting the same id picks up its new status; an id that is no longer present yields
        // null, which shows "Checking server".
        SelectWlpServer(_selectedWlpServerId);
        WlpStatusesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectWlpServer(Guid? id)
    {
        _selectedWlpServerId = id;
        SelectedWlpStatus = id is { } value ? _wlpStatuses.GetValueOrDefault(value) : null;
        // Raised explicitly because ServerStateText reads the plain _selectedWlpServerId field,
        // and the generated setter stays silent when the looked-up status equals the previous one.
        OnPropertyChanged(nameof(ServerStateText));
        OnPropertyChanged(nameof(OnlineCountText));
        OnPropertyChanged(nameof(QueueLengthText));
    }

    private static string FormatWait(double? seconds)
    {
        // Null, zero and negative values all show a dash.
        if (seconds is null or <= 0)
        {
            return "—";
        }

        var value = seconds.Value;
        if (value < 60)
        {
            // Math.Round rounds halves to even, so 45.4 gives "~45 sec" and 59.5 gives "~60 sec".
            return $"~{(int)Math.Round(value)} sec";
        }

        if (value < 3600)
        {
            // 150 seconds is 2.5 minutes, which rounds to even and gives "~2 min".
            return $"~{(int)Math.Round(value / 60)} min";
        }

        var hours = value / 3600;
        // The format keeps at most one decimal: 5400 gives "~1.5 hr" and 7200 gives "~2 hr".
        return $"~{hours:0.#} hr";
    }
}
