using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace TalvaVio {
	public static class Config {
		public const string Group = "proxy";

		// Собирает полный конфигурационный файл sing-box.
		public static string Build(IList<Server> servers, string selected, int proxyPort, int apiPort, string secret, Routing routing = null) {
			if (servers.Count == 0) throw new InvalidOperationException("список серверов пуст");
			// Server names double as outbound tags, so they must be unique. Store keeps them
			// unique and reserves the built-in tags.
			var names = servers.Select(s => s.Name).ToArray();
			var outbounds = new List<object> {
				new Dictionary<string, object> { { "type", "selector" }, { "tag", Group }, { "outbounds", names }, { "default", names.Contains(selected) ? selected : names[0] }, { "interrupt_exist_connections", true } }
			};
			foreach (var s in servers)
				if (s.Profile != null) outbounds.AddRange(s.Profile.Outbounds(s.Name));
				else {
					// The outbound is copied before the tag is added, so the server's stored
					// outbound is left unchanged.
					var o = new Dictionary<string, object>(s.Outbound);
					o["tag"] = s.Name;
					outbounds.Add(o);
				}
			outbounds.Add(new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } });

			var selective = routing != null && routing.Selective;
			// This falls back the same way as the selector default, so the profile rules follow
			// the server actually in use.
			var server = servers.FirstOrDefault(s => s.Name == selected) ?? servers[0];
			// Приватные адреса в любом режиме идут напрямую: так программа за NAT, режим
			// "Весь трафик" и панели подписок на своем компьютере работают как положено.
			var rules = new List<object> { new Dictionary<string, object> { { "ip_is_private", true }, { "outbound", "direct" } } };
			var rs = new List<object>();
			if (routing != null) Lists.Apply(routing, rules, rs);
			// По правилам профиля идут только в режиме "Весь трафик": в избирательном их не видно,
			// и обычный сайт завернулся бы в туннель непонятно почему.
			if (!selective && server.Profile != null) rules.AddRange(server.Profile.Rules(server.Name));
			// Sniffing is needed whenever rules match on protocol or on domain sets, and in
			// selective mode. The sniff action is put first so it runs before any matching rule.
			if (selective || rs.Count > 0 || rules.Cast<Dictionary<string, object>>().Any(r => r.ContainsKey("protocol")))
				rules.Insert(0, new Dictionary<string, object> { { "action", "sniff" } });   // определяет трафик по содержимому

			var config = new Dictionary<string, object> {
				{ "log", new Dictionary<string, object> { { "level", "warn" } } },
				{ "dns", new Dictionary<string, object> { { "servers", new object[] { new Dictionary<string, object> { { "type", "local" }, { "tag", "local" } } } } } },
				{ "inbounds", new object[] {
					// mixed понимает и SOCKS5, и HTTP — системному прокси нужен HTTP, его почти везде умеют
					new Dictionary<string, object> { { "type", "mixed" }, { "tag", "in" }, { "listen", "127.0.0.1" }, { "listen_port", proxyPort } }
				} },
				{ "outbounds", outbounds },
				{ "route", new Dictionary<string, object> {
					{ "rules", rules }, { "rule_set", rs },
					{ "final", selective ? "direct" : Group }, { "default_domain_resolver", "local" }
				} },
				{ "experimental", new Dictionary<string, object> { { "clash_api", new Dictionary<string, object> { { "external_controller", "127.0.0.1:" + apiPort }, { "secret", secret } } } }
			}};
			// данные правил могут превысить стандартный лимит сериализатора
			return new JavaScriptSerializer { MaxJsonLength = 20 * 1024 * 1024 }.Serialize(config);
		}
	}
}
