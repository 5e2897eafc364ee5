/*
 * Checks SybedorCommand against the map and settings files shipped beside the tests. It covers
 * looking up commands by ID or name, which device-type map wins, the fields of a reply, how write
 * data is normalised or refused, and how text is coded. Most tests use device 1 with its
 * configured type, and compare with type 0 where the general map alone applies. The type-7 test
 * writes its own map file and settings node and removes both afterwards, so the shared files stay
 * as the other tests expect them. Errors are told apart by the ErrorCode entry in the exception's
 * Data, which Code reads for the other test classes too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>SybedorCommand on the shipped CmdMap.xml, CmdMap1.xml, CharMap.xml and Communic.cfg.</summary>
	public class CommandTests
	{
		private readonly SybedorCommand command = new SybedorCommand("1");

		/// <summary>
		/// Library errors carry their code as a string under the ErrorCode key of Exception.Data;
		/// when the key is absent this gives null, so a comparison with an expected code fails
		/// instead of throwing.
		/// </summary>
		internal static string Code(Exception error) => (string)error.Data["ErrorCode"];

		[Fact]
		public void CommandIsFoundByIdOrName()
		{
			Assert.Equal("Read0", command.GetCommandID("Read0"));
			Assert.Equal("Read0", command.GetCommandID("ReadPlu"));
			// ReadPlu resolves to Read0, so a name is a second key onto the same command; a name
			// matching nothing is refused with code 20 rather than returning null.
			Assert.Equal("20", Code(Assert.Throws<ApplicationException>(() => command.GetCommandID("ReadNothing"))));
		}

		[Fact]
		public void DeviceTypeFileOverridesTheGeneralOne()
		{
			// Under type 0 only the general CmdMap.xml applies, where Write7 is enabled; device
			// 1's own type disables it through CmdMap1.xml, and a command in neither map gives
			// false, not an error.
			var generic = new SybedorCommand("1", "0");
			Assert.True(generic.CommandEnabled("Write7"));
			Assert.False(command.CommandEnabled("Write7"));
			Assert.True(command.CommandEnabled("Write0"));
			Assert.False(command.CommandEnabled("Write99"));
		}

		[Fact]
		public void DeviceTypeFileGivesItsOwnIndexesAndPositions()
		{
			// Device type 7 is made here: its End sign stands at its own index, and its PLU report
			// reply begins with Total, which is the third field in CmdMap.xml.
			string map = Path.Combine(AppContext.BaseDirectory, "CmdMap7.xml");
			File.WriteAllText(map, "<Mapping><Constants><Constant ID=\"End\" Value=\"45\" IndexInRepsonse=\"3\" /></Constants><Commands>" +
				"<Command ID=\"PluReport\"><Response><DataMask><DataField ID=\"Total\" /></DataMask></Response></Command></Commands></Mapping>");
			var settings = new Configuration(StandIn.SettingsFile);
			// Type 7 gets type 1's settings by cloning its node, so only the map file differs; the
			// finally block removes the node and deletes the file so the shared settings and
			// folder are left as before.
			settings.CloneConfigNode("Settings/DeviceTypes/DeviceType[@ID=\"1\"]", "7");
			settings.SaveConfirguration();
			try
			{
				var type7 = new SybedorCommand("1", "7");
				// Done is not in the type-7 file, so its index 2 comes from CmdMap.xml, while End
				// takes the 3 given in the type-7 file.
				Assert.Equal((2, 3), (type7.DoneSignIndex, type7.EndSignIndex));
				Assert.Equal(0, type7.GetDataPosition("PluReport", "Total"));
			}
			finally
			{
				settings.RemoveConfigNode("Settings/DeviceTypes/DeviceType[@ID=\"7\"]");
				settings.SaveConfirguration();
				File.Delete(map);
			}
		}

		[Fact]
		public void LongResponseIsReadFromTheCommand()
		{
			Assert.True(command.LongResponse("OnlinePayment"));
			Assert.False(command.LongResponse("OnlineSale"));
		}

		[Fact]
		public void DataFieldsDescribeTheReply()
		{
			// Read0 has six fields; Stock, which write data carries, is not among them.
			List<DataField> fields = command.GetDataFields("Read0");
			Assert.Equal(new[] { "Name", "Price", "VatGroup", "Department", "ShortName", "Flags" }, fields.ConvertAll(f => f.ID));
			Assert.Equal(typeof(decimal), fields[1].ValueType);
			Assert.Equal(0.00m, fields[1].DefaultValue);
			Assert.Equal(1, fields[3].DefaultValue);
			Assert.Null(fields[0].DefaultValue);
			Assert.Equal(24, fields[0].MaxLength);
			Assert.True(fields[5].ReadOnly);
			Assert.False(fields[0].ReadOnly);

			Assert.True(command.DataExists("PluReport", "Amount"));
			Assert.False(command.DataExists("Read0", "Amount"));
			// Positions count from zero: Total is the third field of the PluReport reply, so 2,
			// while the type-7 map above puts it first at 0.
			Assert.Equal(2, command.GetDataPosition("PluReport", "Total"));
		}

		[Fact]
		public void WriteDataIsNormalised()
		{
			// Price to two decimals, ShortName cropped to 10, Stock removed, Flags sent as 0.
			Assert.Equal("Pivo;12.50;A;5;Pivo svetl;0", command.CheckWriteData("Write0", "Pivo;12.5;A;5;Pivo svetle 0,5;3;9"));
			// Empty fields are not checked.
			Assert.Equal("Pivo;;A;;;0", command.CheckWriteData("Write0", "Pivo;;A;;;;"));
			Assert.Equal("Pivo;12.50;A;5;Pivo;0", command.CheckData("Read0", "Pivo;12.5;A;5;Pivo;0"));
		}

		/// <summary>
		/// One rule for each code: 25 a value that doesn't parse, 26 below the range (price under
		/// zero, department 0), 27 above it (price 100000, department 100), 28 a Name over 24
		/// characters, 29 a VAT group outside the allowed set.
		/// </summary>
		[Theory]
		[InlineData("Pivo;abc;A;5;Pivo;0;0", "25")]
		[InlineData("Pivo;12.5;A;5x;Pivo;0;0", "25")]
		[InlineData("Pivo;-0.01;A;5;Pivo;0;0", "26")]
		[InlineData("Pivo;12.5;A;0;Pivo;0;0", "26")]
		[InlineData("Pivo;100000;A;5;Pivo;0;0", "27")]
		[InlineData("Pivo;12.5;A;100;Pivo;0;0", "27")]
		[InlineData("Pivo svetle vycapovane 0,5l;12.5;A;5;Pivo;0;0", "28")]
		[InlineData("Pivo;12.5;X;5;Pivo;0;0", "29")]
		public void WriteDataBreakingARuleIsRefused(string data, string code)
		{
			Assert.Equal(code, Code(Assert.Throws<ApplicationException>(() => command.CheckWriteData("Write0", data))));
		}

		[Fact]
		public void WrongFieldCountIsRefused()
		{
			// Two fields where Write0 expects seven are refused by message rather than by code;
			// the text is matched as the library spells it.
			Assert.Contains("less then length", Assert.Throws<ApplicationException>(() => command.CheckWriteData("Write0", "Pivo;12.5")).Message);
		}

		[Fact]
		public void TextIsCodedByCharMapOrCodePage()
		{
			// Type 0: upper case, national letters through CharMap.xml (Č is code 101).
			var generic = new SybedorCommand("1", "0");
			// Under type 0, Č goes through CharMap.xml and the Latin letters become upper-case
			// ASCII, A 65 and J 74, so decoding gives back ČAJ, not čaj.
			Assert.Equal(new byte[] { 101, 65, 74 }, generic.CodeData("čaj"));
			Assert.Equal("ČAJ", generic.DecodeData(new byte[] { 101, 65, 74 }));
			// Type 1: code page 1250.
			Assert.Equal(new byte[] { 0xE8, 0x61, 0x6A }, command.CodeData("čaj"));
			Assert.Equal("čaj", command.DecodeData(new byte[] { 0xE8, 0x61, 0x6A }));
		}
	}
}
