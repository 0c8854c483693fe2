/*
 * Checks that History stores sessions in a file and reads them back newest first, capped at 50.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TalvaVio.Tests {
	public class HistoryTests {
		[Fact]
		public void HistoryIsKeptAcrossARestart() {
			var file = Path.Combine(Folder.New(), "history");
			var t = new DateTime(2026, 5, 1, 10, 0, 0);
			var history = new History(file);
			history.Open("A", "Весь трафик", t);
			// The same server and route opened again starts no new entry, so the first A keeps its
			// start t and ends at the next Open, at t plus 10 minutes.
			history.Open("A", "Весь трафик", t.AddMinutes(5));
			history.Open("A", "Выборочно", t.AddMinutes(10));
			history.Close(t.AddMinutes(20));
			history.Open("B", "Выборочно", t.AddMinutes(30));

			// Read back from the file, the session left open (B) is marked broken with its end
			// equal to its start; sessions ended by Close or by the next Open are not broken.
			var back = new History(file).Items;
			Assert.Equal(new[] { "B", "A", "A" }, back.Select(s => s.Server));
			Assert.Equal(new[] { "Выборочно", "Выборочно", "Весь трафик" }, back.Select(s => s.Route));
			Assert.Equal(new DateTime?[] { t.AddMinutes(30), t.AddMinutes(20), t.AddMinutes(10) }, back.Select(s => s.End));
			Assert.Equal(new[] { true, false, false }, back.Select(s => s.Broken));
			Assert.Equal(t, back[2].Start);

			// Sixty more sessions go past the cap: only 50 are kept, in memory and in the file,
			// with the newest first.
			for (var i = 0; i < 60; i++) history.Open("S" + i, "Весь трафик", t.AddHours(i + 1));
			Assert.Equal(50, history.Items.Count);
			Assert.Equal("S59", new History(file).Items[0].Server);
			Assert.Equal(50, new History(file).Items.Count);
		}
	}
}
