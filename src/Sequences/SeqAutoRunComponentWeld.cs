/*
 * Runs one automatic weld cycle as a chain of named steps. It handshakes with a PLC over bits and
 * a page word, can locate the cell with vision, uploads the weld list and welds. Builder registers
 * every step under its name constant and wires a main path, plus branches that skip the cell-info
 * and vision steps unless the system parameter's sequence type is Component. It also wires a loop
 * that, on a PLC page change request, switches page and goes back to repeat vision, upload and
 * welding. Sequence_Enter must run first, because it loads the system parameter and the device
 * handles that later steps use. Steps share state through instance fields and two SequenceContext
 * keys: the start time written once the start condition passes, and the success flag that Complete
 * turns into the output parameter and an alarm.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Aurora.Api;
using AuroraIO;
using AuroraLaser;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using Matrox.MatroxImagingLibrary;
using IxdaTec.Device;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Sequences;
using WeldingCommon.Settings;
using VisionCommon;
using static WeldingCommon.Status;

namespace IxdaTec.Sequences
{
    partial class SeqAutoRunComponentWeld
    {
        private static readonly Logger Log = new Logger("SeqAutoRunPrismaticScanner");

        /// <summary>
        /// Keys under which steps pass values through the SequenceContext. KEY_SEQUENCE_RESULT is
        /// written false by a failed start check or true by SaveResultData, and Complete reads it.
        /// </summary>
        private static class ContextKey
        {
            public const string KEY_SEQUENCE_RESULT = "KEY_SEQUENCE_RESULT_SeqAutoRunPrismaticScanner";
            public const string KEY_SEQUENCE_START_TIME = "KEY_SEQUENCE_START_TIME_SeqAutoRunPrismaticScanner";
        }

        /// <summary>
        /// Step ids: each string names one registered step, and the decision methods return these
        /// same strings to choose the next step, so a constant's text and the name a decision
        /// returns must stay identical.
        /// </summary>
        private const string SEQ_ENTER = "SEQ_ENTER";

        private const string SEQ_CHECK_INIT_CONDITION = "Check Init Condition";

        private const string SEQ_GET_PLC_WELD_READY_REQ_ON = "Get PLC Weld Ready Request On";

        private const string SEQ_CHECK_CELL_INFO_RECEIVE = "Check Cell Info Receive";

        private const string SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ = "Get Sequence Result (ReceiveCellInfo Seq)";
        private const string SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ = "Process (ReceiveCellInfo Seq)";
        private const string SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ = "Set Sequence Param (ReceiveCellInfo Seq)";

        private const string SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL = "Set PC Weld Ready Ack On With Cell";

        private const string SEQ_MEASURE_CELL_POSITION = "Measure Cell Position";

        private const string SEQ_SET_MIL_MODEL_FINDER_SEQ = "Set MIL Model Finder Seq"; 
        private const string SEQ_DO_ID_MIL_MODEL_FINDER_SEQ = "Process (MIL Model Finder Seq)";
        private const string SEQ_GET_MIL_MODEL_FINDER_SEQ = "Get MIL Model Finder Seq";

        private const string SEQ_GENERATE_WELDING_OBJECT = "Generate Welding Object";

        private const string SEQ_SET_PC_WELD_READY_ACK_OFF = "Set PC Weld Ready Ack Off";

        private const string SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ = "Set Params Upload Welding List Seq";
        private const string SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ = "Process (Upload Welding List Seq)";
        private const string SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ = "Get Result Upload Welding List Seq";

        private const string SEQ_GET_PLC_WELD_READY_REQ_OFF = "Get PLC Weld Ready Request Off";

        private const string SEQ_WAIT_WELDING_START = "Wait Welding Start";

        private const string SEQ_EXECUTE_WELDING = "Execute Welding";

        private const string SEQ_CHECK_VISION_COMPENSATION_USE = "Check Vision Compensation Use";

        private const string SEQ_CHECK_PLC_WELDING_COMPLETE = "Check Rewelding Request";

        private const string SEQ_SET_PC_WELD_COMPLETE_ON = "Set PC Weld Complete On";

        private const string SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_END = "Set PC Weld Complete Off With End";
        private const string SEQ_GET_PLC_WELD_COMPLETE_ACK_OFF = "Set PLC Weld Complete Ack Off";

        private const string SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_RETRY = "Set PC Weld Complete Off With Retry";
        private const string SEQ_SET_PC_PAGE_CHANGE_COMPLETE_ON = "Set PC Page Change Complete On";
        private const string SEQ_GET_PLC_PAGE_REQ_OFF = "Get PLC Page Request Off";
        private const string SEQ_SET_PC_PAGE_CHANGE_COMPLETE_OFF = "Set PC Page Change Complete Off";

        private const string SEQ_SAVE_RESULT_DATA = "Save Result Data";

        private const string SEQ_COMPLETE = "SEQ_COMPLETE";

        private const int PLC_TIMEOUT = 60;

        /// <summary>
        /// Value RetryUntilSuccess returns when its wait window runs out; the handshake waits
        /// detect a timeout only by comparing against this number.
        /// </summary>
        private const int RESULT_CANCELED_BY_TIMEOUT = -4000;

        private AuroraLaserScanner.Scanner _Scanner;
        private AuroraLaser.Laser _Laser;
        private PLCControllerPrismaticScanner _PLC;
        private IODevice _IO;

        private FovRecipe _FovRecipe;
        private CameraAgentBase _CameraAgent;
        private ICameraDisplay _CameraDisplay;
        private CamConfig _CamConfig;
        private int _Radius_Pixel;

        private MIL_ID _GrabImage = MIL.M_NULL;

        private SystemParameter _SystemParameter;

        private ScannerCanvasUserCtrl _ScannerCanvasUserCtrl;
        private List<IDrawObject> _SelectedDrawObjectList;

        private SeqAutoRunPrismaticScanner_InitParam _InitParam;

        private uint _TodayProduct; // 오늘 생산 수량
        private uint _TotalProduct; // 전체 생산 수량

        private DateTime _AutoRunStartTime;
        private DateTime _WeldStartTime;
        private DateTime _WeldEndTime;
        private TimeSpan _WeldSpanTime;
        private TimeSpan _InterfaceSpanTime;

        private DateTime _InterfaceStartTime;

        /// <summary>
        /// Lot and cell ids that UpdateProductInfoForView copies to the view; they read "N/A" until
        /// something assigns them.
        /// </summary>
        private string _LotId = "N/A";
        private string _CellId = "N/A";

        /// <summary>
        /// Wait window for each RetryUntilSuccess handshake, multiplied by 1000 at every call site,
        /// giving 10 * 1000 = 10000.
        /// </summary>
        const int timeoutSeconds = 10;

        /// <summary>
        /// Registers each step, then wires the flows: the first Flows call is the full Component
        /// path, and the later calls add the extra edges that the decisions use. Each name a
        /// decision returns has a matching edge from that decision here, so a new branch needs both
        /// a return value and a Flows edge.
        /// </summary>
        public SequenceBuilder Builder()
        {
            SequenceBuilder builder = new SequenceBuilder(1000, true, LogLevel.Info);

            builder.AddAction(SEQ_ENTER, Sequence_Enter);
            builder.AddDecision(SEQ_CHECK_INIT_CONDITION, CheckInitCondition);
            builder.AddAction(SEQ_GET_PLC_WELD_READY_REQ_ON, GetPlcWeldReadyReqOn);
            builder.AddDecision(SEQ_CHECK_CELL_INFO_RECEIVE, CheckCellInfoReceive);
            // Each subsequence sits between a Set step, whose Ok result carries the subsequence's
            // init parameter, and a Get step that reads the subsequence output from param.
            builder.AddAction(SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ, SetReceiveCellInfo_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ, SequenceManager.GetSeqBuilder_SeqReceiveCellInfo());
            builder.AddAction(SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ, GetReceiveCellInfo_SeqResult);
            builder.AddAction(SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL, SetPcWeldReadyAckOnWithCell);
            builder.AddAction(SEQ_GET_PLC_WELD_READY_REQ_OFF, GetPlcWeldReadyReqOff);
            builder.AddDecision(SEQ_CHECK_VISION_COMPENSATION_USE, CheckVisionCompensationUse);
            builder.AddAction(SEQ_MEASURE_CELL_POSITION, MeasureCellPosition);
            builder.AddAction(SEQ_SET_MIL_MODEL_FINDER_SEQ, SetMilModelFinder_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_MIL_MODEL_FINDER_SEQ, SequenceManager.GetSeqBuilder_SeqScoutFlyingVision());
            builder.AddAction(SEQ_GET_MIL_MODEL_FINDER_SEQ, GetMilModelFinder_SeqResult);
            builder.AddAction(SEQ_GENERATE_WELDING_OBJECT, GenerateWeldingObject);
            builder.AddAction(SEQ_SET_PC_WELD_READY_ACK_OFF, SetPcWeldReadyAckOff);
            builder.AddAction(SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ, SetUploadWeldingList_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ, WeldingCommon.Sequences.CommonSequenceManager.GetSeqBuilder_SeqUploadWeldingList());
            builder.AddAction(SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ, GetUploadWeldingList_SeqResult);
            builder.AddAction(SEQ_WAIT_WELDING_START, WaitWeldingStart);
            builder.AddAction(SEQ_EXECUTE_WELDING, ExecuteWelding);
            builder.AddAction(SEQ_SET_PC_WELD_COMPLETE_ON, SetPcWeldCompleteOn);
            builder.AddDecision(SEQ_CHECK_PLC_WELDING_COMPLETE, SeqCheckPlcWeldingComplete);
            builder.AddAction(SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_END, SetPcWeldCompleteOffWithEnd);
            builder.AddAction(SEQ_GET_PLC_WELD_COMPLETE_ACK_OFF, GetPlcWeldCompleteAckOff);
            builder.AddAction(SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_RETRY, SetPcWeldCompleteOffWithRetry);
            builder.AddAction(SEQ_SET_PC_PAGE_CHANGE_COMPLETE_ON, SetPcPageChangeCompleteOn);
            builder.AddAction(SEQ_GET_PLC_PAGE_REQ_OFF, GetPlcPageReqOff);
            builder.AddAction(SEQ_SET_PC_PAGE_CHANGE_COMPLETE_OFF, SetPcPageChangeCompleteOff);
            builder.AddAction(SEQ_SAVE_RESULT_DATA, SaveResultData);
            builder.AddAction(SEQ_COMPLETE, Complete);
            
            // Main path: start check, wait for the PLC ready request, receive cell info,
            // acknowledge, locate the cell and build weld objects, upload the weld list, weld,
            // then the weld-complete handshake, result save and completion.
            builder.Flows(
              builder.Init
              > builder[SEQ_ENTER]
              > builder[SEQ_CHECK_INIT_CONDITION]
              > builder[SEQ_GET_PLC_WELD_READY_REQ_ON]
              > builder[SEQ_CHECK_CELL_INFO_RECEIVE]
              > builder[SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ]
              > builder[SEQ_DO_ID_RECEIVE_CELL_INFO_SEQ]
              > builder[SEQ_GET_PARAMS_RECEIVE_CELL_INFO_SEQ]
              > builder[SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL]
              > builder[SEQ_GET_PLC_WELD_READY_REQ_OFF]
              > builder[SEQ_CHECK_VISION_COMPENSATION_USE]
              > builder[SEQ_MEASURE_CELL_POSITION]
              > builder[SEQ_SET_MIL_MODEL_FINDER_SEQ]
              > builder[SEQ_DO_ID_MIL_MODEL_FINDER_SEQ]
              > builder[SEQ_GET_MIL_MODEL_FINDER_SEQ]
              > builder[SEQ_GENERATE_WELDING_OBJECT]
              > builder[SEQ_SET_PC_WELD_READY_ACK_OFF]
              > builder[SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ]
              > builder[SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ]
              > builder[SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ]
              > builder[SEQ_WAIT_WELDING_START]
              > builder[SEQ_EXECUTE_WELDING]
              > builder[SEQ_SET_PC_WELD_COMPLETE_ON]
              > builder[SEQ_CHECK_PLC_WELDING_COMPLETE]
              > builder[SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_END]
              > builder[SEQ_GET_PLC_WELD_COMPLETE_ACK_OFF]
              > builder[SEQ_SAVE_RESULT_DATA]
              > builder[SEQ_COMPLETE]
            );

            // A failed start condition jumps straight to SEQ_COMPLETE, which reports failure and
            // leads to Final.
            builder.Flows(
                builder[SEQ_CHECK_INIT_CONDITION]
                > builder[SEQ_COMPLETE]
                > builder.Final
            );

            // Non-Component types skip the cell-info subsequence and acknowledge the ready request
            // directly.
            builder.Flows(
                builder[SEQ_CHECK_CELL_INFO_RECEIVE]
                > builder[SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL]
                );

            // Non-Component types skip cell measurement, model finding and weld object generation.
            builder.Flows(
                builder[SEQ_CHECK_VISION_COMPENSATION_USE]
                > builder[SEQ_SET_PC_WELD_READY_ACK_OFF]
                );

            // Page change loop: the PC drops weld complete, switches page, finishes the page
            // handshake and re-enters at the vision decision. Every later step, including upload
            // and welding, then runs again for the new page, and this repeats as long as the PLC
            // answers with page change requests.
            builder.Flows(
                builder[SEQ_CHECK_PLC_WELDING_COMPLETE]
                > builder[SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_RETRY]
                > builder[SEQ_SET_PC_PAGE_CHANGE_COMPLETE_ON]
                > builder[SEQ_GET_PLC_PAGE_REQ_OFF]
                > builder[SEQ_SET_PC_PAGE_CHANGE_COMPLETE_OFF]
                > builder[SEQ_CHECK_VISION_COMPENSATION_USE]
                );

            // Stop and forced error both go through OnSeqActionStop.
            builder.OnStopped(OnStopped);
            builder.OnForceError(OnForceError);

            return builder;
        }

        /// <summary>
        /// Loads the init parameter and system parameter, caches the device handles and checks that
        /// the scanner and laser are activated. InitDev must run before CheckDeviceReady and every
        /// later step, since they all use the cached handles. If param.Param is not a
        /// SeqAutoRunPrismaticScanner_InitParam, the as cast leaves _InitParam null without an
        /// error.
        /// </summary>
        private SequenceActionResult Sequence_Enter(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I("SeqAutoRunPrismaticScanner Start", "Sequence_Enter");

            _InitParam = param.Param as SeqAutoRunPrismaticScanner_InitParam;

            // This settings key matches the one UpdateProductCount saves under, so the counts read
            // and written refer to the same record.
            _SystemParameter = context.GetSetting<WeldingCommon.Settings.SystemParameter>("SystemParameterILSOS");

            InitDev(context);

            // Check Activated
            if (!CheckDeviceReady(context))
            {
                // A device or variable failure raises its alarm and returns null instead of Ok,
                // the same failure return the other steps in this file use.
                AlarmManager.Alarm((int)AlarmItem.A203001_FailedToInitializeDevice, true, true);
                Log.E("The devices are not active.", nameof(Sequence_Enter));
                return null;
            }

            // Initialize
            if (!InitSequenceVariable(context))
            {
                AlarmManager.Alarm((int)AlarmItem.A203002_FailedToInitializeSequenceVariable, true, true);
                return null;
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Records the start time only when the condition passes. On failure it stores false as the
        /// result, so Complete also raises the run-failure alarm.
        /// </summary>
        private string CheckInitCondition(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            if (!CheckCondition(context))
            {
                AlarmManager.Alarm((int)AlarmItem.A203003_ConditionIsNotInStateToStartSequence, true, true);
                Log.E("Condition is not in state to start sequence.", nameof(CheckInitCondition));
                context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, false);

                return SEQ_COMPLETE;
            }
            else
            {
                context.PutValue(ContextKey.KEY_SEQUENCE_START_TIME, DateTime.Now);
                return SEQ_GET_PLC_WELD_READY_REQ_ON;
            }
        }

        /// <summary>
        /// Waits for the PLC to raise its weld ready request by reading the bit repeatedly, with no
        /// timeout and no pause between reads. It returns Ok even when the context is stopped, so
        /// reaching the next step does not prove the bit was on.
        /// </summary>
        private SequenceActionResult GetPlcWeldReadyReqOn(SequenceContext context, string id, SequenceActionResult param)
        {
            while (!context.Stopped)
            {
                // Item2 of the tuple ReadBit returns is the bit state, as used throughout this
                // file.
                if (_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_WELD_READY_REQ).Item2)
                {
                    Log.I($"PLC Weld Ready Request ON", nameof(GetPlcWeldReadyReqOn));
                    break;
                }
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Only Component types receive cell info; other types go straight to the acknowledge step.
        /// </summary>
        private string CheckCellInfoReceive( SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            if(_SystemParameter.SequenceType == eSequenceType.Component)
            {
                Log.I($"{SEQ_CHECK_CELL_INFO_RECEIVE}", nameof(CheckCellInfoReceive));
                return SEQ_SET_PARAMS_RECEIVE_CELL_INFO_SEQ;
            }
            else
            {
                Log.I($"Pass Cell Info Receive", nameof(CheckCellInfoReceive));
                return SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL;
            }
        }

        /// <summary>
        /// The Ok result hands a new default init parameter to the ReceiveCellInfo subsequence.
        /// </summary>
        private SequenceActionResult SetReceiveCellInfo_SeqParams(SequenceContext context, string id, SequenceActionResult param)
        {
            return SequenceAction.Ok(new SeqReceiveCellInfo_InitParam());
        }

        /// <summary>
        /// Reads the subsequence output and fails the step with null when it reports no success.
        /// </summary>
        private SequenceActionResult GetReceiveCellInfo_SeqResult(SequenceContext context, string id, SequenceActionResult param)
        {
            SeqReceiveCellInfo_OutParam seqResult = param.Param as SeqReceiveCellInfo_OutParam;

            if (!seqResult.Success)
            {
                return null;
            }

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Answers the PLC ready request by setting the PC ready ack bit in the B device area;
        /// GetPlcWeldReadyReqOff next waits for the PLC to drop its request.
        /// </summary>
        private SequenceActionResult SetPcWeldReadyAckOnWithCell(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK, true, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"{SEQ_SET_PC_WELD_READY_ACK_ON_WITH_CELL}", nameof(SetPcWeldReadyAckOnWithCell));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Second half of the ready handshake: retries until the PLC clears its request, and gives
        /// up with null once the 10000 window passed to RetryUntilSuccess runs out.
        /// </summary>
        private SequenceActionResult GetPlcWeldReadyReqOff(SequenceContext context, string id, SequenceActionResult param)
        {
            Func<bool> weldReadyRequestOff = () =>
            {
                return !_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_WELD_READY_REQ).Item2;
            };

            var weldReadyRequestOffResult = context.RetryUntilSuccess(weldReadyRequestOff, timeoutSeconds * 1000, 100);

            if (weldReadyRequestOffResult == RESULT_CANCELED_BY_TIMEOUT)
            {
                Log.FuncE("Get PLC Weld Ready Request OFF Timeout !", nameof(GetPlcWeldReadyReqOff));
                return null;
            }

            Log.I($"Get PLC Weld Ready Request Complete", nameof(GetPlcWeldReadyReqOff));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Uses the same sequence-type test as CheckCellInfoReceive. This decision is also the
        /// re-entry point of the page change loop, so vision runs again for each new page.
        /// </summary>
        private string CheckVisionCompensationUse(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            if (_SystemParameter.SequenceType == eSequenceType.Component)
            {
                Log.I($"Use Vision Compensation", nameof(CheckVisionCompensationUse));
                return SEQ_MEASURE_CELL_POSITION;
            }
            else
            {
                Log.I($"Unuse Vision Compensation", nameof(CheckVisionCompensationUse));
                return SEQ_SET_PC_WELD_READY_ACK_OFF;
            }
        }

        /// <summary>
        /// Takes a point of the first drawing object on the current page and jumps the scanner
        /// there in absolute coordinates. When the page has no recognised first object,
        /// FindFirstObjectCenter leaves (0, 0) and the scanner jumps to the origin.
        /// </summary>
        private SequenceActionResult MeasureCellPosition(SequenceContext context, string id, SequenceActionResult param)
        {
            double scannerX = 0.0;
            double scannerY = 0.0;

            FindFirstObjectCenter(out scannerX, out scannerY);

            Log.I($"Move Scanner - ScannerPosX : {scannerX},ScannerPosY : {scannerY} ", nameof(MeasureCellPosition));
            _Scanner.JumpAbs(scannerX, scannerY, AuroraLaserScanner.eFunctionType.Both);

            return SequenceAction.Ok();
        }

        /// <summary>
        /// The ack drops only after vision and weld object generation, or after their skip, closing
        /// the ready handshake before the weld list upload.
        /// </summary>
        private SequenceActionResult SetPcWeldReadyAckOff(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_READY_ACK, false, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"{SEQ_SET_PC_WELD_READY_ACK_OFF}", nameof(SetPcWeldReadyAckOff));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Tells the PLC that welding has finished; SeqCheckPlcWeldingComplete then waits for the
        /// PLC's answer.
        /// </summary>
        private SequenceActionResult SetPcWeldCompleteOn(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE, true, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"{SEQ_SET_PC_WELD_COMPLETE_ON}", nameof(SetPcWeldCompleteOn));

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Waits for either the weld complete ack or a page change request, then rereads both bits
        /// to choose the branch. The ack is tested first, so if both bits are on, the cycle ends
        /// rather than changing page. If both bits have dropped between the wait and the reread, it
        /// logs and returns null.
        /// </summary>
        private string SeqCheckPlcWeldingComplete(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            Func<bool> plcCompleteReady = () =>
            {
                return 
                    _PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_WELD_COMPLETE_ACK).Item2 ||
                    _PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_PAGE_CHANGE_REQ).Item2;
            };

            var plcCompleteResult = context.RetryUntilSuccess(plcCompleteReady, timeoutSeconds * 1000, 100);
            if (plcCompleteResult == RESULT_CANCELED_BY_TIMEOUT)
            {
                Log.FuncE("Get PLC Welding Complete or Page Change Request Timeout !", nameof(SeqCheckPlcWeldingComplete));
                return null;
            }

            if (_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_WELD_COMPLETE_ACK).Item2)
            {
                Log.I($"Get PLC Weld Complete Ack On", nameof(SeqCheckPlcWeldingComplete));
                return SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_END;
            }
            else if (_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_PAGE_CHANGE_REQ).Item2)
            {
                Log.I($"Get PLC Page Change Request On", nameof(SeqCheckPlcWeldingComplete));
                return SEQ_SET_PC_WELD_COMPLETE_OFF_WITH_RETRY;
            }
            else
            {
                Log.I($"Unexpected Situation.", nameof(SeqCheckPlcWeldingComplete));
                return null;
            }
        }

        /// <summary>
        /// Ending path: drops weld complete once the PLC has acked it; GetPlcWeldCompleteAckOff
        /// then waits for the ack to clear.
        /// </summary>
        private SequenceActionResult SetPcWeldCompleteOffWithEnd(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE, false, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"Set PC Weld Complete Off For End", nameof(SetPcWeldCompleteOffWithEnd));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Retries until the PLC clears its weld complete ack and fails with null on timeout; only
        /// after this does the cycle save its result.
        /// </summary>
        private SequenceActionResult GetPlcWeldCompleteAckOff(SequenceContext context, string id, SequenceActionResult param)
        {
            Func<bool> plcCompleteAckOffReady = () =>
            {
                return !_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_WELD_COMPLETE_ACK).Item2;
            };

            var plcCompleteAckOffResult = context.RetryUntilSuccess(plcCompleteAckOffReady, timeoutSeconds * 1000, 100);

            if (plcCompleteAckOffResult == RESULT_CANCELED_BY_TIMEOUT)
            {
                Log.FuncE("Get PLC Welding Complete ACK Off Timeout !", nameof(GetPlcWeldCompleteAckOff));
                return null;
            }

            Log.I($"Get PLC Weld Complete Ack Off", nameof(GetPlcWeldCompleteAckOff));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Page change path: drops weld complete so it can be raised again after the repeated weld.
        /// </summary>
        private SequenceActionResult SetPcWeldCompleteOffWithRetry(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE, false, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"Set PC Weld Complete On For Retry", nameof(SetPcWeldCompleteOffWithRetry));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Reads the page number word and switches to that page before raising page change
        /// complete, so the PLC never sees completion while the old page is still active. The
        /// number is used as read: page 2 makes FindFirstObjectCenter read layer index 1.
        /// </summary>
        private SequenceActionResult SetPcPageChangeCompleteOn(SequenceContext context, string id, SequenceActionResult param)
        {
            short pageToChange = _PLC.ReadWord(PLCControllerPrismaticScanner.eWordInput.PLC_PAGE_NO).Item2;
            ChangeRecipes(pageToChange);

            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_PAGE_CHANGE_COMPLETE, true, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"{SEQ_SET_PC_PAGE_CHANGE_COMPLETE_ON}", nameof(SetPcPageChangeCompleteOn));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Waits for the PLC to drop its page request before the PC clears its complete bit, and
        /// fails with null on timeout.
        /// </summary>
        private SequenceActionResult GetPlcPageReqOff(SequenceContext context, string id, SequenceActionResult param)
        {
            Func<bool> pageChangeRequestOff = () =>
            {
                return !_PLC.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_PAGE_CHANGE_REQ).Item2;
            };

            var pageRequestOffResult = context.RetryUntilSuccess(pageChangeRequestOff, timeoutSeconds * 1000, 100);

            if (pageRequestOffResult == RESULT_CANCELED_BY_TIMEOUT)
            {
                Log.FuncE("Get PLC Page Change Request Off Timeout !", nameof(GetPlcPageReqOff));
                return null;
            }

            Log.I($"Get PLC Page Change Request Off", nameof(GetPlcPageReqOff));
            return SequenceAction.Ok();
        }

        private SequenceActionResult SetPcPageChangeCompleteOff(SequenceContext context, string id, SequenceActionResult param)
        {
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_PAGE_CHANGE_COMPLETE, false, AuroraPLC.PLCBase.ePLCDevice.B, true);
            Log.I($"{SEQ_SET_PC_PAGE_CHANGE_COMPLETE_OFF}", nameof(SetPcPageChangeCompleteOff));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Reached only at the end of the normal path, so true here means every step from the start
        /// check through the ack-off handshake returned Ok.
        /// </summary>
        private SequenceActionResult SaveResultData(SequenceContext context, string id, SequenceActionResult param)
        {
            context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, true);
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Final step for both a finished cycle and a failed start. RestoreDeviceStatus runs first,
        /// then the stored result becomes the output, and a false result also raises the
        /// run-failure alarm. The working position is reset to None before returning.
        /// </summary>
        private SequenceActionResult Complete(SequenceContext context, string id, SequenceActionResult param)
        {
            RestoreDeviceStatus();

            context.TryGetValue(ContextKey.KEY_SEQUENCE_RESULT, out bool result);

            SeqAutoRunPrismaticScanner_OutParam retvalSeq = new SeqAutoRunPrismaticScanner_OutParam()
            {
                Success = result,
            };

            if (!result)
            {
                AlarmManager.Alarm((int)AlarmItem.A203000_FailedToRunAutoSequence, true, true);
            }

            SetWorkingPosition(eWorkingPosition.None);

            return SequenceAction.Ok(retvalSeq);
        }

        /// <summary>
        /// Takes the scanner canvas from the main page's teaching control, whose layers hold the
        /// objects FindFirstObjectCenter reads, and starts on page 1.
        /// </summary>
        private bool InitSequenceVariable(SequenceContext context)
        {
            _ScannerCanvasUserCtrl = WeldingCommon.Utils.CommonHelper.GetMainPage().ScannerCanvasCtrlTeaching;
            _PageNo = 1;
            return true;
        }

        private void InitDev(SequenceContext context)
        {
            _Scanner = context.GetLaserScanner();
            _Laser = context.GetLaser();
            _PLC = context.GetPLC() as PLCControllerPrismaticScanner;
            _IO = context.GetIOUnit();
        }

        /// <summary>
        /// Checks every listed device without stopping early, and any inactive one makes the result
        /// false. Only the scanner and laser are listed; the PLC and IO unit are not checked here.
        /// </summary>
        private bool CheckDeviceReady(SequenceContext context)
        {
            List<string> deviceList = new List<string>()
            {
                "Scanner",
                "Laser",
            };

            bool result = true;
            foreach (string name in deviceList)
            {
                if (!context.Devices[name].IsActivated)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// The interlock is checked before device status initialization, and the nesting means
        /// initialization runs only when the interlock passes.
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

        private bool CheckCondition_Interlock()
        {
            return true;
        }

        private bool InitializeDeviceStatus(SequenceContext context)
        {
            return true;
        }

        /// <summary>
        /// Picks a point of the first object on the current page: the centre for arcs and splines,
        /// P1 for dots and the midpoint for lines. For example, P1 (0, 0) and P2 (10, 4) give (5,
        /// 2). Any other type, or a null object, matches no case and leaves (0, 0). _PageNo must
        /// lie between 1 and the layer count, since the layer index is _PageNo - 1.
        /// </summary>
        private void FindFirstObjectCenter(out double x, out double y)
        {
            x = 0.0;
            y = 0.0;
            switch (FirstObject(_ScannerCanvasUserCtrl.Model.Layers[_PageNo - 1].Objects))
            {
                case Arc arc: (x, y) = (arc.Center.X, arc.Center.Y); break;
                case Dot dot: (x, y) = (dot.P1.X, dot.P1.Y); break;
                case Spline spline: (x, y) = (spline.Center.X, spline.Center.Y); break;
                case Line line: (x, y) = ((line.P1.X + line.P2.X) / 2, (line.P1.Y + line.P2.Y) / 2); break;
            }
        }

        /// <summary>
        /// Only the current page changes here, and FindFirstObjectCenter reads it on the next
        /// measurement.
        /// </summary>
        private void ChangeRecipes(short pageNo)
        {
            _PageNo = pageNo;
        }

        private bool RestoreDeviceStatus()
        {
            return true;
        }

        private void OnForceError(SequenceContext arg1, string arg2)
        {
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnForceError", nameof(OnForceError));
        }

        private void OnStopped(SequenceContext obj)
        {
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnStopped", nameof(OnStopped));
        }

        private void OnSeqActionStop()
        {
        }

        /// <summary>
        /// Reads both counts from the system parameter and adds one to each unless it is already at
        /// uint.MaxValue. At the limit, 4294967295 stays 4294967295 instead of wrapping to 0. It
        /// then writes them back and saves under the same key Sequence_Enter loaded from, and the
        /// fields keep the new values for UpdateProductInfoForView.
        /// </summary>
        private void UpdateProductCount(SequenceContext context)
        {
            _TodayProduct = _SystemParameter.TodayProductCount;
            _TotalProduct = _SystemParameter.TotalProductCount;

            if (_TodayProduct < uint.MaxValue)
                _TodayProduct++;
            if (_TotalProduct < uint.MaxValue)
                _TotalProduct++;

            _SystemParameter.TodayProductCount = _TodayProduct;
            _SystemParameter.TotalProductCount = _TotalProduct;

            context.Settings.Save("SystemParameterILSOS", _SystemParameter, "SeqAutoRunLHS_New");
        }

        /// <summary>
        /// Copies counts, weld times and ids from the fields into the object
        /// GetProcessingWeldingData returns, so they must be updated before this runs. The span is
        /// stored as a millisecond string, so 1.5 s becomes "1500".
        /// </summary>
        private void UpdateProductInfoForView()
        {
            GetProcessingWeldingData().TotalProduct = _TotalProduct;
            GetProcessingWeldingData().TodayProduct = _TodayProduct;
            GetProcessingWeldingData().WeldingStartTime = _WeldStartTime;
            GetProcessingWeldingData().WeldingEndTime = _WeldEndTime;
            GetProcessingWeldingData().WeldingSpanTimeMilliseconds = _WeldSpanTime.TotalMilliseconds.ToString();
            GetProcessingWeldingData().LotId = _LotId;
            GetProcessingWeldingData().CellId = _CellId;
        }
    }
}
