/*
 * Maps the scanner's PLC handshake onto named addresses, with bits on the M device and words on
 * the D device. The typed wrappers cast an enum value to its offset and call the shared
 * PLCController methods. Input enums list what the PLC writes and output enums list what the
 * software writes. Cell and lot identifiers are read as word blocks and joined into strings. A
 * single bit inside a D word can be set or tested, and scaled doubles are made by dividing a
 * double word by a factor chosen from the member's name.
 */
using Aurora.Api;
using WeldingCommon.Devices;
using WeldingCommon.Settings;
using WeldingCommon.Utils;


using System;
using System.Text;
using Aurora;
using AuroraPLC;
using Microsoft.Win32;
using ValueType = AuroraPLC.PLCBase.eDataType;

namespace IxdaTec.Device
{
    internal class PLCControllerPrismaticScanner : PLCController
    {
        public PLCControllerPrismaticScanner(string deviceId, ePLCNetType plcNetType, bool isSimul, PLCMMapFileType fileType, IAuroraEnvironment aurora)
            : base(deviceId, plcNetType, isSimul, fileType, aurora)
        {
        }


        #region PLC Bit Input
        /// <summary>
        /// M-bit offsets that the PLC drives, written in hexadecimal. The weld group starts at 0x10
        /// (16), 0x0A to 0x0F are unassigned, and the _P members form a second group starting at
        /// 0x65.
        /// </summary>
        public enum eBitInput
        {
            // 0x50
            PLC_LIVE_STATUS = 0x0,          // PLC->SW
            PLC_AUTO_STATUS = 0x1,          // PLC->SW
            PLC_AUTO_REQ = 0x2,             // PLC->SW
            PLC_MANUAL_REQ = 0x03,          // PLC->SW
            PLC_LIGHT_ALARM_STATUS = 0x04,  // PLC->SW
            PLC_HEAVY_ALARM_STATUS = 0x05,  // PLC->SW
            PLC_DOOR_INTERLOCK = 0x06,      // PLC->SW

            PLC_EMO_STATUS = 0x07,          // PLC->SW 
            PLC_PAGE_CHANGE_REQ = 0x08,     //PLC -> SW
            PLC_RMS_USED = 0x09,            //PLC-> SW

            PLC_WELD_READY_REQ = 0x10,      // PLC->SW
            PLC_WELD_WAIT = 0x11,           // PLC->SW
            PLC_WELD_COMPLETE_ACK = 0x12,   // PLC->SW
            PLC_ALARM_RESET = 0x1E,              // PLC -> PC

            PLC_RMS_PARAMETER_READ_REQUEST = 0x25, // PLC -> SW

            // PLC P
            PLC_AUTO_STATUS_P = 0x65,       // PLC->SW
            PLC_AUTO_REQ_P = 0x66,          // PLC->SW
            PLC_MANUAL_REQ_P = 0x67,        // PLC->SW
            PLC_LIGHT_ALARM_STATUS_P = 0x68,// PLC->SW
            PLC_HEAVY_ALARM_STATUS_P = 0x69,// PLC->SW
            PLC_DOOR_INTERLOCK_P = 0x6A,    // PLC->SW
            PLC_EMO_STATUS_P = 0x6B,        // PLC->SW
            PLC_WELD_P_READY_REQ = 0x74,    // PLC->SW
            PLC_WELD_P_WAIT = 0x75,         // PLC->SW
            PLC_WELD_P_COMP_ACK = 0x76,     // PLC->SW
        }
        #endregion
        #region PLC Bit Output
        /// <summary>
        /// M-bit offsets that the software drives. Most of them share an offset with their
        /// eBitInput counterpart, for example PLC_WELD_READY_REQ and PC_WELD_READY_ACK at 0x10;
        /// PC_WELD_NG_JUDGE at 0x14 has no counterpart.
        /// </summary>
        public enum eBitOutput
        {
            // 0x50
            PC_LIVE_STATUS = 0x0,           // SW->PLC
            PC_AUTO_STATUS = 0x1,           // SW->PLC
            PC_AUTO_COMPLETE = 0x02,        // SW->PLC
            PC_MANUAL_COMPLETE = 0x03,      // SW-PLC
            PC_LIGHT_ALARM_STATUS = 0x04,   // SW->PLC
            PC_HEAVY_ALARM_STATUS = 0x05,   // SW->PLC
            PC_DOOR_INTERLOCK = 0x06,       // SW->PLC
            PC_EMO_STATUS = 0x07,           // SW->PLC
            PC_PAGE_CHANGE_COMPLETE = 0x08, // SW->PLC
            PC_EMPTY01 = 0x09,           // SW->PLC

