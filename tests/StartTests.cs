/*
 * Checks startup and shutdown wiring: device registration and PLC activation, the sequences the
 * sequence manager registers, the PLC monitor turning PLC request bits into named events, IO board
 * address mapping, and shutdown stopping the monitor sequences.
 */
using System;
using System.Linq;
using System.Threading;
using AuroraLaser;
using IxdaTec.Device;
using IxdaTec.Device.IO;
using IxdaTec.Sequences;
using WeldingCommon.Settings;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The monitors that the shutdown test starts together.
        /// </summary>
        static readonly string[] Monitors = { "SeqAlarmMonitor", "SeqStatusMonitor", "PLCMonitor" };

        [Fact]
        public void PlcActivationClearsTheAutoStatusOfTheRegisteredDevices()
        {
            Assert.IsType<PAIX_PrismaticScanner>(Host.Env.DeviceManager["IO_Board"]);
            Assert.IsType<Laser>(Host.Env.DeviceManager["Laser"]);
            Host.Plc.WriteBit(eBitOutput.PC_AUTO_STATUS, true);

            // Activating the PLC device must clear the auto status bit set just before.
            Host.Setup.OnPostDeviceActivated("PLC");
            Assert.False(Host.PcBit(eBitOutput.PC_AUTO_STATUS));
        }

        [Fact]
        public void SequenceManagerRegistersItsSequencesAndItsPlcMonitorPublishesThePlcRequests()
        {
            foreach (var name in new[] { "PLCMonitor", "SeqMarkGrid", "SeqScannerCalibration", "SeqReceiveCellInfo", "SeqReportCellResult", "SeqScoutFlyingVision", "SeqScoutNormal", "SeqExecutePlcBitInterface", "SeqExecutePlcBitInterfaceForStatusChange", "SeqCheckWeldingComplete", "SeqTeachingRun", "SeqComponentTeachingRun", "SeqWaitWeldOrChangePage", "SeqUploadWeldingList" })
                Assert.NotNull(Host.Env.SequenceEntry[name]);

            var requests = new[] { (eBitInput.PLC_AUTO_REQ, "EventAutoRunStartRequest"), (eBitInput.PLC_MANUAL_REQ, "EventAutoRunStopRequest"), (eBitInput.PLC_RMS_PARAMETER_READ_REQUEST, "EventRmsParameterReadRequest") };
            // There is one counter for each request, at the same index. Interlocked is used
            // because event callbacks may run on another thread.
            var counts = requests.Select(_ => 0).ToArray();
            var subscriptions = requests.Select((request, i) => Host.Env.EventObservable.AsObservable(request.Item2).Subscribe(_ => Interlocked.Increment(ref counts[i]))).ToList();
            // The bits are cleared before the monitor starts, so turning them on is seen as a
            // change.
            foreach (var (bit, _) in requests) Host.PlcBit(bit, false);
            // The sequence manager starts the PLC monitor from the sequence setting, which is why
            // the cleanup stops PLCMonitor.
            SequenceManager.Instance.UpdateSequenceStatus(Host.Setting<SequenceSetting>("Sequence"), Host.Env.SequenceEntry);
            try
            {
                foreach (var (bit, _) in requests) Host.PlcBit(bit, true);
                Assert.True(Host.WaitUntil(() => counts.All(c => c == 1)));
                // With the bits still on, another 200 ms must not push any count past 1, so each
                // request is published once per change and not on every scan.
                Thread.Sleep(200);
                Assert.All(counts, c => Assert.Equal(1, c));
            }
            finally
            {
                // The subscriptions are disposed before the bits are cleared, so clearing them
                // runs with no handlers attached.
                subscriptions.ForEach(s => s.Dispose());
                foreach (var (bit, _) in requests) Host.PlcBit(bit, false);
                Host.StopAndWait("PLCMonitor");
            }
        }

        [Fact]
        public void ShutDownStopsTheMonitors()
        {
            // The live bit is set so the alarm monitor does not raise its missing-live alarm while
            // running.
            Host.PlcBit(eBitInput.PLC_LIVE_STATUS, true);
            foreach (var name in Monitors) Host.Env.SequenceEntry[name].Start();
            Assert.True(Host.WaitUntil(() => Monitors.All(name => Host.Env.SequenceEntry[name].RunState == Aurora.Api.SequenceRunState.Running)));

            Host.Setup.OnShutDown();
            Assert.True(Host.WaitUntil(() => Monitors.All(name => Host.Env.SequenceEntry[name].RunState != Aurora.Api.SequenceRunState.Running)));
            // The monitors may have raised alarms while running, so they are cleared for later
            // tests.
            Host.ResetAlarms();
        }

        [Fact]
        public void IoBoardAddressesReachTheirBits()
        {
            var io = Host.Device<PAIX_PrismaticScanner>("IO_Board");
            io.WriteDoBit(PAIX_PrismaticScanner.ePrismaticDOAddress.EX_Red_Control, true);
            // EX_Red_Control maps to raw output 17 and RingLaser_Control_Status to raw input 23.
            // RingLaser_Error_State must read a different input.
            Assert.True(io._iOUnit.DO[17]);
            io.WriteDoBit(PAIX_PrismaticScanner.ePrismaticDOAddress.EX_Red_Control, false);
            Assert.False(io._iOUnit.DO[17]);

            io._iOUnit.DI[23] = true;
            Assert.True(io.ReadDiBit(PAIX_PrismaticScanner.ePrismaticDIAddress.RingLaser_Control_Status));
            Assert.False(io.ReadDiBit(PAIX_PrismaticScanner.ePrismaticDIAddress.RingLaser_Error_State));
            io._iOUnit.DI[23] = false;
        }
    }
}
