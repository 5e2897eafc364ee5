/*
 * Tests journal handling in two ways. Downloads go through SybedorProvider from a StandIn register
 * given a journal file; JournalParser and JournalSynchronization work only on files in a temporary
 * folder that Dispose deletes. Journal text is written in the encoding of device 1's command, code
 * page 1250, so national letters come back as written. The synchronisation journals are built from
 * hex record lines, where the parser output names 03 a receipt end and 14 a daily report. Printed
 * receipts follow between BONBEGIN and BONEND marks, and each daily report is followed by a CRC
 * line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>Journal download from the stand-in register, JournalParser and JournalSynchronization.</summary>
	public class JournalTests : IDisposable
	{
		private readonly string folder = Directory.CreateTempSubdirectory("sybedor-journal-").FullName;

		public void Dispose() => Directory.Delete(folder, true);

		/// <summary>
		/// The encoding is taken from the library so the file bytes match what the provider
		/// decodes.
		/// </summary>
		private static readonly Encoding Cp1250 = new SybedorCommand("1").SybedorEncoding;

		/// <summary>
		/// Twelve CRLF-ended lines with Czech letters; Download must return them exactly, line ends
		/// included.
		/// </summary>
		private static readonly string Journal = string.Concat(Enumerable.Range(1, 12).Select(i => $"Účtenka {i:000};Pivo světlé 0,5 l;2 x 12.50;25.00 Kč\r\n"));

		/// <summary>
		/// InitializeJournal2010 has to come first, since it asks the register for the journal;
		/// LoadJournal then returns it part by part, and an empty string ends the loop.
		/// </summary>
		private static string Download(SybedorProvider provider)
		{
			Assert.True(provider.InitializeJournal2010());
			var text = new StringBuilder();
			string part;
			while ((part = provider.LoadJournal()) != "") text.Append(part);
			return text.ToString();
		}

		[Fact]
		public void Journal2010IsLoadedWhole()
		{
			using var register = new StandIn(null, "--journal", "journal.txt");
			File.WriteAllBytes(Path.Combine(register.Folder, "journal.txt"), Cp1250.GetBytes(Journal));
			Assert.Equal(Journal, register.Use(Download));
		}

		[Fact]
		public void JournalThatDoesNotComeFails()
		{
			using var register = new StandIn(null);
			// Nothing asked for the journal, so none arrives; the read timeout is cut to 300 ms so
			// the wait ends quickly, and the failure comes as code 99 with a not-ready message.
			StandIn.WithSetting("Communication/@InteractiveReadTimeout", "300", () =>
			{
				var error = Assert.Throws<ApplicationException>(() => register.Use(provider => provider.LoadJournal()));
				Assert.Equal("99", CommandTests.Code(error));
				Assert.Equal("Device is not ready to load journal.", error.Message);
			});
		}

		[Fact]
		public void JournalCZIsReadLineByLine()
		{
			using var register = new StandIn(null, "--journal", "journal.txt");
			File.WriteAllBytes(Path.Combine(register.Folder, "journal.txt"), Cp1250.GetBytes("Účtenka 001\r\nPivo světlé;25.00\r\n"));
			register.Use(provider =>
			{
				// The register answers each line index with that line; an index past the last line
				// gets an error reply, which comes out of LoadJournalCZ as an empty string.
				Assert.Equal("Účtenka 001", provider.LoadJournalCZ(1));
				Assert.Equal("Pivo světlé;25.00", provider.LoadJournalCZ(2));
				Assert.Equal("", provider.LoadJournalCZ(3));
			});
		}

		[Fact]
		public void RawJournalIsParsedByTheMap()
		{
			string file = Path.Combine(folder, "journal.els");
			// The numbers are hex: 0x7D0 = 2000 with three decimals is 2.000, 0x4E2 = 1250 with
			// two is 12.50, and 0x9C4 = 2500 is the 25.00 total; VAT group 01 comes out as B. The
			// 99 line leaves no output line, and the result goes to an .elt file beside the source
			// with CRLF line ends.
			File.WriteAllText(file, string.Join("\n",
				"13" + "00" + "0002" + "261213103000" + "0005",
				// PIVO, Č (code 101), U (code 97), a control byte, padding; 2.000 x 12.50, VAT group 01
				"12" + "5049564F206561010000000000000000" + "000007D0" + "000004E2" + "01",
				"99ABCDEF",
				"03000009C401",
				"14" + "00" + "0002" + "261213103000" + "ABC123"));
			new JournalParser().ParseFile(file);
			Assert.Equal(string.Join("\r\n",
				"13;2;261213103000;Receipt=5",
				"12;PIVO ČU[01];2.000;12.50;B",
				"ReceiptEnd:03;Total=25.00;Card",
				"DailyReport:14;2;261213103000;ABC123", ""), File.ReadAllText(Path.ChangeExtension(file, "elt")));
		}

		[Fact]
		public void ParserTakesOnlyExistingElsFiles()
		{
			string other = Path.Combine(folder, "journal.txt");
			File.WriteAllText(other, "03000009C401");
			// Both a file without the .els extension and a missing .els file end in code 99.
			Assert.Equal("99", CommandTests.Code(Assert.Throws<ApplicationException>(() => new JournalParser().ParseFile(other))));
			Assert.Equal("99", CommandTests.Code(Assert.Throws<ApplicationException>(() => new JournalParser().ParseFile(Path.Combine(folder, "none.els")))));
		}

		/// <summary>
		/// A 12 record selling 2.000 x 12.50 in VAT group 01, the sale in report 2's first receipt.
		/// </summary>
		private const string Item = "12" + "50495645000000000000000000000000" + "000007D0" + "000004E2" + "01";

		// Two closed daily reports (2 and 3) and an open one (4); the CRC-32 lines are those of
		// CRC32.SelectJournalData, worked out apart from the library (report 2's has a leading zero).
		private static readonly string FirstJournal = string.Join("\n",
			"130000020000000000000001", Item, "03000009C401", "14000002000000000000ABC123",
			"130000030000000000000001", "03000004E200", "14000003000000000000ABC123",
			"130000040000000000000001", "03000001F400",
			"<<<BONBEGIN>>>", "PIVO 2x12.50", "TOTAL 25.00", "CASHIER 10", "<<<BONEND>>>",
			"<<<BONBEGIN>>>", "DAILY REPORT", "Z# 0002", "<<<BONEND>>>", "CRC: 08F6159B",
			"<<<BONBEGIN>>>", "RUM", "<<<BONEND>>>",
			"<<<BONBEGIN>>>", "DAILY REPORT", "Z# 0003", "<<<BONEND>>>", "CRC: 5CB3B6FB",
			"<<<BONBEGIN>>>", "COLA", "<<<BONEND>>>", "");

		// Report 4 goes on from receipt 2 and is closed.
		private static readonly string SecondJournal = string.Join("\n",
			"130000040000000000000002", "03000003E800", "14000004000000000000ABC123",
			"<<<BONBEGIN>>>", "FANTA", "<<<BONEND>>>",
			"<<<BONBEGIN>>>", "DAILY REPORT", "Z# 0004", "<<<BONEND>>>", "CRC: DA0B1EE5", "");

		[Fact]
		public void JournalIsSplitIntoDailyReportArchives()
		{
			var command = new SybedorCommand("1");
			string archive = Path.Combine(folder, "archiv");
			File.WriteAllText(Path.Combine(folder, "journal.1"), FirstJournal);
			// The working directory need not be writable.
			string workingDirectory = Environment.CurrentDirectory;
			// With /proc as the working directory, any write relative to it fails, so the archive
			// has to be placed under the folder passed to Synchronize; the old directory is
			// restored whatever happens.
			Environment.CurrentDirectory = "/proc";
			try
			{
				new JournalSynchronization().Synchronize(folder, command);
			}
			finally
			{
				Environment.CurrentDirectory = workingDirectory;
			}

			// The processed source gets an .ela copy beside it. Closed reports 2 and 3 are
			// archived under the ABC123 of their 14 record and the report number. Report 4 has no
			// closing record yet, so it is kept as .elp with nothing before the underscore.
			Assert.True(File.Exists(Path.Combine(folder, "journal.1.ela")));
			Assert.Equal(new[] { "ABC123_0002.ela", "ABC123_0003.ela", "_0004.elp" }, Directory.GetFiles(archive).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
			// Report 3's archive holds its own records and then the printed receipts that follow
			// report 2's CRC line, starting with RUM, so receipts go to the report whose CRC line
			// comes after them.
			Assert.StartsWith("130000030000000000000001\n03000004E200\n14000003000000000000ABC123\n<<<BONBEGIN>>>\nRUM\n", File.ReadAllText(Path.Combine(archive, "ABC123_0003.ela")));

			File.WriteAllText(Path.Combine(folder, "journal.2"), SecondJournal);
			// The second run closes report 4: the .elp goes away and the .ela keeps the earlier
			// part first, receipt 1 before receipt 2 and COLA before FANTA.
			new JournalSynchronization().Synchronize(folder, command);

			Assert.True(File.Exists(Path.Combine(folder, "journal.2.ela")));
			Assert.False(File.Exists(Path.Combine(archive, "_0004.elp")));
			string merged = File.ReadAllText(Path.Combine(archive, "ABC123_0004.ela"));
			Assert.StartsWith("130000040000000000000001\n03000001F400\n130000040000000000000002\n", merged);
			Assert.True(merged.IndexOf("COLA") < merged.IndexOf("FANTA"));
		}

		[Fact]
		public void DailyReportWithAWrongCrcFails()
		{
			// One digit changed in report 3's CRC line is enough to fail the whole run with code
			// 99.
			File.WriteAllText(Path.Combine(folder, "journal.1"), FirstJournal.Replace("CRC: 5CB3B6FB", "CRC: 5CB3B6FC"));
			var error = Assert.Throws<ApplicationException>(() => new JournalSynchronization().Synchronize(folder, new SybedorCommand("1")));
			Assert.Equal("99", CommandTests.Code(error));
			Assert.StartsWith("CRC error.", error.Message);
		}

		[Fact]
		public void MapIsSerializedAsItIsRead()
		{
			// Serialize writes the map to JournalMap.xml in the base directory. Reading that file
			// back must give the same records and fields, compared by name, type, length, decimals
			// and field-map count, with four records in all.
			JournalMap.Instance.Serialize();
			JournalMap read;
			using (var reader = new StreamReader(Path.Combine(AppContext.BaseDirectory, "JournalMap.xml")))
				read = (JournalMap)new XmlSerializer(typeof(JournalMap)).Deserialize(reader);
			Assert.Equal(
				JournalMap.Instance.Records.SelectMany(r => r.Fields.Select(f => (r.RecordID, r.Name, r.UseName, f.Name, f.Type, f.Length, f.DecimalPlaces, f.FieldMaps.Count))),
				read.Records.SelectMany(r => r.Fields.Select(f => (r.RecordID, r.Name, r.UseName, f.Name, f.Type, f.Length, f.DecimalPlaces, f.FieldMaps.Count))));
			Assert.Equal(4, read.Records.Count);
		}
	}
}