            PC_WELD_READY_ACK = 0x10,       // SW->PLC
            PC_WELD_BUSY = 0x11,            // SW->PLC
            PC_WELD_COMPLETE = 0x12,        // SW->PLC
            PC_WELD_NG_JUDGE = 0x14,        // SW->PLC
            PC_RMS_PARAMETER_READ_REQUEST_ACK = 0x25, // SW->PLC

            // PC P
            PC_AUTO_STATUS_P = 0x65,        //  SW->PLC
            PC_AUTO_REQUEST_P = 0x66,       // SW->PLC
            PC_LIGHT_ALARM_STATUS_P = 0x68, // SW->PLC
            PC_HEAVY_ALARM_STATUS_P = 0x69, // SW->PLC
            PC_WELD_P_READY_REQ = 0x74,     // SW->PLC
            PC_WELD_P_BUSY = 0x75,          // SW->PLC
            PC_WELD_P_COMP_ACK = 0x76,      // SW->PLC
        }

        #endregion
        #region PLC Word Input
        /// <summary>
        /// D-word offsets read from the PLC. Values up to 60 are decimal but PC_RMS_ALLOC_END and
        /// later are hexadecimal, so the RMS block runs from 60 to 0x61 (97), which is 38 words.
        /// </summary>
        public enum eWordInput
        {
            // [ 0x100 ]
            PLC_ERROR_CODE = 0,// 4BYTE
            PLC_PAGE_NO = 1,
            PLC_STEP_NO = 2,
            PLC_CURRENT_SLOT_NO = 3,
            EMPTY_04 = 4,
            EMPTY_05 = 5,
            EMPTY_06 = 6,
            EMPTY_07 = 7,
            // 8..19 EMPTY
            EMPTY_08 = 8,
            EMPTY_09 = 9,
            EMPTY_10 = 10,
            EMPTY_11 = 11,
            EMPTY_12 = 12,
            EMPTY_13 = 13,
            EMPTY_14 = 14,
            EMPTY_15 = 15,
            EMPTY_16 = 16,
            EMPTY_17 = 17,
            EMPTY_18 = 18,
            EMPTY_19 = 19,

            /// <summary>
            /// Words 20 to 29 are read as one block by CellId, and LotId reads words 30 to 37
            /// below.
            /// </summary>
            PLC_CELL_ID_01 = 20,
            PLC_CELL_ID_02 = 21,
            PLC_CELL_ID_03 = 22,
            PLC_CELL_ID_04 = 23,
            PLC_CELL_ID_05 = 24,
            PLC_CELL_ID_06 = 25,
            PLC_CELL_ID_07 = 26,
            PLC_CELL_ID_08 = 27,
            PLC_CELL_ID_09 = 28,
            PLC_CELL_ID_10 = 29,

            PLC_LOT_ID_01 = 30,
            PLC_LOT_ID_02 = 31,
            PLC_LOT_ID_03 = 32,
            PLC_LOT_ID_04 = 33,
            PLC_LOT_ID_05 = 34,
            PLC_LOT_ID_06 = 35,
            PLC_LOT_ID_07 = 36,
            PLC_LOT_ID_08 = 37,

