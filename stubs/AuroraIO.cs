// Plain stand-in for the device library AuroraIO (+ .AJINEXTEK.AjinIO, .Vendor.PAIX, .View): keeps the DI/DO bits a real IO board would.
namespace AuroraIO
{
    public class IODevice : Aurora.Api.IDevice
    {
        public IODevice(Aurora.Api.IAuroraEnvironment auroraEnv, string deviceId, bool isSimul)
        {
        }

        public bool IsActivated { get; set; }

        public IOUnit _iOUnit = new IOUnit();
    }

    public class IOUnit
    {
        public readonly bool[] DI = new bool[64];
        public readonly bool[] DO = new bool[64];

        public int WriteDoBit(int index, bool bit)
        {
            if (index < 0 || index >= DO.Length)
            {
                return -1;
            }

            DO[index] = bit;
            return 0;
        }

        public bool ReadDiBit(int index)
        {
            if (index < 0 || index >= DI.Length)
            {
                return false;
            }

            return DI[index];
        }
    }

    public class IOUnitConfig
    {
    }
}

namespace AuroraIO.AJINEXTEK.AjinIO
{
    public class IOModuleInfo
    {
        public enum eADIAddress
        {
            I02 = 2,
            I05 = 5,
            I07 = 7,
            I08 = 8,
            I27 = 27,
            I28 = 28,
            I29 = 29,
            I30 = 30,
            I31 = 31
        }
    }
}

namespace AuroraIO.Vendor.PAIX
{
    public class PAIXIO
    {
        public enum ePDOAddress
        {
            PDO_BLOW_SUPPLY = 0
        }
    }
}

namespace AuroraIO.View
{
    public class UCIOInterfaceView : System.Windows.Controls.UserControl
    {
        public UCIOInterfaceView(Aurora.Api.IAuroraEnvironment aurora, string deviceId)
        {
        }
    }
}
