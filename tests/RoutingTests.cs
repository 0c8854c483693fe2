/*
 * Tests rule-list handling: converting a user's own list text, or a rule set that starts with a
 * marker, into version-1 rule JSON through a core executable unpacked into a fresh folder. They
 * also cover reading a title comment from a list, choosing which lists a routing setting needs,
 * and normalizing a single typed entry to a domain or network. The last test turns list files on
 * disk plus hand-typed entries into routing rules and rule-set entries. Each test makes its own
 * folder, so files from one test never reach another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace TalvaVio.Tests {
	public class RoutingTests {
		[Fact]
		public void OwnListsAreConvertedThroughTheCarriedCore() {
			var folder = Folder.New();
			var core = CoreTests.Unpack(Path.Combine(folder, "sing-box.exe"));
			// Convert gets the core only through this delegate; the check that no tmp-* files
			// remain afterwards shows that the work files are removed.
			Func<byte[], string> decompile = data => CustomRules.Decompile(core, folder, data);

			var text = Encoding.UTF8.GetBytes("# NAME: Мой список\n||ads.example^\nDOMAIN,full.example\n0.0.0.0 host.example\n10.0.0.0/8\nkeyword:tube\n");
			Assert.Equal(@"{""version"":1,""rules"":[{""domain_suffix"":[""ads.example""]},{""domain"":[""full.example"",""host.example""]},{""domain_keyword"":[""tube""]},{""ip_cidr"":[""10.0.0.0/8""]}]}",
				Encoding.UTF8.GetString(CustomRules.Convert(text, decompile)));
			Assert.Equal("Мой список", CustomRules.Title(text));

			var source = @"{""version"":2,""rules"":[{""domain_suffix"":[""a.example""]},{""process_name"":[""x""],""domain"":[""b.example""]}]}";
			// Prefixing the marker makes Convert treat the input as a rule set; the expected
			// result keeps only the first rule, drops the one that also matches on process_name,
			// and writes version 1.
			var srs = Encoding.ASCII.GetBytes("SRS\u0003").Concat(Encoding.UTF8.GetBytes(source)).ToArray();
			Assert.Equal(@"{""version"":1,""rules"":[{""domain_suffix"":[""a.example""]}]}", Encoding.UTF8.GetString(CustomRules.Convert(srs, decompile)));
			Assert.Empty(Directory.GetFiles(folder, "tmp-*"));

			var damaged = Encoding.ASCII.GetBytes("SRS\u0003\u0001\u0002garbage");
			// Each failure is a FormatException with user-facing text: a damaged rule set, an HTML
			// page where a list was expected (a leading newline does not hide it), raw binary
			// bytes, and a list that holds only a comment.
			Assert.Equal("Повреждённый файл .srs.", Assert.Throws<FormatException>(() => CustomRules.Convert(damaged, decompile)).Message);
			Assert.StartsWith("По ссылке веб-страница", Assert.Throws<FormatException>(() => CustomRules.Convert(Encoding.UTF8.GetBytes("\n<!DOCTYPE html><html>"), decompile)).Message);
			Assert.Throws<FormatException>(() => CustomRules.Convert(new byte[] { 1, 0, 2 }, decompile));
			Assert.Throws<FormatException>(() => CustomRules.Convert(Encoding.UTF8.GetBytes("# только комментарий"), decompile));
		}

		[Fact]
		public void TitleIsAMarkedCommentNearTheTop() {
			// A title needs a "#" or "!" marker, the key matches case-insensitively, surrounding
			// spaces are trimmed, and it is searched only near the top: after 30 entry lines it is
			// no longer found.
			Assert.Null(CustomRules.Title(Encoding.UTF8.GetBytes("NAME: без знака\nexample.com")));
			Assert.Equal("Список", CustomRules.Title(Encoding.UTF8.GetBytes("example.com\n! Name:  Список ")));
			Assert.Null(CustomRules.Title(Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("a.example\n", 30)) + "# NAME: поздно")));
		}

		[Fact]
		public void NeededListsFollowTheMode() {
			// The name comes from the last path segment, with percent-escapes decoded and the
			// extension dropped; a plain http address is rejected below.
			var custom = CustomList.Create("https://lists.example/path/My%20list.txt");
			Assert.Equal("My list", custom.Name);
			var other = CustomList.Create("https://lists.example/");
			var r = new Routing { Selective = true, Lists = { "youtube", "telegram", "github", custom.Id }, Custom = { custom, other } };
			// Needed keeps selection order, adds Lists.TelegramIp right after telegram, and
			// includes a custom list only when its Id is selected, so other is left out.
			Assert.Equal(new[] { "youtube", "telegram", Lists.TelegramIp, "github", custom.Id }, Lists.Needed(r));
			r.Lists = new System.Collections.Generic.List<string> { Lists.All, "youtube", "github" };
			// With Lists.All selected the result is All, then telegram with its IP list, then
			// github, and youtube is dropped; once Selective is off nothing is needed.
			Assert.Equal(new[] { Lists.All, "telegram", Lists.TelegramIp, "github" }, Lists.Needed(r));
			r.Selective = false;
			Assert.Empty(Lists.Needed(r));
			Assert.Throws<FormatException>(() => CustomList.Create("http://lists.example/a.txt"));
		}

		[Fact]
		public void OwnEntriesAreDomainsOrNetworks() {
			Assert.Equal("example.com", Lists.Entry(" https://WWW.Example.com:8443/path?q#f "));
			Assert.Equal("xn--e1afmkfd.xn--p1ai", Lists.Entry("пример.рф"));
			Assert.Equal("1.2.3.4/32", Lists.Entry("1.2.3.4:443"));
			Assert.Equal("2001:db8::/32", Lists.Entry("2001:db8::/32"));
			Assert.Equal("::1/128", Lists.Entry("::1"));
			// Rejected: an IPv4 network with a /4 prefix, a bracketed IPv6 address with a port, a
			// single-label name and a name containing a space.
			Assert.Null(Lists.Entry("10.0.0.0/4"));
			Assert.Null(Lists.Entry("[2001:db8::1]:443"));
			Assert.Null(Lists.Entry("localhost"));
			Assert.Null(Lists.Entry("bad domain.com"));
			Assert.Equal("sub.example.com", Lists.Domain("*.sub.example.com."));
		}

		[Fact]
		public void ApplyLeavesOutListsNeverDownloaded() {
			var folder = Folder.New();
			File.WriteAllBytes(Lists.PathOf(folder, "youtube"), new byte[] { 83, 82, 83, 1 });
			File.WriteAllText(Lists.PathOf(folder, Lists.TelegramIp), "91.108.4.0/22\r\nbad\n149.154.160.0/20\n0.0.0.0/0\n");
			File.WriteAllBytes(Lists.PathOf(folder, "telegram"), new byte[] { 83, 82, 83, 1 });
			var r = new Routing { Selective = true, Folder = folder, Lists = { "youtube", "github", "telegram" }, Domains = { "example.com", "10.0.0.0/8" } };
			var rules = new System.Collections.Generic.List<object>();
			var sets = new System.Collections.Generic.List<object>();
			Lists.Apply(r, rules, sets);
			var json = new JavaScriptSerializer();
			Assert.Equal(new[] { "youtube", "telegram" }, sets.Cast<System.Collections.Generic.Dictionary<string, object>>().Select(s => (string)s["tag"]));
			Assert.Equal(@"[{""rule_set"":[""youtube"",""telegram""],""outbound"":""proxy""},{""domain_suffix"":[""example.com""],""outbound"":""proxy""},{""ip_cidr"":[""10.0.0.0/8""],""outbound"":""proxy""},{""ip_cidr"":[""91.108.4.0/22"",""149.154.160.0/20""],""outbound"":""proxy""}]",
				json.Serialize(rules));
			// Fresh is true for a file just written and false for a list never downloaded.
			Assert.True(Lists.Fresh(folder, "youtube"));
			Assert.False(Lists.Fresh(folder, "github"));
		}
	}
}
