/*
 * Exercises stream messaging services fetched by name from the sequence context: request-reply
 * between a server and a client, publish-subscribe, and broadcast. The services live in static
 * fields that StreamRPCConnectCheck fills and activates, so it must run before any other action.
 * Each messaging pattern also needs its initialize action, which registers matching parsers on
 * both ends and a listener, before its send or publish action. The flow built in Builder runs the
 * connect check, then broadcast initialize, then broadcast test, and ends.
 */
using System.IO;
using WeldingCommon.Data;
using Aurora.Api;
using Aurora.Api.Services;
using WeldingCommon.Settings;
using AuroraLBAD;
using System.Diagnostics.Eventing.Reader;

namespace IxdaTec.Sequences
{
    class SeqStreamTest
    {
        private static readonly Logger Log = new Logger("SeqStreamTest");

        public const string SEQ_STREAM_RPC_CONNECT_CHECK = "StreamRPCConnectCheck";
        public const string SEQ_STREAM_RPC_INITIALIZE = "StreamRPCInitialize";
        public const string SEQ_STREAM_PUB_SUB_INITIALIZE = "StreamPubSubInitialize";
        public const string SEQ_STREAM_BROADCAST_INITIALIZE = "StreamBroadcastInitialize";
        public const string SEQ_STREAM_RPC_SEND = "StreamRPCSend";
        public const string SEQ_STREAM_RPC_SEND_LBAD = "StreamRPCSendLbad";
        public const string SEQ_STREAM_PUB_TEST = "StreamPubTest";
        public const string SEQ_STREAM_BROADCAST_TEST = "StreamBroadcastTest";

        /// <summary>
        /// Static, so every sequence built from this class shares one set of services; they stay
        /// null until StreamRPCConnectCheck assigns them.
        /// </summary>
        static StreamServer _Server;
        static StreamClient _Client;
        static StreamPub _StreamPub;
        static StreamSub _StreamSub;
        static StreamBroadcastPub _BroadcastPub;
        static StreamBroadcastSub _BroadcastSub;
        /// <summary>
        /// Sample record set by StreamPubTest or StreamRPCSendLBAD. OnStreamRequest answers
        /// MessageNameLBAD from this field, so it must be set before that request is sent.
        /// </summary>
        static LBAD_Reulst_List _InputdataLBAD = null;

        /// <summary>
        /// All eight actions are registered by name, but only the chain below is wired into a flow.
        /// Each send or publish action depends on its initialize action having run earlier in the
        /// chain.
        /// </summary>
        public static SequenceBuilder Builder()
        {
            SequenceBuilder builder = new SequenceBuilder(1000, false, LogLevel.Info);
            builder.AddAction(SEQ_STREAM_RPC_CONNECT_CHECK, StreamRPCConnectCheck);
            builder.AddAction(SEQ_STREAM_RPC_INITIALIZE, StreamRPCInitialize);
            builder.AddAction(SEQ_STREAM_RPC_SEND, StreamRPCSend);
            builder.AddAction(SEQ_STREAM_RPC_SEND_LBAD, StreamRPCSendLBAD);
            builder.AddAction(SEQ_STREAM_PUB_SUB_INITIALIZE, StreamPubSubInitialize);
            builder.AddAction(SEQ_STREAM_PUB_TEST, StreamPubTest);
            builder.AddAction(SEQ_STREAM_BROADCAST_INITIALIZE, StreamBroadcastInitialize);
            builder.AddAction(SEQ_STREAM_BROADCAST_TEST, StreamBroadcastTest);

            builder.Flows(
                builder.Init > builder[SEQ_STREAM_RPC_CONNECT_CHECK]
                    > builder[SEQ_STREAM_BROADCAST_INITIALIZE]
                    > builder[SEQ_STREAM_BROADCAST_TEST]
                    > builder.Final);

            return builder;
        }