            // [EMPTY 38..59]
            EMPTY_38 = 38,
            EMPTY_39 = 39,
            EMPTY_40 = 40,
            EMPTY_41 = 41,
            EMPTY_42 = 42,
            EMPTY_43 = 43,
            EMPTY_44 = 44,
            EMPTY_45 = 45,
            EMPTY_46 = 46,
            EMPTY_47 = 47,
            EMPTY_48 = 48,
            EMPTY_49 = 49,
            EMPTY_50 = 50,
            EMPTY_51 = 51,
            EMPTY_52 = 52,
            EMPTY_53 = 53,
            EMPTY_54 = 54,
            EMPTY_55 = 55,
            EMPTY_56 = 56,
            EMPTY_57 = 57,
            EMPTY_58 = 58,
            EMPTY_59 = 59,

            // [ RMS ALLOC ]
            PC_RMS_ALLOC_START = 60,

            PC_RMS_ALLOC_END = 0x61,

            EMPTY_98 = 0x62,

            EMPTY_99 = 0x63
        }
        #endregion

        #region PLC Word Output
        /// <summary>
        /// D-word offsets written by the software, all in hexadecimal, covering 0x00 to 0x63 like
        /// eWordInput; the RMS block 0x3C to 0x61 is the same 38 words.
        /// </summary>
        public enum eWordOutput
        {
            //[Offset 0h ~63h] (100h~163h)
            PC_ERROR_CODE = 0x000,          //Log Code (Read)  4 BYTE

            PC_PAGE_NO = 0x001,
            EMPTY_02 = 0x002,
            EMPTY_03 = 0x003,
            EMPTY_04 = 0x004,
            EMPTY_05 = 0x005,
            EMPTY_06 = 0x006,
            EMPTY_07 = 0x007,

            /// <summary>
            /// Each of these four values is followed by an EMPTY word, so they sit at every second
            /// offset: 0x08, 0x0A, 0x0C and 0x0E.
            /// </summary>
            PC_WELD_OFFSET_X = 0x008,       // Laser Inspection Positon
            EMPTY_09 = 0x009,
            PC_WELD_OFFSET_Y = 0x00A,
            EMPTY_11 = 0x00B,
            PC_DISPLACEMENT1_MEASUREMENT = 0x00C,
            EMPTY_13 = 0x00D,
            PC_DISPLACEMENT2_MEASUREMENT = 0x00E,
            EMPTY_15 = 0x00F,
            EMPTY_16 = 0x010,
            EMPTY_17 = 0x011,
            EMPTY_18 = 0x012,
            EMPTY_19 = 0x013,

            PC_CELL_ID_01 = 0x014,
            PC_CELL_ID_02 = 0x015,
            PC_CELL_ID_03 = 0x016,
            PC_CELL_ID_04 = 0x017,
            PC_CELL_ID_05 = 0x018,
            PC_CELL_ID_06 = 0x019,
            PC_CELL_ID_07 = 0x01A,
            PC_CELL_ID_08 = 0x01B,
            PC_CELL_ID_09 = 0x01C,
            PC_CELL_ID_10 = 0x01D,

            PC_LOT_ID_01 = 0x01E,
            PC_LOT_ID_02 = 0x01F,
            PC_LOT_ID_03 = 0x020,
            PC_LOT_ID_04 = 0x021,
            PC_LOT_ID_05 = 0x022,
            PC_LOT_ID_06 = 0x023,
            PC_LOT_ID_07 = 0x024,
            PC_LOT_ID_08 = 0x025,

            // [EMPTY 38..39]
            EMPTY_38 = 0x026,
            EMPTY_39 = 0x027,

            // Power (W) x 10,ex)1.000W -> 10,000 전압으로는 변환 가능
            PC_FDC_PAGE1_POWER = 0x028,
            PC_FDC_PAGE1_VELOCITY = 0x029,
            PC_FDC_PAGE2_POWER = 0x02A,
            PC_FDC_PAGE2_VELOCITY = 0x02B,
            PC_FDC_PAGE3_POWER = 0x02C,
            PC_FDC_PAGE3_VELOCITY = 0x02D,
           

