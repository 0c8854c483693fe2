/*
 * Runs the tray application. The constructor loads encrypted settings, the server store and
 * history, and builds the window from an embedded XAML resource; every button click then reaches
 * Clicked, which dispatches on the button's Tag. Connect unpacks the bundled core, downloads stale
 * routing lists, writes a config with two free loopback ports and a new secret, starts the core,
 * and points the per-user system proxy at it. Choosing another server either calls the core's
 * clash API or restarts the core. Slow work runs in Task.Run, and the fields core, busy, used,
 * running and saved are changed after each await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace TalvaVio {
	// Что программа помнит между запусками, кроме серверов и истории. Файл зашифрован, как и они.
	public class Settings {
		/// <summary>
		/// Subscription URLs in the order their groups are shown. Refresh adds a URL only once it
		/// has imported at least one server from it.
		/// </summary>
		public List<string> Subscriptions = new List<string>();
		/// <summary>
		/// Name of the chosen server. Selected() falls back to Group and then to the first server
		/// when this name no longer exists.
		/// </summary>
		public string Selected = "";
		public string Group = "";   // Names.Key источника выбранного сервера
		public List<string> Collapsed = new List<string>();   // Names.Key свёрнутых групп
		/// <summary>
		/// LoadSettings overwrites Routing.Folder on every load, so the stored folder value has no
		/// effect.
		/// </summary>
		public Routing Routing = new Routing();
		public string Device = "";   // x-hwid для подписок
	}

	// Окно, значок в трее и всё, что они делают: серверы, подключение через ядро, маршрутизация,
	// история, обновление.
	public class Main {
		/// <summary>
		/// HKCU key where WinINet keeps proxy settings. ProxyValues lists the values saved before
		/// connecting and restored afterwards, and the saved array is indexed in the same order.
		/// </summary>
		const string Internet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
		static readonly string[] ProxyValues = { "ProxyEnable", "ProxyServer", "ProxyOverride" };

		readonly Application app;
		readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVio");
		readonly string exe = typeof(Main).Assembly.Location;
		readonly Settings settings;
		readonly Store store;
		readonly History history;
		/// <summary>
		/// Panel data for each subscription, keyed by URL and filled only by Refresh. It is kept in
		/// memory only, so a subscription's title appears after its first download in this run.
		/// </summary>
		readonly Dictionary<string, SubInfo> infos = new Dictionary<string, SubInfo>();
		/// <summary>
		/// Last ping text for each server, keyed by name. A full Stop clears it.
		/// </summary>
		readonly Dictionary<string, string> pings = new Dictionary<string, string>();
		/// <summary>
		/// Routing checkboxes rebuilt by ShowRouting. Gather reads the list ids from their Tag.
		/// </summary>
		readonly List<CheckBox> boxes = new List<CheckBox>();
		readonly Window window;
		readonly Forms.NotifyIcon tray;
		readonly System.Drawing.Icon[] icons;

		/// <summary>
		/// The running core, or null when disconnected. Stop sets it to null before killing the
		/// process, so Exited can tell a planned stop from a crash.
		/// </summary>
		Process core;
		/// <summary>
		/// secret is the bearer token for the clash API and is new on each Connect. lastLine is the
		/// core's latest non-blank output line, which is shown in error messages.
		/// </summary>
		string secret, lastLine = "";
		int proxyPort, apiPort;
		HashSet<string> running = new HashSet<string>();   // серверы в конфиге запущенного ядра
		Server used;   // сервер, через который идёт трафик
		/// <summary>
		/// The proxy values captured by the first SetProxy. While this is non-null the system proxy
		/// points at the core.
		/// </summary>
		object[] saved;   // системный прокси до подключения
		/// <summary>
		/// busy blocks a second Connect while one is awaiting. exiting lets the window actually
		/// close.
		/// </summary>
		bool busy, exiting;
		/// <summary>
		/// Set by CheckUpdate and read by Update.
		/// </summary>
		Release release;

		/// <summary>
		/// Start is posted to the dispatcher, so a caller can set StartLink and StartConnect right
		/// after the constructor and Start still sees them.
		/// </summary>
		public string StartLink { get; set; }
		public bool StartConnect { get; set; }

		public Main(Application app) {
			this.app = app;
			settings = LoadSettings();
			// Сразу на диск: номер устройства для подписок не должен меняться от запуска к запуску.
			SaveSettings();
			store = new Store(Path.Combine(folder, "servers"));
			history = new History(Path.Combine(folder, "history"));

			// Find looks up named elements in this XAML, so every name used in the code must exist
			// there.
			using (var stream = typeof(Main).Assembly.GetManifestResourceStream("Main.xaml"))
				window = (Window)XamlReader.Load(stream);
			// Button clicks bubble up as a routed event, so this one window handler also catches
			// buttons inside item templates.
			window.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Clicked));
			window.Closing += (s, e) => {
				// Закрытое окно только прячется: программа остаётся в трее.
				if (exiting) return;
				e.Cancel = true;
				window.Hide();
			};

			// Index 0 is the disconnected icon and index 1 the connected one, both drawn at the
			// system small-icon size. ShowState picks between them.
			var size = Forms.SystemInformation.SmallIconSize.Width;
			icons = new[] { false, true }.Select(on => System.Drawing.Icon.FromHandle(Icons.Draw(size, on).GetHicon())).ToArray();
			tray = new Forms.NotifyIcon { Icon = icons[0], Text = "TalvaVio", Visible = true,
				ContextMenuStrip = new Forms.ContextMenuStrip { Renderer = new DarkMenu() } };
			// The menu is built from scratch each time it opens, so it always shows the current
			// servers and mode.
			tray.ContextMenuStrip.Opening += (s, e) => Menu(e);
			tray.MouseClick += (s, e) => { if (e.Button == Forms.MouseButtons.Left) ShowWindow(); };
			// Выход из Windows с включённым VPN не должен оставить прокси на мёртвый порт.
			app.SessionEnding += delegate { Stop(true); };

			Register();
			Updates.Clean(exe);
			// Fill runs before ShowState because ShowState updates the GroupView rows already in
			// ItemsSource.
			Fill();
			ShowRouting();
			ShowHistory();
			ShowState();
			if (store.Unreadable)
				Say("Список серверов был зашифрован на другом компьютере или под другим пользователем и отложен в servers.unreadable.");
			app.Dispatcher.BeginInvoke(new Action(Start));
		}

		void Start() {
			// The link is added before connecting, so a server arriving by link can be used right
			// away. ToList copies the subscriptions because Refresh can change the list after its
			// await.
			if (StartLink != null) OpenLink(StartLink);
			if (StartConnect) Connect();
			CheckUpdate();
			foreach (var url in settings.Subscriptions.ToList()) Refresh(url);
		}

		public void ShowWindow() {
			window.Show();
			if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
			window.Activate();
		}

		// telveza://add/<ссылка или адрес подписки>, экранированные или нет.
		public void OpenLink(string link) {
			if (link == null) return;
			ShowWindow();
			// An escaped payload has its "://" written as %3A%2F%2F, so it contains no "://" and
			// is unescaped once. An unescaped payload is used as it is.
			const string prefix = "telveza://add/";
			if (!link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				Say("Непонятная ссылка: " + link);
				return;
			}
			var text = link.Substring(prefix.Length);
			if (!text.Contains("://")) text = Uri.UnescapeDataString(text);
			Add(text);
		}

		T Find<T>(string name) {
			return (T)window.FindName(name);
		}

		void Say(string text) {
			Find<TextBlock>("Message").Text = text;
		}

		void Clicked(object sender, RoutedEventArgs e) {
			var button = e.OriginalSource as Button;
			// Buttons without a string Tag, such as radio-style controls, are ignored. Group and
			// item rows carry their view objects as DataContext.
			if (button == null || !(button.Tag is string)) return;
			var group = button.DataContext as GroupView;
			var item = button.DataContext as ItemView;
			var tag = (string)button.Tag;
			switch (tag) {
			case "ServersPage":
			case "RoutingPage":
			case "HistoryPage":
				foreach (var page in new[] { "ServersPage", "RoutingPage", "HistoryPage" })
					Find<UIElement>(page).Visibility = page == tag ? Visibility.Visible : Visibility.Collapsed;
				break;
			case "connect": Toggle(); break;
			case "ping": Ping(); break;
			case "add": Add(Find<TextBox>("AddBox").Text); break;
			case "choose": Choose(item.Server); break;
			case "remove":
				store.Remove(new[] { item.Server });
				Fill();
				break;
			case "collapse":
				var key = Names.Key(group.Origin);
				// Remove returns false when the key is absent, so the same button both collapses
				// and expands a group.
				if (!settings.Collapsed.Remove(key)) settings.Collapsed.Add(key);
				SaveSettings();
				Fill();
				break;
			case "refresh": Refresh(group.Origin); break;
			case "drop": Drop(group.Origin); break;
			case "support": Browse(group.Support); break;
			case "apply": Apply(); break;
			case "list": AddList(); break;
			case "unlist": RemoveList((CustomList)button.DataContext); break;
			case "update": Update(); break;
			}
		}

		// ---- данные ----

		Settings LoadSettings() {
			// An unreadable or malformed file (wrong user or machine, bad JSON) silently gives
			// default settings.
			var path = Path.Combine(folder, "settings");
			Settings s = null;
			try {
				if (File.Exists(path)) s = new JavaScriptSerializer().Deserialize<Settings>(Secret.Read(path));
			} catch (System.Security.Cryptography.CryptographicException) {
			} catch (ArgumentException) {
			} catch (InvalidOperationException) {
			}
			s = s ?? new Settings();
			// A new 32-hex-digit device id is created only when none was stored. The constructor
			// saves it at once.
			if (String.IsNullOrEmpty(s.Device)) s.Device = Guid.NewGuid().ToString("N");
			s.Routing.Folder = Path.Combine(folder, "lists");
			return s;
		}

		void SaveSettings() {
			Secret.Write(Path.Combine(folder, "settings"), new JavaScriptSerializer().Serialize(settings));
		}

		// Ссылка telveza: из браузера открывает эту программу.
		void Register() {
			// Registering under HKCU\Software\Classes needs no administrator rights. %1 passes the
			// whole clicked link as one argument, which reaches OpenLink.
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\telveza")) {
				key.SetValue("", "URL:TalvaVio");
				key.SetValue("URL Protocol", "");
				using (var command = key.CreateSubKey(@"shell\open\command"))
					command.SetValue("", "\"" + exe + "\" \"%1\"");
			}
		}

		/// <summary>
		/// Example: if the selected server was removed from its subscription, the first server
		/// whose origin has the same Names.Key is used. If there is none, the first server overall
		/// is used, or null when the store is empty.
		/// </summary>
		Server Selected() {
			// Если выбранного сервера больше нет, берётся первый из его же группы.
			return store.Servers.FirstOrDefault(s => s.Name == settings.Selected)
				?? store.Servers.FirstOrDefault(s => Names.Key(s.Origin) == settings.Group)
				?? store.Servers.FirstOrDefault();
		}

		// ---- список серверов ----

		void Fill() {
			var selected = Selected();
			var rows = new List<object>();
			// Groups appear as subscriptions in their saved order, then any other origins of
			// stored servers, then "" for manual servers last. A subscription group is shown even
			// when it has no servers, but an empty manual group is skipped.
			var origins = settings.Subscriptions.Concat(store.Servers.Select(s => s.Origin).Where(o => o != "")).Distinct().Concat(new[] { "" });
			foreach (var origin in origins.ToList()) {
				// Servers are sorted by Names.PingOrder applied to their ping text, which is null
				// before any ping.
				var servers = store.Servers.Where(s => s.Origin == origin).OrderBy(s => Names.PingOrder(PingOf(s))).ToList();
				if (origin == "" && servers.Count == 0) continue;
				SubInfo info;
				if (!infos.TryGetValue(origin, out info)) info = new SubInfo();
				var group = new GroupView {
					Origin = origin,
					Title = origin == "" ? "Добавленные вручную" : info.Title != "" ? info.Title : Host(origin),
					Line = info.Line, Traffic = info.Traffic, Announce = info.Announce, Support = info.Support, Share = info.Share,
					Collapsed = settings.Collapsed.Contains(Names.Key(origin)),
					Count = servers.Count,
					Active = selected != null && selected.Origin == origin ? selected.Name : null
				};
				group.On = core != null && group.Active != null;
				rows.Add(group);
				// A collapsed group adds only its header row.
				if (group.Collapsed) continue;
				foreach (var s in servers) {
					string country;
					var title = Names.Split(s.Name, out country);
					var flag = Flags.For(country);
					// Letters shows the country text only when Flags has no picture for it.
					rows.Add(new ItemView { Group = group, Server = s, Title = title, Flag = flag, Letters = flag == null ? country : "",
						Ping = PingOf(s) ?? "", IsLast = s == servers[servers.Count - 1] });
				}
			}
			Find<ItemsControl>("Servers").ItemsSource = rows;
		}

		string PingOf(Server s) {
			string ping;
			return pings.TryGetValue(s.Name, out ping) ? ping : null;
		}

		static string Host(string url) {
			Uri uri;
			// Anything that is not an absolute URL is returned unchanged.
			return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
		}

		// Ссылки на серверы идут в ручную группу, адрес http(s) — подписка.
		void Add(string text) {
			text = (text ?? "").Trim();
			if (text == "") {
				Say("Вставьте ссылку на сервер или адрес подписки.");
				return;
			}
			Find<TextBox>("AddBox").Text = "";
			// An http(s) address goes to Refresh and becomes a subscription only if it yields
			// servers. Any other text is parsed as server links and imported with the empty origin
			// of the manual group.
			if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
				Refresh(text);
				return;
			}
			var links = Links.FromSubscription(text);
			Say(links.Count == 0 ? "Не нашлось ссылок на серверы." : Report(store.Import("", links)));
			Fill();
		}

		static string Report(List<string> bad) {
			return bad.Count == 0 ? "Готово." : "Не добавлено: " + string.Join("; ", bad);
		}

		/// <summary>
		/// The download runs on a pool thread and sends the device id, OS version and machine name.
		/// On failure the previous servers and panel data are kept.
		/// </summary>
		async void Refresh(string url) {
			Subscription.Result result;
			// known is read before the await, so a URL dropped during the download can be
			// recognised afterwards.
			var known = settings.Subscriptions.Contains(url);
			try {
				result = await Task.Run(() => Subscription.Download(url, settings.Device, Environment.OSVersion.Version.ToString(), Environment.MachineName));
			} catch (Exception e) {
				Say("Подписка " + Host(url) + " не загрузилась: " + e.Message);
				return;
			}
			// Подписку удалили, пока она скачивалась: её серверы не возвращаются.
			if (known && !settings.Subscriptions.Contains(url)) return;
			infos[url] = result.Info;
			var links = Links.FromSubscription(result.Body);
			Say(links.Count == 0 ? "В подписке " + Host(url) + " нет серверов." : Report(store.Import(url, links)));
			// A new URL is saved only if the import left servers under it. A known URL stays saved
			// even when it now returns none.
			if (!settings.Subscriptions.Contains(url) && store.Servers.Any(s => s.Origin == url)) {
				settings.Subscriptions.Add(url);
				SaveSettings();
			}
			Fill();
		}

		void Drop(string origin) {
			// Drop forgets the group's servers, its subscription, its collapsed flag and its panel
			// data, then saves.
			store.Remove(store.Servers.Where(s => s.Origin == origin));
			settings.Subscriptions.Remove(origin);
			settings.Collapsed.Remove(Names.Key(origin));
			infos.Remove(origin);
			SaveSettings();
			Fill();
		}

		static void Browse(string url) {
			Uri uri;
			// Адрес пришёл от панели подписки: открывается только как веб-страница или чат.
			if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http" || uri.Scheme == "tg"))
				Process.Start(uri.AbsoluteUri);
		}

		void Choose(Server s) {
			var old = used;
			// The group key is stored too, so Selected() can fall back within this group if the
			// server disappears.
			settings.Selected = s.Name;
			settings.Group = Names.Key(s.Origin);
			SaveSettings();
			Fill();
			// Servers are compared by reference. Switch runs only while connected and when the
			// server really changed.
			if (core != null && old != s) Switch(old, s);
		}

		// ---- ядро ----

		string CorePath { get { return Path.Combine(folder, "sing-box.exe"); } }

		string Route() {
			// This text is what history records as the routing mode.
			return settings.Routing.Selective ? "Выборочно" : "Весь трафик";
		}

		string Proxy() {
			// While connected, downloads are sent through the core's local proxy.
			return core != null ? "http://127.0.0.1:" + proxyPort : null;
		}

		void Unpack() {
			using (var gzip = typeof(Main).Assembly.GetManifestResourceStream("core.gz"))
				CoreFile.Unpack(gzip, CorePath);
		}

		void Toggle() {
			if (core != null) Stop(true);
			else Connect();
		}

		async void Connect() {
			// busy covers the awaits below, so a second click cannot start a second core.
			if (core != null || busy) return;
			if (store.Servers.Count == 0) {
				Say("Сначала добавьте сервер.");
				return;
			}
			busy = true;
			ShowState();
			try {
				var routing = settings.Routing;
				// Unpacking and list downloads run off the UI thread. Routing is copied to a local
				// first so later edits do not affect this run. Lists that fail to download are
				// only reported and connecting continues.
				var failed = await Task.Run(() => {
					Unpack();
					return Fetch(routing, null);
				});
				if (failed != "") Say(failed);
				// Selected() is non-null here because the store was checked to be non-empty.
				var server = Selected();
				var ports = FreePorts();
				secret = Guid.NewGuid().ToString("N");
				proxyPort = ports[0];
				apiPort = ports[1];
				var config = Path.Combine(folder, "config.json");
				// The config contains every stored server with the selected one active. running
				// records those names so Switch knows which servers the core can reach without a
				// restart.
				File.WriteAllText(config, Config.Build(store.Servers, server.Name, proxyPort, apiPort, secret, routing));
				running = new HashSet<string>(store.Servers.Select(s => s.Name));
				var port = proxyPort;
				core = await Task.Run(() => Launch(config, port));
				used = server;
				// The system proxy changes only after the core accepts connections on its port.
				SetProxy(port);
				history.Open(server.Name, Route(), DateTime.Now);
			} catch (Exception e) {
				// Stop(true) returns the proxy only if SetProxy had run, because RestoreProxy does
				// nothing while saved is null.
				Stop(true);
				Say("Не удалось подключиться: " + e.Message);
			} finally {
				busy = false;
			}
			Fill();
			ShowState();
			ShowHistory();
		}

		static int[] FreePorts() {
			// Both listeners are open at the same time, so the two ports differ. They are closed
			// so the core can bind them.
			var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
			foreach (var l in listeners) l.Start();
			var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
			foreach (var l in listeners) l.Stop();
			return ports;
		}

		// Запускает ядро без окна и ждёт, пока оно откроет порт прокси.
		Process Launch(string config, int port) {
			lastLine = "";
			var p = new Process {
				StartInfo = new ProcessStartInfo(CorePath, "run -c \"" + config + "\"") {
					UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
					RedirectStandardError = true, RedirectStandardOutput = true
				},
				EnableRaisingEvents = true
			};
			// Both output streams share one handler that runs on pool threads. It keeps only the
			// latest non-blank line.
			DataReceivedEventHandler line = (s, e) => { if (!String.IsNullOrWhiteSpace(e.Data)) lastLine = e.Data.Trim(); };
			p.ErrorDataReceived += line;
			p.OutputDataReceived += line;
			// Exited is moved onto the dispatcher because it touches UI state.
			p.Exited += delegate { app.Dispatcher.BeginInvoke(new Action(() => Exited(p))); };
			p.Start();
			p.BeginErrorReadLine();
			p.BeginOutputReadLine();
			// The core gets up to 150 connection attempts, 100 ms apart, which is roughly 15
			// seconds.
			for (var i = 0; i < 150; i++) {
				if (p.HasExited) {
					// дочитывает вывод, чтобы последняя строка была последней
					p.WaitForExit();
					throw new IOException("ядро остановилось: " + lastLine);
				}
				try {
					using (var c = new TcpClient()) c.Connect(IPAddress.Loopback, port);
					return p;
				} catch (SocketException) {
					Thread.Sleep(100);
				}
			}
			// The core is killed when the port never opens. Connect's catch then calls Stop and
			// shows the message.
			p.Kill();
			throw new IOException("ядро не открыло порт");
		}

		void Exited(Process p) {
			// Ядро, остановленное программой, уже не текущее.
			if (p != core) return;
			p.WaitForExit();
			Stop(true);
			Say("Ядро остановилось: " + lastLine);
		}

		// close — отключиться совсем: вернуть системный прокси и закрыть запись истории.
		// Без него ядро останавливается для перезапуска.
		void Stop(bool close) {
			// Clearing core before Kill makes the Exited handler of this process return early.
			var p = core;
			core = null;
			if (p != null) {
				try { p.Kill(); }
				catch (InvalidOperationException) { }
				catch (System.ComponentModel.Win32Exception) { }
			}
			// A full stop restores the proxy, closes the history entry and clears the pings.
			// Without close, the proxy still points at the old port until the next SetProxy.
			if (close) {
				RestoreProxy();
				history.Close(DateTime.Now);
				used = null;
				pings.Clear();
				Fill();
				ShowHistory();
			}
			ShowState();
		}

		void Restart() {
			// Stop(false) leaves saved untouched. The following SetProxy therefore moves the proxy
			// to the new port and still keeps the values from before the first connect.
			Stop(false);
			Connect();
		}

		async void Switch(Server old, Server s) {
			// Серверу, которого нет в запущенном конфиге, и профилю балансера с его правилами нужен новый конфиг.
			if (!running.Contains(s.Name) || old == null || old.Profile != null || s.Profile != null) {
				Restart();
				return;
			}
			try {
				// The body is {"name": server name}, sent to the selector group Config.Group. The
				// core then routes through that server without restarting.
				var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", s.Name } });
				await Task.Run(() => Api("PUT", "/proxies/" + Uri.EscapeDataString(Config.Group), body));
				// used changes only after the API call succeeds, so a failed switch leaves history
				// and state on the old server.
				used = s;
				history.Open(s.Name, Route(), DateTime.Now);
				ShowHistory();
			} catch (Exception e) {
				Say("Не удалось переключить сервер: " + e.Message);
			}
		}

		// Запрос к clash API ядра.
		string Api(string method, string path, string body) {
			var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + apiPort + path);
			r.Method = method;
			// Without this the request could go through the system proxy, which points at the core
			// itself.
			r.Proxy = null;
			// Each API call waits at most 15 s, and the body is read up to 65536 bytes.
			r.Timeout = 15000;
			r.Headers["Authorization"] = "Bearer " + secret;
			if (body != null) {
				var data = System.Text.Encoding.UTF8.GetBytes(body);
				r.ContentType = "application/json";
				using (var s = r.GetRequestStream()) s.Write(data, 0, data.Length);
			}
			return Subscription.ReadLimited(r, 65536);
		}

		async void Ping() {
			if (core == null) return;
			// The current rows are kept so each ping shows as soon as it arrives. The final Fill
			// then re-sorts the servers by ping.
			var rows = Find<ItemsControl>("Servers").ItemsSource.OfType<ItemView>().ToList();
			await Task.WhenAll(store.Servers.ToList().Select(async s => {
				string ping;
				try {
					var path = "/proxies/" + Uri.EscapeDataString(s.Name) + "/delay?timeout=5000&url=" + Uri.EscapeDataString("https://www.gstatic.com/generate_204");
					var reply = await Task.Run(() => Api("GET", path, null));
					// The reply's "delay" field, for example 120, becomes "120 мс". Any error,
					// including a missing field, becomes "нет ответа".
					ping = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply)["delay"] + " мс";
				} catch (Exception) {
					ping = "нет ответа";
				}
				pings[s.Name] = ping;
				foreach (var row in rows.Where(r => r.Server == s)) row.Ping = ping;
			}));
			Fill();
		}

		void SetProxy(int port) {
			using (var key = Registry.CurrentUser.CreateSubKey(Internet)) {
				// Values are captured only on the first call, so reconnecting does not overwrite
				// the user's original proxy with ours.
				if (saved == null) saved = ProxyValues.Select(n => key.GetValue(n)).ToArray();
				key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
				key.SetValue("ProxyServer", "127.0.0.1:" + port);
				// "<local>" keeps plain local host names off the proxy.
				key.SetValue("ProxyOverride", "<local>");
			}
			ProxyChanged();
		}

		void RestoreProxy() {
			if (saved == null) return;
			using (var key = Registry.CurrentUser.CreateSubKey(Internet))
				for (var i = 0; i < ProxyValues.Length; i++)
					if (saved[i] == null) key.DeleteValue(ProxyValues[i], false);
					else key.SetValue(ProxyValues[i], saved[i]);
			saved = null;
			ProxyChanged();
		}

		[DllImport("wininet.dll", SetLastError = true)]
		static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);

		// Программы перечитывают настройки прокси только после этого сообщения.
		static void ProxyChanged() {
			InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);   // INTERNET_OPTION_SETTINGS_CHANGED
			InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);   // INTERNET_OPTION_REFRESH
		}

		void ShowState() {
			var on = core != null;
			// The button text has three states. busy wins over the core's state while Connect is
			// still awaiting.
			Find<Button>("ConnectButton").Content = busy ? "Подключение…" : on ? "Отключить" : "Подключить";
			Find<Button>("PingButton").IsEnabled = on;
			tray.Icon = icons[on ? 1 : 0];
			tray.Text = on ? "TalvaVio: подключено" : "TalvaVio";
			var rows = Find<ItemsControl>("Servers").ItemsSource;
			if (rows != null)
				foreach (var g in rows.OfType<GroupView>()) g.On = on && g.Active != null;
		}

		void Menu(System.ComponentModel.CancelEventArgs e) {
			var menu = tray.ContextMenuStrip;
			menu.Items.Clear();
			menu.Items.Add("Открыть", null, delegate { ShowWindow(); });
			menu.Items.Add(core != null ? "Отключить" : "Подключить", null, delegate { Toggle(); });
			var list = new Forms.ToolStripMenuItem("Сервер") { Enabled = store.Servers.Count > 0 };
			list.DropDown.Renderer = menu.Renderer;
			var selected = Selected();
			foreach (var s in store.Servers) {
				var server = s;
				// A copy of the loop variable is captured so each menu item chooses its own
				// server.
				list.DropDownItems.Add(new Forms.ToolStripMenuItem(s.Name, null, delegate { Choose(server); }) { Checked = s == selected });
			}
			menu.Items.Add(list);
			menu.Items.Add(new Forms.ToolStripSeparator());
			menu.Items.Add(new Forms.ToolStripMenuItem("Весь трафик", null, delegate { Mode(false); }) { Checked = !settings.Routing.Selective });
			menu.Items.Add(new Forms.ToolStripMenuItem("Только выбранное", null, delegate { Mode(true); }) { Checked = settings.Routing.Selective });
			menu.Items.Add(new Forms.ToolStripSeparator());
			menu.Items.Add("Выход", null, delegate { Exit(); });
			// Меню, пустое до этой минуты, WinForms открывать не собирался.
			e.Cancel = false;
		}

		void Exit() {
			// exiting is set first so the Closing handler lets the window close. Stop restores the
			// proxy before the application ends.
			exiting = true;
			Stop(true);
			tray.Visible = false;
			// Disposing the icon removes it from the tray immediately.
			tray.Dispose();
			app.Shutdown();
		}

		// ---- маршрутизация ----

		void ShowRouting() {
			var r = settings.Routing;
			// ShowRouting rebuilds every routing control from settings, so any unapplied edits on
			// the page are discarded.
			Find<RadioButton>(r.Selective ? "Selective" : "AllTraffic").IsChecked = true;
			var catalog = Find<Panel>("Catalog");
			var custom = Find<Panel>("CustomLists");
			boxes.Clear();
			catalog.Children.Clear();
			custom.Children.Clear();
			foreach (var list in Lists.Catalog) catalog.Children.Add(Box(list.Id, list.Title));
			foreach (var list in r.Custom) {
				var row = new DockPanel();
				var remove = new Button { Content = "✕", Tag = "unlist", DataContext = list, ToolTip = list.Url };
				DockPanel.SetDock(remove, Dock.Right);
				row.Children.Add(remove);
				row.Children.Add(Box(list.Id, list.Name));
				custom.Children.Add(row);
			}
			Find<TextBox>("Domains").Text = string.Join(Environment.NewLine, r.Domains);
			// The note shows when selective routing is on but nothing is chosen to route.
			Find<UIElement>("EmptyNote").Visibility = r.Selective && r.Empty ? Visibility.Visible : Visibility.Collapsed;
		}

		CheckBox Box(string id, string title) {
			var box = new CheckBox { Content = title, Tag = id, IsChecked = settings.Routing.Lists.Contains(id) };
			boxes.Add(box);
			return box;
		}

		// Маршрутизация, как она выставлена в окне; непонятые строки своих адресов — в rejected.
		Routing Gather(List<string> rejected) {
			var routing = new Routing {
				Selective = Find<RadioButton>("Selective").IsChecked == true,
				Lists = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList(),
				Custom = settings.Routing.Custom.ToList(),
				Folder = settings.Routing.Folder
			};
			// Each non-blank line goes through Lists.Entry. Unrecognised lines go to rejected, and
			// duplicate entries are kept once.
			foreach (var line in Find<TextBox>("Domains").Text.Split('\r', '\n').Select(l => l.Trim()).Where(l => l != "")) {
				var entry = Lists.Entry(line);
				if (entry == null) rejected.Add(line);
				else if (!routing.Domains.Contains(entry)) routing.Domains.Add(entry);
			}
			return routing;
		}

		void Apply() {
			var rejected = new List<string>();
			var routing = Gather(rejected);
			// The routing is applied even when some lines were rejected. Only the recognised
			// entries are kept.
			Use(routing, rejected.Count == 0 ? "" : "Не похоже на домен или сеть: " + string.Join(", ", rejected));
		}

		void Mode(bool selective) {
			settings.Routing.Selective = selective;
			Use(settings.Routing, "");
		}

		// Сохраняет маршрутизацию, докачивает её списки и перезапускает подключённое ядро.
		async void Use(Routing routing, string note) {
			// Settings are saved before the download, so a failed download does not lose the new
			// choice.
			settings.Routing = routing;
			SaveSettings();
			ShowRouting();
			var message = Find<TextBlock>("RoutingMessage");
			message.Text = note;
			var proxy = Proxy();
			var failed = await Task.Run(() => Fetch(routing, proxy));
			message.Text = (note + " " + failed).Trim();
			// The core restarts only after the lists are fetched, so its new config can use them.
			if (core != null) Restart();
		}

		// Скачивает нужные списки, которые не свежие; возвращает, что не скачалось.
		string Fetch(Routing routing, string proxy) {
			var failed = new List<string>();
			// Only lists that Lists.Needed names for this routing and that Lists.Fresh reports as
			// stale are downloaded.
			foreach (var id in Lists.Needed(routing).Where(id => !Lists.Fresh(routing.Folder, id))) {
				var custom = routing.Custom.FirstOrDefault(c => c.Id == id);
				try {
					if (custom == null) Lists.Download(routing.Folder, id, proxy);
					else Download(custom, routing.Folder, proxy);
				} catch (IOException e) {
					// Only IOException and FormatException are collected into the message. Other
					// exceptions leave Fetch.
					failed.Add((custom != null ? custom.Name : id) + " (" + e.Message + ")");
				} catch (FormatException e) {
					failed.Add((custom != null ? custom.Name : id) + " (" + e.Message + ")");
				}
			}
			return failed.Count == 0 ? "" : "Не скачались списки: " + string.Join(", ", failed);
		}

		void Download(CustomList list, string lists, string proxy) {
			string title;
			Lists.Download(lists, list, proxy, data => {
				Unpack();
				return CustomRules.Decompile(CorePath, lists, data);
			}, out title);
			if (title != null) list.Name = title;
		}

		async void AddList() {
			var message = Find<TextBlock>("RoutingMessage");
			CustomList list;
			try {
				// A malformed address is reported on the routing page and nothing is downloaded.
				list = CustomList.Create(Find<TextBox>("ListUrl").Text);
			} catch (FormatException e) {
				message.Text = e.Message;
				return;
			}
			message.Text = "Скачиваю список…";
			var lists = settings.Routing.Folder;
			var proxy = Proxy();
			try {
				await Task.Run(() => Download(list, lists, proxy));
			} catch (Exception e) {
				message.Text = "Список не скачался: " + e.Message;
				return;
			}
			Find<TextBox>("ListUrl").Text = "";
			// Gather reads the page as it stands, so unapplied checkbox and domain edits are saved
			// together with the new list.
			var routing = Gather(new List<string>());
			routing.Custom.Add(list);
			routing.Lists.Add(list.Id);
			Use(routing, "Добавлен список «" + list.Name + "».");
		}

		void RemoveList(CustomList list) {
			var routing = Gather(new List<string>());
			routing.Custom.Remove(list);
			routing.Lists.Remove(list.Id);
			// File.Delete does not throw when the list file was never downloaded.
			File.Delete(Lists.PathOf(routing.Folder, list.Id));
			Use(routing, "");
		}

		// ---- история и обновление ----

		void ShowHistory() {
			Find<ItemsControl>("HistoryList").ItemsSource = history.Items.ToList();
		}

		async void CheckUpdate() {
			var text = Find<TextBlock>("UpdateText");
			try {
				var proxy = Proxy();
				release = await Task.Run(() => Updates.Check(proxy));
				// With no newer release the panel stays hidden. It appears when there is a new
				// version or when the check failed.
				if (release == null) return;
				text.Text = "Вышла версия " + release.Version + ".";
				Find<UIElement>("UpdateButton").Visibility = Visibility.Visible;
			} catch (Exception e) {
				text.Text = "Обновления не проверились: " + e.Message;
			}
			Find<UIElement>("UpdatePanel").Visibility = Visibility.Visible;
		}

		// Новая версия встаёт на место этого файла и запускается; эта копия выходит.
		async void Update() {
			var text = Find<TextBlock>("UpdateText");
			var button = Find<Button>("UpdateButton");
			var r = release;
			// The new build is downloaded next to the exe and swapped into its place off the UI
			// thread.
			var fresh = exe + ".new";
			var proxy = Proxy();
			button.IsEnabled = false;
			text.Text = "Скачиваю версию " + r.Version + "…";
			try {
				await Task.Run(() => {
					Updates.Download(r, fresh, proxy);
					Updates.Swap(exe, fresh);
				});
			} catch (Exception e) {
				text.Text = "Обновление не скачалось: " + e.Message;
				button.IsEnabled = true;
				return;
			}
			try {
				// The new copy gets this process id and "--connect" when connected. If it cannot
				// start, Rollback restores the previous exe.
				Process.Start(exe, "--updated " + Process.GetCurrentProcess().Id + (core != null ? " --connect" : ""));
			} catch (Exception e) {
				Updates.Rollback(exe);
				text.Text = "Новая версия не запустилась: " + e.Message;
				return;
			}
			// Exit restores the system proxy before the new copy reconnects.
			Exit();
		}
	}
}
