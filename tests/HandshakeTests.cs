/*
 * Starts two sequences directly instead of through the automatic cycle. SeqWaitWeldOrChangePage
 * ends on a PLC weld request after handling a page change. SeqComponentTeachingRun welds a given
 * list of objects grouped into scanner lists. The constructor resets alarms, switches the laser
 * on, clears the request bits and installs three scanner parameter sets. It draws page 1 as a dot
 * at the origin with parameter 1, and page 2 as a group holding a dot at (1, 1) with parameter 2.
 * Tests that change shared settings restore them in finally blocks, since every test class shares
 * one environment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AuroraIO.Vendor.PAIX;
using AuroraLaser;
using AuroraLaser.Trumpf;
using AuroraLaserScanner;
using AuroraPLC;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using IxdaTec.Device.IO;
using IxdaTec.Sequences;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Sequences;
using WeldingCommon.Settings;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class HandshakeTests
    {
        /// <summary>
        /// A dot at (x, y) welded with scanner parameter set param.
        /// </summary>
        static Dot At(double x, double y, int param) => new Dot { P1 = new UnitPoint(x, y), ScannerParamID = param };

        public HandshakeTests()
        {
            Host.ResetAlarms();
            Host.Device<Laser>("Laser").LaserOn();
            foreach (var bit in new[] { eBitInput.PLC_PAGE_CHANGE_REQ, eBitInput.PLC_WELD_READY_REQ }) Host.PlcBit(bit, false);
            // ScannerParamID picks from this list counting from 1: ID 1 is the 100/50/500 set and
            // ID 2 the 300/100/800 set, as the power and velocity checks below show.
            ScannerCanvasUserCtrl.ScannerParams = new List<ScannerParam>
            {
                new ScannerParam { LaserPower1 = 100, LaserPower2 = 50, MarkSpeed = 500 },
                new ScannerParam { LaserPower1 = 300, LaserPower2 = 100, MarkSpeed = 800 },
                new ScannerParam(),
            };
            Host.Drawing(new List<IDrawObject> { At(0, 0, 1) }, new List<IDrawObject> { new Group { SubObjects = { At(1, 1, 2) } } });
        }

        static SeqWaitWeldOrChangePage_InitParam WaitParam() =>
            new SeqWaitWeldOrChangePage_InitParam { NeedPageNo = true, CurrentPageNo = 1, TimeoutSec = 5, Models = Host.Canvas.Model };

        [Fact]
        public void PageChangeProgramsTheLaserAndEchoesThePageThenTheWeldRequestCompletes()
        {
            var calibration = Host.Setting<LaserPowerCalParam>("LaserPowerCalParam");
            calibration.PowerCalibrationCenterBeamCSVFile = Path.Combine(Host.TempFolder("calibration"), "center.csv");
            // Two calibration points in a temp file; the finally clears the setting again so later
            // tests run without it.
            File.WriteAllLines(calibration.PowerCalibrationCenterBeamCSVFile, new[] { "0,0", "400,200" });
            try
            {
                Host.PlcWord(eWordInput.PLC_PAGE_NO, 2);
                // The request is raised before the sequence starts, so it is already waiting when
                // the sequence first reads the inputs.
                Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, true);
                var run = System.Threading.Tasks.Task.Run(() => Host.Run("SeqWaitWeldOrChangePage", WaitParam()));

                Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE)));
                // PC_PAGE_NO echoes the requested page; Item2 is the word read.
                Assert.Equal(2, Host.Plc.ReadWord((int)eWordOutput.PC_PAGE_NO, PLCBase.ePLCDevice.D, false).Item2);
                var core = (LaserTruFiber)Host.Device<Laser>("Laser").getCore();
                // Page 2's dot uses parameter set 2 with 300; the two points scale set power by
                // 400 / 200 = 2, giving 600.
                Assert.Equal(600, core.GetWriteInputWord(14)); // 300 W on the centre beam, calibrated: 400 set gives 200 measured
                // Word 15 carries set 2's LaserPower2 of 100.
                Assert.Equal(100, core.GetWriteInputWord(15));
                Assert.Equal(75, core.GetWriteInputWord(16));

                Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, false);
                Assert.True(Host.WaitUntil(() => !Host.PcBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE)));
                // Only after the page-change handshake closes does the weld request end the wait;
                // the out-param reports the page the PLC asked for.
                Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, true);
                var outParam = (SeqWaitWeldOrChangePage_OutParam)run.Result.Param;
                Assert.True(outParam.Success);
                Assert.Equal(2, outParam.PLCPageNo);
            }
            finally
            {
                calibration.PowerCalibrationCenterBeamCSVFile = "";
                // The file setting and the request bit are reset even when an assertion fails,
                // since later tests share them.
                Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, false);
            }
        }

        [Fact]
        public void PageChangeToAPageWithoutLayerFails()
        {
            // Page 5 has no layer in the two-page drawing.
            Host.PlcWord(eWordInput.PLC_PAGE_NO, 5);
            Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, true);
            try
            {
                // Runs synchronously: the sequence fails with null and never raises
                // PC_PAGE_CHANGE_COMPLETE.
                Assert.Null(Host.Run("SeqWaitWeldOrChangePage", WaitParam()));
                Assert.False(Host.PcBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE));
            }
            finally { Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, false); }
        }

        [Fact]
        public void TeachingRunWeldsOneListPerParameterAndKeepsGroupsWhole()
        {
            var scanner = Host.Device<Scanner>("Scanner");
            var io = Host.Device<PAIX_PrismaticScanner>("IO_Board");
            var system = Host.Setting<SystemParameter>("SystemParameterILSOS");
            scanner.Config.UseRecordSignal = true;
            // Signal recording goes to a new folder, which is checked for files at the end.
            scanner.Config.RecordFolder = Host.TempFolder("record");
            // Together with CellCenterOffsetX 0.25, this shifts every welded x by 0.75: the dot at
            // (1, 1) is welded at (1.75, 1.0).
            system.CellPosMeasureCenterOffsetX = 0.5;
            Host.Setting<SequenceSetting>("Sequence").LastPageNo = 2;
            // The group and its line both use parameter 1, like the first two dots, yet the group
            // is welded as a list of its own.
            var group = new Group { ScannerParamID = 1, SubObjects = { new Line { P1 = new UnitPoint(0, 0), P2 = new UnitPoint(1, 0), ScannerParamID = 1 } } };
            var param = new SeqTeachingRun_InitParam
            {
                IsUseExternalObjects = true,
                ExternalObjects = new List<IDrawObject> { At(1, 1, 1), At(2, 2, 1), At(3, 3, 2), group },
                UseBlow = true,
                IntervalTimeBlowOn = 300,
                CellCenterOffsetX = 0.25,
            };
            // Lists from earlier tests stay in ExecutedLists; only those after this count belong
            // to this run.
            var executedBefore = scanner.ExecutedLists.Count;
            try
            {
                var run = System.Threading.Tasks.Task.Run(() => Host.Run("SeqComponentTeachingRun", param));
                // The blow supply output is checked while the run is in progress, before Result
                // blocks until the run ends.
                Assert.True(Host.WaitUntil(() => io._iOUnit.DO[(int)PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY]));
                var result = run.Result;

                Assert.True(((SeqTeachingRun_OutParam)result.Param).Success);
                Assert.False(io._iOUnit.DO[(int)PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY]);
                var lists = scanner.ExecutedLists.Skip(executedBefore).ToList();
                // One list per parameter: dots 1 and 2 (parameter 1) together, then dot 3
                // (parameter 2) alone. The third list holds the group's line endpoints (0, 0) and
                // (1, 0), shifted to (0.75, 0) and (1.75, 0).
                Assert.Equal(new[] { (1.75, 1.0), (2.75, 2.0) }, lists[0]);
                Assert.Equal(new[] { (3.75, 3.0) }, lists[1]);
                Assert.Equal(new[] { (0.75, 0.0), (1.75, 0.0) }, lists[2]);
                Assert.Equal(3, lists.Count);

                var uploads = Status.GetProcessingWeldingData().UploadProcessDatas;
                // 150 is LaserPower1 100 plus LaserPower2 50 of parameter set 1, and 500 is that
                // set's MarkSpeed.
                Assert.Equal(150, uploads.Single(d => d.DataName == "Power_1_2").Value);
                Assert.Equal(500, uploads.Single(d => d.DataName == "Velocity_1_2").Value);
                // After the run the scanner is on correction table 1 and positioned at the origin.
                Assert.Equal(1, scanner.CorrectionTable);
                Assert.Equal((0.0, 0.0), scanner.Position);
                Assert.NotEmpty(Directory.GetFiles(scanner.Config.RecordFolder));
            }
            finally
            {
                scanner.Config.UseRecordSignal = false;
                system.CellPosMeasureCenterOffsetX = 0;
                // LastPageNo goes back to 1, the value AutoRunTests also sets in its constructor.
                Host.Setting<SequenceSetting>("Sequence").LastPageNo = 1;
            }
        }

        [Fact]
        public void StoppingTheTeachingRunSwitchesTheBlowOff()
        {
            var io = Host.Device<PAIX_PrismaticScanner>("IO_Board");
            var param = new SeqTeachingRun_InitParam { IsUseExternalObjects = true, ExternalObjects = new List<IDrawObject> { At(1, 1, 1) }, UseBlow = true, IntervalTimeBlowOn = 300 };
            // Started without a completion callback so the test can stop it mid-run; the wait
            // proves the blow is on before stopping.
            Host.Env.SequenceEntry["SeqComponentTeachingRun"].Start(param);
            Assert.True(Host.WaitUntil(() => io._iOUnit.DO[(int)PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY]));
            Host.StopAndWait("SeqComponentTeachingRun");

            // Stopping, not only finishing, leaves the blow supply off.
            Assert.False(io._iOUnit.DO[(int)PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY]);
        }

        [Fact]
        public void TeachingRunRefusesWhileAHeavyAlarmIsSet()
        {
            // Alarm 210005 stays set until the next test's constructor resets alarms.
            AlarmManager.Alarm(210005, true);
            var executedBefore = Host.Device<Scanner>("Scanner").ExecutedLists.Count;
            var param = new SeqTeachingRun_InitParam { IsUseExternalObjects = true, ExternalObjects = new List<IDrawObject> { At(1, 1, 1) } };

            // The run is refused: it ends with null, alarm 202003 is set and no list reaches the
            // scanner.
            Assert.Null(Host.Run("SeqComponentTeachingRun", param));
            Assert.True(Host.AlarmIsSet(202003));
            Assert.Equal(executedBefore, Host.Device<Scanner>("Scanner").ExecutedLists.Count);
        }
    }
}
