/*
 * Turns raw electronic-journal dumps into readable text and archive files. JournalMap is a
 * process-wide instance read from JournalMap.xml beside the executable; it holds record
 * definitions keyed by a two-character ID. JournalParser uses those definitions to decode each
 * hex-encoded line field by field into ';'-separated text. JournalSynchronization handles files
 * whose extension is a number. It splits each file into a structured part and BONBEGIN text
 * blocks, groups them per report, and merges a group with an earlier partial file when one is
 * needed. It then checks the report number and CRC, writes each group into the archive folder and
 * renames the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace Belrovik.Sybedor.Communication
{
    #region public sealed class JournalMap

    /// <summary>
    /// Record definitions for JournalParser, reached through Instance and loaded once from XML.
    /// </summary>
    public sealed class JournalMap
    {    
        #region Fields

        static JournalMap instance;

        #endregion

        #region Static Methods

        public static JournalMap Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Runs on first use of the type. If JournalMap.xml is missing or invalid, the exception
        /// surfaces as a TypeInitializationException, and the type stays unusable for the rest of
        /// the process.
        /// </summary>
        static JournalMap()
        {
            instance = Deserialize();
        }

        #endregion

        #region Proprieties

        List<JournalRecord> records = new List<JournalRecord>();

        #endregion

        #region Constructor

        JournalMap(){
        }

        #endregion
        
        #region Methods

        static JournalMap Deserialize()
        {
            // The path is the executable's path with its module name replaced. For example,
            // "C:\app\tool.exe" becomes "C:\app\JournalMap.xml".
            string fileName = Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "JournalMap.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(JournalMap));
            using StreamReader reader = new StreamReader(fileName);
            return (JournalMap)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Writes the current instance back to the same JournalMap.xml and overwrites it.
        /// </summary>
        public void Serialize()
        {
            string fileName = Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "JournalMap.xml"); 
            XmlSerializer serializer = new XmlSerializer(typeof(JournalMap));
            StreamWriter writer = new StreamWriter(fileName);
            serializer.Serialize(writer, this);
            writer.Close();
        }

        #endregion

        #region Public Proprieties

        public List<JournalRecord> Records
        {
            get { return records; }
            set { records = value; }
        }
        #endregion
    }

    #endregion

    #region public class JournalRecord

    /// <summary>
    /// Describes one line type. RecordID is matched against the first two characters of a raw line.
    /// UseRecordID defaults to true and UseName to false, and they decide whether the ID and Name
    /// are written at the start of the output line.
    /// </summary>
    public class JournalRecord
    {

        #region Filds

        private string recordID;
        private string name;
        private bool useRecordID = true;
        private bool useName;
        private List<JournalField> fields;

        #endregion

        #region Public Proprieties

        public string RecordID
        {
            get { return recordID; }
            set { recordID = value; }
        }

        public bool UseRecordID
        {
            get { return useRecordID; }
            set { useRecordID = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool UseName
        {
            get { return useName; }
            set { useName = value; }
        }

        public List<JournalField> Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        #endregion
    }

    #endregion

    #region public struct JournalField

    /// <summary>
    /// Length is counted in bytes, and each byte takes two hex characters in the raw line.
    /// FieldMaps must not be null for fields whose Type is not NotUsed, because the parser reads
    /// its Count.
    /// </summary>
    public struct JournalField
    {
        private string name;
        private bool useName;
        private int length;
        private JournalFieldType type;
        private int decimalPlaces;
        private List<FieldMap> fieldMaps;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool UseName
        {
            get { return useName; }
            set { useName = value; }
        }

        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public JournalFieldType Type
        {
            get { return type; }
            set { type = value; }
        }

        public int DecimalPlaces
        {
            get { return decimalPlaces; }
            set { decimalPlaces = value; }
        }

        public List<FieldMap> FieldMaps
        {
            get { return fieldMaps; }
            set { fieldMaps = value; }
        }
    }

    #endregion   

    #region public struct FieldMap

    /// <summary>
    /// A text substitution that is applied to a field's decoded value.
    /// </summary>
    public struct FieldMap
    {
        private string find;
        private string replace;

        public string Find
        {
            get { return find; }
            set { find = value; }
        }

        public string Replace
        {
            get { return replace; }
            set { replace = value; }
        }
    }

    #endregion 

    #region public class JournalParser

    public class JournalParser
    {
        #region Fields

        public const string RawJournalExt = "els";
        public const string ParsedJournalExt = "elt";
            
        /// <summary>
        /// Separator between columns
        /// </summary>
        private const Char FieldSeparator = ';';

        /// <summary>
        /// ReportID of current journal record
        /// </summary>
        private String CurrentRecordID;

        #endregion

        #region Searchs

        private bool FindRecordMap(JournalRecord record)
        {
            return (record.RecordID == CurrentRecordID);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The extension check is an exact match on ".els". The result goes to the same path with
        /// the ".elt" extension, replacing any earlier output.
        /// </summary>
        public void ParseFile(String file)
        {
            if (File.Exists(file))
            {
                if (Path.GetExtension(file) == ("." + RawJournalExt))
                {
                    String formatedJournal = Parse(File.ReadAllText(file));
                    File.WriteAllText(Path.ChangeExtension(file, ParsedJournalExt), formatedJournal);
                }
                else throw SybedorException.Throw("Bad file type. " + RawJournalExt + " file is required.", "99");
            }
            else throw SybedorException.Throw("File '" + file + "' does not exists.", "99");
        }

        public String Parse(String data){
            // Uses a default SybedorCommand to decode ASCII characters.
            return Parse(data, new SybedorCommand("1", "0"));           
        }

        public String Parse(String data, SybedorCommand command)
        {
            // CharMap.xml is found beside the executable the same way as JournalMap.xml. Its
            // Offset value shifts character bytes before the E/U/R substitutions are checked.
            Configuration config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "CharMap.xml"));
            int offset = config.GetInt("Mapping/Offset/@Value");
            // Lines are split on "\n" only, and empty lines are dropped.
            string[] lines = data.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string result = "";
            
            foreach (string line in lines)
            {
                
                // A line shorter than two characters makes Substring throw.
                this.CurrentRecordID = line.Substring(0, 2);
                
                // Find returns null for an ID that the map does not hold; such a line is skipped,
                // and so is a mapped record with no ID.
                JournalRecord record = JournalMap.Instance.Records.Find(FindRecordMap);
                if (record != null && record.RecordID != null)
                {
                    int startIndex = 0;
                    if (record.UseName)
                        result += record.Name;

                    if (record.UseRecordID)
                    {
                        result += record.RecordID;
                        result += FieldSeparator;
                    }
                    
                    // Skips the record ID byte (two hex characters), so the first field starts at
                    // index 2.
                    startIndex += GetRawLength(1);
                    
                    foreach (JournalField field in record.Fields)
                    {
                        string val = "";
                        // Hex and BCD fields are copied unchanged as their hex text. Decimal
                        // fields are parsed first.
                        if (field.Type == JournalFieldType.Hex || field.Type == JournalFieldType.BCD || field.Type == JournalFieldType.Decimal32 || field.Type == JournalFieldType.Decimal16)
                        {
                            val = line.Substring(startIndex, GetRawLength(field.Length));
                            if (field.Type == JournalFieldType.Decimal32 || field.Type == JournalFieldType.Decimal16)
                            {
                                int number = 0;

                                // HexNumber parsing reads the digits as two's complement.
                                // "FFFFFFFF" gives -1 for Decimal32, and "FFFF" gives -1 for
                                // Decimal16.
                                if(field.Type == JournalFieldType.Decimal32)
                                    number = Int32.Parse(val, System.Globalization.NumberStyles.HexNumber);
                                else
                                    number = Int16.Parse(val, System.Globalization.NumberStyles.HexNumber);


                                // Example: "000004D2" is 1234, and with DecimalPlaces 2 this
                                // becomes 1234 × 0.01 = 12.34.
                                decimal scaledNumber = number * ((decimal)Math.Pow(10, -field.DecimalPlaces));
                                // ToString follows the current culture, so a decimal comma is
                                // changed to a dot. "12,34" becomes "12.34".
                                val = scaledNumber.ToString().Replace(",", ".");
                            }
                        }
                        else if (field.Type == JournalFieldType.ASCII)
                        {
                            string hexText = line.Substring(startIndex, GetRawLength(field.Length)); 
                            // Each pair of hex characters is one byte. Field lengths are whole
                            // bytes, so the text always has an even length.
                            for(int i = 0; i < hexText.Length; i+=2){
                                string hexByte = hexText.Substring(i, 2);
                                byte charByte = Byte.Parse(hexByte, System.Globalization.NumberStyles.HexNumber);
                                
                                // Zero bytes are dropped, and other control bytes are kept visible
                                // as "[xx]" with their hex value.
                                if (charByte < 32){
                                    if(charByte != 0)
                                        val += "[" + hexByte + "]";
                                }
                                else
                                {
                                    // The shifted value picks the E/U/R substitutions, but
                                    // DecodeData still receives the unshifted byte. With offset 0,
                                    // byte 0x61 gives "U".
                                    int ch = charByte - offset;
                                    if (ch == 96) // '`'
                                        val += "E";
                                    else if (ch == 97)// 'a'
                                        val += "U";
                                    else if (ch == 98)// 'b' 
                                        val += "R";
                                    else
                                        val += command.DecodeData(new byte[] { charByte });
                                }
                            }
                        }
                        // NotUsed fields add nothing to the output, but their bytes are still
                        // skipped further down.
                        if (field.Type != JournalFieldType.NotUsed){
                            if (field.FieldMaps.Count > 0)
                            {
                                foreach (FieldMap fmap in field.FieldMaps)
                                {
                                    // Replacements run in list order, and each one works on the
                                    // result of the previous one.
                                    val = val.Replace(fmap.Find, fmap.Replace);
                                }
                            }
                            if (field.UseName)
                                result += field.Name;

                            result += val;
                            result += FieldSeparator;
                        }
                        startIndex += GetRawLength(field.Length);
                    }
                    // Removes every trailing separator, including those left by empty last fields.
                    // For example, "01;AB;;" becomes "01;AB". Each output line then ends with
                    // CRLF.
                    result = result.TrimEnd(FieldSeparator);
                    result += "\r\n";
                }
            }
            return (result);
        }

        private int GetRawLength(int length)
        {
            // Two hex characters per byte, so a length of 4 bytes is 8 characters.
            return length * 2;
        }

        #endregion
    }

    #endregion

   

    #region public class JournalSynchronization

    public class JournalSynchronization    
    {
        #region Fields

        public const string JournalRoot = "journal";
        private const string ArchiveDir = "archiv";
        /// <summary>
        /// .ela is used for a report closed by a "14" line, .elp for a partial report with no
        /// closing line, and .elx when the partial file a report continues from cannot be found.
        /// </summary>
        private const string ExtArchiv = ".ela";
        private const string ExtParcial = ".elp";
        private const string ExtError = ".elx";
        private const string NewLine = "\n";

        #endregion

        #region Methods

        /// <summary>
        /// Only top-level files with an all-digit extension are processed. After processing, a file
        /// is renamed by appending the extension returned for its first report group, so "J.012"
        /// becomes "J.012.ela". If an exception is thrown, the file keeps its name and is picked up
        /// again on the next call.
        /// </summary>
        public void Synchronize(string journalDir, SybedorCommand command)
        {            
            foreach (string file in Directory.GetFiles(journalDir, "*", SearchOption.TopDirectoryOnly))
            {
                 if (IsNewFile(file))
                 {
                     List<string> structData;
                     List<string> textData;
                     DivideJournal(command, file, out structData, out textData);
                     string ext = ExtractJournal(command, file, structData, textData, 0, 0);
                     File.Move(file, file + ext);
                 }
            }
        }
              

        /// <summary>
        /// Consumes structured lines from structDataIndex up to and including the next "14" line.
        /// Each "13"…"03" block and the "14" line take the next text block in order. The method
        /// writes one archive file for this group, then recurses for the remaining lines.
        /// </summary>
        private string ExtractJournal(SybedorCommand command, string journalFile, List<string> StructData, List<string> TextData, int structDataIndex, int textDataBlockIndex)
        {
            int dayNumber = 0;
            string fiscalMemory = "";
            int reportNumber = 0;
            int lastReportTextNumber = 0;
            string crc = "";
            int textReportNumber = 0;
            List<string> structDataList = new List<string>();
            List<string> textDataList = new List<string>();
            bool inDailyReport = false;
            bool firstReportReceipt = true;
            bool newParcial = false;

            #region StructData Block

            for (; structDataIndex < StructData.Count; structDataIndex++)
            {
                // Inside a "13" block, every line is kept until the first line starting with "03".
                // That line also pulls in the next text block.
                if (inDailyReport)
                {
                    structDataList.Add(StructData[structDataIndex]);
                    if (StructData[structDataIndex].StartsWith("03"))
                    {
                        inDailyReport = false;
                        textDataList.Add(GetTextDataBlock(TextData, textDataBlockIndex));
                        textDataBlockIndex++;
                    }

                    continue;
                }
                else if (StructData[structDataIndex].StartsWith("13"))
                {
                    // Characters 4–7 hold the report number and characters 20–23 the last text
                    // number, both in hex. Lines shorter than 24 characters make Substring throw.
                    if (!Int32.TryParse(StructData[structDataIndex].Substring(4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out reportNumber))
                        throw SybedorException.Throw("Number of the daily report error. Found string is NaN. " + StructData[structDataIndex], "99");

                    if (!Int32.TryParse(StructData[structDataIndex].Substring(20, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lastReportTextNumber))
                        throw SybedorException.Throw("Receipt number error. Found string is NaN. " + StructData[structDataIndex], "99");

                    structDataList.Add(StructData[structDataIndex]);
                    inDailyReport = true;

                    // Only the first "13" block of the group decides. A text number above 1 means
                    // the report continues a partial file that was written earlier.
                    if (firstReportReceipt)
                    {
                        if (lastReportTextNumber > 1)
                            newParcial = true;

                        firstReportReceipt = false;
                    }

                    continue;
                }
                else if (StructData[structDataIndex].StartsWith("14"))
                {
                    // Characters 4–7 hold the day number in hex, and characters 20–25 become the
                    // fiscalMemory prefix of the output file name.
                    if (!Int32.TryParse(StructData[structDataIndex].Substring(4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out dayNumber))
                        throw SybedorException.Throw("Number of the daily report error. Found string is NaN. " + StructData[structDataIndex], "99");

                    fiscalMemory = StructData[structDataIndex].Substring(20, 6);

                    structDataList.Add(StructData[structDataIndex]);
                    textDataList.Add(GetTextDataBlock(TextData, textDataBlockIndex, true, out crc, out textReportNumber));
                    textDataBlockIndex++;
                    // break skips the loop increment, so the index is moved past the "14" line
                    // here. Without this, the recursive call would start on that same line again.
                    structDataIndex++;

                    break;
                }

                // Lines starting with "12" outside a report are dropped, and all other lines are
                // kept.
                if (!StructData[structDataIndex].StartsWith("12"))
                    structDataList.Add(StructData[structDataIndex]);
            }

            
            #endregion

            int reportNum = dayNumber;
            string fileExtension = ExtArchiv;

            // A group with no "14" line is named after its last report number. For example, report
            // "002A" (42) with an empty fiscalMemory is written as "_0042.elp", the same name that
            // the partial lookup below searches for.
            if (reportNum == 0)
            {
                reportNum = reportNumber;
                fileExtension = ExtParcial;
            }

            #region Parcial Block

            // The earlier partial's structured lines are placed before this group's lines, and its
            // text blocks before this group's blocks. The partial file is then deleted.
            if (newParcial)
            {
                string dir = Path.Combine(Path.GetDirectoryName(journalFile), ArchiveDir);
                string FileName = Path.Combine(dir, "_" + reportNum.ToString("0000") + ExtParcial);
                if (File.Exists(FileName))
                {                    
                    List<string> structData;
                    List<string> textData;
                    DivideJournal(command, FileName, out structData, out textData);

                    structDataList.InsertRange(0, structData);
                    // Stops at the first index for which no BONBEGIN block exists, because an
                    // empty string comes back.
                    for (int i = 0; ; i++)
                    {
                        string val = GetTextDataBlock(textData, i);
                        if (String.IsNullOrEmpty(val))
                            break;
                        textDataList.Insert(i, val);
                    }
                           
                    File.Delete(FileName);

                }
                else
                    fileExtension = ExtError;
            }
            #endregion

            #region Combine Data
            StringBuilder bld = new StringBuilder();
            foreach (string line in structDataList)
            {
                bld.Append(line + NewLine);                
            }
            foreach (string line in textDataList)
                bld.Append(line);
           
            #endregion

            #region Checkech Errors

            // Both numbers stay 0 when the group has no "14" line and no "Z#" text, so partial
            // groups pass this check.
            if (dayNumber != textReportNumber)
                throw SybedorException.Throw("Number of the daily report error. Number from structured part: " + dayNumber.ToString("0000") + ". Number from text part: " + textReportNumber.ToString("0000"), "99");              


            // The CRC is only checked when the daily text block supplied one and no partial file
            // was missing. The stored value is trimmed before it is compared.
            if (!String.IsNullOrEmpty(crc) && fileExtension != ExtError)
            {
                CRC32 crcCalculator = new CRC32();
                string crcStr = crcCalculator.SelectJournalData(bld.ToString().Split(new string[] { NewLine }, StringSplitOptions.None), command);
                string myCrc = crcCalculator.CalculateCRC32(command.SybedorEncoding.GetBytes(crcStr));
                if (crc.Trim() != myCrc)
                    throw SybedorException.Throw("CRC error. CRC from file: " + crc + ". CRC checked: " + myCrc + ". File: " + journalFile, "99");
            }
            #endregion

            #region Save To File

            string dirPath = Path.Combine(Path.GetDirectoryName(journalFile), ArchiveDir);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            // Overwrites any archive file with the same name. The archive folder sits beside the
            // journal file.
            File.WriteAllText(Path.Combine(dirPath, fiscalMemory + "_" + reportNum.ToString("0000") + fileExtension), bld.ToString(), command.SybedorEncoding);
            #endregion

            #region Recursion

            // Each further group is written by its own nested call. Those calls' extensions are
            // not used by the caller.
            if(StructData.Count > structDataIndex)            
                ExtractJournal(command, journalFile, StructData, TextData, structDataIndex, textDataBlockIndex);

            #endregion

            #region End Method


            return fileExtension;

            #endregion

        }

        private string GetTextDataBlock(List<string> textData, int textDataBlockIndex)
        {
            string crc;
            int textReportNumber;
            return GetTextDataBlock(textData, textDataBlockIndex, false, out crc, out textReportNumber);
        }

        /// <summary>
        /// Counts lines that contain "BONBEGIN" and copies the block with the requested index, from
        /// its BONBEGIN line to the first line that contains both "BON" and "END". For a daily
        /// report, one more line is copied and its last 8 characters become the CRC. A "Z#" line
        /// supplies textReportNumber from its last four decimal digits. If the index is not found,
        /// the result is "".
        /// </summary>
        private string GetTextDataBlock(List<string> textData, int textDataBlockIndex, bool dailyReport, out string crc, out int textReportNumber)
        {
            crc = "";
            textReportNumber = 0;
            string retVal = "";
            int currentBlockIndex = 0;
            bool begin = false;
            bool crcAdded = false;

            foreach (string line in textData)
            {
                if (begin)
                {
                    retVal += (line + NewLine);

                    if (line.StartsWith("Z#") && !Int32.TryParse(line.Substring(line.Length-4), out textReportNumber))
                        throw SybedorException.Throw("Number of the daily report error. Found string is NaN. " + line, "99");

                    if (crcAdded)
                    {
                        // Throws if the CRC line is shorter than 8 characters.
                        crc = line.Substring(line.Length - 8);
                        break;
                    }

                    if (line.Contains("BON") && line.Contains("END"))
                    {
                        if (!dailyReport)
                            break;
                        else crcAdded = true;
                                
                    }
                }
                else if (line.Contains("BONBEGIN"))
                {                        
                    if (currentBlockIndex == textDataBlockIndex){
                        begin = true;
                        retVal += (line + NewLine);
                    }
                    currentBlockIndex++;
                }

            }

            return retVal;
        }

        private bool IsNewFile(string journalFile)
        {
            int numb = 0;
            // "J.012" qualifies, while "J.012.ela" and names with no extension do not, so archived
            // sources are not processed twice.
            if (Int32.TryParse(Path.GetExtension (journalFile).TrimStart('.'), out numb))
                return true;
            else return false;
        }

        /// <summary>
        /// Lines before the first line starting with "&lt;&lt;&lt;BONBEGIN&gt;&gt;&gt;" form the
        /// structured part. That line and all later lines form the text part.
        /// </summary>
        private void DivideJournal(SybedorCommand command, string journalFile, out List<string> structData, out List<string> textData)
        {
            structData = new List<string>();
            textData = new List<string>();
            bool inStructPart = true;

            foreach (string line in File.ReadAllLines(journalFile, command.SybedorEncoding))
            {
                if (inStructPart && !line.StartsWith("<<<BONBEGIN>>>"))               
                    structData.Add(line);
               
                else
                {
                    textData.Add(line);
                    if (inStructPart)
                        inStructPart = false;
                }
            }
        }

        #endregion
    }
    #endregion


   
}
