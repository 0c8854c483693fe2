/*
 * Keeps a newest-first list of connection sessions, capped at 50, and stores it through Secret as
 * JSON rows of four strings: server, route, start ticks and end ticks. Open starts a session and
 * closes the previous one, Close stamps the end time, and each change rewrites the whole file. An
 * end still missing at save time is written as 0, so a session left open reloads as broken.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;

namespace TalvaVio
{
/// <summary>
/// Одно подключение. Свойства, а не поля: их показывает история в окне.
/// </summary>
public class Session
{
	public string Server { get; set; }
	public string Route { get; set; }
	public DateTime Start { get; set; }
	public DateTime? End { get; set; }
	public bool Broken { get; set; }
}

/// <summary>
/// История подключений.
/// </summary>
public class History
{
	public readonly List<Session> Items = new List<Session>();
	private readonly string file;

	/// <summary>
	/// Without a path nothing is loaded and Save returns at once, so this history lives only in
	/// memory.
	/// </summary>
	public History() { }

	public History(string path)
	{
		file = path;
		try
		{
			if (!File.Exists(file))
				return;
			// Rows arrive newest first, as Save wrote them. A read or parse failure is swallowed
			// by the catches below, and any rows added before it stay in the list.
			foreach (string[] e in new JavaScriptSerializer().Deserialize<List<string[]>>(Secret.Read(file)))
			{
				long start, last;
				if (e == null || e.Length != 4
					|| !long.TryParse(e[2], out start) || !long.TryParse(e[3], out last))
					continue;
				Session s = new Session { Server = e[0], Route = e[1], Start = new DateTime(start) };
				// An end of 0 marks a session saved while still open. Setting End to Start gives
				// every loaded session an End, so none of them can become Current.
				s.Broken = last == 0;
				s.End = new DateTime(s.Broken ? start : last);
				Items.Add(s);
				if (Items.Count == 50)
					break;
			}
		}
		catch (ArgumentException) { }
		catch (InvalidOperationException) { }
		catch (CryptographicException) { }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	private void Save()
	{
		if (file == null)
			return;
		List<string[]> rows = Items.Select(s => new string[] {
			s.Server,
			s.Route,
			s.Start.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
			(s.End.HasValue ? s.End.Value.Ticks : 0L).ToString(System.Globalization.CultureInfo.InvariantCulture)
		}).ToList();
		try
		{
			Secret.Write(file, new JavaScriptSerializer().Serialize(rows));
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	private Session Current
	{
		get { return Items.Count > 0 && !Items[0].End.HasValue ? Items[0] : null; }
	}

	public void Open(string server, string route, DateTime now)
	{
		Session cur = Current;
		// Opening the same server and route again while that session is still open keeps it
		// running instead of starting a duplicate.
		if (cur != null && cur.Server == server && cur.Route == route)
			return;
		Close(now);
		Items.Insert(0, new Session { Server = server, Route = route, Start = now });
		if (Items.Count > 50)
			Items.RemoveAt(Items.Count - 1);
		Save();
	}

	public void Close(DateTime now)
	{
		Session cur = Current;
		if (cur == null)
			return;
		cur.End = now;
		Save();
	}
}
}
