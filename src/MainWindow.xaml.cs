using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Ro3.Launcher.Platform;
using Ro3.Launcher.Platform.Notices;
using Ro3.Launcher.Platform.Queue;
using Ro3.Launcher.Regions.Asia;
using Ro3.Launcher.Services;
using Ro3.AsiaLaunchProof;
using RO3.Recovery.Flow;
using RO3.Recovery.Region;
using Ro3.Launcher.ViewModels;

namespace Ro3.Launcher
{
    public partial class MainWindow : Window
    {
        private LauncherFlow? _flow;
        private RecoveryLauncherCoordinator? _coordinator;
        private LauncherSettings? _settings;
        private TrayChrome? _tray;
        private DispatcherTimer? _pollTimer;
        private readonly LauncherViewModel _viewModel = new();
        private readonly List<string> _startupEvents = new();
        private bool _actionInFlight;
        // The game is running with the launcher out of the way — it must stay open so
        // it can react to maintenance and its own progress.
        private bool _residentGame;
        private readonly QueueStatusSchedule _queueStatusSchedule = new();
        private DispatcherTimer? _queueStatusTimer;
        private bool _queueStatusInFlight;
        // Notices are short-lived headlines, so the feed is re-read on the same cadence
        // the browser uses — otherwise a hold stays up after the statuspage clears it.
        private const double NoticesRefreshSeconds = 60d;
        private DispatcherTimer? _noticesRefreshTimer;
        private string? _noticesConfigPath;
        private bool _maintenanceWasActive;
        // A maintenance window must end in a verified, unblocked launch — never on the
        // notice vanishing alone. If verification stalls, the hold releases after this.
        private const double MaintenanceHoldTimeoutSeconds = 30d;
        private DispatcherTimer? _maintenanceHoldTimer;
        // Banner autoplay cadence, matching the browser publisher (5s).
        private const double BannerAutoplaySeconds = 5d;
        private DispatcherTimer? _bannerTimer;
        private int _bannerIndex;
        private IReadOnlyList<LauncherViewModel.BannerCard>? _bannerCards;
        private string? _appliedLinksSignature;
        private string? _managedClientPath;

        // Keep the launcher's own design surface on one ratio in windowed mode. This
        // locks the drawn game body, not the Win32 frame: caption/borders still add a
        // few pixels around it.
        private const double SurfaceAspectRatio = 1.5;
        private const int WmSizing = 0x0214;
        private const int WmGetMinMaxInfo = 0x0024;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo
        {
            public int Size;
            public Win32Rect Monitor;
            public Win32Rect Work;
            public int Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MinMaxInfo
        {
            public Win32Point Reserved;
            public Win32Point MaxSize;
            public Win32Point MaxPosition;
            public Win32Point MinTrackSize;
            public Win32Point MaxTrackSize;
        }

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            VersionText.Text = "Launcher v" + LauncherVersion.ToSemanticVersion(GetType().Assembly.GetName().Version);
            ApplyCommunityLinks();
            Loc.LanguageChanged += () =>
            {
                _viewModel.RaiseLanguageChanged();
                PersistLanguage();
                Dispatcher.BeginInvoke(new Action(ApplyNoticesMotion), DispatcherPriority.ContextIdle);
            };
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            AddHandler(System.Windows.Documents.Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnHyperlinkRequestNavigate));
        }

