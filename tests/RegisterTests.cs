/*
 * These tests run SybedorProvider jobs against a register process that StandIn starts behind a
 * virtual serial line, one StandIn per test inside a using block. A provider is disposed after
 * every job because it holds the port exclusively. Results are checked three ways: by what a job
 * returns, by the tables file the register rewrites, and by the error code that CommandTests.Code
 * reads from a thrown ApplicationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>The offline register jobs of SybedorProvider against the stand-in register.</summary>
	public class RegisterTests
	{
		/// <summary>
		/// Item data that WriteItem sends, later read back in a shorter form: 12.5 becomes 12.50,
		/// the name is cut to ten characters ("Pivo svetl"), and the last two fields become a
		/// single 0.
		/// </summary>
		private const string Plu = "Pivo;12.5;A;5;Pivo svetle 0,5;3;9";

		[Fact]
		public void DeviceSerialNumberComesFromTheRegister()
		{
			using var register = new StandIn(null, "--serial", "87654321");
			Assert.Equal("87654321", register.Use(p => p.DeviceSerialNumber));
		}

		[Fact]
		public void TestDeviceFindsTheRegisterOnAGivenPort()
		{
			using var register = new StandIn(null);
			// TestDevice is true only for the device id the register answers; id "2" on the same
			// port gets no reply.
			Assert.True(StandIn.Use(new SybedorProvider("1", "1", register.Port, 9600), p => p.TestDevice()));
			Assert.False(StandIn.Use(new SybedorProvider("2", "1", register.Port, 9600), p => p.TestDevice()));
		}

		[Fact]
		public void WriteThatTheLineHoldsPastItsTimeoutFailsWithCode06()
		{
			// Nothing reads the far end of this line, so the write waits once its buffers are full.
			using var line = new StandIn();
			var port = new SerialPortProvider { PortName = line.Port, WriteTimeout = 500 };
			port.Open();
			// 1 << 20 is 1,048,576 bytes, which is more than the line buffers take, so the write
			// outlasts the 500 ms WriteTimeout.
			Assert.Equal("06", CommandTests.Code(Assert.Throws<ApplicationException>(() => port.Write(new byte[1 << 20]))));
			port.Close();
		}

		[Fact]
		public void WrittenItemIsReadBackAsNormalised()
		{
			using var register = new StandIn(null);
			Assert.True(register.Use(p => p.WriteItem("Write0", 12, Plu)));
			Assert.Equal("Pivo;12.50;A;5;Pivo svetl;0", register.Use(p => p.ReadItemData("Read0", 12)));
			// The register stores each item as table;index;data, here table 0 and index 12.
			Assert.Equal("0;12;Pivo;12.50;A;5;Pivo svetl;0", File.ReadAllText(register.TablesFile).Trim());
		}

		[Fact]
		public void MissingItemEndsWithTheEndCode()
		{
			using var register = new StandIn("0;4;Rum;99.00;B;2;Rum;0\n");
			Assert.Equal("Rum;99.00;B;2;Rum;0", StandIn.Use(new SybedorProvider("1", "1", register.Port, 9600), provider =>
			{
				// Only index 4 is in the table, so reading index 3 fails.
				var error = Assert.Throws<ApplicationException>(() => provider.ReadItemData("Read0", 3));
				Assert.Equal("EndCode", error.Data["Cause"]);
				// The error closed the port; the next job opens the given port again.
				return provider.ReadItemData("Read0", 4);
			}));
		}

		[Fact]
		public void ItemOutOfTheTableIsRefused()
		{
			using var register = new StandIn(null);
			// WriteItem reports an index of 1000 as false instead of throwing.
			Assert.False(register.Use(p => p.WriteItem("Write0", 1000, Plu)));
		}

		[Fact]
		public void BadValueFailsBeforeAnythingIsSent()
		{
			// No register answers device 1 here: anything sent would end in code 40.
			using var register = new StandIn(null, "--ecr", "5");
			// X is not a category the tables use (A, B). Code 29 rather than 40 shows the value
			// was checked locally.
			var error = Assert.Throws<ApplicationException>(() => register.Use(p => p.WriteItem("Write0", 1, "Pivo;12.5;X;5;Pivo;0;0")));
			Assert.Equal("29", CommandTests.Code(error));
		}

		[Fact]
		public void DeleteItemRemovesAnExistingItem()
		{
			using var register = new StandIn("0;4;Rum;99.00;B;2;Rum;0\n");
			Assert.True(register.Use(p => p.DeleteItem("Delete0", 4)));
			Assert.False(register.Use(p => p.DeleteItem("Delete0", 4)));
			Assert.Equal("", File.ReadAllText(register.TablesFile).Trim());
		}

		[Fact]
		public void PluReportGivesTheIndexTheRegisterReports()
		{
			using var register = new StandIn("0;1;Pivo;12.50;A;5;Pivo;0\n0;3;Rum;99.00;B;2;Rum;0\n0;12;Cola;25.00;A;1;Cola;0\nS;1;3.000;37.50\nS;12;1.000;25.00\n");
			// Only indexes 1 and 12 have S sales lines; index 3 yields just "3;".
			Assert.Equal("1;Pivo;3.000;37.50", register.Use(p => p.TReadItem("PluReport", 1)).CsvRow);
			Assert.Equal("3;", register.Use(p => p.TReadItem("PluReport", 2)).CsvRow);
			Assert.Equal("12;Cola;1.000;25.00", register.Use(p => p.TReadItem("PluReport", 4)).CsvRow);
			Assert.Equal("0;", register.Use(p => p.TReadItem("PluReport", 13)).CsvRow);
		}

		[Fact]
		public void RequestForAnotherRegisterFailsAfterRetriesAndIsLogged()
		{
			using var register = new StandIn(null, "--ecr", "5");
			string logs = Path.Combine(Environment.CurrentDirectory, "logs");
			// Deleting the old logs leaves only this run's lines to count.
			if (Directory.Exists(logs)) Directory.Delete(logs, true);
			StandIn.WithSetting("Logging/@Enabled", "true", () =>
			{
				var error = Assert.Throws<ApplicationException>(() => register.Use(p => p.ReadItemData("Read0", 1)));
				Assert.Equal("40", CommandTests.Code(error));
			});
			string log = File.ReadAllText(Path.Combine(logs, "communication_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
			// Initialize for device 01, once for each of the three tries.
			Assert.Equal(3, Regex.Matches(log, "02 30 31 49 17 03").Count);
		}
	}
}
