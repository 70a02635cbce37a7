/*
 * Manages an external necroid command-line tool on disk and drives it to patch a game install with
 * a chosen mod set, reporting progress through events. EnsureUpToDateAsync runs in the background:
 * it installs the tool (from an older on-disk layout, or by downloading the latest release) or
 * asks it to update itself, then checks mods for updates once a workspace pointer exists, and
 * always ends with RefreshStateAsync. PatchAsync waits for that background task, then initializes
 * the workspace, installs the stack, retries once after a reinit or pristine resync, and
 * re-derives the state. Both operations share the state fields, the log list and two per-operation
 * flags set by scanning tool output lines.
 */
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GaldaRia.Platform;

namespace GaldaRia.App.Services.Necroid;

/// <summary>
/// In-app necroid integration. Owns the lifecycle of the necroid binary the
/// launcher manages: bootstrap, self-update, per-workspace mod-version checks
/// and on-demand install.
/// </summary>
/// <remarks>
/// Binary+data layout (single-dir, no version retention):
/// <list type="bullet">
///   <item><c>necroid/bin/necroid(.exe)</c> — the executable.</item>
///   <item><c>necroid/bin/data/…</c>         — the data folder shipped with the release.</item>
/// </list>
/// Each release fully replaces <c>necroid/bin/</c> in place (it ships its own
/// data sub-folder). No pinning — every bootstrap pulls the latest GitHub release.
/// </remarks>
public sealed class NecroidPatchService : IPatchService
{
    /// <summary>Necroid release channel — always the latest GitHub release.</summary>
    private const string GitHubReleasesUrl =
        "https://api.github.com/repos/ralleria/necroid/releases/latest";

    /// <summary>
    /// HttpClient name for necroid GitHub calls.
    /// </summary>
    public const string HttpClientName = "necroid-releases";

    /// <summary>
    /// Mods selected by default on first run.
    /// </summary>
    public static readonly IReadOnlyList<string> FirstRunDefaults =
    [
        "auto-login", "more-zoom", "notifications",
        "ghost-zombie-fix", "no-radio-fzzt", "slow-chunk-fix", "weather-flash-fix",
        "no-zombie-cull",
    ];

    /// <summary>
    /// Arguments for the mod update check; --json makes stdout parseable by ParseUpdatedCount.
    /// </summary>
    private static readonly string[] ModUpdateArgs = ["mod-update", "--pull-new", "--json"];

    private readonly IHttpClientFactory _httpFactory;
    private readonly IUserPreferencesStore _prefs;
    private readonly INecroidCatalog _catalog;
    /// <summary>
    /// One runner serves every necroid invocation: bootstrap, update, doctor, init, install and
    /// resync.
    /// </summary>
    private readonly NecroidProcessRunner _runner = new();
    /// <summary>
    /// Guards only _logLines, which background tasks append to while UI code reads LogLines; the
    /// state fields are not locked.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _logLines = [];
    private readonly ILogger<NecroidPatchService> _log;

    /// <summary>
    /// Stays Checking until the first refresh decides Patched, NotPatched or Unknown.
    /// </summary>
    private PatchState _state = PatchState.Checking;
    private string _buttonLabel = "Patch PZ";
    /// <summary>
    /// Set by RefreshStateAsync once a workspace resolves to a PZ install; SetState then labels
    /// NotPatched as "Repatch PZ" instead of "Patch PZ".
    /// </summary>
    private bool _previouslyInitialized;
    private bool _hasModUpdates;
    private bool _isBootstrapping;
    /// <summary>
    /// Last full bootstrap run, awaited by PatchAsync. It starts completed so a patch before any
    /// bootstrap does not block. The skip path in EnsureUpToDateAsync does not replace it.
    /// </summary>
    private Task _bootstrapTask = Task.CompletedTask;

    public NecroidPatchService(
        IHttpClientFactory httpFactory,
        IUserPreferencesStore prefs,
        INecroidCatalog catalog,
        ILogger<NecroidPatchService> log)
    {
        _httpFactory = httpFactory;
        _prefs = prefs;
        _catalog = catalog;
        _log = log;
    }

    public PatchState State => _state;
    public string ButtonLabel => _buttonLabel;

    /// <summary>True after a mod-update check reported updated mods; cleared by a successful patch.</summary>
    public bool HasModUpdates => _hasModUpdates;

