/*
 * Runs the automatic weld loop for a prismatic cell line with a galvo scanner, a laser, a camera
 * and a PLC. It builds a sequence graph in which each step id maps to a handler here. After
 * start-up checks it repeats one cycle per PLC weld request. Each cycle reads the page and step
 * count, then forks into two branches. One branch optionally receives cell info. The other
 * optionally finds a pattern with vision and derives a cell offset. Afterwards it either reports
 * NG or welds the page's objects with that offset, then completes the PLC handshake. Vision images
 * are written to disk through an event queue, separate from the main path. Instance fields carry
 * page, step, offset and vision state from step to step, so the handlers rely on the flow order.
 */
using Aurora.Api;
using Aurora.View;
using AuroraIO;
using AuroraLaser;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using IxdaTec.Device;
using GUI;
using MilCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Data;
using WeldingCommon.Models;
using WeldingCommon.Sequences;
using WeldingCommon.Sequences.Main;
using WeldingCommon.Settings;
using WeldingCommon.Utils;


namespace IxdaTec.Sequences
{
    internal class SeqAutoRunPrismaticScanner
    {
        #region Sequence Step
        /// <summary>
        /// Step ids: each string is registered once in Builder and reused in the flows and as
        /// decision return values, so a rename must stay identical in all three places.
        /// </summary>
        private const string SEQ_ENTER = "SEQ_ENTER";
        private const string SEQ_CHECK_INIT_CONDITION = "Check Init Condition";
        private const string SEQ_FORK_CHECK_SEQ_SETTING = "Fork Check Seq Setting";

        /// <summary>
        /// The set/process/get triples below follow one pattern: a Set action returns an init
        /// param, a subsequence consumes it, and a Get action reads the subsequence's out param
        /// from its result.
        /// </summary>
        private const string SEQ_SET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ = "Set Sequence Param (ExecutePlcPageChangeOrWeldRequestInterface Seq)";
        private const string SEQ_WAIT_CHANGE_PAGE_OR_WELD_REQUEST = "Process (Wait Page Change Request Or Weld Request)";
        private const string SEQ_GET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ = "Get Sequence Result (ExecutePlcPageChangeOrWeldRequestInterface Seq)";

        private const string SEQ_CHECK_CELL_INFO_RECEIVE = "Check Cell Info Receive";
        private const string SEQ_CHECK_WELDING_RETRY = "Check Welding Retry";

        private const string SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ = "Get Sequence Result (ReceiveCellInfo Seq)";
        private const string SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ = "Process (ReceiveCellInfo Seq)";
        private const string SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ = "Set Sequence Param (ReceiveCellInfo Seq)";
        private const string SEQ_JOIN_CELL_INFO_RECEIVE = "Complete Check Cell Info Receive";
        

        private const string SEQ_CHECK_VISION_COMPENSATION_USE = "Check Vision Compensation Use";
        private const string SEQ_DO_VISION_JOB = "Do Vision Job";
        private const string SEQ_JOIN_VISION_COMPENSATION = "Complete Vision Compensation";

        private const string SEQ_CHECK_SAVE_WELD_IMAGE = "Check Save Weld Image";
        private const string SEQ_SAVE_WELD_IMAGE = "Save Weld Image";

        private const string SEQ_JOIN_CHECK_SEQ_SETTING = "Join Check Seq Setting";

        private const string SEQ_SEND_EVENT_SENDER = "Event Sender";
        private const string SEQ_SEND_EVENT_SENDER2 = "Event Sender2";
        private const string SEQ_EVENT_Q_SAVE_FILE = "EventQ Save File";
        private const string SEQ_SAVE_IMAGES = "Save Images";

        private const string SEQ_CHECK_VISION_COMPLETE = "Check Vision Complete";
        private const string SEQ_NG_RESULT_PROCESS = "Ng Result Process";
        private const string SEQ_GENERATE_WELDING_OBJECT = "Generate Welding Object";
        private const string SEQ_SET_PARAMS_COMPONENT_TEACHINGRUN_SEQ = "Set Params Component Teachingrun Seq";
        private const string SEQ_DO_ID_COMPONENT_TEACHINGRUN_SEQ = "Process (Component Teachingrun Seq)";
        private const string SEQ_GET_RESULT_COMPONENT_TEACHINGRUN_SEQ = "Get Result Component Teachingrun Seq";

        private const string SEQ_GET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ = "Get Sequence Result (PLC Weld Complete Interface Seq)";
        private const string SEQ_DO_PLC_WELD_COMPLETE_INTERFACE_SEQ = "Process (PLC Weld Complete Interface Seq)";
        private const string SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ = "Set Sequence Param (PLC Weld Complete Interface Seq)";
        private const string SEQ_SAVE_RESULT_DATA = "Save Result Data";
        private const string SEQ_COMPLETE = "SEQ_COMPLETE";
        #endregion

        #region KEY
        /// <summary>
        /// Keys for values stored in the SequenceContext; the class-name suffix keeps them apart
        /// from other sequences that share the context.
        /// </summary>
        private static class ContextKey
        {
            /// <summary>
            /// Written as false when the start condition fails and as true by SaveResultData;
            /// Complete reads it to decide whether to raise the auto-run failure alarm.
            /// </summary>
            public const string KEY_SEQUENCE_RESULT = "KEY_SEQUENCE_RESULT_SeqAutoRunPrismaticScanner";
            /// <summary>
            /// Set to DateTime.Now once the start condition has passed.
            /// </summary>
            public const string KEY_SEQUENCE_START_TIME = "KEY_SEQUENCE_START_TIME_SeqAutoRunPrismaticScanner";  //  Timeout Management
        }
        #endregion
        #region SEQUENCE INSTANCE
        /// <summary>
        /// Device handles filled by InitDev from the context; every later step assumes they are
        /// non-null.
        /// </summary>
        private Scanner _Scanner;
        private Laser _Laser;
        private PLCControllerPrismaticScanner _PLC;
        private IODevice _IO;
        private LightDevice _Light;

        private CameraAgentBase _CameraAgent;
        private ICameraDisplay _CameraDisplay;
        private PatternAgentBase _PatternAgent;
        /// <summary>
        /// Main patterns for the first FOV, indexed by page: index PageNo-1 is a page's main
        /// pattern and index PageNo-1+layerCount is its sub pattern.
        /// </summary>
        private List<PatternInfo> _Patterns;
        private PatternInfo _PatternInfo;
        /// <summary>
        /// Last pattern search result, kept between cycles so that a later page can reuse it when
        /// UseExistOffset is on, and so that SaveWeldImage and SaveResultData can read it.
        /// </summary>
        private PatternResult _PatternResult;

        private FieldScanParams _FieldScanParams;
        private object _GrabImage;
        private MIL_ID _GrabImageMilId;
        private SystemParameter _SystemParameter;
        /// <summary>
        /// Static, so every instance of this class shares one settings object; LastPageNo is
        /// written back into it and saved on each weld request.
        /// </summary>
        private static SequenceSetting _SequenceSetting;
        private ScannerCanvasUserCtrl _ScannerCanvasUserCtrl;

        private List<IDrawObject> _SelectedDrawObjectList;
        /// <summary>
        /// Static scratch list that UnpackRecipes appends to; each caller replaces it with a new
        /// list before unpacking, so it only ever holds one layer's flattened objects.
        /// </summary>
        private static List<IDrawObject> _UnpackDrawObject;

        private int _RetryCount = 0;
        /// <summary>
        /// Cell-centre offset from vision, in the unit TranslateImageToField returns; passed to the
        /// teaching run as CellCenterOffsetX/Y and logged as the post-compensation value.
        /// </summary>
        private double _OffsetXfromModelFinder = 0;
        private double _OffsetYfromModelFinder = 0;

        private string _LotId = "N/A";
        private string _CellId = "N/A";

        /// <summary>
        /// True until the first weld request has been handled; that first request only records the
        /// PLC step count and skips the step-count comparison.
        /// </summary>
        private bool _FirstUpdateStep = true;
        /// <summary>
        /// True while the current cell still has weld steps left; CheckWeldingRetry then skips
        /// receiving cell info, because that cell's info was already taken.
        /// </summary>
        private bool _IsWeldingRetry = false;
        /// <summary>
        /// Counts completed weld-complete handshakes for the current cell and is reset to 0 once it
        /// reaches _TotalWeldingStep.
        /// </summary>
        private int _CurrentWeldingStep = 0;
        private int _TotalWeldingStep = 0;
        private int _PreviousTotalWeldingStep = 0;
        /// <summary>
        /// One-based page number from the PLC; both Layers and _Patterns are indexed with _PageNo -
        /// 1.
        /// </summary>
        private int _PageNo = 1;
        /// <summary>
        /// Set only inside the UseCellOffset branch of DoVisionJob: true when the measured offset
        /// is within CellOffsetLimit. CheckVisionComplete and NgResultProcess read it.
        /// </summary>
        private bool _SuccessVisionResult = false;
        /// <summary>
        /// Average scanner position of the current page's objects, where the camera is aimed;
        /// SaveResultData logs it as the pre-compensation value.
        /// </summary>
        private (double ScannerPosX, double ScannerPosY) TargetObjectCenterPosition = (0d, 0d);
        #endregion

        #region Param
        /*Event*/
        public string EVENT_TRIGGER_SAVE_FILE = "EventTriggerSaveFile";

