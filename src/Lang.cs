/*
 * Holds a fixed list of six interface languages and a table of built-in texts, looked up first by
 * text key and then by language code, and returns the text for the current language. Use sets the
 * current language and then raises Changed so listeners can read their texts again. Any code Use
 * does not recognise becomes English. T reads the table through that current code. FromSystem only
 * suggests a code based on the operating system's UI culture and does not change the current
 * choice. The table is built once, when the class is first used, and the current code starts as
 * English, so T works before Use is ever called.
 */
namespace TelreMex;

/// <summary>
/// The language codes the launcher offers and the built-in text for each of them.
/// </summary>
public static class Lang
{
    /// <summary>
    /// One offered language. Code is the value Use and FromSystem compare against, and it must
    /// equal one of the column names Build writes, or T would miss that language. Name is written
    /// in the language itself. Flag is a short label that need not equal the code: the Ukrainian
    /// entry has code uk and label UA. Neither Name nor Flag takes part in any lookup in this
    /// class.
    /// </summary>
    public sealed record Entry(string Code, string Name, string Flag);

    /// <summary>
    /// FirstOrDefault and Any scan this array in order, and because the codes are unique each scan
    /// finds at most one entry. Adding a language means adding an entry here and a matching column
    /// in Build and in every table row. Use accepts any code listed here, and T then looks that
    /// code up in each row's inner dictionary.
    /// </summary>
    public static readonly Entry[] Available =
    {
        new("en", "English",     "EN"),
        new("cs", "Čeština",     "CS"),
        new("de", "Deutsch",     "DE"),
        new("pl", "Polski",      "PL"),
        new("es", "Español",     "ES"),
        new("uk", "Українська",  "UA"),
    };

    /// <summary>
    /// Current language code. It starts as English and is replaced only inside Use. Use stores
    /// either a code taken from Available or English, so this field always holds one of the six
    /// codes that Build writes into every row.
    /// </summary>
    private static string _code = "en";

