// Stand-in for a Sybedor cash register and its archive reader (a device, not rebuilt here). It opens
// its end of a virtual serial line and answers the library's requests in the frame layout of
// src/CmdMap.xml from its own state: tables in a plain text file (saved after every change), online mode,
// a logo upload, a journal and the reader's statements.
//
// SybedorRegister --port PATH [--serial 12345678] [--ecr 1] [--tables FILE] [--online]
//                 [--logo FILE] [--journal FILE] [--statements FILE]
using System.Globalization;
using System.Text;

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
{
	options[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}
new Register(options).Run();

class Register
{
	const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ACK = 0x06, ETB = 0x17, ESC = 0x1B;
	const int TableSize = 999;
	// Bytes are kept as they came, one char per byte.
	static readonly Encoding Bytes = Encoding.Latin1;

	readonly Dictionary<string, string> options;
	readonly Stream port;
	readonly string serial, deviceID, tablesFile;
	readonly SortedDictionary<string, SortedDictionary<int, string>> tables = new SortedDictionary<string, SortedDictionary<int, string>>();
	bool online, journalPending;
	int lastSuccessedCommandIndex;
	decimal receiptTotal;

	public Register(Dictionary<string, string> options)
	{
		this.options = options;
		serial = Option("serial", "12345678");
		deviceID = Option("ecr", "1").PadLeft(2, '0');
		online = options.ContainsKey("online");
		tablesFile = Option("tables", null);
		if (tablesFile != null && File.Exists(tablesFile))
		{
			// One item a line: table;index;data
			foreach (string line in File.ReadAllLines(tablesFile, Bytes).Where(l => l.Length > 0))
			{
				string[] parts = line.Split(';', 3);
				Table(parts[0])[int.Parse(parts[1])] = parts[2];
			}
		}
		port = new FileStream(Option("port", null), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
	}

	string Option(string name, string defaultValue) => options.TryGetValue(name, out string value) ? value : defaultValue;

	SortedDictionary<int, string> Table(string id)
	{
		if (!tables.ContainsKey(id)) tables[id] = new SortedDictionary<int, string>();
		return tables[id];
	}

	public void Run()
	{
		if (options.ContainsKey("logo")) TakeLogo(options["logo"]);
		int first;
		while ((first = port.ReadByte()) >= 0)
		{
			if (first == STX) Frame();
			else if (first == ESC) ReaderRequest();
			else if (first == EOT && journalPending)
			{
				// The journal follows the Dispose after a Journal2010 request, unframed.
				journalPending = false;
				Send(File.ReadAllBytes(options["journal"]));
			}
		}
	}

	byte ReadByte()
	{
		int value = port.ReadByte();
		if (value < 0) Environment.Exit(0);
		return (byte)value;
	}

	byte[] ReadBytes(int count) => Enumerable.Range(0, count).Select(_ => ReadByte()).ToArray();

	void Send(byte[] bytes)
	{
		port.Write(bytes, 0, bytes.Length);
		port.Flush();
	}

	#region Frames

	/// <summary>
	/// The CRC of a frame: every byte after STX up to ETX, then two zero bytes, shifted in most
	/// significant bit first; 0x8001 is xored in whenever a 1 falls out of the top.
	/// </summary>
	static byte[] Crc(IEnumerable<byte> bytes)
	{
		int crc = 0;
		foreach (byte value in bytes.Concat(new byte[] { 0, 0 }))
		{
			for (int bit = 7; bit >= 0; bit--)
			{
				bool top = (crc & 0x8000) != 0;
				crc = ((crc << 1) | ((value >> bit) & 1)) & 0xFFFF;
				if (top) crc ^= 0x8001;
			}
		}
		return new[] { (byte)(crc >> 8), (byte)crc };
	}

	static byte[] Framed(string body, bool acknowledge)
	{
		var frame = new List<byte>(Bytes.GetBytes(body)) { ETB, ETX };
		frame.AddRange(Crc(frame));
		frame.Insert(0, STX);
		if (acknowledge) frame.Insert(0, ACK);
		return frame.ToArray();
	}

	void Reply(char status, string data = null) => Send(Framed(status + (data ?? ""), true));

	void Frame()
	{
		var body = new List<byte>();
		byte value;
		while ((value = ReadByte()) != ETB) body.Add(value);
		byte[] tail = ReadBytes(3);
		// A request with a wrong CRC, or for another register, is left unanswered.
		if (!Crc(body.Concat(new[] { ETB, tail[0] })).SequenceEqual(tail.Skip(1))) return;
		string text = Bytes.GetString(body.ToArray());
		if (text.Length < 3 || text.Substring(0, 2) != deviceID) return;
		char command = text[2];
		string rest = text.Substring(3);
		if (command == 'I')
		{
			string data = online ? lastSuccessedCommandIndex + ";" + receiptTotal.ToString("0.00", CultureInfo.InvariantCulture) : "";
			Send(Framed(serial + data, false));
			return;
		}
		if (command == 'O')
		{
			Online(rest[0], rest.Substring(1));
			return;
		}
		// The rest: a table or sub-command byte, then the index and its delimiter, then data.
		string table = ((int)rest[0] - 0x30).ToString();
		int delimiter = rest.IndexOf(';');
		if (delimiter < 1) return;
		int index = int.Parse(rest.Substring(1, delimiter - 1));
		string itemData = rest.Substring(delimiter + 1);
		switch (command)
		{
			case 'R':
				if (Table(table).TryGetValue(index, out string item)) Reply('0', index + ";" + item);
				else Reply('E');
				break;
			case 'W':
				if (rest[0] == 'L') table = "L";
				if (index < 1 || index > (table == "L" ? 64 : TableSize))
				{
					Reply('E');
					break;
				}
				Table(table)[index] = itemData;
				Save();
				Reply('D');
				break;
			case 'D':
				bool deleted = Table(table).Remove(index);
				if (deleted) Save();
				Reply(deleted ? 'D' : 'E');
				break;
			case 'P':
				PluReport(index);
				break;
			case 'J':
				Journal(rest[0], index);
				break;
		}
	}

	void Save()
	{
		if (tablesFile == null) return;
		File.WriteAllLines(tablesFile, tables.SelectMany(t => t.Value.Select(item => t.Key + ";" + item.Key + ";" + item.Value)), Bytes);
	}

	/// <summary>
	/// The first PLU at or after the index, with its sales (table S: amount;total), empty when none.
	/// </summary>
	void PluReport(int index)
	{
		foreach (var plu in Table("0").Where(p => p.Key >= index))
		{
			Table("S").TryGetValue(plu.Key, out string sales);
			Reply('0', plu.Key + ";" + plu.Value.Split(';')[0] + ";" + (sales ?? ";"));
			return;
		}
		Reply('E');
	}

	void Journal(char kind, int index)
	{
		string journal = Option("journal", null);
		bool exists = journal != null && File.Exists(journal);
		if (kind == '2')
		{
			journalPending = exists;
			Reply(exists ? 'D' : 'E');
			return;
		}
		string[] lines = exists ? Bytes.GetString(File.ReadAllBytes(journal)).Replace("\r", "").TrimEnd('\n').Split('\n') : new string[0];
		if (index >= 1 && index <= lines.Length) Reply('0', index + ";" + lines[index - 1]);
		else Reply('E');
	}

	void Online(char command, string data)
	{
		string[] fields = data.Split(';');
		if (online)
		{
			if (command == 'S')
			{
				receiptTotal += Math.Round(decimal.Parse(fields[1], CultureInfo.InvariantCulture) * decimal.Parse(fields[2], CultureInfo.InvariantCulture), 2);
				lastSuccessedCommandIndex++;
			}
			else if (command == 'P' && decimal.Parse(fields[0], CultureInfo.InvariantCulture) >= receiptTotal)
			{
				receiptTotal = 0;
				lastSuccessedCommandIndex++;
			}
			else if (command == 'R')
			{
				online = false;
			}
		}
		Send(new[] { ACK });
	}

	#endregion

	#region Logo

	/// <summary>
	/// The register waits for a logo: ACK, the 12-byte header, then ACK before each of eight
	/// 256-byte parts; the 2048 pixel bytes go to the file.
	/// </summary>
	void TakeLogo(string file)
	{
		Send(new[] { ACK });
		ReadBytes(12);
		var pixels = new List<byte>();
		for (int part = 0; part < 8; part++)
		{
			Send(new[] { ACK });
			pixels.AddRange(ReadBytes(256));
		}
		File.WriteAllBytes(file, pixels.ToArray());
	}

	#endregion

	#region Archive reader

	void ReaderRequest()
	{
		byte command = ReadByte();
		byte[] raw = ReadBytes(command == 'N' ? 2 : command == 'D' ? 3 : 0);
		byte bcc = ReadByte();
		if ((byte)(raw.Aggregate((byte)(ESC ^ command), (x, y) => (byte)(x ^ y))) != bcc) return;

		// One statement a line: number;yyyy-MM-dd;text
		string file = Option("statements", null);
		var statements = (file != null && File.Exists(file) ? File.ReadAllLines(file, Bytes) : new string[0])
			.Where(l => l.Length > 0).Select(l => l.Split(';', 3))
			.Select(p => (Number: int.Parse(p[0]), Date: DateTime.ParseExact(p[1], "yyyy-MM-dd", CultureInfo.InvariantCulture), Text: p[2])).ToList();
		string payload;
		switch ((char)command)
		{
			case 'R':
				payload = string.Concat(statements.Select(s => s.Text + "\r\n"));
				break;
			case 'N':
				payload = string.Concat(statements.Where(s => s.Number >= raw[0] + (raw[1] << 8)).Select(s => s.Text + "\r\n"));
				break;
			case 'D':
				var date = new DateTime(2000 + raw[2], raw[1], raw[0]);
				payload = string.Concat(statements.Where(s => s.Date >= date).Select(s => s.Text + "\r\n"));
				break;
			case 'I':
				payload = statements.Count == 0 ? "No statements" : "Statements " + statements.Count + ", numbers " + statements.Min(s => s.Number) + " to " + statements.Max(s => s.Number)
					+ ", " + statements.Min(s => s.Date).ToString("yyyy-MM-dd") + " to " + statements.Max(s => s.Date).ToString("yyyy-MM-dd");
				break;
			default:
				return;
		}
		SendBlocks(Bytes.GetBytes(payload.Length == 0 ? " " : payload));
	}

	/// <summary>
	/// Blocks of at most 256 payload bytes: STX, length - 1, payload, ETB (another follows) or ETX
	/// (the last), BCC; after each but the last, the reader waits for ACK.
	/// </summary>
	void SendBlocks(byte[] payload)
	{
		for (int offset = 0; offset < payload.Length; offset += 256)
		{
			int length = Math.Min(256, payload.Length - offset);
			bool last = offset + length >= payload.Length;
			var block = new List<byte> { STX, (byte)(length - 1) };
			block.AddRange(payload.Skip(offset).Take(length));
			block.Add(last ? ETX : ETB);
			block.Add(block.Aggregate((byte)0, (x, y) => (byte)(x ^ y)));
			Send(block.ToArray());
			if (!last && ReadByte() != ACK) return;
		}
	}

	#endregion
}