        // Sequence Variable
        private SeqAutoRunPrismaticScanner_InitParam _InitParam;
        /// <summary>
        /// Product counters copied from SystemParameter, incremented with a cap at uint.MaxValue,
        /// then saved and shown in the view.
        /// </summary>
        private uint _TodayProduct;
        private uint _TotalProduct;
        private DateTime _AutoRunStartTime;
        private DateTime _WeldStartTime;
        private DateTime _WeldEndTime;
        private TimeSpan _WeldSpanTime;
        private TimeSpan _InterfaceSpanTime;
        private DateTime _InterfaceStartTime;

        #endregion
        #region Constants
        /// <summary>
        /// Timeout in seconds for the page-change/weld-request wait and for each image save.
        /// </summary>
        private const int timeoutSeconds = 10;
        #endregion

        #region Constant PLC Params
        /// <summary>
        /// Four light channel values that UpdateAutoLightValue keeps equal, so checking channel 0
        /// stands for all four.
        /// </summary>
        private List<int> lightValues = new List<int> { 255, 255, 255, 255 };
        private MIL_ID _ResultImageMilId;
        #endregion
        #region Timeout

        /// <summary>
        /// Timeout in seconds for each PLC bit handshake.
        /// </summary>
        private const int PLC_TIMEOUT = 60;
        #endregion

        #region PLC Time measurement

        /// <summary>
        /// Time of the weld request and time of the weld-complete handshake; their difference is
        /// logged as process time per page.
        /// </summary>
        private static DateTime _WeldReqTime;
        private static DateTime _WeldComTime;

        #endregion

        #region Result Param
        /// <summary>
        /// Static holder of the latest image pair; it is returned as the action result so that the
        /// event sender can forward it to SaveImagesEvent.
        /// </summary>
        private static SeqVisionData_Param visionParam;
        #endregion

        #region Logger
        private static readonly Logger Log = new Logger(nameof(SeqAutoRunPrismaticScanner));
        #endregion

        /// <summary>
        /// Registers every step, connects the steps into flows and hooks up the stop handlers.
        /// Under these flows the main path loops: after SaveResultData control returns to waiting
        /// for the next PLC request. Final is reached only through the start-condition failure
        /// branch. Image saving runs on its own flow, fed by events.
        /// </summary>
        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Minimum);

            #region Actions
            builder.AddAction(SEQ_ENTER, Sequence_Enter);
            builder.AddDecision(SEQ_CHECK_INIT_CONDITION, CheckInitCondition);
            builder.AddAction(SEQ_SET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ, SetPlcPageChangeOrWeldRequest_SeqParams);
            builder.AddSubsequence(SEQ_WAIT_CHANGE_PAGE_OR_WELD_REQUEST, SequenceManager.GetSeqBuilder_SeqWaitWeldOrChangePage());
            builder.AddAction(SEQ_GET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ, GetPlcPageChangeOrWeldRequest_SeqParams);
            builder.AddFork(SEQ_FORK_CHECK_SEQ_SETTING);

            builder.AddDecision(SEQ_CHECK_CELL_INFO_RECEIVE, CheckCellInfoReceive);
            builder.AddDecision(SEQ_CHECK_WELDING_RETRY, CheckWeldingRetry);

            builder.AddAction(SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ, SetReceiveCellInfo_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ, SequenceManager.GetSeqBuilder_SeqReceiveCellInfo());
            builder.AddAction(SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ, GetReceiveCellInfo_SeqResult);
            builder.AddAction(SEQ_JOIN_CELL_INFO_RECEIVE, JoinCellInfoReceive);


            builder.AddDecision(SEQ_CHECK_VISION_COMPENSATION_USE, CheckVisionCompensationUse);
            builder.AddAction(SEQ_DO_VISION_JOB, DoVisionJob);
            builder.AddAction(SEQ_JOIN_VISION_COMPENSATION, JoinVisionCompensation);


            builder.AddDecision(SEQ_CHECK_SAVE_WELD_IMAGE, CheckSaveWeldImage);
            builder.AddAction(SEQ_SAVE_WELD_IMAGE, SaveWeldImage);
            builder.AddEventSender(SEQ_SEND_EVENT_SENDER, SendEvent);
            builder.AddEventSender(SEQ_SEND_EVENT_SENDER2, SendEvent);

            // Event queue step that listens for EVENT_TRIGGER_SAVE_FILE; both event senders raise
            // that event with a SeqVisionData_Param.
            builder.AddEventQ(SEQ_EVENT_Q_SAVE_FILE, 2);
            builder.AddAction(SEQ_SAVE_IMAGES, SaveImagesEvent);

            builder.AddJoin(SEQ_JOIN_CHECK_SEQ_SETTING);



            builder.AddDecision(SEQ_CHECK_VISION_COMPLETE, CheckVisionComplete);
            builder.AddAction(SEQ_NG_RESULT_PROCESS, NgResultProcess);

            builder.AddAction(SEQ_GENERATE_WELDING_OBJECT, GenerateWeldingObject);
            builder.AddAction(SEQ_SET_PARAMS_COMPONENT_TEACHINGRUN_SEQ, SetComponentTeachingrun_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_COMPONENT_TEACHINGRUN_SEQ, SequenceManager.GetSeqBuilder_SeqComponentTeachingRun());
            builder.AddAction(SEQ_GET_RESULT_COMPONENT_TEACHINGRUN_SEQ, GetComponentTeachingrun_SeqResult);

            builder.AddAction(SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ, SetPlcWeldCompleteInterface_SeqParams);
            builder.AddSubsequence(SEQ_DO_PLC_WELD_COMPLETE_INTERFACE_SEQ, SequenceManager.GetSeqBuilder_SeqExecutePlcBitInterface());
            builder.AddAction(SEQ_GET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ, GetPlcWeldCompleteInterface_SeqParams);

            builder.AddAction(SEQ_SAVE_RESULT_DATA, SaveResultData);
            builder.AddAction(SEQ_COMPLETE, Complete);
            #endregion

            #region Flows
            // Start-up path: load devices and settings, check conditions, wait for a PLC page
            // change or weld request, read the result, then fork.
            builder.Flows(
                builder.Init
                    > builder[SEQ_ENTER]
                    > builder[SEQ_CHECK_INIT_CONDITION]
                    > builder[SEQ_SET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ]
                    > builder[SEQ_WAIT_CHANGE_PAGE_OR_WELD_REQUEST]
                    > builder[SEQ_GET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ]
                    > builder[SEQ_FORK_CHECK_SEQ_SETTING]);

            // First fork branch: optional cell-info receive. Both decisions can jump straight to
            // its join step. After the branches meet at SEQ_JOIN_CHECK_SEQ_SETTING, the vision
            // result is judged.
            builder.Flows(
                builder[SEQ_FORK_CHECK_SEQ_SETTING]
                    > builder[SEQ_CHECK_CELL_INFO_RECEIVE]
                    > builder[SEQ_CHECK_WELDING_RETRY]
                    > builder[SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ]
                    > builder[SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ]
                    > builder[SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ]
                    > builder[SEQ_JOIN_CELL_INFO_RECEIVE]
                    > builder[SEQ_JOIN_CHECK_SEQ_SETTING]
                    > builder[SEQ_CHECK_VISION_COMPLETE]);

            // NG path: no welding; the NG judge and a busy pulse are written, and then the
            // weld-complete handshake still runs, so the step count advances.
            builder.Flows(
                    builder[SEQ_CHECK_VISION_COMPLETE]
                        > builder[SEQ_NG_RESULT_PROCESS]
                        > builder[SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ]);

            // Weld path: weld the page's objects with the vision offset, optionally grab and queue
            // a post-weld image, complete the handshake, log the result row, then loop back to
            // wait for the next request.
            builder.Flows(
                builder[SEQ_CHECK_VISION_COMPLETE]
                    > builder[SEQ_GENERATE_WELDING_OBJECT]
                    > builder[SEQ_SET_PARAMS_COMPONENT_TEACHINGRUN_SEQ]
                    > builder[SEQ_DO_ID_COMPONENT_TEACHINGRUN_SEQ]
                    > builder[SEQ_GET_RESULT_COMPONENT_TEACHINGRUN_SEQ]
                    > builder[SEQ_CHECK_SAVE_WELD_IMAGE]
                    > builder[SEQ_SAVE_WELD_IMAGE]
                    > builder[SEQ_SEND_EVENT_SENDER2].Send(EVENT_TRIGGER_SAVE_FILE)
                    > builder[SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ]
                    > builder[SEQ_DO_PLC_WELD_COMPLETE_INTERFACE_SEQ]
                    > builder[SEQ_GET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ]
                    > builder[SEQ_SAVE_RESULT_DATA]
                    > builder[SEQ_SET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ]);

            // Second fork branch: optional vision job, whose image pair is queued for saving
            // before the branch reaches the shared join.
            builder.Flows(
                builder[SEQ_FORK_CHECK_SEQ_SETTING]
                    > builder[SEQ_CHECK_VISION_COMPENSATION_USE]
                    > builder[SEQ_DO_VISION_JOB]
                    > builder[SEQ_SEND_EVENT_SENDER].Send(EVENT_TRIGGER_SAVE_FILE)
                    > builder[SEQ_JOIN_VISION_COMPENSATION]
                    > builder[SEQ_JOIN_CHECK_SEQ_SETTING]);

