/*
 * Drives the SeqAutoRun sequence end to end through the shared Host, with each test playing the
 * PLC: it writes the PLC's input bits and words and polls the PC's output bits. Before every test,
 * the constructor puts the shared environment into a known state: alarms are reset, PLC request
 * bits are off, the drawing has two pages (a dot at (1, 2) on page 1 and an arc on page 2),
 * page-change mode is on, the history folder is new and the cell id CELL0042 is in the PLC's
 * cell-id words. Start launches the run on a worker task, and Weld plays one weld handshake
 * against it. Dispose stops a run that is still going and switches the optional features off
 * again, because the sequence and the settings outlive each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AuroraLaser;
using CoreUnit.Control.UserControl.Canvas;
using IxdaTec.Sequences;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Settings;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class AutoRunTests : IDisposable
    {
        /// <summary>
        /// Fetched from the shared environment, so values set here are the ones the sequence reads;
        /// the first test asserts it is the same instance Host returns.
        /// </summary>
        readonly SequenceSetting _Setting = Host.Setting<SequenceSetting>("Sequence");
        readonly SystemParameter _System = Host.Setting<SystemParameter>("SystemParameterILSOS");

        public AutoRunTests()
        {
            Host.ResetAlarms();
            foreach (var bit in new[] { eBitInput.PLC_PAGE_CHANGE_REQ, eBitInput.PLC_WELD_READY_REQ, eBitInput.PLC_WELD_COMPLETE_ACK }) Host.PlcBit(bit, false);
            Host.Drawing(new List<IDrawObject> { new Dot { P1 = new UnitPoint(1, 2), ScannerParamID = 1 } },
                         new List<IDrawObject> { new Arc { Center = new UnitPoint(-3, 4), ScannerParamID = 1 } });
            _Setting.LastPageNo = 1;
            _Setting.UsePageChangeMode = true;
            _System.CellHistoryFolderPath = Host.TempFolder("history");
            // Packs the cell id into four consecutive words, two ASCII characters per word, low
            // byte first: word 0 holds 'C' | 'E' << 8 = 0x4543 and word 3 holds '4' | '2' << 8 =
            // 0x3234. This relies on the cell-id words following PLC_CELL_ID_01 in the enum.
            for (int i = 0; i < 4; i++) Host.PlcWord(eWordInput.PLC_CELL_ID_01 + i, (short)("CELL0042"[i * 2] | "CELL0042"[i * 2 + 1] << 8));
        }

        public void Dispose()
        {
            // Tests that only start the run leave it running; it is stopped and awaited here so
            // the next test begins with it ended.
            if (Host.Env.SequenceEntry["SeqAutoRun"].RunState == Aurora.Api.SequenceRunState.Running) Host.StopAndWait("SeqAutoRun");
            // Undoes what the tests switch on; FirstLimitScore returns to 50 after the vision
            // theory's 100 case.
            _Setting.UseImageAcquire = _Setting.UseCellOffset = _Setting.UseCellReport = false;
            _Setting.FirstLimitScore = 50;
        }

        /// <summary>
        /// Returns the run's task without waiting on it. Callers that expect the run to end read
        /// Result, which blocks until Host.Run returns (null when the sequence failed, 60 s at
        /// most). The task is returned only once PC_AUTO_STATUS is on, so PLC signals written
        /// afterwards reach a running cycle.
        /// </summary>
        static Task<Aurora.Api.SequenceActionResult> Start()
        {
            var run = Task.Run(() => Host.Run("SeqAutoRun", new SeqAutoRunPrismaticScanner_InitParam(), 60000));
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_AUTO_STATUS)));
            return run;
        }

        // The PLC asks for one weld of `steps` and acknowledges its completion.
        static void Weld(short steps)
        {
            // The step number is written before the ready request so it is already in place when
            // the request is seen.
            Host.PlcWord(eWordInput.PLC_STEP_NO, steps);
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, true);
            // Accepts either output because a short weld can reach PC_WELD_COMPLETE before a poll
            // ever sees PC_WELD_BUSY.
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_WELD_BUSY) || Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, false);
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));
            // The acknowledgement is held until the sequence clears PC_WELD_COMPLETE and then
            // dropped, leaving every PLC request input off for the next weld.
            Host.PlcBit(eBitInput.PLC_WELD_COMPLETE_ACK, true);
            Assert.True(Host.WaitUntil(() => !Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));
            Host.PlcBit(eBitInput.PLC_WELD_COMPLETE_ACK, false);
        }

        /// <summary>
        /// Lines of all files in the history folder joined together; the folder is new for each
        /// test, so only this test's rows appear.
        /// </summary>
        string[] HistoryRows() => Directory.GetFiles(_System.CellHistoryFolderPath).SelectMany(File.ReadAllLines).ToArray();

        [Fact]
        public void CycleWithoutVisionWeldsCountsTheCellAndWritesItsHistory()
        {
            _Setting.UseCellReport = true;
            var (today, total) = (_System.TodayProductCount, _System.TotalProductCount);
            // The run's task is not awaited here; Dispose stops the sequence after the checks.
            Start();
            Weld(1);

            // Two lines are expected, with the cell's row second; polling covers history that is
            // written after the handshake has ended.
            Assert.True(Host.WaitUntil(() => HistoryRows().Length == 2));
            Assert.Contains("CELL0042", HistoryRows()[1]);
            Assert.Equal(today + 1, _System.TodayProductCount);
            Assert.Equal(total + 1, _System.TotalProductCount);
            Assert.Same(_System, Host.Setting<SystemParameter>("SystemParameterILSOS"));
            Assert.Equal("CELL0042", Status.GetProcessingWeldingData().CellId);
            // The weld of page 1 sends that page's only object, the dot at (1, 2), as the
            // scanner's last list.
            Assert.Equal(new[] { (1.0, 2.0) }, Host.Device<AuroraLaserScanner.Scanner>("Scanner").ExecutedLists.Last());
        }

        // A match that scores no higher than the limit is a vision NG.
        [Theory]
        [InlineData(50, "OK")]
        [InlineData(100, "NG")]
        public void CycleWithVisionSavesTheRawAndResultImages(double limitScore, string check)
        {
            // Turns on image acquisition and cell offset; with a limit of 50 the outcome is OK and
            // with 100 it is NG, and the image files land under a folder named after that outcome.
            _Setting.UseImageAcquire = _Setting.UseCellOffset = true;
            _Setting.FirstLimitScore = limitScore;
            _Setting.VisionFolderName = Host.TempFolder("vision");
            var total = _System.TotalProductCount;
            Start();
            Weld(1);

            // Waiting on the product count first confirms the cycle ended before the image folders
            // are searched.
            Assert.True(Host.WaitUntil(() => _System.TotalProductCount == total + 1));
            // Selects PNG files anywhere below the vision folder whose path contains, for example,
            // Raw, Page1 and OK joined by Path.Combine with the platform's separator.
            Func<string, string[]> images = kind => Directory.GetFiles(_Setting.VisionFolderName, "*.png", SearchOption.AllDirectories)
                .Where(path => path.Contains(Path.Combine(kind, "Page1", check))).ToArray();
            Assert.True(Host.WaitUntil(() => images("Raw").Length == 1 && images("Result").Length == 1));
            Assert.Equal(check == "NG", Status.GetProcessingWeldingData().IsVisionNG);
        }

        [Fact]
        public void HeavyAlarmStopsTheAutoRun()
        {
            var run = Start();
            AlarmManager.Alarm(210005, true);

            // Result blocks until the run ends, and null means it failed; the checks after it show
            // the stop left auto status off, the laser not ready and the equipment IDLE.
            Assert.Null(run.Result);
            Assert.False(Host.PcBit(eBitOutput.PC_AUTO_STATUS));
            Assert.False(Host.Device<Laser>("Laser").GetLaserReady());
            Assert.Equal(eEqpStatus.IDLE, Status.EquipmentStatus);
        }

        [Fact]
        public void PageBeyondTheDrawingFailsTheRun()
        {
            // Sets a last page of 3 while the drawing holds only two pages.
            _Setting.LastPageNo = 3;
            var run = Start();
            Host.PlcWord(eWordInput.PLC_STEP_NO, 1);
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, true);

            // The run fails before any weld starts, since PC_WELD_BUSY never comes on.
            // PLC_WELD_READY_REQ stays on until the next constructor clears it.
            Assert.Null(run.Result);
            Assert.False(Host.PcBit(eBitOutput.PC_WELD_BUSY));
        }

        [Fact]
        public void StepNumberChangingBetweenTheWeldsOfOneCellFailsTheRun()
        {
            var total = _System.TotalProductCount;
            var run = Start();
            // The first weld carries step number 2, and the next request changes it to 3 before
            // the cell is done.
            Weld(2);
            Host.PlcWord(eWordInput.PLC_STEP_NO, 3);
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, true);

            Assert.Null(run.Result);
            // The total count is unchanged, so the cell whose step number changed is not counted.
            Assert.Equal(total, _System.TotalProductCount);
        }
    }
}