        /// <summary>
        /// The services are fetched with as casts, so a service of another type leaves its field
        /// null. Each inactive service is then activated in turn, and Activate returns 0 on
        /// success. The first nonzero code logs an error and returns null, which leaves the
        /// remaining services unactivated.
        /// </summary>
        static SequenceActionResult? StreamRPCConnectCheck(SequenceContext context, string id, SequenceActionResult param)
        {
            // get custom services created in the project
            _Server = context.Services["StreamServerTest"] as StreamServer;
            _Client = context.Services["StreamClientTest"] as StreamClient;
            // The key used here is the constant's value, StreamPubTest.
            _StreamPub = context.Services[SEQ_STREAM_PUB_TEST] as StreamPub;
            _StreamSub = context.Services["StreamSubTest"] as StreamSub;
            _BroadcastPub = context.Services["StreamBroadcastPub"] as StreamBroadcastPub;
            _BroadcastSub = context.Services["StreamBroadcastSub"] as StreamBroadcastSub;

            int resultC = 0;

            if (!_Server.IsActivated)
            {
                resultC = _Server.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamServerTest activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            if (!_Client.IsActivated)
            {
                resultC = _Client.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamClientTest activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            if (!_StreamPub.IsActivated)
            {
                resultC = _StreamPub.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamPubTest activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            if (!_StreamSub.IsActivated)
            {
                resultC = _StreamSub.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamSubTest activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            if (!_BroadcastPub.IsActivated)
            {
                resultC = _BroadcastPub.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamBroadcastPub activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            if (!_BroadcastSub.IsActivated)
            {
                resultC = _BroadcastSub.Activate();
                if (resultC != 0)
                {
                    Log.E("StreamStreamBroadcastSub activate failed", SEQ_STREAM_RPC_CONNECT_CHECK);
                    return null;
                }
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Both ends register TOPIC1 with an int number parser. This matches the int that
        /// StreamBroadcastTest publishes and the int cast in OnBroadcastTopic.
        /// </summary>
        static SequenceActionResult? StreamBroadcastInitialize(SequenceContext context, string id, SequenceActionResult param)
        {
            // 서버와 클라이언트에서 각각 데이터를 어떤 방식으로 처리할지 규칙을 설정합니다.
            // 서버와 클라이언트는 서로 동일한 데이터 처리 규칙을 갖고 있어야 합니다.
            _BroadcastPub.AddParser("TOPIC1", new StreamNumberParser<int>());
            _BroadcastSub.AddParser("TOPIC1", new StreamNumberParser<int>());

            // 요청이 수신될 때 호출될 콜백을 서버에 등록합니다.
            _BroadcastSub.SetListener(OnBroadcastTopic);

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Handles only TOPIC1 and ignores other topics. The (int) unboxing throws
        /// InvalidCastException unless data is a boxed int, which matches the int parser registered
        /// for TOPIC1.
        /// </summary>
        static void OnBroadcastTopic(string from, string replyTo, string topic, object data)
        {
            switch (topic)
            {
                case "TOPIC1":
                    int result = (int)data;
                    Log.I($"Stream Reply Result : {result}", nameof(OnBroadcastTopic));
                    break;
            }
        }

        /// <summary>
        /// Publishes the value 1 on TOPIC1. A false return is only logged; the action still returns
        /// Ok, so the flow proceeds to Final.
        /// </summary>
        static SequenceActionResult? StreamBroadcastTest(SequenceContext context, string id, SequenceActionResult param)
        {
            int request = 1;
            bool ret = _BroadcastPub.Publish(request, "TOPIC1");
            if (!ret)
            {
                Log.E("Publish Error : Topic1", SEQ_STREAM_BROADCAST_TEST);
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Registers a JSON parser for Stream_LBAD_Result_List on TOPIC1 at both ends and sets
        /// OnSubscribeTopic as the subscriber's callback. StreamPubTest needs this to have run
        /// first.
        /// </summary>
        static SequenceActionResult? StreamPubSubInitialize(SequenceContext context, string id, SequenceActionResult param)
        {
            _StreamPub.AddParser("TOPIC1", new StreamJsonParser<Stream_LBAD_Result_List>());
            _StreamSub.AddParser("TOPIC1", new StreamJsonParser<Stream_LBAD_Result_List>());
            _StreamSub.SetListener(OnSubscribeTopic);

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Builds one sample record, keeps it in _InputdataLBAD, wraps it in a
        /// Stream_LBAD_Result_List and publishes it on TOPIC1. A failed publish is logged, and the
        /// action still returns Ok.
        /// </summary>
        static SequenceActionResult? StreamPubTest(SequenceContext context, string id, SequenceActionResult param)
        {
            // LBAD 데이터 Init - Input Data 예시
            _InputdataLBAD = new LBAD_Reulst_List();

            _InputdataLBAD.nRecipeID = 1;
            _InputdataLBAD.LotID = "Test_LotID_1";
            _InputdataLBAD.CellID = "Test_CellID_1";
            _InputdataLBAD.nResultFlag = "OK";
            _InputdataLBAD.dRateDifference = 1.0;
            _InputdataLBAD.dCenterX = 2.0;
            _InputdataLBAD.dCenterY = 3.0;
            _InputdataLBAD.dCircularity = 4.0;
            _InputdataLBAD.dOuterDiameter = 5.0;

            Stream_LBAD_Result_List dataSet = new Stream_LBAD_Result_List(_InputdataLBAD);

            bool ret = _StreamPub.Publish(dataSet, "TOPIC1");
            if (!ret)
            {
                Log.E("Publish Error : Topic1", SEQ_STREAM_PUB_TEST);
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Reads only the first entry of LBADResultList, so it expects data to be a
        /// Stream_LBAD_Result_List holding at least one record. With the sample from StreamPubTest
        /// it logs recipe 1, Test_LotID_1 and so on.
        /// </summary>
        static void OnSubscribeTopic(string from, string topic, object data)
        {
            switch (topic)
            {
                case "TOPIC1":

                    #region LBAD RESULT
                    Stream_LBAD_Result_List dataSet = data as Stream_LBAD_Result_List;

                    Log.I($"Stream Reply Result : " +
                        $"nRecipeID {dataSet.LBADResultList[0].nRecipeID}, " +
                        $"LotID {dataSet.LBADResultList[0].LotID}, " +
                        $"CellID {dataSet.LBADResultList[0].CellID}, " +
                        $"nResultFlag {dataSet.LBADResultList[0].nResultFlag}, " +
                        $"dRateDifference {dataSet.LBADResultList[0].dRateDifference}, " +
                        $"dCenterX {dataSet.LBADResultList[0].dCenterX}, " +
                        $"dCenterY {dataSet.LBADResultList[0].dCenterY}, " +
                        $"dCircularity {dataSet.LBADResultList[0].dCircularity}, " +
                        $"dOuterDiameter {dataSet.LBADResultList[0].dOuterDiameter}", nameof(OnSubscribeTopic));
                    #endregion
                    break;
            }
        }


        /// <summary>
        /// Server and client register identical parser pairs per message name. In each pair the
        /// first parser matches the request and the second the reply: for MessageNameLBAD,
        /// StreamRPCSendLBAD sends a string and casts the reply to Stream_LBAD_Result_List.
        /// </summary>
        static SequenceActionResult? StreamRPCInitialize(SequenceContext context, string id, SequenceActionResult param)
        {
            // 서버와 클라이언트에서 각각 데이터를 어떤 방식으로 처리할지 규칙을 설정합니다.
            // 서버와 클라이언트는 서로 동일한 데이터 처리 규칙을 갖고 있어야 합니다.
            _Server.AddParser("MessageNameDouble", new StreamNumberParser<double>(), new StreamNumberParser<double>());
            _Client.AddParser("MessageNameDouble", new StreamNumberParser<double>(), new StreamNumberParser<double>());
            _Server.AddParser("MessageNameJSON", new StreamJsonParser<LBAD_Reulst_List>(), new StreamJsonParser<LBAD_Reulst_List>());
            _Client.AddParser("MessageNameJSON", new StreamJsonParser<LBAD_Reulst_List>(), new StreamJsonParser<LBAD_Reulst_List>());
            _Server.AddParser("MessageNameLBAD", new StreamStringParser(), new StreamJsonParser<Stream_LBAD_Result_List>());
            _Client.AddParser("MessageNameLBAD", new StreamStringParser(), new StreamJsonParser<Stream_LBAD_Result_List>());

            // 요청이 수신될 때 호출될 콜백을 서버에 등록합니다.
            _Server.SetListener(OnStreamRequest);

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Server callback: messageId selects the handler and the returned object is the reply. Any
        /// unknown message ID gets null.
        /// </summary>
        static object? OnStreamRequest(string from, string messageId, string topic, object data)
        {
            switch (messageId)
            {
                case "MessageNameDouble":
                    {
                        // Example: StreamRPCSend sends 2.0, so the reply is 3.0.
                        double request = (double)data;
                        double result = request + 1;
                        return result;
                    }
                case "MessageNameJSON":
                    {
                        // Copies the request with _stream appended to each string and 1 added to
                        // each double, leaving the recipe ID unchanged. For example, LotID
                        // Test_LotID_1 becomes Test_LotID_1_stream and dCenterX 2.0 becomes 3.0.
                        LBAD_Reulst_List request = data as LBAD_Reulst_List;
                        return new LBAD_Reulst_List
                        {
                            nRecipeID = request.nRecipeID,
                            LotID = request.LotID + "_stream",
                            CellID = request.CellID + "_stream",
                            nResultFlag = request.nResultFlag + "_stream",
                            dRateDifference = request.dRateDifference + 1,
                            dCenterX = request.dCenterX + 1,
                            dCenterY = request.dCenterY + 1,
                            dCircularity = request.dCircularity + 1,
                            dOuterDiameter = request.dOuterDiameter + 1,
                        };
                    }

                case "MessageNameLBAD":
                    {
                        // Does not read the request value; it wraps the static _InputdataLBAD, so
                        // the reply reflects whichever record was stored last.
                        return new Stream_LBAD_Result_List(_InputdataLBAD);
                    }
            }

            return null;
        }

        /// <summary>
        /// Sends two requests in order: a double on MessageNameDouble, then a sample record on
        /// MessageNameJSON. A null reply is logged as an error, and the action still returns Ok.
        /// </summary>
        static SequenceActionResult? StreamRPCSend(SequenceContext context, string id, SequenceActionResult param)
        {
            double request = 2;

            // 서버로 요청 데이터를 보내고 응답 데이터를 수신합니다.
            object response = _Client.RequestNReply(request, "MessageNameDouble");
            if (response != null)
            {
                // Unboxed as double, matching the double parser registered for MessageNameDouble.
                double result = (double)response;
                Log.I($"Stream Reply Result : {result}", SEQ_STREAM_RPC_SEND);
            }
            else
            {
                Log.E("Stream reply is null!", SEQ_STREAM_RPC_SEND);
            }

            // LBAD 데이터 Init - Input Data 예시
            LBAD_Reulst_List inputDataLBAD = new LBAD_Reulst_List();

            inputDataLBAD.nRecipeID = 1;
            inputDataLBAD.LotID = "Test_LotID_1";
            inputDataLBAD.CellID = "Test_CellID_1";
            inputDataLBAD.nResultFlag = "OK";
            inputDataLBAD.dRateDifference = 1.0;
            inputDataLBAD.dCenterX = 2.0;
            inputDataLBAD.dCenterY = 3.0;
            inputDataLBAD.dCircularity = 4.0;
            inputDataLBAD.dOuterDiameter = 5.0;

            // 서버로 요청 데이터를 보내고 응답 데이터를 수신합니다.
            object response2 = _Client.RequestNReply(inputDataLBAD, "MessageNameJSON");
            if (response2 != null)
            {
                #region 내가 임의로 넣은 더미 데이터 출력
                // With the sample below, this logs recipe 1, Test_CellID_1_stream, OK_stream, and
                // 5 and 6 for the last two values.
                LBAD_Reulst_List result = response2 as LBAD_Reulst_List;

                Log.I($"Stream Reply Result : " +
                    $"nRecipeID {result.nRecipeID}, " +
                    $"LotID {result.LotID}, " +
                    $"CellID {result.CellID}, " +
                    $"nResultFlag {result.nResultFlag}, " +
                    $"dRateDifference {result.dRateDifference}, " +
                    $"dCenterX {result.dCenterX}, " +
                    $"dCenterY {result.dCenterY}, " +
                    $"dCircularity {result.dCircularity}, " +
                    $"dOuterDiameter {result.dOuterDiameter}", SEQ_STREAM_RPC_SEND);
                #endregion
            }
            else
            {
                Log.E("Stream reply is null!", SEQ_STREAM_RPC_SEND);
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// The sample is stored before sending because the server's MessageNameLBAD handler builds
        /// its reply from this field. That handler does not read the string request.
        /// </summary>
        static SequenceActionResult? StreamRPCSendLBAD(SequenceContext context, string id, SequenceActionResult param)
        {
            // LBAD 데이터 Init - Input Data 예시
            _InputdataLBAD = new LBAD_Reulst_List();

            _InputdataLBAD.nRecipeID = 1;
            _InputdataLBAD.LotID = "Test_LotID_1";
            _InputdataLBAD.CellID = "Test_CellID_1";
            _InputdataLBAD.nResultFlag = "OK";
            _InputdataLBAD.dRateDifference = 1.0;
            _InputdataLBAD.dCenterX = 2.0;
            _InputdataLBAD.dCenterY = 3.0;
            _InputdataLBAD.dCircularity = 4.0;
            _InputdataLBAD.dOuterDiameter = 5.0;

            // 서버로 요청 데이터를 보내고 응답 데이터를 수신합니다.
            string request = "1";
            object response = _Client.RequestNReply(request, "MessageNameLBAD");
            if (response != null)
            {
                Stream_LBAD_Result_List dataSet = response as Stream_LBAD_Result_List;

                // Only replies with one or two records are logged; any other count, including
                // zero, writes no log line.
                if (dataSet.LBADResultList.Count == 1)
                {
                    Log.I($"Stream Reply Result : " +
                        $"nRecipeID_[0] : {dataSet.LBADResultList[0].nRecipeID}", nameof(StreamRPCSendLBAD));
                }
                else if (dataSet.LBADResultList.Count == 2)
                {
                    Log.I($"Stream Reply Result : " +
                        $"nRecipeID_[0] : {dataSet.LBADResultList[0].nRecipeID}, " +
                        $"nRecipeID_[1] : {dataSet.LBADResultList[1].nRecipeID}", nameof(StreamRPCSendLBAD));
                }
            }
            else
            {
                Log.E("Stream reply is null!", nameof(StreamRPCSendLBAD));
            }

            return SequenceAction.Ok();
        }
    }
}
