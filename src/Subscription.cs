using System.IO;
using System.Net;
using System.Text;

namespace TalvaVio {
	public static class Subscription {
		// В строке только имя и версия программы и ядра.
		public static readonly string UserAgent = "CYRIFEN/1.0.2 (telveza 0.0.53)";

		public class Result {
			public string Body;
			public SubInfo Info;
		}

		// Заголовки ответа нужны вызывающему — по ним обновление видит, что подписка
		// уже не действует (интервал слишком частый, исчерпан лимит устройств и т.п.).
		public static Result Download(string url, string hwid, string osVersion, string model) {
			var r = (HttpWebRequest)WebRequest.Create(url);
			r.UserAgent = UserAgent;
			r.Headers["x-hwid"] = hwid;
			r.Headers["x-device-os"] = "Windows";
			r.Headers["x-ver-os"] = osVersion;
			r.Headers["x-device-model"] = model;
			r.Timeout = 20000;
			WebHeaderCollection headers;
			// The limit is 5 MiB. The request throws as soon as the accumulated body goes past it,
			// so the size is checked while reading and not after.
			var body = ReadLimited(r, 5 * 1024 * 1024, out headers);
			return new Result { Body = body, Info = SubInfo.FromHeaders(headers) };
		}

		// У интерфейса запрос уже создан — тот же разбор ответа и та же защита от
		// случайно скачанного миллиардного ответа, без заголовков-идентификаторов программы.
		public static string ReadLimited(HttpWebRequest request, int limit) {
			WebHeaderCollection headers;
			return ReadLimited(request, limit, out headers);
		}

		static string ReadLimited(HttpWebRequest request, int limit, out WebHeaderCollection headers) {
			using (var rsp = request.GetResponse())
			using (var s = rsp.GetResponseStream()) {
				headers = rsp.Headers;
				var ms = new MemoryStream();
				var buf = new byte[8192];
				int n;
				while ((n = s.Read(buf, 0, buf.Length)) > 0) {
					ms.Write(buf, 0, n);
					// The check runs after each chunk, so memory use stays within limit plus one 8
					// KiB buffer.
					if (ms.Length > limit) throw new IOException("слишком большой ответ");
				}
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}
	}
}
