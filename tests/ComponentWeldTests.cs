/*
 * Tests SequenceIds.SeqAutoRunComponentWeld, a cycle that answers the PLC's weld request with
 * PC_WELD_READY_ACK and keeps PC_WELD_COMPLETE on until the PLC acknowledges it. Each test gets
 * two pages: a dot at (1, 2), and a group holding an arc centred at (-3, 4). The cell id is
 * CELL0077, packed as in AutoRunTests. StartAndWeld runs the sequence on a worker task and plays
 * the request up to the completion bit, and Acknowledge ends the handshake; the tests vary what
 * happens between the two.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using IxdaTec;
using IxdaTec.Device.IO;
using IxdaTec.Sequences;
using WeldingCommon;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class ComponentWeldTests
    {
        readonly Scanner _Scanner = Host.Device<Scanner>("Scanner");

        public ComponentWeldTests()
        {
            Host.ResetAlarms();
            foreach (var bit in new[] { eBitInput.PLC_PAGE_CHANGE_REQ, eBitInput.PLC_WELD_READY_REQ, eBitInput.PLC_WELD_COMPLETE_ACK }) Host.PlcBit(bit, false);
            Host.Drawing(new List<IDrawObject> { new Dot { P1 = new UnitPoint(1, 2), ScannerParamID = 1 } },
                         new List<IDrawObject> { new Group { SubObjects = { new Arc { Center = new UnitPoint(-3, 4), ScannerParamID = 1 } } } });
            for (int i = 0; i < 4; i++) Host.PlcWord(eWordInput.PLC_CELL_ID_01 + i, (short)("CELL0077"[i * 2] | "CELL0077"[i * 2 + 1] << 8));
        }

        // Starts the cycle, plays the PLC's weld request and waits for the weld's completion bit.
        Task<Aurora.Api.SequenceActionResult> StartAndWeld()
        {
            // If the sequence has not ended within 30 s, Host.Run's assertion throws inside the
            // task, and reading Result rethrows it.
            var run = Task.Run(() => Host.Run(SequenceIds.SeqAutoRunComponentWeld, new SeqAutoRunPrismaticScanner_InitParam(), 30000));
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, true);
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_WELD_READY_ACK)));
            // The request is dropped only once the acknowledgement bit is seen.
            Host.PlcBit(eBitInput.PLC_WELD_READY_REQ, false);
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));
            return run;
        }

        void Acknowledge()
        {
            Host.PlcBit(eBitInput.PLC_WELD_COMPLETE_ACK, true);
            Assert.True(Host.WaitUntil(() => !Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));
            Host.PlcBit(eBitInput.PLC_WELD_COMPLETE_ACK, false);
        }

        [Fact]
        public void CycleEndsWithThePlcAcknowledgement()
        {
            var run = StartAndWeld();
            // The ready acknowledgement is already off once the request has been dropped and the
            // weld completed.
            Assert.False(Host.PcBit(eBitOutput.PC_WELD_READY_ACK));
            Assert.Equal(new[] { (1.0, 2.0) }, _Scanner.ExecutedLists.Last());
            Acknowledge();

            // Result only arrives after Acknowledge, so it is the PLC's acknowledgement that ends
            // the cycle successfully.
            Assert.True(((SeqAutoRunPrismaticScanner_OutParam)run.Result.Param).Success);
            Assert.Equal("CELL0077", Status.GetProcessingWeldingData().CellId);
            // The CoreLaser_Control output is off again once the cycle has ended.
            Assert.False(Host.Device<PAIX_PrismaticScanner>("IO_Board")._iOUnit.DO[(int)PAIX_PrismaticScanner.ePrismaticDOAddress.CoreLaser_Control]);
            Assert.False(Host.PcBit(eBitOutput.PC_WELD_BUSY));
        }

        [Fact]
        public void PageChangeRequestWeldsTheNewPageBeforeTheAcknowledgement()
        {
            var run = StartAndWeld();
            // A page change is requested while PC_WELD_COMPLETE is still on. The page number is
            // written first; the request is then raised, held until PC_PAGE_CHANGE_COMPLETE and
            // dropped.
            Host.PlcWord(eWordInput.PLC_PAGE_NO, 2);
            Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, true);
            Assert.True(Host.WaitUntil(() => Host.PcBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE)));
            Host.PlcBit(eBitInput.PLC_PAGE_CHANGE_REQ, false);
            Assert.True(Host.WaitUntil(() => !Host.PcBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE) && Host.PcBit(eBitOutput.PC_WELD_COMPLETE)));

            // After the page-change handshake the completion bit is on again, and the last scanner
            // list is page 2's arc centre, taken from inside its group.
            Assert.Equal(new[] { (-3.0, 4.0) }, _Scanner.ExecutedLists.Last());
            Acknowledge();
            Assert.True(((SeqAutoRunPrismaticScanner_OutParam)run.Result.Param).Success);
        }

        [Fact]
        public void NoAcknowledgementFailsTheRun()
        {
            var run = StartAndWeld();
            // Result blocks until the sequence stops waiting for the acknowledgement, which must
            // end in null within Host.Run's 30 s. The finally clears PC_WELD_COMPLETE directly,
            // because it is left on without an acknowledgement and would let the next StartAndWeld
            // see completion at once.
            try { Assert.Null(run.Result); }
            finally { Host.Plc.WriteBit(eBitOutput.PC_WELD_COMPLETE, false); }
        }
    }
}
