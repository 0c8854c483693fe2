/*
 * Turns JSON subscription answers into servers. Split cuts a document into one compact JSON string
 * per config, and Parse reads one config: the first vless or trojan outbound becomes a plain
 * server, while a config with a balancer becomes a balancer-type server holding a Profile. For
 * such a server, Outbounds and Rules give the sing-box outbounds and route rules under the
 * server's name. The Obj, List and Str helpers return empty values for missing or mistyped keys,
 * so absent fields do not throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace TalvaVio {
	// Подписка может ответить JSON-ом: конфиг Xray или массив конфигов (remarks, outbounds, routing).
	// Конфиг без балансера — обычный сервер из первого outbound-а vless/trojan; с балансером —
	// профиль: серверы балансера и правила маршрутизации конфига.
	public class Profile {
		/// <summary>
		/// Kept in the order of the config's outbounds. The first member supplies the server's
		/// Address.
		/// </summary>
		readonly List<KeyValuePair<string, Dictionary<string, object>>> members;   // тег Xray → outbound sing-box
		/// <summary>
		/// Holds every tagged outbound, including freedom and blackhole, so Rule can turn an
		/// outboundTag into direct or reject.
		/// </summary>
		readonly Dictionary<string, string> kinds;   // тег Xray → протокол
		readonly string balancer;
		readonly object[] rules;

		Profile(List<KeyValuePair<string, Dictionary<string, object>>> members, Dictionary<string, string> kinds, string balancer, object[] rules) {
			this.members = members;
			this.kinds = kinds;
			this.balancer = balancer;
			this.rules = rules;
		}

		// Каждый конфиг документа — одной строкой компактного JSON; непонятный документ — пустой список.
		public static List<string> Split(string text) {
			var doc = Json(text);
			// A lone object is treated as a one-item array. Non-object items, and a document that
			// failed to parse (null), produce nothing.
			var configs = doc as object[] ?? new[] { doc };
			return configs.OfType<IDictionary<string, object>>().Select(c => Serializer().Serialize(c)).ToList();
		}

		public static bool IsLink(string link) {
			// JSON configs are told apart from URL-style links by a leading '{'.
			return link.TrimStart().StartsWith("{");
		}

		public static bool IsBalancer(string link) {
			var config = IsLink(link) ? Json(link) as IDictionary<string, object> : null;
			return config != null && List(Obj(config, "routing"), "balancers").Length > 0;
		}

		public static Server Parse(string link) {
			var config = Json(link) as IDictionary<string, object>;
			if (config == null) throw new FormatException("повреждённый профиль");
			var proxies = new List<KeyValuePair<string, Dictionary<string, object>>>();
			var kinds = new Dictionary<string, string>();
			// An outbound without a tag is still parsed, under the key "", but it cannot be
			// matched by a rule.
			foreach (var o in List(config, "outbounds").OfType<IDictionary<string, object>>()) {
				var protocol = Str(o, "protocol");
				if (Str(o, "tag") != "") kinds[Str(o, "tag")] = protocol;
				if (protocol == "vless" || protocol == "trojan")
					proxies.Add(new KeyValuePair<string, Dictionary<string, object>>(Str(o, "tag"), Outbound(protocol, o)));
			}
			if (proxies.Count == 0) throw new FormatException("в профиле нет серверов vless или trojan");
			var routing = Obj(config, "routing");
			// Only the first balancer is used.
			var balancer = List(routing, "balancers").OfType<IDictionary<string, object>>().FirstOrDefault();
			var name = Str(config, "remarks");
			if (balancer == null) {
				var o = proxies[0].Value;
				// Without a balancer, the remarks name, or else host:port, names a server built
				// from the first vless or trojan outbound.
				return new Server { Link = link, Name = name != "" ? name : Address(o), Type = (string)o["type"], Address = Address(o), Outbound = o };
			}
			// Балансер Xray берёт outbound-ы, теги которых начинаются с одной из строк selector.
			var prefixes = List(balancer, "selector").OfType<string>().ToArray();
			// Example: selector ["proxy"] picks the tags "proxy-1" and "proxy-2" but not "direct".
			// The match is ordinal and case-sensitive.
			var members = proxies.Where(p => prefixes.Any(x => p.Key.StartsWith(x, StringComparison.Ordinal))).ToList();
			if (members.Count == 0) throw new FormatException("у балансера профиля нет серверов");
			var first = Address(members[0].Value);
			return new Server {
				Link = link, Name = name != "" ? name : first, Type = "balancer", Address = first,
				Profile = new Profile(members, kinds, Str(balancer, "tag"), List(routing, "rules"))
			};
		}

		// urltest с именем сервера над серверами балансера, затем сами серверы: "имя/тег Xray".
		public List<object> Outbounds(string name) {
			// Example: for name "X" with members "a" and "b", the result is urltest "X" over "X/a"
			// and "X/b", then the outbounds "X/a" and "X/b".
			var list = new List<object> {
				new Dictionary<string, object> { { "type", "urltest" }, { "tag", name }, { "outbounds", members.Select(m => name + "/" + m.Key).ToArray() } }
			};
			foreach (var m in members) {
				// The member is copied so that setting its tag does not change the stored
				// outbound.
				var o = new Dictionary<string, object>(m.Value);
				o["tag"] = name + "/" + m.Key;
				list.Add(o);
			}
			return list;
		}

		public List<Dictionary<string, object>> Rules(string name) {
			return rules.OfType<IDictionary<string, object>>().Select(r => Rule(r, name)).Where(r => r != null).ToList();
		}

		// Правило, в котором есть хоть что-то непереводимое (geosite:, geoip:, ext:, regexp:, другие
		// ключи), пропускается целиком: его часть совпала бы с большим, чем задумано.
		Dictionary<string, object> Rule(IDictionary<string, object> rule, string name) {
			var r = new Dictionary<string, object>();
			foreach (var pair in rule) {
				var values = Values(pair.Value);
				switch (pair.Key) {
				case "type":
					break;
				case "domain":
					foreach (var v in values) {
						var colon = v.IndexOf(':');
						// "domain:" maps to domain_suffix, "full:" to domain, and "keyword:" or a
						// string without a colon to domain_keyword. With no colon, colon is -1, so
						// Substring(0) keeps the whole string. Any other prefix, such as geosite:,
						// drops the rule.
						var kind = colon < 0 ? "" : v.Substring(0, colon);
						// простая строка в Xray совпадает с любой частью домена
						var key = kind == "domain" ? "domain_suffix" : kind == "full" ? "domain" : kind == "keyword" || kind == "" ? "domain_keyword" : null;
						if (key == null) return null;
						Add(r, key, v.Substring(colon + 1));
					}
					break;
				case "ip":
					foreach (var v in values) {
						// A bare address gets /128 when it contains ':' and /32 otherwise. The
						// rule is dropped if Lists.IsNetwork rejects the result.
						var net = v.Contains("/") ? v : v + (v.Contains(":") ? "/128" : "/32");
						if (!Lists.IsNetwork(net)) return null;
						Add(r, "ip_cidr", net);
					}
					break;
				case "protocol":
					foreach (var v in values) Add(r, "protocol", v);
					break;
				case "port":
					// "53,443,1000-2000": отдельные порты и диапазоны
					foreach (var v in values.SelectMany(p => p.Split(',')).Select(p => p.Trim())) {
						int port;
						// Example: "1000-2000" becomes port_range "1000:2000". A piece that is
						// neither a range nor a number drops the rule.
						if (v.Contains("-")) Add(r, "port_range", v.Replace('-', ':'));
						else if (int.TryParse(v, out port)) Add(r, "port", port);
						else return null;
					}
					break;
				case "outboundTag":
					string protocol;
					var tag = values.FirstOrDefault() ?? "";
					if (!kinds.TryGetValue(tag, out protocol)) return null;
					// freedom becomes direct and blackhole becomes a reject action. A balancer
					// member becomes its prefixed tag, and any other outbound drops the rule.
					if (protocol == "freedom") r["outbound"] = "direct";
					else if (protocol == "blackhole") r["action"] = "reject";
					else if (members.Any(m => m.Key == tag)) r["outbound"] = name + "/" + tag;
					else return null;
					break;
				case "balancerTag":
					// Only this profile's own balancer can be a target. It maps to the urltest
					// named after the server.
					if (values.FirstOrDefault() != balancer) return null;
					r["outbound"] = name;
					break;
				default:
					return null;
				}
			}
			// правило без условий или без цели не переводится
			return r.Count > 1 && (r.ContainsKey("outbound") || r.ContainsKey("action")) ? r : null;
		}

		/// <summary>
		/// Each key collects its values in one list, so repeated values of the same kind end up in
		/// one condition.
		/// </summary>
		static void Add(Dictionary<string, object> rule, string key, object value) {
			object list;
			if (!rule.TryGetValue(key, out list)) rule[key] = list = new List<object>();
			((List<object>)list).Add(value);
		}

		// outbound Xray (vless, trojan) — в параметры ссылки, которые собирает Links.Outbound.
		static Dictionary<string, object> Outbound(string protocol, IDictionary<string, object> o) {
			var settings = Obj(o, "settings");
			// vless reads settings.vnext and trojan reads settings.servers, using only the first
			// entry of each.
			var server = List(settings, protocol == "vless" ? "vnext" : "servers").OfType<IDictionary<string, object>>().FirstOrDefault() ?? new Dictionary<string, object>();
			var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string secret;
			if (protocol == "vless") {
				var user = List(server, "users").OfType<IDictionary<string, object>>().FirstOrDefault() ?? new Dictionary<string, object>();
				secret = Str(user, "id");
				q["flow"] = Str(user, "flow");
				q["encryption"] = Str(user, "encryption");
			} else secret = Str(server, "password");
			int port;
			// A missing secret or address, or a port that is not an integer, rejects the whole
			// profile.
			if (secret == "" || Str(server, "address") == "" || !int.TryParse(Str(server, "port"), out port))
				throw new FormatException("в профиле неполный сервер " + Str(o, "tag"));

			var stream = Obj(o, "streamSettings");
			var network = Str(stream, "network");
			var security = Str(stream, "security");
			// без security в Xray соединение открытое, и у trojan тоже
			q["security"] = security != "" ? security : "none";
			// The reality keys are read from realitySettings. Every other security reads
			// tlsSettings.
			var tls = Obj(stream, security == "reality" ? "realitySettings" : "tlsSettings");
			q["sni"] = Str(tls, "serverName");
			q["fp"] = Str(tls, "fingerprint");
			q["pbk"] = Str(tls, "publicKey");
			q["sid"] = Str(tls, "shortId");
			q["alpn"] = string.Join(",", Values(tls.ContainsKey("alpn") ? tls["alpn"] : null));
			// Only the JSON boolean true counts. The string "true" does not.
			if (true.Equals(tls.ContainsKey("allowInsecure") ? tls["allowInsecure"] : null)) q["allowInsecure"] = "1";

			q["type"] = network;
			// Example: network "ws" reads wsSettings. An empty network reads "Settings", which is
			// normally absent and so gives empty values.
			var t = Obj(stream, network + "Settings");   // wsSettings, grpcSettings, httpupgradeSettings, xhttpSettings
			q["path"] = Str(t, "path");
			// When there is no host field, the Host header is used.
			q["host"] = Str(t, "host") != "" ? Str(t, "host") : Str(Obj(t, "headers"), "Host");
			q["serviceName"] = Str(t, "serviceName");
			q["mode"] = Str(t, "mode");
			q["headerType"] = Str(Obj(t, "header"), "type");
			// extra is passed on as a JSON string.
			if (t.ContainsKey("extra")) q["extra"] = Serializer().Serialize(t["extra"]);
			return Links.Outbound(protocol, secret, Str(server, "address"), port, q);
		}

		static string Address(Dictionary<string, object> o) {
			// IPv6 hosts are bracketed, for example "::1" with port 443 gives "[::1]:443".
			var host = (string)o["server"];
			return (host.Contains(":") ? "[" + host + "]" : host) + ":" + o["server_port"];
		}

		static JavaScriptSerializer Serializer() {
			// в профиле бывают длинные списки правил
			return new JavaScriptSerializer { MaxJsonLength = 20 * 1024 * 1024 };
		}

		static object Json(string text) {
			// Malformed JSON gives null instead of an exception. Callers treat null as not a
			// config.
			try { return Serializer().DeserializeObject(text); }
			catch (ArgumentException) { return null; }
			catch (InvalidOperationException) { return null; }
		}

		static IDictionary<string, object> Obj(IDictionary<string, object> o, string key) {
			object v;
			return o.TryGetValue(key, out v) && v is IDictionary<string, object> ? (IDictionary<string, object>)v : new Dictionary<string, object>();
		}

		static object[] List(IDictionary<string, object> o, string key) {
			object v;
			return o.TryGetValue(key, out v) && v is object[] ? (object[])v : new object[0];
		}

		static string Str(IDictionary<string, object> o, string key) {
			object v;
			return o.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
		}

		// Одно значение или массив — списком строк.
		static List<string> Values(object value) {
			// null gives an empty list, a single value a one-item list, and an array each of its
			// items as a string.
			var list = value as object[] ?? (value == null ? new object[0] : new[] { value });
			return list.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).ToList();
		}
	}
}
