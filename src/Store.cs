using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TalvaVio {
	// Хранилище списка серверов: читает, разбирает, проверяет на дубли и пишет обратно в файл.
	// Файл лежит зашифрованным под этот компьютер и учётную запись: на диске такие доступы
	// сохраняются долго, и без привязки их может прочитать любой процесс этого пользователя.
	public class Store {
		readonly string file;
		public readonly List<Server> Servers = new List<Server>();
		readonly List<string> unparsed = new List<string>();
		/// <summary>
		/// When set, Servers is empty and a later Save writes a fresh file in place of the
		/// set-aside one.
		/// </summary>
		public readonly bool Unreadable;   // зашифрован иначе (другой ПК, другой пользователь): прежний файл отведён в сторону

		public Store(string path) {
			file = path;
			if (!File.Exists(file)) return;
			string text;
			bool migrated;
			try { text = Secret.Read(file, out migrated); }
			catch (CryptographicException) {
				// Any earlier .unreadable copy is deleted first because File.Move fails when the
				// target exists.
				File.Delete(file + ".unreadable");
				File.Move(file, file + ".unreadable");
				Unreadable = true;
				return;
			}
			foreach (var line in text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)) {
				var tab = line.IndexOf('\t');
				// источник — всё до первой табуляции (id подписки знаков-разделителей не содержит)
				if (tab < 0 || Profile.IsBalancer(line.Substring(tab + 1)) || Add(line.Substring(0, tab), line.Substring(tab + 1))) continue;
				unparsed.Add(line);
			}
			// файл прежнего формата перезаписывается уже зашифрованным
			if (migrated) Save();
		}

		bool Add(string origin, string link) {
			Server s;
			try { s = Links.Parse(link); }
			catch (System.FormatException) { return false; }
			s.Origin = origin;
			// Built-in tags used in the config are reserved, so a server called "direct" becomes
			// "direct (2)". A repeated name gets the next free number.
			var taken = new HashSet<string>(Servers.Select(x => x.Name)) { Config.Group, "direct", "local", "GLOBAL" };
			var name = s.Name;
			for (var i = 2; taken.Contains(name); i++) name = s.Name + " (" + i + ")";
			s.Name = name;
			Servers.Add(s);
			return true;
		}

		// Добавляет серверы, пропуская повторяющиеся ссылки.
		// origin — id подписки, из которой пришли ссылки: её предыдущие серверы заменяются
		// только этим набором, серверы из других подписок и вручную не задеваются.
		public List<string> Import(string origin, IEnumerable<string> links) {
			var bad = new List<string>();
			var parsed = new List<string>();
			// ответ панели-заглушки (интервал слишком частый, лимит устройств) — не серверы:
			// иначе он сотрёт добавленные серверы.
			foreach (var line in links) {
				try {
					var s = Links.Parse(line);
					if (s.Address.StartsWith("0.0.0.0:"))
						bad.Add("панель отвечает: " + s.Name);   // в сообщении сами подсказки панелей
					else parsed.Add(line.Trim());
				}
				catch (System.FormatException e) { bad.Add(e.Message); }
			}
			// With nothing valid the existing servers are left untouched, so an error response
			// cannot wipe a subscription.
			if (parsed.Count == 0) return bad;
			// Manual imports (empty origin) never remove anything; they only add links not already
			// present.
			if (origin != "") Servers.RemoveAll(s => s.Origin == origin);
			foreach (var link in parsed.Distinct())
				if (!Servers.Any(s => s.Origin == origin && s.Link == link)) Add(origin, link);
			Save();
			return bad;
		}

		public void Remove(IEnumerable<Server> items) {
			foreach (var s in items.ToList()) Servers.Remove(s);
			Save();
		}

		public void Save() {
			// строки, которые не удалось разобрать, остаются в файле как есть
			Secret.Write(file, string.Concat(Servers.Select(s => s.Origin + "\t" + s.Link).Concat(unparsed).Select(l => l + "\n")));
		}
	}
}
