using System.Collections.Generic;

namespace TalvaVio {
	/// <summary>
	/// One entry of the server list; Name is unique within a Store and is used as the outbound tag
	/// in the sing-box config.
	/// </summary>
	public class Server {
		public string Link;
		public string Name;
		public string Type;
		public string Address;
		public string Origin = "";   // id подписки, из которой пришёл; обновление заменяет строки ровно этого источника
		public Dictionary<string, object> Outbound;   // полное описание для sing-box
		public Profile Profile;       // если задан, сервер — профиль балансера с полными outbound-ами
	}
}
