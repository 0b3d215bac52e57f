using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;

namespace TelreMex;

/// <summary>
/// Hlídání modulů načtených v běžícím klientu hry; nové moduly
/// se hlásí serveru.
/// </summary>
public static class Guard
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    // Id sledovaných procesů hry — každý se sleduje jen jednou.
    private static readonly HashSet<int> Watched = new();

    public static bool GameRunning { get { lock (Watched) return Watched.Count > 0; } }
    private const string ReportUrl = "https://meltaro.example/api/guard";

    /// <summary>
    /// Začne na pozadí sledovat proces hry; stejný proces podruhé nesleduje.
    /// </summary>
    public static void Watch(Process game, string gameFolder)
    {
        try
        {
            // The Id is added under the lock before the loop starts, so two concurrent calls for
            // the same process start only one loop.
            lock (Watched) { if (!Watched.Add(game.Id)) return; }
            _ = Task.Run(() => LoopAsync(game, gameFolder));
        }
        catch { /* Guard je přídavek, nikdy ne překážka ve hře */ }
    }

    private static async Task LoopAsync(Process game, string gameFolder)
    {
        var stroj = MachineFingerprint();
        var sezeni = Guid.NewGuid().ToString("N");
        var videno = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            while (!game.HasExited)
            {
                try
                {
                    var moduly = Snapshot(game, gameFolder);
                    // HashSet.Add returns false for a name already seen, so only a module's first
                    // appearance is reported. Matching is by name, case-insensitively, not by
                    // path.
                    var nove = moduly.Where(m => videno.Add(m.Name)).ToList();
                    // A report that does not get through leaves its modules unseen for the next pass.
                    if (nove.Count > 0 && !await SendAsync(stroj, sezeni, game.Id, nove, moduly.Count))
                        foreach (var m in nove) videno.Remove(m.Name);
                }
                catch { /* chyba při procházení modulů klientu nevadí */ }

                // The first pass runs immediately. After that, passes run every two minutes until
                // the process exits.
                await Task.Delay(Interval);
            }
        }
        catch { }
        finally
        {
            // This runs in finally so GameRunning turns false even when the loop ends with an
            // exception.
            lock (Watched) { Watched.Remove(game.Id); }
        }
    }

    private static List<ModuleInfo> Snapshot(Process game, string gameFolder)
    {
        var modules = new List<ModuleInfo>();
        var system = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        game.Refresh();
        foreach (ProcessModule m in game.Modules)
        {
            string? path = null;
            try { path = m.FileName; } catch { }   // některé cizí moduly nejde pojmenovat

            modules.Add(new ModuleInfo
            {
                Name    = SafeName(m.ModuleName),
                Where   = Kategorie(path, system, gameFolder),
                Size    = m.ModuleMemorySize,
                Version = SafeVersion(m)
            });
            // Cesta k modulu jako text neletí — jen hrubý rozchod.
        }
        return modules;
    }

    private static string Kategorie(string? cesta, string system, string gameFolder)
    {
        if (string.IsNullOrEmpty(cesta)) return "unknown";
        // The Windows folder is checked first, so a game folder located under it would be reported
        // as "windows".
        if (cesta.StartsWith(system, StringComparison.OrdinalIgnoreCase)) return "windows";
        if (!string.IsNullOrEmpty(gameFolder) && cesta.StartsWith(gameFolder, StringComparison.OrdinalIgnoreCase)) return "game";
        return "other";
    }

    private static string SafeName(string? name) => string.IsNullOrWhiteSpace(name) ? "?" : name.Trim();

    private static string SafeVersion(ProcessModule m)
    {
        try { return m.FileVersionInfo.FileVersion ?? ""; } catch { return ""; }
    }

    // Ne skutečné jméno ani hardwarové ID — jen zkrácený otisk SHA-256.
    private static string MachineFingerprint()
    {
        try
        {
            var jmeno = Environment.MachineName + "|" + Environment.UserName
                      + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Version;
            var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(jmeno));
            // The result is 16 hex characters, the first 8 bytes of the hash. It changes whenever
            // the machine name, user name, CPU count or OS version changes.
            return Convert.ToHexString(hash)[..16];
        }
        catch { return "unknown"; }
    }

    private static async Task<bool> SendAsync(string stroj, string sezeni, int pid, List<ModuleInfo> nove, int celkem)
    {
        try
        {
            // A new client is created for each report, with a 10-second limit. The response is
            // never read, so a rejected report looks the same as an accepted one.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            await http.PostAsJsonAsync(ReportUrl, new
            {
                stroj,
                sezeni,
                pid,
                modulu = celkem,
                nove,
                launcher = App.Version
            });
            return true;
        }
        catch { /* server může být nedostupný */ return false; }
    }

    public sealed class ModuleInfo
    {
        public string Name { get; set; } = "";
        public string Where { get; set; } = "";
        public long Size { get; set; }
        public string Version { get; set; } = "";
    }
}
