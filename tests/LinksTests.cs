/*
 * Checks how Links turns share links into outbound dictionaries, by comparing their JSON form, and
 * how subscription text and Names behave. Accepted links are paired with the exact output
 * expected; rejected ones must throw FormatException, sometimes with a set message.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace TalvaVio.Tests {
	public class LinksTests {
		/// <summary>
		/// Serializes the parsed outbound, so field order and every default show up in one string.
		/// </summary>
		static string Outbound(string link) {
			return new JavaScriptSerializer().Serialize(Links.Parse(link).Outbound);
		}

		[Fact]
		public void SecurityDefaultsFollowTheProtocol() {
			// A trojan link without a port gets 443 and TLS with the host as server name, and %20
			// in the user part is decoded.
			Assert.Equal(@"{""type"":""trojan"",""server"":""t.example"",""server_port"":443,""password"":""p w"",""tls"":{""enabled"":true,""server_name"":""t.example""}}", Outbound("trojan://p%20w@t.example"));
			// An explicit port is kept; with encryption=none and no security, vless gets no tls
			// block and no encryption field.
			Assert.Equal(@"{""type"":""vless"",""server"":""v.example"",""server_port"":80,""uuid"":""u""}", Outbound("vless://u@v.example:80?encryption=none"));
			// REALITY always gets a fingerprint, and cannot work without the public key
			Assert.Contains(@"""utls"":{""enabled"":true,""fingerprint"":""chrome""}", Outbound("vless://u@v.example?security=reality&pbk=K"));
			Assert.Equal("REALITY без pbk", Assert.Throws<FormatException>(() => Links.Parse("vless://u@v.example?security=reality")).Message);
			// An unknown security value, a vless link without a user and the vmess scheme are all
			// rejected.
			Assert.Throws<FormatException>(() => Links.Parse("vless://u@v.example?security=xtls"));
			Assert.Throws<FormatException>(() => Links.Parse("vless://v.example:443"));
			Assert.Throws<FormatException>(() => Links.Parse("vmess://u@v.example"));
		}

		[Fact]
		public void Hysteria2AliasPortsAndIpv6() {
			// hy2 is taken as hysteria2: peer becomes the server name, insecure=1 sets insecure,
			// the IPv6 host is lowercased and bracketed only in the name, and each mport item
			// becomes a from:to range, a lone 443 giving 443:443.
			var hy = Links.Parse("hy2://pass@[2001:DB8::1]:8443?peer=h.example&obfs=salamander&obfs-password=o&mport=20000-30000,443&insecure=1");
			Assert.Equal("hysteria2", hy.Type);
			Assert.Equal("[2001:db8::1]:8443", hy.Name);
			Assert.Equal(@"{""type"":""hysteria2"",""server"":""2001:db8::1"",""server_port"":8443,""password"":""pass"",""tls"":{""enabled"":true,""server_name"":""h.example"",""insecure"":true},""obfs"":{""type"":""salamander"",""password"":""o""},""server_ports"":[""20000:30000"",""443:443""]}",
				new JavaScriptSerializer().Serialize(hy.Outbound));
		}

		[Fact]
		public void Transports() {
			// ed=2048 in the ws path is moved into max_early_data with the Sec-WebSocket-Protocol
			// header name, leaving path /ws, and host goes into headers.
			Assert.Contains(@"""transport"":{""type"":""ws"",""max_early_data"":2048,""early_data_header_name"":""Sec-WebSocket-Protocol"",""headers"":{""Host"":""w.example""},""path"":""/ws""}",
				Outbound("vless://u@v.example?type=ws&path=%2Fws%3Fed%3D2048&host=w.example"));
			// grpc takes serviceName and ignores path.
			Assert.Contains(@"""transport"":{""type"":""grpc"",""service_name"":""svc""}", Outbound("vless://u@v.example?type=grpc&serviceName=svc&path=/ignored"));
			// Keys from extra are renamed to snake case; sessionIDLength and the empty
			// noGRPCHeader do not appear in the result.
			Assert.Contains(@"""transport"":{""type"":""xhttp"",""mode"":""auto"",""x_padding_bytes"":""1-2"",""xmux"":{""max_connections"":4},""path"":""/x""}",
				Outbound("vless://u@v.example?type=xhttp&mode=auto&path=/x&extra=" + Uri.EscapeDataString(@"{""xPaddingBytes"":""1-2"",""sessionIDLength"":8,""noGRPCHeader"":"""",""xmux"":{""maxConnections"":4}}")));
			// Malformed extra JSON gets its own message.
			Assert.Equal("повреждён параметр extra", Assert.Throws<FormatException>(() => Links.Parse("vless://u@v.example?type=xhttp&extra=%7B%22a%22%3A%7D")).Message);
			// An HTTP header type on tcp and the kcp transport are refused.
			Assert.Throws<FormatException>(() => Links.Parse("vless://u@v.example?type=tcp&headerType=http"));
			Assert.Throws<FormatException>(() => Links.Parse("vless://u@v.example?type=kcp"));
		}

		[Fact]
		public void SubscriptionTextIsLinesOrBase64() {
			// Blank lines and text that is not a link are skipped, and the spaces around links are
			// trimmed.
			var lines = "trojan://a@a.example#A\r\n\r\n  vless://b@b.example#B  \nnot a link";
			Assert.Equal(new[] { "trojan://a@a.example#A", "vless://b@b.example#B" }, Links.FromSubscription(lines));
			var urlSafe = Convert.ToBase64String(Encoding.UTF8.GetBytes(lines + "?>?")).Replace('+', '-').Replace('/', '_').TrimEnd('=');
			// The same text as unpadded URL-safe base64, with a line break inserted, still yields
			// both links.
			Assert.Equal(2, Links.FromSubscription(urlSafe.Insert(8, "\n")).Count);
			// Text that is neither links nor base64 gives an empty list rather than an error.
			Assert.Empty(Links.FromSubscription("@@@not base64"));
		}

		[Fact]
		public void NamesKeysFlagsAndPingOrder() {
			// An empty URL is keyed as manual; other URLs give 16-character keys that differ
			// between URLs.
			Assert.Equal("manual", Names.Key(""));
			Assert.Equal(16, Names.Key("https://sub.example/a").Length);
			Assert.NotEqual(Names.Key("https://sub.example/a"), Names.Key("https://sub.example/b"));
			string country;
			// A leading flag is cut off with its following spaces, and its letters come back as
			// the country code; a name made only of flags stays whole and reports the first flag;
			// no flag gives an empty code.
			Assert.Equal("DE-1 Франкфурт", Names.Split("🇩🇪  DE-1 Франкфурт", out country));
			Assert.Equal("DE", country);
			Assert.Equal("🇫🇮🇪🇪", Names.Split("🇫🇮🇪🇪", out country));
			Assert.Equal("FI", country);
			Assert.Equal("NL", Names.Split("NL", out country));
			Assert.Equal("", country);
			// PingOrder puts measured times first, by number, then no answer, then empty.
			Assert.Equal(new[] { "12 мс", "80 мс", "нет ответа", "" }, new[] { "нет ответа", "", "80 мс", "12 мс" }.OrderBy(Names.PingOrder));
		}
	}
}
