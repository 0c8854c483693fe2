/*
 * Tests the server store, which keeps one origin and one link per server in a file protected with
 * Windows DPAPI for the current user. The subscription path fetches links from a local test
 * server, reads panel details from response headers, and imports the links with the subscription
 * address as their origin. Other tests cover rewriting an unprotected file of the earlier format,
 * setting aside a file that cannot be unprotected, and handing a deep link to a running copy
 * through a named memory-mapped file. Most checks open a new Store on the same file, so what they
 * see is what was written to disk.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalvaVio.Tests {
	public class StoreTests {
		/// <summary>
		/// The percent-encoded fragment becomes the server name, later asserted as "🇩🇪 DE-1".
		/// </summary>
		const string Germany = "vless://11111111-2222-3333-4444-555555555555@de.example:443?security=reality&pbk=KEY&sid=ab&sni=www.example.com#%F0%9F%87%A9%F0%9F%87%AA%20DE-1";

		/// <summary>
		/// Reverses DPAPI with CurrentUser scope and no extra entropy; the tests use it to show
		/// that the file is not stored as plain text.
		/// </summary>
		static string Unprotected(string file) {
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
		}

		[Fact]
		public void LinksAddedByHandAreKeptProtectedAndReadBack() {
			var file = Path.Combine(Folder.New(), "servers");
			// An empty origin marks servers added by hand; Import returns one message for each
			// link it skipped, here only the ss link.
			var bad = new Store(file).Import("", Links.FromSubscription(Germany + "\ntrojan://secret@nl.example#NL\nss://x@y.example:1#SS"));
			Assert.Equal(new[] { "протокол ss не поддерживается" }, bad);
			Assert.Contains("de.example", Unprotected(file));

			var store = new Store(file);
			Assert.Equal(new[] { "🇩🇪 DE-1", "NL" }, store.Servers.Select(s => s.Name));
			// the same link again is skipped, the same name from another link gets a number
			store.Import("", new[] { "trojan://secret@nl.example#NL", "trojan://other@nl2.example#NL", "trojan://p@x.example#proxy" });
			// Numbering counts per name: the second "NL" becomes "NL (2)", and "proxy" gets a
			// number even though no server in the store has that name.
			Assert.Equal(new[] { "🇩🇪 DE-1", "NL", "NL (2)", "proxy (2)" }, new Store(file).Servers.Select(s => s.Name));
		}

		[Fact]
		public void SubscriptionReplacesOnlyItsOwnServers() {
			var file = Path.Combine(Folder.New(), "servers");
			string hwid = null;
			// Expiry is 30 days ahead in Unix seconds, so the summary line reads as paid up until
			// a date.
			var expire = (long)(DateTime.UtcNow.AddDays(30) - new DateTime(1970, 1, 1)).TotalSeconds;
			// Serve takes one handler per request, in order, so the first, second and third
			// downloads each get a different answer.
			var url = Folder.Serve(
				(request, response) => {
					hwid = request.Headers["x-hwid"];
					// Upload 512 MiB plus download 1 GiB against a 10 GiB total gives the text
					// "1,5 из 10 ГБ" with a comma decimal, and a Share of 1.5 / 10 = 0.15.
					response.Headers["subscription-userinfo"] = "upload=536870912; download=1073741824; total=10737418240; expire=" + expire;
					response.Headers["profile-title"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Моя подписка"));
					response.Headers["announce"] = "Renew: t.me/support";
					// Trailing '=' padding is stripped, so reading the body must accept unpadded
					// base64.
					return Convert.ToBase64String(Encoding.UTF8.GetBytes(Germany + "\ntrojan://secret@nl.example#NL\n")).TrimEnd('=');
				},
				(request, response) => "trojan://secret@fi.example#FI",
				(request, response) => "vless://00000000-0000-0000-0000-000000000000@0.0.0.0:1#Лимит устройств");
			var store = new Store(file);
			store.Import("", new[] { "trojan://mine@my.example#Мой" });

			var first = Subscription.Download(url, "device-1", "10.0.19045", "PC");
			Assert.Equal("device-1", hwid);
			Assert.Equal("Моя подписка", first.Info.Title);
			Assert.Equal("1,5 из 10 ГБ", first.Info.Traffic);
			Assert.Equal(0.15, first.Info.Share, 3);
			Assert.StartsWith("Оплачено до ", first.Info.Line);
			Assert.Equal("Renew: t.me/support", first.Info.Announce);
			// Importing under the subscription address keeps the hand-added "Мой" first and
			// appends the subscription's servers after it.
			Assert.Empty(store.Import(url, Links.FromSubscription(first.Body)));
			Assert.Equal(new[] { "Мой", "🇩🇪 DE-1", "NL" }, store.Servers.Select(s => s.Name));

			var second = Subscription.Download(url, "device-1", "10.0.19045", "PC");
			Assert.Equal("", second.Info.Title);
			// The second answer replaces every server whose origin is url, so FI takes the place
			// of DE-1 and NL while "Мой" stays; this answer sends no headers, so the title is
			// empty.
			store.Import(url, Links.FromSubscription(second.Body));
			Assert.Equal(new[] { "Мой", "FI" }, new Store(file).Servers.Select(s => s.Name));

			// a panel's placeholder answer is no list of servers: the old ones stay
			var third = Subscription.Download(url, "device-1", "10.0.19045", "PC");
			Assert.Equal(new[] { "панель отвечает: Лимит устройств" }, store.Import(url, Links.FromSubscription(third.Body)));
			Assert.Equal(new[] { "Мой", "FI" }, new Store(file).Servers.Select(s => s.Name));
		}

		[Fact]
		public void SubInfoOfAnEndedOrSilentPanel() {
			var headers = new WebHeaderCollection();
			// A download of 2147483648 bytes shows as "2 ГБ". With no total, Share is 0, and an
			// expire in the past makes the line start with the ended text.
			headers["subscription-userinfo"] = "upload=0; download=2147483648; expire=1000000000";
			// A title marked base64 that does not decode gives an empty title, not an error.
			headers["profile-title"] = "base64:не base64";
			var ended = SubInfo.FromHeaders(headers);
			Assert.Equal("2 ГБ", ended.Traffic);
			Assert.Equal(0, ended.Share);
			Assert.StartsWith("Подписка закончилась ", ended.Line);
			Assert.Equal("", ended.Title);

			// an expire past the calendar (some panels send milliseconds) is no expiry, not a failed download
			headers["subscription-userinfo"] = "upload=0; download=2147483648; expire=1735689600000";
			var odd = SubInfo.FromHeaders(headers);
			Assert.Equal(new[] { "2 ГБ", "" }, new[] { odd.Traffic, odd.Line });

			var silent = SubInfo.FromHeaders(new WebHeaderCollection());
			// With no headers every text field is an empty string, not null.
			Assert.Equal(new[] { "", "", "", "", "" }, new[] { silent.Title, silent.Traffic, silent.Line, silent.Announce, silent.Support });
		}

		[Fact]
		public void FileOfTheEarlierFormatIsRewrittenProtected() {
			var file = Path.Combine(Folder.New(), "servers");
			// Earlier format: one line per server, origin, then a tab, then the link; an empty
			// origin means the server was added by hand.
			File.WriteAllText(file, "\ttrojan://secret@nl.example#NL\nhttps://sub.example/x\ttrojan://s@fi.example#FI\n");
			Assert.Equal(new[] { "NL", "FI" }, new Store(file).Servers.Select(s => s.Name));
			// The first read rewrites the file protected, keeping the same lines.
			Assert.StartsWith("\ttrojan://secret@nl.example#NL\n", Unprotected(file));
			var store = new Store(file);
			Assert.Equal("https://sub.example/x", store.Servers[1].Origin);
			Assert.False(store.Unreadable);
		}

		[Fact]
		public void FileProtectedElsewhereIsSetAside() {
			var file = Path.Combine(Folder.New(), "servers");
			// The store cannot unprotect these bytes, so it reports Unreadable, starts empty, and
			// moves the file unchanged to ".unreadable"; a later Import then writes a new store at
			// the old path.
			var foreign = new byte[] { 1, 0, 0, 0, 208, 140, 157, 223, 1, 21, 209, 17, 140, 122, 0, 192, 79, 194, 151, 235, 1, 0, 0, 0 };
			File.WriteAllBytes(file, foreign);
			var store = new Store(file);
			Assert.True(store.Unreadable);
			Assert.Empty(store.Servers);
			Assert.False(File.Exists(file));
			Assert.Equal(foreign, File.ReadAllBytes(file + ".unreadable"));
			store.Import("", new[] { "trojan://secret@nl.example#NL" });
			Assert.Equal("NL", new Store(file).Servers.Single().Name);
		}

		[Fact]
		public void LinkIsHandedToTheRunningCopyOnce() {
			// A unique name keeps runs from sharing a mapping. Take returns null when nothing is
			// waiting, and returns a put link once before clearing it.
			using (var box = MemoryMappedFile.CreateOrOpen("TalvaVio.test." + Guid.NewGuid().ToString("N"), 16384)) {
				Assert.Null(DeepLink.Take(box));
				DeepLink.Put(box, "telveza://add/" + Germany);
				Assert.Equal("telveza://add/" + Germany, DeepLink.Take(box));
				Assert.Null(DeepLink.Take(box));
			}
		}
	}
}
