namespace TelreMex;

/// <summary>
/// A game server the launcher shows a card for. Its key names the folder (Settings.DefaultPath) and
/// the saved state (Settings.For).
/// </summary>
public sealed class Server
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Chronicle { get; init; } = "";
    public string Rates { get; init; } = "";

    /// <summary>Card image, a Resource path inside the assembly.</summary>
    public string Art { get; init; } = "";

    public string StatusUrl { get; init; } = "";
    public string ManifestUrl { get; init; } = "";

    /// <summary>Whether the card shows before the status answer; the status's "hidden" decides after.</summary>
    public bool Available { get; init; } = true;

    public static readonly Server[] All =
    [
        New("hf", "MELTARO", "High Five", "×5"),
        New("ess", "MELTARO Essence", "Essence", "×5"),
        New("next", "MELTARO Dynamic", "Dynamic", "×5")
    ];

    private static Server New(string key, string name, string chronicle, string rates) => new()
    {
        Key = key,
        Name = name,
        Chronicle = chronicle,
        Rates = rates,
        Art = "Assets/" + key + ".png",
        StatusUrl = "https://meltaro.example/api/status/" + key,
        ManifestUrl = "https://dl.meltaro.example/" + key + "/manifest.json"
    };
}
