/*
 * Exercises Configuration, CRC32 and CsvData on files written to a temporary folder, which Dispose
 * deletes with everything in it. Settings writes a small settings file with two devices, a numeric
 * and a non-numeric Communication attribute and a Logging flag. Each test reads or changes its own
 * copy, and changes reach the file only through SaveConfirguration. Paths given to GetSetting and
 * SetSetting start below the Settings root, while GetCount, GetPosition, GetBoolean and the node
 * methods take them from Settings down.
 */
using System;
using System.IO;
using System.Text;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	public class ConfigurationTests : IDisposable
	{
		/// <summary>
		/// xunit builds a new instance for each test, so every test gets a fresh folder of its own.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("sybedor-cfg-").FullName;

		public void Dispose() => Directory.Delete(folder, true);

		private string Write(string name, string text)
		{
			string file = Path.Combine(folder, name);
			File.WriteAllText(file, text);
			return file;
		}

		/// <summary>
		/// Each call rewrites settings.cfg, so a test that calls Settings again starts over from
		/// this text.
		/// </summary>
		private Configuration Settings() => new Configuration(Write("settings.cfg",
			"<Settings><Communication ReadTimeout=\"1000\" Bad=\"x\" />" +
			"<Logging Enabled=\"true\" />" +
			"<Devices><Device ID=\"1\" EcrNumber=\"1\" /><Device ID=\"2\" EcrNumber=\"2\" /></Devices></Settings>"));

		[Fact]
		public void Crc32OfBytesAndFileHasEightHexDigits()
		{
			var crc = new CRC32();
			// 123456789 is the usual CRC-32 check input, whose check value is CBF43926; the file
			// overload must give the same eight upper-case hex digits for the same bytes.
			Assert.Equal("CBF43926", crc.CalculateCRC32(Encoding.ASCII.GetBytes("123456789")));
			Assert.Equal("CBF43926", crc.CalculateCRC32(Write("data.bin", "123456789")));
			// A CRC below 0x10000000 keeps its leading zero.
			Assert.Equal("09E975FC", crc.CalculateCRC32(Encoding.ASCII.GetBytes("Z11")));
		}

		[Fact]
		public void CsvRowSplitsOnTheFirstDelimiter()
		{
			// Only the first ';' separates the index: 7 becomes ItemIndex and Pivo;12.50 stays
			// whole as Data, while CsvArray splits at every delimiter.
			var row = new CsvData { CsvRow = "7;Pivo;12.50" };
			Assert.Equal(7, row.ItemIndex);
			Assert.Equal("Pivo;12.50", row.Data);
			Assert.Equal(new[] { "7", "Pivo", "12.50" }, row.CsvArray);
		}

		/// <summary>
		/// 99999999999 is beyond the int range, so it fails as not a row number just as x does; a
		/// row with no delimiter at all gets the format message instead.
		/// </summary>
		[Theory]
		[InlineData("x;Pivo", "First element of data is not a row number.")]
		[InlineData("99999999999;Pivo", "First element of data is not a row number.")]
		[InlineData("Pivo", "Bad data format.")]
		public void CsvRowRejectsRowsWithoutANumber(string text, string message)
		{
			var row = new CsvData();
			Assert.Equal(message, Assert.Throws<ApplicationException>(() => row.CsvRow = text).Message);
		}

		[Fact]
		public void SettingIsSavedAndReloaded()
		{
			Configuration settings = Settings();
			settings.SetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber", "7");
			settings.SaveConfirguration();
			// The 8 is never saved: Reload rereads the file and drops it, and a second
			// Configuration on the same file shows that 7 reached disk.
			settings.SetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber", "8");
			settings.Reload();
			Assert.Equal("7", settings.GetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber"));
			Assert.Equal("7", new Configuration(Path.Combine(folder, "settings.cfg")).GetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber"));
		}

		[Fact]
		public void TypedGettersConvertOrFail()
		{
			Configuration settings = Settings();
			Assert.Equal(1000, settings.GetSettingInt("Communication/@ReadTimeout"));
			// The value x can't be read as a number, so the typed getter throws instead of
			// returning a default.
			Assert.Throws<ApplicationException>(() => settings.GetSettingInt("Communication/@Bad"));
			Assert.True(settings.GetBoolean("Settings/Logging/@Enabled"));
			// With true as the second argument, a missing attribute reads as false instead of
			// throwing; without it the error says the path is missing.
			Assert.False(settings.GetBoolean("Settings/Logging/@Missing", true));
			Assert.Contains("is missing", Assert.Throws<ApplicationException>(() => settings.GetBoolean("Settings/Logging/@Missing")).Message);
		}

		[Fact]
		public void NodesAreCountedClonedAndRemoved()
		{
			Configuration settings = Settings();
			Assert.Equal(2, settings.GetCount("Settings/Devices/Device"));
			// Positions count from 1 among the matching sibling nodes.
			Assert.Equal(2, settings.GetPosition("Settings/Devices/Device[@ID=\"2\"]"));

			// The clone is placed after the existing nodes, at position 3, with ID 3 and the
			// source's EcrNumber of 1; removing device 1 then moves device 2 up to position 1.
			settings.CloneConfigNode("Settings/Devices/Device[@ID=\"1\"]", "3");
			Assert.Equal(3, settings.GetPosition("Settings/Devices/Device[@ID=\"3\"]"));
			Assert.Equal("1", settings.GetSetting("Devices/Device[@ID=\"3\"]/@EcrNumber"));

			settings.RemoveConfigNode("Settings/Devices/Device[@ID=\"1\"]");
			Assert.Equal(2, settings.GetCount("Settings/Devices/Device"));
			Assert.Equal(1, settings.GetPosition("Settings/Devices/Device[@ID=\"2\"]"));
			Assert.Contains("is missing", Assert.Throws<ApplicationException>(() => settings.RemoveConfigNode("Settings/Devices/Device[@ID=\"9\"]")).Message);
		}

		[Fact]
		public void MissingOrBrokenFileIsReported()
		{
			Assert.Equal("Configuration XML file not found.", Assert.Throws<ApplicationException>(() => new Configuration(Path.Combine(folder, "none.cfg"))).Message);
			Assert.Equal("Configuration XML is not well formed.", Assert.Throws<ApplicationException>(() => new Configuration(Write("broken.cfg", "<Settings>"))).Message);
			Assert.Contains("is missing", Assert.Throws<ApplicationException>(() => Settings().GetSetting("Devices/Device[@ID=\"9\"]/@EcrNumber")).Message);
		}

		[Fact]
		public void MergeUpgradesAnOlderFile()
		{
			// This is an older layout, with DeleteReadTimeout but no LongResponseReadTimeout and
			// no BatchActions. MergeConfiguration writes the merged result back to the file, which
			// a new Configuration then reads. The missing timeout gets 15000, the old one is gone
			// (the optional read gives empty), and both batch command lists are added.
			string file = Write("old.cfg", "<Settings><Communication ReadTimeout=\"1000\" DeleteReadTimeout=\"9000\" /></Settings>");
			new Configuration(file).MergeConfiguration();

			var settings = new Configuration(file);
			Assert.Equal(15000, settings.GetSettingInt("Communication/@LongResponseReadTimeout"));
			Assert.Equal("", settings.GetSetting("Communication/@DeleteReadTimeout", true));
			Assert.Equal("Read0,Read1,Read2,Read4,Read5,Read6,Read15", settings.GetSetting("BatchActions/@LoadCommands"));
			Assert.Equal("Write0,Write1,Write2,Write4,Write5,Write6,Write7,Write15", settings.GetSetting("BatchActions/@UpdateCommands"));
		}
	}
}
