/*
 * Checks JSON profiles given as a subscription: an array of profiles, each with remarks, outbounds
 * and optional routing. Vless and Trojan are single proxy outbounds reused in Document. The second
 * profile adds a balancer that picks outbounds by the proxy- prefix, and routing rules of several
 * kinds. The tests check what Store keeps and how Config.Build turns a balancer into a urltest
 * with translated rules. They also check that a single outbound converts to the same dictionary as
 * the equivalent link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace TalvaVio.Tests {
	public class ProfileTests {
		const string Vless = @"{""tag"":""proxy-de"",""protocol"":""vless"",""settings"":{""vnext"":[{""address"":""de.example"",""port"":443,""users"":[{""id"":""uuid-de"",""flow"":""xtls-rprx-vision"",""encryption"":""none""}]}]},
			""streamSettings"":{""network"":""tcp"",""security"":""reality"",""realitySettings"":{""serverName"":""www.example.com"",""publicKey"":""PBK"",""shortId"":""ab"",""fingerprint"":""firefox""}}}";
		const string Trojan = @"{""tag"":""proxy-nl"",""protocol"":""trojan"",""settings"":{""servers"":[{""address"":""nl.example"",""port"":8443,""password"":""pw""}]},
			""streamSettings"":{""network"":""xhttp"",""security"":""tls"",""tlsSettings"":{""serverName"":""cdn.example"",""alpn"":[""h2""],""allowInsecure"":true},
			""xhttpSettings"":{""path"":""/x"",""host"":""cdn.example"",""mode"":""packet-up"",""extra"":{""xPaddingBytes"":""100-1000"",""xmux"":{""maxConcurrency"":""16-32""}}}}}";
		/// <summary>
		/// The first profile has one proxy and a direct outbound; the second has two proxies
		/// matched by the balancer, an outbound named other, block and direct, plus rules with
		/// domain prefixes, IP and port lists, a protocol, a geosite entry, a network-only balancer
		/// rule and a rule to other.
		/// </summary>
		const string Document = @"[
			{""remarks"":""Один"",""outbounds"":[" + Vless + @",{""tag"":""direct"",""protocol"":""freedom""}]},
			{""remarks"":""Баланс"",""outbounds"":[" + Vless + "," + Trojan + @",{""tag"":""other"",""protocol"":""vless"",""settings"":{""vnext"":[{""address"":""o.example"",""port"":1,""users"":[{""id"":""u""}]}]}},
				{""tag"":""direct"",""protocol"":""freedom""},{""tag"":""block"",""protocol"":""blackhole""}],
			 ""routing"":{""balancers"":[{""tag"":""auto"",""selector"":[""proxy-""]}],""rules"":[
				{""type"":""field"",""domain"":[""domain:ru"",""full:ya.example"",""keyword:vk"",""mail""],""outboundTag"":""direct""},
				{""type"":""field"",""ip"":[""10.0.0.0/8"",""1.1.1.1""],""port"":""53,1000-2000"",""outboundTag"":""proxy-nl""},
				{""type"":""field"",""protocol"":[""bittorrent""],""outboundTag"":""block""},
				{""type"":""field"",""domain"":[""geosite:ads"",""domain:ok.example""],""outboundTag"":""block""},
				{""type"":""field"",""network"":""tcp,udp"",""balancerTag"":""auto""},
				{""type"":""field"",""domain"":[""domain:a.example""],""outboundTag"":""other""},
				{""type"":""field"",""port"":443,""balancerTag"":""auto""}]}}]";

		static Dictionary<string, object> Json(string text) {
			return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
		}

		static string Serialize(object o) {
			return new JavaScriptSerializer().Serialize(o);
		}

		[Fact]
		public void BalancerSubscriptionBuildsUrltestWithItsRulesInAllTrafficModeOnly() {
			var file = Path.Combine(Folder.New(), "servers");
			// Each profile in the array becomes one link.
			var links = Links.FromSubscription(Document);
			Assert.Equal(2, links.Count);
			var store = new Store(file);
			// Import reports nothing here, and both profiles are stored in order.
			Assert.Empty(store.Import("https://sub.example/json", links));
			var plain = store.Servers[0];
			var balancer = store.Servers[1];
			Assert.Equal("Один", plain.Name);
			// A profile with one proxy is kept as a plain server without Profile, named from
			// remarks, with the proxy's host and port as address.
			Assert.Null(plain.Profile);
			Assert.Equal("de.example:443", plain.Address);
			Assert.Equal("Баланс", balancer.Name);

			var config = Json(Config.Build(store.Servers, "Баланс", 20000, 20001, "s", new Routing()));
			var outbounds = ((object[])config["outbounds"]).Cast<Dictionary<string, object>>().ToList();
			// The balancer's proxies get tags with the profile name and a slash in front; other,
			// which the proxy- prefix does not match, is left out, as are block and the profile's
			// own direct.
			Assert.Equal(new[] { "proxy", "Один", "Баланс", "Баланс/proxy-de", "Баланс/proxy-nl", "direct" }, outbounds.Select(o => o["tag"]));
			Assert.Equal("urltest", outbounds[2]["type"]);
			Assert.Equal(new object[] { "Баланс/proxy-de", "Баланс/proxy-nl" }, outbounds[2]["outbounds"]);
			var route = (Dictionary<string, object>)config["route"];
			// domain: becomes domain_suffix, full: becomes domain, keyword: and bare values become
			// domain_keyword, a bare IP gets /32, and the port list splits into port and a colon
			// range; block becomes a reject action, the balancer tag maps to the urltest, and the
			// geosite rule, the network-only rule and the rule to other are dropped.
			Assert.Equal(new[] {
				@"{""action"":""sniff""}",
				@"{""ip_is_private"":true,""outbound"":""direct""}",
				@"{""domain_suffix"":[""ru""],""domain"":[""ya.example""],""domain_keyword"":[""vk"",""mail""],""outbound"":""direct""}",
				@"{""ip_cidr"":[""10.0.0.0/8"",""1.1.1.1/32""],""port"":[53],""port_range"":[""1000:2000""],""outbound"":""Баланс/proxy-nl""}",
				@"{""protocol"":[""bittorrent""],""action"":""reject""}",
				@"{""port"":[443],""outbound"":""Баланс""}" }, ((object[])route["rules"]).Select(Serialize));

			var selective = Json(Config.Build(store.Servers, "Баланс", 20000, 20001, "s", new Routing { Selective = true }));
			// In selective mode only the sniff and private-address rules remain; none of the
			// profile's rules are added.
			Assert.Equal(2, ((object[])((Dictionary<string, object>)selective["route"])["rules"]).Length);
			var other = Json(Config.Build(store.Servers, "Один", 20000, 20001, "s", new Routing()));
			// With the plain server chosen, the balancer's rules are left out as well.
			Assert.Single((object[])((Dictionary<string, object>)other["route"])["rules"]);

			// a balancer lives until the program exits: it comes back with the next refresh
			Assert.Equal(new[] { "Один" }, new Store(file).Servers.Select(s => s.Name));
		}

		[Fact]
		public void XrayOutboundsBecomeTheSameOutboundsAsLinks() {
			// Converting an outbound object gives the same dictionary as the equivalent share
			// link; without remarks the name is host:port.
			var de = Profile.Parse(@"{""outbounds"":[" + Vless + "]}");
			Assert.Equal("de.example:443", de.Name);
			Assert.Equal(Serialize(Links.Parse("vless://uuid-de@de.example:443?flow=xtls-rprx-vision&encryption=none&security=reality&sni=www.example.com&pbk=PBK&sid=ab&fp=firefox").Outbound), Serialize(de.Outbound));
			var nl = Profile.Parse(@"{""outbounds"":[" + Trojan + "]}");
			Assert.Equal(Serialize(Links.Parse("trojan://pw@nl.example:8443?security=tls&sni=cdn.example&alpn=h2&allowInsecure=1&type=xhttp&path=%2Fx&host=cdn.example&mode=packet-up&extra=" +
				Uri.EscapeDataString(@"{""xPaddingBytes"":""100-1000"",""xmux"":{""maxConcurrency"":""16-32""}}")).Outbound), Serialize(nl.Outbound));

			// A profile without a proxy outbound, a trojan server without password and text that
			// is not JSON are format errors, while broken JSON in a subscription yields no links
			// and IsBalancer returns false instead of throwing.
			Assert.Throws<FormatException>(() => Links.Parse(@"{""remarks"":""x"",""outbounds"":[{""protocol"":""freedom""}]}"));
			Assert.Throws<FormatException>(() => Links.Parse(@"{""outbounds"":[{""protocol"":""trojan"",""settings"":{""servers"":[{""address"":""a.example"",""port"":443}]}}]}"));
			Assert.Throws<FormatException>(() => Links.Parse("{not json"));
			Assert.Empty(Links.FromSubscription("[{broken"));
			Assert.False(Profile.IsBalancer("{broken"));
		}
	}
}
