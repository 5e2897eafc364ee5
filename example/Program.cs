// A caller of Belrovik.Sybedor.Communication: reads the register's serial number, writes a PLU
// and reads it back. Device 1 and its port come from Communic.cfg beside the executable.
using System;
using Belrovik.Sybedor.Communication;

SybedorProvider provider = new SybedorProvider("1");
try
{
	Console.WriteLine("Serial number: " + provider.DeviceSerialNumber);

	// Name;Price;VatGroup;Department;ShortName;Stock;Flags
	provider.WriteItem("Write0", 1, "Pivo světlé 0,5 l;12.5;A;1;Pivo světlé;10;1");

	CsvData row = new CsvData(1, provider.ReadItemData("Read0", 1));
	Console.WriteLine("PLU: " + row.CsvRow);
}
finally
{
	provider.Dispose();
}