    /// <summary>The built-in text. English is the fallback, so every key
    /// must have an English line.</summary>
    private static Dictionary<string, Dictionary<string, string>> Table { get; } = Build(new[]
    {
        (key: "tagline",
            en: "rates ×5  ·  no pay-to-win", cs: "rates ×5  ·  bez pay-to-win",
            de: "Rates ×5  ·  kein Pay-to-Win", pl: "rates ×5  ·  bez pay-to-win",
            es: "rates ×5  ·  sin pay-to-win", uk: "рейти ×5  ·  без pay-to-win"),

        (key: "status.checking",
            en: "Checking server status…",
            cs: "Zjišťuji stav serveru…",
            de: "Serverstatus wird geprüft…",
            pl: "Sprawdzam stan serwera…",
            es: "Comprobando el estado del servidor…",
            uk: "Перевіряю стан сервера…"),
        (key: "status.online",
            en: "Server online  ·  players: {0}  ·  offline shops: {1}",
            cs: "Server je online  ·  hráčů: {0}  ·  offline shopů: {1}",
            de: "Server online  ·  Spieler: {0}  ·  Offline-Shops: {1}",
            pl: "Serwer online  ·  graczy: {0}  ·  sklepów offline: {1}",
            es: "Servidor en línea  ·  jugadores: {0}  ·  tiendas offline: {1}",
            uk: "Сервер онлайн  ·  гравців: {0}  ·  офлайн-крамниць: {1}"),
        (key: "status.launch",
            en: "Not open yet  ·  starts {0}",
            cs: "Ještě není otevřený  ·  start {0}",
            de: "Noch nicht offen  ·  Start {0}",
            pl: "Jeszcze nie otwarty  ·  start {0}",
            es: "Aún no está abierto  ·  empieza {0}",
            uk: "Ще не відкритий  ·  старт {0}"),
        (key: "status.offline",
            en: "Could not reach the server.",
            cs: "Stav serveru se nepodařilo zjistit.",
            de: "Server nicht erreichbar.",
            pl: "Nie udało się połączyć z serwerem.",
            es: "No se pudo contactar con el servidor.",
            uk: "Стан сервера дізнатися не вдалося."),

        (key: "folder",
            en: "GAME FOLDER",
            cs: "SLOŽKA S HROU",
            de: "SPIELORDNER",
            pl: "FOLDER GRY",
            es: "CARPETA DEL JUEGO",
            uk: "ТЕКА З ГРОЮ"),
        (key: "browse",
            en: "Browse…",
            cs: "Procházet…",
            de: "Durchsuchen…",
            pl: "Przeglądaj…",
            es: "Examinar…",
            uk: "Огляд…"),
        (key: "changeFolder",
            en: "Change folder",
            cs: "Změnit složku",
            de: "Ordner ändern",
            pl: "Zmień folder",
            es: "Cambiar carpeta",
            uk: "Змінити теку"),
        (key: "space",
            en: "Drive {0} has {1} free. The game needs about 12 GB.",
            cs: "Na disku {0} je volných {1}. Hra potřebuje zhruba 12 GB.",
            de: "Auf {0} sind {1} frei. Das Spiel braucht etwa 12 GB.",
            pl: "Na dysku {0} jest wolne {1}. Gra potrzebuje około 12 GB.",
            es: "En {0} hay {1} libres. El juego necesita unos 12 GB.",
            uk: "На диску {0} вільно {1}. Гра потребує близько 12 ГБ."),

        (key: "loading",
            en: "Loading…",
            cs: "Načítám…",
            de: "Wird geladen…",
            pl: "Wczytywanie…",
            es: "Cargando…",
            uk: "Завантаження…"),
        (key: "checking",
            en: "Checking what is needed…",
            cs: "Zjišťuji, co je potřeba…",
            de: "Prüfe, was nötig ist…",
            pl: "Sprawdzam, co jest potrzebne…",
            es: "Comprobando qué hace falta…",
            uk: "Перевіряю, що потрібно…"),
        (key: "verifying",
            en: "Verifying files…",
            cs: "Kontroluji soubory…",
            de: "Dateien werden geprüft…",
            pl: "Sprawdzam pliki…",
            es: "Verificando archivos…",
            uk: "Перевіряю файли…"),

        (key: "btn.install",
            en: "Install game",
            cs: "Instalovat hru",
            de: "Spiel installieren",
            pl: "Zainstaluj grę",
            es: "Instalar juego",
            uk: "Встановити гру"),
        (key: "btn.update",
            en: "Update",
            cs: "Aktualizovat",
            de: "Aktualisieren",
            pl: "Aktualizuj",
            es: "Actualizar",
            uk: "Оновити"),
        (key: "btn.play",
            en: "Play",
            cs: "Hrát",
            de: "Spielen",
            pl: "Graj",
            es: "Jugar",
            uk: "Грати"),
        (key: "btn.retry",
            en: "Try again",
            cs: "Zkusit znovu",
            de: "Erneut versuchen",
            pl: "Spróbuj ponownie",
            es: "Reintentar",
            uk: "Спробувати ще раз"),
        (key: "btn.verify",
            en: "Verify files",
            cs: "Ověřit soubory",
            de: "Dateien prüfen",
            pl: "Sprawdź pliki",
            es: "Verificar archivos",
            uk: "Перевірити файли"),

        (key: "notinstalled",
            en: "The game is not here yet.",
            cs: "Hra tu ještě není.",
            de: "Das Spiel ist noch nicht da.",
            pl: "Gry jeszcze tu nie ma.",
            es: "El juego aún no está aquí.",
            uk: "Гри тут ще немає."),
        (key: "notinstalled.d",
            en: "{0} will be downloaded into the selected folder. Version {1}.",
            cs: "Stáhne se {0} do vybrané složky. Verze {1}.",
            de: "{0} werden in den gewählten Ordner geladen. Version {1}.",
            pl: "{0} zostanie pobrane do wybranego folderu. Wersja {1}.",
            es: "Se descargarán {0} en la carpeta elegida. Versión {1}.",
            uk: "{0} буде завантажено в обрану теку. Версія {1}."),
        (key: "update.title",
            en: "New version available: {0}",
            cs: "Je nová verze: {0}",
            de: "Neue Version verfügbar: {0}",
            pl: "Dostępna nowa wersja: {0}",
            es: "Nueva versión disponible: {0}",
            uk: "Доступна нова версія: {0}"),
        (key: "update.detail",
            en: "{0}  ·  {1} files, {2}",
            cs: "{0}  ·  {1} souborů, {2}",
            de: "{0}  ·  {1} Dateien, {2}",
            pl: "{0}  ·  {1} plików, {2}",
            es: "{0}  ·  {1} archivos, {2}",
            uk: "{0}  ·  {1} файлів, {2}"),
        (key: "ready",
            en: "The game is up to date.",
            cs: "Hra je aktuální.",
            de: "Das Spiel ist aktuell.",
            pl: "Gra jest aktualna.",
            es: "El juego está actualizado.",
            uk: "Гра актуальна."),
        (key: "ready.detail",
            en: "Version {0}  ·  {1}",
            cs: "Verze {0}  ·  {1}",
            de: "Version {0}  ·  {1}",
            pl: "Wersja {0}  ·  {1}",
            es: "Versión {0}  ·  {1}",
            uk: "Версія {0}  ·  {1}"),

        (key: "downloading",
            en: "Downloading…  {0} / {1}   ({2} MB/s)",
            cs: "Stahuji…  {0} / {1}   ({2} MB/s)",
            de: "Lade herunter…  {0} / {1}   ({2} MB/s)",
            pl: "Pobieram…  {0} / {1}   ({2} MB/s)",
            es: "Descargando…  {0} / {1}   ({2} MB/s)",
            uk: "Завантажую…  {0} / {1}   ({2} МБ/с)"),
        (key: "downloading.files",
            en: "{0} / {1} files   ·   {2}",
            cs: "{0} / {1} souborů   ·   {2}",
            de: "{0} / {1} Dateien   ·   {2}",
            pl: "{0} / {1} plików   ·   {2}",
            es: "{0} / {1} archivos   ·   {2}",
            uk: "{0} / {1} файлів   ·   {2}"),
        (key: "done",
            en: "Done.",
            cs: "Hotovo.",
            de: "Fertig.",
            pl: "Gotowe.",
            es: "Listo.",
            uk: "Готово."),
        (key: "cancelled",
            en: "Cancelled.",
            cs: "Zrušeno.",
            de: "Abgebrochen.",
            pl: "Anulowano.",
            es: "Cancelado.",
            uk: "Скасовано."),
        (key: "failed.server",
            en: "The server is not responding.",
            cs: "Server neodpovídá.",
            de: "Der Server antwortet nicht.",
            pl: "Serwer nie odpowiada.",
            es: "El servidor no responde.",
            uk: "Сервер не відповідає."),
        (key: "failed.download",
            en: "Download failed.",
            cs: "Stahování selhalo.",
            de: "Download fehlgeschlagen.",
            pl: "Pobieranie nie powiodło się.",
            es: "La descarga ha fallado.",
            uk: "Завантаження не вдалося."),

        (key: "pickfolder",
            en: "Pick a folder to install the game into.",
            cs: "Vyber složku, kam hru nainstalovat.",
            de: "Wähle einen Ordner für die Installation.",
            pl: "Wybierz folder do instalacji gry.",
            es: "Elige una carpeta para instalar el juego.",
            uk: "Обери теку, куди встановити гру."),
        (key: "nospace",
            en: "Not enough space on {0}. I need {1} plus some headroom.",
            cs: "Na disku {0} není dost místa. Potřebuju {1} a rezervu.",
            de: "Auf {0} ist zu wenig Platz. Ich brauche {1} plus Reserve.",
            pl: "Za mało miejsca na {0}. Potrzebuję {1} z zapasem.",
            es: "No hay espacio en {0}. Necesito {1} más margen.",
            uk: "На диску {0} замало місця. Потрібно {1} і трохи запасу."),
        (key: "gamerunning",
            en: "The game is open. Close it and then click Update, otherwise only part of the files can be replaced.",
            cs: "Hra je spuštěná. Zavři ji a pak dej Aktualizovat, jinak jde vyměnit jen část souborů.",
            de: "Das Spiel läuft. Schließe es und klicke dann auf Aktualisieren, sonst lässt sich nur ein Teil der Dateien ersetzen.",
            pl: "Gra jest uruchomiona. Zamknij ją i kliknij Aktualizuj, inaczej da się wymienić tylko część plików.",
            es: "El juego está abierto. Ciérralo y pulsa Actualizar, si no solo se puede reemplazar parte de los archivos.",
            uk: "Гра запущена. Закрий її та натисни Оновити, інакше вдасться замінити лише частину файлів."),
        (key: "nowrite",
            en: "Cannot write into that folder:",
            cs: "Do téhle složky se nedá zapisovat:",
            de: "In diesen Ordner kann nicht geschrieben werden:",
            pl: "Nie można zapisywać w tym folderze:",
            es: "No se puede escribir en esa carpeta:",
            uk: "У цю теку не вдається записувати:"),
        (key: "noexe",
            en: "Could not find system\\l2.exe.",
            cs: "Nenašel jsem system\\l2.exe.",
            de: "system\\l2.exe wurde nicht gefunden.",
            pl: "Nie znaleziono system\\l2.exe.",
            es: "No se encontró system\\l2.exe.",
            uk: "Не знайшов system\\l2.exe."),

        (key: "browse.title",
            en: "Where to install the game",
            cs: "Kam nainstalovat hru",
            de: "Wohin das Spiel installieren",
            pl: "Gdzie zainstalować grę",
            es: "Dónde instalar el juego",
            uk: "Куди встановити гру"),
        (key: "guard.title",
            en: "How we protect the server",
            cs: "Jak chráníme server",
            de: "Wie wir den Server schützen",
            pl: "Jak chronimy serwer",
            es: "Cómo protegemos el servidor",
            uk: "Як ми захищаємо сервер"),
        (key: "guard.body",
            en: "While you play, the launcher checks which libraries are loaded in the game and reports them to us. That is how we find programs that play for you.\n\nWe send the file names, a code that identifies this computer, and your IP address.\n\nWe never send file paths, your Windows user name, your documents or anything else from your computer. Reports are deleted after 30 days.\n\nDetails: game-server.example/soukromi.html",
            cs: "Když hraješ, launcher se dívá, jaké knihovny má hra načtené, a hlásí je nám. Takhle poznáme programy, které hrají za tebe.\n\nPosíláme jména souborů, kód označující tenhle počítač a tvoji IP adresu.\n\nNeposíláme cesty k souborům, tvoje uživatelské jméno ve Windows, dokumenty ani nic jiného z počítače. Hlášení mažeme po 30 dnech.\n\nPodrobnosti: game-server.example/soukromi.html",
            de: "Während du spielst, prüft der Launcher, welche Bibliotheken im Spiel geladen sind, und meldet sie uns. So finden wir Programme, die für dich spielen.\n\nWir senden die Dateinamen, einen Code für diesen Computer und deine IP-Adresse.\n\nWir senden niemals Dateipfade, deinen Windows-Benutzernamen, Dokumente oder sonst etwas von deinem Computer. Meldungen werden nach 30 Tagen gelöscht.\n\nDetails: game-server.example/soukromi.html",
            pl: "Kiedy grasz, launcher sprawdza, jakie biblioteki są wczytane w grze, i zgłasza je do nas. Tak wykrywamy programy, które grają za ciebie.\n\nWysyłamy nazwy plików, kod identyfikujący ten komputer i twój adres IP.\n\nNigdy nie wysyłamy ścieżek do plików, twojej nazwy użytkownika Windows, dokumentów ani niczego innego z komputera. Zgłoszenia usuwamy po 30 dniach.\n\nSzczegóły: game-server.example/soukromi.html",
            es: "Mientras juegas, el launcher comprueba qué bibliotecas están cargadas en el juego y nos lo informa. Así detectamos programas que juegan por ti.\n\nEnviamos los nombres de los archivos, un código que identifica este ordenador y tu dirección IP.\n\nNunca enviamos rutas de archivos, tu nombre de usuario de Windows, documentos ni nada más de tu ordenador. Los informes se borran a los 30 días.\n\nDetalles: game-server.example/soukromi.html",
            uk: "Поки ти граєш, лаунчер перевіряє, які бібліотеки завантажені у грі, і повідомляє нам. Так ми знаходимо програми, які грають замість тебе.\n\nМи надсилаємо назви файлів, код, що позначає цей комп'ютер, і твою IP-адресу.\n\nМи ніколи не надсилаємо шляхи до файлів, твоє ім'я користувача Windows, документи чи будь-що інше з комп'ютера. Звіти видаляємо через 30 днів.\n\nПодробиці: game-server.example/soukromi.html"),
        (key: "guard.ok",
            en: "I understand",
            cs: "Rozumím",
            de: "Verstanden",
            pl: "Rozumiem",
            es: "Entendido",
            uk: "Зрозуміло"),

        (key: "tray.title",
            en: "TelreMex",
            cs: "TelreMex",
            de: "TelreMex",
            pl: "TelreMex",
            es: "TelreMex",
            uk: "TelreMex"),
        (key: "tray.update",
            en: "A game update is ready",
            cs: "Je připravená aktualizace hry",
            de: "Ein Spiel-Update ist bereit",
            pl: "Aktualizacja gry jest gotowa",
            es: "Hay una actualización lista",
            uk: "Оновлення гри готове"),
        (key: "tray.updateBody",
            en: "Click here to download version {0}.",
            cs: "Klikni sem a stáhne se verze {0}.",
            de: "Hier klicken, um Version {0} zu laden.",
            pl: "Kliknij, aby pobrać wersję {0}.",
            es: "Haz clic para descargar la versión {0}.",
            uk: "Натисни тут, щоб завантажити версію {0}."),
        (key: "tray.open",
            en: "Open launcher",
            cs: "Otevřít launcher",
            de: "Launcher öffnen",
            pl: "Otwórz launcher",
            es: "Abrir launcher",
            uk: "Відкрити лаунчер"),
        (key: "tray.quit",
            en: "Quit",
            cs: "Ukončit",
            de: "Beenden",
            pl: "Zakończ",
            es: "Salir",
            uk: "Вийти"),
        (key: "tray.watching",
            en: "Watching for updates in the background.",
            cs: "Hlídám aktualizace na pozadí.",
            de: "Überwacht Updates im Hintergrund.",
            pl: "Sprawdzam aktualizacje w tle.",
            es: "Vigilando actualizaciones en segundo plano.",
            uk: "Стежу за оновленнями у фоні."),
        (key: "news",
            en: "LATEST NEWS",
            cs: "NOVINKY",
            de: "NEUIGKEITEN",
            pl: "AKTUALNOŚCI",
            es: "NOTICIAS",
            uk: "НОВИНИ"),
        (key: "minimize.hint",
            en: "Closing keeps the launcher in the tray so it can watch for updates.",
            cs: "Po zavření zůstane launcher v liště a hlídá aktualizace.",
            de: "Nach dem Schließen bleibt der Launcher im Infobereich.",
            pl: "Po zamknięciu launcher zostaje w zasobniku.",
            es: "Al cerrar, el launcher queda en la bandeja.",
            uk: "Після закриття лаунчер лишається в лотку й стежить за оновленнями."),
        (key: "selfupdate.downloading",
            en: "Updating launcher…",
            cs: "Aktualizuji launcher…",
            de: "Launcher wird aktualisiert…",
            pl: "Aktualizuję launcher…",
            es: "Actualizando el launcher…",
            uk: "Оновлюю лаунчер…"),
        (key: "selfupdate.failed",
            en: "Launcher update failed.",
            cs: "Aktualizace launcheru selhala.",
            de: "Launcher-Update fehlgeschlagen.",
            pl: "Aktualizacja launchera nie powiodła się.",
            es: "La actualización del launcher ha fallado.",
            uk: "Оновлення лаунчера не вдалося."),
    });

