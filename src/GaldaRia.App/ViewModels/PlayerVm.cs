using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaRia.App.Services;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// One row in the launcher's PLAYERS tab: either a character (with avatar, login
/// token and last-played) or a staff account. Backed by a <see cref="Player"/> model.
/// </summary>
public partial class PlayerVm : ObservableObject
{
    public Player Player { get; }

    /// <summary>
    /// These pass straight through to Player and raise no change notifications of their own, so
    /// their bindings refresh only when the row is rebuilt.
    /// </summary>
    public Guid PlayerId => Player.PlayerId;
    public string Username => Player.Username;
    public PlayerType Type => Player.Type;
    public bool IsStaff => Player.Type == PlayerType.Staff;
    public bool IsOnlineNow => Player.IsOnlineNow;

    /// <summary>What the card heads up with: the character name, or the staff username.</summary>
    public string DisplayName => Player.Type == PlayerType.Character ? (Player.CharacterName ?? Player.Username)
                                                                     : Player.Username;

    /// <summary>The role label under the name: "Survivor" / "Admin".</summary>
    public string Role => !IsStaff ? "Survivor" : "Admin";

    /// <summary>
    /// Converted to local time before formatting, so the shown day can differ from the stored UTC
    /// day near midnight.
    /// </summary>
    public string LastPlayedText => Player.LastPlayedAt is { } t ? t.ToLocalTime().ToString("MMM d, yyyy") : "—";
    public bool IsCharacter => Player.Type == PlayerType.Character;
    public string TypeText => IsStaff ? "Staff Account" : "Character";
    public string OnlineText => IsOnlineNow ? "In-Game" : "Offline";

    /// <summary>True when the target is the signed-in account's own character — drives
    /// which per-row actions/buttons make sense to show.</summary>
    public bool IsOwned { get; }

    /// <summary>Own rows without queue servers show Game Login.</summary>
    public bool ShowGameLogin => IsOwned && Player.QueueServers is null;

    /// <summary>Only the signed-in account's own character rows show hours played.</summary>
    public bool ShowHoursPlayed => IsOwned && IsCharacter;

    /// <summary>
    /// Other players' rows show no last-played date, even when the summary supplies one.
    /// </summary>
    public bool ShowLastPlayed => IsOwned;

    /// <summary>Display label for the character's status; staff rows show "—".</summary>
    public string StatusText => Player.CharacterStatus switch
    {
        CharacterStatus.Alive => "Alive",
        CharacterStatus.Graveyard => "Graveyard",
        CharacterStatus.PendingReview => "Pending Review",
        CharacterStatus.PendingAdjustment => "Pending Adjustment",
        CharacterStatus.PendingAlive => "Pending Alive",
        CharacterStatus.PendingDeletion => "Pending Deletion",
        _ => IsStaff ? "—" : "Unknown"
    };

    /// <summary>First 8 hex chars of the player_id GUID, shown in the details panel as
    /// a quick way to eyeball or reference a player without exposing the full value.</summary>
    public string PlayerIdShort => PlayerId == Guid.Empty ? "—" : PlayerId.ToString("N")[..8];

    /// <summary>First 8 hex chars of the character id, or "—" for staff accounts (which
    /// have no character of their own).</summary>
    public string CharacterIdShort =>
        Player.CharacterId is { } cid ? cid.ToString("N")[..8] : "—";

    /// <summary>A placeholder for the player viewer's password field while the spoiler
    /// is closed: the real value swapped for dots. Capped so a long password doesn't
    /// wrap the field; exact length still isn't reachable behind it.</summary>
    public string MaskedPassword => string.IsNullOrEmpty(Player.Password) ? "—" : new string('•', Math.Min(Player.Password.Length, 16));

    /// <summary>
    /// Changing this raises notifications for DisplayPassword and the tooltip, whose getters read
    /// it but aren't notified any other way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayPassword))]
    [NotifyPropertyChangedFor(nameof(RevealPasswordTooltip))]
    private bool _isPasswordRevealed;

    /// <summary>Bound to the player viewer's password box instead of <c>Player.Password</c>
    /// directly, so the real value only shows while revealed.</summary>
    public string DisplayPassword => IsPasswordRevealed && !string.IsNullOrEmpty(Player.Password) ? Player.Password : MaskedPassword;

