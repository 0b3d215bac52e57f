using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelreMex;

/// <summary>
/// Stav jedné karty serveru tak, jak ho čte UI.
/// </summary>
public sealed class CardModel : INotifyPropertyChanged
{
    public Server Server { get; }

    /// <remarks>
    /// Každá karta má vlastní Updater, aby průběh jedné karty
    /// nepřepisoval řádek karty druhé.
    /// </remarks>
    public Updater Updater { get; } = new();

    public CardModel(Server s)
    {
        // This writes the field directly, not through the property, so no PropertyChanged is
        // raised before the UI subscribes.
        _cardVisible = s.Available ? Visibility.Visible : Visibility.Collapsed;
        Server = s;
        Art = new BitmapImage(new Uri("pack://application:,,,/" + s.Art));
        // Každá karta čte vlastní manifest.
        Updater.ManifestUrl = s.ManifestUrl;
    }

    public string Key => Server.Key;
    public string Name => Server.Name;
    public string Chronicle => Server.Chronicle;
    public string Rates => Server.Rates;
    public BitmapImage Art { get; }

    private string _statusText = "";
    private string _pathText = "";
    private string _actionText = "…";
    private string _folderText = "";
    private bool _canAct;
    private Visibility _folderVisible = Visibility.Collapsed;
    private Visibility _cardVisible;

    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public string PathText { get => _pathText; set => Set(ref _pathText, value); }
    public string ActionText { get => _actionText; set => Set(ref _actionText, value); }
    public string FolderText { get => _folderText; set => Set(ref _folderText, value); }
    public bool CanAct { get => _canAct; set => Set(ref _canAct, value); }
    public Visibility FolderVisible { get => _folderVisible; set => Set(ref _folderVisible, value); }
    public Visibility CardVisible { get => _cardVisible; set => Set(ref _cardVisible, value); }

    /// <summary>Co se s kartou stane po kliknutí.</summary>
    public Plan? Plan { get; set; }

    /// <summary>Počet hráčů online ze serverlistu.</summary>
    public string? Online { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    // Každá změna hodnoty hlásí PropertyChanged, aby se UI obnovilo.
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The static Equals also handles nulls. No event is raised when the value is unchanged.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class ServerState
{
    public string? GamePath { get; set; }
    /// <remarks>
    /// Verze hry nainstalovaná launcherem.
    /// </remarks>
    public string? InstalledVersion { get; set; }
}

public sealed class Settings
{
    /// <summary>Jazyk rozhraní.</summary>
    public string? Language { get; set; }
    public Dictionary<string, ServerState> Servers { get; set; } = new();
    public bool GuardNoticeSeen { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTARO", "launcher.json");

    /// <summary>Stav jednoho serveru; pokud ho tu nemáme,
    /// vytvoří prázdný a schová ho ke zbytku serverů.</summary>
    public ServerState For(string key)
    {
        // This adds to Servers on a miss, so a key looked up once ends up in the file at the next
        // Save.
        if (!Servers.TryGetValue(key, out var s))
        {
            s = new ServerState();
            Servers[key] = s;
        }
        return s;
    }

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing the JSON literal null deserializes to null. That case, and any
                // read or parse error, falls back to fresh defaults, so earlier settings are
                // silently ignored.
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
                if (s != null) return s;
            }
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write errors are swallowed, so the caller never learns that a save failed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Složky pod \Games podle klíče serveru;
    /// neznámý server dostane MELTARO-&lt;klíč&gt;.
    /// </summary>
    private static readonly Dictionary<string, string> AliasySlozek = new()
    {
        ["hf"] = "MELTARO",
        ["ess"] = "MELTARO-Essence",
        ["next"] = "MELTARO-Dynamic"
    };

    public static string DefaultPath(string key)
    {
        // The drive comes from the system folder's root, e.g. C:\Windows\System32 gives C:\ and
        // then C:\Games\MELTARO for key "hf".
        var drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\";
        // The key is used as is, so key "x" gives the folder MELTARO-x.
        var folder = AliasySlozek.TryGetValue(key, out var s) ? s : "MELTARO-" + key;
        return Path.Combine(drive, "Games", folder);
    }

    /// <summary>Složka vypadá jako hra, když v ní leží system\l2.exe.</summary>
    public static bool LooksLikeGame(string folder) =>
        !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "system", "l2.exe"));
}
