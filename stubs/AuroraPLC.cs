// Plain stand-in for the device library AuroraPLC (+ .Views): a Mitsubishi PLC's memory, one area PLC->PC and one PC->PLC per device.
using System.Collections.Generic;
using Aurora.Api;

namespace AuroraPLC
{
    public class PLCBase : IDevice
    {
        public enum ePLCDevice { B, D, M, T, Y }
        public enum eDataType { UINT16 }

        readonly Dictionary<(ePLCDevice, bool, int), bool> _Bits = new Dictionary<(ePLCDevice, bool, int), bool>();
        readonly Dictionary<(ePLCDevice, bool, int), short> _Words = new Dictionary<(ePLCDevice, bool, int), short>();

        public bool IsSimul { get; set; }
        public bool IsActivated { get; set; }

        // The area key is true for PLC->PC (what reads see by default) and false for PC->PLC (what writes set by default).
        public (int, bool) ReadBit(int address, ePLCDevice device, bool isinput = true)
        {
            lock (_Bits) return (0, _Bits.TryGetValue((device, isinput, address), out var on) && on);
        }

        public int WriteBit(int address, bool onOff, ePLCDevice device, bool isOutput = true)
        {
            lock (_Bits) _Bits[(device, !isOutput, address)] = onOff;
            return 0;
        }

        public (int, short) ReadWord(int address, ePLCDevice device, bool isinput = true)
        {
            lock (_Words) return (0, _Words.TryGetValue((device, isinput, address), out var word) ? word : (short)0);
        }

        public int WriteWord(int address, short data, ePLCDevice device, bool isOutput = true)
        {
            lock (_Words) _Words[(device, !isOutput, address)] = data;
            return 0;
        }

        public (int, int) ReadDWord(int address, ePLCDevice device, bool isinput = true)
        {
            var low = ReadWord(address, device, isinput).Item2;
            var high = ReadWord(address + 1, device, isinput).Item2;
            return (0, (ushort)low | (high << 16));
        }

        public int WriteDWord(int address, int data, ePLCDevice device, bool isOutput)
        {
            WriteWord(address, (short)(data & 0xFFFF), device, isOutput);
            return WriteWord(address + 1, (short)(data >> 16), device, isOutput);
        }

        public (int, short[]) ReadWordBlock(int startAddress, int count, ePLCDevice device)
        {
            var words = new short[count];
            for (int i = 0; i < count; i++) words[i] = ReadWord(startAddress + i, device).Item2;
            return (0, words);
        }

        public int WriteWordBlock(int startAddress, int count, short[] data, ePLCDevice device, bool isOutput)
        {
            for (int i = 0; i < count && i < data.Length; i++) WriteWord(startAddress + i, data[i], device, isOutput);
            return 0;
        }

        // A word holds two ASCII characters, low byte first; NUL is dropped.
        public string Conv_ReadData(eDataType type, short data)
        {
            var text = "";
            foreach (var b in new[] { (char)(data & 0xFF), (char)((data >> 8) & 0xFF) })
                if (b != '\0') text += b;
            return text;
        }
    }

    public enum ePLCNetType { MELSEC_ACT }
    public enum PLCMMapFileType { D129REGISTRY }

    public class PLCMxComponentConfig
    {
        public static PLCMxComponentConfig GetDefaultConfig() => new PLCMxComponentConfig();
    }

    public static class PLCStatic
    {
        public class MemoryViewModel { }

        public static object GetInstanceBitVM(IAuroraEnvironment aurora, string deviceId, ePLCNetType netType) => new MemoryViewModel();

        public static object GetInstanceWordVM(IAuroraEnvironment aurora, string deviceId, ePLCNetType netType) => new MemoryViewModel();
    }
}

namespace AuroraPLC.Views
{
    public class UCPLCDevice : System.Windows.Controls.UserControl { }

    public class UCPLCDeviceViewModel
    {
        public UCPLCDeviceViewModel(IAuroraEnvironment aurora, PLCBase device)
        {
        }
    }

    public class UCPLCBit : System.Windows.Controls.UserControl { }
    public class UCPLCWord : System.Windows.Controls.UserControl { }
}
