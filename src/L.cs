/*
 * Chooses one of three interface languages, keeps that choice for the rest of the process, and
 * turns English interface text and dates into the chosen language. The Lang property is worked out
 * lazily on its first read and then cached in a static field. It tries an environment variable
 * first, then a saved text file under the user's local application data, then the system's UI
 * culture. Every other member reads Lang, so the first call to T, Date or Name is what triggers
 * that lookup. Setting Lang replaces the cached value and writes it to the file, so the next start
 * picks it up.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Static, so there is one language for the whole process, and changing it affects every later call
/// from anywhere in the assembly.
/// </summary>
internal static class L
{
	/// <summary>
	/// The language codes that are accepted. Every path that sets the cached language checks
	/// against this list. Adding a language means adding its code here, its display name at the
	/// same index in Names, and a table in Tables. Without a table, T just returns English. Date
	/// has only es and pt branches, so any other code gets English dates.
	/// </summary>
	public static readonly string[] Codes = { "en", "es", "pt" };
	/// <summary>
	/// Display names matched to Codes by position, so Names[i] is the name for Codes[i]. Each name
	/// is written in its own language and isn't passed through T.
	/// </summary>
	public static readonly string[] Names = { "English", "Español", "Português" };

	/// <summary>
	/// Cache for Lang. Null means not resolved yet. Once set, it only ever holds a value from
	/// Codes, so the getter does its lookups at most once per process unless the setter runs.
	/// </summary>
	static string current;

	/// <summary>
	/// Full path of the file that holds the saved language code, inside a per-user folder under
	/// local application data. It is rebuilt on each read. The getter reads the file, and the
	/// setter creates its folder and writes it.
	/// </summary>
	static string Saved { get {
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"JT7Launcher", "language.txt");
	} }

	/// <summary>
	/// The active language code, always one of the entries in Codes. Reading it doesn't throw on
	/// file problems: a missing, unreadable or invalid saved file just falls through to the next
	/// source.
	/// </summary>
	public static string Lang
	{
		// On the first read the order is: the environment variable, then the saved file, then the
		// system UI language, then English. A source is used only if its value is exactly one of
		// the codes, compared case-sensitively, so "ES" or "es-MX" are rejected.
		get {
			// The cached value wins. Changes to the environment variable, the file or the system
			// language after the first read have no effect until the process restarts or the
			// setter runs.
			if (current != null) return current;
			// An environment override comes first and isn't written anywhere.
			string env = Environment.GetEnvironmentVariable("JT7_LANG");
			// When the variable is unset, env is null. Array.IndexOf finds no null entry and
			// returns -1, so the check falls through. The assignment inside the return both caches
			// and returns the code.
			if (Array.IndexOf(Codes, env) >= 0) return current = env;
			// The empty catch covers a missing file on first run, a missing folder and access
			// errors. Each of them just means there is no saved choice.
			try {
				// Trim drops surrounding whitespace and a trailing newline, so a hand-edited file
				// holding "pt" plus a line break still matches.
				string saved = File.ReadAllText(Saved).Trim();
				// An unknown code in the file, say "fr", is skipped rather than turned into
				// English here, so the system language still gets a chance.
				if (Array.IndexOf(Codes, saved) >= 0) return current = saved;
			} catch { }
			// This is the two-letter code of the UI culture, so regional cultures collapse to
			// their language: pt-PT and pt-BR both give "pt", and es-AR gives "es".
			string system = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// Anything not in Codes, such as "de" or "ja", ends in English. This result is cached
			// but not written to the file, so a later change of system language is picked up on
			// the next start.
			return current = Array.IndexOf(Codes, system) >= 0 ? system : "en";
		}
		// Invalid values become "en" instead of throwing, and that fallback is saved too. The
		// in-memory value changes before the file write, so a failed write still switches the
		// language for this session; only the next start loses it. On the next start an
		// environment override still beats the saved value, since the getter checks the variable
		// first.
		set {
			// Array.IndexOf with a null value returns -1, so setting null also lands on English.
			current = Array.IndexOf(Codes, value) >= 0 ? value : "en";
			try {
				// Creates the per-user folder if it isn't there yet; if it already exists this
				// does nothing. Without it, the first save on a fresh machine would throw into the
				// empty catch and the choice would never be kept.
				Directory.CreateDirectory(Path.GetDirectoryName(Saved));
				// Writes only the bare code, with no newline. The getter's Trim also accepts files
				// that end in a newline.
				File.WriteAllText(Saved, current);
			} catch { }
		}
	}

	/// <summary>
	/// Display name of the active language. Lang only ever holds a code from Codes, so the index is
	/// found. Math.Max turns a -1 into 0, so an unmatched code would show "English" rather than
	/// throw IndexOutOfRangeException.
	/// </summary>
	public static string Name { get { return Names[Math.Max(0, Array.IndexOf(Codes, Lang))]; } }

	/// <summary>
	/// Formats a date as day, month name and year in the active language. Spanish and Portuguese
	/// use a day "de" month "de" year pattern with Mexican and Brazilian cultures for the month
	/// names. Every other code, including "en", takes the English branch. Time of day is dropped in
	/// every branch.
	/// </summary>
	public static string Date(DateTime t) {
		// The quoted 'de' is literal text in a custom format string; without the quotes, the d in
		// it would print the day number. A new CultureInfo is built on each call, and the month
		// name comes from that culture, not from the machine's culture.
		if (Lang == "es") return t.ToString("d 'de' MMMM 'de' yyyy",
			new System.Globalization.CultureInfo("es-MX"));
		// Same pattern as Spanish; only the culture differs, so only the month name changes. Lang
		// is read again here, which costs little after the first read because of the cache.
		if (Lang == "pt") return t.ToString("d 'de' MMMM 'de' yyyy",
			new System.Globalization.CultureInfo("pt-BR"));
		// InvariantCulture gives English month names whatever the machine's culture, so an English
		// interface on a Spanish-language system still shows English months. The pattern is month
		// name, day without a leading zero, a comma, then the four-digit year.
		return t.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
	}

	// The English text is the key, and what you get back when a translation is
	// missing - so reading this file still tells you what was said. The args
	// are the ones the English string has.
	public static string T(string english, params object[] args) {
		// Starts from the English text, so every miss below returns it unchanged.
		string s = english;
		// Filled by the TryGetValue calls below and read only when those return true.
		Dictionary<string, string> table;
		string translated;
		// There are three ways to miss, and each leaves the English: the language is "en", Tables
		// has no entry for the language, or that table has no entry for this exact string. Keys
		// match exactly and case-sensitively. A changed word, different punctuation, or a plain
		// "..." where the key has the "…" character will miss silently and show English.
		if (Lang != "en" && Tables.TryGetValue(Lang, out table) && table.TryGetValue(english, out translated))
			s = translated;
		// Formatting happens after the lookup, so the translated text's placeholders get filled:
		// T("Level {0}", 5) with Lang "pt" gives "Nível 5". With no args the text is returned as
		// it is, and braces in it are not treated as placeholders. string.Format throws
		// FormatException if a translation uses an index the caller doesn't pass. Number formats
		// such as {0:0.00} use the thread's current culture, not Lang, so 1.5 can print as "1.50"
		// or "1,50" depending on the machine.
		return args.Length > 0 ? string.Format(s, args) : s;
	}

	/// <summary>
	/// Translations for each language code, keyed by the exact English text passed to T. There is
	/// no "en" table, and T never asks for one. The collection initializers call Add, so a
	/// duplicate English key within one table throws while L's static fields are set up. Every
	/// later use of L then fails with TypeInitializationException. Each translation keeps the
	/// English placeholders, including format specifiers like {1:0.0}, and keeps escaped quotes and
	/// \n\n breaks so it lays out like the English. A string present in one table but not the other
	/// shows in English for that language.
	/// </summary>
	static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>() {
		{ "es", new Dictionary<string, string>() {
			{ "This download has invalid version information. Your game was kept unchanged.", "Esta descarga tiene información de versión inválida. Tu juego no se modificó." },
			{ "This download is older than your installed version ({0}). Your game was kept unchanged.", "Esta descarga es anterior a tu versión instalada ({0}). Tu juego no se modificó." },
			{ "This download is missing Battle Royale features. Your game was kept unchanged.", "A esta descarga le faltan funciones de Battle Royale. Tu juego no se modificó." },
			{ "Friends", "Amigos" },
			{ "Sign in to QUABELOR Online in the game first (main menu, QUABELOR Online).", "Primero inicia sesión en QUABELOR Online en el juego (menú principal, QUABELOR Online)." },
			{ "QUABELOR Online didn't answer. Check your internet connection.", "QUABELOR Online no respondió. Revisa tu conexión a internet." },
			{ "Your QUABELOR Online sign-in ran out. Sign in again in the game.", "Tu sesión de QUABELOR Online caducó. Vuelve a iniciar sesión en el juego." },
			{ "Theater", "Teatro" },
			{ "Playtime Working Quarters", "Cuartos de Trabajo de Playtime" },
			{ "The Playtime Factory", "La Fábrica de Playtime" },
			{ "Recycle Mill", "Molino de reciclaje" },
			{ "bot game", "partida con bots" },
			{ "Game invite", "Invitación a una partida" },
			{ "{0} invited you to their {1} lobby. Click here to join.", "{0} te invitó a su sala en {1}. Haz clic aquí para unirte." },
			{ "{0} is on version {1} and you're on {2}. Update both games in the launcher, then join.", "{0} tiene la versión {1} y tú la {2}. Actualicen los dos juegos en el launcher y luego únete." },
			{ "Joining {0}'s game…", "Uniéndote a la partida de {0}…" },
			{ "Joining {0}'s game. It connects when the game is at the main menu.", "Uniéndote a la partida de {0}. Se conecta cuando el juego está en el menú principal." },
			{ "Starting the game to join {0}'s game…", "Abriendo el juego para unirte a la partida de {0}…" },
			{ "Add friend", "Agregar amigo" },
			{ "Friend's QUABELOR Online name", "Nombre de QUABELOR Online de tu amigo" },
			{ "You and {0} are now friends.", "{0} y tú ya son amigos." },
			{ "Friend request sent to {0}.", "Solicitud de amistad enviada a {0}." },
			{ "{0} invited you", "{0} te invitó" },
			{ "to their lobby, open now", "a su sala, abierta ahora" },
			{ "Join", "Unirse" },
			{ "Dismiss", "Descartar" },
			{ "wants to be friends", "quiere ser tu amigo" },
			{ "Accept", "Aceptar" },
			{ "Decline", "Rechazar" },
			{ "Invite", "Invitar" },
			{ "{0} got your invite.", "{0} recibió tu invitación." },
			{ "Remove", "Quitar" },
			{ "Remove {0} from your friends?", "¿Quitar a {0} de tus amigos?" },
			{ "Level {0}", "Nivel {0}" },
			{ "waiting for them to accept", "esperando que acepte" },
			{ "No friends yet. Type a friend's QUABELOR Online name above and press Add friend.", "Aún no tienes amigos. Escribe arriba el nombre de QUABELOR Online de un amigo y pulsa Agregar amigo." },
			{ "You're hosting a lobby. Press Invite and your friend gets a notification.", "Estás organizando una sala. Pulsa Invitar y tu amigo recibe una notificación." },
			{ "Host a lobby in the game's QUABELOR Online menu to invite friends to it.", "Crea una sala en el menú QUABELOR Online del juego para invitar a tus amigos." },
			{ "1 game", "1 juego" },
			{ "{0} games", "{0} juegos" },
			{ "Version {0}", "Versión {0}" },
			{ "Earlier updates", "Actualizaciones anteriores" },
			{ "Not installed. Click to download.", "No instalado. Haz clic para descargarlo." },
			{ "Not installed. Click to add a download link.", "No instalado. Haz clic para agregar un enlace de descarga." },
			{ "Update log", "Novedades" },
			{ "Rewrites & originals", "Reescrituras y originales" },
			{ "Language", "Idioma" },
			{ "Click a game to play. Right-click it for more options.", "Haz clic en un juego para jugar. Haz clic derecho para ver más opciones." },
			{ "Updating ZallaNex…", "Actualizando ZallaNex…" },
			{ "A ZallaNex update is ready. It installs when the launcher closes.", "Hay una actualización de ZallaNex lista. Se instala al cerrar el launcher." },
			{ "Reloaded games.txt", "Se volvió a cargar games.txt" },
			{ "A game is still downloading. Close ZallaNex and stop it?", "Todavía se está descargando un juego. ¿Cerrar ZallaNex y detener la descarga?" },
			{ "No games found in {0}", "No se encontraron juegos en {0}" },
			{ "Play", "Jugar" },
			{ "Download", "Descargar" },
			{ "Save", "Guardar" },
			{ "Cancel", "Cancelar" },
			{ "Set download link…", "Poner enlace de descarga…" },
			{ "Check for updates", "Buscar actualizaciones" },
			{ "Set up multiplayer network", "Configurar la red multijugador" },
			{ "Reinstall from download link", "Reinstalar desde el enlace de descarga" },
			{ "Open install folder", "Abrir la carpeta de instalación" },
			{ "Move to another drive…", "Mover a otro disco…" },
			{ "Change drive", "Cambiar disco" },
			{ "Change install location…", "Cambiar la ubicación de instalación…" },
			{ "Pick the drive or folder to move {0} to. It goes in a \"{1}\" folder there.", "Elige el disco o la carpeta a donde mover {0}. Va dentro de una carpeta \"{1}\"." },
			{ "Pick the drive or folder to install {0} on. It goes in a \"{1}\" folder there.", "Elige el disco o la carpeta donde instalar {0}. Va dentro de una carpeta \"{1}\"." },
			{ "{0} is already in {1}", "{0} ya está en {1}" },
			{ "Pick a folder outside the game's own folder.", "Elige una carpeta fuera de la carpeta del juego." },
			{ "{0} already has files in it. Pick an empty folder or a drive.", "{0} ya tiene archivos. Elige una carpeta vacía o un disco." },
			{ "{0} will install in {1}. Click it to download.", "{0} se instalará en {1}. Haz clic para descargarlo." },
			{ "Close the game first, then move it.", "Cierra el juego primero y luego muévelo." },
			{ "Drive {0} needs {1:0.0} GB free to hold the game. Free up some space or pick another drive.", "El disco {0} necesita {1:0.0} GB libres para el juego. Libera espacio o elige otro disco." },
			{ "Move {0} ({1:0.0} GB) from {2} to {3}?\n\nThe game stays playable from its old place until the move finishes.", "¿Mover {0} ({1:0.0} GB) de {2} a {3}?\n\nEl juego se puede seguir usando desde su lugar actual hasta que termine." },
			{ "Moving…", "Moviendo…" },
			{ "Moving {0} to {1}… Keep the launcher open.", "Moviendo {0} a {1}… Deja el launcher abierto." },
			{ "Moving… {0:0.0} / {1:0.0} GB", "Moviendo… {0:0.0} / {1:0.0} GB" },
			{ "{0} moved to {1}.", "{0} se movió a {1}." },
			{ "{0} moved to {1}. Some old files in {2} couldn't be removed; you can delete that folder.", "{0} se movió a {1}. No se pudieron borrar algunos archivos viejos en {2}; puedes borrar esa carpeta." },
			{ "couldn't move it: {0}. The game is still in {1}.", "no se pudo mover: {0}. El juego sigue en {1}." },
			{ "Updating the multiplayer firewall for the new place: click Yes on the Windows prompt.", "Actualizando el firewall del multijugador para el nuevo lugar: haz clic en Sí en el aviso de Windows." },
			{ "Firewall not updated. Right-click the game › Set up multiplayer network if friends can't join you.", "No se actualizó el firewall. Haz clic derecho en el juego › Configurar la red multijugador si tus amigos no pueden unirse." },
			{ "Multiplayer firewall updated for the new place.", "Firewall del multijugador actualizado para el nuevo lugar." },
			{ "{0} isn't installed yet. It goes in {1}", "{0} todavía no está instalado. Se instala en {1}" },
			{ "The game's main data file is missing or didn't finish installing, so the game can't start.\n\nThis happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\nReinstall the game now? You need about 30 GB free on drive {0}.", "Falta el archivo principal de datos del juego o no se terminó de instalar, así que el juego no puede iniciar.\n\nEsto pasa cuando el disco se queda sin espacio durante la instalación, la descarga se corta antes de tiempo o un antivirus borra el archivo.\n\n¿Reinstalar el juego ahora? Necesitas unos 30 GB libres en el disco {0}." },
			{ "Opened {0} in your browser", "Se abrió {0} en tu navegador" },
			{ "Launched {0}", "Se inició {0}" },
			{ "Download link | {0}", "Enlace de descarga | {0}" },
			{ "Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work.", "Pega un enlace directo al .zip del juego. Funcionan los enlaces de Google Drive, Dropbox, OneDrive y https normales." },
			{ "That doesn't look like a web link: {0}", "Eso no parece un enlace web: {0}" },
			{ "Couldn't save the link to games.txt: {0}", "No se pudo guardar el enlace en games.txt: {0}" },
			{ "Saved the download link for {0}", "Se guardó el enlace de descarga de {0}" },
			{ "Download failed: {0}. Click again to continue where it stopped.", "La descarga falló: {0}. Haz clic otra vez para seguir donde se quedó." },
			{ "Connection dropped, resuming in {0} s…", "Se cayó la conexión, se reanuda en {0} s…" },
			{ "the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\".", "el enlace dio una página web, no un .zip. Revisa que el enlace esté compartido con \"Cualquier persona con el enlace\"." },
			{ "the connection closed early", "la conexión se cerró antes de tiempo" },
			{ "drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.", "el disco {0} se quedó sin espacio durante la instalación. Libera unos 30 GB y haz clic en el juego para intentarlo otra vez." },
			{ "{0} is in use. Close the game and try again.", "{0} está en uso. Cierra el juego e inténtalo otra vez." },
			{ "{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", "{0}: no hay espacio suficiente para instalarlo. Libera unos 30 GB en el disco {1} y haz clic otra vez." },
			{ "There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", "No hay espacio suficiente para instalar el juego. Necesita unos 30 GB libres en el disco {0} mientras se instala, y unos 13 GB después.\n\nLibera espacio y haz clic en el juego otra vez. La descarga sigue donde se quedó." },
			{ "Downloading {0}… The window can stay open in the background.", "Descargando {0}… La ventana puede quedarse abierta en segundo plano." },
			{ "installed, but {0} wasn't in the zip where games.txt expects it: {1}", "se instaló, pero {0} no estaba en el zip donde games.txt lo espera: {1}" },
			{ "the game's main data file didn't install. If your antivirus blocked a file, allow it and click the game to install again.", "el archivo principal de datos del juego no se instaló. Si tu antivirus bloqueó un archivo, permítelo y haz clic en el juego para instalarlo otra vez." },
			{ "{0} is installed. Click it to play.", "{0} está instalado. Haz clic para jugar." },
			{ "Checking for updates…", "Buscando actualizaciones…" },
			{ "{0} was updated.", "{0} se actualizó." },
			{ "Connecting…", "Conectando…" },
			{ "Installing…", "Instalando…" },
			{ "Updating…", "Actualizando…" },
			{ "Downloading… {0:0.00} / {1:0.00} GB", "Descargando… {0:0.00} / {1:0.00} GB" },
			{ "Downloading… {0:0.00} GB", "Descargando… {0:0.00} GB" },
			{ "Installing… {0}/{1} files", "Instalando… {0}/{1} archivos" },
			{ "Installing the game data… {0:0.0} / {1:0.0} GB", "Instalando los datos del juego… {0:0.0} / {1:0.0} GB" },
			{ "Multiplayer network: {0}", "Red multijugador: {0}" },
			{ "Multiplayer network: no key yet. {0} isn't in the game files.", "Red multijugador: todavía no hay clave. {0} no está en los archivos del juego." },
			{ "Multiplayer network: {0} has no tskey- line.", "Red multijugador: {0} no tiene una línea tskey-." },
			{ "Multiplayer network is ready: {0}", "La red multijugador está lista: {0}" },
			{ "Downloading the multiplayer network, Tailscale…", "Descargando la red multijugador, Tailscale…" },
			{ "Setting up the multiplayer network: click Yes on the Windows prompt.", "Configurando la red multijugador: haz clic en Sí en el aviso de Windows." },
			{ "Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later.", "Se omitió la red multijugador. Haz clic derecho en el juego › Configurar la red multijugador para hacerlo después." },
			{ "Multiplayer network setup failed: {0}", "Falló la configuración de la red multijugador: {0}" },
			{ "Multiplayer network ready: {0}. Friends can join your games.", "Red multijugador lista: {0}. Tus amigos pueden unirse a tus partidas." },
			{ "Multiplayer network installed, but it isn't connected yet.", "La red multijugador se instaló, pero todavía no está conectada." },
			{ "Multiplayer on iPhone: install Tailscale from the App Store, connect it, then come back.", "Multijugador en iPhone: instala Tailscale desde la App Store, conéctalo y vuelve." },
			{ "Multiplayer network: on Linux, use the JT7 Launcher for Linux, jt7-launcher.sh.", "Red multijugador: en Linux, usa JT7 Launcher para Linux, jt7-launcher.sh." },
			{ "Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network.", "Multijugador en Mac: instala la app de Tailscale desde la página que se acaba de abrir, ábrela una vez y luego haz clic derecho en el juego › Configurar la red multijugador." },
			{ "Setting up the multiplayer network… If your Mac asks to allow a VPN configuration, click Allow.", "Configurando la red multijugador… Si tu Mac pide permitir una configuración de VPN, haz clic en Permitir." },
		} },
		{ "pt", new Dictionary<string, string>() {
			{ "This download has invalid version information. Your game was kept unchanged.", "Esta transferência tem informações de versão inválidas. Seu jogo não foi alterado." },
			{ "This download is older than your installed version ({0}). Your game was kept unchanged.", "Esta transferência é anterior à sua versão instalada ({0}). Seu jogo não foi alterado." },
			{ "This download is missing Battle Royale features. Your game was kept unchanged.", "Faltam recursos de Battle Royale nesta transferência. Seu jogo não foi alterado." },
			{ "Friends", "Amigos" },
			{ "Sign in to QUABELOR Online in the game first (main menu, QUABELOR Online).", "Primeiro entre no QUABELOR Online no jogo (menu principal, QUABELOR Online)." },
			{ "QUABELOR Online didn't answer. Check your internet connection.", "O QUABELOR Online não respondeu. Verifique sua conexão com a internet." },
			{ "Your QUABELOR Online sign-in ran out. Sign in again in the game.", "Sua sessão do QUABELOR Online expirou. Entre de novo no jogo." },
			{ "Theater", "Teatro" },
			{ "Playtime Working Quarters", "Alojamentos de Trabalho da Playtime" },
			{ "The Playtime Factory", "A Fábrica da Playtime" },
			{ "Recycle Mill", "Moinho de reciclagem" },
			{ "bot game", "partida com bots" },
			{ "Game invite", "Convite para partida" },
			{ "{0} invited you to their {1} lobby. Click here to join.", "{0} convidou você para a sala em {1}. Clique aqui para entrar." },
			{ "{0} is on version {1} and you're on {2}. Update both games in the launcher, then join.", "{0} está na versão {1} e você na {2}. Atualizem os dois jogos no launcher e depois entre." },
			{ "Joining {0}'s game…", "Entrando na partida de {0}…" },
			{ "Joining {0}'s game. It connects when the game is at the main menu.", "Entrando na partida de {0}. Conecta quando o jogo estiver no menu principal." },
			{ "Starting the game to join {0}'s game…", "Abrindo o jogo para entrar na partida de {0}…" },
			{ "Add friend", "Adicionar amigo" },
			{ "Friend's QUABELOR Online name", "Nome do seu amigo no QUABELOR Online" },
			{ "You and {0} are now friends.", "Você e {0} agora são amigos." },
			{ "Friend request sent to {0}.", "Pedido de amizade enviado para {0}." },
			{ "{0} invited you", "{0} convidou você" },
			{ "to their lobby, open now", "para a sala, aberta agora" },
			{ "Join", "Entrar" },
			{ "Dismiss", "Dispensar" },
			{ "wants to be friends", "quer ser seu amigo" },
			{ "Accept", "Aceitar" },
			{ "Decline", "Recusar" },
			{ "Invite", "Convidar" },
			{ "{0} got your invite.", "{0} recebeu seu convite." },
			{ "Remove", "Remover" },
			{ "Remove {0} from your friends?", "Remover {0} dos seus amigos?" },
			{ "Level {0}", "Nível {0}" },
			{ "waiting for them to accept", "esperando aceitar" },
			{ "No friends yet. Type a friend's QUABELOR Online name above and press Add friend.", "Ainda sem amigos. Digite acima o nome de um amigo no QUABELOR Online e clique em Adicionar amigo." },
			{ "You're hosting a lobby. Press Invite and your friend gets a notification.", "Você está hospedando uma sala. Clique em Convidar e seu amigo recebe uma notificação." },
			{ "Host a lobby in the game's QUABELOR Online menu to invite friends to it.", "Crie uma sala no menu QUABELOR Online do jogo para convidar seus amigos." },
			{ "1 game", "1 jogo" },
			{ "{0} games", "{0} jogos" },
			{ "Version {0}", "Versão {0}" },
			{ "Earlier updates", "Atualizações anteriores" },
			{ "Not installed. Click to download.", "Não instalado. Clique para baixar." },
			{ "Not installed. Click to add a download link.", "Não instalado. Clique para adicionar um link de download." },
			{ "Update log", "Novidades" },
			{ "Rewrites & originals", "Reescritas e originais" },
			{ "Language", "Idioma" },
			{ "Click a game to play. Right-click it for more options.", "Clique em um jogo para jogar. Clique com o botão direito para mais opções." },
			{ "Updating ZallaNex…", "Atualizando o ZallaNex…" },
			{ "A ZallaNex update is ready. It installs when the launcher closes.", "Uma atualização do ZallaNex está pronta. Ela é instalada quando o launcher fechar." },
			{ "Reloaded games.txt", "games.txt foi recarregado" },
			{ "A game is still downloading. Close ZallaNex and stop it?", "Um jogo ainda está baixando. Fechar o ZallaNex e parar o download?" },
			{ "No games found in {0}", "Nenhum jogo encontrado em {0}" },
			{ "Play", "Jogar" },
			{ "Download", "Baixar" },
			{ "Save", "Salvar" },
			{ "Cancel", "Cancelar" },
			{ "Set download link…", "Definir link de download…" },
			{ "Check for updates", "Procurar atualizações" },
			{ "Set up multiplayer network", "Configurar a rede multijogador" },
			{ "Reinstall from download link", "Reinstalar pelo link de download" },
			{ "Open install folder", "Abrir a pasta de instalação" },
			{ "Move to another drive…", "Mover para outro disco…" },
			{ "Change drive", "Mudar de disco" },
			{ "Change install location…", "Mudar o local de instalação…" },
			{ "Pick the drive or folder to move {0} to. It goes in a \"{1}\" folder there.", "Escolha o disco ou a pasta para onde mover {0}. Ele fica numa pasta \"{1}\"." },
			{ "Pick the drive or folder to install {0} on. It goes in a \"{1}\" folder there.", "Escolha o disco ou a pasta onde instalar {0}. Ele fica numa pasta \"{1}\"." },
			{ "{0} is already in {1}", "{0} já está em {1}" },
			{ "Pick a folder outside the game's own folder.", "Escolha uma pasta fora da pasta do jogo." },
			{ "{0} already has files in it. Pick an empty folder or a drive.", "{0} já tem arquivos. Escolha uma pasta vazia ou um disco." },
			{ "{0} will install in {1}. Click it to download.", "{0} vai ser instalado em {1}. Clique para baixar." },
			{ "Close the game first, then move it.", "Feche o jogo primeiro e depois mova." },
			{ "Drive {0} needs {1:0.0} GB free to hold the game. Free up some space or pick another drive.", "O disco {0} precisa de {1:0.0} GB livres para o jogo. Libere espaço ou escolha outro disco." },
			{ "Move {0} ({1:0.0} GB) from {2} to {3}?\n\nThe game stays playable from its old place until the move finishes.", "Mover {0} ({1:0.0} GB) de {2} para {3}?\n\nO jogo continua jogável no lugar atual até a mudança terminar." },
			{ "Moving…", "Movendo…" },
			{ "Moving {0} to {1}… Keep the launcher open.", "Movendo {0} para {1}… Deixe o launcher aberto." },
			{ "Moving… {0:0.0} / {1:0.0} GB", "Movendo… {0:0.0} / {1:0.0} GB" },
			{ "{0} moved to {1}.", "{0} foi movido para {1}." },
			{ "{0} moved to {1}. Some old files in {2} couldn't be removed; you can delete that folder.", "{0} foi movido para {1}. Alguns arquivos antigos em {2} não puderam ser apagados; você pode apagar essa pasta." },
			{ "couldn't move it: {0}. The game is still in {1}.", "não deu para mover: {0}. O jogo continua em {1}." },
			{ "Updating the multiplayer firewall for the new place: click Yes on the Windows prompt.", "Atualizando o firewall do multijogador para o novo lugar: clique em Sim no aviso do Windows." },
			{ "Firewall not updated. Right-click the game › Set up multiplayer network if friends can't join you.", "Firewall não atualizado. Clique com o botão direito no jogo › Configurar rede multijogador se os amigos não conseguirem entrar." },
			{ "Multiplayer firewall updated for the new place.", "Firewall do multijogador atualizado para o novo lugar." },
			{ "{0} isn't installed yet. It goes in {1}", "{0} ainda não está instalado. Ele fica em {1}" },
			{ "The game's main data file is missing or didn't finish installing, so the game can't start.\n\nThis happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\nReinstall the game now? You need about 30 GB free on drive {0}.", "O arquivo principal de dados do jogo está faltando ou não terminou de instalar, então o jogo não consegue abrir.\n\nIsso acontece quando o disco fica sem espaço durante a instalação, o download para antes da hora ou um antivírus apaga o arquivo.\n\nReinstalar o jogo agora? Você precisa de uns 30 GB livres no disco {0}." },
			{ "Opened {0} in your browser", "{0} foi aberto no seu navegador" },
			{ "Launched {0}", "{0} foi iniciado" },
			{ "Download link | {0}", "Link de download | {0}" },
			{ "Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work.", "Cole um link direto para o .zip do jogo. Links do Google Drive, Dropbox, OneDrive e https comuns funcionam." },
			{ "That doesn't look like a web link: {0}", "Isso não parece um link da web: {0}" },
			{ "Couldn't save the link to games.txt: {0}", "Não deu para salvar o link no games.txt: {0}" },
			{ "Saved the download link for {0}", "O link de download de {0} foi salvo" },
			{ "Download failed: {0}. Click again to continue where it stopped.", "O download falhou: {0}. Clique de novo para continuar de onde parou." },
			{ "Connection dropped, resuming in {0} s…", "A conexão caiu, continuando em {0} s…" },
			{ "the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\".", "o link deu uma página da web, não um .zip. Confira se o link está compartilhado com \"Qualquer pessoa com o link\"." },
			{ "the connection closed early", "a conexão fechou antes da hora" },
			{ "drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.", "o disco {0} ficou sem espaço durante a instalação. Libere uns 30 GB e clique no jogo para tentar de novo." },
			{ "{0} is in use. Close the game and try again.", "{0} está em uso. Feche o jogo e tente de novo." },
			{ "{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", "{0}: não há espaço suficiente para instalar. Libere uns 30 GB no disco {1} e clique de novo." },
			{ "There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", "Não há espaço suficiente para instalar o jogo. Ele precisa de uns 30 GB livres no disco {0} durante a instalação, e uns 13 GB depois.\n\nLibere espaço e clique no jogo de novo. O download continua de onde parou." },
			{ "Downloading {0}… The window can stay open in the background.", "Baixando {0}… A janela pode ficar aberta em segundo plano." },
			{ "installed, but {0} wasn't in the zip where games.txt expects it: {1}", "instalado, mas {0} não estava no zip onde o games.txt espera: {1}" },
			{ "the game's main data file didn't install. If your antivirus blocked a file, allow it and click the game to install again.", "o arquivo principal de dados do jogo não foi instalado. Se o seu antivírus bloqueou um arquivo, permita e clique no jogo para instalar de novo." },
			{ "{0} is installed. Click it to play.", "{0} está instalado. Clique para jogar." },
			{ "Checking for updates…", "Procurando atualizações…" },
			{ "{0} was updated.", "{0} foi atualizado." },
			{ "Connecting…", "Conectando…" },
			{ "Installing…", "Instalando…" },
			{ "Updating…", "Atualizando…" },
			{ "Downloading… {0:0.00} / {1:0.00} GB", "Baixando… {0:0.00} / {1:0.00} GB" },
			{ "Downloading… {0:0.00} GB", "Baixando… {0:0.00} GB" },
			{ "Installing… {0}/{1} files", "Instalando… {0}/{1} arquivos" },
			{ "Installing the game data… {0:0.0} / {1:0.0} GB", "Instalando os dados do jogo… {0:0.0} / {1:0.0} GB" },
			{ "Multiplayer network: {0}", "Rede multijogador: {0}" },
			{ "Multiplayer network: no key yet. {0} isn't in the game files.", "Rede multijogador: ainda não tem chave. {0} não está nos arquivos do jogo." },
			{ "Multiplayer network: {0} has no tskey- line.", "Rede multijogador: {0} não tem uma linha tskey-." },
			{ "Multiplayer network is ready: {0}", "A rede multijogador está pronta: {0}" },
			{ "Downloading the multiplayer network, Tailscale…", "Baixando a rede multijogador, Tailscale…" },
			{ "Setting up the multiplayer network: click Yes on the Windows prompt.", "Configurando a rede multijogador: clique em Sim no aviso do Windows." },
			{ "Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later.", "A rede multijogador foi pulada. Clique com o botão direito no jogo › Configurar a rede multijogador para fazer depois." },
			{ "Multiplayer network setup failed: {0}", "A configuração da rede multijogador falhou: {0}" },
			{ "Multiplayer network ready: {0}. Friends can join your games.", "Rede multijogador pronta: {0}. Seus amigos podem entrar nas suas partidas." },
			{ "Multiplayer network installed, but it isn't connected yet.", "A rede multijogador foi instalada, mas ainda não está conectada." },
			{ "Multiplayer on iPhone: install Tailscale from the App Store, connect it, then come back.", "Multijogador no iPhone: instale o Tailscale pela App Store, conecte e volte aqui." },
			{ "Multiplayer network: on Linux, use the JT7 Launcher for Linux, jt7-launcher.sh.", "Rede multijogador: no Linux, use o JT7 Launcher para Linux, jt7-launcher.sh." },
			{ "Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network.", "Multijogador no Mac: instale o app do Tailscale pela página que acabou de abrir, abra uma vez e depois clique com o botão direito no jogo › Configurar a rede multijogador." },
			{ "Setting up the multiplayer network… If your Mac asks to allow a VPN configuration, click Allow.", "Configurando a rede multijogador… Se o seu Mac pedir para permitir uma configuração de VPN, clique em Permitir." },
		} },
	};
}
