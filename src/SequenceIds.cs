/*
 * Extends the inherited sequence identifiers with string keys for more sequences. Each value
 * spells its own constant name.
 */
using Aurora.Api;
using WeldingCommon.Sequences;
using WeldingCommon;

namespace IxdaTec
{
    class SequenceIds : CommonSequenceIds
    {
        //--------------------------------------  추가 시퀀스 ---------------------------------
        public const string SeqStreamTest = "SeqStreamTest";
        public const string SeqEventQTest = "SeqEventQTest";
        public const string SeqTestRun = "SeqTestRun";
        /// <summary>
        /// Each value equals its constant's name. For example, "SeqAlarmMonitor" and
        /// "SeqStatusMonitor" match the sequence classes of those names.
        /// </summary>
        public const string SeqAutoRunComponentWeld = "SeqAutoRunComponentWeld";
        public const string SeqAlarmMonitor = "SeqAlarmMonitor";
        public const string SeqStatusMonitor = "SeqStatusMonitor";

        // Resolution
        public const string SeqAutoRunTDC = "SeqAutoRunTDC";
    }
}
