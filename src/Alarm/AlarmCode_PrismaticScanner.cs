/*
 * Declares integer alarm codes for the prismatic scanner equipment on top of the shared AlarmCode
 * base. The PLC group takes 210004 to 210006 and the IO group takes 210605 to 210614, consecutive
 * within each group. Because these are compile-time constants, code that reads them embeds the
 * values when it is built.
 */
using Aurora.Api;
using WeldingCommon.Alarm;

namespace IxdaTec.Alarm
{
    /// <summary>
    /// 알람코드(10만단위)+순서번호(1단위)
    /// </summary>
    class AlarmCode_PrismaticScanner : AlarmCode
    {

        #region ALARM_DEVICE
        #region PLC
        public const int ALARM_DEVICE_PLC_Light = 210004;
        public const int ALARM_DEVICE_PLC_Heavy = 210005;
        public const int ALARM_DEVICE_PLC_DOOR_INTERLOCK = 210006;
        #endregion

        #region IO
        public const int ALARM_DEVICE_IO_CCCAPASSYLaserMC1ON = 210605;
        public const int ALARM_DEVICE_IO_CCCAPASSYLaserMC2ON = 210606;
        public const int ALARM_DEVICE_IO_BOXTempAlarm = 210607;
        public const int ALARM_DEVICE_IO_CCCAPChillerLeakSensor = 210608;
        public const int ALARM_DEVICE_IO_FanAlarm1 = 210609;
        public const int ALARM_DEVICE_IO_FanAlarm2 = 210610;
        public const int ALARM_DEVICE_IO_FanAlarm3 = 210611;
        public const int ALARM_DEVICE_IO_FanAlarm4 = 210612;
        public const int ALARM_DEVICE_IO_FanAlarm5 = 210613;
        public const int ALARM_DEVICE_IO_FanAlarm6 = 210614;
        #endregion
        #endregion


    }
}
