/*
 * Parameter types for the component teaching run sequence: the input holds plain settable flags
 * and two blow interval times, with no validation or defaults.
 */
using WeldingCommon.Sequences;

namespace IxdaTec.Sequences
{
    public class SeqComponentTeachingRun_InitParam : InitParam
    {
        public bool IsObjectSelectAll { get; set; }
        public bool UseStream { get; set; }
        public bool UseBlow { get; set; }
        public int IntervalTimeBlowOn { get; set; }
        public int IntervalTimeBlowOff { get; set; }
        public bool NeedSetLaserTiming { get; set; }

    }
    /// <summary>
    /// Declares no members, so it carries only what OutParam defines.
    /// </summary>
    public class SeqComponentTeachingRun_OutParam : OutParam
    {

    }
}
