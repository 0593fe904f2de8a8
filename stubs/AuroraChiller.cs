// Plain stand-in for the device library AuroraChiller: reports the connection and running state it keeps.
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

        public bool Connected { get; set; } = true;

        public bool GetConnected()
        {
            return Connected;
        }

        public bool ChillerRunningFlag { get; set; }

        public bool GetChillerRunningFlag()
        {
            return ChillerRunningFlag;
        }
    }
}
