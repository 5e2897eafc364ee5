/*
 * Drives online selling and both logo uploads through SybedorProvider against a StandIn register
 * started with the options each test needs. The online test takes one receipt through a sale, two
 * payments and release, then writes offline. The logo tests build small BMP-like byte arrays and
 * check what the register stored. That is either the raw pixel stream in a logo file or 64 rows in
 * table L of its tables file.
 */
using System;
using System.IO;
using System.Linq;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	/// <summary>Online mode and logo upload against the stand-in register.</summary>
	public class OnlineAndLogoTests
	{
		[Fact]
		public void OnlineReceiptIsSoldPaidAndReleased()
		{
			using var register = new StandIn(null, "--online");
			register.Use(provider =>
			{
				provider.Mode = CommunicationMode.Online;
				provider.StartOnline();
				// LastSuccessedCommandIndex;ReceiptTotal
				Assert.Equal("0;0.00", provider.OnlineResponseData);

				Assert.True(provider.OnlineWriteCommand("OnlineSale", "Pivo;12.5;2;A", false));
				// The register adds price times quantity, 12.5 x 2 = 25.00, and counts the sale as
				// its first successful command.
				Assert.Equal("1;25.00", provider.OnlineResponseData);

				// A payment of 20 is below the 25.00 total, so both numbers stay as they were and
				// the call reports false; a payment of 25 clears the total and counts a second
				// command.
				Assert.False(provider.OnlineWriteCommand("OnlinePayment", "20", false));
				Assert.Equal("1;25.00", provider.OnlineResponseData);

				Assert.True(provider.OnlineWriteCommand("OnlinePayment", "25", false));
				Assert.Equal("2;0.00", provider.OnlineResponseData);

				// After release the register leaves online mode and stops adding index and total
				// to its serial number, so no data is left; ordinary writes then work in offline
				// mode.
				Assert.True(provider.OnlineWriteCommand("OnlineRelease", "", true));
				Assert.Equal("", provider.OnlineResponseData);

				provider.Mode = CommunicationMode.Offline;
				Assert.True(provider.WriteItem("Write1", 1, "Napoje"));
			});
		}

		/// <summary>A BMP of the given size whose pixel data starts at byte 62, as its header says.</summary>
		private static byte[] Bitmap(int length)
		{
			byte[] bitmap = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 1)).ToArray();
			bitmap[0] = (byte)'B';
			bitmap[1] = (byte)'M';
			BitConverter.GetBytes(62).CopyTo(bitmap, 10);
			return bitmap;
		}

		[Fact]
		public void LogoPixelsReachTheRegister()
		{
			using var register = new StandIn(null, "--logo", "logo.bin");
			// 62 header bytes and 128 of pixels; the register always reads eight parts of 256,
			// 2048 bytes, so the rest of its file is zeros.
			byte[] bitmap = Bitmap(62 + 128);
			register.Use(provider =>
			{
				provider.LoadLogo(bitmap);
			});
			string logo = Path.Combine(register.Folder, "logo.bin");
			// The register writes the file only after all eight parts, which can be after Use
			// returns, so the test waits for the full length.
			StandIn.WaitFor(() => File.Exists(logo) && new FileInfo(logo).Length == 2048);
			Assert.Equal(bitmap.Skip(62).Concat(new byte[2048 - 128]), File.ReadAllBytes(logo));
		}

		[Fact]
		public void LogoRowsAreWrittenFromTheLastOne()
		{
			using var register = new StandIn(null);
			// 3134 - 62 = 3072 pixel bytes, 64 rows of 48. Row 1 holds the last 48 bytes of the
			// bitmap and row 64 the first 48 after the header, each sent as hex to table L.
			byte[] bitmap = Bitmap(3134);
			register.Use(provider =>
			{
				Assert.True(provider.LoadLogoN(bitmap));
			});
			string[] rows = File.ReadAllLines(register.TablesFile).Where(l => l.StartsWith("L;")).ToArray();
			Assert.Equal(64, rows.Length);
			Assert.Contains("L;1;" + Convert.ToHexString(bitmap, 3134 - 48, 48), rows);
			Assert.Contains("L;64;" + Convert.ToHexString(bitmap, 62, 48), rows);
		}

		[Fact]
		public void LogoOfAnotherSizeIsRefused()
		{
			// No register answers device 1 here: anything sent would end in code 40.
			using var register = new StandIn(null, "--ecr", "5");
			register.Use(provider =>
			{
				// 3000 - 62 = 2938 is not a whole number of 48-byte rows, so the size is refused
				// with code 99.
				Assert.Equal("99", CommandTests.Code(Assert.Throws<ApplicationException>(() => provider.LoadLogoN(Bitmap(3000)))));
			});
		}
	}
}
