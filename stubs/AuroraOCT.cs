// Plain stand-in for the device library AuroraOCT: reports the connection state it keeps.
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

        public bool Connected { get; set; } = true;

        public bool GetConnected()
        {
            return Connected;
        }
    }
}
