// The sing-box stand-in: not sing-box. sing-box cannot be had on this machine, so the program
// carries this small console program in its place; the build gzips it into the core.gz resource
// unless -p:Core=<path to sing-box.exe> names a real core. It takes the two command forms the
// program uses and does their work for real, on loopback only:
//   rule-set decompile <in.srs> -o <out.json>
//       understands only its own layout of a binary rule set: "SRS", one version byte, then the
//       rule set's JSON source in UTF-8, which it writes out; any other file is an error (exit 1).
//   run -c <config.json>
//       reads the config the program writes: serves the mixed inbound as a plain HTTP proxy
//       (CONNECT and absolute-URI requests) that connects straight to the target, so there is no
//       tunnel at all; serves the clash API on external_controller with its Bearer secret:
//       GET /proxies/<name>/delay times a TCP connect to that outbound's server, and
//       PUT /proxies/<selector> {"name":..} switches the selector. Runs until killed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SingBoxStandIn {
	static class Program {
		static readonly Dictionary<string, IDictionary<string, object>> Outbounds = new Dictionary<string, IDictionary<string, object>>();
		static readonly Dictionary<string, string> Selected = new Dictionary<string, string>();
		static string secret = "";

		static int Main(string[] args) {
			try {
				if (args.Length == 5 && args[0] == "rule-set" && args[1] == "decompile" && args[3] == "-o")
					return Decompile(args[2], args[4]);
				if (args.Length == 3 && args[0] == "run" && args[1] == "-c") {
					Run(args[2]);
					return 0;
				}
				Console.Error.WriteLine("usage: sing-box run -c <config.json> | rule-set decompile <in.srs> -o <out.json>");
			} catch (Exception e) {
				Console.Error.WriteLine("FATAL " + e.Message);
			}
			return 1;
		}

		static int Decompile(string input, string output) {
			var data = File.ReadAllBytes(input);
			if (data.Length < 4 || data[0] != 'S' || data[1] != 'R' || data[2] != 'S')
				throw new InvalidDataException("not a rule-set file: " + input);
			// Bad UTF-8 or JSON throws as well.
			var json = new UTF8Encoding(false, true).GetString(data, 4, data.Length - 4);
			new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
			File.WriteAllText(output, json);
			return 0;
		}

		static void Run(string path) {
			var config = (IDictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path));
			foreach (IDictionary<string, object> o in (object[])config["outbounds"]) {
				Outbounds[(string)o["tag"]] = o;
				if ((string)o["type"] == "selector")
					Selected[(string)o["tag"]] = o.ContainsKey("default") ? (string)o["default"] : (string)((object[])o["outbounds"])[0];
			}
			var mixed = ((object[])config["inbounds"]).Cast<IDictionary<string, object>>().First(i => (string)i["type"] == "mixed");
			var api = (IDictionary<string, object>)((IDictionary<string, object>)config["experimental"])["clash_api"];
			secret = api.ContainsKey("secret") ? (string)api["secret"] : "";
			var controller = ((string)api["external_controller"]).Split(':');
			var proxy = Listen(IPAddress.Parse((string)mixed["listen"]), Convert.ToInt32(mixed["listen_port"]));
			var control = Listen(IPAddress.Parse(controller[0]), int.Parse(controller[1]));
			new Thread(() => Serve(proxy, Proxy)) { IsBackground = true }.Start();
			Serve(control, Api);
		}

		static TcpListener Listen(IPAddress address, int port) {
			var listener = new TcpListener(address, port);
			listener.Start();
			return listener;
		}

		static void Serve(TcpListener listener, Action<TcpClient> handle) {
			while (true) {
				var client = listener.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(delegate {
					try { handle(client); }
					catch (Exception) { }
					finally { client.Close(); }
				});
			}
		}

		// The request line and headers, read a byte at a time so nothing of the body is taken.
		static string[] ReadHead(Stream stream) {
			var head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n")) {
				var b = stream.ReadByte();
				if (b < 0 || head.Length > 65536) throw new IOException("bad request");
				head.Append((char)b);
			}
			return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		static string Header(string[] head, string name) {
			var line = head.Skip(1).FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
			return line == null ? null : line.Substring(name.Length + 1).Trim();
		}

		static void Proxy(TcpClient client) {
			var stream = client.GetStream();
			var head = ReadHead(stream);
			var request = head[0].Split(' ');
			TcpClient target = new TcpClient();
			byte[] first;
			try {
				if (request[0] == "CONNECT") {
					var colon = request[1].LastIndexOf(':');
					target.Connect(request[1].Substring(0, colon).Trim('[', ']'), int.Parse(request[1].Substring(colon + 1)));
					first = null;
					Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
				} else {
					var uri = new Uri(request[1]);
					target.Connect(uri.Host, uri.Port);
					// One request per connection: the target closes after it.
					var lines = new[] { request[0] + " " + uri.PathAndQuery + " " + request[2] }
						.Concat(head.Skip(1).Where(l => !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
						.Concat(new[] { "Connection: close", "", "" });
					first = Encoding.ASCII.GetBytes(string.Join("\r\n", lines));
				}
			} catch (SocketException) {
				Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				return;
			}
			using (target) {
				var upstream = target.GetStream();
				if (first != null) upstream.Write(first, 0, first.Length);
				var up = new Thread(() => {
					try { stream.CopyTo(upstream); target.Client.Shutdown(SocketShutdown.Send); }
					catch (Exception) { }
				}) { IsBackground = true };
				up.Start();
				upstream.CopyTo(stream);
			}
		}

		static void Api(TcpClient client) {
			var stream = client.GetStream();
			var head = ReadHead(stream);
			var request = head[0].Split(' ');
			var length = Header(head, "Content-Length");
			var body = new byte[length == null ? 0 : int.Parse(length)];
			for (var read = 0; read < body.Length; ) {
				var n = stream.Read(body, read, body.Length - read);
				if (n <= 0) break;
				read += n;
			}
			if (Header(head, "Authorization") != "Bearer " + secret) {
				Reply(stream, 401, "{\"message\":\"Unauthorized\"}");
				return;
			}
			var target = request[1].Split('?');
			var query = target.Length > 1 ? target[1] : "";
			var parts = target[0].Trim('/').Split('/');
			var name = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
			if (parts[0] != "proxies" || !Outbounds.ContainsKey(name)) {
				Reply(stream, 404, "{\"message\":\"Resource not found\"}");
				return;
			}
			if (request[0] == "GET" && parts.Length == 3 && parts[2] == "delay") {
				var timeout = 5000;
				foreach (var pair in query.Split('&'))
					if (pair.StartsWith("timeout=")) int.TryParse(pair.Substring(8), out timeout);
				var delay = Delay(name, timeout);
				if (delay < 0) Reply(stream, 504, "{\"message\":\"Timeout\"}");
				else Reply(stream, 200, "{\"delay\":" + delay + "}");
			} else if (request[0] == "PUT" && parts.Length == 2) {
				object wanted = null;
				try {
					var json = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as IDictionary<string, object>;
					if (json != null) json.TryGetValue("name", out wanted);
				} catch (ArgumentException) { }
				var members = Outbounds[name].ContainsKey("outbounds") ? ((object[])Outbounds[name]["outbounds"]).Cast<string>() : new string[0];
				if (!Selected.ContainsKey(name) || !(wanted is string) || !members.Contains((string)wanted)) {
					Reply(stream, 400, "{\"message\":\"Body invalid\"}");
					return;
				}
				lock (Selected) Selected[name] = (string)wanted;
				Reply(stream, 204, "");
			} else Reply(stream, 405, "{\"message\":\"Method not allowed\"}");
		}

		// Milliseconds of a TCP connect to the server behind the outbound; -1 when it fails.
		static int Delay(string name, int timeout) {
			var o = Outbounds[name];
			// A selector stands for its current choice, a urltest for its first member.
			while (o.ContainsKey("outbounds")) {
				string next;
				lock (Selected)
					next = Selected.ContainsKey((string)o["tag"]) ? Selected[(string)o["tag"]] : (string)((object[])o["outbounds"])[0];
				o = Outbounds[next];
			}
			if (!o.ContainsKey("server")) return -1;
			var watch = Stopwatch.StartNew();
			using (var c = new TcpClient()) {
				try {
					if (!c.ConnectAsync((string)o["server"], Convert.ToInt32(o["server_port"])).Wait(timeout)) return -1;
				} catch (AggregateException) {
					return -1;
				}
			}
			return (int)watch.ElapsedMilliseconds;
		}

		static void Reply(Stream stream, int code, string body) {
			var data = Encoding.UTF8.GetBytes(body);
			Write(stream, "HTTP/1.1 " + code + " " + (code < 300 ? "OK" : "Error") + "\r\nContent-Type: application/json\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(data, 0, data.Length);
		}

		static void Write(Stream stream, string text) {
			var data = Encoding.ASCII.GetBytes(text);
			stream.Write(data, 0, data.Length);
		}
	}
}
