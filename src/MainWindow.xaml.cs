/*
 * Runs the launcher's main window, which shows one card per server; from a card the user can
 * check, verify, install, update or start that server's game. On load the window requests each
 * server's status and the news without waiting for them. It then refreshes the cards one after
 * another, starts the periodic manifest watch and checks for a newer launcher. The _busy flag is
 * shared by RefreshAsync and CardAction, so only one check or download runs at a time, and _cts
 * holds the token for whichever one is running. The installed version is written to settings when
 * a check finds a folder Ready with a different version or when a download finishes. Closing the
 * window only hides it to the tray unless _reallyClose is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace TelreMex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used as both the due time and the period, so the timer's first poll also comes only after
    /// this interval.
    /// </summary>
    private static readonly TimeSpan WatchEvery = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Relative paths with forward slashes; SeedConfigAsync fetches each one from the manifest's
    /// base URL only when the local copy is missing.
    /// </summary>
    private static readonly string[] SeedFiles =
    [
        "system/User.ini",
        "system/Option.ini",
        "system/s_info.ini",
        "system/chatfilter.ini",
        "system/MonIca_SettingsUI.ini",
        "system/WindowsInfo.ini"
    ];

    /// <summary>
    /// Loaded once, when the window is built; every change to per-server state goes through this
    /// instance and is persisted with Save.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    /// <summary>
    /// One card per Server.All entry, in that order, bound to ServerList; the list itself never
    /// changes afterwards, and cards are only updated in place.
    /// </summary>
    private readonly List<CardModel> _cards = [];
    // The watch timer writes this from a pool thread while a finished download removes from it
    // on the UI thread.
    private readonly ConcurrentDictionary<string, string> _announced = new();

    /// <summary>
    /// A fresh source is created at the start of every check and every download.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Read and written only on the UI thread, because timer code reaches it through
    /// Dispatcher.Invoke. Callers that find it set return at once instead of queuing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by the tray Quit item and by a self-update, just before the window closes.
    /// </summary>
    private bool _reallyClose;
    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Threading.Timer? _watch;
    /// <summary>
    /// The running executable's hash, computed the first time a self-update check gets past the
    /// version comparison and reused after that.
    /// </summary>
    private string? _selfHash;
    /// <summary>
    /// Stops the timer and the load handler from running two self-update checks at the same time.
    /// </summary>
    private bool _selfBusy;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + App.Version;
        // A saved language takes priority; the system language is only used when none was stored.
        Lang.Use(_settings.Language ?? Lang.FromSystem());
        foreach (var entry in Lang.Available)
            LangBox.Items.Add(entry.Flag + "  " + entry.Name);
        // Items were added in Lang.Available order, so the active code's index selects the
        // matching entry, and -1 leaves nothing selected. Any LangChanged this raises returns
        // early because the code already matches.
        LangBox.SelectedIndex = Array.FindIndex(Lang.Available, a => a.Code == Lang.Code);
        Lang.Changed += ApplyTexts;
        foreach (var server in Server.All)
            _cards.Add(new CardModel(server));
        ServerList.ItemsSource = _cards;
        ApplyTexts();
        SetupTray();
        // Status and news requests are started without awaiting, so they run side by side.
        // Refreshes are awaited one by one, because RefreshAsync drops any call made while another
        // is running.
        Loaded += async (_, _) =>
        {
            foreach (var card in _cards)
                _ = StatusAsync(card);
            _ = LoadNewsAsync();
            foreach (var card in _cards)
                await RefreshAsync(card);
            StartWatching();
            await CheckSelfUpdateAsync();
        };
        Closing += (_, e) =>
        {
            // Any close not preceded by _reallyClose is cancelled and turned into a hide, so the
            // process and its watch timer keep running.
            if (!_reallyClose)
            {
                e.Cancel = true;
                HideToTray(this, new RoutedEventArgs());
            }
        };
    }

    /// <summary>
    /// Saves the chosen language before switching to it, then refreshes every card in turn so the
    /// card texts built by Redraw use the new language.
    /// </summary>
    private async void LangChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LangBox.SelectedIndex < 0)
            return;
        var code = Lang.Available[LangBox.SelectedIndex].Code;
        // Skips a selection that matches the active language, which would otherwise save and
        // refresh for nothing.
        if (code == Lang.Code)
            return;
        _settings.Language = code;
        _settings.Save();
        Lang.Use(code);
        foreach (var card in _cards)
            await RefreshAsync(card);
    }

    private async Task LoadNewsAsync()
    {
        // Any failure, including a network error, only blanks the header and leaves the current
        // list in place.
        try
        {
            var news = await NewsItem.LoadAsync(3);
            NewsList.ItemsSource = news;
            // An empty header hides the section when no news came back.
            NewsHeader.Text = news.Count > 0 ? Lang.T("news") : "";
        }
        catch
        {
            NewsHeader.Text = "";
        }
    }

    private void OpenLink(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a string are opened; the string goes to the shell, which
        // opens it with its default handler.
        if (sender is FrameworkElement { Tag: string url })
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Updates the texts that no card owns. The status line is filled only when empty, so an
    /// existing message is not replaced by the loading text.
    /// </summary>
    private void ApplyTexts()
    {
        VerifyBtn.Content = Lang.T("btn.verify");
        if (NewsList.HasItems)
            NewsHeader.Text = Lang.T("news");
        if (string.IsNullOrEmpty(StatusLine.Text))
            StatusLine.Text = Lang.T("loading");
        if (_tray != null)
            _tray.Text = Lang.T("tray.title");
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while a mouse button is held, so the call is limited to the
        // press.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void HideToTray(object sender, RoutedEventArgs e)
    {
        // Shared by the hide button, the Closing handler and Play; the balloon tells the user that
        // the app is still running in the tray.
        Hide();
        _tray?.ShowBalloonTip(4000, Lang.T("tray.title"), Lang.T("tray.watching"), System.Windows.Forms.ToolTipIcon.Info);
    }

    private void SetupTray()
    {
        System.Drawing.Icon icon;
        // Falls back to the generic application icon when the embedded icon resource is missing or
        // cannot be read.
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/meltaro.ico"));
            icon = resource != null ? new System.Drawing.Icon(resource.Stream) : System.Drawing.SystemIcons.Application;
        }
        catch
        {
            icon = System.Drawing.SystemIcons.Application;
        }
        _tray = new System.Windows.Forms.NotifyIcon { Icon = icon, Visible = true, Text = Lang.T("tray.title") };
        // A double-click, a balloon click and the Open item all go through ShowWindow, which also
        // refreshes the news and the cards.
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => ShowWindow();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Lang.T("tray.open"), null, (_, _) => ShowWindow());
        menu.Items.Add(Lang.T("tray.quit"), null, (_, _) =>
        {
            // Set before Close so the Closing handler lets the window close. The icon is hidden
            // first so it does not stay in the notification area.
            _reallyClose = true;
            _tray.Visible = false;
            Close();
        });
        _tray.ContextMenuStrip = menu;
    }

    private async void ShowWindow()
    {
        Show();
        // Also restores a minimized window, not just a hidden one.
        WindowState = WindowState.Normal;
        Activate();
        _ = LoadNewsAsync();
        // Awaited one by one, as on load, because _busy drops overlapping refreshes.
        foreach (var card in _cards)
            await RefreshAsync(card);
    }

    /// <summary>
    /// Lets code outside this class bring the window back exactly as the tray does.
    /// </summary>
    public void ShowFromTray() => ShowWindow();

    private void StartWatching()
    {
        // The callback runs on a thread-pool thread, and each piece of UI work inside it is
        // marshalled with Dispatcher.Invoke.
        _watch = new System.Threading.Timer(async _ =>
        {
            // Started on the UI thread because the check reads the window's flags and writes to
            // the status line; its own guards decide whether it actually runs.
            Dispatcher.Invoke(() => { _ = CheckSelfUpdateAsync(); });
            foreach (var card in _cards)
            {
                try
                {
                    // Each card's manifest is fetched separately, and a failure on one card is
                    // swallowed without stopping the loop.
                    var manifest = await card.Updater.FetchManifestAsync(CancellationToken.None);
                    var state = _settings.For(card.Key);
                    // Skips a card when its version is already installed, when this version was
                    // already announced, or when nothing was ever installed for it. For example,
                    // with 1.2 installed and 1.3 on the server, the first tick announces 1.3 and
                    // later ticks skip it until a download clears the entry.
                    if (manifest.Version == state.InstalledVersion)
                        continue;
                    if (_announced.TryGetValue(card.Key, out var announced) && announced == manifest.Version)
                        continue;
                    if (state.InstalledVersion == null)
                        continue;
                    // Recorded before the balloon is shown, so the next tick does not repeat it.
                    _announced[card.Key] = manifest.Version;
                    Dispatcher.Invoke(() =>
                    {
                        _tray?.ShowBalloonTip(10000, Lang.T("tray.update"),
                            string.Format(Lang.T("tray.updateBody"), manifest.Version),
                            System.Windows.Forms.ToolTipIcon.Info);
                        // Refreshes only a visible, idle window; a hidden window is refreshed
                        // later by ShowWindow.
                        if (!_busy && IsVisible)
                            _ = RefreshAsync(card);
                    });
                }
                catch { }
            }
        }, null, WatchEvery, WatchEvery);
    }

    /// <summary>
    /// Formats the moment in local time using the current language's full date with short time. A
    /// language code the system does not know falls back to a fixed day-month-year pattern.
    /// </summary>
    private static string Datum(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        try
        {
            return local.ToString("f", CultureInfo.GetCultureInfo(Lang.Code));
        }
        catch (CultureNotFoundException)
        {
            return local.ToString("d. M. yyyy H:mm");
        }
    }

    /// <summary>
    /// Uses steps of 1024: 1,610,612,736 bytes is 1.5 GB and 5,242,880 is 5 MB. Anything below 1
    /// MiB is shown in whole kB, so 500 bytes shows as 0 kB.
    /// </summary>
    private static string Size(long bytes)
    {
        if (bytes >= 1L << 30)
            return $"{bytes / 1073741824d:0.##} GB";
        if (bytes >= 1L << 20)
            return $"{bytes / 1048576d:0.#} MB";
        return $"{bytes / 1024d:0} kB";
    }

    /// <summary>
    /// A folder saved for the server wins; otherwise the server key's default folder is used.
    /// </summary>
    private string PathOf(CardModel card) =>
        _settings.For(card.Key).GamePath ?? Settings.DefaultPath(card.Key);

    /// <summary>
    /// Reads the server's status JSON into card.Online and then redraws the card. The card is
    /// collapsed only when hidden is literally true. Otherwise online and offlineShops must be
    /// present as integers, and a missing field throws into the catch, which shows offline.
    /// </summary>
    private async Task StatusAsync(CardModel card)
    {
        try
        {
            // A new client with a 10 s limit is used for each call; a timeout also ends in the
            // offline text.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync(card.Server.StatusUrl));
            var root = doc.RootElement;
            card.CardVisible = root.TryGetProperty("hidden", out var hidden) && hidden.ValueKind == JsonValueKind.True
                ? Visibility.Collapsed
                : Visibility.Visible;
            // A launch time that is in the past or fails to parse counts as none, so that server
            // falls through to the online-count branch.
            DateTimeOffset? launch =
                root.TryGetProperty("launch", out var l) && l.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(l.GetString(), out var at) && at > DateTimeOffset.Now
                    ? at
                    : null;
            if (root.TryGetProperty("live", out var live) && live.ValueKind == JsonValueKind.False && launch.HasValue)
                card.Online = string.Format(Lang.T("status.launch"), Datum(launch.Value));
            else
                card.Online = string.Format(Lang.T("status.online"),
                    root.GetProperty("online").GetInt32(),
                    root.GetProperty("offlineShops").GetInt32());
        }
        catch
        {
            card.Online = Lang.T("status.offline");
        }
        // Runs after both the success and the failure path, so the new status line is combined
        // with whatever plan the card already holds.
        Redraw(card);
    }

    /// <summary>
    /// Checks one card: it fetches the manifest, builds a plan for the folder on a worker thread
    /// while showing scan progress, records a Ready version, seeds missing config files and
    /// redraws. If _busy is already set it returns without doing anything.
    /// </summary>
    private async Task RefreshAsync(CardModel card)
    {
        if (_busy)
            return;
        _busy = true;
        card.CanAct = false;
        VerifyBtn.Visibility = Visibility.Collapsed;
        Bar.Visibility = Visibility.Visible;
        // The bar spins without a value while the manifest is fetched, then switches to
        // percentages for the scan.
        Bar.IsIndeterminate = true;
        StatusLine.Text = Lang.T("checking");
        DetailLine.Text = "";
        try
        {
            _cts = new CancellationTokenSource();
            await card.Updater.FetchManifestAsync(_cts.Token);
            var state = _settings.For(card.Key);
            var folder = PathOf(card);
            Bar.IsIndeterminate = false;
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // handler can touch controls while BuildPlan runs on the pool; p is treated as a
            // fraction.
            var scan = new Progress<double>(p =>
            {
                Bar.Value = p * 100;
                StatusLine.Text = Lang.T("verifying");
            });
            // Verify clears InstalledVersion before calling here, so the stored value passed in
            // may be null.
            card.Plan = await Task.Run(() => card.Updater.BuildPlan(folder, state.InstalledVersion, scan, _cts.Token));
            // Settings are written only for a Ready plan whose version differs from the stored
            // one, so an unchanged check writes nothing. The folder is stored too, which turns a
            // default path into a saved one.
            if (card.Plan.State == State.Ready && state.InstalledVersion != card.Plan.Version)
            {
                state.GamePath = folder;
                state.InstalledVersion = card.Plan.Version;
                _settings.Save();
            }
            // Seeding runs after the plan is built and only for a folder that looks like a game
            // install.
            if (Settings.LooksLikeGame(folder))
                await SeedConfigAsync(card, folder);
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = "";
            DetailLine.Text = "";
            // Verify is offered for any installed state, but not for an empty folder.
            if (card.Plan.State != State.NotInstalled)
                VerifyBtn.Visibility = Visibility.Visible;
            Redraw(card);
        }
        catch (OperationCanceledException)
        {
            // A timeout ends here too, so the card is given back its retry button.
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("cancelled");
            // With Plan null, the card button runs RefreshAsync again instead of downloading.
            card.Plan = null;
            card.ActionText = Lang.T("btn.retry");
            card.CanAct = true;
        }
        catch (Exception ex)
        {
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("failed.server");
            // The exception's own message is shown under the status line.
            DetailLine.Text = ex.Message;
            card.Plan = null;
            card.ActionText = Lang.T("btn.retry");
            card.CanAct = true;
        }
        finally
        {
            // Released on every path so that the next check or download can start.
            _busy = false;
        }
    }

    /// <summary>
    /// Rebuilds a card's texts from card.Online and card.Plan. With no plan, only the online line
    /// is shown, the path is cleared, and ActionText and CanAct stay as the caller left them.
    /// NotInstalled and UpdateAvailable show the bare path, while Ready folds the version and path
    /// into one line.
    /// </summary>
    private void Redraw(CardModel card)
    {
        var path = PathOf(card);
        var lines = new List<string>();
        if (card.Online != null)
            lines.Add(card.Online);
        if (card.Plan == null)
        {
            card.StatusText = string.Join("\n", lines);
            card.PathText = "";
            return;
        }
        switch (card.Plan.State)
        {
            case State.NotInstalled:
                // Bytes goes through Size, so a 3,221,225,472-byte plan reads as 3 GB.
                lines.Add(string.Format(Lang.T("notinstalled.d"), Size(card.Plan.Bytes), card.Plan.Version));
                card.ActionText = Lang.T("btn.install");
                card.FolderText = Lang.T("browse");
                card.FolderVisible = Visibility.Visible;
                card.PathText = path;
                break;
            case State.UpdateAvailable:
                lines.Add(string.Format(Lang.T("update.title"), card.Plan.Version));
                lines.Add(string.Format(Lang.T("update.detail"), card.Plan.Note, card.Plan.Todo.Count, Size(card.Plan.Bytes)));
                card.ActionText = Lang.T("btn.update");
                card.FolderText = Lang.T("changeFolder");
                card.FolderVisible = Visibility.Visible;
                card.PathText = path;
                break;
            case State.Ready:
                lines.Add(Lang.T("ready"));
                card.ActionText = Lang.T("btn.play");
                card.FolderText = Lang.T("changeFolder");
                card.FolderVisible = Visibility.Visible;
                card.PathText = string.Format(Lang.T("ready.detail"), card.Plan.Version, path);
                break;
        }
        card.StatusText = string.Join("\n", lines);
        // Every plan state re-enables the button; this is how a finished RefreshAsync hands
        // control back.
        card.CanAct = true;
    }

    /// <summary>
    /// Finds the card by the key in the clicked element's Tag; an untagged sender or an unknown key
    /// gives null, and the handlers return.
    /// </summary>
    private CardModel? CardOf(object sender) =>
        sender is FrameworkElement { Tag: string key } ? _cards.FirstOrDefault(c => c.Key == key) : null;

    private void CardBrowse(object sender, RoutedEventArgs e)
    {
        var card = CardOf(sender);
        // Ignored while busy, so the folder cannot change under a running check or download.
        if (card == null || _busy)
            return;
        var current = PathOf(card);
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Lang.T("browse.title"),
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(current) ? current : Settings.DefaultPath(card.Key)
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;
        // Picking the same folder, compared without case, changes nothing.
        if (string.Equals(dialog.SelectedPath, current, StringComparison.OrdinalIgnoreCase))
            return;
        var state = _settings.For(card.Key);
        state.GamePath = dialog.SelectedPath;
        // The stored version belonged to the old folder, so it is cleared, and the new folder is
        // checked at once.
        state.InstalledVersion = null;
        _settings.Save();
        _ = RefreshAsync(card);
    }

    /// <summary>
    /// Searches wrapped exceptions for a GameRunningException. An aggregate is searched inner by
    /// inner and the first match wins, any other exception follows its InnerException chain, and
    /// null ends the search.
    /// </summary>
    private static GameRunningException? GameRunning(Exception? e) => e switch
    {
        null => null,
        GameRunningException running => running,
        AggregateException aggregate => aggregate.InnerExceptions.Select(GameRunning).FirstOrDefault(x => x != null),
        _ => GameRunning(e.InnerException)
    };

    private async void CardAction(object sender, RoutedEventArgs e)
    {
        var card = CardOf(sender);
        if (card == null)
            return;
        if (card.Plan == null)
        {
            await RefreshAsync(card);
            return;
        }
        // Playing comes before the _busy check, so a game can start while another card is being
        // checked.
        if (card.Plan.State == State.Ready)
        {
            Play(card);
            return;
        }
        // Only one check or download runs at a time, as in RefreshAsync.
        if (_busy)
            return;
        var folder = PathOf(card);
        try
        {
            // Creating the folder first lets the free-space query work on a new folder; if
            // creation fails, it is reported as not writable.
            Directory.CreateDirectory(folder);
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // Requires the download size plus 1 GiB of headroom, so a 2 GiB plan needs at least 3
            // GiB free.
            if (root != null && new DriveInfo(root).AvailableFreeSpace < card.Plan.Bytes + (1L << 30))
            {
                MessageBox.Show(string.Format(Lang.T("nospace"), root, Size(card.Plan.Bytes)), "MELTARO");
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Lang.T("nowrite") + "\n" + ex.Message, "MELTARO");
            return;
        }
        // A locked target file stops the download before it starts, and the card offers a retry.
        var locked = Updater.FirstLockedFile(folder, card.Plan.Todo);
        if (locked != null)
        {
            MessageBox.Show(Lang.T("gamerunning") + "\n\n" + locked, "MELTARO");
            card.ActionText = Lang.T("btn.retry");
            card.CanAct = true;
            return;
        }
        _busy = true;
        card.CanAct = false;
        card.FolderVisible = Visibility.Collapsed;
        VerifyBtn.Visibility = Visibility.Collapsed;
        Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = false;
        _cts = new CancellationTokenSource();
        // The bar treats a zero total as 0 % instead of dividing by zero; the speed is shown with
        // one decimal place.
        var progress = new Progress<(long Done, long Total, string File, double Speed, int Index, int Count)>(p =>
        {
            Bar.Value = p.Total > 0 ? p.Done * 100d / p.Total : 0;
            StatusLine.Text = string.Format(Lang.T("downloading"), Size(p.Done), Size(p.Total), $"{p.Speed:0.0}");
            DetailLine.Text = string.Format(Lang.T("downloading.files"), p.Index, p.Count, p.File);
        });
        try
        {
            await card.Updater.DownloadAsync(folder, card.Plan.Todo, progress, _cts.Token);
            var state = _settings.For(card.Key);
            state.GamePath = folder;
            state.InstalledVersion = card.Plan.Version;
            _settings.Save();
            // Clearing the announcement lets the watch timer announce the next version.
            _announced.TryRemove(card.Key, out _);
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("done");
            DetailLine.Text = "";
            // _busy has to be dropped before the follow-up check, or RefreshAsync would return
            // without checking anything.
            _busy = false;
            await RefreshAsync(card);
        }
        catch (OperationCanceledException)
        {
            // The button comes back without a Redraw, so the card keeps its plan and caption and
            // pressing it starts the download again.
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("cancelled");
            card.CanAct = true;
            _busy = false;
        }
        catch (Exception ex) when (GameRunning(ex) != null)
        {
            var running = GameRunning(ex)!;
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("gamerunning");
            DetailLine.Text = running.LockedFile;
            card.ActionText = Lang.T("btn.retry");
            card.CanAct = true;
            _busy = false;
        }
        catch (Exception ex)
        {
            Bar.Visibility = Visibility.Collapsed;
            StatusLine.Text = Lang.T("failed.download");
            DetailLine.Text = ex.Message;
            card.ActionText = Lang.T("btn.retry");
            card.CanAct = true;
            _busy = false;
        }
    }

    /// <summary>
    /// Clears every card's stored version and refreshes the cards one after another; a Ready result
    /// writes the version back.
    /// </summary>
    private async void Verify(object sender, RoutedEventArgs e)
    {
        foreach (var card in _cards)
        {
            _settings.For(card.Key).InstalledVersion = null;
            await RefreshAsync(card);
        }
    }

    private void Play(CardModel card)
    {
        // The game is started from the system subfolder of the card's folder, with that subfolder
        // as the working directory.
        var exe = Path.Combine(PathOf(card), "system", "l2.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(Lang.T("noexe"), "MELTARO");
            return;
        }
        // The notice is shown once, and the flag is saved right away so it is not shown again
        // after a restart.
        if (!_settings.GuardNoticeSeen)
        {
            MessageBox.Show(this, Lang.T("guard.body"), Lang.T("guard.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            _settings.GuardNoticeSeen = true;
            _settings.Save();
        }
        var game = Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = true
        });
        // With shell execute, Process.Start can return null when no new process is started, and
        // then nothing is watched.
        if (game != null)
            Guard.Watch(game, PathOf(card));
        HideToTray(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Does nothing while a check, a download or the game is running. It goes ahead only when the
    /// server sends a non-empty sha256 and a version higher than App.Version, and the running
    /// file's hash differs. Every failure ends silently.
    /// </summary>
    private async Task CheckSelfUpdateAsync()
    {
        if (_selfBusy || _busy || Guard.GameRunning)
            return;
        _selfBusy = true;
        try
        {
            var self = Environment.ProcessPath;
            // Without a known executable path there is nothing to replace.
            if (self == null)
                return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync("https://meltaro.example/api/launcher"));
            if (!doc.RootElement.TryGetProperty("sha256", out var hash))
                return;
            var serverHash = hash.GetString();
            if (string.IsNullOrEmpty(serverHash))
                return;
            var version = doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
            if (string.IsNullOrEmpty(version))
                return;
            // Versions are compared as numbers, so 1.10.0 comes after 1.9.0. The update goes ahead
            // only when the server's version is newer than App.Version.
            if (!Version.TryParse(version, out var theirs) || !Version.TryParse(App.Version, out var ours) || theirs <= ours)
                return;
            // Hashed once off the UI thread and kept in _selfHash for later checks.
            _selfHash ??= await Task.Run(() => Updater.Sha256(self));
            // Matching hashes mean the running file already is the server's build, whatever the
            // version string says, so nothing is downloaded.
            if (string.Equals(_selfHash, serverHash, StringComparison.OrdinalIgnoreCase))
                return;
            await DoSelfUpdateAsync(self, serverHash);
        }
        catch { }
        finally
        {
            _selfBusy = false;
        }
    }

    /// <summary>
    /// Downloads the new launcher to a fixed temp file and checks its SHA-256 against the server
    /// hash. It then renames the running executable to .old, copies the new file into its place,
    /// starts it and shuts this instance down. If the copy fails the old file is moved back, and
    /// any failure deletes the temp file and shows a message.
    /// </summary>
    private async Task DoSelfUpdateAsync(string self, string serverHash)
    {
        StatusLine.Text = Lang.T("selfupdate.downloading");
        var tmp = Path.Combine(Path.GetTempPath(), "TelreMex.new.exe");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                await using var src = await http.GetStreamAsync("https://dl.meltaro.example/client/TelreMex.exe");
                // The inner using block closes both streams before the hash is computed, so the
                // hash reads the finished file.
                await using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(dst);
            }
            if (!string.Equals(await Task.Run(() => Updater.Sha256(tmp)), serverHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("otisk staženého launcheru nesedí");
            var old = self + ".old";
            // A leftover .old from an earlier swap is removed first so the rename has a free name;
            // Windows lets a running executable be renamed but not overwritten.
            try { File.Delete(old); } catch { }
            File.Move(self, old);
            try
            {
                File.Copy(tmp, self);
            }
            catch
            {
                File.Move(old, self);
                throw;
            }
            try { File.Delete(tmp); } catch { }
            (Application.Current as App)?.ReleaseSingleInstance();
            // Starts the newly copied file at the original path; the single-instance release just
            // above comes first.
            Process.Start(new ProcessStartInfo(self) { UseShellExecute = true });
            // Set so the Closing handler does not turn the shutdown into a hide.
            _reallyClose = true;
            if (_tray != null)
            {
                // Hidden and disposed explicitly so the icon does not stay in the notification
                // area after exit.
                _tray.Visible = false;
                _tray.Dispose();
            }
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            try { File.Delete(tmp); } catch { }
            StatusLine.Text = "";
            MessageBox.Show(Lang.T("selfupdate.failed") + "\n" + ex.Message, "TelreMex");
        }
    }

    /// <summary>
    /// For each SeedFiles entry missing locally, fetches it from the manifest's base URL, writes it
    /// to a .seed file and then moves that into place without overwriting. A file that appeared in
    /// the meantime is kept, and a half-written file never takes the real name. Failures are
    /// swallowed per file, so the remaining files are still tried.
    /// </summary>
    private async Task SeedConfigAsync(CardModel card, string folder)
    {
        // Trimming the trailing slash keeps the joined URL to a single slash, for a base with or
        // without one.
        var baseUrl = card.Updater.Manifest?.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            return;
        foreach (var file in SeedFiles)
        {
            // Forward slashes become the platform separator for the local path but are kept as
            // they are for the URL.
            var local = Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(local))
                continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var data = await http.GetByteArrayAsync(baseUrl + "/" + file);
                var tmp = local + ".seed";
                await File.WriteAllBytesAsync(tmp, data);
                File.Move(tmp, local, false);
            }
            catch { }
        }
    }
}