    /// <summary>Tooltip for the reveal/hide password toggle.</summary>
    public string RevealPasswordTooltip => IsPasswordRevealed ? "Hide password" : "Show password";

    [RelayCommand]
    private void TogglePassword() => IsPasswordRevealed = !IsPasswordRevealed;

    /// <summary>
    /// Every computed property below that reads Detail has to be listed here, or its binding keeps
    /// its pre-load value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    [NotifyPropertyChangedFor(nameof(PronounsText))]
    [NotifyPropertyChangedFor(nameof(AgeText))]
    [NotifyPropertyChangedFor(nameof(HeightText))]
    [NotifyPropertyChangedFor(nameof(PlayStyleText))]
    [NotifyPropertyChangedFor(nameof(BackgroundText))]
    [NotifyPropertyChangedFor(nameof(PersonalityText))]
    [NotifyPropertyChangedFor(nameof(AppearanceText))]
    [NotifyPropertyChangedFor(nameof(HasBackground))]
    [NotifyPropertyChangedFor(nameof(HasPersonality))]
    [NotifyPropertyChangedFor(nameof(HasAppearance))]
    [NotifyPropertyChangedFor(nameof(HoursPlayedText))]
    [NotifyPropertyChangedFor(nameof(SkillsList))]
    [NotifyPropertyChangedFor(nameof(HasSkills))]
    [NotifyPropertyChangedFor(nameof(HasStats))]
    [NotifyPropertyChangedFor(nameof(HoursSurvivedText))]
    [NotifyPropertyChangedFor(nameof(ZombieKillsText))]
    [NotifyPropertyChangedFor(nameof(WeightText))]
    [NotifyPropertyChangedFor(nameof(StatsAsOfText))]
    private CharacterDetail? _detail; // populated for character rows once loaded

    /// <summary>Whether details have been loaded yet -- guards the card against null.</summary>
    public bool HasDetail => Detail is not null;

    public string PronounsText => Detail?.Pronouns ?? "—";
    public string AgeText => Detail?.Age?.ToString() ?? "Unknown";

    /// <summary>cm is the source of truth (Detail.HeightCm); feet+inches is a
    /// rounded derived view for human scanning, not a forced compromise.</summary>
    public string HeightText
    {
        get
        {
            // Covers both a missing detail and a null, zero or negative height. Past this check
            // Detail and HeightCm are known non-null, so .Value cannot throw.
            if (Detail?.HeightCm is not > 0) return "Unknown";
            var cm = Detail.HeightCm.Value;
            // 180 cm / 2.54 = 70.87, which rounds to 71 inches, giving "180 cm (5′ 11″)". Rounding
            // to whole inches happens before the split, so the inches part stays in 0..11 and
            // never shows 12″.
            var totalInches = (int)Math.Round(cm / 2.54, MidpointRounding.AwayFromZero);
            return $"{cm} cm ({totalInches / 12}′ {totalInches % 12}″)";
        }
    }

    /// <summary>
    /// These read Detail and are listed on _detail so they refresh when it loads. The text fields
    /// fall back to empty so hidden sections render nothing.
    /// </summary>
    public string PlayStyleText => Detail?.PlayStyle ?? "—";
    public string BackgroundText => Detail?.Background ?? string.Empty;
    public string PersonalityText => Detail?.Personality ?? string.Empty;
    public string AppearanceText => Detail?.Appearance ?? string.Empty;

    /// <summary>Whether the respective bio section has a value worth rendering --
    /// the card hides empty sections outright instead of leaving a stray blank
    /// header.</summary>
    public bool HasBackground => !string.IsNullOrWhiteSpace(Detail?.Background);
    /// <summary>
    /// Same whitespace rule as HasBackground.
    /// </summary>
    public bool HasPersonality => !string.IsNullOrWhiteSpace(Detail?.Personality);
    public bool HasAppearance => !string.IsNullOrWhiteSpace(Detail?.Appearance);

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero: 12.0 gives "12 hrs",
    /// 12.46 gives "12.5 hrs".
    /// </summary>
    public string HoursPlayedText => Detail?.Player is { } p ? $"{p.HoursPlayed:0.#} hrs" : "—";

