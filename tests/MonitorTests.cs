/*
 * Runs the status and alarm monitor sequences against simulated PLC bits, the alarm manager and
 * simulated laser, IO board and LBAD devices, then polls for the outputs and alarms each monitor
 * should produce. Each test starts a monitor by name, changes inputs or device state, waits for
 * the effect and stops the monitor in a finally block, so a failed assertion does not leave it
 * running into the next test.
 */
using System.Threading;
using AuroraLaser;
using AuroraLBAD;
using IxdaTec.Device.IO;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Settings;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class MonitorTests
    {
        public MonitorTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test: it clears
            // alarms and sets every PLC input bit these tests use to false, so a leftover bit or
            // alarm cannot satisfy another test's wait.
            Host.ResetAlarms();
            foreach (var bit in new[] { eBitInput.PLC_LIVE_STATUS, eBitInput.PLC_EMO_STATUS, eBitInput.PLC_LIGHT_ALARM_STATUS, eBitInput.PLC_HEAVY_ALARM_STATUS, eBitInput.PLC_DOOR_INTERLOCK, eBitInput.PLC_ALARM_RESET, eBitInput.PLC_RMS_USED })
                Host.PlcBit(bit, false);
        }

        [Fact]
        public void StatusMonitorWritesAlarmStateAndReadsRmsUse()
        {
            Host.Env.SequenceEntry["SeqStatusMonitor"].Start();
            try
            {
                // The test expects an alarm raised with false to set only the light alarm output,
                // and one raised with true to set the heavy one.
                AlarmManager.Alarm(210004, false);
                Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_LIGHT_ALARM_STATUS)));
                Assert.False(Host.PcBit(eBitOutput.PC_HEAVY_ALARM_STATUS));
                AlarmManager.Alarm(210005, true);
                Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_HEAVY_ALARM_STATUS)));

                // RMS use has to follow the PLC bit both ways, so the clear is checked as well as
                // the set.
                Host.PlcBit(eBitInput.PLC_RMS_USED, true);
                Assert.True(Host.WaitUntil(() => Status.RMSUse));
                Host.PlcBit(eBitInput.PLC_RMS_USED, false);
                Assert.True(Host.WaitUntil(() => !Status.RMSUse));
            }
            finally { Host.StopAndWait("SeqStatusMonitor"); }
        }

        [Fact]
        public void StatusMonitorResetsAllAlarmsOnceOnTheResetEdge()
        {
            Host.Env.SequenceEntry["SeqStatusMonitor"].Start();
            try
            {
                AlarmManager.Alarm(210005, true);
                Host.PlcBit(eBitInput.PLC_ALARM_RESET, true);
                Assert.True(Host.WaitUntil(() => !AlarmManager.HasAlarmLevelHigh() && !Host.PcBit(eBitOutput.PC_HEAVY_ALARM_STATUS)));

                // The reset bit is still true here, and 210006 must survive 300 ms, so the reset
                // happens once on the rising edge and not on every pass while the bit is held.
                AlarmManager.Alarm(210006, true);
                Thread.Sleep(300);
                Assert.True(Host.AlarmIsSet(210006));
            }
            finally { Host.StopAndWait("SeqStatusMonitor"); }
        }

        [Fact]
        public void AlarmMonitorRaisesThePlcAlarmsAndStopsTheLaserOnEmo()
        {
            var laser = Host.Device<Laser>("Laser");
            laser.LaserOn();
            // With the live bit on, 210002 stays clear, so only the EMO and door interlock bits
            // can produce 210003 and 210006.
            Host.PlcBit(eBitInput.PLC_LIVE_STATUS, true);
            Host.PlcBit(eBitInput.PLC_EMO_STATUS, true);
            Host.PlcBit(eBitInput.PLC_DOOR_INTERLOCK, true);
            Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
            try
            {
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210003) && Host.AlarmIsSet(210006)));
                Assert.False(laser.GetLaserReady());
                Assert.False(Host.AlarmIsSet(210002));
                Assert.False(Host.AlarmIsSet(210004));
            }
            finally { Host.StopAndWait("SeqAlarmMonitor"); }
        }

        [Fact]
        public void AlarmMonitorRaisesTheLaserConnectionAndFaultAlarms()
        {
            var laser = Host.Device<Laser>("Laser");
            // The concrete core is needed to set the last-message fields and the fault flag that
            // the monitor reads.
            var core = (AuroraLaser.Trumpf.LaserTruFiber)laser.getCore();
            Host.PlcBit(eBitInput.PLC_LIVE_STATUS, true);
            Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
            try
            {
                laser.Connected = false;
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210202)));
                Assert.False(Host.AlarmIsSet(210207));

                // The expected text is built from these fields: 0x1A as "1A", 2 as "02", 0x3F as
                // "3F", then the short text, which gives "1A02 3F Fiber temperature".
                core.LastMessageCompID = 0x1A;
                core.LastMessageCompNum = 2;
                core.LastMessageMsgCode = 0x3F;
                core.LastMessageShortText = "Fiber temperature";
                core.FaultLaser = true;
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210207)));
                Assert.Equal("1A02 3F Fiber temperature", Host.Env.AlarmService.GetAlarmDescription(210207).Text);
            }
            finally
            {
                // The monitor is stopped before the laser is restored, so it does not react to the
                // restore.
                Host.StopAndWait("SeqAlarmMonitor");
                laser.Connected = true;
                core.FaultLaser = false;
            }
        }

        [Fact]
        public void AlarmMonitorRaisesTheLiveAlarmAfterTwoSecondsWithoutLiveBit()
        {
            Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
            try
            {
                // The live bit is false, so 210002 must still be clear after 1.5 s and then appear
                // within a further 3 s.
                Thread.Sleep(1500);
                Assert.False(Host.AlarmIsSet(210002));
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210002), 3000));
            }
            finally { Host.StopAndWait("SeqAlarmMonitor"); }
        }

        [Fact]
        public void AlarmMonitorReadsTheLeakSensorOnlyFromAnActivatedIOBoard()
        {
            var setting = Host.Setting<SequenceSetting>("Sequence");
            var io = Host.Device<PAIX_PrismaticScanner>("IO_Board");
            Host.PlcBit(eBitInput.PLC_LIVE_STATUS, true);
            setting.LeakSensorActivatedWithIO = true;
            // Raw input 30 stays on for both runs, so only IsActivated differs between them.
            io._iOUnit.DI[30] = true;
            try
            {
                // Each run starts after the change and stops before the assertion, so it sees one
                // fixed IsActivated value. The 300 ms gives the inactive run time to act.
                io.IsActivated = false;
                Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
                Thread.Sleep(300);
                Host.StopAndWait("SeqAlarmMonitor");
                Assert.False(Host.AlarmIsSet(210603));

                io.IsActivated = true;
                Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210603)));
                Host.StopAndWait("SeqAlarmMonitor");
            }
            finally
            {
                setting.LeakSensorActivatedWithIO = false;
                io._iOUnit.DI[30] = false;
                io.IsActivated = true;
            }
        }

        [Fact]
        public void AlarmMonitorChecksOnlyTheDevicesTheSettingEnables()
        {
            var setting = Host.Setting<SequenceSetting>("Sequence");
            var lbad = Host.Device<LBAD>("LBAD");
            Host.PlcBit(eBitInput.PLC_LIVE_STATUS, true);
            // LBAD stays inactive in both runs, so only the LbadActivated setting decides whether
            // 210301 is raised.
            lbad.IsActivated = false;
            try
            {
                setting.LbadActivated = false;
                Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
                Thread.Sleep(300);
                Host.StopAndWait("SeqAlarmMonitor");
                Assert.False(Host.AlarmIsSet(210301));

                setting.LbadActivated = true;
                Host.Env.SequenceEntry["SeqAlarmMonitor"].Start();
                Assert.True(Host.WaitUntil(() => Host.AlarmIsSet(210301)));
                Host.StopAndWait("SeqAlarmMonitor");
            }
            finally
            {
                setting.LbadActivated = false;
                lbad.IsActivated = true;
            }
        }
    }
}