    /// <summary>
    /// Turns the flat rows into a two-level lookup: the outer key is the text key and the inner key
    /// is the language code. Every row gets all six languages, so no inner dictionary lacks a code
    /// that Available lists. It runs once, from the initializer of Table, when the class is first
    /// used. A static initializer that throws would make the whole class unusable, so every row
    /// needs all six values filled in.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Build(
        (string key, string en, string cs, string de, string pl, string es, string uk)[] rows)
    {
        // Uses the default comparer, so keys match ordinally and case-sensitively: T("Tagline")
        // would not find the tagline row and would return the key itself.
        var t = new Dictionary<string, Dictionary<string, string>>();
        // Assigning through the indexer instead of calling Add means a key written twice does not
        // throw. The later row replaces the earlier one, so a duplicated key keeps only its last
        // texts and gives no warning at start-up.
        foreach (var r in rows)
            t[r.key] = new Dictionary<string, string>
            {
                ["en"] = r.en, ["cs"] = r.cs, ["de"] = r.de,
                ["pl"] = r.pl, ["es"] = r.es, ["uk"] = r.uk
            };
        // The Table property keeps this result for the life of the process, and nothing in this
        // class changes it after this point.
        return t;
    }

    /// <summary>Install the language the user picked. Unknown <paramref name="code"/> means English.</summary>
    public static void Use(string code)
    {
        // Matching is exact and case-sensitive on the whole string, and a culture name is not cut
        // down to its language. Use("de") stores de, but Use("de-DE"), Use("DE") or Use(null) find
        // no entry. In those cases FirstOrDefault yields null and the null-coalescing operator
        // falls back to en. Storing the entry's own Code instead of the argument keeps _code
        // limited to listed codes.
        _code = Available.FirstOrDefault(a => a.Code == code)?.Code ?? "en";
        // Raised on every call, even when the stored code did not change, such as calling
        // Use("en") twice, so subscribers repaint each time. The null-conditional call lets Use
        // work when nobody has subscribed yet.
        Changed?.Invoke();
    }

    /// <summary>Raised after the language changed, so the window can repaint its texts.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Read-only view of the current code. Because Use normalises its input, this is always one of
    /// the Available codes and never the raw argument passed in.
    /// </summary>
    public static string Code => _code;

    /// <summary>The language the computer itself uses, if the launcher supports it, otherwise English.</summary>
    public static string FromSystem()
    {
        // TwoLetterISOLanguageName drops the region, so a German (Austria) UI culture gives de and
        // a Ukrainian one gives uk. The uk value matches Code, not the UA flag label.
        var two = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Returns a code without storing it: _code is left as it is and Changed is not raised, so
        // the result takes effect only when passed to Use. A culture outside the list, such as
        // French giving fr, returns en.
        return Available.Any(a => a.Code == two) ? two : "en";
    }

    /// <summary>
    /// Returns the raw text for key in the current language. Placeholders such as {0} and {1} are
    /// left in place, so callers format the result themselves. For example, T("status.online")
    /// gives a template that still needs the player and shop counts filled in. The lookup order is
    /// the current language, then English for the same key, then the key itself.
    /// </summary>
    public static string T(string key)
    {
        // Both lookups must succeed for the current-language text to be returned. Build gives
        // every row all six codes and _code is always one of them, so a key that exists finds its
        // text here. For example, with _code set to cs, T("btn.play") finds the row, then its cs
        // entry, and returns the Czech text.
        if (Table.TryGetValue(key, out var langs) &&
            langs.TryGetValue(_code, out var text))
            return text;

        // Looks up the English text for the same key; this is tried only when the first lookup did
        // not return.
        if (Table.TryGetValue(key, out langs) && langs.TryGetValue("en", out text))
            return text;

        // Missing key shows as the key, so it is obvious something is not translated.
        return key;
    }
}
