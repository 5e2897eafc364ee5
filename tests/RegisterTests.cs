using System;
using System.IO;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Belrovik.Sybedor.Communication.Tests
{
	public class RegisterTests
	{
		[Fact]
		public void DeviceSerialNumberComesFromTheRegister()
		{
			using var register = new StandIn("--serial", "87654321");
			var provider = new SybedorProvider("1");
			try
			{
				Assert.Equal("87654321", provider.DeviceSerialNumber);
			}
			finally
			{
				provider.Dispose();
			}
		}
	}
}