    /// <summary>
    /// True while the background bootstrap (download + self-update + mod-update) is
    /// running. Clears once the bootstrap finishes regardless of outcome, so the
    /// user can retry without restarting.
    /// </summary>
    public bool IsBootstrapping => _isBootstrapping;

    public IReadOnlyList<string> LogLines
    {
        // Returns a copy taken under the lock, so callers can enumerate it while background
        // appends continue.
        get { lock (_gate) return _logLines.ToArray(); }
    }

    public event EventHandler? StateChanged;
    public event EventHandler? LogAppended;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<double?>? ProgressChanged;
    /// <summary>
    /// Fires when a full <see cref="EnsureUpToDateAsync"/> run or a <see cref="PatchAsync"/>
    /// completes, with success/failure.
    /// </summary>
    public event EventHandler<bool>? OperationCompleted;

    /// <summary>
    /// Builds the mod list to install. A missing or empty saved selection falls back to
    /// FirstRunDefaults. Otherwise saved names are kept only if they match a catalog BaseName
    /// exactly (ordinal), e.g. saved [a, b] with catalog [a, c] yields [a]. A null catalog, or any
    /// exception including cancellation, returns the saved list unfiltered. If no saved name
    /// survives the filter, the result is empty.
    /// </summary>
    async Task<IReadOnlyList<string>> ResolveSelectedModsAsync(CancellationToken ct)
    {
        var saved = _prefs.Current.EnabledNecroidMods;
        if (saved is null || saved.Count == 0)
            return FirstRunDefaults;

        try
        {
            var catalog = await _catalog.GetAsync(forceRefresh: false, ct).ConfigureAwait(false);
            if (catalog is null) return saved;

            var known = new HashSet<string>(catalog.Mods.Select(m => m.BaseName), StringComparer.Ordinal);
            return saved.Where(known.Contains).ToList();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Catalog fetch failed during selection resolution.");
            return saved;
        }
    }

