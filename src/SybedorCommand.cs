namespace Belrovik.Sybedor.Communication
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Reflection;
	using System.Text;

	/// <summary>
	/// Prepare, parses commands
	/// <para>Uses CmdMap.xml for determination of command structure</para>
	/// <para>Use Communic.cfg for specification of EVI parameters for current EcrType</para>
	/// </summary>
	public class SybedorCommand
	{
		#region Structures
		/// <summary>
		/// Pairs a mask token (Property) with text (Value). ParseCommand encodes Value and writes
		/// it as comma-separated hex bytes in place of every occurrence of Property in the mask.
		/// </summary>
		private struct MappingPair
		{
			public string Property;
			public string Value;
		}
		#endregion

		#region Variables

		#region Protocol Commands
		private byte BlockBegin;
		private byte BlockEnd;
		private byte Delimiter;

		private byte Done;
		private byte End;
		private int DoneIndex;
		private int EndIndex;

		private byte Acknowledge;
		private byte NegativeAcknowledge;
		#endregion

		private CommandConfiguration Config;
		/// <summary>
		/// Added to a CharMap.xml code when encoding and subtracted when decoding. With code "10"
		/// and offset 128, the sent char is 138.
		/// </summary>
		private int CharOffset;
		/// <summary>
		/// CharMap.xml ID to Value, used for decoding. CodeMapping is the inverse, Value to ID,
		/// used for encoding.
		/// </summary>
		private Hashtable CharMapping;
		private Hashtable CodeMapping;

		/// <summary>
		/// Zero means no usable CodePage was configured. Text then goes through CharMap.xml and
		/// code page 1250.
		/// </summary>
		private int EcrCodePage;

		/// <summary>
		/// EVI
		/// </summary>
		private string ecrNumber = "";

		/// <summary>
		/// EVI
		/// </summary>
		private string ecrType = "none";

		/// <summary>
		/// EVI Serial number length
		/// </summary>
		private int SerialNumberLength;

		#region Online Mode
		/// <summary>
		/// EVI Online Commands
		/// </summary>
		private bool onlineCommandSuccessed;

		/// <summary>
		/// The LastSuccessedCommandIndex from the previous OnlineInitialize response. It is
		/// compared with each new one to detect progress.
		/// </summary>
		private int lastSuccessedCommandIndex;
		/// <summary>
		/// A 1-based position from Config.GetPosition. It is used as responseFields[position - 1].
		/// </summary>
		private int LastSuccessedCommandIndexPosition;
		#endregion

		#region Cache
		/// <summary>
		/// Remember some commands result common commands
		/// </summary>
		private Hashtable CommandCache = new Hashtable();
		#endregion

		/// <summary>
		/// 0-based field indexes set by InitializePluReportData. They must be set before
		/// IsPluReportDataActive runs.
		/// </summary>
		private int AmountPosition;
		private int TotalPosition;
		#endregion

		#region Constructors
		/// <summary>
		/// Code page 1250 (SybedorEncoding, CRC32) is there on .NET only once its provider is registered.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void RegisterCodePages()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// Constructor : Use Communic.cfg for calculating EcrType
		/// </summary>
		/// <param name="deviceID">Specifi device ID</param>
		public SybedorCommand(string deviceID)
		{
			#region Communic.cfg
			// Communic.cfg is looked up beside the running executable. Only ApplicationException
			// is wrapped, as code "10"; other exceptions propagate unchanged.
			try
			{
				// The path is built by replacing the module name inside the full executable path
				// with the config file name.
				Configuration communicationConfiguration = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));

				// The deviceID goes straight into the XPath, so it must not contain a double
				// quote.
				ecrNumber = communicationConfiguration.GetSetting("Devices/Device[@ID=\"" + deviceID + "\"]/@EcrNumber");
				ecrType = communicationConfiguration.GetSetting("Devices/Device[@ID=\"" + deviceID + "\"]/@EcrType");

				// Set EcrCodePage depende on device type conf. value
				if (!int.TryParse(communicationConfiguration.GetSetting("DeviceTypes/DeviceType[@ID=\"" + ecrType + "\"]/@CodePage"), out EcrCodePage))
				{
					// A missing or non-numeric CodePage falls back to 0, which selects CharMap.xml
					// encoding.
					EcrCodePage = 0;
				}
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw(error, "10");
			}
			#endregion

			#region CmdMap.xml
			try
			{
				// Loads only the mapping for ecrType. Every later command and response lookup
				// depends on this Config.
				Config = new CommandConfiguration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "CmdMap.xml"), ecrType);
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw(error, "11");
			}
			#endregion

			// Serial number
			SerialNumberLength = Config.GetInt("Mapping/SerialNumber/@Length");

			// Online mode
			LastSuccessedCommandIndexPosition = Config.GetPosition("Mapping/Commands/Command[@ID=\"OnlineInitialize\"]/Response/DataMask/DataField[@ID=\"LastSuccessedCommandIndex\"]");

			// Must run after Config is loaded, because constants come from CmdMap.xml. Delimiter
			// is needed by encoding and data splitting.
			GetConstants();
			GetCharMapping();
		}

		/// <summary>
		/// Constructor : Expect EcrType as constructor parameter
		/// </summary>
		/// <param name="inputEcrNumber">Unique ECR number</param>
		/// <param name="inputEcrType">Specifi ECR type</param>
		public SybedorCommand(string inputEcrNumber, string inputEcrType)
		{
			// Same setup as the deviceID constructor, but the number and type are given instead of
			// read from Communic.cfg.
			ecrNumber = inputEcrNumber;
			ecrType = inputEcrType;

			#region Communic.cfg
			// Set EcrCodePage depende on device type conf. value
			try
			{
				Configuration communicationConfiguration = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));

				// Set EcrCodePage depende on device type conf. value
				if (!int.TryParse(communicationConfiguration.GetSetting("DeviceTypes/DeviceType[@ID=\"" + ecrType + "\"]/@CodePage"), out EcrCodePage))
				{
					EcrCodePage = 0;
				}
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw(error, "10");
			}
			#endregion

			#region CmdMap.xml
			try
			{
				Config = new CommandConfiguration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "CmdMap.xml"), ecrType);
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw(error, "11");
			}
			#endregion

			// Serial number
			SerialNumberLength = Config.GetInt("Mapping/SerialNumber/@Length");

			// Online mode
			LastSuccessedCommandIndexPosition = Config.GetPosition("Mapping/Commands/Command[@ID=\"OnlineInitialize\"]/Response/DataMask/DataField[@ID=\"LastSuccessedCommandIndex\"]");

			GetConstants();
			GetCharMapping();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Unique ECR number
		/// </summary>
		public string EcrNumber
		{
			get { return ecrNumber; }
		}

		/// <summary>
		/// Specifi ECR type
		/// </summary>
		public string EcrType
		{
			get { return ecrType; }
		}

		/// <summary>
		/// Block begin char
		/// </summary>
		internal byte BlockBeginSign
		{
			get { return BlockBegin; }
		}

		/// <summary>
		/// Block end char
		/// </summary>
		internal byte BlockEndSign
		{
			get { return BlockEnd; }
		}

		/// <summary>
		/// Done char
		/// </summary>
		internal byte DoneSign
		{
			get { return Done; }
		}

		/// <summary>
		/// End char
		/// </summary>
		internal byte EndSign
		{
			get { return End; }
		}

		internal int DoneSignIndex
		{
			get { return DoneIndex; }
		}

		internal int EndSignIndex
		{
			get { return EndIndex; }
		}

		/// <summary>
		/// Acknowledge char
		/// </summary>
		internal byte AcknowledgeSign
		{
			get { return Acknowledge; }
		}

		/// <summary>
		/// Negative acknowledge char
		/// </summary>
		internal byte NegativeAcknowledgeSign
		{
			get { return NegativeAcknowledge; }
		}

		/// <summary>
		/// EVI Online Commands
		/// </summary>
		internal bool OnlineCommandSuccessed
		{
			get { return onlineCommandSuccessed; }
		}

		/// <summary>
		/// Pre-Initialize ECR command byte array value
		/// </summary>
		internal byte[] PreInitialize
		{
			// Built on every access. The true flag only returns a stored array if CommandCache
			// already holds this ID.
			get { return ParseCommand("PreInitialize", true); }
		}

		/// <summary>
		/// Initialize ECR command byte array value
		/// </summary>
		internal byte[] Initialize
		{
			get { return ParseCommand("Initialize", true); }
		}

		/// <summary>
		/// "Confirmation" command byte array value
		/// </summary>
		internal byte[] Confirmation
		{
			get { return ParseCommand("Confirmation", true); }
		}

		/// <summary>
		/// "Synchronization" command byte array value
		/// </summary>
		internal byte[] Synchronization
		{
			get { return ParseCommand("Synchronization", true); }
		}

		/// <summary>
		/// "Dispose" command byte array value
		/// </summary>
		internal byte[] Dispose
		{
			get { return ParseCommand("Dispose", true); }
		}
		#endregion

		#region Read / Write commands

		/// <summary>
		/// ReadItem command
		/// </summary>
		/// <param name="commandID">CmdMap.xml Command ID</param>
		/// <param name="itemIndex">Index of the data in database</param>
		/// <returns>Command byte array</returns>
		internal byte[] ReadItem(string commandID, int itemIndex)
		{
			MappingPair mpPair = new MappingPair();
			mpPair.Property = "ItemIndex";
			// The index is ASCII-encoded through CodeData, so 12 becomes the bytes 31,32.
			mpPair.Value = itemIndex.ToString();

			return ParseCommand(commandID, mpPair);
		}

		/// <summary>
		/// ReadItem command
		/// </summary>
		/// <param name="commandID">CmdMap.xml Command ID</param>
		/// <param name="rawData">Raw data for sending</param>
		/// <returns>Command byte array</returns>
		internal byte[] ReadData(string commandID, string rawData)
		{
			return ParseCommand(commandID, rawData);
		}

		/// <summary>
		/// WriteItem command
		/// </summary>
		/// <param name="commandID">CmdMap.xml Command ID</param>
		/// <returns>Command byte array</returns>
		internal byte[] WriteItem(string commandID)
		{
			// An index of -1 means no ItemIndex pair is added, so an ItemIndex token in the mask
			// stays unreplaced.
			return WriteItem(commandID, -1, "");
		}

		/// <summary>
		/// WriteItem command
		/// </summary>
		/// <param name="commandID">CmdMap.xml Command ID</param>
		/// <param name="data">Data for writing</param>
		/// <returns>Command byte array</returns>
		internal byte[] WriteItem(string commandID, string data)
		{
			return WriteItem(commandID, -1, data);
		}

		/// <summary>
		/// WriteItem command
		/// </summary>
		/// <param name="commandID">CmdMap.xml Command ID</param>
		/// <param name="itemIndex">Index of the data in database</param>
		/// <param name="data">Data for writing</param>
		/// <returns>Command byte array</returns>
		internal byte[] WriteItem(string commandID, int itemIndex, string data)
		{
			List<MappingPair> mPairList = new List<MappingPair>();
			// Pairs are replaced in list order, so ItemIndex is substituted before Data. Data text
			// is therefore never scanned for the word ItemIndex.
			if (itemIndex > -1)
			{
				MappingPair mpPair1 = new MappingPair();
				mpPair1.Property = "ItemIndex";
				mpPair1.Value = itemIndex.ToString();

				mPairList.Add(mpPair1);
			}

			MappingPair mpPair2 = new MappingPair();
			mpPair2.Property = "Data";
			mpPair2.Value = data;

			mPairList.Add(mpPair2);

			return ParseCommand(commandID, mPairList.ToArray());
		}

		#endregion

		#region Command validations
		/// <summary>
		/// Check command CRC
		/// </summary>
		/// <param name="input">Command bytes</param>
		/// <returns>True if command CRC valid</returns>
		internal bool CheckOnlineCRC(byte[] input)
		{
			// Online frames skip no leading byte before the CRC range. Normal frames skip one.
			return CheckCRC(input, 0);
		}

		/// <summary>
		/// Check command CRC
		/// </summary>
		/// <param name="input">Command bytes</param>
		/// <returns>True if command CRC valid</returns>
		internal bool CheckCRC(byte[] input)
		{
			return CheckCRC(input, 1);
		}

		/// <summary>
		/// Check command CRC
		/// </summary>
		/// <param name="input">Command bytes</param>
		/// <param name="removeCount">Count for remove</param>
		/// <returns>True if command CRC valid</returns>
		internal bool CheckCRC(byte[] input, int removeCount)
		{
			// The last two bytes are the received CRC and are left out of the recomputation. Input
			// must be at least removeCount + 2 bytes long, or the array size is negative.
			byte[] filteredInput = new byte[input.Length - removeCount - 2];// BlockBegin, BlockEnd, BCC
			// CountCRC drops the first byte of what it is given. With removeCount 1, input[0] and
			// input[1] are both outside the checksum.
			Array.Copy(input, removeCount, filteredInput, 0, input.Length - removeCount - 2);

			// Both sides are two bytes, so comparing their Base64 strings amounts to comparing the
			// bytes in order.
			string bytesInputComand = Convert.ToBase64String(input, input.Length - 2, 2);
			string bytesCountedCRC = Convert.ToBase64String(CountCRC(filteredInput));

			return (bytesInputComand == bytesCountedCRC);
		}

		/// <summary>
		/// Count CRC command suffix
		/// </summary>
		/// <param name="input">Array for CRC</param>
		/// <returns>CRC sufix</returns>
		private byte[] CountCRC(byte[] input)
		{
			// Add "00", "00"
			byte[] finalInput = new byte[input.Length + 1];
			// Skips input[0] and appends two zero bytes. A 5-byte input gives 4 data bytes plus
			// 00,00, which is 6 bytes. finalInput is a private copy and is shifted in place below,
			// so the caller's array is not changed.
			Array.Copy(input, 1, finalInput, 0, input.Length - 1);
			// These two writes set the two trailing bytes to zero.
			finalInput[input.Length - 1] = 0;
			finalInput[input.Length] = 0;

			byte[] crc = new byte[2];

			crc[0] = 0;
			crc[1] = 0;

			bool highBitSet;

			// A bitwise 16-bit shift register. crc[1] is the high byte and crc[0] the low byte.
			// Each input bit enters at the bottom, most significant bit first.
			for (int i = 0; i < finalInput.Length; i++)
			{
				for (int j = 0; j < 8; j++)
				{
					// The bit that falls out of the top of the register decides whether the
					// feedback value is XORed in after the shift.
					highBitSet = ((crc[1] & 128) > 0);

					crc[1] = (byte)(crc[1] << 1);
					if ((crc[0] & 128) > 0)
					{
						crc[1] = (byte)(crc[1] + 1);
					}

					crc[0] = (byte)(crc[0] << 1);
					if ((finalInput[i] & 128) > 0)
					{
						crc[0] = (byte)(crc[0] + 1);
					}

					finalInput[i] = (byte)(finalInput[i] << 1);

					// The feedback XOR sets 0x80 in the high byte and 0x01 in the low byte, which
					// is 0x8001 on the 16-bit register.
					if (highBitSet == true)
					{
						crc[1] = (byte)(crc[1] ^ 128);
						crc[0] = (byte)(crc[0] ^ 1);
					}

				}
			}
			// Revert before return
			Array.Reverse(crc);

			return crc;
		}

		/// <summary>
		/// Check command BCC
		/// </summary>
		/// <param name="input">Command bytes</param>
		/// <returns>True if command CRC valid</returns>
		internal bool CheckBCC(byte[] input)
		{
			// The last byte is the received BCC. Input must hold at least one byte.
			byte[] filteredInput = new byte[input.Length - 1];
			Array.Copy(input, 0, filteredInput, 0, input.Length - 1);

			return input[input.Length - 1] == CountBCC(filteredInput);
		}

		/// <summary>
		/// Count BCC command suffix
		/// </summary>
		/// <param name="input">Array for BCC</param>
		/// <returns>BCC sufix</returns>
		private byte CountBCC(byte[] input)
		{
			// XOR of all bytes. For 01,02,03 the result is 00, so a frame of 01,02,03,00 passes.
			byte result = 0x00;

			for (int i = 0; i < input.Length; i++)
			{
				result = (Byte)(result ^ input[i]);
			}

			return result;
		}
		#endregion

		#region Initial Methods
		/// <summary>
		/// Get command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <returns>Command mask</returns>
		private string GetCommandMask(string commandID)
		{
			try
			{
				// The commandID is inserted into the XPath unescaped. Any ApplicationException
				// from a lookup is reported as a missing command, code "20".
				return Config.GetConfigParameter("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@Mask");
			}
			catch (ApplicationException)
			{
				throw SybedorException.Throw("Command " + commandID + " was not found in commnad mapping XML.", "20");
			}
		}

		/// <summary>
		/// Get command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <returns>Command mask</returns>
		private string GetResponseMask(string commandID)
		{
			try
			{
				return Config.GetConfigParameter("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/@Mask");
			}
			catch (ApplicationException)
			{
				throw SybedorException.Throw("Command " + commandID + " was not found in commnad mapping XML.", "20");
			}
		}

		/// <summary>
		/// Parse command - create array from command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="pairs">Command mapping pairs</param>
		/// <returns>Command byte array</returns>
		private byte[] ParseCommand(string commandID, params MappingPair[] pairs)
		{
			return ParseCommand(commandID, string.Empty, false, pairs);
		}

		/// <summary>
		/// Parse command - create array from command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="rawData">Raw data for sending</param>
		/// <param name="pairs">Command mapping pairs</param>
		/// <returns>Command byte array</returns>
		private byte[] ParseCommand(string commandID, string rawData, params MappingPair[] pairs)
		{
			return ParseCommand(commandID, rawData, false, pairs);
		}

		/// <summary>
		/// Parse command - create array from command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="cache">Return data from cache if on true</param>
		/// <param name="pairs">Command mapping pairs</param>
		/// <returns>Command byte array</returns>
		private byte[] ParseCommand(string commandID, bool cache, params MappingPair[] pairs)
		{
			return ParseCommand(commandID, string.Empty, cache, pairs);
		}

		/// <summary>
		/// Parse command - create array from command mask
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="rawData">Raw data for sending</param>
		/// <param name="cache">Return data from cache if on true</param>
		/// <param name="pairs">Command mapping pairs</param>
		/// <returns>Command byte array</returns>
		private byte[] ParseCommand(string commandID, string rawData, bool cache, params MappingPair[] pairs)
		{
			// Only reads the cache. Returning a stored array skips all mask parsing below.
			if (cache && CommandCache.ContainsKey(commandID))
			{
				return (byte[])CommandCache[commandID];// Return object as byte[]
			}

			List<byte> result = new List<byte>();

			#region Parse byte mask
			// Constants are replaced first, so the DeviceID, CRC, BCC, RawData and pair tokens
			// left afterward are the only non-hex words in the mask.
			string mask = ReplaceConstants(GetCommandMask(commandID));

			// Device ID initialization
			if (mask.IndexOf("DeviceID") > -1)
			{
				// A one-character number is padded with "30", so "7" becomes "30,37". An empty
				// number becomes "30" alone.
				string did = ecrNumber.Length < 2 ? "30," : "";
				foreach (byte temp in Encoding.ASCII.GetBytes(ecrNumber))
				{
					did += string.Format("{0:X2}", temp) + ",";
				}

				did = did.TrimEnd(new char[] { ',' });
				mask = mask.Replace("DeviceID", did);
			}

			// CRC
			bool usesCRC = false;
			if (mask.IndexOf("CRC") > -1)
			{
				usesCRC = true;
				// Only ",CRC" is removed, so the checksum marker must follow a comma. The flag is
				// set by any occurrence of "CRC".
				mask = mask.Replace(",CRC", "");
			}

			// BCC
			bool usesBCC = false;
			if (mask.IndexOf("BCC") > -1)
			{
				usesBCC = true;
				mask = mask.Replace(",BCC", "");
			}

			// RawData
			if (!string.IsNullOrEmpty(rawData))
			{
				mask = mask.Replace("RawData", rawData);
			}

			foreach (MappingPair pair in pairs)
			{
				string strValue = "";

				// Values go through the ECR character encoding, not plain ASCII.
				byte[] bytesArray = CodeData(pair.Value);
				foreach (Byte temp in bytesArray)
				{
					strValue += string.Format("{0:X2}", temp) + ",";
				}

				strValue = strValue.TrimEnd(new char[] { ',' });

				// A plain substring replace, so a Property name that appears inside another token
				// is replaced there as well.
				mask = mask.Replace(pair.Property, strValue);
			}
			// End of "Parse byte mask"
			#endregion

			string[] maskValues = mask.Split(new char[] { ',' });

			int length = maskValues.Length;
			byte[] bytes = new byte[length];

			#region Parse byte mask and fill bytes array and count usesCRC and usesBCC
			for (int index = 0; index < length; index++)
			{
				try
				{
					// An empty token, such as from ",,", leaves a zero byte at that position.
					if (!string.IsNullOrEmpty(maskValues[index]))
						bytes[index] = byte.Parse(maskValues[index], NumberStyles.HexNumber);
				}
				catch (ArgumentException error)
				{
					throw SybedorException.Throw("Parsing Command (" + commandID + ") mask (" + maskValues[index] + ") failed.", error, "21");
				}
				catch (FormatException error)
				{
					throw SybedorException.Throw("Parsing Command (" + commandID + ") mask (" + maskValues[index] + ") failed.", error, "21");
				}
				catch (OverflowException error)
				{
					throw SybedorException.Throw("Parsing Command (" + commandID + ") mask (" + maskValues[index] + ") failed.", error, "21");
				}
			}
			result.AddRange(bytes);

			#region Count usesCRC
			// The CRC and BCC are computed over the parsed bytes only. The checksum bytes
			// themselves are appended afterward and are not covered.
			if (usesCRC)
			{
				// CountCRC excludes bytes[0] from the checksum.
				result.AddRange(CountCRC(bytes));
			}
			#endregion

			#region Count usesBCC
			if (usesBCC)
			{
				result.Add(CountBCC(bytes));
			}
			#endregion
			#endregion

			return result.ToArray();
		}

		/// <summary>
		/// Replace constants like {StartBlock} in command mask with calconfigured hex values
		/// </summary>
		/// <param name="commandMask">Command mask</param>
		private string ReplaceConstants(string commandMask)
		{
			string constantPath = "Mapping/Constants/Constant";

			// XPath indexes are 1-based, hence i + 1. Constants are applied in document order by
			// plain substring replace. An ID contained in a longer ID must therefore come after
			// it, or it will corrupt that longer ID.
			for (int i = 0, count = Config.GetCount(constantPath); i < count; i++)
			{
				commandMask = commandMask.Replace(
					Config.GetConfigParameter(constantPath + "[" + (i + 1).ToString() + "]/@ID"),
					Config.GetConfigParameter(constantPath + "[" + (i + 1).ToString() + "]/@Value"));
			}

			return commandMask;
		}

		/// <summary>
		/// Command ID from command ID or command name
		/// </summary>
		/// <param name="commandNameOrID">Command name or ID</param>
		/// <returns>Command ID</returns>
		internal string GetCommandID(string commandNameOrID)
		{
			try
			{
				// Tries the value as an ID first, then as a Name. Either way the ID is returned.
				return Config.GetConfigParameter("Mapping/Commands/Command[@ID=\"" + commandNameOrID + "\"]/@ID");
			}
			catch (ApplicationException)
			{
				try
				{
					return Config.GetConfigParameter("Mapping/Commands/Command[@Name=\"" + commandNameOrID + "\"]/@ID");
				}
				catch (ApplicationException)
				{
					throw SybedorException.Throw("Command " + commandNameOrID + " was not found in commnad mapping XML.", "20");
				}
			}
		}

		/// <summary>
		/// Get constants from EVI
		/// </summary>
		private void GetConstants()
		{
			BlockBegin = GetConstantValue("BlockBegin");
			BlockEnd = GetConstantValue("BlockEnd");
			Delimiter = GetConstantValue("Delimiter");
			Done = GetConstantValue("Done");
			End = GetConstantValue("End");
			Acknowledge = GetConstantValue("Acknowledge");
			NegativeAcknowledge = GetConstantValue("NegativeAcknowledge");

			#region Done / End - IndexInRepsonse
			try
			{
				// IndexInRepsonse is the attribute name as spelled in CmdMap.xml.
				DoneIndex = Config.GetInt("Mapping/Constants/Constant[@ID=\"Done\"]/@IndexInRepsonse");
				EndIndex = Config.GetInt("Mapping/Constants/Constant[@ID=\"End\"]/@IndexInRepsonse");
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw("Parsing Constant (Done / End) IndexInRepsonse failed.", error, "22");
			}
			#endregion
		}

		/// <summary>
		/// Interpret constant value as byte
		/// </summary>
		/// <param name="constantID">Constant ID</param>
		/// <returns>Value</returns>
		private byte GetConstantValue(string constantID)
		{
			string constantValue = "";

			try
			{
				constantValue = Config.GetConfigParameter("Mapping/Constants/Constant[@ID=\"" + constantID + "\"]/@Value");
				// Constant values are hex text. "1B" gives 27; anything beyond FF throws
				// OverflowException, code "23".
				return byte.Parse(constantValue, NumberStyles.HexNumber);
			}
			catch (ArgumentException error)
			{
				throw SybedorException.Throw("Parsing Constant (" + constantID + ") value (" + constantValue + ") failed.", error, "23");
			}
			catch (FormatException error)
			{
				throw SybedorException.Throw("Parsing Constant (" + constantID + ") value (" + constantValue + ") failed.", error, "23");
			}
			catch (OverflowException error)
			{
				throw SybedorException.Throw("Parsing Constant (" + constantID + ") value (" + constantValue + ") failed.", error, "23");
			}
		}
		#endregion

		#region Response Methods
		/// <summary>
		/// Check "OnlineInitialize" command response
		/// </summary>
		/// <param name="responseCommand">Response command</param>
		/// <returns>True if response valid</returns>
		internal bool CheckOnlineInitializeResponse(byte[] responseCommand)
		{
			// SerialNumber is expanded into SerialNumberLength dummy tokens, so the token count
			// matches the real byte length of the response.
			string mask = ReplaceConstants(GetResponseMask("OnlineInitialize"));

			string tempSN = "";
			for (int i = 0; i < SerialNumberLength; i++)
			{
				tempSN += "00,";
			}
			tempSN = tempSN.TrimEnd(new char[] { ',' });
			mask = mask.Replace("SerialNumber", tempSN);

			// A response shorter than the mask is rejected here, before GetData indexes into it.
			if (responseCommand.Length < mask.Split(char.Parse(",")).Length)
			{
				return false;
			}

			string data = GetData("OnlineInitialize", "", responseCommand, mask);
			if (data.Length > 0)
			{

				if (CheckOnlineCRC(responseCommand))
				{
					// Fields are split on the Delimiter byte taken as an ASCII char.
					string[] responseFields = data.Split(Encoding.ASCII.GetChars(new byte[] { Delimiter }));
					string indexText = responseFields[LastSuccessedCommandIndexPosition - 1];
					// An empty index field counts as 0.
					if (indexText.Length == 0) indexText = "0";
					int successedIndex = Convert.ToInt32(indexText);
					// The flag is true only when the device reports a different index than last
					// time. The same index twice in a row clears it.
					if (successedIndex != lastSuccessedCommandIndex)
					{
						lastSuccessedCommandIndex = successedIndex;
						onlineCommandSuccessed = true;
					}
					else
					{
						onlineCommandSuccessed = false;
					}

					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		internal string GetSerialNumber(string commandID, byte[] responseCommand)
		{
			string result;
			try
			{
				string data = DecodeData(responseCommand);
				string mask = GetResponseMask(commandID);
				// The position of the SerialNumber token in the mask is used as a character offset
				// in the decoded text, one char per byte. Out-of-range offsets raise
				// ArgumentOutOfRangeException, an ArgumentException, and give "".
				result = data.Substring(Array.IndexOf(mask.Split(new char[] { ',' }), "SerialNumber"), SerialNumberLength);
			}
			catch (ArgumentException)
			{
				result = "";
			}

			return result;
		}

		/// <summary>
		/// Check "OfflineInitialize" command response
		/// </summary>
		/// <param name="responseCommand">Response command</param>
		/// <returns>True if response valid</returns>
		internal bool CheckOfflineInitializeResponse(byte[] responseCommand)
		{
			// Valid only when the byte count equals the mask token count plus SerialNumberLength.
			return (responseCommand.Length == GetResponseMask("Initialize").Split(new char[] { ',' }).Length + SerialNumberLength);
		}

		internal int GetItemIndex(string commandID, byte[] responseCommand)
		{
			string mask = GetResponseMask(commandID);
			string[] maskValues = mask.Split(new char[] { ',' });
			string allData = Encoding.ASCII.GetString(responseCommand);

			// The start is shifted back one character when the response lacks a leading 0x06 byte,
			// since the mask counts that byte.
			int start = Array.IndexOf(maskValues, "ItemIndex") - (responseCommand[0] == 0x06 ? 0 : 1);
			// Reads from start up to the next Delimiter byte. The text in between must parse as an
			// Int32.
			int count = Array.IndexOf(responseCommand, Delimiter, start + 1) - start;

			return Convert.ToInt32(allData.Substring(start, count));
		}

		/// <summary>
		/// Get command data
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="itemIndex">Item index</param>
		/// <param name="responseCommand">Response commmand</param>
		/// <returns>Command data</returns>
		public string GetData(string commandID, int itemIndex, byte[] responseCommand)
		{
			string itemIndexBytes = string.Empty;

			// ItemIndex bytes generate from ItemIndex value
			foreach (Byte temp in Encoding.ASCII.GetBytes(itemIndex.ToString()))
			{
				itemIndexBytes += string.Format("{0:X2}", temp) + ",";
			}
			itemIndexBytes = itemIndexBytes.TrimEnd(new char[] { ',' });

			return GetData(commandID, itemIndexBytes, responseCommand);
		}

		/// <summary>
		/// Get command data
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="itemIndex">Item index</param>
		/// <param name="responseCommand">Response commmand</param>
		/// <returns>Command data</returns>
		internal string GetData(string commandID, string itemIndex, byte[] responseCommand)
		{
			string mask = ReplaceConstants(GetResponseMask(commandID));
			// SerialNumber stands for SerialNumberLength bytes, as in CheckOnlineInitializeResponse.
			mask = mask.Replace("SerialNumber", new string(',', SerialNumberLength - 1));
			return GetData(commandID, itemIndex, responseCommand, mask);
		}

		/// <summary>
		/// Get command data
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="itemIndex">Item index</param>
		/// <param name="responseCommand">Response commmand</param>
		/// <param name="commandMask">Command mask</param>
		/// <returns>Command data</returns>
		internal string GetData(string commandID, string itemIndex, byte[] responseCommand, string commandMask)
		{
			// Without a leading Acknowledge byte, "06," tokens are dropped from the mask so token
			// positions line up with response bytes.
			if (responseCommand[0] != Acknowledge)
			{
				commandMask = commandMask.Replace("06,", "");
			}

			commandMask = commandMask.Replace("ItemIndex", itemIndex);

			if (commandMask.IndexOf("CRC") > -1)
			{
				// The CRC marker stands for two bytes, so it becomes two tokens.
				commandMask = commandMask.Replace("CRC", "00,00");
			}

			string[] maskValues = commandMask.Split(new char[] { ',' });

			int dataIndex = Array.IndexOf(maskValues, "Data");
			// Token index equals character index, because the decoded text has one char per byte.
			// Everything before Data is cut off.
			string result = DecodeData(responseCommand).Remove(0, dataIndex);

			// Drops one char per token after Data. For mask 02,Data,03,CRC, which is 5 tokens with
			// Data at 1, and an 11-byte response: 10 chars remain, and 10 - (5 - 2) = 7 chars of
			// data are returned.
			int length = result.Length - (maskValues.Length - (dataIndex + 1));// Remove /x06 delimiters from maskValues.Length

			if (length > 0)
			{
				return result.Remove(length);
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Chech "ReadItem" data
		/// </summary>
		/// <param name="commandID">Command ID if Command checkData is true</param>
		/// <param name="itemIndex">Item index</param>
		/// <param name="responseCommand">Response commmand</param>
		internal void CheckReadData(string commandID, int itemIndex, byte[] responseCommand)
		{
			// CheckData defaults to true when the attribute is absent. Read responses are checked
			// against Response/DataMask.
			if (Config.GetBoolean("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@CheckData", true))
			{
				CheckData(commandID, GetData(commandID, itemIndex, responseCommand), "Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField");
			}
		}

		/// <summary>
		/// Chech "WriteItem" data
		/// </summary>
		/// <param name="commandID">Command ID if Command checkData is true</param>
		/// <param name="data">Command data</param>
		internal string CheckWriteData(string commandID, string data)
		{
			if (Config.GetBoolean("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@CheckData", true))
			{
				// Write data is checked against the command's own DataMask and returned in
				// normalized form, not as passed in.
				return CheckData(commandID, data, "Mapping/Commands/Command[@ID=\"" + commandID + "\"]/DataMask/DataField");
			}
			return data;
		}

		/// <summary>
		/// Acject "ReadData"-"Data" data
		/// </summary>
		/// <param name="commandID">Command ID </param>
		/// <param name="data">Data</param>
		public string CheckData(string commandID, string data)
		{
			return CheckData(commandID, data, "Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField");
		}

		/// <summary>
		/// Chech command data
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="data">Command data</param>
		/// <param name="mappingBasePath">XPath to data map</param>
		private string CheckData(string commandID, string data, string mappingBasePath)
		{
			string resultData = "";
			string[] dataFields = data.Split(Encoding.ASCII.GetChars(new byte[] { Delimiter }));

			int masksNumber = Config.GetCount(mappingBasePath);
			// Field count must match the mapping exactly. A mismatch throws ApplicationException,
			// not a coded SybedorException.
			if (dataFields.Length != masksNumber)
			{
				throw new ApplicationException("Length of data is " + (dataFields.Length > masksNumber ? "more" : "less") + " then length of command data mapping. Command: " + commandID);
			}

			Type dataType = null;
			object objData = null;

			string dataType_string = "";
			string dataField_name = "";

			#region Check dataFields one by one
			for (int i = 0; i < masksNumber; i++)
			{
				dataField_name = Config.GetConfigParameter(mappingBasePath + "[" + (i + 1).ToString() + "]/@Name", true);

				#region Type
				dataType_string = Config.GetConfigParameter(mappingBasePath + "[" + (i + 1).ToString() + "]/@Type");
				// Removed fields are dropped from the output together with their delimiter, so the
				// result has fewer fields than the input.
				if (dataType_string == "Remove")
				{
					continue;
				} // if (dataType_string == "Remove")
				else if (dataType_string == "Clear")
				{
					// Clear replaces the field with the configured Value and skips all type and
					// range checks.
					dataFields[i] = Config.GetConfigParameter(mappingBasePath + "[" + (i + 1).ToString() + "]/@Value");
				} // else if (dataType_string == "Clear")
				else if (dataFields[i].Length > 0)
				{
					#region Get .Net type from type name
					try
					{
						// The mapping names CLR types without their namespace, such as Decimal,
						// Int32 or String.
						dataType = Type.GetType("System." + dataType_string, true);
					}
					catch (ArgumentException error)
					{
						throw SybedorException.Throw("Invalid data field type in command mapping XML. Command: " + commandID + "; DataField: " + dataField_name + "; Type: " + dataType_string, error, "24", i);
					}
					catch (TargetInvocationException error)
					{
						throw SybedorException.Throw("Invalid data field type in command mapping XML. Command: " + commandID + "; DataField: " + dataField_name + "; Type: " + dataType_string, error, "24", i);
					}
					catch (TypeLoadException error)
					{
						throw SybedorException.Throw("Invalid data field type in command mapping XML. Command: " + commandID + "; DataField: " + dataField_name + "; Type: " + dataType_string, error, "24", i);
					}
					#endregion

					#region Check data typed
					// A cloned culture, so changing its separators does not affect the thread
					// culture.
					CultureInfo formatProvider = (CultureInfo)CultureInfo.CurrentCulture.Clone();
					try
					{
						if (dataType.Equals(typeof(decimal)))
						{
							// Decimals are read and written with "." and no grouping. With 2
							// digits, "1234.5" becomes "1234.50". With no DecimalDigits attribute,
							// 2 is used.
							formatProvider.NumberFormat.NumberDecimalSeparator = ".";
							formatProvider.NumberFormat.NumberGroupSeparator = "";

							int digits = Config.GetInt(mappingBasePath + "[" + (i + 1).ToString() + "]/@DecimalDigits", true);
							// The optional getters return MinValue when the attribute is absent.
							// That is why int.MinValue and decimal.MinValue mean "not set"
							// throughout this loop.
							if (digits != int.MinValue)
							{
								formatProvider.NumberFormat.NumberDecimalDigits = digits;
							}
							else
							{
								formatProvider.NumberFormat.NumberDecimalDigits = 2;
							}

							decimal currencyValue = Convert.ToDecimal(dataFields[i], formatProvider);
							dataFields[i] = currencyValue.ToString("n", formatProvider);
						}

						objData = Convert.ChangeType(dataFields[i], dataType, formatProvider);
					}
					catch (ArgumentNullException error)
					{
						throw SybedorException.Throw("Data value " + dataFields[i] + " is not of type " + dataType_string + ". Command: " + commandID + "; DataField: " + dataField_name, error, "25", i);
					}
					catch (InvalidCastException error)
					{
						throw SybedorException.Throw("Data value " + dataFields[i] + " is not of type " + dataType_string + ". Command: " + commandID + "; DataField: " + dataField_name, error, "25", i);
					}
					catch (FormatException error)
					{
						throw SybedorException.Throw("Data value " + dataFields[i] + " is not of type " + dataType_string + ". Command: " + commandID + "; DataField: " + dataField_name, error, "25", i);
					}
					catch (OverflowException error)
					{
						throw SybedorException.Throw("Data value " + dataFields[i] + " is out of range of type " + dataType_string + ". Command: " + commandID + "; DataField: " + dataField_name, error, "25", i);
					}
					#endregion

					#region Check MinValue
					if (dataType.Equals(typeof(decimal)))
					{
						decimal minValue = Config.GetDecimal(mappingBasePath + "[" + (i + 1).ToString() + "]/@MinValue", true);
						if (minValue != decimal.MinValue && minValue > (decimal)objData)
						{
							throw SybedorException.Throw("Data value " + dataFields[i] + " is less then specified MinValue " + minValue.ToString("n", formatProvider) + ". Command: " + commandID + "; DataField: " + dataField_name, "26", i);
						}

						#region Check MaxValue
						decimal maxValue = Config.GetDecimal(mappingBasePath + "[" + (i + 1).ToString() + "]/@MaxValue", true);
						if (maxValue != decimal.MinValue && maxValue < (decimal)objData)
						{
							throw SybedorException.Throw("Data value " + dataFields[i] + " is more then specified MaxValue " + maxValue.ToString("n", formatProvider) + ". Command: " + commandID + "; DataField: " + dataField_name, "27", i);
						}
						#endregion

					} // if (dataType.Equals(typeof(decimal))
					else if (dataType.Equals(typeof(int)))
					{
						int minValue = Config.GetInt(mappingBasePath + "[" + (i + 1).ToString() + "]/@MinValue", true);
						// The unbox is valid because objData came from ChangeType to Int32 in this
						// branch.
						if (minValue != int.MinValue && minValue > (int)objData)
						{
							throw SybedorException.Throw("Data value " + dataFields[i] + " is less then specified MinValue " + minValue.ToString() + ". Command: " + commandID + "; DataField: " + dataField_name, "26", i);
						}

						#region Check MaxValue
						int maxValue = Config.GetInt(mappingBasePath + "[" + (i + 1).ToString() + "]/@MaxValue", true);
						if (maxValue != int.MinValue && maxValue < (int)objData)
						{
							throw SybedorException.Throw("Data value " + dataFields[i] + " is more then specified MaxValue " + maxValue.ToString() + ". Command: " + commandID + "; DataField: " + dataField_name, "27", i);
						}
						#endregion

					} // if (dataType.Equals(typeof(int))
					#endregion

					#region Check MaxLength
					if (dataType.Equals(typeof(string)))
					{
						// MaxLength is checked before cropping, so a value longer than MaxLength
						// throws even when CropLength would have shortened it.
						int maxLength = Config.GetInt(mappingBasePath + "[" + (i + 1).ToString() + "]/@MaxLength", true);
						if (maxLength != int.MinValue && maxLength < dataFields[i].Length)
						{
							throw SybedorException.Throw("Length of data value " + dataFields[i] + " is more then specified MaxLength " + maxLength.ToString() + ". Command: " + commandID + "; DataField: " + dataField_name, "28", i);
						}

						#region Crop data
						int cropLength = Config.GetInt(mappingBasePath + "[" + (i + 1).ToString() + "]/@CropLength", true);
						if (cropLength != int.MinValue && cropLength < dataFields[i].Length)
						{
							dataFields[i] = dataFields[i].Substring(0, cropLength);
						}
						#endregion

					} // if (dataType.Equals(typeof(string))
					#endregion

					#region Check AllowedValues
					// Compared after decimal normalization and cropping, as exact case-sensitive
					// strings. A decimal allowed value must therefore be written in the normalized
					// form, such as "1.00".
					string allowedValues = Config.GetConfigParameter(mappingBasePath + "[" + (i + 1).ToString() + "]/@AllowedValues", true);
					if (allowedValues.Length > 0)
					{
						string[] allowedValuesArray = allowedValues.Split(char.Parse(","));
						bool valueContains = false;

						foreach (string tempValue in allowedValuesArray)
							if (dataFields[i] == tempValue)
							{
								valueContains = true;
								break;
							}

						if (!valueContains)
						{
							throw SybedorException.Throw("Data value " + dataFields[i] + " is not from AllowedValues " + allowedValues + ". Command: " + commandID + "; DataField: " + dataField_name, "29", i);
						}
					} // if (allowedValues.Length > 0
					#endregion
				} // else if (dataFields[i].Length > 0)
				#endregion

				// Join strings
				resultData += dataFields[i] + Encoding.ASCII.GetString(new byte[] { Delimiter });
			}// for (int i = 0; i < masksNumber; i++
			#endregion

			// Delimiter is added in the end so just remove it
			return resultData.Remove(resultData.Length - 1);
		}

		/// <summary>
		/// Data position in response
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="dataID">Date ID</param>
		/// <returns>Data position</returns>
		public int GetDataPosition(string commandID, string dataID)
		{
			// Converts the 1-based mapping position to an index into delimiter-split data.
			return (Config.GetPosition("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField[@ID=\"" + dataID + "\"]") - 1);
		}

		/// <summary>
		/// Data field exists
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <param name="dataID">Date ID</param>
		/// <returns>True if exist</returns>
		public bool DataExists(string commandID, string dataID)
		{
			return Config.Exists("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField[@ID=\"" + dataID + "\"]");
		}
		#endregion		

		/// <summary>
		/// Initialize xml path needed for Plu report read
		/// </summary>
		/// <param name="commandID">Command ID</param>
		internal void InitializePluReportData(string commandID)
		{
			AmountPosition = Config.GetPosition("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField[@ID=\"Amount\"]") - 1;
			TotalPosition = Config.GetPosition("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField[@ID=\"Total\"]") - 1;
		}

		/// <summary>
		/// Check if Plu Report data Amount or Total data contains value
		/// </summary>
		/// <param name="responseData">Filled response</param>
		/// <returns>True if any of Amount or total contains</returns>
		internal bool IsPluReportDataActive(string responseData)
		{
			string[] allData = responseData.Split(Encoding.ASCII.GetChars(new byte[] { Delimiter }));

			// A product counts as active when either its Amount or its Total field is non-empty.
			return ((allData[AmountPosition].Length > 0) || (allData[TotalPosition].Length > 0));
		}

		#region Char Mapping Methods
		/// <summary>
		/// Get Char In Out Mapping from file
		/// </summary>
		private void GetCharMapping()
		{
			CharMapping = new Hashtable();
			CodeMapping = new Hashtable();
			try
			{
				Configuration config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "CharMap.xml"));

				// Offset
				CharOffset = config.GetInt("Mapping/Offset/@Value");

				// Chars
				string charsPath = "Mapping/Chars/Char";
				int charsTotalCount = config.GetCount(charsPath);

				string charID = "", charValue = "";
				for (int i = 0; i < charsTotalCount; i++)
				{
					charID = config.GetConfigParameter(charsPath + "[" + (i + 1).ToString() + "]/@ID");
					charValue = config.GetConfigParameter(charsPath + "[" + (i + 1).ToString() + "]/@Value");

					// Hashtable.Add throws ArgumentException on a duplicate. A repeated ID or
					// Value in CharMap.xml therefore fails, and that exception is not wrapped as
					// code "12".
					CharMapping.Add(charID, charValue);
					CodeMapping.Add(charValue, charID);
				}
			}
			catch (ApplicationException error)
			{
				throw SybedorException.Throw(error, "12");
			}
		}

		/// <summary>
		/// Convert data from unicode to sybedor character encoding
		/// </summary>
		/// <param name="data">Unicode data</param>
		/// <returns>Sybedor bytes</returns>
		public byte[] CodeData(string data)
		{
			string result = data;
			if (EcrCodePage == 0)
			{
				// CharMap.xml is used only when no CodePage is configured. With a CodePage set,
				// the code page alone converts the text.
				result = CharMapCodeData(result);
			}

			return SybedorEncoding.GetBytes(result);
		}

		/// <summary>
		/// Convert data from byte array character encoding to unicode
		/// </summary>
		/// <param name="data">Sybedor bytes</param>
		/// <returns>Unicode data</returns>
		public string DecodeData(byte[] data)
		{
			return DecodeData(SybedorEncoding.GetString(data));
		}

		/// <summary>
		/// Convert data from sybedor character encoding to unicode
		/// </summary>
		/// <param name="data">Sybedor data</param>
		/// <returns>Unicode data</returns>
		public string DecodeData(string data)
		{
			string result = data;
			if (EcrCodePage == 0)
			{
				result = CharMapDecodeData(result);
			}

			return result;
		}

		public System.Text.Encoding SybedorEncoding
		{
			get
			{
				// Code page 1250 is the default when EcrCodePage is 0 or negative.
				return System.Text.Encoding.GetEncoding(EcrCodePage > 0 ? EcrCodePage : 1250);
			}
		}

		/// <summary>
		/// Convert data from unicode to sybedor character encoding by CharMap.xml
		/// </summary>
		/// <param name="data">Unicode data</param>
		/// <returns>Sybedor bytes</returns>
		private string CharMapCodeData(string data)
		{
			StringBuilder resultData = new StringBuilder();
			// Text is uppercased before mapping, so lowercase input is always sent in uppercase.
			foreach (Char temp in data.ToUpper().ToCharArray())
			{
				// The delimiter and unmapped chars pass through unchanged. A mapped char becomes
				// its numeric ID plus CharOffset.
				if (temp == Convert.ToChar(Delimiter) || !CodeMapping.ContainsKey(temp.ToString()))
				{
					resultData.Append(temp);
				}
				else
				{
					resultData.Append(Convert.ToChar(Convert.ToInt32(CodeMapping[temp.ToString()]) + CharOffset));
				}
			}

			return resultData.ToString();
		}

		/// <summary>
		/// Convert data from byte array character encoding to unicode by CharMap.xml
		/// </summary>
		/// <param name="data">Sybedor bytes</param>
		/// <returns>Unicode data</returns>
		private string CharMapDecodeData(string data)
		{
			StringBuilder resultData = new StringBuilder();
			foreach (Char temp in data.ToCharArray())
			{
				// Reverses the encoding: the char code minus CharOffset, as decimal text, is
				// looked up as an ID. Unmapped chars and the delimiter stay as they are.
				if (temp == Convert.ToChar(Delimiter) || !CharMapping.ContainsKey(Convert.ToString(temp - CharOffset)))
				{
					resultData.Append(temp);
				}
				else
				{
					resultData.Append(CharMapping[Convert.ToString(temp - CharOffset)].ToString());
				}
			}

			return resultData.ToString();
		}
		#endregion

		/// <summary>
		/// Get datafields defenitions for command
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <returns>List of data fields</returns>
		public List<DataField> GetDataFields(string commandID)
		{
			string dataMaskPath = "Mapping/Commands/Command[@ID=\"" + commandID + "\"]/Response/DataMask/DataField";
			List<DataField> result = new List<DataField>();

			// The loop runs from 1 to count inclusive, because XPath positions are 1-based.
			for (int i = 1, count = Config.GetCount(dataMaskPath); i <= count; i++)
			{
				result.Add(
					new DataField(
					Config.GetConfigParameter(dataMaskPath + "[" + i.ToString() + "]/@ID"),
					Config.GetConfigParameter(dataMaskPath + "[" + i.ToString() + "]/@Name"),
					Config.GetConfigParameter(dataMaskPath + "[" + i.ToString() + "]/@Description", true),
					Config.GetConfigParameter(dataMaskPath + "[" + i.ToString() + "]/@Type"),
					Config.GetInt(dataMaskPath + "[" + i.ToString() + "]/@MaxLength", true),
					Config.GetBoolean(dataMaskPath + "[" + i.ToString() + "]/@ReadOnly", true),
					Config.GetConfigParameter(dataMaskPath + "[" + i.ToString() + "]/@DefaultValue", true)));
			}

			return result;
		}

		public bool CommandEnabled(string commandID)
		{
			// An unknown command returns false instead of throwing.
			if (string.IsNullOrEmpty(Config.GetConfigParameter("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@ID", true)))
			{
				return false;
			}

			// Enabled unless Ignore is true. A missing attribute counts as false.
			return !Config.GetBoolean("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@Ignore", true);
		}

		/// <summary>
		/// Get attribute indicatig if command contains more responses.
		/// </summary>
		/// <param name="commandID">Command ID</param>
		/// <returns>Value of atribute</returns>
		public bool LongResponse(string commandID)
		{
			// A missing attribute reads as false.
			return Config.GetBoolean("Mapping/Commands/Command[@ID=\"" + commandID + "\"]/@LongResponse", true);
		}
	}
}
