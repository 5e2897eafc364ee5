/*
 * Defines the communication mode values and the field types that the journal parser decodes.
 */
namespace Belrovik.Sybedor.Communication
{
    public enum CommunicationMode
    {
        Offline,
        Online
    }

    public enum JournalFieldType
    {
        Hex,
        ASCII,
        BCD,
        NotUsed,
        Decimal32,
        Decimal16
    }
}
