/*
 * Turns share links into sing-box outbound dictionaries wrapped in Server objects, and splits
 * subscription responses into separate links. Parse takes the name from the fragment, checks the
 * URI and scheme, and reads the query with Query. Outbound then builds the base entry and adds the
 * results of Tls and Transport. For xhttp, the extra JSON goes through Extra and Rename, which
 * copy xray keys under their sing-box names. A missing query key reads as "" through Get, so
 * absent and empty mean the same, and every rejection is raised as FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TalvaVio {
	public static class Links {
		// Разбирает одну ссылку на сервер и сразу собирает её в outbound sing-box.
		// Понимает vless/trojan/hysteria2 — тот же набор параметров, что у xray-клиентов v2rayN,
		// потому что это стандарт, описанный и в Xray, и в sing-box.
		public static Server Parse(string link) {
			link = link.Trim();
			// Profile links skip all the parsing below and come back from Profile.Parse as they
			// are.
			if (Profile.IsLink(link)) return Profile.Parse(link);
			var name = "";
			var bare = link;
			var hash = bare.IndexOf('#');
			if (hash >= 0) {
				name = Uri.UnescapeDataString(bare.Substring(hash + 1)).Trim();
				bare = bare.Substring(0, hash);
			}
			Uri uri;
			if (!Uri.TryCreate(bare, UriKind.Absolute, out uri) || uri.Host.Length == 0)
				throw new FormatException("не похоже на ссылку сервера");
			var scheme = uri.Scheme.ToLowerInvariant() == "hy2" ? "hysteria2" : uri.Scheme.ToLowerInvariant();
			if (scheme != "vless" && scheme != "trojan" && scheme != "hysteria2")
				throw new FormatException("протокол " + scheme + " не поддерживается");

			var q = Query(uri.Query);
			var host = uri.Host.Trim('[', ']');       // IPv6 в URI берётся в скобках
			IPAddress ip;
			if (IPAddress.TryParse(host, out ip)) host = ip.ToString();
			// For these schemes Uri has no default port and reports -1 when none is written, so a
			// link without a port gets 443.
			var port = uri.Port > 0 ? uri.Port : 443;
			var secret = Uri.UnescapeDataString(uri.UserInfo);
			if (secret.Length == 0) throw new FormatException("в ссылке нет UUID или пароля");
			var outbound = Outbound(scheme, secret, host, port, q);

			// IPv6 hosts are put back in brackets so the port stays separable, e.g. host "::1"
			// with port 8443 gives "[::1]:8443". This address is also the fallback name.
			var addr = (host.Contains(":") ? "[" + host + "]" : host) + ":" + port;
			return new Server { Link = link, Name = name != "" ? name : addr, Type = scheme, Address = addr, Outbound = outbound };
		}

		/// <summary>
		/// Sets the credential field by type: uuid for vless and password otherwise. Hysteria2
		/// returns early with its own TLS, so security and transport parameters are never read for
		/// it.
		/// </summary>
		internal static Dictionary<string, object> Outbound(string type, string secret, string host, int port, Dictionary<string, string> q) {
			var o = new Dictionary<string, object> { { "type", type }, { "server", host }, { "server_port", port } };
			if (type == "vless") {
				o["uuid"] = secret;
				if (Get(q, "flow") != "") o["flow"] = Get(q, "flow");
				var enc = Get(q, "encryption");
				if (enc != "" && enc != "none") o["encryption"] = enc;   // пусто для Xray, "mlkem768x25519plus..." для PQ
			} else o["password"] = secret;

			if (type == "hysteria2") {
				var tls = Tls(q, host);
				o["tls"] = tls;
				if (Get(q, "obfs") != "")
					o["obfs"] = new Dictionary<string, object> { { "type", Get(q, "obfs") }, { "password", Get(q, "obfs-password") } };
				if (Get(q, "mport") != "")
					o["server_ports"] = Get(q, "mport").Split(',').Select(r => r.Trim().Replace('-', ':')).Select(r => r.Contains(":") ? r : r + ":" + r).ToArray();
				return o;
			}

			var security = Get(q, "security");
			// Without an explicit security value, trojan gets TLS and vless gets none.
			if (security == "") security = type == "trojan" ? "tls" : "none";
			if (security == "tls" || security == "reality") {
				var tls = Tls(q, host);
				var fp = Get(q, "fp");
				if (security == "reality") {
					if (Get(q, "pbk") == "") throw new FormatException("REALITY без pbk");
					tls["reality"] = new Dictionary<string, object> { { "enabled", true }, { "public_key", Get(q, "pbk") }, { "short_id", Get(q, "sid") } };
					// When no fingerprint is given, reality falls back to "chrome" so that utls is
					// always set for it.
					if (fp == "") fp = "chrome";
				}
				if (fp != "") tls["utls"] = new Dictionary<string, object> { { "enabled", true }, { "fingerprint", fp } };
				o["tls"] = tls;
			} else if (security != "none") throw new FormatException("security=" + security + " не поддерживается");

			var transport = Transport(q);
			if (transport != null) o["transport"] = transport;
			return o;
		}

		/// <summary>
		/// Returns a dictionary that callers extend afterwards with reality and utls sections.
		/// </summary>
		static Dictionary<string, object> Tls(Dictionary<string, string> q, string host) {
			var tls = new Dictionary<string, object> { { "enabled", true } };
			var sni = Get(q, "sni");
			if (sni == "") sni = Get(q, "peer");   // hysteria2 пишет peer вместо sni
			tls["server_name"] = sni != "" ? sni : host;
			if (Get(q, "alpn") != "") tls["alpn"] = Get(q, "alpn").Split(',');
			// Both values are joined and searched as substrings, so "insecure=0&allowInsecure=1"
			// gives "01" and still turns insecure on.
			var insecure = Get(q, "insecure") + Get(q, "allowInsecure");
			if (insecure.Contains("1") || insecure.Contains("true")) tls["insecure"] = true;
			return tls;
		}

		/// <summary>
		/// Returns null for plain tcp so that Outbound writes no transport key at all.
		/// </summary>
		static Dictionary<string, object> Transport(Dictionary<string, string> q) {
			var type = Get(q, "type");
			var path = Get(q, "path");
			var host = Get(q, "host");
			var t = new Dictionary<string, object>();
			switch (type) {
			case "":
			case "tcp":
			case "raw":
				if (Get(q, "headerType") == "http") throw new FormatException("tcp с HTTP-маскировкой не поддерживается");
				return null;   // tcp без своих параметров — это и есть умолчание transport-а
			case "ws":
				t["type"] = "ws";
				int early;
				var ed = path.IndexOf("?ed=", StringComparison.Ordinal);
				// Early data rides inside the path, e.g. "/ws?ed=2048" gives path "/ws" and
				// max_early_data 2048. A non-numeric tail leaves the path unchanged.
				if (ed >= 0 && int.TryParse(path.Substring(ed + 4), out early)) {
					path = path.Substring(0, ed);
					t["max_early_data"] = early;
					t["early_data_header_name"] = "Sec-WebSocket-Protocol";
				}
				if (host != "") t["headers"] = new Dictionary<string, object> { { "Host", host } };
				break;
			case "grpc":
				t["type"] = "grpc";
				t["service_name"] = Get(q, "serviceName");
				// This early return skips the shared path assignment, so a grpc path is dropped.
				return t;   // остальные параметры grpc (authority, user_agent) sing-box не принимает
			case "http":
			case "h2":
				t["type"] = "http";
				if (host != "") t["host"] = host.Split(',');
				break;
			case "httpupgrade":
			case "xhttp":
				t["type"] = type;
				if (host != "") t["host"] = host;
				if (type == "xhttp" && Get(q, "mode") != "") t["mode"] = Get(q, "mode");
				if (type == "xhttp" && Get(q, "extra") != "") Extra(t, Get(q, "extra"));
				break;
			default:
				throw new FormatException("транспорт " + type + " не поддерживается");
			}
			if (path != "") t["path"] = path;
			return t;
		}

		// Параметры extra записаны в именах xray; у sing-box другие имена.
		static readonly string[] XhttpNames = {
			"headers:headers", "noGRPCHeader:no_grpc_header",
			"xPaddingBytes:x_padding_bytes", "xPaddingObfsMode:x_padding_obfs_mode",
			"xPaddingKey:x_padding_key", "xPaddingHeader:x_padding_header",
			"xPaddingPlacement:x_padding_placement", "xPaddingMethod:x_padding_method",
			"sessionPlacement:session_placement", "sessionKey:session_key",
			"sessionIDPlacement:session_placement", "sessionIDKey:session_key",
			"sessionIDTable:session_table", "sessionIDLength:session_length",
			"seqPlacement:seq_placement", "seqKey:seq_key",
			"uplinkDataPlacement:uplink_data_placement", "uplinkDataKey:uplink_data_key",
			"uplinkChunkSize:uplink_chunk_size", "uplinkHTTPMethod:uplink_http_method",
			"scMaxEachPostBytes:sc_max_each_post_bytes", "scMinPostsIntervalMs:sc_min_posts_interval_ms"
		};
		/// <summary>
		/// These are applied only to the nested "xmux" object of extra, and the result is stored
		/// under transport["xmux"].
		/// </summary>
		static readonly string[] XmuxNames = {
			"maxConcurrency:max_concurrency", "maxConnections:max_connections",
			"cMaxReuseTimes:c_max_reuse_times", "hMaxRequestTimes:h_max_request_times",
			"hMaxReusableSecs:h_max_reusable_secs", "hKeepAlivePeriod:h_keep_alive_period"
		};

		static void Extra(Dictionary<string, object> transport, string json) {
			object raw;
			try { raw = new JavaScriptSerializer().DeserializeObject(json); }
			catch (ArgumentException) { throw new FormatException("повреждён параметр extra"); }
			var e = raw as IDictionary<string, object>;
			// JSON that is valid but not an object, such as an array, leaves the transport
			// unchanged.
			if (e == null) return;

			Rename(e, XhttpNames, transport);
			// session_length is kept only together with session_table.
			if (!transport.ContainsKey("session_table")) transport.Remove("session_length");
			object x;
			var xmux = new Dictionary<string, object>();
			if (e.TryGetValue("xmux", out x) && x is IDictionary<string, object>)
				Rename((IDictionary<string, object>)x, XmuxNames, xmux);
			if (xmux.Count > 0) transport["xmux"] = xmux;
		}

		static void Rename(IDictionary<string, object> source, string[] names, Dictionary<string, object> target) {
			// Each entry is "xrayName:singboxName". Two xray names can map to one target, such as
			// sessionPlacement and sessionIDPlacement, and the later array entry wins when both
			// are present.
			foreach (var pair in names.Select(n => n.Split(':'))) {
				object value;
				// The object overload of Equals skips empty strings; null values are skipped too.
				if (source.TryGetValue(pair[0], out value) && value != null && !string.Equals("", value))
					target[pair[1]] = value;
			}
		}

		static Dictionary<string, string> Query(string query) {
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Pairs without "=" or with an empty key are ignored, and a repeated key keeps its
			// last value. Keys are not unescaped.
			foreach (var pair in query.TrimStart('?').Split('&')) {
				var i = pair.IndexOf('=');
				if (i > 0) d[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1));
			}
			return d;
		}
		static string Get(Dictionary<string, string> d, string key) {
			string v;
			return d.TryGetValue(key, out v) ? v : "";
		}

		// Ответ подписки — либо список ссылок построчно, либо этот же список в base64.
		public static List<string> FromSubscription(string text) {
			text = text.Trim();
			// A response that opens like JSON goes to Profile.Split instead of link parsing.
			if (text.StartsWith("{") || text.StartsWith("[")) return Profile.Split(text);
			if (!text.Contains("://")) {
				// The URL-safe alphabet is mapped to standard base64 and the text is padded to a
				// multiple of four, e.g. 10 characters get (4 - 2) % 4 = 2 "=" signs and 8 get
				// none.
				var s = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
				s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
				// Text that cannot be decoded yields an empty list instead of an exception.
				try { text = Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
				catch (FormatException) { return new List<string>(); }
			}
			// Only lines containing "://" survive, so blank lines and notes between links are
			// dropped.
			return text.Split(new[] { '\r', '\n' }).Select(l => l.Trim()).Where(l => l.Contains("://")).ToList();
		}
	}
}
