/*
 * Decides which service lists a Routing selection needs, downloads each from several addresses
 * (first directly, then through the VPN proxy), checks the bytes and swaps the file in only when
 * its content changed. Apply later turns the list files that exist on disk, plus the user's own
 * domains and networks, into sing-box rule_set and route rule objects, so lists must be downloaded
 * before Apply can use them. CustomList builds entries for user-supplied https lists, whose ids
 * carry the custom_ prefix used to pick their file type and format.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;

namespace TalvaVio
{
public class ServiceList
{
	public string Id, Title;
	public bool InRussiaInside;
}

public class Routing
{
	public bool Selective;
	/// <summary>
	/// Ignores Selective and Custom, so only the chosen list ids and the user's domains make
	/// routing non-empty.
	/// </summary>
	public bool Empty { get { return Lists.Count == 0 && Domains.Count == 0; } }
	public List<string> Lists = new List<string>();
	public List<string> Domains = new List<string>();
	public List<CustomList> Custom = new List<CustomList>();
	public string Folder = "";
}

/// <summary>
/// Списки сервисов для выборочной маршрутизации: загрузка, проверка и правила для sing-box.
/// </summary>
public static class Lists
{
	public const string All = "russia_inside";
	public const string TelegramIp = "telegram_ip";
	public const string CustomPrefix = "custom_";
	const string Mirror = "https://mirror.example/lists/";

	/// <summary>
	/// Отмеченные списки уже входят в «Всё заблокированное в России».
	/// </summary>
	static ServiceList Item(string id, string title, bool included)
	{
		return new ServiceList { Id = id, Title = title, InRussiaInside = included };
	}

	public static readonly ServiceList[] Catalog = new[] {
		Item("russia_inside", "Всё заблокированное в России", false),
		Item("youtube", "YouTube", true),
		Item("meta", "Instagram, Facebook, WhatsApp", true),
		Item("twitter", "X (Twitter)", true),
		Item("tiktok", "TikTok", true),
		Item("hdrezka", "HDRezka", true),
		Item("geoblock", "Закрытые для России", true),
		Item("telegram", "Telegram", true),
		Item("google_ai", "ИИ-сервисы Google", false),
		Item("github", "GitHub", false),
		Item("discord", "Discord", false),
	};

	/// <summary>
	/// Returns an empty list unless Selective. Example: Lists {"russia_inside","youtube"} gives
	/// russia_inside, telegram, telegram_ip, because youtube is already covered by russia_inside,
	/// while telegram is added whenever russia_inside is chosen.
	/// </summary>
	public static List<string> Needed(Routing r)
	{
		List<string> ids = new List<string>();
		if (r.Selective)
			foreach (ServiceList list in Catalog)
			{
				bool all = r.Lists.Contains(All);
				bool covered = all && list.Id == "telegram";
				// Telegram is always followed by telegram_ip, so its IP ranges are fetched along
				// with its domain list.
				if (covered || (r.Lists.Contains(list.Id) && !(list.InRussiaInside && all)))
				{
					ids.Add(list.Id);
					if (list.Id == "telegram")
						ids.Add(TelegramIp);
				}
			}
		if (r.Selective)
			ids.AddRange(r.Custom.Where(c => r.Lists.Contains(c.Id)).Select(c => c.Id));
		return ids;
	}

	public static string PathOf(string folder, string id)
	{
		// telegram_ip is a plain text .lst file, custom lists are .json sources and everything
		// else is a binary .srs rule set.
		return Path.Combine(folder, id + (id == TelegramIp ? ".lst" : IsCustom(id) ? ".json" : ".srs"));
	}

	public static bool IsCustom(string id)
	{
		return id.StartsWith(CustomPrefix, StringComparison.Ordinal);
	}

	/// <summary>
	/// Addresses are tried in array order, with the mirror first and public copies as fallbacks.
	/// </summary>
	public static string[] Urls(string id)
	{
		if (id == TelegramIp)
			return new[] {
				Mirror + "allow-domains/Subnets/IPv4/telegram.lst",
				"https://cdn.jsdelivr.net/gh/itdoginfo/allow-domains@main/Subnets/IPv4/telegram.lst",
				"https://raw.githubusercontent.com/itdoginfo/allow-domains/main/Subnets/IPv4/telegram.lst",
			};
		if (id == "github")
			return new[] {
				Mirror + "rulesets/github.srs",
				"https://raw.githubusercontent.com/MetaCubeX/meta-rules-dat/sing/geo/geosite/github.srs",
			};
		return new[] {
			Mirror + "rulesets/community/" + id + ".srs",
			"https://github.com/itdoginfo/allow-domains/releases/latest/download/" + id + ".srs",
		};
	}

	public static bool Valid(string id, byte[] data)
	{
		if (id == TelegramIp)
			return Cidrs(Encoding.ASCII.GetString(data)).Count > 0;
		// Binary rule sets must start with the bytes "SRS" and be longer than four bytes. Custom
		// lists never come here; they are converted instead.
		return data.Length > 4 && data[0] == 'S' && data[1] == 'R' && data[2] == 'S';
	}

	/// <summary>
	/// Префиксы короче /8 отбрасываются: /0 и /4 превратили бы один адрес в весь интернет,
	/// а такой список уже нельзя отличить от подложного или повреждённого.
	/// </summary>
	public static bool IsNetwork(string text)
	{
		string[] slash = text.Split('/');
		IPAddress ip;
		int bits;
		// TryParse also takes "[2001:db8::1]:443", which sing-box refuses in ip_cidr.
		return slash.Length == 2 && slash[0].IndexOf('[') < 0 && IPAddress.TryParse(slash[0], out ip) && int.TryParse(slash[1], out bits)
			&& bits >= 8 && bits <= (ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32);
	}

	/// <summary>
	/// Один сбитый адрес выкидывается, а не ломает начатое обновление.
	/// Окончания строк любые: файл приходит от сторонних копий.
	/// </summary>
	static List<string> Cidrs(string text)
	{
		// Blank or malformed lines fail IsNetwork and are dropped, so splitting on both \r and \n
		// is harmless.
		return text.Split('\r', '\n').Select(l => l.Trim()).Where(IsNetwork).ToList();
	}

	public static bool Fresh(string folder, string id)
	{
		string path = PathOf(folder, id);
		// Save refreshes the write time even when the content is unchanged, so a successful
		// download always counts as fresh for the next 24 hours.
		return File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromHours(24);
	}

	public static bool Download(string folder, string id, string vpnProxy)
	{
		// A failed check throws IOException, which Fetch catches so that it moves on to the next
		// address. The result is Save's: true only if the file changed.
		return Fetch(Urls(id), vpnProxy, data =>
		{
			if (!Valid(id, data))
				throw new IOException("это не список");
			return Save(PathOf(folder, id), data);
		});
	}

	public static bool Download(string folder, CustomList list, string vpnProxy, Func<byte[], string> decompile, out string title)
	{
		string name = null;
		bool done = Fetch(new[] { list.Url }, vpnProxy, data =>
		{
			// Title is read from the same downloaded bytes. If every attempt fails, Fetch throws
			// and title is never returned.
			byte[] rules = CustomRules.Convert(data, decompile);
			name = CustomRules.Title(data);
			return Save(PathOf(folder, list.Id), rules);
		});
		title = name;
		return done;
	}

	/// <summary>
	/// Сначала напрямую, затем через VPN: с устройства, где всё и так заблокировано, список всё равно надо взять.
	/// </summary>
	internal static bool Fetch(string[] urls, string vpnProxy, Func<byte[], bool> accept)
	{
		// All direct attempts come before any proxied one. Example: two URLs with a proxy give
		// four tries, with URL1 and URL2 tried directly and then both again through the proxy.
		var tries = urls.Select(u => new { Url = u, Proxy = (string)null }).ToList();
		if (vpnProxy != null)
			tries.AddRange(urls.Select(u => new { Url = u, Proxy = vpnProxy }));
		Exception last = null;
		foreach (var attempt in tries)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(attempt.Url);
				req.UserAgent = "TelveZa";
				req.Timeout = 12000;
				if (attempt.Proxy != null)
					req.Proxy = new WebProxy(attempt.Proxy);
				// The first attempt that downloads and passes accept ends the loop. Only
				// WebException and IOException lead to the next try; any other exception escapes.
				return accept(ReadBytes(req, 20 * 1024 * 1024));
			}
			catch (WebException e) { last = e; }
			catch (IOException e) { last = e; }
		}
		// With no URLs at all, last stays null and a separate message is used.
		throw new IOException(last == null ? "нет адресов" : last.Message);
	}

	static byte[] ReadBytes(HttpWebRequest request, int limit)
	{
		using (WebResponse reply = request.GetResponse())
		using (Stream stream = reply.GetResponseStream())
		{
			// ResponseUri is the address after redirects, so an https link that redirects to plain
			// http is refused.
			if (reply.ResponseUri.Scheme != "https")
				throw new IOException("ссылка увела на незащищённый адрес");
			MemoryStream mem = new MemoryStream();
			byte[] block = new byte[8192];
			int n;
			while ((n = stream.Read(block, 0, block.Length)) > 0)
			{
				mem.Write(block, 0, n);
				// The check runs after each block, so a body of exactly the limit is accepted and
				// an oversized one is cut off within one block past the limit.
				if (mem.Length > limit)
					throw new IOException("слишком большой список");
			}
			return mem.ToArray();
		}
	}

	internal static bool Save(string path, byte[] data)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// Identical content only touches the write time and returns false, so callers can tell
		// whether anything changed.
		if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(data))
		{
			File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
			return false;
		}
		// Параллельный список не должен застать подставленный наполовину файл.
		string tmp = path + ".tmp";
		// The data is written to a side file first and then replaces or becomes the target in one
		// step.
		File.WriteAllBytes(tmp, data);
		if (File.Exists(path))
			File.Replace(tmp, path, null);
		else
			File.Move(tmp, path);
		return true;
	}

	/// <summary>
	/// Из адреса остаётся домен без схемы, пути, порта и www; правило для него суффиксное.
	/// Всё, что не похоже на домен, отбрасывается.
	/// </summary>
	public static string Domain(string text)
	{
		text = (text ?? "").Trim().ToLowerInvariant();
		int scheme = text.IndexOf("://", StringComparison.Ordinal);
		if (scheme >= 0)
			text = text.Substring(scheme + 3);
		string host = text.Split('/', '?', '#', ':')[0].TrimStart('*', '.');
		text = host.TrimEnd('.');
		if (text.StartsWith("www."))
			text = text.Substring(4);
		if (text.Length == 0)
			return null;
		try
		{
			// Non-ASCII names are converted to their punycode form, which the label check below
			// accepts.
			text = new IdnMapping().GetAscii(text);
		}
		catch (ArgumentException)
		{
			return null;
		}
		string[] labels = text.Split('.');
		IPAddress ip;
		// Rejects single labels such as "localhost", bare IP addresses, and empty labels such as
		// "a..b".
		bool valid = labels.Length > 1 && !IPAddress.TryParse(text, out ip) && labels.All(l =>
			l.Length > 0 && l.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_'));
		return valid ? text : null;
	}

	/// <summary>
	/// Своя запись - домен или адрес сети. Порт у IPv4 отбрасывается,
	/// одиночный адрес становится сетью /32 или /128.
	/// </summary>
	public static string Entry(string text)
	{
		text = (text ?? "").Trim();
		int port = text.IndexOf(':');
		if (port > 0 && port == text.LastIndexOf(':') && IsIpv4(text.Substring(0, port)))
			text = text.Substring(0, port);
		string[] slash = text.Split('/');
		IPAddress ip;
		if (slash.Length <= 2 && (IsIpv4(slash[0]) || slash[0].Contains(":") && IPAddress.TryParse(slash[0], out ip)))
		{
			if (slash.Length == 1)
				text += slash[0].Contains(":") ? "/128" : "/32";
			return IsNetwork(text) ? text : null;
		}
		return Domain(text);
	}

	static bool IsIpv4(string text)
	{
		IPAddress ip;
		// IPAddress.TryParse also accepts short forms such as "1.2" or "10", so four dotted parts
		// are required.
		return text.Split('.').Length == 4 && IPAddress.TryParse(text, out ip)
			&& ip.AddressFamily == AddressFamily.InterNetwork;
	}

	public static void Apply(Routing r, List<object> rules, List<object> ruleSets)
	{
		// Lists that are selected but not yet downloaded are skipped silently.
		List<string> got = Needed(r).Where(id => File.Exists(PathOf(r.Folder, id))).ToList();
		foreach (string id in got.Where(id => id != TelegramIp))
			ruleSets.Add(new Dictionary<string, object> {
				{ "type", "local" },
				{ "tag", id },
				{ "format", IsCustom(id) ? "source" : "binary" },
				{ "path", PathOf(r.Folder, id) },
			});
		// Needed is empty when not selective, so nothing has been added to ruleSets by this point.
		if (!r.Selective)
			return;
		string[] lists = got.Where(id => id != TelegramIp).ToArray();
		if (lists.Length > 0)
			rules.Add(new Dictionary<string, object> { { "rule_set", lists }, { "outbound", "proxy" } });
		// Domains can hold both names and networks, as produced by Entry, and each kind goes to
		// its own rule.
		string[] names = r.Domains.Where(d => !IsNetwork(d)).ToArray();
		string[] nets = r.Domains.Where(IsNetwork).ToArray();
		if (names.Length > 0)
			rules.Add(new Dictionary<string, object> { { "domain_suffix", names }, { "outbound", "proxy" } });
		if (nets.Length > 0)
			rules.Add(new Dictionary<string, object> { { "ip_cidr", nets }, { "outbound", "proxy" } });
		if (got.Contains(TelegramIp))
		{
			// Telegram ranges are inlined as an ip_cidr rule rather than registered as a rule set,
			// and they are filtered again by Cidrs.
			List<string> telegram = Cidrs(File.ReadAllText(PathOf(r.Folder, TelegramIp)));
			if (telegram.Count > 0)
				rules.Add(new Dictionary<string, object> { { "ip_cidr", telegram.ToArray() }, { "outbound", "proxy" } });
		}
	}
}

public class CustomList
{
	public string Id, Name, Url;

	public static CustomList Create(string url)
	{
		url = (url ?? "").Trim();
		Uri uri;
		// Only absolute https links are accepted; anything else throws FormatException.
		if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https")
			throw new FormatException("Нужна ссылка вида https://…");
		string name = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(uri.AbsolutePath.TrimEnd('/')));
		// The id is the custom_ prefix followed by 12 hex characters of a new Guid, so adding the
		// same URL twice gives two entries.
		return new CustomList { Id = Lists.CustomPrefix + Guid.NewGuid().ToString("N").Substring(0, 12), Name = Short(name != "" ? name : uri.Host), Url = url };
	}

	/// <summary>Из имени убираются управляющие символы, длина ограничена 60 символами.</summary>
	public static string Short(string name)
	{
		name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
		return name.Length > 60 ? name.Substring(0, 60) : name;
	}
}
}
