// Plain stand-in for the device library AuroraOCT: reports connected once activated, no fault.
namespace AuroraOCT
{
    public class OCT : Aurora.Api.IDevice
    {
        private readonly string _DeviceId;

        public OCT(string deviceId, bool isSimul)
        {
            _DeviceId = deviceId;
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
