/*
 * Extends the inherited device identifiers with one more string key, "MassFlowMeter".
 */
using WeldingCommon;

namespace IxdaTec
{
    class DeviceIds : CommonDeviceIds
    {
        public const string MassFlowMeter = "MassFlowMeter";
    }
}
