// Plain stand-in for the device library AuroraOCT: reports connected once activated, no fault.
namespace AuroraOCT
{
    public class OCT : Aurora.Api.IDevice
    {
        public OCT(string deviceId, bool isSimul)
        {
            IsSimul = isSimul;
        }

        public bool IsSimul { get; set; }

        public bool IsActivated { get; set; }

        public bool GetConnected()
        {
            return IsActivated;
        }
    }
}
