/*
 * Builds a looping sequence that sends the program's alarm state to the PLC and reads PLC inputs
 * back. StartNode loads the settings and caches the PLC, laser and IO handles in static fields.
 * LoopFirstNode then runs UpdateStatus, UpdateUI and UpdateIO in turn until the context stops,
 * pausing 20 ms in the decision and in each update node. UpdateStatus writes the alarm levels to
 * PLC M bits and publishes a reset-all request; UpdateIO copies the RMS-used bit into Status.
 */
using Aurora.Api;
using AuroraIO;
using AuroraLaser;
using AuroraPLC;
using IxdaTec.Device;
using System.Collections.Generic;
using System.Threading;
using WeldingCommon.Alarm;
using WeldingCommon.Settings;
using WeldingCommon.Utils;

namespace WeldingCommon.Sequences
{
    public class SeqStatusMonitor
    {
        private static readonly Logger Log = new("SeqStatusMonitor");

        #region 시퀀스 노드
        private const string SEQ_START = "SEQ START";
        private const string SEQ_LoopFirst = "SEQ Loop First";
        public const string UPDATE_STATUS = "Update Status";
        public const string UPDATE_UI = "Update UI";
        public const string UPDATE_IO = "Update IO";
        #endregion

        static SequenceSetting _SequenceSetting;

        // USE DEVICE
        private static AuroraLaser.Laser _laser;
        private static PLCControllerPrismaticScanner _plc;
        private static IODevice _io;
        // USE DEVICE




        #region Constants
        public const int TIMEOUT_PLC_LIVE_CHECK = 2000;
        /// <summary>
        /// One round sleeps 4 × 20 ms = 80 ms: the decision plus three update nodes. PLC bits are
        /// therefore refreshed about every 80 ms, plus read and write time.
        /// </summary>
        public const int NODE_SLEEP = 20;
        #endregion

        #region 시퀀스 빌더
        public static SequenceBuilder Builder()
        {
            SequenceBuilder builder = new(timeoutMs: 1000, useMetric: true, limit: LogLevel.Error);

            builder.AddAction(SEQ_START, StartNode);
            builder.AddDecision(SEQ_LoopFirst, LoopFirstNode);
            builder.AddAction(UPDATE_STATUS, UpdateStatus);
            builder.AddAction(UPDATE_UI, UpdateUI);
            builder.AddAction(UPDATE_IO, UpdateIO);


            builder.Flows(builder.Init > builder[SEQ_START] > builder[SEQ_LoopFirst] > builder[UPDATE_STATUS] > builder[UPDATE_UI] > builder[UPDATE_IO] > builder[SEQ_LoopFirst]);
            builder.Flows(builder[SEQ_LoopFirst] > builder.Final);

            builder.OnStopped(OnStopped);
            builder.OnForceError(OnForceError);
            return builder;
        }
        #endregion


        #region 시퀀스 노드
        private static SequenceActionResult StartNode(SequenceContext context, string id, SequenceActionResult param)
        {
            _SequenceSetting = context.Settings["Sequence"] as SequenceSetting;

            // Each handle is looked up only while it is null, so later runs reuse the static
            // handles. UpdateStatus and UpdateIO call _plc without a check, so the "PLC" device
            // must exist and be a PLCControllerPrismaticScanner.
            if(_plc == null) _plc = context.Devices["PLC"] as PLCControllerPrismaticScanner;
            if (_laser == null) _laser = context.Devices["Laser"] as Laser;
            if (_io == null) _io = context.Devices["IO_Board"] as IODevice;


            return SequenceAction.Ok();
        }

        private static string LoopFirstNode(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            while (context.Stopped == false)
            {
                Thread.Sleep(NODE_SLEEP);
                return UPDATE_STATUS;
            }
            return SequenceBuilder.FINAL;
        }

        private static SequenceActionResult UpdateStatus(SequenceContext context, string id, SequenceActionResult param)
        {
            // High-level alarms drive the heavy bit and low-level alarms the light bit. Both are
            // rewritten every round, so once the alarms are cleared, the PLC bits drop on the next
            // pass.
            _plc.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_HEAVY_ALARM_STATUS, AlarmManager.HasAlarmLevelHigh(), PLCBase.ePLCDevice.M, true);
            _plc.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_LIGHT_ALARM_STATUS, AlarmManager.HasAlarmLevelLow(), PLCBase.ePLCDevice.M, true);


            var plcResetAlarm = _plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_ALARM_RESET);
            // The request is published only when ChangeChecker reports a change for the
            // "AlarmReset" key. This node clears no alarms itself; it only publishes
            // EventResetAllAlarmsRequest.
            if (ChangeChecker.IsChangedBoolMonitoring("AlarmReset", plcResetAlarm.Item2, true, false))
            {
                context.EventPublisher.Publish(new EventMessage("SeqStatusMonitor", "EventResetAllAlarmsRequest"));
            }
            Thread.Sleep(NODE_SLEEP);
            return SequenceAction.Ok();
        }

        private static SequenceActionResult UpdateUI(SequenceContext context, string id, SequenceActionResult param)
        {
            Thread.Sleep(NODE_SLEEP);
            return SequenceAction.Ok();
        }

        private static SequenceActionResult UpdateIO(SequenceContext context, string id, SequenceActionResult param)
        {
            // Item2 of the read result is stored as the RMS-used flag on every round.
            Status.RMSUse = _plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_RMS_USED).Item2;
            Thread.Sleep(NODE_SLEEP);
            return SequenceAction.Ok();
        }

        #endregion

        private static void OnStopped(SequenceContext context)
        {
        }

        private static void OnForceError(SequenceContext context,string arg2)
        {
        }
    }
}