            //EMPTY 46~59
            EMPTY_46 = 0x02E,
            EMPTY_47 = 0x02F,
            EMPTY_48 = 0x030,
            EMPTY_49 = 0x031,
            EMPTY_50 = 0x032,
            EMPTY_51 = 0x033,
            EMPTY_52 = 0x034,
            EMPTY_53 = 0x035,
            EMPTY_54 = 0x036,
            EMPTY_55 = 0x037,
            EMPTY_56 = 0x038,
            EMPTY_57 = 0x039,
            EMPTY_58 = 0x03A,
            EMPTY_59 = 0x03B,

            // [ RMS ] 60 ~ 97
            PC_RMS_ALLOC_START = 0x03C,

            PC_RMS_ALLOC_END = 0x061,

            EMPTY_98 = 0x062,

            EMPTY_99 = 0x063
        }
        #endregion



        #region PLC Operate
        /// <summary>
        /// Reads the ten cell-ID words in one call and appends each word's Conv_ReadData result in
        /// address order. If the read returns no array, the result is an empty string, never null.
        /// </summary>
        internal string CellId()
        {

            var stringSb = new StringBuilder();
            var words = ReadWords(eWordInput.PLC_CELL_ID_01, eWordInput.PLC_CELL_ID_10);
            if (words.Item2 is null) return string.Empty;
            foreach (var w in words.Item2) stringSb.Append(Conv_ReadData(ValueType.UINT16, w));
            return stringSb.ToString();
        }

        internal string LotId()
        {
            var stringSb = new StringBuilder();
            var words = ReadWords(eWordInput.PLC_LOT_ID_01, eWordInput.PLC_LOT_ID_08);
            if (words.Item2 is null) return string.Empty;
            foreach (var w in words.Item2) stringSb.Append(Conv_ReadData(ValueType.UINT16, w));
            return stringSb.ToString();
        }



        #endregion
        #region Read/Write
        /// <summary>
        /// These members hide the base overloads with enum-typed versions. Bit reads and writes
        /// always go to the M device, and word reads and writes always go to the D device.
        /// </summary>
        public new (int, bool) ReadBit(eBitInput address)
              => ReadBit((int)address, ePLCDevice.M);
        /// <summary>
        /// Reads an eBitOutput offset through the base ReadBit with isinput set to false, whereas
        /// ReadBit above uses the default.
        /// </summary>
        public new (int, bool) ReadOutBit(eBitOutput address)
      => ReadBit((int)address, ePLCDevice.M, isinput: false);


        /// <summary>
        /// The device and isOutput arguments are not passed on. The base call always gets M and its
        /// own default for isOutput; WriteWord behaves the same way with D.
        /// </summary>
        public new int WriteBit(eBitOutput addrOffset, bool onOff, ePLCDevice device = ePLCDevice.M, bool isOutput = true)
            => base.WriteBit((int)addrOffset, onOff, ePLCDevice.M);

        public new (int, short) ReadWord(eWordInput address)
            => ReadWord((int)address, ePLCDevice.D);

        public new int WriteWord(eWordOutput addrOffset, short data, ePLCDevice device = ePLCDevice.D, bool isOutput = true)
            => base.WriteWord((int)addrOffset, data, ePLCDevice.D);

        public new (int, int) ReadDWord(eWordInput address)
            => ReadDWord((int)address, ePLCDevice.D);

        /// <summary>
        /// Unlike WriteWord, isOutput is passed on to the base call; the device is still fixed to
        /// D.
        /// </summary>
        public new int WriteDWord(eWordOutput addrOffset, int data, ePLCDevice device = ePLCDevice.D, bool isOutput = true)
            => base.WriteDWord((int)addrOffset, data, ePLCDevice.D, isOutput);

