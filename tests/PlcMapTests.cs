/*
 * Checks how the PLC controller maps text, bits, double words and word ranges onto its word areas,
 * writing through the simulated PLC and reading back through the controller.
 */
using AuroraPLC;
using IxdaTec.Device;
using Xunit;
using static IxdaTec.Device.PLCControllerPrismaticScanner;

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    public class PlcMapTests
    {
        static PLCControllerPrismaticScanner Plc => Host.Plc;

        /// <summary>
        /// Packs two characters into each 16-bit word, with the first in the low byte: "AB" becomes
        /// 0x4241. An odd length leaves a zero high byte, so 11 characters fill 6 words.
        /// </summary>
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
            PlcText(eWordInput.PLC_CELL_ID_01, "CELL0001-2026-12-A09");
            PlcText(eWordInput.PLC_LOT_ID_01, "LOT-2026-12");
            Assert.Equal("CELL0001-2026-12-A09", Plc.CellId());
            Assert.Equal("LOT-2026-12", Plc.LotId());
            // Clears the ten cell ID words so later tests do not read this ID.
            PlcText(eWordInput.PLC_CELL_ID_01, new string('\0', 20));
        }
    
        [Fact]
        public void OutputBitsAreReadBackFromThePcArea()
        {
            Plc.WriteBit(eBitOutput.PC_AUTO_STATUS, true);
            Assert.True(Plc.ReadOutBit(eBitOutput.PC_AUTO_STATUS).Item2);
            // Writing the PC output area must leave the matching PLC input bit unchanged.
            Assert.False(Plc.ReadBit(eBitInput.PLC_AUTO_STATUS).Item2);
            Plc.WriteBit(eBitOutput.PC_AUTO_STATUS, false);
            Assert.False(Plc.ReadOutBit(eBitOutput.PC_AUTO_STATUS).Item2);
        }

        [Fact]
        public void DWordsAndWordRangesSpanEveryWord()
        {
            // 70000 is above the 16-bit range, so the round trip passes only if both words are
            // written.
            Plc.WriteDWord(eWordOutput.PC_ERROR_CODE, 70000);
            Assert.Equal(70000, Plc.ReadDWord((int)eWordOutput.PC_ERROR_CODE, PLCBase.ePLCDevice.D, false).Item2);
            Plc.WriteDWord((int)eWordInput.EMPTY_38, 70000, PLCBase.ePLCDevice.D, false);
            // A stored 70000 reads back as 70.0, a division by 1000.
            Assert.Equal(70.0, Plc.ReadDWordByDivision(eWordInput.EMPTY_38));
            Plc.WriteWords(eWordOutput.PC_CELL_ID_01, eWordOutput.PC_CELL_ID_10, new short[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
            Assert.Equal(10, Plc.ReadWord((int)eWordOutput.PC_CELL_ID_10, PLCBase.ePLCDevice.D, false).Item2);
        }
    }
}
