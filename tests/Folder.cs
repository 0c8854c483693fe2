/*
 * Gives tests a fresh empty folder under the temp path and a loopback HTTP server that answers a
 * fixed number of requests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TalvaVio.Tests {
	// Пустая временная папка на время теста и маленький HTTP-сервер на 127.0.0.1.
	static class Folder {
		public static string New() {
			// The GUID in N form makes each folder unique, so tests never share files.
			var path = Path.Combine(Path.GetTempPath(), "talvavio-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		// Отвечает по очереди на каждый запрос телом, которое вернёт answer.
		public static string Serve(params Func<HttpListenerRequest, HttpListenerResponse, string>[] answers) {
			// A listener on port 0 gets a free port from the system; it is stopped so that
			// HttpListener can take that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			Task.Run(() => {
				// Each answer serves exactly one request, in order; after the last one the
				// listener stops, so an extra request finds no server.
				foreach (var answer in answers) {
					var context = listener.GetContext();
					var body = System.Text.Encoding.UTF8.GetBytes(answer(context.Request, context.Response));
					context.Response.ContentLength64 = body.Length;
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
				listener.Stop();
			});
			return url + "sub";
		}
	}
}
