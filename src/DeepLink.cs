using System.IO.MemoryMappedFiles;
using System.Text;

namespace TalvaVio {
	// Ссылку из второй копии программы первой передаёт общая память: длина, затем UTF-8.
	public static class DeepLink {
		public static void Put(MemoryMappedFile box, string link) {
			var data = Encoding.UTF8.GetBytes(link);
			using (var view = box.CreateViewAccessor()) {
				view.WriteArray(4, data, 0, data.Length);
				view.Write(0, data.Length);
			}
		}

		// Возвращает ссылку и опустошает ящик; пустой ящик — null.
		public static string Take(MemoryMappedFile box) {
			using (var view = box.CreateViewAccessor()) {
				var length = view.ReadInt32(0);
				if (length <= 0) return null;
				var data = new byte[length];
				view.ReadArray(4, data, 0, length);
				view.Write(0, 0);
				return Encoding.UTF8.GetString(data);
			}
		}
	}
}
