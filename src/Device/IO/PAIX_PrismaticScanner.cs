/*
 * Wraps a digital IO unit for the scanner's core laser, ring laser and red-light signals, so
 * callers address channels by name instead of by raw index. Each enum member's value is the
 * channel number passed to the underlying unit.
 */
using Aurora;
using Aurora.Api;
using AuroraIO;

namespace IxdaTec.Device.IO
{
    public class PAIX_PrismaticScanner : IODevice
    {
        public enum ePrismaticDIAddress
        {
            CoreLaser_Laser_Ready = 9,
            CoreLaser_Error_State = 10,
            CoreLaser_Laser_Output_State = 11,
            CoreLaser_Control_Status = 12,
            RingLaser_Laser_Ready = 13,
            RingLaser_Error_State = 14,
            RingLaser_Laser_Output_State = 15,
            /// <summary>
            /// Ring laser control status is on input 23, not 16, so the input numbers do not form
            /// one contiguous run.
            /// </summary>
            RingLaser_Control_Status = 23,
        }

        public enum ePrismaticDOAddress
        {
            CoreLaser_Control = 9,
            CoreLaser_ErrorClearing = 10,
            RingLaser_Control = 13,
            RingLaser_ErrorClearing = 14,
            EX_Red_Control = 17,
        }

        public PAIX_PrismaticScanner(IAuroraEnvironment auroraEnv, string deviceId, bool isSimul) : base(auroraEnv, deviceId, isSimul)
        {

        }

        public int WriteDoBit(ePrismaticDOAddress index, bool bit)=> _iOUnit.WriteDoBit((int)index,bit);
        public bool ReadDiBit(ePrismaticDIAddress index) => _iOUnit.ReadDiBit((int)index);

    }
}
