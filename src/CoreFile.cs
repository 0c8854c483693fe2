using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TalvaVio {
	// Ядро лежит в программе сжатым gzip и распаковывается по указанному пути.
	public static class CoreFile {
		// Запись только при отличии: размер и содержимое сравниваются, чтобы не будить диск и защиту.
		public static void Unpack(Stream gzip, string path) {
			var buf = new MemoryStream();
			using (var z = new GZipStream(gzip, CompressionMode.Decompress)) z.CopyTo(buf);
			var data = buf.ToArray();
			// The length is compared first, so a file of a different size is rewritten without
			// reading it.
			if (File.Exists(path) && new FileInfo(path).Length == data.Length &&
				File.ReadAllBytes(path).SequenceEqual(data)) return;
			// GetFullPath keeps GetDirectoryName from returning empty for a bare file name.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllBytes(path, data);
		}
	}
}
