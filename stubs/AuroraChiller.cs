// Plain stand-in for the device library AuroraChiller: reports connected once activated, no fault.
namespace AuroraChiller
{
    public class SmcChiller : Aurora.Api.IDevice
    {
        public SmcChiller(string deviceId, bool isSimul)
        {
            IsSimul = isSimul;
        }

        public bool IsSimul { get; set; }

        public bool IsActivated { get; set; }

        public bool GetConnected()
        {
            return IsActivated;
        }

        public bool GetChillerRunningFlag()
        {
            return false;
        }
    }
}
