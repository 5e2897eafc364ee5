/*
 * Reads statements from the archive reader of a StandIn register through
 * SybedorProvider.SybedorReaderRead, run in a BackgroundWorker. The statements file holds twelve
 * numbered, dated lines in code page 1250. Read wires up the worker's progress and completion
 * events and starts it inside Use, so the provider exists while it runs. It waits for completion
 * before returning the bytes reported. The tests check reading everything across several blocks,
 * choosing the later statements by number or date, cancelling before the first block, and the info
 * text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>The archive reader through SybedorProvider and a BackgroundWorker, against the stand-in.</summary>
	public class ReaderTests
	{
		private static readonly Encoding Cp1250 = new SybedorCommand("1").SybedorEncoding;

		// Statement i of 12, dated i March 2026: about 1.2 kB in all, five blocks.
		private static string Text(int i) => $"Výpis {i:00} " + new string((char)('A' + i), 90);

		/// <summary>
		/// Each statement ends with CRLF, as the register sends them.
		/// </summary>
		private static string Texts(params int[] numbers) => string.Concat(numbers.Select(i => Text(i) + "\r\n"));

		private static StandIn Register()
		{
			var register = new StandIn(null, "--statements", "statements.txt");
			File.WriteAllText(Path.Combine(register.Folder, "statements.txt"),
				string.Concat(Enumerable.Range(1, 12).Select(i => $"{i};2026-03-{i:00};{Text(i)}\n")), Cp1250);
			return register;
		}

		/// <summary>Reads into a file in a worker, as a caller does; gives the bytes reported as progress.</summary>
		private static int Read(StandIn register, int number, DateTime date, string file, bool cancel = false)
		{
			var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			int progress = 0;
			Exception error = null;
			var done = new ManualResetEventSlim();
			// Progress events can be raised on other threads, so the total is added atomically.
			worker.ProgressChanged += (sender, e) => Interlocked.Add(ref progress, e.ProgressPercentage);
			worker.RunWorkerCompleted += (sender, e) =>
			{
				error = e.Error;
				done.Set();
			};
			register.Use(provider =>
			{
				// The handler is attached inside Use because the provider only exists there; a
				// cancel requested before the read starts must stop it before any block is taken.
				worker.DoWork += (sender, e) =>
				{
					if (cancel) worker.CancelAsync();
					provider.SybedorReaderRead(number, date, file, worker);
				};
				worker.RunWorkerAsync();
				// Use must not return before the worker finishes, so the read gets up to 30
				// seconds; an exception from DoWork comes back through RunWorkerCompleted and is
				// asserted after.
				Assert.True(done.Wait(30000));
			});
			Assert.Null(error);
			return progress;
		}

		[Fact]
		public void AllStatementsAreReadInBlocks()
		{
			using StandIn register = Register();
			string file = Path.Combine(register.Folder, "all.txt");
			int progress = Read(register, 0, DateTime.MinValue, file);
			// Each statement is 9 + 90 = 99 characters plus CRLF, 101 bytes; twelve make 1212,
			// sent as four blocks of 256 and one of 188, with an acknowledgement between blocks.
			Assert.Equal(Texts(Enumerable.Range(1, 12).ToArray()), File.ReadAllText(file, Cp1250));
			StandIn.WaitFor(() => progress > 1000);
		}

		[Fact]
		public void StatementsAreChosenByNumberOrDate()
		{
			using StandIn register = Register();
			string byNumber = Path.Combine(register.Folder, "number.txt");
			string byDate = Path.Combine(register.Folder, "date.txt");
			// Number 9 is sent as two bytes, low byte first, and picks statements 9 to 12; the
			// date is sent as day, month and year after 2000 and picks those dated from 11 March
			// on.
			Read(register, 9, DateTime.MinValue, byNumber);
			Read(register, 0, new DateTime(2026, 3, 11), byDate);
			Assert.Equal(Texts(9, 10, 11, 12), File.ReadAllText(byNumber, Cp1250));
			Assert.Equal(Texts(11, 12), File.ReadAllText(byDate, Cp1250));
		}

		[Fact]
		public void CancelledReadTakesNoBlock()
		{
			using StandIn register = Register();
			string file = Path.Combine(register.Folder, "cancelled.txt");
			Read(register, 0, DateTime.MinValue, file, cancel: true);
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void InfoTellsWhatTheReaderHolds()
		{
			using StandIn register = Register();
			register.Use(provider =>
			{
				// The register builds this text from the count and the lowest and highest numbers
				// and dates in its file.
				Assert.Equal("Statements 12, numbers 1 to 12, 2026-03-01 to 2026-03-12", provider.SybedorReaderInfo());
			});
		}
	}
}
