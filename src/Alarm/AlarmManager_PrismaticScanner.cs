/*
 * Adds a static helper to the framework alarm manager. It looks up an alarm code's description
 * through the shared base instance, and when the level is critical it stops both auto-run
 * sequences.
 */
using Aurora;
using Aurora.Api;
using Aurora.Framework.Alarm;
using WeldingCommon.Alarm;

namespace IxdaTec.Alarm
{
    public class AlarmManager_PrismaticScanner : AlarmManager
    {
        public AlarmManager_PrismaticScanner(IAuroraEnvironment aurora) : base(aurora)
        {

        }
        public static void StopSequenceByAlarm(int code) 
        {
            AlarmDescription alarm = AlarmManager._Instance._AlarmService.GetAlarmDescription(code);

            // Alarms below critical level leave both sequences running.
            if (alarm.Level == AlarmLevel.Critical)
            {
                StopSequence("SeqAutoRun");
                StopSequence("SeqAutoRunTDC");
            }
        }
    }
}
