/*
 * Checks the bundled core and the config built for it. Unpack extracts the gzipped core resource
 * through CoreFile.Unpack, the same way the program does. The first test uses it to show that an
 * identical file is left alone and a changed one is rewritten. Build runs Config.Build over two
 * parsed links and reads the JSON back as dictionaries. Rules flattens the route part so whole
 * rule lists can be compared as one string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace TalvaVio.Tests {
	public class CoreTests {
		// The core the program carries, unpacked the way the program unpacks it.
		public static string Unpack(string path) {
			// Returns the path it was given so a test can unpack and use the path in one
			// expression; the resource stream is disposed on return.
			using (var gzip = typeof(Store).Assembly.GetManifestResourceStream("core.gz"))
				CoreFile.Unpack(gzip, path);
			return path;
		}

		[Fact]
		public void CoreIsWrittenOnceAndReplacedWhenItDiffers() {
			var path = Unpack(Path.Combine(Folder.New(), "core", "sing-box.exe"));
			var core = File.ReadAllBytes(path);
			// An executable starts with the bytes MZ, so this shows the resource was unpacked
			// rather than copied still compressed.
			Assert.Equal("MZ", new string(core.Take(2).Select(b => (char)b).ToArray()));
			var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// An old write time that is still there after the second Unpack shows that equal
			// content is not written again.
			File.SetLastWriteTimeUtc(path, old);
			Unpack(path);
			Assert.Equal(old, File.GetLastWriteTimeUtc(path));
			var damaged = (byte[])core.Clone();
			// Flipping one bit at offset 100 keeps the length but changes the content, so the next
			// Unpack has to restore the original bytes.
			damaged[100] ^= 1;
			File.WriteAllBytes(path, damaged);
			Unpack(path);
			Assert.Equal(core, File.ReadAllBytes(path));
		}

		/// <summary>
		/// Parsed once for all tests; the part after # names the servers A and B.
		/// </summary>
		static readonly List<Server> Servers = new[] { "trojan://a@a.example#A", "trojan://b@b.example#B" }.Select(Links.Parse).ToList();

		static Dictionary<string, object> Build(string selected, Routing routing) {
			// Ports 1080 and 9090 and the secret are fixed here; 9090 shows up as the controller
			// address on 127.0.0.1.
			return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Config.Build(Servers, selected, 1080, 9090, "secret", routing));
		}

		static string Rules(Dictionary<string, object> config) {
			var route = (Dictionary<string, object>)config["route"];
			// Gives one string such as "[...] final proxy": the rules as JSON, then the final
			// outbound.
			return new JavaScriptSerializer().Serialize(route["rules"]) + " final " + route["final"];
		}

		[Fact]
		public void ConfigSelectsTheChosenServerOrTheFirst() {
			var config = Build("B", null);
			var selector = (Dictionary<string, object>)((object[])config["outbounds"])[0];
			Assert.Equal("B", selector["default"]);
			Assert.Equal(new object[] { "A", "B" }, selector["outbounds"]);
			// A selected name that matches no server falls back to the first server, A.
			Assert.Equal("A", ((Dictionary<string, object>)((object[])Build("gone", null)["outbounds"])[0])["default"]);
			// Building must not leave a tag on the parsed server's own outbound dictionary, so
			// each build starts from the same data.
			Assert.False(Servers[0].Outbound.ContainsKey("tag"));
			Assert.Equal("127.0.0.1:9090", ((Dictionary<string, object>)((Dictionary<string, object>)config["experimental"])["clash_api"])["external_controller"]);
			// An empty server list cannot form a config and throws.
			Assert.Throws<InvalidOperationException>(() => Config.Build(new List<Server>(), "A", 1080, 9090, "s"));
		}

		[Fact]
		public void PrivateAddressesGoDirectAndSniffingOnlyWhenNeeded() {
			var rule = @"{""ip_is_private"":true,""outbound"":""direct""}";
			// Without routing, or with list routing that is not selective, only the
			// private-address rule is left and everything else ends in proxy.
			Assert.Equal("[" + rule + "] final proxy", Rules(Build("A", null)));
			Assert.Equal("[" + rule + "] final proxy", Rules(Build("A", new Routing { Folder = Folder.New(), Lists = { "youtube" } })));
			var selective = new Routing { Selective = true, Folder = Folder.New(), Domains = { "example.com" } };
			// Selective mode puts a sniff action first, sends only the listed suffixes to proxy
			// and makes direct the final outbound.
			Assert.Equal(@"[{""action"":""sniff""}," + rule + @",{""domain_suffix"":[""example.com""],""outbound"":""proxy""}] final direct", Rules(Build("A", selective)));
		}
	}
}
