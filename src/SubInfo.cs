using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace TalvaVio {
	// Что панель подписки сообщает о себе в заголовках ответа: для шапки группы.
	public class SubInfo {
		public string Title = "";
		public string Traffic = "";   // израсходовано из оплаченного, в ГБ
		public double Share;          // доля израсходованного, 0..1; 0, когда лимита нет
		public string Line = "";      // до какого дня оплачено или что подписка кончилась
		public string Announce = "";
		public string Support = "";

		public static SubInfo FromHeaders(WebHeaderCollection headers) {
			var info = new SubInfo { Title = Text(headers["profile-title"]), Announce = Text(headers["announce"]), Support = (headers["support-url"] ?? "").Trim() };
			// subscription-userinfo: "upload=1; download=2; total=3; expire=1700000000" — байты и секунды Unix.
			var values = new Dictionary<string, long>();
			foreach (var pair in (headers["subscription-userinfo"] ?? "").Split(';')) {
				var i = pair.IndexOf('=');
				long v;
				if (i > 0 && long.TryParse(pair.Substring(i + 1).Trim(), out v)) values[pair.Substring(0, i).Trim().ToLowerInvariant()] = v;
			}
			long up, down, total, expire;
			values.TryGetValue("upload", out up);
			values.TryGetValue("download", out down);
			values.TryGetValue("total", out total);
			values.TryGetValue("expire", out expire);
			if (values.ContainsKey("upload") || values.ContainsKey("download") || total > 0)
				info.Traffic = Gb(up + down) + (total > 0 ? " из " + Gb(total) : "") + " ГБ";
			if (total > 0) info.Share = Math.Min(1, (double)(up + down) / total);
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// срок за пределами календаря (бывает в миллисекундах) — как без срока, а не ошибка загрузки
			if (expire > 0 && expire < (DateTime.MaxValue - epoch).TotalSeconds) {
				var end = epoch.AddSeconds(expire).ToLocalTime();
				info.Line = (end > DateTime.Now ? "Оплачено до " : "Подписка закончилась ") + end.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			}
			return info;
		}

		static string Gb(long bytes) {
			return (bytes / 1073741824.0).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
		}

		// Значение заголовка — простой текст или "base64:<текст в base64>".
		static string Text(string value) {
			value = (value ?? "").Trim();
			if (!value.StartsWith("base64:", StringComparison.OrdinalIgnoreCase)) return value;
			try { return Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(7).Trim())).Trim(); }
			catch (FormatException) { return ""; }
		}
	}
}