            // Independent flow: each queued save event runs SaveImagesEvent once and ends at
            // FlowFinal, so the main loop does not wait for disk writes.
            builder.Flows(builder[SEQ_EVENT_Q_SAVE_FILE].On(EVENT_TRIGGER_SAVE_FILE)
                           > builder[SEQ_SAVE_IMAGES]
                           > builder.FlowFinal);

            // Failure branch of the start check, which ends the whole sequence through Complete.
            builder.Flows(
                builder[SEQ_CHECK_INIT_CONDITION]
                           > builder[SEQ_COMPLETE]
                           > builder.Final);

            // Alternate exits of the decisions, which skip the optional steps.
            builder.Flows(
                builder[SEQ_CHECK_CELL_INFO_RECEIVE]
                           > builder[SEQ_JOIN_CELL_INFO_RECEIVE]);

            builder.Flows(
                builder[SEQ_CHECK_WELDING_RETRY]
                       > builder[SEQ_JOIN_CELL_INFO_RECEIVE]);

            builder.Flows(
                builder[SEQ_CHECK_VISION_COMPENSATION_USE]
                       > builder[SEQ_JOIN_VISION_COMPENSATION]);



            builder.Flows(
                builder[SEQ_CHECK_SAVE_WELD_IMAGE]
                        > builder[SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ]
                        );

            #endregion

            #region Events
            // Both forced errors and stops turn the laser off, set the equipment to IDLE and clear
            // the PC output bits.
            builder.OnForceError(OnForceError);
            builder.OnStopped(OnStopped);
            #endregion

