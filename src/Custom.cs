/*
 * Turns downloaded rule lists, whether plain text in several formats, a JSON rule set or a binary
 * .srs file, into one JSON rule set with domain, suffix, keyword and CIDR sections. The same code
 * also runs a signed self-update of the executable, draws the app icon and writes a multi-size
 * .ico, and builds vector flag brushes from a country code. In CustomRules, Convert picks a path
 * from the data's first bytes and feeds each line or JSON rule through AddDomain, AddKeyword and
 * AddNetwork into a Found collector, then writes the non-empty sets in a fixed order. The update
 * path is Check, then Download, then Swap: Check verifies an RSA signature over the release fields
 * before comparing versions, Download checks size and SHA-256 before writing, and Rollback and
 * Clean handle the ".old" copy. Icons and Flags share no state with the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace TalvaVio {

    /// <summary>
    /// Stateless: each Convert call builds its own Found collector, so concurrent calls share
    /// nothing.
    /// </summary>
    public static class CustomRules {
        /// <summary>
        /// Scans at most the first 30 lines for a comment-marked "NAME:" header and returns the
        /// shortened remainder, or null when no header is found or the shortened text is empty.
        /// </summary>
        public static string Title(byte[] data) {
            using(var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8)) {
                for(var i = 0; i < 30; i++) {
                    var line = reader.ReadLine();
                    if(line == null) break;
                    // The length check on the next line requires at least one leading marker or
                    // space to have been stripped, so a bare "NAME: x" line is ignored; "# name:
                    // Ads" trims to "name: Ads" and matches case-insensitively.
                    var t = line.TrimStart('#', ';', '!', '/', ' ', '\t');
                    if(t.Length != line.Length && t.StartsWith("NAME:", StringComparison.OrdinalIgnoreCase)) {
                        // Substring(5) drops exactly the five characters of "NAME:".
                        var n = CustomList.Short(t.Substring(5));
                        return n == "" ? null : n;
                    }
                }
            }
            return null;
        }
        public static byte[] Convert(byte[] data, Func<byte[], string> decompile) {
            string text;
            if(data.Length > 3 && data[0] == 'S' && data[1] == 'R' && data[2] == 'S')
                text = decompile(data);
            else {
                // A zero byte in non-SRS data means some other binary format, rejected before
                // decoding it as text.
                if(Array.IndexOf(data, (byte)0) >= 0)
                    throw new FormatException("Этот формат не поддерживается: нужен .srs или текстовый список.");
                text = new StreamReader(new MemoryStream(data), Encoding.UTF8).ReadToEnd();
            }
            text = text.Trim();
            // A leading "<" after trimming means a web page was downloaded instead of the list
            // itself.
            if(text.StartsWith("<"))
                throw new FormatException("По ссылке веб-страница. Нужна прямая ссылка на файл (на GitHub - кнопка Raw).");
            var found = new Found();
            // A JSON object goes through FromJson; anything else is read line by line, including
            // the empty pieces that splitting "\r\n" produces, which FromLine drops.
            if(text.StartsWith("{"))
                FromJson(text, found);
            else
                foreach(var line in text.Split('\r', '\n'))
                    FromLine(line, found);
            // Sections always come in the order suffix, domain, keyword, CIDR, and empty sets are
            // left out entirely.
            var rules = new List<object>();
            if(found.Suffix.Count > 0)
                rules.Add(new Dictionary<string, object> {{"domain_suffix", found.Suffix.ToArray()}});
            if(found.Domain.Count > 0)
                rules.Add(new Dictionary<string, object> {{"domain", found.Domain.ToArray()}});
            if(found.Keyword.Count > 0)
                rules.Add(new Dictionary<string, object> {{"domain_keyword", found.Keyword.ToArray()}});
            if(found.Cidr.Count > 0)
                rules.Add(new Dictionary<string, object> {{"ip_cidr", found.Cidr.ToArray()}});
            if(rules.Count == 0)
                throw new FormatException("В файле не нашлось доменов и подсетей.");
            var json = Serializer().Serialize(new Dictionary<string, object> {{"version", 1}, {"rules", rules}});
            return new UTF8Encoding(false).GetBytes(json);
        }
        static JavaScriptSerializer Serializer() {
            // The raised MaxJsonLength of 64 MiB lets large lists through both serializing and
            // parsing; the default limit is far smaller.
            return new JavaScriptSerializer {MaxJsonLength = 64 * 1024 * 1024};
        }
        /// <summary>
        /// Needs a top-level object whose "rules" value is an array; the serializer yields object[]
        /// for arrays and dictionaries for objects. Both parse exception types become the same
        /// FormatException.
        /// </summary>
        static void FromJson(string text, Found found) {
            object root;
            try {
                root = Serializer().DeserializeObject(text);
            } catch(ArgumentException) {
                throw new FormatException("Повреждённый JSON.");
            } catch(InvalidOperationException) {
                throw new FormatException("Повреждённый JSON.");
            }
            var dict = root as IDictionary<string, object>;
            object rules;
            if(dict == null || !dict.TryGetValue("rules", out rules) || !(rules is object[]))
                throw new FormatException("Это не набор правил sing-box: нет раздела rules.");
            // "domain_regex" is allowed as a key but never read, so a rule with regexes still
            // contributes its other keys.
            var known = new[] {"domain", "domain_suffix", "domain_keyword", "domain_regex", "ip_cidr"};
            Func<string, bool> unknown = k => !known.Contains(k);
            foreach(var rule in ((object[])rules).OfType<IDictionary<string, object>>()) {
                // A rule with any other key, such as a port or an inversion flag, is skipped whole
                // instead of being copied with that condition lost.
                if(rule.Keys.Any(unknown)) continue;
                foreach(var v in Values(rule, "domain")) AddDomain(found.Domain, v);
                foreach(var v in Values(rule, "domain_suffix")) AddDomain(found.Suffix, v);
                foreach(var v in Values(rule, "domain_keyword")) AddKeyword(found, v);
                foreach(var v in Values(rule, "ip_cidr")) AddNetwork(found, v);
            }
        }
        /// <summary>
        /// A single string becomes a one-item list, an array keeps only its string items, and a
        /// missing key yields nothing. A non-string scalar such as a number is passed on as "".
        /// </summary>
        static IEnumerable<string> Values(IDictionary<string, object> rule, string key) {
            object value;
            if(!rule.TryGetValue(key, out value)) return new string[0];
            var list = value as object[];
            if(list == null) return new[] {value as string ?? ""};
            return list.OfType<string>();
        }
        /// <summary>
        /// Formats are tried in a fixed order and the first match returns: comments, "TYPE,value"
        /// rules, "server=/a/b/target"-style lines, "||name^" filters, hosts lines, "domain:",
        /// "full:" and "keyword:" prefixes, CIDR, bare IPs, and finally bare names.
        /// </summary>
        static void FromLine(string line, Found found) {
            line = line.Trim();
            if(line.Length == 0 || line.StartsWith("#") || line.StartsWith("!") || line.StartsWith("//")
                || line.StartsWith(";") || line.StartsWith("@@")) return;
            // Only " #" with a space before it counts as an inline comment, so a "#" inside a
            // value stays.
            var comment = line.IndexOf(" #", StringComparison.Ordinal);
            if(comment > 0) line = line.Substring(0, comment).Trim();
            // Handles YAML items: "- 'DOMAIN-SUFFIX,example.com'" loses the dash, then the quotes,
            // leaving "DOMAIN-SUFFIX,example.com".
            if(line.StartsWith("- ")) line = line.Substring(2).Trim();
            line = line.Trim('\'', '"').Trim();
            // Any comma makes this a typed rule: parts[0] picks the set, parts[1] is the value,
            // and extra parts such as a trailing policy name are ignored. Unknown types are
            // dropped without falling through to the later formats.
            var parts = line.Split(',').Select(p => p.Trim()).ToArray();
            if(parts.Length > 1) {
                switch(parts[0].ToUpperInvariant()) {
                    case "DOMAIN-SUFFIX": AddDomain(found.Suffix, parts[1]); break;
                    case "DOMAIN": AddDomain(found.Domain, parts[1]); break;
                    case "DOMAIN-KEYWORD": AddKeyword(found, parts[1]); break;
                    case "IP-CIDR":
                    case "IP-CIDR6": AddNetwork(found, parts[1]); break;
                }
                return;
            }
            foreach(var prefix in new[] {"server=/", "nftset=/", "ipset=/", "address=/"}) {
                if(!line.StartsWith(prefix)) continue;
                var names = line.Substring(prefix.Length).Split('/');
                foreach(var name in names.Take(names.Length - 1)) AddDomain(found.Suffix, name);
                return;
            }
            if(line.StartsWith("||")) {
                // Only a "^" in the last position is accepted: "||ads.example.com^" has end 17 and
                // length 18, giving "ads.example.com", while a line with options after "^" is
                // skipped.
                var end = line.IndexOf('^');
                if(end > 0 && end == line.Length - 1) AddDomain(found.Suffix, line.Substring(2, end - 2));
                return;
            }
            var words = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            IPAddress ip;
            if(words.Length > 1) {
                if(IPAddress.TryParse(words[0], out ip))
                    foreach(var name in words.Skip(1)) AddDomain(found.Domain, name);
                return;
            }
            // These prefixes are matched case-sensitively.
            if(line.StartsWith("domain:")) {
                AddDomain(found.Suffix, line.Substring(7));
                return;
            }
            if(line.StartsWith("full:")) {
                AddDomain(found.Domain, line.Substring(5));
                return;
            }
            if(line.StartsWith("keyword:")) {
                AddKeyword(found, line.Substring(8));
                return;
            }
            if(line.Contains("/") && IPAddress.TryParse(line.Split('/')[0], out ip)) {
                AddNetwork(found, line);
                return;
            }
            // IPAddress.TryParse accepts a bare number such as "1", and the "." or ":" check drops
            // it. Otherwise, a line with no ":" or "/" becomes a suffix, and "*.example.com" or
            // "+.example.com" becomes "example.com".
            if(IPAddress.TryParse(line, out ip)) {
                if(line.Contains(".") || line.Contains(":")) AddNetwork(found, line);
            } else if(line.IndexOf(':') < 0 && line.IndexOf('/') < 0)
                AddDomain(found.Suffix, line.StartsWith("+.") || line.StartsWith("*.") ? line.Substring(2) : line);
        }
        /// <summary>
        /// Normalising and rejecting are left to Lists.Domain, which signals rejection with null;
        /// the sorted set drops duplicates.
        /// </summary>
        static void AddDomain(SortedSet<string> set, string text) {
            var domain = Lists.Domain(text);
            if(domain != null) set.Add(domain);
        }
        /// <summary>
        /// Lowercased; anything under 4 characters is dropped, since a keyword that short would
        /// match a large share of names. char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        static void AddKeyword(Found found, string text) {
            text = text.Trim().ToLowerInvariant();
            if(text.Length < 4) return;
            if(text.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_'))
                found.Keyword.Add(text);
        }
        static void AddNetwork(Found found, string text) {
            text = text.Trim();
            if(!text.Contains("/")) text += text.Contains(":") ? "/128" : "/32";
            if(Lists.IsNetwork(text)) found.Cidr.Add(text);
        }
        /// <summary>
        /// Writes the data to a GUID-named .srs file in folder, runs core with its rule-set
        /// subcommand to produce a matching .json, and returns that text. File.Delete does not
        /// throw for a missing file, so the finally block clears both names even when no output was
        /// written.
        /// </summary>
        public static string Decompile(string core, string folder, byte[] data) {
            Directory.CreateDirectory(folder);
            var temp = Path.Combine(folder, "tmp-" + Guid.NewGuid().ToString("N"));
            try {
                File.WriteAllBytes(temp + ".srs", data);
                var info = new ProcessStartInfo(core, "rule-set decompile \"" + temp + ".srs\" -o \"" + temp + ".json\"") {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using(var process = Process.Start(info)) {
                    // Waits at most 20 seconds; on timeout the process is killed, and a nonzero
                    // exit code or a missing output file counts as a damaged input.
                    if(!process.WaitForExit(20000)) {
                        process.Kill();
                        throw new FormatException("Ядро не разобрало .srs вовремя.");
                    }
                    if(process.ExitCode != 0 || !File.Exists(temp + ".json"))
                        throw new FormatException("Повреждённый файл .srs.");
                }
                return File.ReadAllText(temp + ".json", Encoding.UTF8);
            } finally {
                File.Delete(temp + ".srs");
                File.Delete(temp + ".json");
            }
        }
        /// <summary>
        /// Ordinal sorted sets make the output free of duplicates and ordered the same way whatever
        /// the input order.
        /// </summary>
        class Found {
            public readonly SortedSet<string> Suffix = new SortedSet<string>(StringComparer.Ordinal);
            public readonly SortedSet<string> Domain = new SortedSet<string>(StringComparer.Ordinal);
            public readonly SortedSet<string> Keyword = new SortedSet<string>(StringComparer.Ordinal);
            public readonly SortedSet<string> Cidr = new SortedSet<string>(StringComparer.Ordinal);
        }
    }
    /// <summary>Что лежит на сервере.</summary>
    public class Release {
        /// <summary>
        /// Parse requires three dot-separated numbers of 1 to 5 digits.
        /// </summary>
        public string Version;
        /// <summary>
        /// Lowercase hex, 64 characters, compared with Verify's "x2" output.
        /// </summary>
        public string Sha256;
        /// <summary>
        /// Byte count, from 1 to Limit inclusive.
        /// </summary>
        public long Size;
    }
    public static class Updates { //самообновление приложения
        /// <summary>
        /// Root for both the update manifest and the versioned executable files.
        /// </summary>
        public const string Base = "https://soft.updates.example/";
        /// <summary>
        /// 20 MiB cap on the signed size.
        /// </summary>
        const long Limit = 20L * 1024 * 1024;
        /// <summary>
        /// Holds only a modulus and an exponent, so it can verify signatures but not make them.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>3jJb01Jh+9YuQR++2pYd2T8jYlqB9tuGtDVyWat6dKfSAdk3V9HlC2RFhC0sGAQN9111S/jA6McdNZWFlpXHAYxcUhMADUmyYb14Njh3voZmCTtD9ZcOa+aOGUtjtvqjpZ8S0efaq+nSOqy0zlqJ6XeVsfC5JXdIavIYfC5Ol1u64eNlrmznnAt5BCPPsQH9dXaO8160t5Tvz3U3rNgJCxqwIWHSPja0KQlv6s/Av5ri23yumeJy/g5qAFJIiczB+p0caXiQDr7aai/nfJ6galCyqL7N10tYYmMsSEueRf93AEkvay7K4EdNOYj4N9BpkJ3Sdc0HV9UBk0Xk51k/2i1x0Q1rZ+YAEpTU7Iyfi6TEl3NcuaneMOxl3YiM8F9+zYwXXmCPyJkUo/prxGK5kTp6dmivTcG7mPaSsT97xdOoBjgAA7ZVO0b1btNoEZGClzCi7jpnZRRNm+j/7xnt3I67alZxG4m83duFJzjl3ra7E3zdmfNBjvDp6qcjP4sN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// The exact text that is signed: a fixed tag, the version, the size in decimal and the
        /// hash, each followed by "\n". For example, "1.2.3", 1000 and a hash h give the tag, then
        /// "1.2.3", "1000" and h, one per line. Changing this format invalidates every existing
        /// signature.
        /// </summary>
        public static string Signed(string version, long size, string sha256) {
            return "TelveZa\n" + version + "\n" + size + "\n" + sha256 + "\n";
        }
        /// <summary>
        /// A missing field or a wrong type in the JSON becomes an IOException naming the exception
        /// type. The fields are pattern-checked, then the signature; only a strictly newer release
        /// is returned, and an equal or older one gives null.
        /// </summary>
        public static Release Parse(string json, string key, string current) {
            Release release;
            byte[] signature;
            try {
                var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                release = new Release {
                    Version = (string)fields["version"],
                    Sha256 = (string)fields["sha256"],
                    Size = System.Convert.ToInt64(fields["size"])
                };
                signature = System.Convert.FromBase64String((string)fields["signature"]);
            } catch(Exception e) {
                throw new IOException("сведения об обновлении повреждены (" + e.GetType().Name + ")");
            }
            // \z anchors the end exactly, so a trailing newline fails where "$" would let it
            // through.
            if(release.Version == null || !Regex.IsMatch(release.Version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}\z")
                || release.Sha256 == null || !Regex.IsMatch(release.Sha256, @"^[0-9a-f]{64}\z")
                || release.Size <= 0 || release.Size > Limit)
                throw new IOException("сведения об обновлении повреждены");
            using(var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
                // PersistKeyInCsp false keeps the imported public key out of the key container
                // store.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                // The signature covers the canonical text from Signed, not the raw JSON, so field
                // order and whitespace don't matter but every signed value must match exactly.
                if(!rsa.VerifyData(Encoding.UTF8.GetBytes(Signed(release.Version, release.Size, release.Sha256)),
                    CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new IOException("подпись обновления неверна");
            }
            // Version compares numerically by component, so "1.0.10" is newer than "1.0.9"; a
            // malformed current string makes the constructor throw.
            return new Version(release.Version) > new Version(current) ? release : null;
        }
        /// <summary>
        /// The length is checked first, then the lowercase hex SHA-256; either mismatch throws
        /// IOException.
        /// </summary>
        public static void Verify(byte[] data, Release r) {
            using(var sha = SHA256.Create()) {
                if(data.Length != r.Size || string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))) != r.Sha256)
                    throw new IOException("файл обновления не совпадает с подписанным");
            }
        }
        /// <summary>
        /// release stays null unless the callback runs and Parse finds a newer version; the running
        /// version is passed as a literal.
        /// </summary>
        public static Release Check(string vpnProxy) {
            Release release = null;
            Lists.Fetch(new[] {Base + "update.json"}, vpnProxy,
                data => {
                    release = Parse(Encoding.UTF8.GetString(data), PublicKey, "1.0.2");
                    return true;
                });
            return release;
        }
        /// <summary>
        /// Verify runs before WriteAllBytes, so target only receives bytes matching the signed size
        /// and hash.
        /// </summary>
        public static void Download(Release r, string target, string vpnProxy) {
            Lists.Fetch(new[] {Base + "files/TelveZa-" + r.Version + ".exe"}, vpnProxy,
                data => {
                    Verify(data, r);
                    File.WriteAllBytes(target, data);
                    return true;
                });
        }
        /// <summary>
        /// Any earlier ".old" is deleted first because File.Move throws when the destination
        /// exists. If moving fresh into place fails, the old file is moved back and the exception
        /// is rethrown.
        /// </summary>
        public static void Swap(string exe, string fresh) {
            var old = exe + ".old";
            File.Delete(old);
            File.Move(exe, old);
            try {
                File.Move(fresh, exe);
            } catch {
                File.Move(old, exe);
                throw;
            }
        }
        /// <summary>
        /// Does nothing without a ".old" file; otherwise it replaces exe with it.
        /// </summary>
        public static void Rollback(string exe) {
            if(!File.Exists(exe + ".old")) return;
            File.Delete(exe);
            File.Move(exe + ".old", exe);
        }
        /// <summary>
        /// Removes ".old" and ".new" leftovers and ignores files that are locked or denied, so it
        /// can be called while one of them is still in use.
        /// </summary>
        public static void Clean(string exe) {
            foreach(var path in new[] {exe + ".old", exe + ".new"}) {
                try {
                    File.Delete(path);
                } catch(IOException) {
                } catch(UnauthorizedAccessException) {
                }
            }
        }
    }
    public static class Icons {
        /// <summary>Иконка приложения: круг со статусом и крестом внутри.</summary>
        public static System.Drawing.Bitmap Draw(int size, bool connected, bool file = false) {
            // With file set, the ring is grey and the cross white whatever connected is; otherwise
            // both use the status colour.
            var accent = connected ? Green : Red;
            var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using(var g = System.Drawing.Graphics.FromImage(bmp)) {
                using(var fill = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(35, 35, 43))) {
                    using(var ring = new System.Drawing.Pen(file
                        ? System.Drawing.Color.FromArgb(138, 138, 154) : accent,
                        System.Math.Max(1f, size / 20f))) {
                        using(var cross = new System.Drawing.Pen(file ? System.Drawing.Color.White
                            : accent, size * 0.15f)) {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            // Half the ring width plus 0.5 keeps the stroke inside the bitmap: at
                            // size 32 the ring is 1.6 wide, the inset is 1.3 and the circle is
                            // 29.4 across.
                            var inset = ring.Width / 2 + 0.5f;
                            g.FillEllipse(fill, inset, inset,
                                size - 2 * inset, size - 2 * inset);
                            g.DrawEllipse(ring, inset, inset,
                                size - 2 * inset, size - 2 * inset);
                            cross.StartCap = cross.EndCap =
                                System.Drawing.Drawing2D.LineCap.Round;
                            // At size 32 the cross runs from 9.92 to 22.08 on both axes, with a
                            // 4.8-wide pen and round ends.
                            var start = size * 0.31f;
                            var end = size - start;
                            g.DrawLine(cross, start, start, end, end);
                            g.DrawLine(cross, end, start, start, end);
                        }
                    }
                }
            }
            return bmp;
        }
        /// <summary>.ico с этой иконкой, для сборки приложения.</summary>
        public static void WriteIco(string path) {
            // Each size is drawn in its file style and stored as a PNG payload.
            var sizes = new[] {16, 24, 32, 48, 64, 256};
            var images = new List<byte[]>();
            foreach(var size in sizes)
                using(var bmp = Draw(size, connected: false, file: true))
                using(var png = new MemoryStream()) {
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    images.Add(png.ToArray());
                }
            // The ICO header has reserved 0, type 1 and an image count, then one 16-byte entry per
            // image; BinaryWriter writes little-endian, as the format needs. Payloads start at 6 +
            // 16 × 6 = 102 bytes and follow in entry order.
            using(var w = new BinaryWriter(File.Create(path))) {
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)sizes.Length);
                var offset = 6 + 16 * sizes.Length;
                for(var i = 0; i < sizes.Length; i++) {
                    // A width or height byte of 0 means 256, so size % 256 turns 256 into 0 and
                    // leaves the smaller sizes as they are.
                    w.Write((byte)(sizes[i] % 256));
                    w.Write((byte)(sizes[i] % 256));
                    // One short covers both the colour count and the reserved byte as zeros; then
                    // come planes 1, 32 bits per pixel, and the payload length and offset as
                    // 32-bit ints.
                    w.Write((short)0);
                    w.Write((short)1);
                    w.Write((short)32);
                    w.Write(images[i].Length);
                    w.Write(offset);
                    offset += images[i].Length;
                }
                foreach(var png in images) w.Write(png);
            }
        }
        public static readonly System.Drawing.Color Green = System.Drawing.Color.FromArgb(48, 209, 122);
        public static readonly System.Drawing.Color Red = System.Drawing.Color.FromArgb(255, 69, 58);
    }
    static class Flags { //флаги, государства рисуются сами
        /// <summary>
        /// Returns a frozen brush drawn on a 30 × 30 unit square, or null for an unknown code;
        /// freezing makes it read-only and usable from other threads.
        /// </summary>
        public static System.Windows.Media.Brush For(string code) {
            var flag = new System.Windows.Media.DrawingGroup();
            string[] colors;
            // The table lookups come first, so a listed code always gets its three bands; "IN"
            // then gets an extra dot below.
            if(Stripes.TryGetValue(code, out colors)) {
                for(var i = 0; i < 3; i++) Rect(flag, colors[i], 0, i * 10, 30, 10);
            } else if(Columns.TryGetValue(code, out colors)) {
                for(var i = 0; i < 3; i++) Rect(flag, colors[i], i * 10, 0, 10, 30);
            } else if(code == "PL") {
                Rect(flag, "#FFFFFF", 0, 0, 30, 15);
                Rect(flag, "#DC143C", 0, 15, 30, 15);
            } else if(code == "UA") {
                Rect(flag, "#0057B7", 0, 0, 30, 15);
                Rect(flag, "#FFD700", 0, 15, 30, 15);
            } else if(code == "FI") {
                Cross(flag, "#FFFFFF", "#003580");
            } else if(code == "SE") {
                Cross(flag, "#006AA7", "#FECC00");
            } else if(code == "GB") {
                Rect(flag, "#012169", 0, 0, 30, 30);
                Line(flag, "#FFFFFF", 6, 0, 0, 30, 30);
                Line(flag, "#FFFFFF", 6, 30, 0, 0, 30);
                Rect(flag, "#FFFFFF", 10, 0, 10, 30);
                Rect(flag, "#FFFFFF", 0, 10, 30, 10);
                Rect(flag, "#C8102E", 12, 0, 6, 30);
                Rect(flag, "#C8102E", 0, 12, 30, 6);
            } else if(code == "US") {
                for(var i = 0; i < 7; i++)
                    Rect(flag, i % 2 == 0 ? "#B22234" : "#FFFFFF", 0, i * 30d / 7, 30, 30d / 7);
                Rect(flag, "#3C3B6E", 0, 0, 16, 16);
            } else if(code == "TR") {
                Rect(flag, "#E30A17", 0, 0, 30, 30);
                // The second circle, in the background colour and shifted right, cuts a crescent
                // out of the first; the small third dot sits beside it.
                Dot(flag, "#FFFFFF", 12, 15, 7);
                Dot(flag, "#E30A17", 14.5, 15, 5.5);
                Dot(flag, "#FFFFFF", 21, 15, 2);
            } else if(code == "KZ") {
                Rect(flag, "#00AFCA", 0, 0, 30, 30);
                Dot(flag, "#FEC50C", 15, 13, 6);
                Rect(flag, "#FEC50C", 8, 21, 14, 2);
            } else if(code == "EU") {
                Rect(flag, "#003399", 0, 0, 30, 30);
                // Twelve dots, 30 degrees (π/6) apart on a radius-9 circle around (15, 15): i = 0
                // gives (24, 15), and i = 3 gives (15, 24) because y grows downward.
                for(var i = 0; i < 12; i++)
                    Dot(flag, "#FFCC00", 15 + 9 * System.Math.Cos(i * System.Math.PI / 6),
                        15 + 9 * System.Math.Sin(i * System.Math.PI / 6), 1.4);
            } else
                return null;
            if(code == "IN") Dot(flag, "#000080", 15, 15, 3.5);
            // Clipping to the square keeps the 6-wide diagonal strokes, which reach past the
            // corners, from enlarging the drawing, so every flag stretches the same way.
            flag.ClipGeometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 30, 30));
            var brush = new System.Windows.Media.DrawingBrush(flag);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Colours run top to bottom, each band 10 units high.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string[]> Stripes
            = new System.Collections.Generic.Dictionary<string, string[]> {
            {"EE", new[] {"#0072CE", "#111111", "#FFFFFF"}},
            {"DE", new[] {"#111111", "#DD0000", "#FFCE00"}},
            {"NL", new[] {"#AE1C28", "#FFFFFF", "#21468B"}},
            {"RU", new[] {"#FFFFFF", "#0039A6", "#D52B1E"}},
            {"LT", new[] {"#FDB913", "#006A44", "#C1272D"}},
            {"AT", new[] {"#ED2939", "#FFFFFF", "#ED2939"}},
            {"LV", new[] {"#9E3039", "#FFFFFF", "#9E3039"}},
            {"IN", new[] {"#FF9933", "#FFFFFF", "#138808"}},
            {"HU", new[] {"#CE2939", "#FFFFFF", "#477050"}},
            {"BG", new[] {"#FFFFFF", "#00966E", "#D62612"}},
            {"AM", new[] {"#D90012", "#0033A0", "#F2A800"}},
        };
        /// <summary>
        /// Colours run left to right, each column 10 units wide.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string[]> Columns
            = new System.Collections.Generic.Dictionary<string, string[]> {
            {"FR", new[] {"#0055A4", "#FFFFFF", "#EF4135"}},
            {"IT", new[] {"#009246", "#FFFFFF", "#CE2B37"}},
            {"IE", new[] {"#169B62", "#FFFFFF", "#FF883E"}},
            {"BE", new[] {"#111111", "#FDDA24", "#EF3340"}},
            {"RO", new[] {"#002B7F", "#FCD116", "#CE1126"}},
        };
        /// <summary>
        /// Parses a "#RRGGBB" string; a malformed string makes the converter throw.
        /// </summary>
        static System.Windows.Media.Brush Color(string hex) {
            return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(hex);
        }
        /// <summary>
        /// Filled with no outline, in the 30-unit coordinates.
        /// </summary>
        static void Rect(System.Windows.Media.DrawingGroup g, string color,
            double x, double y, double w, double h) {
            g.Children.Add(new System.Windows.Media.GeometryDrawing(Color(color), null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(x, y, w, h))));
        }
        static void Dot(System.Windows.Media.DrawingGroup g, string color,
            double x, double y, double r) {
            g.Children.Add(new System.Windows.Media.GeometryDrawing(Color(color), null,
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(x, y), r, r)));
        }
        /// <summary>
        /// Stroke only, with no fill; the pen's flat ends extend past the corners by half the
        /// width.
        /// </summary>
        static void Line(System.Windows.Media.DrawingGroup g, string color, double width,
            double x1, double y1, double x2, double y2) {
            g.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                new System.Windows.Media.Pen(Color(color), width),
                new System.Windows.Media.LineGeometry(new System.Windows.Point(x1, y1),
                    new System.Windows.Point(x2, y2))));
        }
        /// <summary>
        /// The vertical bar spans x 8 to 14, left of centre, and the horizontal bar spans y 12 to
        /// 18.
        /// </summary>
        static void Cross(System.Windows.Media.DrawingGroup g, string field, string cross) {
            Rect(g, field, 0, 0, 30, 30);
            Rect(g, cross, 8, 0, 6, 30);
            Rect(g, cross, 0, 12, 30, 6);
        }
    }
}
