/*
 * Holds every text the launcher shows in ten languages, and turns durations and byte counts into
 * short display strings. One index stands for the chosen language and is used for the parallel
 * Codes, Names and Cultures arrays and for the column in each Table row. Use sets that index
 * together with the matching CultureInfo, and every later lookup and formatter reads both. T finds
 * a row by key, takes the current column and falls back to English; its formatting overload fills
 * the placeholders using the current culture. Span, Size, SizePair and Speed build their strings
 * from raw seconds and bytes, taking unit words from the table and decimal separators from the
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// Codes, Names and Cultures are parallel arrays, and so is every Table row: position n in each
    /// of them belongs to the same language. Adding or reordering a language means changing all of
    /// them at the same position. A row with fewer entries than Codes makes T throw
    /// IndexOutOfRangeException once a language past its end is chosen. Index 1 is written as a
    /// literal in Use and in T, so English has to stay in second place or both fallbacks will point
    /// at another language.
    /// </summary>
    internal static class Strings
    {
        // The language codes, in the order they appear in the menu. English, the second one,
        // is the fallback.
        public static readonly string[] Codes = { "hu", "en", "de", "tr", "ro", "pl", "cs", "it", "es", "pt" };

        /// <summary>
        /// Each language's name for itself, at the same index as its code in Codes, so an entry
        /// reads the same whatever language is current. The only rule it has to keep is to stay
        /// aligned with Codes, entry for entry.
        /// </summary>
        public static readonly string[] Names = { "Magyar", "English", "Deutsch", "Türkçe", "Română", "Polski", "Čeština", "Italiano", "Español", "Português" };

        // The culture decides how numbers, sizes and speeds are written ("12,5 MB" vs "12.5 MB").
        static readonly string[] Cultures = { "hu-HU", "en-US", "de-DE", "tr-TR", "ro-RO", "pl-PL", "cs-CZ", "it-IT", "es-ES", "pt-PT" };

        /// <summary>
        /// Index of the chosen language, used for Codes, Cultures and every Table row. It starts at
        /// 1, English, so T, Span and the formatters give English text even if Use is never called.
        /// Only Use writes it, and Use turns an unknown code into 1, so the value always lies
        /// between 0 and 9 and stays inside the ten-entry arrays.
        /// </summary>
        static int current = 1;

        /// <summary>
        /// Code of the current language, read back from Codes. After Use has been given an unknown
        /// code this returns "en", not the code that was asked for. Headline compares it with "tr"
        /// to decide whether to use capitals.
        /// </summary>
        public static string Language
        {
            get { return Codes[current]; }
        }

        /// <summary>
        /// The culture used by every number format in this class and by Upper. It follows the
        /// chosen language, not the thread's current culture. It is written only in the static
        /// constructor and in Use, which the private setter enforces.
        /// </summary>
        public static CultureInfo Culture
        {
            get; private set;
        }

        // Every text the player can see. An empty entry in a row is replaced by English.
        static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // top bar
            { "nav.website",       new[] { "Weboldal", "Website", "Website", "Web sitesi", "Site web", "Strona", "Web", "Sito web", "Sitio web", "Site" } },
            { "nav.discord",       new[] { "Discord", "Discord", "Discord", "Discord", "Discord", "Discord", "Discord", "Discord", "Discord", "Discord" } },
            { "nav.help",          new[] { "Segítség", "Help", "Hilfe", "Yardım", "Ajutor", "Pomoc", "Nápověda", "Aiuto", "Ayuda", "Ajuda" } },
            { "test.badge",        new[] { "TESZT", "TESZT", "TESZT", "TESZT", "TESZT", "TESZT", "TESZT", "TESZT", "TESZT", "TESZT" } },

            // server status
            { "server.online",     new[] { "Online", "Online", "Online", "Çevrimiçi", "Online", "Online", "Online", "Online", "En línea", "Online" } },
            { "server.players",    new[] { "{0} játékos", "{0} players", "{0} Spieler", "{0} oyuncu", "{0} jucători", "{0} graczy", "{0} hráčů", "{0} giocatori", "{0} jugadores", "{0} jogadores" } },
            { "server.offline",    new[] { "A szerver most áll", "Server offline", "Server offline", "Sunucu kapalı", "Server oprit", "Serwer wyłączony", "Server je vypnutý", "Server offline", "Servidor apagado", "Servidor offline" } },
            { "server.unknown",    new[] { "Nincs kapcsolat", "No connection", "Keine Verbindung", "Bağlantı yok", "Fără conexiune", "Brak połączenia", "Bez připojení", "Nessuna connessione", "Sin conexión", "Sem ligação" } },

            // events
            { "events.title",      new[] { "Események", "Events", "Events", "Etkinlikler", "Evenimente", "Wydarzenia", "Události", "Eventi", "Eventos", "Eventos" } },
            { "events.empty",      new[] { "Jelenleg nincs meghirdetett esemény", "No events announced at the moment", "Derzeit sind keine Events angekündigt", "Şu anda duyurulmuş etkinlik yok", "Momentan nu există evenimente anunțate", "Obecnie nie ogłoszono żadnych wydarzeń", "Momentálně nejsou oznámeny žádné události", "Al momento non ci sono eventi annunciati", "No hay eventos anunciados por ahora", "Não há eventos anunciados de momento" } },
            { "events.none",       new[] { "Az események most nem érhetők el", "Events are not available right now", "Events sind gerade nicht abrufbar", "Etkinlikler şu anda görüntülenemiyor", "Evenimentele nu sunt disponibile acum", "Wydarzenia są teraz niedostępne", "Události teď nejsou dostupné", "Gli eventi non sono disponibili ora", "Los eventos no están disponibles ahora", "Os eventos não estão disponíveis agora" } },
            { "events.ends",       new[] { "{0} múlva ér véget", "ends in {0}", "endet in {0}", "{0} sonra bitiyor", "se termină în {0}", "kończy się za {0}", "končí za {0}", "termina tra {0}", "termina en {0}", "termina em {0}" } },
            { "events.starts",     new[] { "{0} múlva kezdődik", "starts in {0}", "beginnt in {0}", "{0} sonra başlıyor", "începe în {0}", "zaczyna się za {0}", "začne za {0}", "inizia tra {0}", "empieza en {0}", "começa em {0}" } },
            { "events.more",       new[] { "és még {0}", "and {0} more", "und {0} weitere", "ve {0} tane daha", "și încă {0}", "i jeszcze {0}", "a dalších {0}", "e altri {0}", "y {0} más", "e mais {0}" } },
            { "event.exp",         new[] { "Tapasztalat esemény", "Experience event", "Erfahrungs-Event", "Tecrübe etkinliği", "Eveniment de experiență", "Wydarzenie z doświadczeniem", "Událost zkušeností", "Evento esperienza", "Evento de experiencia", "Evento de experiência" } },
            { "event.gold",        new[] { "Yang esemény", "Yang event", "Yang-Event", "Yang etkinliği", "Eveniment Yang", "Wydarzenie z Yang", "Událost Yangů", "Evento Yang", "Evento de Yang", "Evento de Yang" } },
            { "event.item",        new[] { "Tárgydobás esemény", "Item drop event", "Drop-Event", "Eşya düşme etkinliği", "Eveniment de drop obiecte", "Wydarzenie z dropem przedmiotów", "Událost dropu předmětů", "Evento drop oggetti", "Evento de botín de objetos", "Evento de drop de itens" } },
            { "event.hexa",        new[] { "Hatszögű kincsesláda", "Hexagonal Treasure Chest", "Sechseckige Schatztruhe", "Altıgen Hediye Paketi", "Cufăr hexagonal", "Heksagonalna Szkatułka", "Šestiúhlá pokladnice", "Forziere Esagonale", "Caja de Tesoro Hexagonal", "Caixa Tesouro Hexagonal" } },
            { "event.moon",        new[] { "Holdfény kincsesláda", "Moonlight Treasure Chest", "Mondlicht-Schatztruhe", "Ayışığı Define Sandığı", "Cufăr Lumina Lunii", "Szkatułka Blasku Księżyca", "Měsíční pokladnice", "Forziere Luce di Luna", "Caja Tesoro Luz Luna", "Caixa Tesouro do Luar" } },
            { "event.coin",        new[] { "Sárkányérme esemény", "Dragon Coin event", "Drachenmünzen-Event", "Ejderha Parası etkinliği", "Eveniment Monede Dragon", "Wydarzenie ze Smoczymi Monetami", "Událost Dračích mincí", "Evento Monete del Drago", "Evento de Monedas Dragón", "Evento de Moedas do Dragão" } },
            { "event.frog",        new[] { "Arany béka", "Golden Frog", "Goldfrosch", "Altın Kurbağa", "Broasca de Aur", "Złota Żaba", "Zlatá žába", "Rana d'Oro", "Rana Dorada", "Sapo Dourado" } },
            { "event.max",         new[] { "max. {0}", "max. {0}", "max. {0}", "maks. {0}", "max. {0}", "maks. {0}", "max. {0}", "max. {0}", "máx. {0}", "máx. {0}" } },
            { "unit.d",            new[] { "nap", "d", "T", "g", "z", "d", "d", "g", "d", "d" } },
            { "unit.h",            new[] { "óra", "h", "Std", "sa", "h", "godz", "h", "h", "h", "h" } },
            { "unit.min",          new[] { "perc", "min", "Min", "dk", "min", "min", "min", "min", "min", "min" } },
            { "unit.s",            new[] { "mp", "s", "Sek", "sn", "s", "s", "s", "s", "s", "s" } },

            // news
            { "news.title",        new[] { "Hírek", "News", "Neuigkeiten", "Haberler", "Știri", "Aktualności", "Novinky", "Notizie", "Noticias", "Notícias" } },
            { "news.empty",        new[] { "Még nincs friss hír", "No news yet", "Noch keine Neuigkeiten", "Henüz haber yok", "Încă nu sunt știri", "Nie ma jeszcze aktualności", "Zatím žádné novinky", "Ancora nessuna notizia", "Aún no hay noticias", "Ainda não há notícias" } },
            { "news.none",         new[] { "A hírek most nem érhetők el", "News is not available right now", "Neuigkeiten sind gerade nicht abrufbar", "Haberler şu anda görüntülenemiyor", "Știrile nu sunt disponibile acum", "Aktualności są teraz niedostępne", "Novinky teď nejsou dostupné", "Le notizie non sono disponibili ora", "Las noticias no están disponibles ahora", "As notícias não estão disponíveis agora" } },
            { "news.more",         new[] { "Tovább", "Read more", "Weiterlesen", "Devamını oku", "Citește mai mult", "Czytaj dalej", "Číst dál", "Leggi tutto", "Leer más", "Ler mais" } },

            // main buttons
            { "btn.install",       new[] { "Telepítés", "Install", "Installieren", "Yükle", "Instalează", "Zainstaluj", "Instalovat", "Installa", "Instalar", "Instalar" } },
            { "btn.update",        new[] { "Frissítés", "Update", "Aktualisieren", "Güncelle", "Actualizează", "Aktualizuj", "Aktualizovat", "Aggiorna", "Actualizar", "Atualizar" } },
            { "btn.play",          new[] { "Játék indítása", "Play", "Spielen", "Oyna", "Joacă", "Graj", "Hrát", "Gioca", "Jugar", "Jogar" } },
            { "btn.retry",         new[] { "Újra", "Retry", "Erneut versuchen", "Tekrar dene", "Reîncearcă", "Ponów", "Zkusit znovu", "Riprova", "Reintentar", "Tentar de novo" } },
            { "btn.resume",        new[] { "Folytatás", "Resume", "Fortsetzen", "Devam et", "Continuă", "Wznów", "Pokračovat", "Riprendi", "Reanudar", "Retomar" } },
            { "btn.pause",         new[] { "Szünet", "Pause", "Pause", "Duraklat", "Pauză", "Wstrzymaj", "Pozastavit", "Pausa", "Pausar", "Pausar" } },
            { "btn.checking",      new[] { "Ellenőrzés…", "Checking…", "Prüfung…", "Denetleniyor…", "Se verifică…", "Sprawdzanie…", "Kontrola…", "Verifica…", "Comprobando…", "A verificar…" } },
            { "btn.installing",    new[] { "Telepítés…", "Installing…", "Installation…", "Yükleniyor…", "Se instalează…", "Instalowanie…", "Instalace…", "Installazione…", "Instalando…", "A instalar…" } },
            { "btn.updating",      new[] { "Frissítés…", "Updating…", "Aktualisierung…", "Güncelleniyor…", "Se actualizează…", "Aktualizowanie…", "Aktualizace…", "Aggiornamento…", "Actualizando…", "A atualizar…" } },
            { "btn.starting",      new[] { "Indítás…", "Starting…", "Startet…", "Başlatılıyor…", "Se pornește…", "Uruchamianie…", "Spouštění…", "Avvio…", "Iniciando…", "A iniciar…" } },
            { "btn.done",          new[] { "Kész", "Done", "Fertig", "Tamam", "Gata", "Gotowe", "Hotovo", "Fatto", "Listo", "Concluído" } },

            // states
            { "state.checking",    new[] { "Frissítések keresése…", "Checking for updates…", "Suche nach Updates…", "Güncellemeler aranıyor…", "Se caută actualizări…", "Sprawdzanie aktualizacji…", "Hledání aktualizací…", "Ricerca aggiornamenti…", "Buscando actualizaciones…", "A procurar atualizações…" } },
            { "state.install",     new[] { "A játék még nincs telepítve", "The game is not installed yet", "Das Spiel ist noch nicht installiert", "Oyun henüz yüklü değil", "Jocul nu este instalat încă", "Gra nie jest jeszcze zainstalowana", "Hra ještě není nainstalována", "Il gioco non è ancora installato", "El juego aún no está instalado", "O jogo ainda não está instalado" } },
            { "state.install.detail", new[] { "Letöltés: {0}  ·  Hely: {1}", "Download: {0}  ·  Location: {1}", "Download: {0}  ·  Ort: {1}", "İndirme: {0}  ·  Konum: {1}", "Descărcare: {0}  ·  Loc: {1}", "Pobieranie: {0}  ·  Miejsce: {1}", "Stahování: {0}  ·  Umístění: {1}", "Download: {0}  ·  Percorso: {1}", "Descarga: {0}  ·  Ubicación: {1}", "Transferência: {0}  ·  Local: {1}" } },
            { "state.update",      new[] { "Frissítés érhető el", "An update is available", "Ein Update ist verfügbar", "Güncelleme mevcut", "Este disponibilă o actualizare", "Dostępna jest aktualizacja", "Je dostupná aktualizace", "È disponibile un aggiornamento", "Hay una actualización disponible", "Há uma atualização disponível" } },
            { "state.update.detail", new[] { "Letöltés: {0}", "Download: {0}", "Download: {0}", "İndirme: {0}", "Descărcare: {0}", "Pobieranie: {0}", "Stahování: {0}", "Download: {0}", "Descarga: {0}", "Transferência: {0}" } },
            { "state.ready",       new[] { "Naprakész – indulhat a játék", "Up to date – ready to play", "Aktuell – bereit zum Spielen", "Güncel – oyuna hazır", "La zi – gata de joc", "Aktualna – można grać", "Aktuální – připraveno ke hře", "Aggiornato – pronto per giocare", "Al día – listo para jugar", "Atualizado – pronto para jogar" } },
            { "state.ready.detail", new[] { "Kiadás: {0}", "Release: {0}", "Version vom {0}", "Sürüm: {0}", "Versiune: {0}", "Wydanie: {0}", "Vydání: {0}", "Versione: {0}", "Versión: {0}", "Versão: {0}" } },
            { "state.verified",    new[] { "Minden fájl rendben", "All files are in order", "Alle Dateien sind in Ordnung", "Tüm dosyalar sağlam", "Toate fișierele sunt în regulă", "Wszystkie pliki są w porządku", "Všechny soubory jsou v pořádku", "Tutti i file sono a posto", "Todos los archivos están bien", "Todos os ficheiros estão em ordem" } },
            { "state.offline",     new[] { "A frissítőszerver most nem érhető el", "The update server cannot be reached right now", "Der Update-Server ist gerade nicht erreichbar", "Güncelleme sunucusuna şu anda ulaşılamıyor", "Serverul de actualizări nu poate fi contactat acum", "Serwer aktualizacji jest teraz nieosiągalny", "Aktualizační server je teď nedostupný", "Il server degli aggiornamenti non è raggiungibile", "No se puede conectar con el servidor de actualizaciones", "O servidor de atualizações não está acessível" } },
            { "state.offline.detail", new[] { "A telepített játék így is indítható.", "The installed game can still be started.", "Das installierte Spiel kann trotzdem gestartet werden.", "Yüklü oyun yine de başlatılabilir.", "Jocul instalat poate fi pornit oricum.", "Zainstalowaną grę można mimo to uruchomić.", "Nainstalovanou hru lze přesto spustit.", "Il gioco installato può essere avviato comunque.", "El juego instalado se puede iniciar igualmente.", "O jogo instalado pode ser iniciado na mesma." } },
            { "state.untrusted",   new[] { "A frissítést nem fogadtuk el", "The update was not accepted", "Das Update wurde nicht angenommen", "Güncelleme kabul edilmedi", "Actualizarea nu a fost acceptată", "Aktualizacja nie została przyjęta", "Aktualizace nebyla přijata", "L'aggiornamento non è stato accettato", "La actualización no fue aceptada", "A atualização não foi aceite" } },
            { "state.untrusted.detail", new[] { "A jegyzéke nem hiteles, ezért semmit nem töltöttünk le. A telepített játék indítható.", "Its description is not authentic, so nothing was downloaded. The installed game can be started.", "Die Beschreibung ist nicht echt, daher wurde nichts heruntergeladen. Das installierte Spiel kann gestartet werden.", "Açıklaması doğrulanamadı, bu yüzden hiçbir şey indirilmedi. Yüklü oyun başlatılabilir.", "Descrierea ei nu este autentică, deci nu s-a descărcat nimic. Jocul instalat poate fi pornit.", "Jej opis nie jest autentyczny, więc nic nie pobrano. Zainstalowaną grę można uruchomić.", "Její popis není pravý, proto se nic nestáhlo. Nainstalovanou hru lze spustit.", "La descrizione non è autentica, quindi non è stato scaricato nulla. Il gioco installato può essere avviato.", "Su descripción no es auténtica, así que no se descargó nada. El juego instalado se puede iniciar.", "A descrição não é autêntica, por isso nada foi transferido. O jogo instalado pode ser iniciado." } },
            { "state.paused",      new[] { "Szüneteltetve", "Paused", "Pausiert", "Duraklatıldı", "În pauză", "Wstrzymano", "Pozastaveno", "In pausa", "En pausa", "Em pausa" } },
            { "state.paused.detail", new[] { "{0} / {1} letöltve – onnan folytatjuk, ahol abbamaradt.", "{0} of {1} downloaded – it will go on from where it stopped.", "{0} von {1} geladen – es geht dort weiter, wo es aufgehört hat.", "{0} / {1} indirildi – kaldığı yerden devam edecek.", "{0} din {1} descărcat – se continuă de unde a rămas.", "Pobrano {0} z {1} – pobieranie ruszy od miejsca przerwania.", "Staženo {0} z {1} – bude pokračovat tam, kde skončilo.", "{0} di {1} scaricati – riprenderà da dove si è fermato.", "{0} de {1} descargado – continuará donde se detuvo.", "{0} de {1} transferido – continua de onde parou." } },
            { "state.starting",    new[] { "A játék indul…", "Starting the game…", "Das Spiel startet…", "Oyun başlatılıyor…", "Jocul pornește…", "Uruchamianie gry…", "Hra se spouští…", "Avvio del gioco…", "Iniciando el juego…", "A iniciar o jogo…" } },

            // stages
            { "stage.launcher",    new[] { "Az indító frissítése", "Updating the launcher", "Der Launcher wird aktualisiert", "Başlatıcı güncelleniyor", "Se actualizează lansatorul", "Aktualizowanie launchera", "Aktualizace spouštěče", "Aggiornamento del launcher", "Actualizando el lanzador", "A atualizar o launcher" } },
            { "stage.program",     new[] { "A játékprogram letöltése", "Downloading the game program", "Das Spielprogramm wird heruntergeladen", "Oyun programı indiriliyor", "Se descarcă programul jocului", "Pobieranie programu gry", "Stahování programu hry", "Download del programma di gioco", "Descargando el programa del juego", "A transferir o programa do jogo" } },
            { "stage.interface",   new[] { "A felület frissítése", "Updating the interface", "Die Oberfläche wird aktualisiert", "Arayüz güncelleniyor", "Se actualizează interfața", "Aktualizowanie interfejsu", "Aktualizace rozhraní", "Aggiornamento dell'interfaccia", "Actualizando la interfaz", "A atualizar a interface" } },
            { "stage.module",      new[] { "Játékadatok letöltése", "Downloading game data", "Spieldaten werden heruntergeladen", "Oyun verileri indiriliyor", "Se descarcă datele jocului", "Pobieranie danych gry", "Stahování herních dat", "Download dei dati di gioco", "Descargando datos del juego", "A transferir dados do jogo" } },
            { "stage.unpack",      new[] { "Kicsomagolás", "Unpacking", "Entpacken", "Paket açılıyor", "Se despachetează", "Rozpakowywanie", "Rozbalování", "Estrazione", "Descomprimiendo", "A descompactar" } },
            { "stage.data.install", new[] { "A játék letöltése", "Downloading the game", "Das Spiel wird heruntergeladen", "Oyun indiriliyor", "Se descarcă jocul", "Pobieranie gry", "Stahování hry", "Download del gioco", "Descargando el juego", "A transferir o jogo" } },
            { "stage.data.update", new[] { "A játék frissítése", "Updating the game", "Das Spiel wird aktualisiert", "Oyun güncelleniyor", "Se actualizează jocul", "Aktualizowanie gry", "Aktualizace hry", "Aggiornamento del gioco", "Actualizando el juego", "A atualizar o jogo" } },
            { "stage.data.count",  new[] { "játékadatok {0} / {1}", "game data {0} of {1}", "Spieldaten {0} von {1}", "oyun verileri {0} / {1}", "date de joc {0} din {1}", "dane gry {0} z {1}", "herní data {0} z {1}", "dati di gioco {0} di {1}", "datos del juego {0} de {1}", "dados do jogo {0} de {1}" } },
            { "stage.verify",      new[] { "Fájlok ellenőrzése", "Verifying files", "Dateien werden überprüft", "Dosyalar doğrulanıyor", "Se verifică fișierele", "Sprawdzanie plików", "Ověřování souborů", "Verifica dei file", "Verificando archivos", "A verificar ficheiros" } },
            { "stage.verify.count", new[] { "{0} / {1} fájl", "file {0} of {1}", "Datei {0} von {1}", "dosya {0} / {1}", "fișierul {0} din {1}", "plik {0} z {1}", "soubor {0} z {1}", "file {0} di {1}", "archivo {0} de {1}", "ficheiro {0} de {1}" } },
            { "stage.finishing",   new[] { "Befejezés…", "Finishing…", "Abschluss…", "Tamamlanıyor…", "Se finalizează…", "Kończenie…", "Dokončování…", "Completamento…", "Finalizando…", "A concluir…" } },
            { "progress.left",     new[] { "kb. {0} van hátra", "about {0} left", "noch etwa {0}", "yaklaşık {0} kaldı", "au mai rămas circa {0}", "pozostało ok. {0}", "zbývá asi {0}", "circa {0} rimanenti", "quedan unos {0}", "faltam cerca de {0}" } },

            // settings
            { "set.title",         new[] { "Beállítások", "Settings", "Einstellungen", "Ayarlar", "Setări", "Ustawienia", "Nastavení", "Impostazioni", "Ajustes", "Definições" } },
            { "set.display",       new[] { "Megjelenítés", "Display", "Anzeige", "Görüntü", "Afișare", "Wyświetlanie", "Zobrazení", "Schermo", "Pantalla", "Ecrã" } },
            { "set.fullscreen",    new[] { "Teljes képernyő", "Fullscreen", "Vollbild", "Tam ekran", "Ecran complet", "Pełny ekran", "Celá obrazovka", "Schermo intero", "Pantalla completa", "Ecrã inteiro" } },
            { "set.windowed",      new[] { "Ablak", "Windowed", "Fenster", "Pencere", "Fereastră", "W oknie", "V okně", "Finestra", "Ventana", "Janela" } },
            { "set.resolution",    new[] { "Felbontás", "Resolution", "Auflösung", "Çözünürlük", "Rezoluție", "Rozdzielczość", "Rozlišení", "Risoluzione", "Resolución", "Resolução" } },
            { "set.files",         new[] { "Játékfájlok", "Game files", "Spieldateien", "Oyun dosyaları", "Fișierele jocului", "Pliki gry", "Soubory hry", "File di gioco", "Archivos del juego", "Ficheiros do jogo" } },
            { "set.verify",        new[] { "Fájlok ellenőrzése", "Verify files", "Dateien überprüfen", "Dosyaları doğrula", "Verifică fișierele", "Sprawdź pliki", "Ověřit soubory", "Verifica i file", "Verificar archivos", "Verificar ficheiros" } },
            { "set.verify.hint",   new[] { "Átnézi a telepített fájlokat, és újra letölti, ami sérült vagy hiányzik.", "Checks the installed files and downloads again whatever is damaged or missing.", "Prüft die installierten Dateien und lädt Beschädigtes oder Fehlendes erneut.", "Yüklü dosyaları denetler; bozuk veya eksik olanları yeniden indirir.", "Verifică fișierele instalate și descarcă din nou ce este deteriorat sau lipsește.", "Sprawdza zainstalowane pliki i pobiera ponownie to, co uszkodzone lub brakujące.", "Zkontroluje nainstalované soubory a znovu stáhne poškozené nebo chybějící.", "Controlla i file installati e riscarica quelli danneggiati o mancanti.", "Revisa los archivos instalados y vuelve a descargar lo dañado o lo que falte.", "Verifica os ficheiros instalados e volta a transferir o que estiver danificado ou em falta." } },
            { "set.folder",        new[] { "Mappa megnyitása", "Open folder", "Ordner öffnen", "Klasörü aç", "Deschide dosarul", "Otwórz folder", "Otevřít složku", "Apri cartella", "Abrir carpeta", "Abrir pasta" } },
            { "set.version",       new[] { "Indító: {0}", "Launcher: {0}", "Launcher: {0}", "Başlatıcı: {0}", "Lansator: {0}", "Launcher: {0}", "Spouštěč: {0}", "Launcher: {0}", "Lanzador: {0}", "Launcher: {0}" } },

            // the size of the game's own interface
            { "set.uiscale",       new[] { "A játék felületének mérete", "Size of the game's interface", "Größe der Spieloberfläche", "Oyun arayüzünün boyutu", "Mărimea interfeței jocului", "Rozmiar interfejsu gry", "Velikost herního rozhraní", "Dimensione dell'interfaccia di gioco", "Tamaño de la interfaz del juego", "Tamanho da interface do jogo" } },
            { "set.ui.small",      new[] { "Kicsi", "Small", "Klein", "Küçük", "Mică", "Mały", "Malé", "Piccola", "Pequeña", "Pequeno" } },
            { "set.ui.medium",     new[] { "Közepes", "Medium", "Mittel", "Orta", "Medie", "Średni", "Střední", "Media", "Mediana", "Médio" } },
            { "set.ui.large",      new[] { "Nagy", "Large", "Groß", "Büyük", "Mare", "Duży", "Velké", "Grande", "Grande", "Grande" } },

            // shortcuts
            { "set.desktop",       new[] { "Parancsikon az asztalon", "Shortcut on the desktop", "Verknüpfung auf dem Desktop", "Masaüstünde kısayol", "Scurtătură pe desktop", "Skrót na pulpicie", "Zástupce na ploše", "Collegamento sul desktop", "Acceso directo en el escritorio", "Atalho no ambiente de trabalho" } },
            { "inst.desktop",      new[] { "Parancsikon az asztalra", "Shortcut on the desktop", "Verknüpfung auf dem Desktop", "Masaüstüne kısayol", "Scurtătură pe desktop", "Skrót na pulpicie", "Zástupce na plochu", "Collegamento sul desktop", "Acceso directo en el escritorio", "Atalho no ambiente de trabalho" } },

            // uninstaller
            { "uninst.title",      new[] { "Fenvafen eltávolítása", "Uninstall Fenvafen", "Fenvafen deinstallieren", "Fenvafen'yi kaldır", "Dezinstalare Fenvafen", "Odinstaluj Fenvafen", "Odinstalovat Fenvafen", "Disinstalla Fenvafen", "Desinstalar Fenvafen", "Desinstalar o Fenvafen" } },
            { "uninst.text",       new[] { "A játék és az indító lekerül erről a gépről. A fiókod és a karaktereid a szerveren megmaradnak.", "The game and the launcher will be removed from this computer. Your account and your characters stay on the server.", "Das Spiel und der Launcher werden von diesem Computer entfernt. Dein Konto und deine Charaktere bleiben auf dem Server.", "Oyun ve başlatıcı bu bilgisayardan kaldırılacak. Hesabın ve karakterlerin sunucuda kalır.", "Jocul și lansatorul vor fi eliminate de pe acest calculator. Contul și personajele tale rămân pe server.", "Gra i launcher zostaną usunięte z tego komputera. Twoje konto i postacie pozostaną na serwerze.", "Hra a spouštěč budou z tohoto počítače odstraněny. Tvůj účet a postavy zůstanou na serveru.", "Il gioco e il launcher verranno rimossi da questo computer. Il tuo account e i tuoi personaggi restano sul server.", "El juego y el lanzador se eliminarán de este equipo. Tu cuenta y tus personajes siguen en el servidor.", "O jogo e o launcher serão removidos deste computador. A tua conta e as tuas personagens ficam no servidor." } },
            { "uninst.keep",       new[] { "A beállításaim és a mentett belépéseim megtartása", "Keep my settings and saved logins", "Meine Einstellungen und gespeicherten Anmeldungen behalten", "Ayarlarımı ve kayıtlı girişlerimi sakla", "Păstrează setările și autentificările mele salvate", "Zachowaj moje ustawienia i zapisane loginy", "Ponechat moje nastavení a uložená přihlášení", "Mantieni le mie impostazioni e gli accessi salvati", "Conservar mis ajustes e inicios de sesión guardados", "Manter as minhas definições e os inícios de sessão guardados" } },
            { "uninst.remove",     new[] { "Eltávolítás", "Uninstall", "Deinstallieren", "Kaldır", "Dezinstalează", "Odinstaluj", "Odinstalovat", "Disinstalla", "Desinstalar", "Desinstalar" } },
            { "uninst.cancel",     new[] { "Mégse", "Cancel", "Abbrechen", "Vazgeç", "Anulează", "Anuluj", "Zrušit", "Annulla", "Cancelar", "Cancelar" } },
            { "uninst.close",      new[] { "Bezárás", "Close", "Schließen", "Kapat", "Închide", "Zamknij", "Zavřít", "Chiudi", "Cerrar", "Fechar" } },
            { "uninst.working",    new[] { "Eltávolítás…", "Uninstalling…", "Deinstallation…", "Kaldırılıyor…", "Se dezinstalează…", "Odinstalowywanie…", "Odinstalace…", "Disinstallazione…", "Desinstalando…", "A desinstalar…" } },
            { "uninst.done",       new[] { "Az Fenvafen lekerült a gépről. Viszlát a játékban!", "Fenvafen has been removed. See you in the game!", "Fenvafen wurde entfernt. Wir sehen uns im Spiel!", "Fenvafen kaldırıldı. Oyunda görüşmek üzere!", "Fenvafen a fost eliminat. Ne vedem în joc!", "Fenvafen został usunięty. Do zobaczenia w grze!", "Fenvafen byl odstraněn. Uvidíme se ve hře!", "Fenvafen è stato rimosso. Ci vediamo in gioco!", "Fenvafen se ha eliminado. ¡Nos vemos en el juego!", "O Fenvafen foi removido. Vemo-nos no jogo!" } },
            { "uninst.kept",       new[] { "A beállításaid megmaradtak: {0}", "Your settings were kept: {0}", "Deine Einstellungen wurden behalten: {0}", "Ayarların saklandı: {0}", "Setările tale au fost păstrate: {0}", "Twoje ustawienia zostały zachowane: {0}", "Tvoje nastavení zůstalo: {0}", "Le tue impostazioni sono state mantenute: {0}", "Tus ajustes se han conservado: {0}", "As tuas definições foram mantidas: {0}" } },
            { "uninst.running",    new[] { "A játék vagy az indító még fut. Zárd be, majd próbáld újra.", "The game or the launcher is still running. Close it and try again.", "Das Spiel oder der Launcher läuft noch. Schließe es und versuche es erneut.", "Oyun veya başlatıcı hâlâ çalışıyor. Kapat ve yeniden dene.", "Jocul sau lansatorul încă rulează. Închide-l și încearcă din nou.", "Gra lub launcher nadal działa. Zamknij je i spróbuj ponownie.", "Hra nebo spouštěč stále běží. Zavři je a zkus to znovu.", "Il gioco o il launcher è ancora in esecuzione. Chiudilo e riprova.", "El juego o el lanzador sigue abierto. Ciérralo y vuelve a intentarlo.", "O jogo ou o launcher ainda está aberto. Fecha-o e tenta de novo." } },
            { "uninst.refused",    new[] { "Ez a mappa nem az indító telepítése, ezért semmit nem töröltünk.", "This folder is not an installation of the launcher, so nothing was deleted.", "Dieser Ordner ist keine Installation des Launchers, daher wurde nichts gelöscht.", "Bu klasör başlatıcının bir kurulumu değil, bu yüzden hiçbir şey silinmedi.", "Acest dosar nu este o instalare a lansatorului, deci nu s-a șters nimic.", "Ten folder nie jest instalacją launchera, więc nic nie usunięto.", "Tato složka není instalací spouštěče, proto se nic nesmazalo.", "Questa cartella non è un'installazione del launcher, quindi non è stato eliminato nulla.", "Esta carpeta no es una instalación del lanzador, así que no se borró nada.", "Esta pasta não é uma instalação do launcher, por isso nada foi apagado." } },
            { "uninst.failed",     new[] { "Nem sikerült mindent eltávolítani ({0}). Zárd be, ami használja, majd próbáld újra.", "Not everything could be removed ({0}). Close whatever is using it and try again.", "Es konnte nicht alles entfernt werden ({0}). Schließe, was es verwendet, und versuche es erneut.", "Her şey kaldırılamadı ({0}). Onu kullanan programı kapat ve yeniden dene.", "Nu s-a putut elimina totul ({0}). Închide ce îl folosește și încearcă din nou.", "Nie udało się usunąć wszystkiego ({0}). Zamknij to, co tego używa, i spróbuj ponownie.", "Nepodařilo se odstranit vše ({0}). Zavři, co to používá, a zkus to znovu.", "Non è stato possibile rimuovere tutto ({0}). Chiudi ciò che lo sta usando e riprova.", "No se pudo eliminar todo ({0}). Cierra lo que lo esté usando y vuelve a intentarlo.", "Não foi possível remover tudo ({0}). Fecha o que o está a usar e tenta de novo." } },

            // errors
            { "err.unreachable",   new[] { "A szerver nem érhető el", "The server cannot be reached", "Der Server ist nicht erreichbar", "Sunucuya ulaşılamıyor", "Serverul nu poate fi contactat", "Serwer jest nieosiągalny", "Server je nedostupný", "Il server non è raggiungibile", "No se puede conectar con el servidor", "O servidor não está acessível" } },
            { "err.unreachable.detail", new[] { "A játék még nincs letöltve, ezért most nem indítható. Ellenőrizd az internetkapcsolatot, majd próbáld újra.", "The game is not downloaded yet, so it cannot be started now. Check your internet connection and try again.", "Das Spiel ist noch nicht heruntergeladen und kann daher nicht gestartet werden. Prüfe die Internetverbindung und versuche es erneut.", "Oyun henüz indirilmedi, bu yüzden şimdi başlatılamıyor. İnternet bağlantını denetle ve yeniden dene.", "Jocul nu este încă descărcat, deci nu poate fi pornit acum. Verifică conexiunea la internet și încearcă din nou.", "Gra nie jest jeszcze pobrana, więc nie można jej teraz uruchomić. Sprawdź połączenie z internetem i spróbuj ponownie.", "Hra ještě není stažena, proto ji teď nelze spustit. Zkontroluj připojení k internetu a zkus to znovu.", "Il gioco non è ancora stato scaricato, quindi non può essere avviato. Controlla la connessione a internet e riprova.", "El juego aún no está descargado, así que no se puede iniciar. Comprueba la conexión a internet y vuelve a intentarlo.", "O jogo ainda não foi transferido, por isso não pode ser iniciado. Verifica a ligação à internet e tenta de novo." } },
            { "err.signature.detail", new[] { "A frissítési jegyzék aláírása érvénytelen, ezért semmit nem töltöttünk le. Próbáld újra később.", "The signature of the update list is invalid, so nothing was downloaded. Please try again later.", "Die Signatur der Update-Liste ist ungültig, daher wurde nichts heruntergeladen. Bitte versuche es später erneut.", "Güncelleme listesinin imzası geçersiz, bu yüzden hiçbir şey indirilmedi. Lütfen daha sonra yeniden dene.", "Semnătura listei de actualizări este nevalidă, deci nu s-a descărcat nimic. Încearcă din nou mai târziu.", "Podpis listy aktualizacji jest nieprawidłowy, więc nic nie pobrano. Spróbuj ponownie później.", "Podpis seznamu aktualizací je neplatný, proto se nic nestáhlo. Zkus to prosím později.", "La firma dell'elenco degli aggiornamenti non è valida, quindi non è stato scaricato nulla. Riprova più tardi.", "La firma de la lista de actualizaciones no es válida, así que no se descargó nada. Inténtalo más tarde.", "A assinatura da lista de atualizações é inválida, por isso nada foi transferido. Tenta mais tarde." } },
            { "err.manifest.detail", new[] { "A frissítési jegyzék hibás, ezért semmit nem töltöttünk le. Próbáld újra később.", "The update list is faulty, so nothing was downloaded. Please try again later.", "Die Update-Liste ist fehlerhaft, daher wurde nichts heruntergeladen. Bitte versuche es später erneut.", "Güncelleme listesi hatalı, bu yüzden hiçbir şey indirilmedi. Lütfen daha sonra yeniden dene.", "Lista de actualizări este greșită, deci nu s-a descărcat nimic. Încearcă din nou mai târziu.", "Lista aktualizacji jest błędna, więc nic nie pobrano. Spróbuj ponownie później.", "Seznam aktualizací je chybný, proto se nic nestáhlo. Zkus to prosím později.", "L'elenco degli aggiornamenti è errato, quindi non è stato scaricato nulla. Riprova più tardi.", "La lista de actualizaciones es errónea, así que no se descargó nada. Inténtalo más tarde.", "A lista de atualizações está errada, por isso nada foi transferido. Tenta mais tarde." } },
            { "err.download",      new[] { "A letöltés nem sikerült", "The download failed", "Der Download ist fehlgeschlagen", "İndirme başarısız oldu", "Descărcarea nu a reușit", "Pobieranie nie powiodło się", "Stahování se nezdařilo", "Download non riuscito", "La descarga ha fallado", "A transferência falhou" } },
            { "err.download.detail", new[] { "Megszakadt a kapcsolat. Ellenőrizd az internetet, majd nyomd meg az Újra gombot – onnan folytatjuk, ahol abbamaradt.", "The connection was lost. Check your internet and press Retry – it will go on from where it stopped.", "Die Verbindung wurde unterbrochen. Prüfe das Internet und drücke auf „Erneut versuchen“ – es geht dort weiter, wo es aufgehört hat.", "Bağlantı kesildi. İnterneti denetle ve “Tekrar dene”ye bas – kaldığı yerden devam edecek.", "Conexiunea s-a întrerupt. Verifică internetul și apasă „Reîncearcă” – se continuă de unde a rămas.", "Połączenie zostało przerwane. Sprawdź internet i naciśnij „Ponów” – pobieranie ruszy od miejsca przerwania.", "Spojení se přerušilo. Zkontroluj internet a stiskni „Zkusit znovu“ – bude pokračovat tam, kde skončilo.", "La connessione si è interrotta. Controlla internet e premi «Riprova»: riprenderà da dove si è fermato.", "Se perdió la conexión. Comprueba internet y pulsa «Reintentar»: continuará donde se detuvo.", "A ligação foi interrompida. Verifica a internet e prime «Tentar de novo» – continua de onde parou." } },
            { "err.corrupt.detail", new[] { "Egy letöltött fájl sérülten érkezett ({0}). Nyomd meg az Újra gombot.", "A downloaded file arrived damaged ({0}). Press Retry.", "Eine heruntergeladene Datei kam beschädigt an ({0}). Drücke auf „Erneut versuchen“.", "İndirilen bir dosya bozuk geldi ({0}). “Tekrar dene”ye bas.", "Un fișier descărcat a sosit deteriorat ({0}). Apasă „Reîncearcă”.", "Pobrany plik dotarł uszkodzony ({0}). Naciśnij „Ponów”.", "Stažený soubor dorazil poškozený ({0}). Stiskni „Zkusit znovu“.", "Un file scaricato è arrivato danneggiato ({0}). Premi «Riprova».", "Un archivo descargado llegó dañado ({0}). Pulsa «Reintentar».", "Um ficheiro transferido chegou danificado ({0}). Prime «Tentar de novo»." } },
            { "err.space",         new[] { "Kevés a szabad hely", "Not enough free space", "Zu wenig freier Speicherplatz", "Yeterli boş alan yok", "Spațiu liber insuficient", "Za mało wolnego miejsca", "Málo volného místa", "Spazio libero insufficiente", "No hay suficiente espacio libre", "Espaço livre insuficiente" } },
            { "err.space.detail",  new[] { "{0} kell, de csak {1} szabad ezen a meghajtón. Szabadíts fel helyet, majd próbáld újra.", "{0} is needed, but only {1} is free on this drive. Free up some space and try again.", "{0} werden benötigt, aber nur {1} sind auf diesem Laufwerk frei. Schaffe Platz und versuche es erneut.", "{0} gerekiyor, ancak bu sürücüde yalnızca {1} boş. Yer aç ve yeniden dene.", "Este nevoie de {0}, dar pe această unitate sunt libere doar {1}. Eliberează spațiu și încearcă din nou.", "Potrzeba {0}, a na tym dysku jest wolne tylko {1}. Zwolnij miejsce i spróbuj ponownie.", "Je potřeba {0}, ale na tomto disku je volných jen {1}. Uvolni místo a zkus to znovu.", "Servono {0}, ma su questa unità sono liberi solo {1}. Libera spazio e riprova.", "Se necesitan {0}, pero en esta unidad solo hay {1} libres. Libera espacio y vuelve a intentarlo.", "São precisos {0}, mas só há {1} livres nesta unidade. Liberta espaço e tenta de novo." } },
            { "err.write",         new[] { "Egy fájlt nem sikerült felülírni", "A file could not be replaced", "Eine Datei konnte nicht ersetzt werden", "Bir dosya değiştirilemedi", "Un fișier nu a putut fi înlocuit", "Nie udało się zastąpić pliku", "Soubor se nepodařilo nahradit", "Impossibile sostituire un file", "No se pudo reemplazar un archivo", "Não foi possível substituir um ficheiro" } },
            { "err.write.detail",  new[] { "{0} – lehet, hogy a játék még fut, vagy egy vírusirtó fogja. Zárd be a játékot, majd próbáld újra.", "{0} – the game may still be running, or an antivirus is holding the file. Close the game and try again.", "{0} – vielleicht läuft das Spiel noch oder ein Virenscanner hält die Datei fest. Schließe das Spiel und versuche es erneut.", "{0} – oyun hâlâ çalışıyor olabilir ya da bir antivirüs dosyayı tutuyor. Oyunu kapat ve yeniden dene.", "{0} – poate jocul încă rulează sau un antivirus ține fișierul. Închide jocul și încearcă din nou.", "{0} – być może gra nadal działa albo plik blokuje antywirus. Zamknij grę i spróbuj ponownie.", "{0} – hra možná stále běží, nebo soubor drží antivirus. Zavři hru a zkus to znovu.", "{0} – forse il gioco è ancora in esecuzione o un antivirus blocca il file. Chiudi il gioco e riprova.", "{0}: puede que el juego siga abierto o que un antivirus retenga el archivo. Cierra el juego y vuelve a intentarlo.", "{0} – o jogo pode ainda estar aberto, ou um antivírus está a reter o ficheiro. Fecha o jogo e tenta de novo." } },
            { "err.unpack",        new[] { "A kicsomagolás nem sikerült", "Unpacking failed", "Das Entpacken ist fehlgeschlagen", "Paket açılamadı", "Despachetarea nu a reușit", "Rozpakowywanie nie powiodło się", "Rozbalení se nezdařilo", "Estrazione non riuscita", "La descompresión ha fallado", "A descompactação falhou" } },
            { "err.unpack.detail", new[] { "Egy letöltött csomag hibás ({0}). Nyomd meg az Újra gombot – újra letöltjük.", "A downloaded package is faulty ({0}). Press Retry – it will be downloaded again.", "Ein heruntergeladenes Paket ist fehlerhaft ({0}). Drücke auf „Erneut versuchen“ – es wird neu geladen.", "İndirilen bir paket hatalı ({0}). “Tekrar dene”ye bas – yeniden indirilecek.", "Un pachet descărcat este greșit ({0}). Apasă „Reîncearcă” – va fi descărcat din nou.", "Pobrany pakiet jest błędny ({0}). Naciśnij „Ponów” – zostanie pobrany ponownie.", "Stažený balíček je chybný ({0}). Stiskni „Zkusit znovu“ – stáhne se znovu.", "Un pacchetto scaricato è errato ({0}). Premi «Riprova»: verrà scaricato di nuovo.", "Un paquete descargado es erróneo ({0}). Pulsa «Reintentar»: se descargará de nuevo.", "Um pacote transferido está errado ({0}). Prime «Tentar de novo» – será transferido outra vez." } },
            { "err.start",         new[] { "A játék nem indult el", "The game did not start", "Das Spiel ist nicht gestartet", "Oyun başlatılamadı", "Jocul nu a pornit", "Gra nie uruchomiła się", "Hra se nespustila", "Il gioco non si è avviato", "El juego no se inició", "O jogo não arrancou" } },
            { "err.start.detail",  new[] { "Futtasd a Beállításokban a Fájlok ellenőrzését, majd próbáld újra.", "Run Verify files in Settings, then try again.", "Führe in den Einstellungen „Dateien überprüfen“ aus und versuche es erneut.", "Ayarlar'da “Dosyaları doğrula”yı çalıştır, sonra yeniden dene.", "Rulează „Verifică fișierele” din Setări, apoi încearcă din nou.", "Uruchom „Sprawdź pliki” w Ustawieniach i spróbuj ponownie.", "Spusť v Nastavení „Ověřit soubory“ a zkus to znovu.", "Esegui «Verifica i file» nelle Impostazioni e riprova.", "Ejecuta «Verificar archivos» en Ajustes y vuelve a intentarlo.", "Executa «Verificar ficheiros» nas Definições e tenta de novo." } },
            { "err.unknown",       new[] { "Váratlan hiba történt", "Something unexpected happened", "Ein unerwarteter Fehler ist aufgetreten", "Beklenmeyen bir hata oluştu", "A apărut o eroare neașteptată", "Wystąpił nieoczekiwany błąd", "Došlo k neočekávané chybě", "Si è verificato un errore imprevisto", "Ha ocurrido un error inesperado", "Ocorreu um erro inesperado" } },
            { "err.unknown.detail", new[] { "Próbáld újra. Ha megismétlődik, a részletek a naplóban vannak (launcher.log – a Beállítások „Mappa megnyitása” gombjával).", "Please try again. If it happens again, the details are in the log (launcher.log – see “Open folder” in Settings).", "Bitte versuche es erneut. Tritt es wieder auf, stehen die Details im Protokoll (launcher.log – „Ordner öffnen“ in den Einstellungen).", "Lütfen yeniden dene. Tekrarlanırsa ayrıntılar günlükte (launcher.log – Ayarlar'da “Klasörü aç”).", "Încearcă din nou. Dacă se repetă, detaliile sunt în jurnal (launcher.log – „Deschide dosarul” din Setări).", "Spróbuj ponownie. Jeśli błąd się powtórzy, szczegóły są w dzienniku (launcher.log – „Otwórz folder” w Ustawieniach).", "Zkus to znovu. Pokud se to opakuje, podrobnosti jsou v protokolu (launcher.log – „Otevřít složku“ v Nastavení).", "Riprova. Se si ripete, i dettagli sono nel registro (launcher.log – «Apri cartella» nelle Impostazioni).", "Vuelve a intentarlo. Si se repite, los detalles están en el registro (launcher.log: «Abrir carpeta» en Ajustes).", "Tenta de novo. Se voltar a acontecer, os detalhes estão no registo (launcher.log – «Abrir pasta» nas Definições)." } },
        };

        /// <summary>
        /// Runs before any member of the class is first used, after the field initializers. It
        /// makes sure Culture is never null and already matches current = 1 (English) before Use is
        /// called, so early formatting and early texts agree.
        /// </summary>
        static Strings()
        {
            // GetCultureInfo returns a cached, read-only instance, so code that reads the Culture
            // property cannot change its number formats.
            Culture = CultureInfo.GetCultureInfo("en-US");
        }

        // ---------------------------------------------------------------- selecting a language

        public static int IndexOf(string code)
        {
            // Gives the position of a code in Codes, or -1 for null, an empty string or a code
            // that is not in the list. The match is exact and case-sensitive, so both "EN" and
            // "en-US" give -1. A non-negative result indexes Codes, Names and Cultures alike. Use
            // relies on the -1 to fall back to English.
            return code == null ? -1 : Array.IndexOf(Codes, code);
        }

        /// <summary>
        /// Switches every later T call and every number format to one language. The index is set
        /// before the culture is loaded, so the texts change to the chosen language even if that
        /// culture cannot be found. Calling it again with the same code only writes the same values
        /// again.
        /// </summary>
        public static void Use(string code)
        {
            // A null, empty or unlisted code yields -1 here.
            int index = IndexOf(code);
            // -1 becomes 1. An unknown code such as "fr" therefore selects the English texts and,
            // below, the en-US culture, and does not keep the language chosen before.
            current = index < 0 ? 1 : index;

            // GetCultureInfo throws CultureNotFoundException when the system does not know the
            // name. The catch falls back to InvariantCulture, which writes a point as the decimal
            // separator. Sizes and speeds then still format, while the texts stay in the chosen
            // language. If "ro-RO" could not be loaded, for example, Romanian text would appear
            // beside "12.5 MB" instead of "12,5 MB".
            try { Culture = CultureInfo.GetCultureInfo(Cultures[current]); }
            catch (Exception) { Culture = CultureInfo.InvariantCulture; }
        }

        // Turkish headlines are shown in capitals, upper-cased with the Turkish culture.
        public static string Headline(string text)
        {
            // Only Turkish is turned into capitals; every other language gets the text back
            // unchanged. Upper uses Culture, which is tr-TR after Use("tr"), so "Etkinlikler"
            // becomes "ETKİNLİKLER" with dotted capitals, not "ETKINLIKLER". If tr-TR could not be
            // loaded, Culture is invariant and the plain "I" appears.
            return Language == "tr" ? Upper(text) : text;
        }

        // ---------------------------------------------------------------- lookup

        public static string T(string key)
        {
            // Every text the player sees passes through this method. The formatting overload, Span
            // and Pair all call it, so a change to its fallbacks changes their output too.
            string[] row;
            // A key that is not in Table comes back unchanged, so a misspelled key appears on
            // screen as its raw name instead of throwing. A null key is not caught here:
            // Dictionary.TryGetValue throws ArgumentNullException for it.
            if (!Table.TryGetValue(key, out row))
                return key;

            // Row positions follow Codes, so current picks the column. After Use("de"), for
            // example, current is 2 and "btn.play" gives "Spielen".
            string text = row[current];
            // A null or empty entry falls back to row[1], the English column. If the English entry
            // is empty as well, the result is the empty string, not the key.
            return !String.IsNullOrEmpty(text) ? text : row[1];
        }

        /// <summary>
        /// Called with at least one argument, this overload fills the translated pattern. With no
        /// arguments, C# picks the plain T(key) above, because a method that fits without expanding
        /// params is preferred to the params form.
        /// </summary>
        public static string T(string key, params object[] arguments)
        {
            // String.Format runs with Culture, so double arguments get the language's decimal
            // separator. T("server.players", 57) in English gives "57 players", and
            // T("stage.verify.count", 3, 120) in Hungarian gives "3 / 120 fájl". When a pattern
            // and its arguments do not fit, such as a {1} with only one argument, the
            // FormatException is caught and the plain pattern is returned, placeholders included.
            // For a missing key that pattern is the key itself.
            try { return String.Format(Culture, T(key), arguments); }
            catch (FormatException) { return T(key); }
        }

        /// <summary>
        /// Upper-cases with Culture rather than the thread's culture, so the result depends on the
        /// chosen language. The text must not be null; ToUpper on null throws
        /// NullReferenceException.
        /// </summary>
        public static string Upper(string text)
        {
            return text.ToUpper(Culture);
        }

        // "35 nap 8 óra", "3 perc 17 mp", "42 mp"
        public static string Span(long seconds, bool exact)
        {
            // Negative input is clamped to zero, so a negative difference reads "0 s" instead of
            // producing negative counts.
            seconds = Math.Max(0L, seconds);
            // Each unit takes only what the larger units leave: hours from the remainder of a day,
            // minutes from the remainder of an hour. For example, 3,052,997 seconds splits into 35
            // days, 8 hours, 3 minutes and 17 seconds (35·86400 + 8·3600 + 3·60 + 17).
            long days = seconds / 86400L,
                 hours = (seconds % 86400L) / 3600L,
                 minutes = (seconds % 3600L) / 60L,
                 secs = seconds % 60L;

            // At most two units are shown, the largest nonzero one and the next smaller one, and
            // the rest is cut off without rounding. The example above reads "35 d 8 h" in English
            // and "35 nap 8 óra" in Hungarian. A whole day, 86,400 seconds, reads "1 d", because
            // Pair leaves out a zero second part.
            if (days > 0L)
                return Pair(days, "unit.d", hours, "unit.h");
            // Under a day, hours and minutes are shown: 3,600 seconds reads "1 h" and 5,400 reads
            // "1 h 30 min".
            if (hours > 0L)
                return Pair(hours, "unit.h", minutes, "unit.min");
            // exact only matters in this branch. 197 seconds reads "3 min 17 s" when exact is true
            // and "3 min" when it is false, because passing 0 as the second value makes Pair drop
            // the seconds. When days or hours are present, seconds never appear, whatever exact
            // is.
            if (minutes > 0L)
                return Pair(minutes, "unit.min", exact ? secs : 0L, "unit.s");
            // Under a minute the seconds are always shown, even when exact is false and even at
            // zero: 42 gives "42 s" and 0 gives "0 s". The long is joined as plain digits, without
            // Culture.
            return secs + " " + T("unit.s");
        }

        /// <summary>
        /// Joins a count and its unit word with a second count and unit. Every caller passes a
        /// first value above zero. The second part is left out when its value is zero or less, so
        /// the result has one part or two. The unit words come from T, so German gives "2 Std 5
        /// Min".
        /// </summary>
        static string Pair(long first, string firstUnit, long second, string secondUnit)
        {
            string result = first + " " + T(firstUnit);
            // The "N unit M unit" layout, with single spaces, is fixed here; only the unit words
            // change with the language.
            return second <= 0L ? result : result + " " + second + " " + T(secondUnit);
        }

        // -------------------------------------------------------- file sizes, speeds

        public static string Size(long bytes)
        {
            // The switch to GB comes at 999.5 MiB, where whole MB would round up to 1000, not at
            // 1024 MiB, so a four-digit "1000 MB" never appears. For example, 1,048,576,000 bytes
            // reads "0.98 GB".
            if (bytes >= 1999L * 512L * 1024L)
                return String.Format(Culture, "{0:0.00} GB", bytes / (1024.0 * 1024.0 * 1024.0));
            // From 1 MiB up to the GB threshold above, sizes of 100 MiB or more use whole numbers
            // and smaller ones use one decimal. 13,107,200 bytes is 12.5 MiB and reads "12.5 MB"
            // under en-US and "12,5 MB" under hu-HU or de-DE, while 209,715,200 bytes reads "200
            // MB". The divisors are powers of 1024, and the unit names kB, MB and GB are the same
            // in every language; only the separator comes from Culture.
            if (bytes >= 1024L * 1024L)
                return String.Format(Culture, bytes >= 100L * 1024L * 1024L ? "{0:0} MB" : "{0:0.0} MB", bytes / (1024.0 * 1024.0));
            // From 1,024 bytes up to 1 MiB, whole kilobytes are shown: 1,000,000 bytes is 976.56
            // KiB and reads "977 kB".
            if (bytes >= 1024L)
                return String.Format(Culture, "{0:0} kB", bytes / 1024.0);
            // Under 1,024 bytes the count is written as it is, e.g. "512 B". Culture plays no part
            // because there is no fraction.
            return bytes + " B";
        }

        /// <summary>
        /// Formats progress as "done / total" with both numbers in the same unit. The unit is
        /// picked from total alone, so it does not jump while done grows. For example, 512 MiB done
        /// of a 1.5 GiB total reads "0.50 / 1.50 GB", not "512 MB / 1.50 GB".
        /// </summary>
        public static string SizePair(long done, long total)
        {
            // A total of 1000 MiB or more moves both numbers to GB, each divided by 1024³ and
            // shown with two decimals.
            if (total >= 1000L * 1024L * 1024L)
                return String.Format(Culture, "{0:0.00} / {1:0.00} GB", done / (1024.0 * 1024.0 * 1024.0), total / (1024.0 * 1024.0 * 1024.0));

            // The number of decimals also comes from total: one below 100 MiB, none from there up.
            // Both numbers share it, so 5 MiB of 50 MiB reads "5.0 / 50.0 MB" and 40 MiB of 300
            // MiB reads "40 / 300 MB". Because the format is held in a variable, each value is
            // turned into text with ToString before it goes into the pattern.
            string format = total >= 100L * 1024L * 1024L ? "0" : "0.0";
            // Totals of at least 1 MiB use MB. Culture is passed to each ToString, so the
            // separator follows the language: the first example reads "5,0 / 50,0 MB" under pl-PL.
            if (total >= 1024L * 1024L)
                return String.Format(Culture, "{0} / {1} MB", (done / (1024.0 * 1024.0)).ToString(format, Culture), (total / (1024.0 * 1024.0)).ToString(format, Culture));
            // Totals under 1 MiB, zero included, use whole kilobytes. 300 KiB done of 800 KiB
            // reads "300 / 800 kB", and a zero total reads "0 / 0 kB".
            return String.Format(Culture, "{0:0} / {1:0} kB", done / 1024.0, total / 1024.0);
        }

        /// <summary>
        /// Uses the same 1024-based units as Size, but has only two steps, kB/s and MB/s, with no
        /// B/s or GB/s.
        /// </summary>
        public static string Speed(double bytesPerSecond)
        {
            // From 1 MiB per second up, one decimal is shown: 2,621,440 bytes per second is 2.5
            // MiB and reads "2.5 MB/s", or "2,5 MB/s" under de-DE.
            if (bytesPerSecond >= 1024.0 * 1024.0)
                return String.Format(Culture, "{0} MB/s", (bytesPerSecond / (1024.0 * 1024.0)).ToString("0.0", Culture));
            // Below that, whole kilobytes are shown: 512,000 bytes per second reads "500 kB/s".
            // Anything under 512 bytes per second rounds to "0 kB/s", since the midpoint 0.5
            // rounds away from zero to 1.
            return String.Format(Culture, "{0} kB/s", (bytesPerSecond / 1024.0).ToString("0", Culture));
        }
    }
}
