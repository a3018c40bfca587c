/*
 * Turns the recovery engine's progress snapshots and the operator notices feed into bindable state
 * for the launcher window. `Update` is the main entry point. It copies the snapshot into private
 * fields, derives the stage, detail and error texts, then sets the error help, the step states and
 * the primary action in that order, and ends with a single all-properties notification. The feed
 * is loaded once at construction and again by `ReloadNotices`. It supplies the notice cards,
 * banners, register link and maintenance gating; those cards are built lazily and dropped on a
 * language change or reload. Many properties are computed on read, so the view sees new values
 * only after `Raise` fires.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RO3.Recovery.Engine;
using RO3.Recovery.Network;
using RO3.Recovery.Region;
using Ro3.Launcher.Platform;
using Ro3.Launcher.Platform.Notices;
using Ro3.Launcher.Platform.Queue;
using Ro3.Launcher.Services;

namespace Ro3.Launcher.ViewModels;

public sealed class LauncherViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Mirrors of the last snapshot; the computed properties read these fields rather than the
    /// snapshot itself.
    /// </summary>
    private long _downloadedBytes;
    private long _bytesPerSecond;
    private string _stage = "Idle";
    /// <summary>
    /// Starting total; `Update` keeps the current value while the stage is Downloading and the
    /// snapshot reports no total, so the byte counter is never divided against zero mid-download.
    /// </summary>
    private long _totalBytes = 22_400_000_000L;
    private int _selectedPage;
    private bool _motionEnabled = true;
    private bool _hasCurrentFile;
    private bool _sessionVerified;
    private QueueStatus? _queueStatus;
    private IReadOnlyList<NoticeCard>? _notices;
    private IReadOnlyList<LanguageItem>? _languageItems;
    private IReadOnlyList<BannerCard>? _banners;
    /// <summary>
    /// Signature of the banner list the current cards were built from; `ReloadNotices` compares a
    /// fresh signature against it to decide whether to drop the cards.
    /// </summary>
    private string? _bannerSignature;
    // The operator-maintained feed. The baked copy stands by for an absent or damaged
    // file, so the notice surface can never come up empty.
    private static readonly string BakedNotices = NoticesProvider.ReadBaked(typeof(LauncherViewModel).Assembly);
    /// <summary>
    /// Control characters keep fields from running together: Id "a" with image "bc" and Id "ab"
    /// with image "c" give different signatures.
    /// </summary>
    private const string BannerFieldSeparator = "\u001F";
    private const string BannerRecordSeparator = "\u001E";
    /// <summary>
    /// Replaced wholesale by `ReloadNotices`. It can use `BakedNotices` here because static fields
    /// are initialised before any instance.
    /// </summary>
    private NoticesFeed _noticesFeed = NoticesProvider.Load(BakedNotices);

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title => Loc.Get("Game_Name");
    public string StageText { get; private set; }
    public string DetailText { get; private set; }
    public double Progress { get; private set; }
    public string ProgressText { get; private set; }
    public string SpeedText { get; private set; }
    public string ErrorText { get; private set; }
    public bool FailVisible { get; private set; }
    public bool ProgressVisible { get; private set; }
    public bool CanRetry { get; private set; }
    public bool CanRepair { get; private set; }
    // The help disclosure sits beside the failure text, so it shows only where that text is
    // on screen (`ErrorText` is always set alongside `FailVisible`, and is hidden with it).
    public bool ErrorHelpVisible => FailVisible && ShellRegionPolicy.ShowsErrorHelp;

    /// <summary>The "fix this" panel under the failure text. Opened and closed by the shell;
    /// reset whenever the failure text itself goes away, so a stale panel never reappears.</summary>
    public bool ErrorHelpOpen { get; private set; }

    /// <summary>
    /// Opens only while the help can be shown; when it is already open this closes it, since
    /// `!ErrorHelpOpen` is false.
    /// </summary>
    public void ToggleErrorHelp() => SetErrorHelpOpen(!ErrorHelpOpen && ErrorHelpVisible);

    public void CloseErrorHelp() => SetErrorHelpOpen(false);

    /// <summary>
    /// Raises only on an actual change, so repeated closes cost nothing.
    /// </summary>
    private void SetErrorHelpOpen(bool open)
    {
        if (ErrorHelpOpen == open)
        {
            return;
        }
        ErrorHelpOpen = open;
        Raise(nameof(ErrorHelpOpen));
    }

    /// <summary>
    /// Fills the title, cause, numbered steps and code for the help panel from `error`. When the
    /// help cannot be shown it only forces the panel shut.
    /// </summary>
    private void ApplyErrorHelp(string? error)
    {
        if (!ErrorHelpVisible)
        {
            // No notification here; both callers finish with `Raise(null)`, which refreshes this
            // along with everything else.
            ErrorHelpOpen = false;
            return;
        }
        var entry = ErrorHelp.Localize(ErrorHelp.For(error), LocalizedOrNull);
        ErrorHelpTitle = entry.Title;
        ErrorHelpCause = entry.Cause;
        var steps = new List<string>(entry.Steps.Count);
        for (var i = 0; i < entry.Steps.Count; i++)
        {
            // A step "Restart the launcher" at index 0 becomes "1.  Restart the launcher", with a
            // two-space gap after the period.
            steps.Add((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".  " + entry.Steps[i]);
        }
        ErrorHelpSteps = steps;
        var code = error ?? string.Empty;
        // Strips the prefix `Update` puts on `ErrorText` when the text passed in carries it:
        // "Error: net_timeout" becomes "Code: net_timeout", while a bare code is shown as given.
        var prefix = Loc.Get("Error") + ": ";
        if (code.StartsWith(prefix, StringComparison.Ordinal))
        {
            code = code.Substring(prefix.Length);
        }
        ErrorHelpCode = "Code: " + code;
    }

    /// <summary>
    /// The catalogue, or null when the key is missing (Loc.Get echoes the key back).
    /// </summary>
    private static string? LocalizedOrNull(string key)
    {
        // An exact ordinal match with the key means the catalogue has no entry, so callers can
        // fall back with `??`.
        var value = Loc.Get(key);
        return string.Equals(value, key, StringComparison.Ordinal) ? null : value;
    }

    public string? ErrorHelpTitle { get; private set; }
    public string? ErrorHelpCause { get; private set; }
    public IReadOnlyList<string>? ErrorHelpSteps { get; private set; }
    public string? ErrorHelpCode { get; private set; }

    /// <summary>
    /// English fallbacks for the panel chrome when the catalogue lacks the key.
    /// </summary>
    public string? ErrorHelpFixTitle => LocalizedOrNull("Ui_ErrorHelpFix") ?? "How to fix it";
    public string? ErrorHelpTooltip => LocalizedOrNull("Ui_ErrorHelpTooltip") ?? "What does this error mean?";
    public string? ErrorHelpCloseText => LocalizedOrNull("Ui_ErrorHelpClose") ?? "Close";

    public string QueueStatusText
    {
        get
        {
            // Several clusters can be reported; `Pick` chooses the one shown, and `multiple` is
            // true only when more than one cluster is listed.
            var chosen = QueueStatusPresentation.Pick(_queueStatus);
            var multiple = _queueStatus is not null && _queueStatus.Clusters is { Count: > 1 };
            return QueueStatusPresentation.Format(
                chosen, multiple,
                Loc.Get("Queue_Busy"),
                Loc.Get("Queue_Full"),
                Loc.Get("Queue_BusyNoWait"),
                Loc.Get("Queue_Minutes"),
                Loc.Get("Queue_UnderMinute"));
        }
    }

    /// <summary>
    /// An empty status text hides the queue line and brings the actions title back in its place.
    /// </summary>
    public bool QueueStatusVisible => !string.IsNullOrEmpty(QueueStatusText);
    public bool ActionsTitleVisible => !QueueStatusVisible;

    /// <summary>
    /// These three properties all derive from `_queueStatus`, so each one is raised here.
    /// </summary>
    public void SetQueueStatus(QueueStatus status)
    {
        _queueStatus = status;
        Raise(nameof(QueueStatusText));
        Raise(nameof(QueueStatusVisible));
        Raise(nameof(ActionsTitleVisible));
    }

    public double ProgressPercent
    {
        get
        {
            // A verified Ready session reads as 100% whatever the last snapshot's progress was.
            if (_stage == "Ready" && _sessionVerified)
            {
                return 100;
            }
            // Fraction to clamped percentage: 0.456 gives 45.6, and 1.2 is held at 100. The value
            // is 0 whenever the progress area is hidden.
            return ProgressVisible ? Math.Max(0, Math.Min(100, Progress * 100)) : 0;
        }
    }
    /// <summary>
    /// Whole-number text: 45.6 is shown as "46%".
    /// </summary>
    public string ProgressPercentText => ProgressPercent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    // The percentage shows while bytes are moving, and as the finished figure once the
    // session is verified.
    public bool ProgressPercentVisible => _stage == "Downloading" || _stage == "Ready" && _sessionVerified;
    /// <summary>
    /// The speed and ETA line replaces the stage name only while bytes are moving at a measured
    /// rate.
    /// </summary>
    public string ProgressInfoText => _stage == "Downloading" && _bytesPerSecond > 0 ? TransferText : StageText;
    // The detail line names the phase in hand only -- a file under verification, work
    // under way. Stage names already occupy the progress line above, so the outcome
    // story (Complete / Ready / Failed / Idle) would only ever repeat it.
    public bool DetailVisible => !FailVisible
        && _hasCurrentFile
        && !string.IsNullOrEmpty(DetailText)
        && Array.IndexOf(WorkingStages, _stage) >= 0;
    /// <summary>
    /// For example, 1,500,000,000 of 22,400,000,000 bytes reads "1.5 GB / 22.4 GB". The text is
    /// empty when the stage shows no counter or no total is known.
    /// </summary>
    public string PackageText => RecoveryDownloadPresentation.ShowsByteCounter(_stage) && _totalBytes > 0 ? FormatBytes(_downloadedBytes) + " / " + FormatBytes(_totalBytes) : string.Empty;
    /// <summary>
    /// Whole seconds come from long division. For example, 1,000,000,000 bytes left at 50,000,000
    /// B/s gives 20, shown as "00:00:20". Whole days count as hours, so two days read "48:00:00".
    /// The dash stands in when the speed is zero or nothing is left to fetch.
    /// </summary>
    public string EtaText => RecoveryDownloadPresentation.ShowsRemainingTime(_stage) && _bytesPerSecond > 0 && _totalBytes > _downloadedBytes
        && TimeSpan.FromSeconds((_totalBytes - _downloadedBytes) / Math.Max(1, _bytesPerSecond)) is var left
        ? ((long)left.TotalHours).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + left.ToString(@"\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
        : "—";
    /// <summary>
    /// For example, with speed "DL 5 MB/s", no catalogue entries and a non-Asian client, this reads
    /// "DL 5 MB/s · ETA 00:00:20".
    /// </summary>
    public string TransferText
    {
        get
        {
            // Speed and remaining time side by side; the Asian client uses its own
            // fixed words, other clients the catalogue's with English fallbacks.
            var cn = RegionProfile.Current.IsAsia;
            var speed = SpeedText;
            // Only the leading "DL " marker is swapped; a speed without it (such as the dash)
            // passes through unchanged.
            if (cn && speed.StartsWith("DL ", StringComparison.Ordinal))
            {
                speed = "下载 " + speed.Substring(3);
            }
            else if (!cn && speed.StartsWith("DL ", StringComparison.Ordinal))
            {
                speed = (LocalizedOrNull("Ui_TransferDownload") ?? "DL") + " " + speed.Substring(3);
            }
            // A null `eta` selects the English "ETA " word; otherwise the catalogue word is
            // followed by a space.
            var eta = cn ? null : LocalizedOrNull("Ui_TransferEta");
            var left = cn ? "剩余 " : (eta is null ? "ETA " : eta + " ");
            return speed + " · " + left + EtaText;
        }
    }
    public string PrimaryActionKind { get; private set; }
    public string PrimaryActionLabel { get; private set; }
    public string PrimaryActionText => PrimaryActionLabel;
    public string? PrimaryActionIcon { get; private set; }
    /// <summary>
    /// The filled glyph variant applies to the play icon alone.
    /// </summary>
    public bool PrimaryActionIconFilled => PrimaryActionIcon == "IconPlay";
    public bool PrimaryActionHasIcon => PrimaryActionIcon is not null;
    /// <summary>
    /// Starts at the normal size; `ComputePrimaryAction` re-derives it on every update from whether
    /// a maintenance label is in force.
    /// </summary>
    public double PrimaryActionFontSize { get; private set; } = ShellRegionPolicy.PrimaryActionLabelFontSize(maintenance: false);
    public bool PrimaryActionVisible { get; private set; }
    public bool PrimaryActionEnabled { get; private set; }
    /// <summary>
    /// Retry shows only on failure when no primary action occupies the button slot.
    /// </summary>
    public bool RetryVisible => FailVisible && !PrimaryActionVisible;
    public string StepInstallState { get; private set; } = "Pending";
    public string StepVerifyState { get; private set; } = "Pending";
    public string StepReadyState { get; private set; } = "Pending";
    /// <summary>
    /// The step indicators compare against the exact state strings that `SetSteps` writes.
    /// </summary>
    public bool StepInstallActive => StepInstallState == "Active";
    public bool StepVerifyActive => StepVerifyState == "Active";
    public bool StepReadyActive => StepReadyState == "Active";
    public string RetryLabel => Loc.Action("retry");
    public string RepairLabel => Loc.Action("repair");
    public string RepairText => Loc.Action("repair");
    public bool MaintenanceActive { get; private set; }
    /// <summary>
    /// Set by the shell. It only takes effect when `ComputePrimaryAction` next runs, where it
    /// disables Play.
    /// </summary>
    public bool MaintenanceConfirmPending { get; set; }
    // The maintenance label is shown on two display lines, split at its first line break.
    public bool MaintenanceLabelVisible { get; private set; }
    public string MaintenanceLine1 { get; private set; } = string.Empty;
    public string MaintenanceLine2 { get; private set; } = string.Empty;
    public bool MaintenanceLine2Visible => !string.IsNullOrEmpty(MaintenanceLine2);
    public string PrimaryActionAppearance => MaintenanceLabelVisible ? "Maintenance" : "Normal";
    // Held at a fixed size so the button keeps its height whatever the label.
    public double MaintenanceClockFontSize => 14;
    /// <summary>
    /// Both setters raise only when the value actually changes.
    /// </summary>
    public int SelectedPage { get => _selectedPage; set { if (_selectedPage != value) { _selectedPage = value; Raise(nameof(SelectedPage)); } } }
    public bool MotionEnabled { get => _motionEnabled; set { if (_motionEnabled != value) { _motionEnabled = value; Raise(nameof(MotionEnabled)); } } }
    public IReadOnlyList<string> Languages => ShellRegionPolicy.LanguageDisplayNames;
    /// <summary>
    /// Display names unknown to the policy, and the language already in use, are ignored. The
    /// setter raises nothing itself; the repaint comes from `RaiseLanguageChanged`.
    /// </summary>
    public string Language { get => ShellRegionPolicy.DisplayNameForLanguageCode(Loc.Language); set { if (ShellRegionPolicy.TryGetLanguageCode(value, out var code)) { if (string.Equals(code, Loc.Language, StringComparison.Ordinal)) { return; } Loc.SetLanguage(code); } } }
    public string LanguageBadge => ShellRegionPolicy.LanguageBadge(Language);
    public IReadOnlyList<LanguageItem> LanguageItems
    {
        get
        {
            if (_languageItems is null)
            {
                // Captured once so every item is compared against the same current name.
                var current = Language;
                var items = new List<LanguageItem>();
                foreach (var name in ShellRegionPolicy.LanguageDisplayNames)
                {
                    // Exactly the item whose display name matches the current language ordinally
                    // is marked current.
                    items.Add(new LanguageItem(name, ShellRegionPolicy.LanguageBadge(name), string.Equals(name, current, StringComparison.Ordinal)));
                }
                _languageItems = items;
            }
            return _languageItems;
        }
    }
    public bool LanguageMenuOpen { get; private set; }
    public void SetLanguageMenuOpen(bool open)
    {
        if (LanguageMenuOpen == open)
        {
            return;
        }

        LanguageMenuOpen = open;
        Raise(nameof(LanguageMenuOpen));
        if (open)
        {
            // Rebuilt on every open, so the current-language mark reflects any switch made since
            // the last build.
            _languageItems = null;
            Raise(nameof(LanguageItems));
        }
    }
    public void SelectLanguage(string displayName)
    {
        // The menu closes even when the name was not recognised.
        Language = displayName;
        SetLanguageMenuOpen(false);
    }
    public IReadOnlyList<NoticeCard> Notices
    {
        get
        {
            // Cards follow the operator's titles and notes, in the client's chosen language.
            if (_notices is null)
            {
                var cards = new List<NoticeCard>();
                // The feed picks each notice's text for the current language code, so the cached
                // cards are valid only for that language.
                foreach (var notice in _noticesFeed.Resolve(Loc.Language))
                {
                    cards.Add(new NoticeCard(notice));
                }
                _notices = cards;
            }
            return _notices;
        }
    }
    public IReadOnlyList<BannerCard> Banners
    {
        get
        {
            if (_banners is null)
            {
                RebuildBanners();
            }
            // `RebuildBanners` always assigns `_banners`, which is why the null-forgiving operator
            // holds.
            return _banners!;
        }
    }

    /// <summary>
    /// Rebuilds the card list for the current feed so the signature moves with it
    /// -- every construction path goes through here.
    /// </summary>
    private void RebuildBanners()
    {
        // Builds new card objects, so any artwork already loaded onto the old cards is not carried
        // over.
        var cards = new List<BannerCard>();
        foreach (var banner in _noticesFeed.Banners)
        {
            cards.Add(new BannerCard(banner));
        }
        _banners = cards;
        // Recorded together with the cards so the signature always describes the list the view is
        // showing.
        _bannerSignature = BannerSignature(_noticesFeed.Banners);
    }

    private static string BannerSignature(IReadOnlyList<BannerEntry> banners)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var banner in banners)
        {
            // Each banner adds "Id·Image·Link" followed by a record mark; a null link appends
            // nothing between the separators.
            sb.Append(banner.Id).Append(BannerFieldSeparator).Append(banner.ImageUrl).Append(BannerFieldSeparator).Append(banner.LinkUrl).Append(BannerRecordSeparator);
        }
        return sb.ToString();
    }
    public string NavHome => Loc.Get("Ui_NavHome");
    public string NavNews => Loc.Get("Ui_NavNews");
    public string NavSettings => Loc.Get("Ui_NavSettings");
    // Register is not a page: the row is shown only when the policy admits an address
    // from the feed's links.
    public string NavRegister => Loc.Get("Ui_NavRegister");
    /// <summary>
    /// Null when the policy admits no address from the feed's links, which hides the register row.
    /// </summary>
    public string? RegisterUrl => ShellRegionPolicy.RegisterUrlFor(_noticesFeed.Links);
    public bool RegisterVisible => RegisterUrl is not null;

    /// <summary>The links section the feed currently carries.</summary>
    public LauncherLinks FeedLinks => _noticesFeed.Links;

    public bool NoticesDividerVisible => ShellRegionPolicy.ShowsNoticesLeadDivider;
    public string RecoveryChannel => Loc.Get("Ui_RecoveryChannel");
    public string SignedContent => Loc.Get("Ui_SignedContent");
    public string NoticesTitle => Loc.Get("Ui_NoticesTitle");
    public string NoticesLead => Loc.Get("Ui_NoticesLead");
    public string OfficialChannel => Loc.Get("Ui_OfficialChannel");
    public string InstallTitle => Loc.Get("Ui_InstallTitle");
    public string InstallBody
    {
        // A finished step shows the shared "Complete" word in place of its description.
        get => StepInstallState == "Complete" ? StepComplete : Loc.Get("Ui_InstallBody");
    }
    public string VerifyTitle => Loc.Get("Ui_VerifyTitle");
    public string VerifyBody
    {
        get => StepVerifyState == "Complete" ? StepComplete : Loc.Get("Ui_VerifyBody");
    }
    public string ReadyTitle => Loc.Get("Ui_ReadyTitle");
    public string ReadyBody
    {
        get => StepReadyState == "Complete" ? StepComplete : Loc.Get("Ui_ReadyBody");
    }
    public string StepComplete => LocalizedOrNull("Ui_StepComplete") ?? "Complete";
    public string AllNews => LocalizedOrNull("Ui_AllNews") ?? "All news";
    public string LearnMore => LocalizedOrNull("Ui_LearnMore") ?? "Learn more";
    public string BannerPreviousName => LocalizedOrNull("Ui_BannerPrevious") ?? "Previous banner";
    public string BannerNextName => LocalizedOrNull("Ui_BannerNext") ?? "Next banner";
    public string BannerOfName(int index, int count)
    {
        var format = LocalizedOrNull("Ui_BannerOf") ?? "Banner {0} of {1}";
        // Invariant formatting: the fallback with (2, 5) gives "Banner 2 of 5".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, index, count);
    }
    public string RecoveryActions => Loc.Get("Ui_RecoveryActions");
    public string NewsTitle => Loc.Get("Ui_NewsTitle");
    public string NewsLead => Loc.Get("Ui_NewsLead");
    public string NewsCard1Title => Loc.Get("Ui_NewsCard1Title");
    public string NewsCard1Body => Loc.Get("Ui_NewsCard1Body");
    public string NewsCard2Title => Loc.Get("Ui_NewsCard2Title");
    public string NewsCard2Body => Loc.Get("Ui_NewsCard2Body");
    public string SettingsTitle => Loc.Get("Ui_SettingsTitle");
    public string LanguageLabel => Loc.Get("Ui_LanguageLabel");
    public string MotionLabel => Loc.Get("Ui_MotionLabel");
    public string DiagnosticsTitle => Loc.Get("Ui_DiagnosticsTitle");
    public string DiagnosticsBody => Loc.Get("Ui_DiagnosticsBody");
    public string FileIntegrity => Loc.Get("Ui_FileIntegrity");
    public string LocalLogs => Loc.Get("Ui_LocalLogs");
    public string MinimizeName => Loc.Get("Minimize");
    public string CloseName => Loc.Get("QuitApp");

    public void Update(RecoveryLauncherSnapshot snapshot, bool sessionVerified)
    {
        // All derived text is recomputed from this snapshot; nothing from the previous one
        // survives except the total-bytes carry-over below.
        var stage = snapshot.Stage;
        _stage = stage;
        _downloadedBytes = snapshot.DownloadedBytes;
        // Example: a Downloading snapshot with TotalBytes 0 keeps the earlier total, while any
        // other stage with no total clears it to 0 and hides the counter and ETA.
        _totalBytes = snapshot.TotalBytes > 0 ? snapshot.TotalBytes : (stage == "Downloading" ? _totalBytes : 0);
        _bytesPerSecond = snapshot.BytesPerSecond;
        _sessionVerified = sessionVerified;
        // Gates `DetailVisible`; when there is no current file the detail line would only echo the
        // stage text.
        _hasCurrentFile = !string.IsNullOrEmpty(snapshot.CurrentFile);
        StageText = MapStage(stage);
        // Engine phase names at the start of the file text are swapped for their catalogue labels.
        DetailText = string.IsNullOrEmpty(snapshot.CurrentFile) ? StageText : LocalizePhasePrefix(snapshot.CurrentFile);
        Progress = snapshot.Progress;
        ProgressText = snapshot.Progress.ToString("P1", System.Globalization.CultureInfo.InvariantCulture);
        // The dash appears for stages that show no speed and for a zero or negative rate.
        SpeedText = RecoveryDownloadPresentation.ShowsSpeed(stage) && snapshot.BytesPerSecond > 0 ? RecoveryDownloadPresentation.Speed(snapshot.BytesPerSecond) : "—";
        FailVisible = stage == "Failed";
        // Idle shows neither a progress bar nor a failure.
        ProgressVisible = !FailVisible && stage != "Idle";
        // Protection-start refusals get their own description. Other failures read "Error:
        // <code>", with "  rollback=<result>" appended unless no rollback was required; outside
        // Failed the text is empty.
        ErrorText = FailVisible && snapshot.ErrorCode is not null && snapshot.ErrorCode.StartsWith("asia_protection_starting:", StringComparison.Ordinal)
            ? AsiaProtectionRefusal.Describe(snapshot.ErrorCode, Loc.Get)
            : FailVisible ? Loc.Get("Error") + ": " + snapshot.ErrorCode + (snapshot.RollbackResult != "not_required" ? "  rollback=" + snapshot.RollbackResult : string.Empty)
            : string.Empty;
        CanRetry = snapshot.CanRetry;
        CanRepair = snapshot.CanRepair;
        // The raw error code is passed here, not `ErrorText`, so the help lookup keys on the
        // engine code itself.
        ApplyErrorHelp(FailVisible ? snapshot.ErrorCode : null);
        // Step states and the primary action run after `CanRepair` is assigned, because the
        // maintenance gate narrows that value.
        ApplyStepStates(stage, sessionVerified);
        ComputePrimaryAction(snapshot, sessionVerified, stage);
        // A null name tells WPF bindings that every property changed, which also covers the many
        // computed getters.
        Raise(null);
    }

    private void ApplyStepStates(string stage, bool sessionVerified)
    {
        // A failure leaves the steps as they were, so the indicators still show how far the run
        // got.
        if (stage == "Failed")
        {
            return;
        }
        if (Array.IndexOf(InstallActiveStages, stage) >= 0)
        {
            SetSteps("Active", "Pending", "Pending");
            return;
        }
        if (Array.IndexOf(VerifyActiveStages, stage) >= 0)
        {
            SetSteps("Complete", "Active", "Pending");
            return;
        }
        if (stage == "ReadyToUpdate")
        {
            SetSteps("Complete", "Complete", "Pending");
            return;
        }
        if (stage == "Ready")
        {
            // Ready lights the last step only after the session is verified; before that it stays
            // Pending beside two completed steps.
            SetSteps("Complete", "Complete", sessionVerified ? "Active" : "Pending");
            return;
        }
        // Covers Idle, the ReadyToInstall, ReadyToVerify and ReadyToSelfUpdate stages,
        // SelfUpdating and any unknown stage.
        SetSteps("Pending", "Pending", "Pending");
    }

    /// <summary>
    /// Stage groups for the three step indicators; Resolving and Downloading count as the install
    /// step.
    /// </summary>
    private static readonly string[] InstallActiveStages = new[] { "Resolving", "Downloading" };
    private static readonly string[] VerifyActiveStages = new[] { "Applying", "Scanning", "Verifying", "Adopting", "Repairing" };
    /// <summary>
    /// Stages that count as active work, which is when the detail line may show.
    /// </summary>
    private static readonly string[] WorkingStages = new[] { "Resolving", "Downloading", "Applying", "Scanning", "Verifying", "Adopting", "Repairing", "SelfUpdating" };
    /// <summary>
    /// Phase names the engine may put at the start of its current-file text, checked in this order.
    /// </summary>
    private static readonly string[] EnginePhases = new[] { "Extracting", "Applying", "Finalizing", "Verifying" };

    private void SetSteps(string install, string verify, string ready)
    {
        StepInstallState = install;
        StepVerifyState = verify;
        StepReadyState = ready;
    }

    private void ComputePrimaryAction(RecoveryLauncherSnapshot snapshot, bool sessionVerified, string stage)
    {
        // The resolver decides the kind from the stage, the snapshot's required action and
        // verification; the rest of this method only dresses and gates that choice.
        var kind = PrimaryActionResolver.Resolve(stage, snapshot.RequiredAction, sessionVerified);
        PrimaryActionKind = kind.ToString();
        PrimaryActionLabel = LabelFor(kind);
        // A filled triangle reads as "start the game"; the glyph shape follows
        // the action kind rather than the button text alone.
        PrimaryActionIcon = IconFor(kind);
        // Working keeps the button visible but disabled; NoAction hides it.
        PrimaryActionEnabled = kind != Platform.PrimaryActionKind.NoAction && kind != Platform.PrimaryActionKind.Working;
        PrimaryActionVisible = kind != Platform.PrimaryActionKind.NoAction;
        // The maintenance window is judged against the current clock on every update, so the gate
        // can open or close between snapshots without a feed reload.
        var maintenance = MaintenanceGate.Evaluate(_noticesFeed.Maintenance, LauncherClock.UtcNow);
        MaintenanceActive = maintenance.IsActive;
        var gate = MaintenanceGate.Apply(kind, maintenance, Loc.Action("maintenance"), _noticesFeed.Maintenance, Loc.Get("Maintenance_Window_Pattern"));
        // While a maintenance confirmation is pending, a Play button stays disabled.
        var confirmArming = MaintenanceConfirmPending && kind == Platform.PrimaryActionKind.Play;
        // Each gate can only turn the button off; none of them can enable a button the resolver
        // left disabled.
        PrimaryActionEnabled = PrimaryActionEnabled && gate.PrimaryEnabled && !confirmArming;
        CanRepair = CanRepair && gate.CanRepair;
        if (gate.LabelOverride is not null)
        {
            PrimaryActionLabel = gate.LabelOverride;
        }
        // The label override is what switches the button to the maintenance size and appearance.
        PrimaryActionFontSize = ShellRegionPolicy.PrimaryActionLabelFontSize(maintenance: gate.LabelOverride is not null);
        MaintenanceLabelVisible = gate.LabelOverride is not null;
        if (MaintenanceLabelVisible)
        {
            // "Maintenance\n02:00–04:00" splits into Line1 "Maintenance" and Line2 "02:00–04:00";
            // a label with no break fills Line1 only.
            var split = gate.LabelOverride.IndexOf('\n');
            MaintenanceLine1 = split < 0 ? gate.LabelOverride : gate.LabelOverride.Substring(0, split);
            MaintenanceLine2 = split < 0 ? string.Empty : gate.LabelOverride.Substring(split + 1);
        }
        else
        {
            MaintenanceLine1 = string.Empty;
            MaintenanceLine2 = string.Empty;
        }
    }

    /// <summary>
    /// Engine progress reads interpolate English phase names behind a localized
    /// separator; each leading phase is looked up once and left untouched when no
    /// translation exists.
    /// </summary>
    private static string LocalizePhasePrefix(string text)
    {
        // Only the first matching phase is translated; the rest of the text is kept verbatim.
        foreach (var phase in EnginePhases)
        {
            var separator = phase + ": ";
            if (text.StartsWith(separator, StringComparison.Ordinal))
            {
                var key = "Phase_" + phase;
                var localized = Loc.Get(key);
                // "Extracting: data.pak" with no "Phase_Extracting" entry stays "Extracting:
                // data.pak"; with an entry, only the word before the colon changes.
                var label = string.Equals(localized, key, StringComparison.Ordinal) ? phase : localized;
                return label + ": " + text.Substring(separator.Length);
            }
        }
        return text;
    }

    private static string? IconFor(PrimaryActionKind kind)
    {
        switch (kind)
        {
            // Retry and Download share the download glyph. Kinds not listed, NoAction among them,
            // get no icon, which `PrimaryActionHasIcon` reports.
            case Platform.PrimaryActionKind.Retry:
            case Platform.PrimaryActionKind.Download:
                return "IconDownload";
            case Platform.PrimaryActionKind.UpdateLauncher:
                return "IconUpdateLauncher";
            case Platform.PrimaryActionKind.Verify:
                return "IconVerify";
            case Platform.PrimaryActionKind.Play:
                return "IconPlay";
            case Platform.PrimaryActionKind.Working:
                return "IconWorking";
            default:
                return null;
        }
    }

    private static string LabelFor(PrimaryActionKind kind)
    {
        switch (kind)
        {
            case Platform.PrimaryActionKind.Play:
                return Loc.Action("play");
            case Platform.PrimaryActionKind.Download:
                return Loc.Action("install");
            case Platform.PrimaryActionKind.Verify:
                return Loc.Action("verifyexisting");
            case Platform.PrimaryActionKind.Retry:
                // The Retry kind is labelled with the "update" action text.
                return Loc.Action("update");
            case Platform.PrimaryActionKind.UpdateLauncher:
                return Loc.Action("selfupdate");
            case Platform.PrimaryActionKind.Working:
                return Loc.Action("working");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// A language switch reaches the window through this one explicit repaint.
    /// </summary>
    public void RaiseLanguageChanged()
    {
        // Notice text and the current-language mark depend on the language, so these caches are
        // dropped; each is rebuilt on its next read.
        _notices = null;
        _languageItems = null;
        // Banners are left standing: they are banner art, not language-bound copy.
        Raise(null);
    }

    /// <summary>
    /// Re-reads the feed the operators edit and rebuilds every card.
    /// </summary>
    public void ReloadNotices()
    {
        // The baked copy is passed again, so a reload finding a missing or damaged file still
        // yields a feed.
        _noticesFeed = NoticesProvider.Load(BakedNotices);
        _notices = null;
        // Rebuilt only when the banner signature moves: a notice-only reload keeps
        // the standing cards, so their rotation keeps its place.
        if (!string.Equals(BannerSignature(_noticesFeed.Banners), _bannerSignature, StringComparison.Ordinal))
        {
            _banners = null;
        }
        // Only the maintenance flag is refreshed here; the button's gating is re-derived when
        // `Update` next runs.
        MaintenanceActive = MaintenanceGate.Evaluate(_noticesFeed.Maintenance, LauncherClock.UtcNow).IsActive;
        Raise(null);
    }

    public void ShowError(string message)
    {
        // For errors raised outside an engine snapshot: the message becomes the stage detail and
        // the failure text, and every action is withdrawn.
        StageText = Loc.Get("Error");
        DetailText = message;
        ErrorText = message;
        FailVisible = true;
        ProgressVisible = false;
        PrimaryActionVisible = false;
        PrimaryActionEnabled = false;
        PrimaryActionKind = Platform.PrimaryActionKind.NoAction.ToString();
        MaintenanceLabelVisible = false;
        CanRetry = false;
        CanRepair = false;
        // Clearing this hides the detail line alongside the failure text.
        _hasCurrentFile = false;
        ApplyErrorHelp(message);
        Raise(null);
    }

    /// <summary>
    /// Stages with no catalogue entry fall through and are shown under their own name.
    /// </summary>
    private static string MapStage(string stage) => stage switch
    {
        "Idle" => Loc.Get("Loading_Launcher_Config"),
        "Resolving" => Loc.Get("Reading_Config"),
        "ReadyToInstall" => Loc.Get("Download_Required_Resources"),
        "ReadyToUpdate" => Loc.Get("Game_Need_Update"),
        "ReadyToVerify" => Loc.Get("Verification_Required"),
        "Scanning" => Loc.Get("Checking_Installed_Game"),
        "Downloading" => Loc.Get("Download_Game_Resources"),
        "Applying" => Loc.Get("Unzipping"),
        "Verifying" => Loc.Get("Checking_Installed_Game"),
        "Adopting" => Loc.Get("Registering_Existing_Game"),
        "Repairing" => Loc.Get("Game_Reload_On_Damage"),
        "SelfUpdating" => Loc.Get("Launcher_Need_Update"),
        "ReadyToSelfUpdate" => Loc.Get("Launcher_Need_Update"),
        "Ready" => Loc.Get("Newest"),
        "Failed" => Loc.Get("Error"),
        _ => stage
    };

    private static string FormatBytes(long bytes)
    {
        // Decimal steps of 1000: 1,500,000 becomes 1500 KB, then "1.5 MB". Past TB the value just
        // grows, so 2,000,000,000,000,000 reads "2000 TB".
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Negative counts are shown as "0 B".
        double value = Math.Max(0, bytes);
        var unit = 0;
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // Plain bytes show no decimals; larger units keep at most two, with trailing zeros
        // dropped, so 1.234 MB reads "1.23 MB".
        return value.ToString(unit == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// Passing null notifies bindings that all properties changed.
    /// </summary>
    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Pairs the notice kind with the launcher's colour vocabulary. A notice that
    /// carries its own colour passes it straight through for foreground and line.
    /// </summary>
    public sealed class NoticeCard
    {
        public NoticeCard(ResolvedNotice notice)
        {
            Tag = notice.Tag;
            Title = notice.Title;
            Body = notice.Body;
            Date = notice.Date;
            HasTag = !string.IsNullOrEmpty(notice.Tag);
            HasDate = !string.IsNullOrEmpty(notice.Date);
            // The background always comes from the kind; an appearance colour overrides only the
            // foreground and the line, and the accent follows the foreground.
            var colors = ColorsFor(notice.Kind);
            KindFg = notice.AppearanceColor ?? colors[0];
            KindBg = colors[1];
            KindLine = notice.AppearanceColor ?? colors[2];
            Accent = KindFg;
        }

        public string? Tag { get; private set; }
        public string Title { get; private set; }
        public string Body { get; private set; }
        public string? Date { get; private set; }
        public bool HasTag { get; private set; }
        public bool HasDate { get; private set; }
        public string KindFg { get; private set; }
        public string KindBg { get; private set; }
        public string KindLine { get; private set; }
        public string Accent { get; private set; }

        // { fg, bg, line }
        internal static string[] ColorsFor(string kind) => kind switch
        {
            "update" => new[] { "#1B49AE", "#EEF2FA", "#DFE5F1" },
            "event" => new[] { "#357752", "#EDF3E6", "#C2D3B8" },
            "maintenance" => new[] { "#7A5418", "#FBF4E6", "#E2CFA4" },
            "security" => new[] { "#9C3B3B", "#FBECEA", "#E6B9B3" },
            _ => new[] { "#293D5A", "#F1F3F6", "#DDE1E8" }
        };
    }

    /// <summary>
    /// One rotation slot: a URL pair plus the artwork the view binds to.
    /// </summary>
    public sealed class BannerCard : INotifyPropertyChanged
    {
        /// <summary>
        /// Card fields are copied from the entry once; the image is attached later by whoever
        /// fetches the artwork.
        /// </summary>
        public BannerCard(BannerEntry banner)
        {
            Id = banner.Id;
            ImageUrl = banner.ImageUrl;
            LinkUrl = banner.LinkUrl;
            HasLink = banner.HasLink;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; private set; }
        public string ImageUrl { get; private set; }
        public string? LinkUrl { get; private set; }
        public bool HasLink { get; private set; }

        private ImageSource? _image;

        /// <summary>
        /// Set once the artwork is available: the card raises alone, so a slow download
        /// never moves the rotation or the dots.
        /// </summary>
        public ImageSource? Image
        {
            get => _image;
            // Raises both properties on every assignment, even when the same image is set again.
            set { _image = value; RaiseCard(nameof(Image)); RaiseCard(nameof(HasImage)); }
        }

        /// <summary>
        /// Derived from the stored image, so it is only refreshed when `Image` raises it.
        /// </summary>
        public bool HasImage => _image is not null;

        private void RaiseCard(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class LanguageItem
    {
        /// <summary>
        /// Snapshot of one language menu row; `IsCurrent` is fixed when the list is built and is
        /// rebuilt with it.
        /// </summary>
        public LanguageItem(string name, string badge, bool isCurrent)
        {
            Name = name;
            Badge = badge;
            IsCurrent = isCurrent;
        }

        public string Name { get; private set; }
        public string Badge { get; private set; }
        public bool IsCurrent { get; private set; }
    }
}