    /// <summary>Every skill with a level above zero, ordered by level (highest first),
    /// for the card's skill chip grid.</summary>
    public IReadOnlyList<SkillEntry> SkillsList => Detail?.Skills is { } s
        ? s.Where(kv => kv.Value > 0)
           .OrderByDescending(kv => kv.Value)
           .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
           .Select(kv => new SkillEntry(kv.Key, kv.Value))
           .ToArray()
        : Array.Empty<SkillEntry>();

    /// <summary>
    /// Each call to HasSkills filters and sorts the whole skills dictionary again.
    /// </summary>
    public bool HasSkills => SkillsList.Count > 0;

    // ---- Character Stats (game-world); absent (HasStats false) when the
    // detail carries none.

    public bool HasStats => Detail?.Stats is not null;
    /// <summary>
    /// Each stat is formatted on its own, so a stats block with some null fields shows "—" just for
    /// those.
    /// </summary>
    public string HoursSurvivedText => Detail?.Stats?.HoursSurvived is { } h ? $"{h:0.#} hrs" : "—";
    /// <summary>
    /// "N0" adds group separators from the current culture, e.g. 12345 becomes "12,345" under
    /// en-US.
    /// </summary>
    public string ZombieKillsText => Detail?.Stats?.ZombieKills is { } z ? z.ToString("N0") : "—";
    public string WeightText => Detail?.Stats?.Weight is { } w ? $"{w:0.#} kg" : "—";
    /// <summary>
    /// Empty rather than "—" when there are no stats, so the caption line shows nothing.
    /// </summary>
    public string StatsAsOfText => Detail?.Stats is { } s ? $"as of {s.AsOf.ToLocalTime():MMM d, yyyy h:mm tt}" : string.Empty;

    /// <summary>Set once the public character detail arrives (character rows only) --
    /// the public bio, skills, and stats. See <see cref="ApplyPublicDetail"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGraveyardStory))]
    [NotifyPropertyChangedFor(nameof(GraveyardStoryText))]
    [NotifyPropertyChangedFor(nameof(GraveyardedAtText))]
    [NotifyPropertyChangedFor(nameof(IsGraveyard))]
    [NotifyPropertyChangedFor(nameof(DiscordUsername))]
    [NotifyPropertyChangedFor(nameof(DiscordUsernameText))]
    [NotifyPropertyChangedFor(nameof(ShowDiscordUsername))]
    private PublicCharacterDetail? _publicDetail;

    // ---- Graveyard story (deceased public characters) ----
    // IsGraveyard accepts both the entitlement state (CharacterStatus.Graveyard) and the
    // public status string ("Graveyard") because either one can arrive first depending on
    // which response is being merged. The story itself only ever comes from PublicDetail.

