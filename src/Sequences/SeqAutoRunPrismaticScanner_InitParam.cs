/*
 * Sequence start parameters that add a vision recipe number, zero by default.
 */
using WeldingCommon.Sequences;

namespace IxdaTec.Sequences
{
    public class SeqAutoRunPrismaticScanner_InitParam : InitParam
    {
        public int VisionRecipeNo { get; set; } = 0;
    }
}
