// Plain stand-in for the device library AuroraLBAD (+ .Services): reports ready once activated, and the connection state it keeps.
using System.Collections.Generic;

namespace AuroraLBAD
{
    public class LBAD : Aurora.Api.IDevice
    {
        public LBAD(string deviceId, bool isSimul)
        {
            IsSimul = isSimul;
        }

        public bool IsSimul { get; set; }

        public bool IsActivated { get; set; }

        public bool GetReadybyAuto()
        {
            return IsActivated;
        }

        public bool Connected { get; set; } = true;

        public bool GetConnected()
        {
            return Connected;
        }
    }

    public class LBAD_Reulst_List
    {
        public short nRecipeID { get; set; }
        public string LotID { get; set; }
        public string CellID { get; set; }
        public string nResultFlag { get; set; }
        public double dRateDifference { get; set; }
        public double dCenterX { get; set; }
        public double dCenterY { get; set; }
        public double dCircularity { get; set; }
        public double dOuterDiameter { get; set; }
    }

    public class Stream_LBAD_Result_List
    {
        public Stream_LBAD_Result_List(LBAD_Reulst_List result)
        {
            LBADResultList = new List<LBAD_Reulst_List> { result };
        }

        public List<LBAD_Reulst_List> LBADResultList;
    }
}

namespace AuroraLBAD.Services
{
    public class StreamLBADClient : Aurora.Api.Services.StreamClient
    {
        public StreamLBADClient(string name) : base(name)
        {
        }
    }
}
