/*
 * Output parameter type that adds no members to OutParam.
 */
using WeldingCommon.Sequences;

namespace IxdaTec.Sequences
{
    public class SeqAutoRunPrismaticScanner_OutParam : OutParam
    {
    }
}
