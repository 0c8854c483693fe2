using System;
using System.Text;
using System.Security.Cryptography;

namespace TalvaVio
{

public static class Names
{
	/// <summary>
	/// Ключ выбора по источнику: первые 8 байт SHA-256. Пусто только у ручного добавления.
	/// </summary>
	public static string Key(string origin)
	{
		if (origin == "")
			return "manual";
		using (SHA256 h = SHA256.Create())
			return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(origin)), 0, 8)
				.Replace("-", "").ToLowerInvariant();
	}

	/// <summary>
	/// Меньший пинг идёт первым, нераспознанный - после всех.
	/// </summary>
	public static int PingOrder(string ping)
	{
		int v;
		// Only the first space-separated token counts. For example, "42 ms" gives 42, while null
		// or "timeout" gives int.MaxValue.
		return ping != null && int.TryParse(ping.Split(' ')[0], out v) ? v : int.MaxValue;
	}

	/// <summary>
	/// Имя сервиса может содержать флаг ("🇩🇪 DE-1"): по нему видно, куда выйдет соединение.
	/// Код страны выношу отдельно, остальное имя остаётся.
	/// </summary>
	public static string Split(string name, out string country)
	{
		country = "";
		StringBuilder rest = new StringBuilder();
		StringBuilder code = new StringBuilder();
		for (int i = 0; i < name.Length; i++)
		{
			// A flag is two regional indicator symbols, each a surrogate pair with high half D83C.
			// The low half DDE6..DDFF maps to A..Z, so DDE9 followed by DDEA gives "DE".
			if (name[i] == '\uD83C' && i + 1 < name.Length
				&& name[i + 1] >= '\uDDE6' && name[i + 1] <= '\uDDFF')
			{
				code.Append((char)('A' + (name[++i] - '\uDDE6')));
				// Only the first two letters become the country. Any later indicator symbols are
				// still removed from the name.
				if (code.Length == 2 && country == "")
					country = code.ToString();
			}
			else
				rest.Append(name[i]);
		}
		string[] words = rest.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		string title = string.Join(" ", words);
		// A name made only of flags keeps its original text instead of becoming empty.
		return title == "" ? name : title;
	}
}
}
