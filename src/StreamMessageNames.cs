/*
 * Holds five string constants used as stream message names. Each value spells the constant's
 * suffix in mixed case.
 */
namespace IxdaTec
{
    public class StreamMessageNames
    {
        public const string MESSAGE_NAME_STRING = "MessageNameString";
        public const string MESSAGE_NAME_DOUBLE = "MessageNameDouble";
        public const string MESSAGE_NAME_INT = "MessageNameInt";
        public const string MESSAGE_NAME_JSON = "MessageNameJSON";
        public const string MESSAGE_NAME_LBAD = "MessageNameLBAD";
    }
}
