using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TelreMex;

public partial class App : System.Windows.Application
{
    private Mutex? _single;
    private EventWaitHandle? _wake;
    private const string MutexName = "TelreMex-singleton";
    private const string WakeName = "TelreMex-show";

    /// <summary>
    /// Verze aplikace tak, jak se ukazuje hráčům. Zdrojem je
    /// InformationalVersion zapečené v .exe při buildu.
    /// </summary>
    public static string Version
    {
        get
        {
            var v = typeof(App).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "1.0.0";
            // SourceLink za „+“ je identita commitu ze CI, ne verze.
            var plus = v.IndexOf('+');
            // Everything after the first '+' is dropped, so "2.1.0+abc" shows as "2.1.0". A string
            // that starts with '+' is returned whole.
            return plus > 0 ? v[..plus] : v;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is owned from creation. If created is false, another process already holds the
        // name, so this one only signals it and exits.
        _single = new Mutex(true, MutexName, out var created);
        if (!created)
        {
            // Běží už jedna instance. Ozveme se jí, ať vystoupí z tray —
            // u zástupce na ploše to nesmí vypadat, že nic nejde.
            try { EventWaitHandle.OpenExisting(WakeName).Set(); } catch { }
            Shutdown();
            return;
        }

        // AutoReset means each Set wakes the loop below exactly once.
        _wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeName);
        new Thread(() =>
        {
            // WaitOne blocks until the next signal. The thread is a background thread, so it never
            // keeps the process alive at shutdown.
            while (_wake.WaitOne())
                Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.ShowFromTray());
        })
        { IsBackground = true }.Start();

        // Po dřívějším self-update zůstal vedle exe soubor .old — uklidíme ho.
        try
        {
            var self = Environment.ProcessPath;
            if (self != null && File.Exists(self + ".old"))
                File.Delete(self + ".old");
        }
        catch { }

        // Poslední záchrana: neošetřená výjimka v UI se ukáže hráči,
        // aplikace neodpadne bez sebemenší stopy.
        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show(args.Exception.Message, "TelreMex", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
    }

    /// <summary>
    /// Once the mutex is disposed, a new launch no longer sees a running instance and starts
    /// normally.
    /// </summary>
    public void ReleaseSingleInstance()
    {
        try { _single?.Dispose(); } catch { }
        _single = null;
    }
}
