// Working replacement of WeldingCommon.Devices: the PLC controller's common map and the PLC monitor sequence.
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Aurora.Api;
using AuroraPLC;
using WeldingCommon.Sequences;

namespace WeldingCommon.Devices
{
    public class PLCController : PLCBase
    {
        public PLCController(string deviceId, ePLCNetType plcNetType, bool isSimul, PLCMMapFileType fileType, IAuroraEnvironment aurora)
        {
            IsSimul = isSimul;
        }

        // The common map names the same addresses as the equipment's own map: bits are M, words D.
        public enum eCommonBitInput { AutoReq = 0x02, ManualReq = 0x03, PageChgReq = 0x08, WeldReq = 0x10, RmsParameterReadReq = 0x25 }
        public enum eCommonBitOutput { PageChgAck = 0x08 }
        public enum eCommonWordInput { PageNo = 1, CellId = 20, LotId = 30 }
        public enum eCommonWordOutput { PageNo = 1 }

        public (int, bool) ReadBit(eCommonBitInput address) => ReadBit((int)address, ePLCDevice.M);

        public int WriteBit(eCommonBitOutput address, bool onOff, ePLCDevice device) => WriteBit((int)address, onOff, ePLCDevice.M);

        public (int, short) ReadWord(eCommonWordInput address) => ReadWord((int)address, ePLCDevice.D);

        public int WriteWord(eCommonWordOutput address, short data, ePLCDevice device) => WriteWord((int)address, data, ePLCDevice.D);

        internal string ReadText(eCommonWordInput start, int words)
        {
            var text = new StringBuilder();
            foreach (var word in ReadWordBlock((int)start, words, ePLCDevice.D).Item2) text.Append(Conv_ReadData(eDataType.UINT16, word));
            return text.ToString();
        }
    }

    // Watches the PLC's requests and publishes each on its rising edge.
    public static class PLCMonitor
    {
        public const string EventRmsParameterReadRequest = "EventRmsParameterReadRequest";

        const string SEQ_LOOP = "PLCMonitor Loop";
        const string SEQ_CHECK_REQUESTS = "PLCMonitor Check Requests";
        const int NODE_SLEEP = 20;

        static readonly (PLCController.eCommonBitInput Bit, string Event)[] Requests =
        {
            (PLCController.eCommonBitInput.AutoReq, "EventAutoRunStartRequest"),
            (PLCController.eCommonBitInput.ManualReq, "EventAutoRunStopRequest"),
            (PLCController.eCommonBitInput.RmsParameterReadReq, EventRmsParameterReadRequest),
        };

        public static SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Error);
            var last = new Dictionary<PLCController.eCommonBitInput, bool>();

            builder.AddDecision(SEQ_LOOP, (context, id, branches, param) => context.Stopped ? SequenceBuilder.FINAL : SEQ_CHECK_REQUESTS);
            builder.AddAction(SEQ_CHECK_REQUESTS, (context, id, param) =>
            {
                var plc = context.GetPLC();
                foreach (var (bit, eventName) in Requests)
                {
                    var on = plc.ReadBit(bit).Item2;
                    if (on && !(last.TryGetValue(bit, out var before) && before))
                        context.EventPublisher.Publish(new EventMessage("PLCMonitor", eventName));
                    last[bit] = on;
                }
                Thread.Sleep(NODE_SLEEP);
                return SequenceAction.Ok();
            });

            builder.Flows(builder.Init > builder[SEQ_LOOP] > builder[SEQ_CHECK_REQUESTS] > builder[SEQ_LOOP]);
            builder.Flows(builder[SEQ_LOOP] > builder.Final);
            return builder;
        }
    }
}
