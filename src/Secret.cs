using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalvaVio {
	// Файлы с доступами: зашифрованы под этот компьютер и эту учётную запись (DPAPI).
	public static class Secret {
		public static string Read(string path) {
			bool migrated;
			return Read(path, out migrated);
		}

		// Чужой зашифрованный файл бросает CryptographicException. Файл прежнего формата — простой
		// текст UTF-8 без нулевых байтов: он отдаётся как есть, и migrated просит переписать его.
		public static string Read(string path, out bool migrated) {
			var data = File.ReadAllBytes(path);
			migrated = false;
			try {
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
			} catch (CryptographicException) {
				var text = Encoding.UTF8.GetString(data);
				if (Array.IndexOf(data, (byte)0) >= 0 || text.IndexOf('\uFFFD') >= 0) throw;
				migrated = true;
				return text;
			}
		}

		public static void Write(string path, string text) {
			Lists.Save(Path.GetFullPath(path), ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
		}
	}
}