            return builder;
        }

        /// <summary>
        /// Picks the next step: when the current cell still has weld steps left, receiving cell
        /// info is skipped and the branch jumps to its join.
        /// </summary>
        private string CheckWeldingRetry(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            if (_IsWeldingRetry)
                return SEQ_JOIN_CELL_INFO_RECEIVE;
            else
                return SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ;
        }

        /// <summary>
        /// First step. It reads the init param and two settings objects, takes device handles,
        /// checks that the scanner, laser and PLC are active, and loads the vision objects. _PageNo
        /// is set from the saved LastPageNo only after InitSequenceVariable, because that method
        /// resets it to 1. Returns null after raising an alarm if a check fails.
        /// </summary>
        private SequenceActionResult Sequence_Enter(SequenceContext context, string id,
            SequenceActionResult param)
        {
            Log.I("SeqAutoRunPrismaticScanner Start", nameof(Sequence_Enter));
            _InitParam = param.Param as SeqAutoRunPrismaticScanner_InitParam;
            _SystemParameter = WeldingCommon.Sequences.SequenceContextEx.GetSetting<SystemParameter>(context, "SystemParameterILSOS");
            _SequenceSetting = WeldingCommon.Sequences.SequenceContextEx.GetSetting<SequenceSetting>(context, "Sequence");
            // Device Instance
            InitDev(context);

            // Check Device Ready
            if (!CheckDeviceReady(context))
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)AlarmItem.A203001_FailedToInitializeDevice, true, true); //"Devices aren't active.";
                Log.E("The devices are not active.", nameof(Sequence_Enter));
                return null;
            }

            // Sequence Variable Init
            if (!InitSequenceVariable(context))
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)AlarmItem.A203002_FailedToInitializeSequenceVariable, true, true); //"Sequence Variable Initializae Failed.";
                return null;
            }

            _PageNo = _SequenceSetting.LastPageNo;
            Log.I($"Previous Page No is {_PageNo}", nameof(Sequence_Enter));
            Log.I($"Sequence Setting Info is 1) ImageAcquire : {_SequenceSetting.UseImageAcquire}, 2) UseCellOffset : {_SequenceSetting.UseCellOffset}.", nameof(Sequence_Enter));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Start gate. If the interlock fails, it records a false result and routes to Complete.
        /// Otherwise it sets the lights, turns the laser on and waits for it to be ready, clears
        /// the PC handshake bits, then raises AUTO_STATUS and publishes the current page number to
        /// the PLC. Returns null if the laser never becomes ready.
        /// </summary>
        private string CheckInitCondition(SequenceContext context, string id,
            ICollection<string> branches, SequenceActionResult param)
        {
            // Status -> Working
            WeldingCommon.Status.SetWorkingPosition(eWorkingPosition.SequenceCheckCondition);

            // Check Sequence Run Condition
            if (!CheckCondition(context))
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)AlarmItem.A203003_ConditionIsNotInStateToStartSequence, true, true); //"Condition is not in state to start sequence.";
                Log.E("Condition is not in state to start sequence.", nameof(CheckInitCondition));
                context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, false);
                return SEQ_COMPLETE;
            }

            // Save Sequence Last Running Date Time
            context.PutValue(ContextKey.KEY_SEQUENCE_START_TIME, DateTime.Now);

            // Vision Light
            if (_SequenceSetting.UseCellOffset)
                UpdateAutoLightValue(_SequenceSetting.CompensationLightValue);
            else
                UpdateAutoLightValue(_SequenceSetting.LightValue);

            // Only channel 0 is compared, because UpdateAutoLightValue has just set all four
            // channels to the same value.
            if (!_Light.CheckLightOnAndValue(lightValues[0]))
            {
                _Light.SetLightValue(lightValues);
                Log.I("Light All On !", nameof(CheckInitCondition));
            }

            if (!_Laser.GetLaserReady())
            {
                _Laser.LaserOn();
                Log.I("Start Laser ON in CheckInitCondition", nameof(CheckInitCondition));
            }

            // Laser Ready Check
            int laserReady = context.RetryUntilSuccess(
                funcCondition: _Laser.GetLaserReady,
                retryDelayMilliseconds: 10000,
                retryCount: 10,
                calledBySequence: true);
            // RetryUntilSuccess checks GetLaserReady up to 10 times with 10000 ms between tries.
            if (laserReady == SequenceResult.ActionFailed)
            {
                Log.E("Laser Ready Fail When Autorun", nameof(CheckInitCondition));
                return null;
            }

            // Output bits are cleared before AUTO_STATUS goes high, so the PLC never sees a stale
            // ready, busy or complete bit from an earlier run.
            InitializePlcBits();

            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, true);
            _PLC.WriteWord(PLCControllerPrismaticScanner.eWordOutput.PC_PAGE_NO, (short)_PageNo);
            Log.I("Complete CheckInitCondition.", nameof(CheckInitCondition));
            return SEQ_SET_PARAMS_PLC_PAGE_CHANGE_OR_WELD_REQ_INTERFACE_SEQ;
        }

        /// <summary>
        /// Builds the input for the wait subsequence: the page the PC is on, whether a page number
        /// is needed, the wait timeout and the scanner canvas model.
        /// </summary>
        private SequenceActionResult SetPlcPageChangeOrWeldRequest_SeqParams(SequenceContext context, string id,
           SequenceActionResult param)
        {
            Log.I($"PLC Interface(PageChange, WeldReq) Start; (REQ,ACK); ({PLCControllerPrismaticScanner.eBitOutput.PC_PAGE_CHANGE_COMPLETE},{PLCControllerPrismaticScanner.eBitInput.PLC_PAGE_CHANGE_REQ});({PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK},{PLCControllerPrismaticScanner.eBitInput.PLC_WELD_READY_REQ})");
            WeldingCommon.Status.SetWorkingPosition(eWorkingPosition.SequenceWaitWeldingRequest);

            var outParam = new SeqWaitWeldOrChangePage_InitParam()
            {
                CurrentPageNo = (short)_PageNo,

                NeedPageNo = _SequenceSetting.UsePageChangeMode,

                TimeoutSec = timeoutSeconds,
                Models = _ScannerCanvasUserCtrl.Model,

            };


            return SequenceAction.Ok(outParam);
        }

        /// <summary>
        /// Reads the result of the wait subsequence. It stores the new page and the PLC's step
        /// count, saves the page as LastPageNo, clears the vision NG state and the NG judge bit,
        /// and reads the cell and lot ids. It returns null if the handshake failed or the page is
        /// outside 1..Layers count. After the first request it also returns null when the PLC step
        /// count differs from the previous request's count.
        /// </summary>
        private SequenceActionResult GetPlcPageChangeOrWeldRequest_SeqParams(SequenceContext context, string id,
            SequenceActionResult param)
        {
            var outParam = param.Param as SeqWaitWeldOrChangePage_OutParam;
            _WeldReqTime = outParam._WeldReqTime;

            if (!outParam.Success)
            {
                Log.E("Failed Page Change & Weld Request Interface", nameof(GetPlcPageChangeOrWeldRequest_SeqParams));
                return null;
            }

            Log.I("Complete Page Change & Weld Request Interface", nameof(GetPlcPageChangeOrWeldRequest_SeqParams));

            // Saved before the new count is read, so that the comparison below checks the new
            // count against the previous request.
            _PreviousTotalWeldingStep = _TotalWeldingStep;

            _PageNo = outParam.PLCPageNo;
            _TotalWeldingStep = _PLC.ReadWord(PLCControllerPrismaticScanner.eWordInput.PLC_STEP_NO).Item2;
            // Saved to settings so that a restart resumes from this page in Sequence_Enter.
            _SequenceSetting.LastPageNo = _PageNo;
            context.Settings.Save("Sequence", _SequenceSetting, "SeqAutoRunPrismaticScanner_New");


            // Vision Variable Init
            WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG = false;
            // The NG judge bit is reset at every request; only NgResultProcess sets it again.
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_NG_JUDGE, false);

            Log.I(string.Format("Read Words; Page No: {0}; Step No: {1}", _PageNo, _TotalWeldingStep), nameof(GetPlcPageChangeOrWeldRequest_SeqParams));
            // Example: with 3 layers, pages 1 to 3 pass, while 0 or 4 return null before any layer
            // or pattern lookup can go out of range.
            if (_PageNo > _ScannerCanvasUserCtrl.Model.Layers.Count()
                || _PageNo <= 0)
            {
                Log.E($"Page No isn't proper. ;Page No : {_PageNo}; Layers Count: {_ScannerCanvasUserCtrl.Model.Layers.Count()}", nameof(GetPlcPageChangeOrWeldRequest_SeqParams));
                return null;
            }

            // Get Cell Information
            WeldingCommon.Status.GetProcessingWeldingData().CellId = _CellId = _PLC.CellId();
            WeldingCommon.Status.GetProcessingWeldingData().LotId = _LotId = _PLC.LotId();

            // Update Step Check
            if (_FirstUpdateStep)
            {
                _FirstUpdateStep = false;
                return SequenceAction.Ok();
            }


            // Example: the first request reports 3 steps; if a later request reports 4, the cycle
            // stops here, because _CurrentWeldingStep was counting toward 3.
            if (_PreviousTotalWeldingStep != _TotalWeldingStep)
            {
                Log.E($"SeqCheckWeldingComplete Error;Changed Step No; Prev: {_PreviousTotalWeldingStep}; Current: {_TotalWeldingStep}", nameof(GetPlcPageChangeOrWeldRequest_SeqParams));
                return null;
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Builds a PLC bit handshake in which PC_WELD_READY_ACK answers PLC_WELD_READY_REQ, with
        /// IsSetMode false, a PLC_TIMEOUT timeout and a separate first-wait timeout.
        /// </summary>
        private SequenceActionResult SetPlcWeldRequest_SeqParams(SequenceContext context, string id,
           SequenceActionResult param)
        {
            Log.I($"Test1; REQ: {PLCControllerPrismaticScanner.eBitInput.PLC_WELD_READY_REQ}; ACK: {PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK}");


            var outParam = new SeqExecutePlcBitInterface_InitParam()
            {
                GetAddress = PLCControllerPrismaticScanner.eBitInput.PLC_WELD_READY_REQ,
                SetAddress = PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK,
                TimeoutSec = PLC_TIMEOUT,
                FirstTimeoutSec = 21600,
                IsSetMode = false
            };

            return SequenceAction.Ok(outParam);
        }

        /// <summary>
        /// Returns null when that bit handshake reports failure, otherwise Ok with no payload.
        /// </summary>
        private SequenceActionResult GetPlcWeldRequest_SeqParams(SequenceContext context, string id,
            SequenceActionResult param)
        {
            var outParam = param.Param as SeqExecutePlcBitInterface_InitParam.SeqExecutePlcBitInterface_OutParam;
            if (!outParam.Success)
            {
                return null;
            }
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Routes into the cell-info steps only when UseCellReport is on; otherwise the branch goes
        /// straight to its join.
        /// </summary>
        private string CheckCellInfoReceive(Aurora.Api.SequenceContext context, string id, ICollection<string> branches, Aurora.Api.SequenceActionResult param)
        {
            if (_SequenceSetting.UseCellReport)
            {
                Log.I(string.Format(SEQ_CHECK_CELL_INFO_RECEIVE), nameof(CheckCellInfoReceive));
                return SEQ_CHECK_WELDING_RETRY;
            }

            Log.I(string.Format($"Pass Cell Info Receive"), nameof(CheckCellInfoReceive));
            return SEQ_JOIN_CELL_INFO_RECEIVE;
        }

        /// <summary>
        /// The cell-info subsequence takes a default init param.
        /// </summary>
        private SequenceActionResult SetReceiveCellInfo_SeqParams(SequenceContext context, string id,
            SequenceActionResult param)
        {
            var outParam = new SeqReceiveCellInfo_InitParam();
            return SequenceAction.Ok(outParam);
        }

        /// <summary>
        /// Fails the branch with null when the cell-info subsequence reports no success.
        /// </summary>
        private SequenceActionResult GetReceiveCellInfo_SeqResult(SequenceContext context, string id,
            SequenceActionResult param)
        {
            var outParam = param.Param as SeqReceiveCellInfo_OutParam;
            if (!outParam.Success)
            {
                return null;
            }
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Join point that lets both the receive path and the skip paths end in one step.
        /// </summary>
        private SequenceActionResult JoinCellInfoReceive(SequenceContext context, string id,
           SequenceActionResult param)
        {
            return SequenceAction.Ok();
        }

        /// <summary>
        /// When image acquisition is on, it sets the vision light level (the compensation level if
        /// cell offset is used) and routes to the vision job. Otherwise it zeroes the offsets so
        /// that the weld runs with no compensation.
        /// </summary>
        private string CheckVisionCompensationUse(Aurora.Api.SequenceContext context, string id, ICollection<string> branches, Aurora.Api.SequenceActionResult param)
        {
            if (_SequenceSetting.UseImageAcquire)
            {
                Log.I(string.Format($"Use Image Acquire"), nameof(CheckVisionCompensationUse));
                if (_SequenceSetting.UseCellOffset)
                    UpdateAutoLightValue(_SequenceSetting.CompensationLightValue);
                else
                    UpdateAutoLightValue(_SequenceSetting.LightValue);


                if (!_Light.CheckLightOnAndValue(lightValues[0]))
                {
                    _Light.SetLightValue(lightValues);
                    Log.I("Light All On !", nameof(CheckVisionCompensationUse));
                }

                return SEQ_DO_VISION_JOB;
            }

            _RetryCount = 0;
            _OffsetXfromModelFinder = 0;
            _OffsetYfromModelFinder = 0;
            Log.I(string.Format($"Unuse Image Acquire"), nameof(CheckVisionCompensationUse));
            return SEQ_JOIN_VISION_COMPENSATION;
        }

        /// <summary>
        /// Aims the camera at the centre of the current page's objects and grabs an image. It
        /// searches for the page pattern, and the sub pattern if the main one fails, and sets the
        /// vision NG flag. If cell offset is on, it converts the match position into an offset and
        /// accepts it only when the offset lies within CellOffsetLimit. Clones of the raw image and
        /// of the overlay are returned for later saving.
        /// </summary>
        private SequenceActionResult DoVisionJob(SequenceContext context, string id,
            SequenceActionResult param)
        {
            _PatternInfo = _Patterns[_PageNo - 1];

            FindObjectsCenter(
                out TargetObjectCenterPosition.ScannerPosX,
                out TargetObjectCenterPosition.ScannerPosY);


            Log.I($"Move Scanner - ScannerPosX : {TargetObjectCenterPosition.ScannerPosX}," +
                  $"ScannerPosY : {TargetObjectCenterPosition.ScannerPosY} ");
            _Scanner.JumpAbs(TargetObjectCenterPosition.ScannerPosX, TargetObjectCenterPosition.ScannerPosY);
            // Short pause after the scanner jump, before the grab.
            Thread.Sleep(20);

            _CameraDisplay.ClearMeasureGraphics();
            _CameraDisplay.ClearFindGraphics();
            _CameraDisplay.ClearTrainGraphics();

            object grabImage = null;
            _CameraAgent.StopLive();
            // Live view is stopped before a synchronous grab into grabImage.
            _CameraAgent.GrabSync(_CameraDisplay, ref grabImage);

            // Pattern Find Algorithm

            bool checkScore = false;

            // On pages after the first, UseExistOffset skips the search and keeps the previous
            // _PatternResult and offsets; the score is checked again only if that earlier result
            // was Found.
            if (_SequenceSetting.UseExistOffset && _PageNo != 1)
            {
                Log.I($"UseExistOffset : X(mm) : {_OffsetXfromModelFinder}, Y(mm) : {_OffsetYfromModelFinder}");
                if (_PatternResult != null && _PatternResult.Status == eFoundStatus.Found)
                    checkScore = IsHigherLimitScore(_SequenceSetting.FirstLimitScore, _PatternInfo.PatternType);
            }
            else
            {
                _PatternResult = _PatternAgent.Find(_PatternInfo, grabImage, _CameraDisplay, null);
                Log.I($"First Model Find : {_PatternResult.Status.ToString()}");
                if (_PatternResult.Status != eFoundStatus.Found
                    && _SequenceSetting.UseSubPatternOnFailure)
                {
                    // Sub patterns follow the main ones. Example: 3 layers and page 2 give main
                    // index 1 and sub index 4, which CheckCondition_Interlock guarantees exists.
                    _PatternInfo = _Patterns[_PageNo - 1 + _ScannerCanvasUserCtrl.Model.Layers.Count()];
                    _PatternResult = _PatternAgent.Find(_PatternInfo, grabImage, _CameraDisplay, null);
                    Log.I($"Second Model Find : {_PatternResult.Status.ToString()}");
                    if (_PatternResult.Status == eFoundStatus.Found)
                        checkScore = IsHigherLimitScore(_SequenceSetting.SecondLimitScore, _PatternInfo.PatternType);
                }
                else
                {
                    if (_PatternResult.Status == eFoundStatus.Found)
                        checkScore = IsHigherLimitScore(_SequenceSetting.FirstLimitScore, _PatternInfo.PatternType);
                }
            }

            // Vision passes only when a pattern was found and its score exceeds the limit that
            // applies to it: the first limit for the main pattern or reused result, the second
            // limit for the sub pattern.
            if (_PatternResult != null && _PatternResult.Status == eFoundStatus.Found && checkScore)
                WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG = false;
            else
                WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG = true;

            MIL_ID originalImageId;
            MIL_ID overlayImageId;
            try
            {
                // Draw Graphics If Pattern Find Scuccessed
                if (!WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG)
                    _PatternAgent.Draw(_PatternInfo, _PatternResult, _CameraDisplay);

                // Clones are taken so that the images outlive this step; SaveImagesEvent frees
                // them after writing. On any error both ids become M_NULL, and the save step then
                // only logs.
                originalImageId = MilEnvironment.CloneImage((MIL_ID)grabImage);
                overlayImageId = MilEnvironment.GetOverlayImage(_CameraDisplay, null);
                Log.I($"Vision Draw Successed.");
            }
            catch (Exception e)
            {
                originalImageId = MIL.M_NULL;
                overlayImageId = MIL.M_NULL;
                Log.E($"Vision Draw Error Occured !!!!!!;{e.Message}");
            }


            // Calc Offset
            if (!WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG)
            {
                if (_SequenceSetting.UseCellOffset)
                {
                    double patternOffsetX = 0;
                    double patternOffsetY = 0;
                    // Only the first match is used, and the match type depends on the pattern
                    // type; any type other than those listed fails the step with null.
                    BaseResult patternResult = _PatternResult.Results.FirstOrDefault();

                    if (patternResult != null)
                    {
                        switch (_PatternInfo.PatternType)
                        {
                            case ePatternType.ModelFinder:
                            case ePatternType.ArcFinder:
                            case ePatternType.ModelFinderInspectionEx:
                                {
                                    patternOffsetX = (patternResult as ModelFinderResult)
                                        .ImagePosition.X;
                                    patternOffsetY = (patternResult as ModelFinderResult)
                                        .ImagePosition.Y;
                                    break;
                                }
                            case ePatternType.PatternMatching:
                                {
                                    patternOffsetX = (patternResult as PatternMatchingResult)
                                        .ImagePosition.X;
                                    patternOffsetY = (patternResult as PatternMatchingResult)
                                        .ImagePosition.Y;
                                    break;
                                }
                            default:
                                {
                                    Log.E($"Pattern Type is not proper !!! ");
                                    return null;

                                }
                        }
                    }


                    // Converts the match's image position to a field offset from the image centre.
                    // Example: offset (0.5, -0.5) gives distance 0.707; it is accepted only if
                    // that is strictly below CellOffsetLimit.
                    TranslateImageToField(patternOffsetX, patternOffsetY,
                                          out double realPosX, out double realPosY);
                    double distance = Math.Sqrt((realPosX * realPosX) + (realPosY * realPosY));

                    if (distance
                        < _SequenceSetting.CellOffsetLimit)
                    {
                        _OffsetXfromModelFinder = realPosX;
                        _OffsetYfromModelFinder = realPosY;
                        _SuccessVisionResult = true;
                        Log.I($"UseCellOffset Mode : {_SequenceSetting.UseCellOffset}; Can Compensate ; - PatternOffsetX(mm) : {realPosX}, PatternOffsetY(mm) : {realPosY}, Distance(mm) : {distance}, Vision Offset OK");
                    }
                    else
                    {
                        // 초기화
                        _OffsetXfromModelFinder = 0;
                        _OffsetYfromModelFinder = 0;
                        _SuccessVisionResult = false;
                        Log.I($"UseCellOffset Mode : {_SequenceSetting.UseCellOffset}; Can't Compensate ; - PatternOffsetX(mm) : {realPosX}, PatternOffsetY(mm) : {realPosY}, Distance(mm) : {distance}, Vision Offset Fail");

                    }

                }
            }
            else
            {
                // When vision is NG, the offsets are zeroed; _SuccessVisionResult is left as it
                // was.
                _OffsetXfromModelFinder = 0;
                _OffsetYfromModelFinder = 0;
                Log.I($"UseCellOffset Mode : {_SequenceSetting.UseCellOffset}; OR Not Found ;");
            }



            // Stored in the static field and also returned, so that the following event sender
            // forwards it to the save queue.
            visionParam = new SeqVisionData_Param()
            {
                originalImageID = originalImageId,
                overlayImageID = overlayImageId,
                IsSuccess = !WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG,
                VisionData_Folder = _SequenceSetting.VisionFolderName,
                CellId = WeldingCommon.Status.GetProcessingWeldingData().CellId
            };
            return SequenceAction.Ok(visionParam);
        }

        /// <summary>
        /// Check whether the score of _PatternResult is higher than the limit score.
        /// </summary>
        private bool IsHigherLimitScore(double limitScore, ePatternType patternType)
        {
            // Extract Score
            double score = GetPatternScore(patternType);

            Log.I($"Extract Score : {score}; Limit Score : {limitScore}");

            // The NaN test is required: double.Equals treats NaN as equal to NaN, and without it
            // NaN <= limit would be false and the method would return true.
            if (score.Equals(double.NaN))
            {
                Log.I($"Fail Extract Score : Pattern Find Logic Mismatch");
                return false;
            }

            // The score must strictly exceed the limit; a score equal to the limit fails.
            if (score <= limitScore)
                return false;
            return true;
        }

        /// <summary>
        /// Returns the first match's score, read as ModelFinderResult or PatternMatchingResult
        /// according to patternType, or NaN when there is no result, no match or an unsupported
        /// type.
        /// </summary>
        private double GetPatternScore(ePatternType patternType)
        {
            BaseResult patternResult = _PatternResult?.Results?.FirstOrDefault();

            if (patternResult != null)
            {
                switch (patternType)
                {
                    case ePatternType.ModelFinder:
                    case ePatternType.ArcFinder:
                    case ePatternType.ModelFinderInspectionEx:
                        {
                            return (patternResult as ModelFinderResult).Score;
                        }
                    case ePatternType.PatternMatching:
                        {
                            return (patternResult as PatternMatchingResult).Score;
                        }
                    default:
                        {
                            Log.E($"Pattern Type is not proper !!! ");
                            return double.NaN;

                        }
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Runs from the event queue. It writes the raw image and the overlay as files under
        /// Folder\yyyy\MM\dd\Raw|Result\Page{n}\OK|NG\HHmmss_CellId.png. Each MIL image is freed
        /// right after it is saved and its id is set to M_NULL, so the same param cannot free it
        /// twice. A null param or a missing image is only logged, and the step still returns Ok.
        /// </summary>
        private SequenceActionResult SaveImagesEvent(SequenceContext context, string id,
            SequenceActionResult param)
        {
            var inParam = param.Param as SeqVisionData_Param;
            if (inParam != null)
            {
                DateTime timeForImage = DateTime.Now;

                string imageFolderPath = inParam.VisionData_Folder;

                string path = System.IO.Path.Combine(imageFolderPath,
                                                     timeForImage.ToString("yyyy"),
                                                     timeForImage.ToString("MM"),
                                                     timeForImage.ToString("dd"));

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                string check = inParam.IsSuccess ? "OK" : "NG";
                string time = System.DateTime.Now.ToString("HHmmss");
                
                // The page folder uses _PageNo at the time this event runs.
                string rawImagePath = $@"{path}\Raw\Page{_PageNo.ToString()}\{check}\{time}_{inParam.CellId}.png";
                string resultImagePath = $@"{path}\Result\Page{_PageNo.ToString()}\{check}\{time}_{inParam.CellId}.png";
                
                if (inParam.originalImageID != MIL.M_NULL)
                {
                    ImageUtil.SaveFieldScanImageJPG(inParam.originalImageID, rawImagePath, timeoutSeconds);
                    MilEnvironment.FreeImage(inParam.originalImageID);
                    inParam.originalImageID = MIL.M_NULL;
                    Log.D("Update Q Raw Image Complete;" + rawImagePath);
                }
                else
                {
                    Log.E("Update Q Raw Image Failed;" + rawImagePath + ";rawImage Is Null..");
                }

                if (inParam.overlayImageID != MIL.M_NULL)
                {
                    ImageUtil.SaveFieldScanImageJPG(inParam.overlayImageID, resultImagePath, timeoutSeconds);
                    MilEnvironment.FreeImage(inParam.overlayImageID);
                    inParam.overlayImageID = MIL.M_NULL;
                    Log.D("Update Q Overlay Image Complete;" + resultImagePath);
                }
                else
                {
                    Log.E("Update Q Overlay Image Failed;" + resultImagePath + ";resultImage Is Null");
                }
            }
            else
                Log.E("SeqVisionData_Param is null >> Image Save Fail");

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Routes to the post-weld image grab only when UseWeldResultImage is on; otherwise it goes
        /// straight to the weld-complete handshake.
        /// </summary>
        private string CheckSaveWeldImage(Aurora.Api.SequenceContext context, string id, ICollection<string> branches, Aurora.Api.SequenceActionResult param)
        {
            if (_SequenceSetting.UseWeldResultImage)
            {
                return SEQ_SAVE_WELD_IMAGE;
            }
            else
            {
                return SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ;
            }
        }

        /// <summary>
        /// After welding, it aims the camera at the same page centre again and grabs a new image.
        /// If the earlier search was Found, it draws the pre-weld pattern result on that image. The
        /// clones are queued for saving under WeldResultFolderName, with OK/NG taken from the
        /// vision NG flag.
        /// </summary>
        private SequenceActionResult SaveWeldImage(SequenceContext context, string id,
           SequenceActionResult param)
        {
            double scannerPosX = 0;
            double scannerPosY = 0;
            FindObjectsCenter(
               out scannerPosX,
               out scannerPosY);


            Log.I($"Move Scanner - ScannerPosX : {scannerPosX}," +
                  $"ScannerPosY : {scannerPosY} ");
            _Scanner.JumpAbs(scannerPosX, scannerPosY);
            Thread.Sleep(20);

            _CameraDisplay.ClearMeasureGraphics();
            _CameraDisplay.ClearFindGraphics();
            _CameraDisplay.ClearTrainGraphics();

            object grabImage = null;
            _CameraAgent.StopLive();
            _CameraAgent.GrabSync(_CameraDisplay, ref grabImage);

            // 최초 찾은 위치에 Draw 진행
            if (_PatternResult?.Status == eFoundStatus.Found)
            {
                _PatternAgent.Draw(_PatternInfo, _PatternResult, _CameraDisplay);
            }

            MIL_ID originalImageId;
            MIL_ID overlayImageId;
            try
            {
                originalImageId = MilEnvironment.CloneImage((MIL_ID)grabImage);
                overlayImageId = MilEnvironment.GetOverlayImage(_CameraDisplay, null);

            }
            catch (Exception e)
            {
                originalImageId = MIL.M_NULL;
                overlayImageId = MIL.M_NULL;
                Log.FuncE($"Vision Draw Error Occured !!!!!!;{e.Message}");
            }
            visionParam = new SeqVisionData_Param()
            {
                originalImageID = originalImageId,
                overlayImageID = overlayImageId,
                IsSuccess = !WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG,
                VisionData_Folder = _SequenceSetting.WeldResultFolderName,
                CellId = WeldingCommon.Status.GetProcessingWeldingData().CellId
            };
            return SequenceAction.Ok(visionParam);
        }

        #region SEQ_SEND_EVENT_SENDER
        /// <summary>
        /// Forwards the incoming SeqVisionData_Param unchanged as the event payload for
        /// SaveImagesEvent.
        /// </summary>
        private object SendEvent(SequenceContext context, string id, SequenceActionResult param)
        {
            SeqVisionData_Param inParam = param.Param as SeqVisionData_Param;
            return SequenceAction.Ok(inParam);
        }
        #endregion

        #region SEQ_JOIN_VISION_COMPENSATION
        /// <summary>
        /// Join point for the vision branch and its skip path.
        /// </summary>
        private SequenceActionResult JoinVisionCompensation(SequenceContext context, string id,
            SequenceActionResult param)
        {
            return SequenceAction.Ok();
        }
        #endregion

        #region SEQ_JOIN_CHECK_SEQ_SETTING
        /// <summary>
        /// Runs after both fork branches have met. It waits ImageAcquireDelayTime before welding
        /// when acquisition is on, then picks the NG path or the weld path. Welding is refused only
        /// when UseNgCellSkip is on and not all of these hold: vision OK, offset accepted,
        /// UseCellOffset on.
        /// </summary>
        private string CheckVisionComplete(Aurora.Api.SequenceContext context, string id, ICollection<string> branches, Aurora.Api.SequenceActionResult param)
        {
            if (_SequenceSetting.UseImageAcquire)
            {
                try
                {
                    int imageAcquireDelayTime = _SequenceSetting.ImageAcquireDelayTime;
                    Log.I($"Welding Before Delay : {imageAcquireDelayTime}msec");
                    Thread.Sleep(imageAcquireDelayTime);
                }
                catch (Exception)
                {

                }
            }


            // Example: UseNgCellSkip on and UseCellOffset off makes the inner term false, so check
            // is true and the cell takes the NG path even when vision passed. With UseNgCellSkip
            // off, check is always false.
            bool check = !(!WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG
                           && _SuccessVisionResult
                           && _SequenceSetting.UseCellOffset)
                         && _SequenceSetting.UseNgCellSkip;



            if (check)
            {
                Log.I(string.Format($"Vision Compension Complete" +
                                    $"[{!WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG}] / " +
                                    $"Vision Result[{_SuccessVisionResult}] / " +
                                    $"UseCellOffset[{_SequenceSetting.UseCellOffset}]"), nameof(CheckVisionComplete));
                return SEQ_NG_RESULT_PROCESS;
            }

            return SEQ_GENERATE_WELDING_OBJECT;

        }
        #endregion

        #region SEQ_NG_RESULT_PROCESS
        /// <summary>
        /// Reports an NG without welding. It sets the NG judge bit when vision failed or the offset
        /// was not accepted, then pulses WELD_BUSY for 100 ms before the weld-complete handshake.
        /// </summary>
        private SequenceActionResult NgResultProcess(SequenceContext context, string id,
           SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_NG_JUDGE,
                              WeldingCommon.Status.GetProcessingWeldingData().IsVisionNG || !_SuccessVisionResult);

            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, true);
            Thread.Sleep(100);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, false);

            return SequenceAction.Ok();
        }
        #endregion

        #region SEQ_GENERATE_WELDING_OBJECT
        /// <summary>
        /// Selects the objects of the current page's layer as the ones the teaching run will weld.
        /// </summary>
        private SequenceActionResult GenerateWeldingObject(SequenceContext context, string id,
           SequenceActionResult param)
        {
            _SelectedDrawObjectList = _ScannerCanvasUserCtrl.Model.Layers[_PageNo - 1].Objects;
            return SequenceAction.Ok();
        }

        #endregion

        #region SEQ_SET_PARAMS_COMPONENT_TEACHINGRUN_SEQ
        /// <summary>
        /// Raises WELD_BUSY and records the weld start time. It reads the current recipe's blow and
        /// stream options (blow times stay 0 when blow is off) and builds the teaching-run input
        /// from the selected objects and the vision offsets. Returns null after a warning toast
        /// when no recipe model is selected.
        /// </summary>
        private SequenceActionResult SetComponentTeachingrun_SeqParams(SequenceContext context, string id,
           SequenceActionResult param)
        {

            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, true);
            Log.I($"Weld Busy On ! Set ComponentTeachingrun Start.");

            _WeldStartTime = DateTime.Now;
            WeldingCommon.Status.GetProcessingWeldingData().WeldingStartTime = _WeldStartTime;

            // Get Current Recipe Information
            (string, EquipmentSpecificModel) eqpModel = WeldingCommon.Models.EquipmentSpecificModelUtil.GetCurrentRecipeEquipmentSpecificModel();

            if (eqpModel.Item2 == null)
            {
                MessageUtil.ShowWarningToast(String.Format("선택된 model 이 없습니다.", "Laser On"), null);
                return null;
            }

            int blowOnTime = 0;
            int blowOffTime = 0;

            if (eqpModel.Item2.UseBlow)
            {
                blowOnTime = eqpModel.Item2.IntervalTimeBlowOn;
                blowOffTime = eqpModel.Item2.IntervalTimeBlowOff;
            }
            Log.I("Set ComponentTeachingrun Immediately!");

            var outParam = new SeqTeachingRun_InitParam()
            {
                IsUseExternalObjects = true,
                ExternalObjects = _SelectedDrawObjectList,
                UseStream = eqpModel.Item2.UseStream,
                UseBlow = eqpModel.Item2.UseBlow,
                IntervalTimeBlowOn = blowOnTime,
                IntervalTimeBlowOff = blowOffTime,
                NeedSetLaserTiming = true,
                CellCenterOffsetX = _OffsetXfromModelFinder,
                CellCenterOffsetY = _OffsetYfromModelFinder,
            };

            Log.I("Set ComponentTeachingrun Complete!");

            return SequenceAction.Ok(outParam);
        }

        /// <summary>
        /// On success it clears WELD_BUSY and logs the weld duration since
        /// SetComponentTeachingrun_SeqParams. On failure it returns null with WELD_BUSY still set;
        /// the stop and force-error handlers clear it through InitializePlcBits.
        /// </summary>
        private SequenceActionResult GetComponentTeachingrun_SeqResult(SequenceContext context, string id,
        SequenceActionResult param)
        {
            var outParam = param.Param as SeqTeachingRun_OutParam;
            Log.I("Get ComponentTeachingrun Complete!");
            if (!outParam.Success)
            {
                Log.I($"SeqComponentTeachingrun Complete Error;Success Failed.");
                return null;
            }

            Log.I($"SeqComponentTeachingrun Complete Success;Welding Complete!");
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, false);
            Log.I("Weld Busy OFF!");
            _WeldEndTime = DateTime.Now;
            _WeldSpanTime = _WeldEndTime.Subtract(_WeldStartTime);
            Log.I($"[TactTime] Page({_PageNo}) Total Welding Time : {_WeldSpanTime.TotalMilliseconds}msec");

            return SequenceAction.Ok();
        }
        #endregion

        #region SEQ_SET_PARAMS_PLC_WELD_COMPLETE_INTERFACE_SEQ
        /// <summary>
        /// After a successful weld-complete handshake, it logs the time since the weld request and
        /// counts the step. Example: with 3 steps, the first two completions set _IsWeldingRetry,
        /// so the next request skips cell info; the third resets the count to 0 and adds one
        /// product.
        /// </summary>
        private SequenceActionResult GetPlcWeldCompleteInterface_SeqParams(SequenceContext context, string id,
           SequenceActionResult param)
        {
            var outParam = param.Param as SeqExecutePlcBitInterface_InitParam.SeqExecutePlcBitInterface_OutParam;
            if (!outParam.Success)
            {
                Log.I($"SeqCheckWeldingComplete Error;Success Failed.");
                return null;
            }

            Log.I($"SeqCheckWeldingComplete Success;Welding Complete!");

            _WeldComTime = DateTime.Now;
            Log.I($"***** 공정 시간 WeldPage No : {_PageNo} WeldRequest ~ WeldComplete :  {_WeldComTime.Subtract(_WeldReqTime).TotalMilliseconds}ms");

            ++_CurrentWeldingStep;
            if (_CurrentWeldingStep >= _TotalWeldingStep)
            {
                Log.I($"Need to Update the Cell Info;{_CurrentWeldingStep}/{_TotalWeldingStep}");
                _IsWeldingRetry = false;
                _CurrentWeldingStep = 0;
                WeldingCommon.Status.SetWorkingPosition(eWorkingPosition.SequenceActionCompleteWeldInterface);
                UpdateProductCount(context);
                UpdateProductInfoForView();
            }
            else
            {
                Log.I($"Update Welding Step;{_CurrentWeldingStep}/{_TotalWeldingStep}");
                _IsWeldingRetry = true;
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Waits ImageAcquireDelayTime after welding when acquisition is on, then builds a bit
        /// handshake that sets PC_WELD_COMPLETE and reads PLC_WELD_COMPLETE_ACK, with IsSetMode
        /// true and PLC_TIMEOUT for both timeouts.
        /// </summary>
        private SequenceActionResult SetPlcWeldCompleteInterface_SeqParams(SequenceContext context, string id,
            SequenceActionResult param)
        {
            if (_SequenceSetting.UseImageAcquire)
            {
                try
                {
                    int imageAcquireDelayTime = _SequenceSetting.ImageAcquireDelayTime;
                    Log.I($"Welding After Delay : {imageAcquireDelayTime}msec");
                    Thread.Sleep(imageAcquireDelayTime);
                }
                catch (Exception)
                {

                }
            }


            Log.I($"SeqCheckWeldingComplete Set Parameters");



            var outParam = new SeqExecutePlcBitInterface_InitParam()
            {
                GetAddress = PLCControllerPrismaticScanner.eBitInput.PLC_WELD_COMPLETE_ACK,
                SetAddress = PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE,
                TimeoutSec = PLC_TIMEOUT,
                FirstTimeoutSec = PLC_TIMEOUT,
                IsSetMode = true
            };

            return SequenceAction.Ok(outParam);


        }
        #endregion

        #region SEQ_COMPLETE
        /// <summary>
        /// Appends one row per cycle to the daily CellInfo_yyyyMMdd.csv in CellHistoryFolderPath,
        /// then marks the sequence result true. Pre is the aim point and post is the vision offset.
        /// Example: pre (10, 5) and post (0.5, -0.5) give a difference of (9.5, 5.5) and
        /// sqrt(120.5) ≈ 10.98 in the RMS column.
        /// </summary>
        private SequenceActionResult SaveResultData(SequenceContext context, string id,
           SequenceActionResult param)
        {
            WeldingCommon.Status.SetWorkingPosition(eWorkingPosition.SequenceResultDataProcessing);

            DataTable table = new DataTable("CellHistory");
            table.Columns.Add("time", typeof(string));
            table.Columns.Add("Cell Id", typeof(string));

            table.Columns.Add("Pre Compensation X", typeof(double));
            table.Columns.Add("Pre Compensation Y", typeof(double));

            table.Columns.Add("Post Compensation X", typeof(double));
            table.Columns.Add("Post Compensation Y", typeof(double));

            table.Columns.Add("(Pre - Post) X", typeof(double));
            table.Columns.Add("(Pre - Post) Y", typeof(double));

            table.Columns.Add("(Pre - Post) RMS", typeof(double));
            table.Columns.Add("Score", typeof(double));

            SystemParameter systemParameter = (context.Settings["SystemParameterILSOS"] as SystemParameter);
            var (preX, preY) = TargetObjectCenterPosition;
            var (postX, postY) = (_OffsetXfromModelFinder, _OffsetYfromModelFinder);
            var (dX, dY) = (preX - postX, preY - postY);
            table.Rows.Add(new object[] { DateTime.Now.ToString("HH:mm:ss"),
                                          WeldingCommon.Status.GetProcessingWeldingData().CellId,
                                          preX, preY,
                                          postX, postY,
                                          dX, dY,
                                          Math.Sqrt(dX * dX + dY * dY),
                                          GetPatternScore(_PatternInfo.PatternType)});
            var date = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string fileName = "CellInfo_" + date + ".csv";
            CSV_Manager.GetInstance().Save_DataTableToCsv(systemParameter.CellHistoryFolderPath, fileName, table);

            context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, true);
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Final step. If KEY_SEQUENCE_RESULT was never stored, TryGetValue leaves result false, so
        /// the failure alarm is raised. The Success flag is returned as the out param.
        /// </summary>
        private SequenceActionResult Complete(SequenceContext context, string id,
            SequenceActionResult param)
        {

            RestoreDeviceStatus();

            context.TryGetValue<bool>(ContextKey.KEY_SEQUENCE_RESULT, out var result);
            var outParam = new SeqAutoRunPrismaticScanner_OutParam()
            {
                Success = result,
            };
            if (!result)
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)AlarmItem.A203000_FailedToRunAutoSequence, true, true); //"Sequence Activity Failed.";
            }
            WeldingCommon.Status.SetWorkingPosition(eWorkingPosition.Finished);
            return SequenceAction.Ok(outParam);
        }

        #endregion

        #region InitVariable
        /// <summary>
        /// Uses the first FOV to get the pattern agent, the main patterns, the display and the
        /// camera. It takes the teaching canvas from the main page and resets page, step and offset
        /// state. It always returns true; a failure shows up as an exception instead.
        /// </summary>
        private bool InitSequenceVariable(SequenceContext context)
        {
            var fovInfo = VisionRecipeManager.GetFovInfos().FirstOrDefault();
            _PatternAgent = FovPatternAgentManager.GetAgent(fovInfo.ToSubSysInfo());
            _Patterns = _PatternAgent.GetMainPatterns(fovInfo);
            // Initial pattern chosen by VisionRecipeNo; DoVisionJob replaces it with the pattern
            // for the current page.
            _PatternInfo = _Patterns[_InitParam.VisionRecipeNo];
            _CameraDisplay = CameraDisplayManager.GetDisplay(fovInfo);
            _CameraAgent = CameraAgentManager.GetCameraAgent(fovInfo);

            _FieldScanParams = FieldScanParams.GetInstance();
            _RetryCount = 0;

            MainPage mainPage = CommonHelper.GetMainPage();
            _ScannerCanvasUserCtrl = mainPage.ScannerCanvasCtrlTeaching;
            
            _PageNo = 1;
            _CurrentWeldingStep = 0;
            _PreviousTotalWeldingStep = 0;
            _TotalWeldingStep = 0;
            _OffsetXfromModelFinder = 0d;
            _OffsetYfromModelFinder = 0d;

            _IsWeldingRetry = false;
            _FirstUpdateStep = true;
            return true;
        }
        #endregion

        #region Methods for EachProcess
        /// <summary>
        /// Takes the scanner, laser, PLC and light handles from the context; the PLC is cast to the
        /// prismatic-scanner controller that the bit and word enums below belong to.
        /// </summary>
        private void InitDev(SequenceContext context)
        {
            _Scanner = context.GetLaserScanner();
            _Laser = context.GetLaser();
            _PLC = context.GetPLC() as PLCControllerPrismaticScanner;

            _Light = context.GetLight();
        }

        /// <summary>
        /// Reports false if any of the scanner, laser or PLC is not activated; all three are
        /// checked and the light is not.
        /// </summary>
        private bool CheckDeviceReady(SequenceContext context)
        {
            var checkList = new List<string>
            {
                "Scanner",
                "Laser",
                "PLC",
            };

            var result = true;
            foreach (string dev in checkList)
            {
                if (context.Devices[dev].IsActivated == false)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Requires the interlock to pass and InitializeDeviceStatus to succeed; the latter always
        /// returns true.
        /// </summary>
        private bool CheckCondition(SequenceContext context)
        {
            if (CheckCondition_Interlock())
            {
                if (InitializeDeviceStatus(context))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies only when image acquisition is on. Every flattened object on every layer must be
        /// an Arc, Dot or Spline, because FindObjectsCenter only takes centres from those types.
        /// There must also be one pattern per layer, or two per layer when sub patterns are used.
        /// Example: 3 layers with sub patterns need at least 6 patterns.
        /// </summary>
        private bool CheckCondition_Interlock()
        {
            if (_SequenceSetting.UseImageAcquire)
            {
                // 현재 Recipe에 사용된 명령어 중 Arc|Dot|Spline 명령 이외의 것이 존재하는지.
                foreach (ICanvasLayer layer in _ScannerCanvasUserCtrl.Model.Layers)
                {
                    var objects = layer.Objects;

                    _UnpackDrawObject?.Clear();
                    _UnpackDrawObject = new List<IDrawObject>();
                    UnpackRecipes(objects);
                    for (int i = 0; i < _UnpackDrawObject.Count; i++)
                    {
                        if (!(_UnpackDrawObject[i] is Arc)
                            && !(_UnpackDrawObject[i] is Dot)
                            && !(_UnpackDrawObject[i] is Spline))
                        {
                            Log.E($"Object of Page{layer.No} is not Arc & Dot. If you use a Image Acquire, check Page{layer.No} objects");
                            return false;
                        }
                    }
                }


                int countOfPattern = _Patterns.Count();
                int countOfLayer = _ScannerCanvasUserCtrl.Model.Layers.Count();
                if (_SequenceSetting.UseSubPatternOnFailure)
                {
                    if (countOfPattern < countOfLayer * 2)
                    {
                        Log.E($"Can't Use SubPattern. Because of Sizes. Pattern Count : {countOfPattern}; Layer Count :{countOfLayer}");
                        return false;
                    }
                }
                else
                {
                    if (countOfPattern < countOfLayer)
                    {
                        Log.E($"Can't Use Pattern. Because of Sizes. Pattern Count : {countOfPattern}; Layer Count :{countOfLayer}");
                        return false;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Returns true with no device changes.
        /// </summary>
        private bool InitializeDeviceStatus(SequenceContext context)
        {

            return true;
        }

        /// <summary>
        /// Turns an image pixel position into a position relative to the image centre: it scales by
        /// CameraPixelSize / LensMagnification / 1000 and flips Y so that up is positive. Example:
        /// width 1000, pixel size 5, magnification 1 give a range of 5; X pixel 600 maps to 3 - 2.5
        /// = 0.5. The rotation uses theta 0, so cos is 1 and sin is 0 and the values pass through
        /// unchanged.
        /// </summary>
        private void TranslateImageToField(double imgPosX, double imgPosY,
            out double realPosX, out double realPosY)
        {
            var objImageSizeWidth = _FieldScanParams.GetimageSizeWidthChild();
            var objImageSizeHeight = _FieldScanParams.GetimageSizeHeightChild();

            double objPlcCMNowPosX = 0;
            double objPlcCMNowPosY = 0;

            //X용 현재 주사 크기
            var objCMScreenRangeX = objImageSizeWidth * _SystemParameter.CameraPixelSize /
                                             _SystemParameter.LensMagnification / 1000;

            //Y용 현재 주사 크기
            var objCMScreenRangeY = objImageSizeHeight * _SystemParameter.CameraPixelSize /
                                    _SystemParameter.LensMagnification / 1000;

            //현재 주사 범위에서 이미지 리턴된 좌표의 거리
            objPlcCMNowPosX = (imgPosX * _SystemParameter.CameraPixelSize /
                               _SystemParameter.LensMagnification / 1000) - (objCMScreenRangeX * 0.5);
            objPlcCMNowPosY = (objCMScreenRangeY * 0.5) - (imgPosY * _SystemParameter.CameraPixelSize /
                              _SystemParameter.LensMagnification / 1000);

            double theta = 0;

            realPosX = (objPlcCMNowPosX * Math.Cos(theta)) + (objPlcCMNowPosY * Math.Sin(theta));
            realPosY = (-objPlcCMNowPosX * Math.Sin(theta)) + (objPlcCMNowPosY * Math.Cos(theta));
        }

        /// <summary>
        /// Averages the key points of the current page's flattened objects: the centre for Arc and
        /// Spline, P1 for Dot; any other type is ignored. Example: arc centre (2, 4) and dot (4, 0)
        /// give (3, 2). An empty page gives (0, 0).
        /// </summary>
        private void FindObjectsCenter(out double x, out double y)
        {
            x = 0;
            y = 0;
            List<IDrawObject> objects = _ScannerCanvasUserCtrl.Model.Layers[_PageNo - 1].Objects;


            _UnpackDrawObject?.Clear();
            _UnpackDrawObject = new List<IDrawObject>();
            UnpackRecipes(objects);

            List<UnitPoint> AvgPoints = new List<UnitPoint>();

            for (int i = 0; i < _UnpackDrawObject.Count; i++)
            {
                if (_UnpackDrawObject[i] is Arc)
                {
                    Arc obj = (_UnpackDrawObject[i]) as Arc;
                    AvgPoints.Add(obj.Center);
                }
                else if (_UnpackDrawObject[i] is Dot)
                {
                    Dot obj = (_UnpackDrawObject[i]) as Dot;
                    AvgPoints.Add(obj.P1);
                }
                else
                {
                    Spline obj = (_UnpackDrawObject[i]) as Spline;
                    if (obj != null)
                    {
                        AvgPoints.Add(obj.Center);
                    }
                }
            }

            x = AvgPoints.Count > 0
                ? AvgPoints.Average(center => center.X) 
                : 0;
            y = AvgPoints.Count > 0
                ? AvgPoints.Average(center => center.Y) 
                : 0;
        }

        /// <summary>
        /// Flattens nested Groups depth-first into the static _UnpackDrawObject in draw order;
        /// callers must create a fresh list first. A null list is ignored.
        /// </summary>
        private static void UnpackRecipes(List<IDrawObject> recipes)
        {
            if (recipes == null)
                return;

            for (int i = 0; i < recipes.Count; ++i)
            {
                if (recipes[i] is Group)
                {
                    var objGroup = recipes[i] as Group;
                    List<IDrawObject> objects = objGroup.SubObjects;
                    UnpackRecipes(objects);
                }
                else
                {
                    _UnpackDrawObject.Add(recipes[i]);
                }
            }
        }

        /// <summary>
        /// Sets _PageNo to the given page.
        /// </summary>
        private void ChangeRecipes(short pageNo)
        {
            _PageNo = pageNo;
        }

        /// <summary>
        /// Returns true with no device changes.
        /// </summary>
        private bool RestoreDeviceStatus()
        {

            return true;
        }

        /// <summary>
        /// Drives every PC-side handshake output bit low; used before auto status is raised and
        /// again when the sequence stops.
        /// </summary>
        private void InitializePlcBits()
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_PAGE_CHANGE_COMPLETE, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_P_READY_REQ, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_P_BUSY, false);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_P_COMP_ACK, false);
        }

        /// <summary>
        /// Force-error handler: runs the common stop cleanup.
        /// </summary>
        private void OnForceError(SequenceContext arg1, string arg2)
        {
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnForceError", nameof(OnForceError));
        }

        /// <summary>
        /// Stop handler: runs the same cleanup as a forced error.
        /// </summary>
        private void OnStopped(SequenceContext obj)
        {
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnStopped", nameof(OnStopped));
        }

        /// <summary>
        /// Turns the laser off only when it reports ready, sets the equipment to IDLE, drops
        /// AUTO_STATUS and clears the handshake bits.
        /// </summary>
        private void OnSeqActionStop()
        {
            if (_Laser.GetLaserReady())
                _Laser.LaserOff();
            WeldingCommon.Status.SetStatus(eEqpStatus.IDLE);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, false);
            InitializePlcBits();
        }
        #endregion

        /// <summary>
        /// Reloads SystemParameter from the context, increments the today and total counts with a
        /// cap at uint.MaxValue, stamps the last product time and saves the parameters.
        /// </summary>
        private void UpdateProductCount(SequenceContext context)
        {
            _SystemParameter = WeldingCommon.Sequences.SequenceContextEx.GetSetting<SystemParameter>(context, "SystemParameterILSOS");
            _TodayProduct = _SystemParameter.TodayProductCount;
            _TotalProduct = _SystemParameter.TotalProductCount;

            if (_TodayProduct < uint.MaxValue)
            {
                ++_TodayProduct;
            }

            if (_TotalProduct < uint.MaxValue)
            {
                ++_TotalProduct;
            }

            _SystemParameter.TodayProductCount = _TodayProduct;
            _SystemParameter.TotalProductCount = _TotalProduct;
            _WeldEndTime = DateTime.Now;
            _SystemParameter.LastProductTime = _WeldEndTime;
            context.Settings.Save("SystemParameterILSOS", _SystemParameter, "SeqAutoRunPrismaticScanner_New");
        }

        /// <summary>
        /// Copies the cached counters, weld times and cell and lot ids into the shared processing
        /// data for display; it must run after UpdateProductCount so that the counts are current.
        /// </summary>
        private void UpdateProductInfoForView()
        {
            WeldingCommon.Status.GetProcessingWeldingData().TotalProduct = _TotalProduct;
            WeldingCommon.Status.GetProcessingWeldingData().TodayProduct = _TodayProduct;
            WeldingCommon.Status.GetProcessingWeldingData().WeldingStartTime = _WeldStartTime;
            WeldingCommon.Status.GetProcessingWeldingData().WeldingEndTime = _WeldEndTime;
            WeldingCommon.Status.GetProcessingWeldingData().WeldingSpanTimeMilliseconds =
                                                                    _WeldSpanTime.TotalMilliseconds.ToString();
            WeldingCommon.Status.GetProcessingWeldingData().LotId = _LotId;
            WeldingCommon.Status.GetProcessingWeldingData().CellId = _CellId;
        }

        /// <summary>
        /// Sets all four light channels to the same value; the light checks compare only channel 0.
        /// </summary>
        private void UpdateAutoLightValue(int value)
        {
            lightValues[0] = value;
            lightValues[1] = value;
            lightValues[2] = value;
            lightValues[3] = value;
        }
    }
}