        /// <summary>
        /// The count includes both ends. PLC_CELL_ID_01 (20) to PLC_CELL_ID_10 (29) gives 29 - 20 +
        /// 1 = 10 words. An end before the start gives a count of zero or less.
        /// </summary>
        public new (int, short[]) ReadWords(eWordInput startAddress, eWordInput endAddress)
            => base.ReadWordBlock((int)startAddress, ((int)endAddress - (int)startAddress) + 1, ePLCDevice.D);

        /// <summary>
        /// Uses the same inclusive count. The length of data is not checked against that count
        /// here.
        /// </summary>
        public new int WriteWords(eWordOutput startAddress, eWordOutput endAddress, short[] data, ePLCDevice device = ePLCDevice.D, bool isOutput = true)
            => base.WriteWordBlock((int)startAddress, ((int)endAddress - (int)startAddress) + 1, data, ePLCDevice.D, isOutput);
        /// <summary>
        /// Sets or clears one bit by reading the whole word, changing the bit and writing the word
        /// back, so the other bits keep their values. Example: word 0x0005 with bitIndex 1 and on
        /// gives 0x0007; with bitIndex 2 and off it gives 0x0001. The read and the write are
        /// separate calls.
        /// </summary>
        public int WriteWordToBit((eWordOutput addr, int bitIndex) address, bool on)
        {
            // Reads with false as the third argument, unlike ReadWordToBit, which uses the
            // default.
            var word = ReadWord((int)address.addr, ePLCDevice.D, false).Item2;
            // For bitIndex 15 the mask is 0x8000, which the short cast turns into the sign bit.
            if (on) word = (short)(word | 1 << address.bitIndex);
            else word = (short)(word & ~(1 << address.bitIndex));
            return WriteWord((int)address.addr, word, ePLCDevice.D);
        }

        /// <summary>
        /// The short is widened with sign extension, so testing bit 15 still works on negative
        /// words. Example: word 0x0006 with bitIndex 2 gives true, and with bitIndex 0 gives false.
        /// </summary>
        public bool ReadWordToBit((eWordInput addr, int bitIndex) address)
        {
            var word = ReadWord((int)address.addr, ePLCDevice.D).Item2;
            return (word & (1 << address.bitIndex)) != 0;
        }
        /// <summary>
        /// Reads two words as one int and divides it by ConvertTo2WordDivisionIndex. Example: a raw
        /// 12345 gives 1234.5 with factor 10 and 12.345 with factor 1000.
        /// </summary>
        public double ReadDWordByDivision(eWordInput input)
        {
            var value = ReadDWord((int)input, ePLCDevice.D);

            var divisionFactor = ConvertTo2WordDivisionIndex(input);
            return (double)value.Item2 / divisionFactor;
        }
        /// <summary>
        /// Chooses the divisor from substrings of the member's name. The first group is checked
        /// first, so a name containing both TIME and SPEED gets 1. No eWordInput member contains
        /// any of these substrings, so every one of them gets 1000.
        /// </summary>
        public int ConvertTo2WordDivisionIndex(eWordInput input)
        {
            var address = input.ToString();
            if (address.Contains("RAMPING_START_POWER") ||
                address.Contains("RAMPING_END_POWER") ||
                address.Contains("NUM") ||
                address.Contains("TIME")) return 1;
            if (address.Contains("SPEED") ||
                address.Contains("POWER_CORE") ||
                address.Contains("POWER_RING")) return 10;
            return 1000;
        }
        /// <summary>
        /// Uses the same rules for output members. PC_FDC_PAGE1_POWER contains POWER but neither
        /// POWER_CORE nor POWER_RING, so like every other current member it gets 1000.
        /// </summary>
        public int ConvertTo2WordDivisionIndex(eWordOutput input)
        {
            var address = input.ToString();
            if (address.Contains("RAMPING_START_POWER") ||
                address.Contains("RAMPING_END_POWER") ||
                address.Contains("NUM") ||
                address.Contains("TIME")) return 1;
            if (address.Contains("SPEED") ||
                address.Contains("POWER_CORE") ||
                address.Contains("POWER_RING")) return 10;
            return 1000;
        }
        #endregion












    }
}