    public bool IsGraveyard => Player.CharacterStatus == CharacterStatus.Graveyard
        || string.Equals(PublicDetail?.Status, "Graveyard", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A story shows only when the character is graveyarded by either source; a story present on a
    /// living character stays hidden.
    /// </summary>
    public bool HasGraveyardStory => IsGraveyard && !string.IsNullOrWhiteSpace(PublicDetail?.GraveyardStory);
    public string GraveyardStoryText => PublicDetail?.GraveyardStory ?? string.Empty;
    public string GraveyardedAtText => PublicDetail?.GraveyardedAt is { } t ? $"as of {t.ToLocalTime():MMM d, yyyy}" : string.Empty;

    [ObservableProperty] private Bitmap? _avatar; // character rows with an image

    public string Initials
    {
        get
        {
            // With ' ', '_', '-' and '.' as separators, "road_warrior" gives "RW" and "Kai" gives
            // "KA". RemoveEmptyEntries drops runs of separators, so a name made only of them falls
            // through to "?".
            var parts = (DisplayName ?? "?").Trim().Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            // Min guards single-letter names, so "x" gives "X" rather than throwing on the range.
            if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
            return (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
        }
    }

    // ---- Discord username (public, display-only) ----

    /// <summary>The character's owner's Discord username, when the backend
    /// provided one. Raw value, not prefixed —
    /// <see cref="DiscordUsernameText"/> applies the "Played by @" framing for display.</summary>
    public string? DiscordUsername => PublicDetail?.DiscordUsername;

    /// <summary>A display-ready line for the owner's Discord username, kept as its own
    /// binding rather than glued onto the character name. Empty when no username.</summary>
    public string DiscordUsernameText =>
        string.IsNullOrWhiteSpace(DiscordUsername) ? string.Empty : "Played by @" + DiscordUsername;

    /// <summary>Whether to show the username as its own line. False for the signed-in's
    /// own card and for items with no username.</summary>
    public bool ShowDiscordUsername => !IsOwned && !string.IsNullOrWhiteSpace(DiscordUsername);

    public static PlayerVm FromCharacterSummary(CharacterSummary s, IImageCache images)
    {
        var status = ParseStatus(s.Status);
        // Summaries carry no account, so the Player gets Guid.Empty and empty strings for id,
        // username and password. PlayerIdShort therefore shows "—" and MaskedPassword shows "—"
        // for these rows.
        var model = new Player(Guid.Empty, string.Empty, string.Empty, PlayerType.Character,
            s.CharacterId, s.Name, status, s.ImageUrl, s.IsOnlineNow, s.LastPlayedAt, null, null, null, null,
            true);
        // Rows built from summaries are never owned, so Game Login, hours played and last played
        // stay hidden and the Discord line may show.
        return new PlayerVm(model, images, isOwned: false); // one of possibly many others'
    }

    /// <summary>
    /// Unknown or blank status text becomes null rather than failing, which StatusText then renders
    /// as "Unknown" for characters.
    /// </summary>
    private static CharacterStatus? ParseStatus(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Enum.TryParse<CharacterStatus>(raw, ignoreCase: true, out var s) ? s : null;

    /// <summary>Fills in the public detail: the shared bio + skills + stats fields.
    /// Sets <see cref="Detail"/> too, so the existing bindings/helpers (<c>HasDetail</c>,
    /// <c>PronounsText</c>, <c>SkillsList</c>, <c>HasStats</c>, ...) light up unchanged.</summary>
    public void ApplyPublicDetail(PublicCharacterDetail pd)
    {
        // PublicDetail is set first so that IsGraveyard and the Discord line are already current
        // when Detail's notifications fire.
        PublicDetail = pd;
        // Detail is rebuilt from the public payload with an empty Guid and username for the player
        // part, since the public detail carries no account identity; only hours played, last
        // played, online state and in-game name are real. Assigning Detail raises every property
        // listed on _detail.
        Detail = new CharacterDetail(
            pd.CharacterId, pd.Name, pd.Pronouns, pd.Birthday, pd.Age,
            pd.PlayStyle, pd.Status, pd.Background, pd.Personality, pd.Appearance,
            pd.ImageUrl, pd.CreatedAt, pd.ApprovedAt,
            new CharacterDetailPlayer(Guid.Empty, string.Empty, pd.HoursPlayed, pd.LastPlayedAt, pd.IsOnlineNow,
                pd.InGameName ?? pd.Name),
            pd.Skills, pd.Stats, pd.HeightCm);
    }

    public PlayerVm(Player player, IImageCache images, bool isOwned = true)
    {
        Player = player;
        IsOwned = isOwned;
        var url = images.ResolveUrl(player.CharacterImageUrl);
        // Fire-and-forget: the constructor returns before the image arrives, and the discarded
        // task means an exception from the cache surfaces nowhere here. Rows whose image URL
        // doesn't resolve never start a load.
        if (url is not null) _ = LoadAvatarAsync(images, url);
    }

    private async Task LoadAvatarAsync(IImageCache images, string url)
    {
        // ConfigureAwait(false) lets the rest of this method run off the UI thread, so Avatar is
        // set through Dispatcher.UIThread.Post rather than directly; a null bitmap leaves Avatar
        // unset and the card keeps showing Initials.
        var bmp = await images.GetAsync(url).ConfigureAwait(false);
        if (bmp is null) return;
        Dispatcher.UIThread.Post(() => Avatar = bmp);
    }
}