        private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenExternalUrl(e.Uri?.AbsoluteUri);
            e.Handled = true;
        }

        private static void TryMigrateSelfUpdateBaseUrl(string configPath)
        {
            try
            {
                string config = System.IO.File.ReadAllText(configPath);
                string rewritten = NaEndpointMigration.ApplySelfUpdateBase(config);
                // Ordinal equality means an unchanged config is never rewritten, so the staging
                // file only appears when there is a change.
                if (string.Equals(rewritten, config, StringComparison.Ordinal))
                {
                    return;
                }
                // Stage-then-swap keeps the config intact if a read handle blocks
                // a direct replace after first launch.
                string staging = configPath + ".migrating";
                System.IO.File.WriteAllText(staging, rewritten);
                // File.Replace needs the destination to exist. It does here, because it was just
                // read.
                System.IO.File.Replace(staging, configPath, null);
            }
            catch (Exception)
            {
                // Non-fatal — the next launch retries; the prior host is still reachable.
            }
        }

        private static bool TryMigrateCdnHost(string configPath)
        {
            return NaCdnHostMigration.TryMigrate(configPath);
        }

        private void TrackStartupEvent(string eventName)
        {
            _startupEvents.Add(eventName);
        }

        private void FlushStartupEvents()
        {
            foreach (var eventName in _startupEvents)
            {
                LauncherEventSink.TrackEvent(eventName);
            }

            _startupEvents.Clear();
        }

        public void ApplySettings(LauncherSettings settings)
        {
            _settings = settings;
            Loc.SetLanguage(settings.LanguageCode);
            // The tray-minimize predicate is evaluated lazily, so it reflects the current
            // MinimizeMode and resident state. _settings is set before this line, so it is
            // non-null whenever the predicate runs.
            _tray = new TrayChrome(this, () => _settings.MinimizeMode == 1 || _residentGame);
            _tray.Attach();
            TrySaveSettings();
        }

        /// <summary>Persists the settings; a failed save must not break the UI.</summary>
        private void TrySaveSettings()
        {
            if (_settings == null)
            {
                return;
            }

            try
            {
                _settings.Save(LauncherEnvironment.BaseDirectory);
            }
            catch (Exception)
            {
            }
        }

        public LauncherViewModel ViewModel => _viewModel;

        /// <summary>Drops the window to resident mode. Safe to call from any thread —
        /// the watcher calls it off the UI thread when the game window appears.</summary>
        private void EnterResidentMode()
        {
            // The call is re-posted to the UI thread, because the window state and tray may only
            // be touched there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(EnterResidentMode));
                return;
            }

            _residentGame = true;
            if (_tray != null)
            {
                _tray.MinimizeToTray("Game_Running_Title", "Game_Running_Text");
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        public void AttachFlow(RecoveryLauncherCoordinator coordinator, LauncherFlow flow)
        {
            _coordinator = coordinator;
            _flow = flow;

            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }

            // The view model is refreshed from the coordinator snapshot four times a second.
            // Calling AttachFlow again replaces the old timer instead of stacking a second one.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250d) };
            _pollTimer.Tick += (_, _) =>
            {
                if (_coordinator != null)
                {
                    _viewModel.Update(_coordinator.Snapshot, _coordinator.IsCurrentSessionVerified);
                }
                CheckMaintenanceExpiry();
            };
            _pollTimer.Start();
        }

        public void StopPolling()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
        }

        public async Task StartEngineAsync()
        {
            // Notices are local app state too: a cold cache must still show the curated
            // headlines on a first launch that cannot reach the publisher yet.
            string exePath = LauncherEnvironment.ExecutablePath;
            string exeDir = LauncherEnvironment.BaseDirectory;
            string configPath = System.IO.Path.Combine(exeDir, "config.ini");
            // Banners come from the notices cache — seed it first so the artwork and the
            // full notices list are on screen before the native client resolves.
            _ = RefreshNoticesAsync(configPath);
            StartNoticesRefreshTimer(configPath);
            StartQueueStatusPolling();
            if (!System.IO.File.Exists(configPath))
            {
                // No config.ini → no AuthDomain to resolve against. Show baseline
                // and let the player hit Update later.
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(exePath))
                {
                    exePath = System.IO.Path.Combine(exeDir, RegionProfile.Current.LauncherExecutableName);
                }
                // The game directory is chosen before the migrations and bootstrap, and startup
                // events are buffered until FlushStartupEvents after bootstrap.
                ResolveGameDirectorySelection(exeDir);
                // Complete a Play-CDN cutover carried in an adopted v2.2.18-era
                // packaged config before the game/update preflight reads
                // HTTPServer. NA handoff-sensitive installs are explicitly excluded.
                bool cdnHostMigrated =
                    ShellRegionPolicy.ShouldMigrateCdnHost && TryMigrateCdnHost(configPath);
                // The Asia migration and scrub only run for the Asia profile, and both return a
                // changed-line count. Zero sends no telemetry.
                int linesMigrated = RegionProfile.Current.IsAsia
                    ? AsiaCdnHostMigration.TryMigrate(configPath) : 0;
                int linesScrubbed = RegionProfile.Current.IsAsia
                    ? AsiaConfigEndpointScrub.TryScrub(configPath) : 0;
                // The self-update base rewrite runs for every non-Asia region. It is separate from
                // the CDN host migration above, which is also gated by ShellRegionPolicy.
                if (!RegionProfile.Current.IsAsia)
                {
                    TryMigrateSelfUpdateBaseUrl(configPath);
                }
                // Migration may have cleared a poisoned endpoint — pull the notices
                // that endpoint serves (banners today, release-holds next) before the
                // core engine disappears behind the resident launcher.
                _ = RefreshNoticesAsync(configPath);

                string launcherVersion = LauncherVersion.ToSemanticVersion(GetType().Assembly.GetName().Version);
                var bootstrapResult = FlowBootstrap.CreateConfigured(
                    exePath,
                    launcherVersion,
                    new RecoveryLauncherCoordinator(),
                    _managedClientPath);
                FlushStartupEvents();
                if (cdnHostMigrated)
                {
                    LauncherEventSink.TrackEvent("na_cdn_host_migrated");
                }
                if (linesMigrated > 0)
                {
                    LauncherEventSink.TrackEvent("asia_cdn_host_migrated_lines_" + linesMigrated);
                }
                if (linesScrubbed > 0)
                {
                    LauncherEventSink.TrackEvent("asia_config_endpoints_removed_" + linesScrubbed);
                }
                // One owned proof service per session: it holds the device identity and
                // attests every Play. The NA flow runs a null proof collector.
                var loginProof = RegionProfile.Current.IsAsia
                    ? new AsiaLaunchProofService(
                        new IdentityStore(
                            IdentityStore.DefaultPath(),
                            new DpapiCurrentUserProtector()),
                        AsiaEnrollmentKey.TryLoad(),
                        launcherVersion)
                    : null;
                var flow = new LauncherFlow(
                    bootstrapResult.Coordinator,
                    RegionProfile.Current.IsAsia
                        ? new AsiaGameLaunchHost(loginProof, EnterResidentMode)
                        : new GameLaunchHost(),
                    bootstrapResult.GameDirectory);

                AttachFlow(bootstrapResult.Coordinator, flow);
                // The release is refreshed before any verification, so the verify steps below act
                // on a resolved release.
                await flow.RunActionAsync(LauncherFlowAction.RefreshRelease);
                // A legacy client only exists after a durable baseline is adopted
                // from its own executable. Missing profile markers must not disable
                // that explicit adoption path.
                if (bootstrapResult.Coordinator.IsLegacyBaseAdoptionPending &&
                    ClientRootLocator.IsResolvedGameDirectoryValid(
                        bootstrapResult.GameDirectory,
                        ClientExecutableName(exeDir)))
                {
                    LauncherEventSink.TrackEvent("existing_client_baseline_verification_started");
                    // It goes through RunGuardedAsync because AttachFlow has already set _flow,
                    // and a concurrent player click would be dropped rather than interleaved.
                    await RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.VerifyExistingClient));
                }
                // Already installed from a previous session: retest the full installed
                // tree. This must not wait for or silently retarget a newer release.
                if (bootstrapResult.Coordinator.Snapshot.Stage == "Ready" &&
                    !bootstrapResult.Coordinator.IsCurrentSessionVerified &&
                    !bootstrapResult.Coordinator.TryFastVerifyInstalledSession())
                {
                    await RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.VerifyInstalledClient));
                }
                // loginProof is non-null only for the Asia profile. Enrolment is fire-and-forget,
                // so its failure never reaches the catch below.
                if (loginProof != null)
                {
                    // Enrol eagerly only once the client is present — never on an
                    // update the player has not authorised.
                    _ = loginProof.EnsureEnrolledAsync(
                        bootstrapResult.GameDirectory,
                        CancellationToken.None);
                }
                // Native result is polled from AttachFlow timer — no extra sync needed here.
            }
            catch (Exception ex)
            {
                // Any bootstrap or migration failure lands here. The notices and queue timers
                // started above keep running.
                _viewModel.ShowError(Loc.Get("Error") + ": " + ex.Message);
            }
        }

        private async Task RefreshNoticesAsync(string configPath)
        {
            try
            {
                // Without config.ini the published default URL is used, so a fresh install still
                // gets notices.
                string url = System.IO.File.Exists(configPath)
                    ? NoticesProvider.DeriveNoticesUrl(RegionEndpoints.ApplyTo(System.IO.File.ReadAllText(configPath), RegionProfile.Current))
                    : NoticesProvider.DefaultPublishedUrl;
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }
                // A dead primary host must not blank the cache: fall back to the
                // region's other sources where the primary misses.
                bool updated = false;
                // Candidates are tried in order until one reports an update. A false from every
                // candidate leaves the cached feed and the UI untouched.
                foreach (string candidate in NoticesProvider.CandidateUrls(url))
                {
                    updated = await NoticesProvider.RefreshPublishedAsync(
                        candidate,
                        LauncherEnvironment.BaseDirectory);
                    if (updated)
                    {
                        break;
                    }
                }
                if (!updated)
                {
                    return;
                }

                LauncherEventSink.TrackEvent("notices_feed_refreshed");
                _viewModel.ReloadNotices();
                // The feed also carries the shell's social links — re-resolve on UI thread.
                Dispatcher.BeginInvoke(new Action(ApplyCommunityLinks));
                Dispatcher.BeginInvoke(new Action(ApplyNoticesMotion), DispatcherPriority.ContextIdle);
                Dispatcher.BeginInvoke(new Action(ApplyBanners), DispatcherPriority.ContextIdle);
            }
            catch (Exception)
            {
                // Offline board: keep the current cache.
            }
        }

        private void StartQueueStatusPolling()
        {
            IReadOnlyList<string>? urls = RegionProfile.Current.QueueStatusUrls;
            if (urls == null || urls.Count == 0 || _queueStatusTimer != null)
            {
                return;
            }
            _queueStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3d),
            };
            _queueStatusTimer.Tick += (_, _) => _ = PollQueueStatusAsync(urls);
            _queueStatusTimer.Start();
        }

        private async Task PollQueueStatusAsync(IReadOnlyList<string> urls)
        {
            // Timer ticks are on the UI thread, so this bool is enough to keep two probes from
            // overlapping.
            if (_queueStatusInFlight)
            {
                return;
            }
            _queueStatusInFlight = true;
            // Stop while the probe is in flight so a slow reply cannot stack polls.
            _queueStatusTimer!.Stop();
            // A reply of any kind — even "no active session" — is contact with
            // the lane. A stall counts as nobody being home.
            bool answered = true;
            try
            {
                // Only ask while the launcher itself is on screen.
                if (WindowState != WindowState.Minimized && IsVisible)
                {
                    QueueStatus? status = null;
                    // URLs are tried in order. The first non-null status wins, and if every URL
                    // returns null, the status is cleared.
                    foreach (string url in urls)
                    {
                        status = await QueueStatusFetcher.FetchAsync(url);
                        if (status != null)
                        {
                            break;
                        }
                    }
                    answered = status != null;
                    _viewModel.SetQueueStatus(status);
                }
            }
            catch (Exception)
            {
                answered = false;
                // Best effort: the next tick asks again; a failure never touches gating.
            }
            finally
            {
                // The next interval comes from the schedule, keyed on whether the lane answered.
                // The timer restarts only in finally, so an exception still reschedules. While
                // minimized or hidden, answered stays true and nothing is fetched.
                _queueStatusTimer.Interval = _queueStatusSchedule.Next(answered);
                _queueStatusTimer.Start();
                _queueStatusInFlight = false;
            }
        }

        private void StartNoticesRefreshTimer(string configPath)
        {
            _noticesConfigPath = configPath;
            if (_noticesRefreshTimer != null)
            {
                _noticesRefreshTimer.Stop();
            }
            _noticesRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticesRefreshSeconds) };
            _noticesRefreshTimer.Tick += (_, _) => _ = RefreshNoticesAsync(_noticesConfigPath);
            _noticesRefreshTimer.Start();
        }

        /// <summary>
        /// Runs on every 250ms poll tick. _maintenanceWasActive latches the falling edge, so the
        /// re-verify below starts once per maintenance window, not on every tick after it ends.
        /// </summary>
        private void CheckMaintenanceExpiry()
        {
            // The game is running — never re-enter maintenance mid-session.
            if (_residentGame)
            {
                return;
            }
            if (_viewModel.MaintenanceActive)
            {
                _maintenanceWasActive = true;
                return;
            }
            if (!_maintenanceWasActive)
            {
                return;
            }
            _maintenanceWasActive = false;
            // The window ended — but the notice vanishing is not the unblock itself.
            // Hold the UI on "checking" and re-verify before anyone may play.
            if (_coordinator != null)
            {
                // The release resolution is dropped before the hold, so Play cannot be enabled
                // from a resolution made during the window.
                _coordinator.InvalidateReleaseResolution();
            }
            // With no notices config path, no feed can be re-read to confirm the end, so no hold
            // is raised. The release resolution is still invalidated above.
            if (string.IsNullOrEmpty(_noticesConfigPath))
            {
                return;
            }
            _viewModel.MaintenanceConfirmPending = true;
            // The timeout is armed before the async confirm starts, so a hung feed or verification
            // still lifts the hold after MaintenanceHoldTimeoutSeconds.
            StartMaintenanceHoldTimeout();
            _ = ConfirmMaintenanceEndedAsync();
        }

        private async Task ConfirmMaintenanceEndedAsync()
        {
            // The feed is re-read first, because the view model may have dropped the notice while
            // the published feed still carries it.
            await RefreshNoticesAsync(_noticesConfigPath);
            // Still in a window (the feed disagreed) — stay in maintenance.
            if (_viewModel.MaintenanceActive)
            {
                // The hold is lifted here because MaintenanceActive itself now blocks Play.
                // _maintenanceWasActive was reset, but the next poll tick sees maintenance active
                // and sets it again.
                EndMaintenanceHold();
                return;
            }
            // If another guarded action is already running, RunGuardedAsync returns at once and
            // the hold ends without a fresh resolution. Play still depends on the coordinator's
            // verification.
            await RunGuardedAsync(() => _flow!.RefreshReleaseAsync());
            // The hold lifts the instant verification resolves, whatever it decided —
            // Play still waits on the verified latch, so an unverified client cannot slip through.
            EndMaintenanceHold();
        }

        private void StartMaintenanceHoldTimeout()
        {
            if (_maintenanceHoldTimer == null)
            {
                _maintenanceHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(MaintenanceHoldTimeoutSeconds) };
                _maintenanceHoldTimer.Tick += (_, _) => EndMaintenanceHold();
            }
            // Stop then Start restarts the full interval, so a repeated hold gets a fresh 30s
            // rather than the remainder of the old one.
            _maintenanceHoldTimer.Stop();
            _maintenanceHoldTimer.Start();
        }

        private void EndMaintenanceHold()
        {
            if (_maintenanceHoldTimer != null)
            {
                _maintenanceHoldTimer.Stop();
            }
            _viewModel.MaintenanceConfirmPending = false;
        }

        /// <summary>Rebuilds the carousel when the feed's banner set changes, keeping
        /// the visible card stable; runs on the UI thread.</summary>
        private void ApplyBanners()
        {
            IReadOnlyList<LauncherViewModel.BannerCard> cards = _viewModel.Banners;
            // Reference equality means only a new list from the feed rebuilds the bullets and
            // clamps the index. The same list re-applied keeps the current card.
            if (!ReferenceEquals(cards, _bannerCards))
            {
                _bannerCards = cards;
                _bannerIndex = BannerCarousel.ClampIndex(_bannerIndex, cards.Count);
                BuildBannerBullets(cards.Count);
            }
            foreach (LauncherViewModel.BannerCard card in cards)
            {
                LoadBannerImage(card);
            }
            ShowBanner();
            ApplyBannerAutoplay();
        }

        /// <summary>Fetches one card's artwork and re-shows it when it lands —
        /// BannerImageCache guarantees at most the cache directory is touched.</summary>
        private void LoadBannerImage(LauncherViewModel.BannerCard card)
        {
            if (card.HasImage)
            {
                return;
            }
            LauncherViewModel.BannerCard target = card;
            // The continuation runs on a pool thread. Faulted, cancelled or null loads are dropped
            // and leave the card imageless.
            _ = BannerImageCache.LoadAsync(target.ImageUrl).ContinueWith(task =>
            {
                if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
                {
                    return;
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Assigned here, not just off-thread: the card's PropertyChanged has
                    // no subscribers, so nothing on the UI thread re-reads the image
                    // when the background load resolves.
                    target.Image = task.Result;
                    ShowBanner();
                }));
            });
        }

        private void ShowBanner()
        {
            IReadOnlyList<LauncherViewModel.BannerCard>? cards = _bannerCards;
            int count = cards is null ? 0 : cards.Count;
            // When no card has an image, everything is hidden. Text-only cards never appear on
            // their own.
            if (count == 0 || !AnyBannerImageReady(cards!))
            {
                BannerImagePrevious.Source = null;
                BannerImage.Source = null;
                BannerLinkButton.Visibility = Visibility.Collapsed;
                BannerLearnMore.Visibility = Visibility.Collapsed;
                BannerPill.Visibility = Visibility.Collapsed;
                return;
            }

            _bannerIndex = BannerCarousel.ClampIndex(_bannerIndex, count);
            LauncherViewModel.BannerCard card = cards![_bannerIndex];
            // Drawable-only timeline: never show a text-only strip.
            if (!card.HasImage)
            {
                // The search starts at the next index and wraps. For example, with 4 cards and
                // index 2 it checks 3, 0, 1. At least one image exists here, so the search always
                // finds a card.
                for (int step = 1; step < count; step++)
                {
                    int candidate = (_bannerIndex + step) % count;
                    if (cards[candidate].HasImage)
                    {
                        _bannerIndex = candidate;
                        card = cards[candidate];
                        break;
                    }
                }
            }
            CrossfadeTo(card.Image);
            BannerLinkButton.Tag = card.LinkUrl;
            BannerLearnMore.Tag = card.LinkUrl;
            BannerLinkButton.Visibility = card.HasLink ? Visibility.Visible : Visibility.Collapsed;
            BannerLearnMore.Visibility = card.HasLink ? Visibility.Visible : Visibility.Collapsed;
            BannerPill.Visibility = BannerCarousel.ShowsControls(count) ? Visibility.Visible : Visibility.Collapsed;
            UpdateBannerBullets();
        }

        /// <summary>Fades the current art in on top of the previous art instead of
        /// replacing it in situ.</summary>
        private void CrossfadeTo(ImageSource? image)
        {
            // The same source is not re-faded, so repeated ShowBanner calls from image loads cause
            // no flicker.
            if (ReferenceEquals(BannerImage.Source, image))
            {
                return;
            }
            // Any running fade is cleared so the next opacity write takes effect. A fade with
            // FillBehavior.Stop would otherwise still override it.
            BannerImage.BeginAnimation(OpacityProperty, null);
            if (!_viewModel.MotionEnabled || BannerImage.Source == null)
            {
                BannerImagePrevious.Source = null;
                BannerImage.Source = image;
                BannerImage.Opacity = 1d;
                return;
            }
            BannerImagePrevious.Source = BannerImage.Source;
            BannerImage.Source = image;
            var fade = new DoubleAnimation(0d, 1d, new Duration(TimeSpan.FromMilliseconds(300d)))
            {
                // Stop returns opacity to its base value when the fade ends. Completed pins it to
                // 1 and drops the previous art.
                FillBehavior = FillBehavior.Stop,
            };
            fade.Completed += (_, _) =>
            {
                BannerImage.Opacity = 1d;
                BannerImagePrevious.Source = null;
            };
            BannerImage.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>Whether any entry can be drawn — controls and autoplay key off this,
        /// never the raw card count (a text-only card has no image to show).</summary>
        private static bool AnyBannerImageReady(IReadOnlyList<LauncherViewModel.BannerCard> cards)
        {
            foreach (LauncherViewModel.BannerCard card in cards)
            {
                if (card.HasImage)
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildBannerBullets(int count)
        {
            var dots = new List<Button>();
            for (int index = 0; index < count; index++)
            {
                var dot = new Button { Style = TryFindResource("BannerDotButton") as Style };
                int target = index;
                dot.Click += (_, _) => SelectBanner(target);
                // Keyboard/screen-reader access for bare glyph buttons.
                AutomationProperties.SetName(dot, _viewModel.BannerOfName(index + 1, count));
                dots.Add(dot);
            }
            BannerBullets.ItemsSource = dots;
            UpdateBannerBullets();
        }

        private void UpdateBannerBullets()
        {
            if (BannerBullets.ItemsSource is not List<Button> dots)
            {
                return;
            }
            for (int index = 0; index < dots.Count; index++)
            {
                // Tag is set as a string for the BannerDotButton style's trigger, which fills the
                // current dot brighter.
                dots[index].Tag = index == _bannerIndex ? "True" : "False";
            }
        }

        private void SelectBanner(int index)
        {
            int count = _bannerCards is null ? 0 : _bannerCards.Count;
            _bannerIndex = BannerCarousel.ClampIndex(index, count);
            ShowBanner();
            RestartBannerAutoplay();
        }

        private void OnBannerNext(object sender, RoutedEventArgs e)
        {
            SelectBanner(BannerCarousel.Next(_bannerIndex, _bannerCards is null ? 0 : _bannerCards.Count));
        }

        private void OnBannerPrevious(object sender, RoutedEventArgs e)
        {
            SelectBanner(BannerCarousel.Previous(_bannerIndex, _bannerCards is null ? 0 : _bannerCards.Count));
        }

        private void ApplyBannerAutoplay()
        {
            bool shouldScroll = BannerCarousel.ShowsControls(_bannerCards is null ? 0 : _bannerCards.Count)
                && _viewModel.MotionEnabled;
            if (_bannerTimer == null)
            {
                _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(BannerAutoplaySeconds) };
                _bannerTimer.Tick += (_, _) =>
                {
                    _bannerIndex = BannerCarousel.Next(_bannerIndex, _bannerCards is null ? 0 : _bannerCards.Count);
                    ShowBanner();
                };
            }
            if (shouldScroll)
            {
                _bannerTimer.Start();
            }
            else
            {
                _bannerTimer.Stop();
            }
        }

        private void RestartBannerAutoplay()
        {
            // A stopped timer stays stopped. Restarting only resets the 5s countdown after a
            // manual pick.
            if (_bannerTimer == null || !_bannerTimer.IsEnabled)
            {
                return;
            }
            _bannerTimer.Stop();
            _bannerTimer.Start();
        }

        private void OnBannerClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(BannerLinkButton.Tag as string);
        }

        private void OnAllNewsClick(object sender, RoutedEventArgs e)
        {
            _viewModel.SelectedPage = 1;
        }

        private void OnLanguageChipClick(object sender, RoutedEventArgs e)
        {
            ToggleLanguageMenu(LanguageChipButton, alignRight: true);
        }

        private void OnSettingsLanguageClick(object sender, RoutedEventArgs e)
        {
            ToggleLanguageMenu(SettingsLanguageSelect, alignRight: false);
        }

        /// <summary>Demo hook: opens the menu over its real anchor with no chip click.</summary>
        internal void OpenLanguageMenuForDemo(bool fromHeader)
        {
            _viewModel.SetLanguageMenuOpen(false);
            UpdateLayout();
            if (fromHeader)
            {
                ToggleLanguageMenu(LanguageChipButton, alignRight: true);
            }
            else
            {
                ToggleLanguageMenu(SettingsLanguageSelect, alignRight: false);
            }
        }

        private void ToggleLanguageMenu(FrameworkElement anchor, bool alignRight)
        {
            if (_viewModel.LanguageMenuOpen)
            {
                _viewModel.SetLanguageMenuOpen(false);
                return;
            }
            System.Windows.Rect bounds = BoundsInDesignSpace(anchor);
            // Canvas coordinates are in design-surface units (1440x960), so the anchor bounds are
            // mapped through the Viewbox scale first.
            Canvas.SetLeft(LanguageMenu, alignRight ? bounds.Right - LanguageMenu.Width : bounds.Left);
            Canvas.SetTop(LanguageMenu, bounds.Bottom + 8d);
            _viewModel.SetLanguageMenuOpen(true);
        }

        private void OnLanguageItemClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is LauncherViewModel.LanguageItem item)
            {
                _viewModel.SelectLanguage(item.Name);
            }
            else
            {
                _viewModel.SetLanguageMenuOpen(false);
            }
        }

        private void OnLanguageMenuDismiss(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SetLanguageMenuOpen(false);
            e.Handled = true;
        }

        /// <summary>Element → design-surface coordinates. Falls back to the raw size when
        /// the element has no layout yet, which places the menu at the left edge rather
        /// than throwing during an early language switch.</summary>
        private System.Windows.Rect BoundsInDesignSpace(FrameworkElement element)
        {
            try
            {
                return element.TransformToAncestor(DesignSurface)
                    .TransformBounds(new System.Windows.Rect(0d, 0d, element.ActualWidth, element.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                return new System.Windows.Rect(0d, 0d, element.ActualWidth, element.ActualHeight);
            }
        }

        // Anchors the card just above its button, with its right edge past the button's.
        private void PositionHelpCard()
        {
            System.Windows.Rect button = BoundsInDesignSpace(ErrorHelpButton);
            Canvas.SetLeft(HelpCard, button.Right + 24d - HelpCard.Width);
            // Canvas.SetBottom is measured from the surface bottom. The card's bottom sits 12
            // units above the button's top edge.
            Canvas.SetBottom(HelpCard, DesignSurface.Height - (button.Top - 12d));
        }

        private void OnExternalLinkClick(object sender, MouseButtonEventArgs e)
        {
            OpenExternalUrl((sender as FrameworkElement)?.Tag as string);
        }

        private void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(_viewModel.RegisterUrl);
        }

        private void OnErrorHelpClick(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.ErrorHelpOpen)
            {
                PositionHelpCard();
            }
            _viewModel.ToggleErrorHelp();
            if (_viewModel.ErrorHelpOpen)
            {
                LauncherEventSink.TrackEvent("error_help_opened");
            }
        }

        private void OnErrorHelpClose(object sender, RoutedEventArgs e)
        {
            _viewModel.CloseErrorHelp();
        }

        private void OnErrorHelpDismiss(object sender, MouseButtonEventArgs e)
        {
            _viewModel.CloseErrorHelp();
            e.Handled = true;
        }

        private void ApplyCommunityLinks()
        {
            LauncherLinks feedLinks = _viewModel.FeedLinks;
            string? signature = feedLinks.Signature;
            if (string.Equals(signature, _appliedLinksSignature, StringComparison.Ordinal))
            {
                return;
            }
            _appliedLinksSignature = signature;

            CommunityLinks links = CommunityLinks.Load(LauncherEnvironment.BaseDirectory, RegionProfile.Current, feedLinks);
            WebsiteLink.Text = links.Website.Label;
            WebsiteLink.ToolTip = links.Website.Url;
            ApplyCommunityLink(WebsiteLink, links.Website);
            ApplyCommunityLink(DiscordLink, links.Discord);
            ApplyCommunityLink(YouTubeLink, links.YouTube);
            ApplyCommunityLink(FacebookLink, links.Facebook);
        }

        private static void ApplyCommunityLink(FrameworkElement element, CommunityLink link)
        {
            element.Visibility = link.Visible ? Visibility.Visible : Visibility.Collapsed;
            element.Tag = link.Url;
            element.Cursor = string.IsNullOrEmpty(link.Url) ? Cursors.Arrow : Cursors.Hand;
        }

        /// <summary>Hands off to the shell's default browser — only http/https, so a
        /// poisoned link can reach a page but never run a program.</summary>
        private static void OpenExternalUrl(string? url)
        {
            // Empty, relative and non-http(s) URLs are ignored silently. A failure to start the
            // browser is swallowed too.
            if (string.IsNullOrEmpty(url) ||
                !Uri.TryCreate(url, UriKind.Absolute, out Uri? target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri)
                    {
                        UseShellExecute = true,
                    });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Priority order: a valid client beside the launcher, then an explicit native GameDir,
        /// then a validated migration candidate, then the region's fresh-install default. The first
        /// match wins.
        /// </summary>
        private void ResolveGameDirectorySelection(string launcherDirectory)
        {
            if (ClientRootLocator.IsResolvedGameDirectoryValid(
                    launcherDirectory,
                    ClientExecutableName(launcherDirectory)))
            {
                TrackStartupEvent("gamedir_selected:process_directory_valid_client");
                _managedClientPath = launcherDirectory;
                return;
            }

            // An explicitly configured native client directory wins over any
            // migration candidate.
            if (_settings != null && _settings.HasNativeGameDir)
            {
                TrackStartupEvent("gamedir_selected:native_explicit_gamedir");
                _managedClientPath = _settings.GameDir;
                return;
            }

            // A persisted migration candidate is only a path. Treat it as a
            // provenance bet, validate it with the native client markers, and
            // promote it only when matching executable/data/compiled-data roots
            // are present. This prevents arbitrary existing Unity installs or a
            // stale candidate cache from controlling update/verification/play.
            string? migrationCandidate = _settings != null && ShellRegionPolicy.ShouldSeedUnityPlayerPrefs
                ? _settings.MigrationCandidate
                : string.Empty;
            if (!string.IsNullOrEmpty(migrationCandidate))
            {
                TrackStartupEvent("unity_migration_candidate_detected");
                string normalizedCandidate;
                try
                {
                    // GetFullPath can throw on malformed paths. The raw string is then validated
                    // as is and will normally be rejected.
                    normalizedCandidate = System.IO.Path.GetFullPath(migrationCandidate!);
                }
                catch (Exception)
                {
                    normalizedCandidate = migrationCandidate!;
                }

                if (ClientRootLocator.IsResolvedGameDirectoryValid(
                        normalizedCandidate,
                        ClientExecutableName(launcherDirectory)))
                {
                    _settings!.AcceptMigrationCandidate(normalizedCandidate);
                    TrySaveSettings();
                    TrackStartupEvent("unity_migration_candidate_accepted");
                    TrackStartupEvent("gamedir_selected:unity_migration_candidate");
                    _managedClientPath = normalizedCandidate;
                    return;
                }

                // A rejected candidate is cleared and saved, so it is not re-tested on every
                // launch.
                _settings!.RejectMigrationCandidate();
                TrySaveSettings();
                TrackStartupEvent("unity_migration_candidate_rejected:not_a_client");
            }

            // The region's own single-folder name — never inherited from the other
            // region, and never a dual location server could disagree with.
            TrackStartupEvent("gamedir_selected:region_fresh_install_default");
            _managedClientPath = ClientRootLocator.ResolveGameDirectory(
                launcherDirectory,
                RegionProfile.Current.FreshInstallDirectoryName);
        }

        private static string ClientExecutableName(string launcherDirectory)
        {
            try
            {
                string configPath = System.IO.Path.Combine(launcherDirectory, "config.ini");
                if (System.IO.File.Exists(configPath))
                {
                    // Only the first GameExecutable= line counts. The value is trimmed, but it is
                    // not unquoted or validated.
                    foreach (string line in System.IO.File.ReadAllLines(configPath))
                    {
                        string trimmed = line.Trim();
                        if (trimmed.StartsWith("GameExecutable=", StringComparison.Ordinal))
                        {
                            return trimmed.Substring("GameExecutable=".Length).Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to the default below — a config that cannot be
                // read is not grounds to launch a different executable name.
            }
            return "ro3.exe";
        }

        public string? ManagedClientPath => _managedClientPath;
        private void OnDragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Red X honors the configured shutdown behavior: minimize-to-tray keeps
            // the launcher alive; otherwise X still quits (Minimize Mode = minimize
            // on the minimize button only).
            if (_settings != null && _settings.MinimizeMode == 1 && _tray != null)
            {
                _tray.MinimizeToTray();
                return;
            }
            // Game is running: X collapses to tray instead of quitting.
            if (_residentGame && _tray != null)
            {
                _tray.MinimizeToTray("Game_Running_Title", "Game_Running_Text");
                return;
            }
            System.Windows.Application.Current.Shutdown();
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void PersistLanguage()
        {
            if (_settings == null)
            {
                return;
            }
            // Write back only the field the visible menu owns. The unknown and shared
            // ranges from the settings file survive untouched.
            _settings.LanguageIndex = ShellRegionPolicy.SettingsIndexForLanguageCode(Loc.Language);
            TrySaveSettings();
        }

        private void OnMaximize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // The hook is installed here because the HWND only exists once SourceInitialized
            // fires.
            HwndSource.FromHwnd(hwnd)?.AddHook(WindowProc);
            // Asks DWM for rounded corners on the borderless window. The return value is ignored,
            // so systems without attribute 33 just keep square corners.
            int preference = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref preference, sizeof(int));
        }

        /// <summary>
        /// WM_SIZING rewrites the drag rectangle in place so the frame keeps SurfaceAspectRatio.
        /// WM_GETMINMAXINFO clamps the maximized size to the monitor work area. Both set handled,
        /// and both return zero.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmSizing)
            {
                var rect = Marshal.PtrToStructure<Win32Rect>(lParam);
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                int edge = wParam.ToInt32();

                // 3=top, 6=bottom: dragging either sets the width from the height;
                // every other edge sets the height from the width.
                if (edge == 3 || edge == 6)
                {
                    // Top or bottom drag: the height the user chose is kept and the width follows.
                    // For example, a height of 600 gives a width of Math.Round(600 * 1.5) = 900.
                    // Only the right edge moves, so the left edge stays anchored.
                    width = (int)Math.Round(height * SurfaceAspectRatio);
                    rect.Right = rect.Left + width;
                }
                else
                {
                    // Side and corner drags keep the width and derive the height. For example, a
                    // width of 1000 gives a height of Math.Round(1000 / 1.5) = 667.
                    height = (int)Math.Round(width / SurfaceAspectRatio);
                    // Edges 4 and 5 are the top corners. The top edge moves, so the corner under
                    // the cursor follows the drag and the bottom edge stays put.
                    if (edge == 4 || edge == 5)
                    {
                        rect.Top = rect.Bottom - height;
                    }
                    else
                    {
                        rect.Bottom = rect.Top + height;
                    }
                }
                // Windows reads the rectangle back from lParam after the message returns, so the
                // adjusted rect must be copied back into that memory.
                Marshal.StructureToPtr(rect, lParam, true);
                handled = true;
            }
            else if (msg == WmGetMinMaxInfo)
            {
                // If the monitor lookup fails, handled stays false and the default maximize
                // geometry applies.
                var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                IntPtr monitor = MonitorFromWindow(hwnd, 2u); // MONITOR_DEFAULTTONEAREST
                if (monitor != IntPtr.Zero)
                {
                    var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                    if (GetMonitorInfo(monitor, ref monitorInfo))
                    {
                        // The work area trim keeps the taskbar visible when maximized.
                        info.MaxPosition.X = monitorInfo.Work.Left - monitorInfo.Monitor.Left;
                        info.MaxPosition.Y = monitorInfo.Work.Top - monitorInfo.Monitor.Top;
                        info.MaxSize.X = monitorInfo.Work.Right - monitorInfo.Work.Left;
                        info.MaxSize.Y = monitorInfo.Work.Bottom - monitorInfo.Work.Top;
                        Marshal.StructureToPtr(info, lParam, true);
                        handled = true;
                    }
                }
            }
            return IntPtr.Zero;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The OS animation preference turns motion off before any storyboard, scroller or
            // autoplay starts.
            if (!SystemParameters.ClientAreaAnimation)
            {
                _viewModel.MotionEnabled = false;
            }
            if (_viewModel.MotionEnabled && TryFindResource("EntranceStoryboard") is Storyboard storyboard)
            {
                storyboard.Begin(this, isControllable: true);
            }
            // Deferred past layout so the scroller can measure its two copies.
            Dispatcher.BeginInvoke(new Action(ApplyNoticesMotion), DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(ApplyBanners), DispatcherPriority.Loaded);
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LauncherViewModel.MotionEnabled))
            {
                ApplyNoticesMotion();
                ApplyBannerAutoplay();
            }
        }

        private AnimationClock? _noticesClock;
        private const double NoticesScrollPixelsPerSecond = 22d;
        private void ApplyNoticesMotion()
        {
            // The old clock is detached before re-measuring, so a re-run never stacks two
            // animations.
            if (_noticesClock != null)
            {
                NoticesScrollTranslate.ApplyAnimationClock(TranslateTransform.YProperty, null);
                _noticesClock = null;
            }
            NoticesScrollTranslate.Y = 0d;
            NoticesCopyB.Visibility = Visibility.Collapsed;
            if (!_viewModel.MotionEnabled)
            {
                return;
            }
            NoticesCopyA.UpdateLayout();
            double copyHeight = NoticesCopyA.ActualHeight;
            double viewport = NoticesViewport.ActualHeight;
            // The scroller only runs when one copy is taller than the viewport plus 1px. Shorter
            // content stays still, with the second copy collapsed.
            if (copyHeight <= 0d || viewport <= 0d || copyHeight <= viewport + 1d)
            {
                return;
            }
            NoticesCopyB.Visibility = Visibility.Visible;
            // It scrolls exactly one copy height. Copy B then sits where copy A started, so the
            // repeat seam is invisible. For example, 440px at 22px/s gives a 20s loop.
            var scroll = new DoubleAnimation(0d, -copyHeight, new Duration(TimeSpan.FromSeconds(copyHeight / NoticesScrollPixelsPerSecond)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _noticesClock = scroll.CreateClock();
            NoticesScrollTranslate.ApplyAnimationClock(TranslateTransform.YProperty, _noticesClock);
        }

        private void OnNoticesMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _noticesClock?.Controller?.Pause();
        }

        private void OnNoticesMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _noticesClock?.Controller?.Resume();
        }

        private void OnPageChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles from nested selectors, so only events raised by Pages
            // itself trigger the fade.
            if (!ReferenceEquals(e.OriginalSource, Pages))
            {
                return;
            }
            if (!_viewModel.MotionEnabled || !IsLoaded)
            {
                return;
            }
            var fade = new DoubleAnimation(0.35d, 1d, new Duration(TimeSpan.FromMilliseconds(240d)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Pages.BeginAnimation(OpacityProperty, fade);
        }

        private async void OnPrimaryAction(object sender, RoutedEventArgs e)
        {
            await InvokePrimaryActionAsync();
        }

        /// <summary>The Play/Install/Update/Verify dispatch, callable without a click so
        /// automation and the demo can drive it through the real handler.</summary>
        public Task InvokePrimaryActionAsync()
        {
            // Play is refused while maintenance is active and during the post-maintenance
            // confirmation hold. Install, Update and the other actions stay available.
            if ((_viewModel.MaintenanceActive || _viewModel.MaintenanceConfirmPending) &&
                _viewModel.PrimaryActionKind == "Play")
            {
                return Task.CompletedTask;
            }
            switch (_viewModel.PrimaryActionKind)
            {
                case "Play":
                    return RunGuardedAsync(() => _flow!.PlayAsync());
                case "Download":
                    return RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.InstallAndVerify));
                case "Retry":
                    return RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.UpdateAndVerify));
                case "Verify":
                    return RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.VerifyExistingClient));
                case "UpdateLauncher":
                    return RunGuardedAsync(() => _flow!.RunActionAsync(LauncherFlowAction.SelfUpdate));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// This is a single-flight gate: a second click while an action runs is dropped, not
        /// queued. If _flow is null (no config.ini, or a failed bootstrap), every action is a
        /// no-op. The flag is a plain bool, so this relies on every caller running on the UI
        /// thread.
        /// </summary>
        private async Task RunGuardedAsync(Func<Task> action)
        {
            if (_flow == null || _actionInFlight)
            {
                return;
            }

            _actionInFlight = true;
            // A poll stopped by an earlier failure resumes with the next action, so its progress
            // and the maintenance expiry check reach the window again.
            if (_pollTimer != null && !_pollTimer.IsEnabled)
            {
                _pollTimer.Start();
            }
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // A thrown action stops the snapshot poll so it cannot overwrite the error with a
                // stale stage. Polling resumes with the next guarded action or a later AttachFlow.
                StopPolling();
                _viewModel.ShowError(Loc.Get("Unknown_Error") + ": " + ex.Message);
            }
            finally
            {
                // The gate is cleared in finally, so a failed action cannot leave every button
                // dead.
                _actionInFlight = false;
            }
        }

        private async void OnRetry(object sender, RoutedEventArgs e)
        {
            await RunGuardedAsync(() => _flow!.RetryAsync());
        }

        private async void OnRepair(object sender, RoutedEventArgs e)
        {
            if (_viewModel.MaintenanceActive)
            {
                return;
            }
            await RunGuardedAsync(() => _flow!.RequestManualRepairAsync());
        }
    }
}