    /// <summary>
    /// Skip path: the binary exists, force is false and the last successful check is within the
    /// policy interval. It only refreshes state. It does not set IsBootstrapping, write
    /// LastNecroidCheck, raise OperationCompleted or replace _bootstrapTask.
    /// </summary>
    public Task EnsureUpToDateAsync(bool force = false, CancellationToken ct = default)
    {
        // Skip the full bootstrap pipeline if we checked recently and the binary
        // is already present on disk. The cheap RefreshStateAsync step still runs
        // so chrome state is current.
        if (!force && File.Exists(BinaryPath)
            && UpdateCheckPolicy.IsWithinInterval(_prefs.Current.LastNecroidCheck))
        {
            _log.LogDebug("Skipping necroid auto-check (within {Hours}h window).", UpdateCheckPolicy.Interval.TotalHours);
            if (_state != PatchState.Patching) SetState(PatchState.Checking);
            return Task.Run(async () =>
            {
                try { await RefreshStateAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { /* shutdown */ }
            }, ct);
        }

        // Leaves an in-flight Patching state and its "Patching…" label alone.
        if (_state != PatchState.Patching) SetState(PatchState.Checking);
        SetBootstrapping(true);
        // Reset so JavaToolMissing can fire once during this run.
        _javaMissingFiredThisOp = false;

        var task = Task.Run(async () =>
        {
            // Stays true unless a step returns false or throws; the flag decides whether the check
            // timestamp is saved.
            var succeeded = true;
            try
            {
                // A fresh install already gets the latest release, so only an existing binary goes
                // through self-update.
                if (!File.Exists(BinaryPath))
                {
                    SetStatus("Installing necroid\u2026");
                    SetProgress(0);
                    AppendLog("necroid not installed — fetching latest release…");
                    await BootstrapBinaryAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    SetStatus("Checking necroid for updates\u2026");
                    SetProgress(null);
                    if (!await SelfUpdateAsync(ct).ConfigureAwait(false))
                        succeeded = false;
                }

                // The mod update check needs a workspace, which exists only after a patch has run
                // init.
                if (HasWorkspacePointer())
                {
                    SetStatus("Checking for mod updates\u2026");
                    SetProgress(0.66);
                    if (!await CheckModUpdatesAsync(ct).ConfigureAwait(false))
                        succeeded = false;
                }
            }
            // A cancelled check is incomplete, so it does not count as a check for the interval.
            catch (OperationCanceledException) { succeeded = false; /* shutdown */ }
            catch (Exception ex)
            {
                succeeded = false;
                _log.LogWarning(ex, "necroid bootstrap/self-update failed.");
                AppendLog($"[update warning] {ex.Message}");
            }
            finally
            {
                // Runs on every outcome, so the state reflects disk even after a failed or
                // cancelled update.
                SetStatus("Refreshing state…");
                SetProgress(null);
                try { await RefreshStateAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                // Only a fully successful run starts a new interval; a failure leaves the old
                // timestamp, so the next call checks again.
                if (succeeded)
                {
                    _prefs.Current.LastNecroidCheck = DateTimeOffset.UtcNow;
                    _prefs.Save();
                }
                // Cleared before OperationCompleted, so handlers already see IsBootstrapping as
                // false.
                SetBootstrapping(false);
                OperationCompleted?.Invoke(this, succeeded);
            }
        }, ct);
        _bootstrapTask = task;
        return task;
    }

    /// <summary>
    /// Returns null when the binary or a resolvable PZ install is missing; otherwise returns
    /// whatever the state file reader yields.
    /// </summary>
    public IReadOnlySet<string>? GetInstalledMods()
    {
        if (!File.Exists(BinaryPath)) return null;
        var pzInstall = TryGetClientPzInstall(BinDir);
        if (pzInstall is null) return null;
        return NecroidStateFile.TryReadInstalledMods(pzInstall);
    }

    public IReadOnlyDictionary<string, string>? GetInstalledModVersions()
    {
        if (!File.Exists(BinaryPath)) return null;
        var pzInstall = TryGetClientPzInstall(BinDir);
        if (pzInstall is null) return null;
        return NecroidStateFile.TryReadInstalledModVersions(pzInstall);
    }

    /// <summary>
    /// Decides the state as a ladder. No binary, no resolvable PZ install, no installed mods, a
    /// selected mod not installed, or a non-zero doctor exit each give NotPatched. Passing every
    /// check gives Patched, and any exception gives Unknown. Installed mods outside the selection
    /// do not matter. For example, installed {a, b} with selection [a] is Patched if doctor exits
    /// 0.
    /// </summary>
    public async Task RefreshStateAsync(CancellationToken ct = default)
    {
        try
        {
            // Patching is not overwritten with Checking, so a refresh called from PatchAsync keeps
            // the "Patching…" label until the final state is set.
            if (_state != PatchState.Patching) SetState(PatchState.Checking);

            if (!File.Exists(BinaryPath))
            {
                _previouslyInitialized = false;
                SetState(PatchState.NotPatched);
                return;
            }

            var pzInstall = TryGetClientPzInstall(BinDir);
            if (pzInstall is null)
            {
                _previouslyInitialized = false;
                SetState(PatchState.NotPatched);
                return;
            }

            // A workspace exists, so a NotPatched state reads as "Repatch PZ" rather than "Patch PZ".
            _previouslyInitialized = true;

            var installed = NecroidStateFile.TryReadInstalledMods(pzInstall);
            if (installed is null || installed.Count == 0)
            {
                SetState(PatchState.NotPatched);
                return;
            }

            // Selected mods that aren't installed yet require a repatch.
            var selected = await ResolveSelectedModsAsync(ct).ConfigureAwait(false);
            // Only missing selected mods force a repatch; extra installed ones are ignored.
            if (selected.Where(m => !installed.Contains(m)).Any())
            {
                SetState(PatchState.NotPatched);
                return;
            }

            // Any non-zero doctor exit code is treated as drift.
            if (await VerifyInstallAsync(ct).ConfigureAwait(false) != 0)
            {
                AppendLog("Drift detected (likely Steam validate) — repatch required.");
                SetState(PatchState.NotPatched);
                return;
            }

            SetState(PatchState.Patched);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Necroid state refresh failed.");
            SetState(PatchState.Unknown);
        }
    }

    /// <summary>
    /// A second call while the state is Patching returns at once and raises no OperationCompleted.
    /// </summary>
    public async Task PatchAsync(CancellationToken ct = default)
    {
        if (_state == PatchState.Patching)
        {
            return;
        }

        // Waits for a background bootstrap so two necroid runs don't touch bin/ at once. Its
        // failures are ignored here because the bootstrap reports them itself.
        try { await _bootstrapTask.ConfigureAwait(false); } catch { }

        SetState(PatchState.Patching);
        ClearLog();
        SetProgress(0.0);
        _javaMissingFiredThisOp = false;
        // Both output-scanning flags start clear, so markers from earlier runs don't steer this
        // patch's recovery or suppress the Java event.
        _needsReinit = false;

        bool success = false;
        try
        {
            if (!File.Exists(BinaryPath))
            {
                SetStatus("Installing necroid…");
                await BootstrapBinaryAsync(ct).ConfigureAwait(false);
            }
            SetStatus("Initializing workspace…");
            SetProgress(0.15);
            await EnsureWorkspaceAsync(ct).ConfigureAwait(false);
            SetStatus("Installing mod stack…");
            SetProgress(0.35);
            SetProgress(null);
            // A non-zero exit gets exactly one recovery-and-retry; a second failure throws into
            // the catch below.
            var rc = await InstallStackAsync(ct).ConfigureAwait(false);
            if (rc != 0)
            {
                rc = await RecoverAndRetryInstallAsync(ct).ConfigureAwait(false);
                if (rc != 0)
                    throw new InvalidOperationException($"necroid install failed (exit {rc}).");
            }

            SetStatus("Verifying install…");
            SetProgress(0.9);

            // The refresh decides the outcome. Success means Patched, so Unknown or NotPatched
            // after a clean install counts as failure.
            await RefreshStateAsync(ct).ConfigureAwait(false);
            // Ensures the operation never ends with the state still Patching.
            if (_state == PatchState.Patching)
                SetState(PatchState.NotPatched);
            success = _state == PatchState.Patched;
            if (success)
            {
                // The mod-updates flag is cleared only after a verified patch.
                SetHasModUpdates(false);
                SetProgress(1.0);
            }
        }
        catch (OperationCanceledException)
        {
            AppendLog("[cancelled]");
            SetState(PatchState.NotPatched);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Necroid patch failed.");
            AppendLog($"[error] {ex.Message}");
            SetState(PatchState.NotPatched);
        }
        finally
        {
            // Raised on every path, including cancellation and errors, which report false.
            OperationCompleted?.Invoke(this, success);
        }
    }

    /// <summary>
    /// First tries to reuse a binary from the older versioned layout. Otherwise it fetches the
    /// latest release JSON and picks the first asset whose name contains the OS-arch suffix and
    /// ends in .zip, ignoring case; on Linux x64, "necroid-linux-x64.zip" matches "linux-x64". The
    /// zip is downloaded into NecroidDir, the bin tree is replaced by its contents, and the
    /// binary's presence is checked.
    /// </summary>
    private async Task BootstrapBinaryAsync(CancellationToken ct)
    {
        // Try the cheap hot-migration first: lift binary + data out of a previous
        // version's layout if it's still on disk. Avoids a re-download for
        // anyone with a pre-"no version retention" install.
        if (TryMigrateFromVersionedLayout())
        {
            AppendLog("Migrated necroid binary from previous layout.");
            return;
        }

        var http = _httpFactory.CreateClient(HttpClientName);
        AppendLog("Checking latest necroid release…");
        var release = await http.GetFromJsonAsync<GitHubRelease>(GitHubReleasesUrl, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty release payload from GitHub.");
        var tag = release.TagName ?? throw new InvalidOperationException("Release has no tag.");

        var assetSuffix = AssetSuffixForRid();
        var asset = release.Assets?.FirstOrDefault(a =>
            a.Name is not null && a.Name.Contains(assetSuffix, StringComparison.OrdinalIgnoreCase)
                                && a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No necroid release asset matched suffix '{assetSuffix}'.");

        AppendLog($"Downloading {asset.Name}…");
        SetStatus($"Downloading {asset.Name}…");
        Directory.CreateDirectory(AppPaths.NecroidDir);
        var zipPath = Path.Combine(AppPaths.NecroidDir, $"necroid-{tag}.zip");

        // ResponseHeadersRead streams the body in chunks instead of buffering the whole archive in
        // memory.
        using (var resp = await http.GetAsync(asset.BrowserDownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(zipPath);
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            int lastPct = -1;
            while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                copied += read;
                // Progress is reported only when the length is known and positive. The integer
                // percentage throttles events to one per percent; with 2,000,000 bytes, the first
                // report is at 20,000 bytes (0.01).
                if (total is { } t && t > 0)
                {
                    var pct = (int)(copied * 100 / t);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        SetProgress((double)copied / t);
                    }
                }
            }
            if (total > 0) SetProgress(1.0);
        }

        AppendLog("Extracting…");
        SetStatus("Extracting…");
        SetProgress(null);
        // The old tree is removed before extraction so files from the previous release don't
        // remain alongside the new data folder.
        if (Directory.Exists(BinDir)) Directory.Delete(BinDir, true);
        Directory.CreateDirectory(BinDir);
        ZipFile.ExtractToDirectory(zipPath, BinDir);
        // Removing the archive is best effort; a failure only leaves the zip behind.
        try { File.Delete(zipPath); } catch { /* best effort */ }

        // Handles archives that wrap everything in one top-level folder, so BinaryPath lands
        // directly in bin/.
        FlattenSingleSubdir(BinDir);

        if (!File.Exists(BinaryPath))
            throw new FileNotFoundException("necroid binary not found after extract at " + BinaryPath);

        // Sets mode 0755 on non-Windows systems so the binary can be executed; a failure is only
        // logged.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(BinaryPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not chmod necroid binary.");
            }
        }

        AppendLog($"necroid {tag} installed.");
    }

    /// <summary>
    /// Returns false without touching anything if bin/ already holds the binary, or if versions/ or
    /// current.txt is missing, or if the named version folder lacks the executable. Otherwise it
    /// moves versions/&lt;current&gt; to bin/ (current.txt containing X moves versions/X) and
    /// removes the old layout. Any exception returns false, so the caller downloads instead.
    /// </summary>
    private bool TryMigrateFromVersionedLayout()
    {
        try
        {
            if (Directory.Exists(BinDir) && File.Exists(BinaryPath)) return false;
            var versionsDir = Path.Combine(AppPaths.NecroidDir, "versions");
            var currentFile = Path.Combine(AppPaths.NecroidDir, "current.txt");
            if (!Directory.Exists(versionsDir) || !File.Exists(currentFile)) return false;

            var current = File.ReadAllText(currentFile).Trim();
            if (string.IsNullOrEmpty(current)) return false;

            var fromPath = Path.Combine(versionsDir, current);
            var exeName = OperatingSystem.IsWindows() ? "necroid.exe" : "necroid";
            if (!File.Exists(Path.Combine(fromPath, exeName))) return false;

            // bin/ can exist without a binary; it is removed because Directory.Move fails when the
            // destination already exists.
            if (Directory.Exists(BinDir)) Directory.Delete(BinDir, true);
            Directory.Move(fromPath, BinDir);
            try { Directory.Delete(versionsDir, true); } catch { /* leave */ }
            try { File.Delete(currentFile); } catch { /* leave */ }
            return File.Exists(BinaryPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "necroid layout migration failed.");
            return false;
        }
    }

    /// <summary>
    /// Returns false on a non-zero exit, marking the bootstrap run failed so its check timestamp is
    /// not saved.
    /// </summary>
    private async Task<bool> SelfUpdateAsync(CancellationToken ct)
    {
        AppendLog("Checking for necroid update…");
        // --force: the launcher picks the channel (releases/latest), so necroid must not
        // refuse a downgrade.
        var rc = await Run(ct, "update", "--yes", "--force").ConfigureAwait(false);
        if (rc != 0)
        {
            AppendLog($"[update notice] necroid update exited {rc}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The pointer file gates the mod update check and skips init in EnsureWorkspaceAsync.
    /// </summary>
    private static bool HasWorkspacePointer() =>
        File.Exists(Path.Combine(BinDir, "data", ".necroid-pointer.json"));

    /// <summary>
    /// Every line still goes through OnNecroidLine for logging and marker scans, while stdout is
    /// also collected separately for JSON parsing. A non-zero exit returns false and leaves
    /// HasModUpdates unchanged.
    /// </summary>
    private async Task<bool> CheckModUpdatesAsync(CancellationToken ct)
    {
        AppendLog("Checking for mod updates…");
        var stdout = new StringBuilder();
        var rc = await _runner.RunAsync(
                BinaryPath, BinDir, ModUpdateArgs,
                onLine: OnNecroidLine, onStdoutLine: line => stdout.AppendLine(line),
                ct: ct,
                env: null)
            .ConfigureAwait(false);

        if (rc != 0)
        {
            AppendLog($"[mod-update notice] exited {rc}");
            return false;
        }

        // Only a positive count sets HasModUpdates; a zero count never clears it here, and only a
        // successful patch clears it.
        var updatedCount = ParseUpdatedCount(stdout.ToString());
        if (updatedCount > 0)
        {
            SetHasModUpdates(true);
            AppendLog($"{updatedCount} mod(s) updated — re-patch to apply.");
        }
        else
        {
            AppendLog("All mods up to date.");
        }
        return true;
    }

    /// <summary>
    /// Parses from the first '{' onward, so any text printed before the JSON is skipped. It counts
    /// entries in "results" whose "status" is exactly "updated"; for example
    /// {"results":[{"status":"updated"},{"status":"current"}]} gives 1. A missing brace, a missing
    /// array or malformed JSON gives 0.
    /// </summary>
    private static int ParseUpdatedCount(string stdout)
    {
        var jsonStart = stdout.IndexOf('{');
        if (jsonStart < 0) return 0;

        try
        {
            using var doc = JsonDocument.Parse(stdout.AsMemory(jsonStart));
            if (!doc.RootElement.TryGetProperty("results", out var results)
                || results.ValueKind != JsonValueKind.Array)
                return 0;

            int count = 0;
            foreach (var result in results.EnumerateArray())
            {
                if (result.TryGetProperty("status", out var status)
                    && status.ValueKind == JsonValueKind.String
                    && string.Equals(status.GetString(), "updated", StringComparison.Ordinal))
                    count++;
            }
            return count;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// StateChanged is raised only on a real change, so repeated calls with the same value stay
    /// silent.
    /// </summary>
    private void SetBootstrapping(bool value)
    {
        if (_isBootstrapping == value) return;
        _isBootstrapping = value;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetHasModUpdates(bool value)
    {
        if (_hasModUpdates == value) return;
        _hasModUpdates = value;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// <c>necroid doctor --to client</c> reports actionable drift. Returns the exit code.
    /// </summary>
    private async Task<int> VerifyInstallAsync(CancellationToken ct)
    {
        // Doctor output is not logged; it is only scanned for the Java marker.
        return await _runner.RunAsync(
                BinaryPath,
                BinDir,
                ["doctor", "--to", "client"],
                onLine: DetectJavaMissing,
                ct: ct,
                env: null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A non-zero init exit throws, which PatchAsync logs as an error and turns into NotPatched.
    /// </summary>
    private async Task EnsureWorkspaceAsync(CancellationToken ct)
    {
        // necroid init --from client is the workspace bootstrap; skipped once the pointer exists.
        if (HasWorkspacePointer()) return;
        AppendLog("Initializing necroid workspace…");
        var rc = await Run(ct, "init", "--from", "client", "--yes").ConfigureAwait(false);
        if (rc != 0) throw new InvalidOperationException($"necroid init failed (exit {rc}).");
    }

    /// <summary>
    /// For selection [auto-login, more-zoom], the call is: install --replace auto-login more-zoom
    /// --to client. An empty selection skips the run and returns 0, which counts as success.
    /// </summary>
    private async Task<int> InstallStackAsync(CancellationToken ct)
    {
        var selected = await ResolveSelectedModsAsync(ct).ConfigureAwait(false);
        if (selected.Count == 0)
        {
            AppendLog("No mods selected — skipping install.");
            return 0;
        }
        AppendLog("Installing mod stack…");
        var args = new List<string> { "install", "--replace" };
        args.AddRange(selected);
        args.AddRange(["--to", "client"]);
        return await Run(ct, args.ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// Auto-recover path for <c>necroid install</c> failures caused by a stale pristine baseline.
    /// </summary>
    private async Task ResyncPristineAsync(CancellationToken ct)
    {
        // Output lines pass through OnNecroidLine, so a reinit marker printed here sets
        // _needsReinit before the exception below reaches RecoverAndRetryInstallAsync.
        var rc = await Run(ct, "resync-pristine", "--yes", "--force-version-drift", "--force-orphans")
            .ConfigureAwait(false);
        if (rc != 0)
            throw new InvalidOperationException($"necroid resync-pristine failed (exit {rc}).");
    }

    /// Re-runs the workspace bootstrap from the PZ install, whether or not a pointer exists.
    private async Task ReinitWorkspaceAsync(CancellationToken ct)
    {
        AppendLog("Re-bootstrapping necroid workspace from PZ install…");
        // Unlike EnsureWorkspaceAsync, this does not check the pointer, so an existing but broken
        // workspace is rebuilt.
        var rc = await Run(ct, "init", "--from", "client", "--yes").ConfigureAwait(false);
        if (rc != 0) throw new InvalidOperationException($"necroid init failed (exit {rc}).");
    }

    /// Recovers from a failed install by re-initializing the workspace or resyncing
    /// the pristine baseline, then retries the install once.
    private async Task<int> RecoverAndRetryInstallAsync(CancellationToken ct)
    {
        // If the failed install printed a reinit marker, it reinitializes and retries. Otherwise
        // it resyncs the pristine baseline; if the resync fails and its output printed a marker,
        // it falls back to reinit. A resync failure without a marker propagates to PatchAsync. In
        // every branch the install is retried only once, and that exit code is returned.
        if (_needsReinit)
        {
            SetStatus("Re-bootstrapping necroid workspace…");
            SetProgress(null);
            AppendLog("Install failed — workspace lost; re-running `necroid init` and retrying…");
            _needsReinit = false;
            await ReinitWorkspaceAsync(ct).ConfigureAwait(false);
            SetStatus("Reinstalling mod stack…");
            SetProgress(null);
            return await InstallStackAsync(ct).ConfigureAwait(false);
        }

        SetStatus("Resyncing pristine baseline…");
        SetProgress(null);
        AppendLog("Install failed — resyncing pristine baseline and retrying…");
        try
        {
            await ResyncPristineAsync(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException) when (_needsReinit)
        {
            // resync-pristine itself requires an init; fall back to the reinit path inline.
            SetStatus("Re-bootstrapping necroid workspace…");
            SetProgress(null);
            AppendLog("Resync requires reinit — re-running `necroid init` and retrying…");
            // Cleared as the flag is acted on, so it reflects only output produced after this
            // point.
            _needsReinit = false;
            await ReinitWorkspaceAsync(ct).ConfigureAwait(false);
            SetStatus("Reinstalling mod stack…");
            SetProgress(null);
            return await InstallStackAsync(ct).ConfigureAwait(false);
        }
        SetStatus("Reinstalling mod stack…");
        SetProgress(null);
        return await InstallStackAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every shared invocation runs in BinDir with OnNecroidLine as the line handler and no extra
    /// environment.
    /// </summary>
    private Task<int> Run(CancellationToken ct, params string[] args) =>
        _runner.RunAsync(BinaryPath, BinDir, args, OnNecroidLine, ct, null);

    /// Logs a necroid output line and checks it for known failure markers.
    private void OnNecroidLine(string line)
    {
        // Lines are logged first, then scanned for the Java and reinit markers.
        AppendLog(line);
        DetectJavaMissing(line);
        DetectReinitNeeded(line);
    }

    /// <summary>
    /// Case-insensitive substrings that, when seen in any line, send recovery down the reinit path.
    /// </summary>
    private static readonly string[] ReinitMarkers =
    [
        "config.json is missing",
        "clientPzInstall is not configured",
        "run `necroid init`",
        "necroid init --from client",
    ];

    /// <summary>
    /// Set by DetectReinitNeeded. It is cleared at the start of PatchAsync and when recovery acts
    /// on it.
    /// </summary>
    private bool _needsReinit;

    private void DetectReinitNeeded(string line)
    {
        // Once set, the flag stays set for the rest of the operation, and later lines are not
        // checked.
        if (_needsReinit) return;
        foreach (var marker in ReinitMarkers)
        {
            if (line.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                _needsReinit = true;
                return;
            }
        }
    }

    /// <summary>
    /// Matched case-sensitively, unlike the reinit markers.
    /// </summary>
    private const string JavaMissingMarker = "ERROR: TOOL_MISSING:java";
    /// <summary>
    /// Reset at the start of each full EnsureUpToDateAsync run and each PatchAsync, so
    /// JavaToolMissing fires at most once per operation.
    /// </summary>
    private bool _javaMissingFiredThisOp;

    private void DetectJavaMissing(string line)
    {
        if (_javaMissingFiredThisOp) return;
        if (!line.Contains(JavaMissingMarker, StringComparison.Ordinal)) return;
        _javaMissingFiredThisOp = true;
        JavaToolMissing?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? JavaToolMissing;

    /// Real PZ install path. Priority: the <c>clientPzInstall</c> override from the
    /// workspace's <c>necroid/config.json</c>, then the workspace pointer's <c>pzInstall</c>.
    /// Returns null until necroid has bootstrapped a workspace.
    internal static string? TryGetClientPzInstall(string binDir)
    {
        // If the pointer's pzInstall is "/games/pz", it reads /games/pz/necroid/config.json and
        // prefers its clientPzInstall; if that is absent or blank, "/games/pz" is returned.
        var dataDir = Path.Combine(binDir, "data");
        var pointer = TryReadJsonString(Path.Combine(dataDir, ".necroid-pointer.json"), "pzInstall");
        if (pointer is null) return null;
        return TryReadJsonString(Path.Combine(pointer, "necroid", "config.json"), "clientPzInstall") ?? pointer;
    }

    /// <summary>
    /// Returns null for a missing file, a read or parse error, an absent or non-string property, or
    /// a blank value.
    /// </summary>
    private static string? TryReadJsonString(string path, string property)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            using var doc = JsonDocument.Parse(fs);
            return doc.RootElement.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The label is recomputed on every call, but StateChanged fires only when the state value
    /// changes. A label change caused by _previouslyInitialized alone is therefore not announced.
    /// </summary>
    private void SetState(PatchState s)
    {
        var changed = _state != s;
        _state = s;
        _buttonLabel = s switch
        {
            PatchState.Patching  => "Patching…",
            PatchState.Checking  => "Patch PZ",
            PatchState.NotPatched => _previouslyInitialized ? "Repatch PZ" : "Patch PZ",
            _                    => "Patch PZ",
        };
        if (changed) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the list update is locked; the event is raised outside the lock on the calling thread.
    /// </summary>
    private void AppendLog(string line)
    {
        lock (_gate) _logLines.Add(line);
        LogAppended?.Invoke(this, EventArgs.Empty);
    }

    private void ClearLog()
    {
        lock (_gate) _logLines.Clear();
        LogAppended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Status and progress are not stored, only raised. Null progress is sent for phases with no
    /// measurable fraction.
    /// </summary>
    private void SetStatus(string status) => StatusChanged?.Invoke(this, status);
    private void SetProgress(double? value) => ProgressChanged?.Invoke(this, value);

    // ----------------------------------------------------------------
    // Filesystem layout helpers — single source of truth for paths.
    // ----------------------------------------------------------------

    /// <summary>
    /// Directory containing the necroid binary and its data/ subfolder. Each release
    /// fully replaces this tree in place; no version subdirectories.
    /// </summary>
    public static string BinDir => Path.Combine(AppPaths.NecroidDir, "bin");

    /// <summary>
    /// The executable name is necroid.exe on Windows and necroid elsewhere.
    /// </summary>
    public static string BinaryPath =>
        Path.Combine(BinDir, OperatingSystem.IsWindows() ? "necroid.exe" : "necroid");

    /// <summary>
    /// Returns the release-asset filename suffix for the current OS and architecture:
    /// <c>&lt;os&gt;-&lt;arch&gt;</c>.
    /// </summary>
    private static string AssetSuffixForRid()
    {
        // Architectures other than X64 and Arm64 fall back to x64. macOS on Arm64 gives
        // "macos-arm64", and any OS other than Windows or macOS is treated as Linux.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64   => "x64",
            Architecture.Arm64 => "arm64",
            _                  => "x64",
        };
        if (OperatingSystem.IsWindows()) return $"windows-{arch}";
        if (OperatingSystem.IsMacOS())   return $"macos-{arch}";
        return $"linux-{arch}";
    }

    /// <summary>
    /// If extraction nests the binary inside a single subdirectory, lift its contents into <paramref name="root"/>.
    /// </summary>
    private static void FlattenSingleSubdir(string root)
    {
        // It acts only when root holds exactly one entry and that entry is a directory. For
        // example, bin/necroid-linux-x64/{necroid, data} becomes bin/{necroid, data}, and the
        // emptied folder is then deleted.
        var entries = Directory.EnumerateFileSystemEntries(root).ToList();
        if (entries.Count != 1) return;
        var only = entries[0];
        if (!Directory.Exists(only)) return;
        foreach (var child in Directory.EnumerateFileSystemEntries(only))
        {
            var dest = Path.Combine(root, Path.GetFileName(child));
            if (Directory.Exists(child)) Directory.Move(child, dest);
            else File.Move(child, dest);
        }
        Directory.Delete(only, true);
    }

    /// <summary>
    /// Holds only the release fields used here, mapped from the API's snake_case names; other JSON
    /// properties are ignored.
    /// </summary>
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string? TagName { get; set; }

        [JsonPropertyName("assets")]
        public List<GitHubAsset>? Assets { get; set; }
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("browser_download_url")]
        public string? BrowserDownloadUrl { get; set; }
    }
}
