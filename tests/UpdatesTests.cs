/*
 * Tests the self-update path: parsing release JSON whose version, size and SHA-256 are signed with
 * an RSA key, then checking a downloaded file against that release. Parse returns null when the
 * version is not newer than the current one and throws IOException for anything that does not
 * verify. The other tests swap the executable with a rollback copy, clean up leftovers, and check
 * the written icon's layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalvaVio.Tests {
	public class UpdatesTests {
		[Fact]
		public void OnlyASignedNewerReleaseIsTaken() {
			var file = Encoding.UTF8.GetBytes("новая версия");
			var hash = string.Concat(SHA256.Create().ComputeHash(file).Select(b => b.ToString("x2")));
			using (var rsa = new RSACryptoServiceProvider(2048))
			using (var stranger = new RSACryptoServiceProvider(2048)) {
				var key = rsa.ToXmlString(false);
				// json signs the text Updates.Signed builds from version, size and hash, using
				// SHA-256; shown lets the version written into the JSON differ from the signed
				// one.
				Func<RSACryptoServiceProvider, string, long, string, string, string> json = (signer, version, size, sha, shown) =>
					"{\"version\":\"" + shown + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\",\"signature\":\"" +
					Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(Updates.Signed(version, size, sha)), "SHA256")) + "\",\"notes\":\"x\"}";

				var release = Updates.Parse(json(rsa, "1.0.3", file.Length, hash, "1.0.3"), key, "1.0.2");
				Assert.Equal("1.0.3", release.Version);
				Updates.Verify(file, release);
				// Verify rejects one extra byte by size and flipped bits by hash.
				Assert.Throws<IOException>(() => Updates.Verify(file.Concat(new byte[] { 0 }).ToArray(), release));
				Assert.Throws<IOException>(() => Updates.Verify(file.Select(b => (byte)(b ^ 1)).ToArray(), release));

				// An equal or lower version gives null rather than an error.
				Assert.Null(Updates.Parse(json(rsa, "1.0.2", file.Length, hash, "1.0.2"), key, "1.0.2"));
				Assert.Null(Updates.Parse(json(rsa, "0.9.10", file.Length, hash, "0.9.10"), key, "1.0.2"));
				// A shown version of 1.0.4 against a signed 1.0.3 fails the signature check with
				// this message.
				Assert.Equal("подпись обновления неверна", Assert.Throws<IOException>(() => Updates.Parse(json(rsa, "1.0.3", file.Length, hash, "1.0.4"), key, "1.0.2")).Message);
				// A changed size, an all-zero hash, another key's signature, a version ending in a
				// newline and missing fields each throw.
				Assert.Throws<IOException>(() => Updates.Parse(json(rsa, "1.0.3", file.Length, hash, "1.0.3").Replace("\"size\":" + file.Length, "\"size\":99"), key, "1.0.2"));
				Assert.Throws<IOException>(() => Updates.Parse(json(rsa, "1.0.3", file.Length, hash, "1.0.3").Replace(hash, new string('0', 64)), key, "1.0.2"));
				Assert.Throws<IOException>(() => Updates.Parse(json(stranger, "1.0.3", file.Length, hash, "1.0.3"), key, "1.0.2"));
				Assert.Throws<IOException>(() => Updates.Parse(json(rsa, "1.0.3\n", file.Length, hash, "1.0.3\n"), key, "1.0.2"));
				Assert.Throws<IOException>(() => Updates.Parse("{\"version\":\"1.0.3\"}", key, "1.0.2"));
			}
		}

		[Fact]
		public void SwapRollbackAndClean() {
			var exe = Path.Combine(Folder.New(), "TalvaVio.exe");
			File.WriteAllText(exe, "old");
			File.WriteAllText(exe + ".new", "new");
			// Swap keeps the current file as ".old" and moves ".new" into place; Rollback restores
			// ".old" and removes it, and a second Rollback changes nothing.
			Updates.Swap(exe, exe + ".new");
			Assert.Equal("new", File.ReadAllText(exe));
			Assert.Equal("old", File.ReadAllText(exe + ".old"));
			Updates.Rollback(exe);
			Assert.Equal("old", File.ReadAllText(exe));
			Assert.False(File.Exists(exe + ".old"));
			Updates.Rollback(exe);
			Assert.Equal("old", File.ReadAllText(exe));

			// Swap with no ".new" throws FileNotFoundException and leaves the executable as it
			// was.
			Assert.Throws<FileNotFoundException>(() => Updates.Swap(exe, exe + ".new"));
			Assert.Equal("old", File.ReadAllText(exe));
			File.WriteAllText(exe + ".new", "left");
			// Clean removes the leftover ".new", leaving only the executable in the folder.
			Updates.Clean(exe);
			Assert.Equal(new[] { exe }, Directory.GetFiles(Path.GetDirectoryName(exe)));
		}

		[Fact]
		public void IcoHoldsSixPngImages() {
			var path = Path.Combine(Folder.New(), "app.ico");
			Icons.WriteIco(path);
			var ico = File.ReadAllBytes(path);
			Func<int, int> word = i => BitConverter.ToUInt16(ico, i);
			Assert.Equal(new[] { 0, 1, 6 }, new[] { word(0), word(2), word(4) });
			// ICO layout: a 6-byte header (reserved 0, type 1, count 6), then six 16-byte entries,
			// so the first image starts at 6 + 96 = 102.
			var offset = 6 + 16 * 6;
			for (var i = 0; i < 6; i++) {
				var entry = 6 + 16 * i;
				// The width byte is the size modulo 256, so the 256-pixel image stores 0. Each
				// entry has a 32-bit depth at +6, size at +8 and offset at +12.
				Assert.Equal(new[] { 16, 24, 32, 48, 64, 256 }[i] % 256, ico[entry]);
				Assert.Equal(32, word(entry + 6));
				Assert.Equal(offset, BitConverter.ToInt32(ico, entry + 12));
				// Code page 28591 maps each byte to one char, so the 0x89 of the PNG signature
				// survives.
				Assert.Equal("\u0089PNG", Encoding.GetEncoding(28591).GetString(ico, offset, 4));
				offset += BitConverter.ToInt32(ico, entry + 8);
			}
			// Images follow one another with no gaps up to the end of the file.
			Assert.Equal(ico.Length, offset);
		}
	}
}
