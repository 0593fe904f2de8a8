using AuroraPLC;
using IxdaTec.Device;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class PlcMapTests
    {
        static PLCControllerPrismaticScanner Plc => Host.Plc;

        static void PlcText(eWordInput start, string text)
        {
            for (int i = 0; i * 2 < text.Length; i++)
            {
                int low = text[i * 2], high = i * 2 + 1 < text.Length ? text[i * 2 + 1] : 0;
                Host.PlcWord(start + i, (short)(low | high << 8));
            }
        }

        [Fact]
        public void CellAndLotIdDecodeThePlcWords()
        {
            PlcText(eWordInput.PLC_CELL_ID_01, "CELL0001");
            PlcText(eWordInput.PLC_LOT_ID_01, "LOT-2026-12");
            Assert.Equal("CELL0001", Plc.CellId());
            Assert.Equal("LOT-2026-12", Plc.LotId());
        }
    
        [Fact]
        public void OutputBitsAreReadBackFromThePcArea()
        {
            Plc.WriteBit(eBitOutput.PC_AUTO_STATUS, true);
            Assert.True(Plc.ReadOutBit(eBitOutput.PC_AUTO_STATUS).Item2);
            Assert.False(Plc.ReadBit(eBitInput.PLC_AUTO_STATUS).Item2);
            Plc.WriteBit(eBitOutput.PC_AUTO_STATUS, false);
            Assert.False(Plc.ReadOutBit(eBitOutput.PC_AUTO_STATUS).Item2);
        }

        [Fact]
        public void DWordsSpanTwoWords()
        {
            Plc.WriteDWord(eWordOutput.PC_ERROR_CODE, 70000);
            Assert.Equal(70000, Plc.ReadDWord((int)eWordOutput.PC_ERROR_CODE, PLCBase.ePLCDevice.D, false).Item2);
        }
    }
}
