/*
 * Runs one automatic welding cycle over two pages, anode then cathode, as a graph of sequence
 * nodes built in Builder. For each page it waits for the PLC's page change request, reads and
 * echoes the page number, and picks that page's canvas layer. It uploads the layer to the scanner
 * through a subsequence, raises the side's ready and busy bits, fires the scanner list with both
 * laser gate outputs on, then reports completion. After page 2 it saves the scanner record, clears
 * the handshake bits and updates the production counters. Sequence_Enter must run first, because
 * it assigns the init param and the device handles that every later node and both stop handlers
 * use; plcPageNo and _CurrentPageNo carry the page between nodes.
 */
using Aurora;
using Aurora.Api;
using Aurora.Api.Manager;
using Aurora.View;
using AuroraIO;
using AuroraIO.AJINEXTEK.AjinIO;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using IxdaTec.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WeldingCommon;
using WeldingCommon.Sequences;
using WeldingCommon.Settings;
using WeldingCommon.Utils;
using static IxdaTec.Device.PLCControllerPrismaticScanner;
using static WeldingCommon.Sequences.CommonSequenceManager;
using static WeldingCommon.Sequences.SeqTeachingRun_InitParam;
using static WeldingCommon.Settings.SystemParameter;
using static WeldingCommon.Utils.CommonHelper;

namespace BraneVio.Sequences
{
    /// <summary>
    /// TDC 용접기 AutoRun 시퀀스 - 2페이지(Anode/Cathode) 분리 용접
    /// </summary>
    internal class SeqAutoRunTDC
    {
        private static readonly Logger Log = new Logger(nameof(SeqAutoRunTDC));
        private static readonly IAuroraEnvironment aurora;

        public IAuroraEnvironment AuroraEnv { get; set; }

        #region ▶ Sequence Name & Sequencing Order

        /// <summary>
        /// Each constant is both the node id registered in Builder and the value a decision method
        /// returns to choose its next node, so changing one here changes the graph and the branch
        /// targets together.
        /// </summary>
        private const string SEQ_ENTER = "[SeqAutoRunTDC] SEQ_ENTER";
        private const string SEQ_CHECK_INIT_CONDITION = "[SeqAutoRunTDC] Check Init Condition";
        private const string SEQ_CHECK_PAGENO = "[SeqAutoRunTDC] CHECK PageNo";
        private const string SEQ_CHECK_PAGENO_COMPLETE = "[SeqAutoRunTDC] CHECK PageNo Complete";
        private const string SEQ_CHECK_WELDING_START_READ_BIT = "[SeqAutoRunTDC] Check Welding Start ReadBit";
        private const string SEQ_WAIT_WELDING_START = "[SeqAutoRunTDC] Wait Welding Start";
        private const string SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ = "[SeqAutoRunTDC] Set Sequence Param (UploadWeldingList Seq)";
        private const string SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ = "[SeqAutoRunTDC] Process (UploadWeldingList Seq)";
        private const string SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ = "[SeqAutoRunTDC] Get Sequence Result (UploadWeldingList Seq)";
        private const string SEQ_EXECUTE_WELDING = "[SeqAutoRunTDC] Execute Welding";
        private const string SEQ_CHECK_CYCLE_STOP = "[SeqAutoRunTDC] Check Cycle Stop";
        private const string SEQ_SAVE_RESULT_DATA = "[SeqAutoRunTDC] Save Result Data";
        private const string SEQ_WRITE_COMPLETION_PLC_BIT = "[SeqAutoRunTDC] Write Completion PLC Bit";
        private const string SEQ_COMPLETE = "[SeqAutoRunTDC] SEQ_COMPLETE";

        #endregion ▶ Sequence Name & Sequencing Order

        #region ▶ Sequence Context: Device Setting

        /// <summary>
        /// These device handles stay null until InitDev runs from Sequence_Enter; every later node
        /// and the stop handlers use them directly.
        /// </summary>
        private Scanner _Scanner;
        private PLCControllerPrismaticScanner _PLC;
        private IODevice _IO;
        private SystemParameter _SystemParameter;
        private IRecipeManager _RecipeManager;
        private ScannerCanvasUserCtrl _ScannerCanvasUserCtrl;

        /// <summary>
        /// Assigned from the entry node's param in Sequence_Enter; InitSequenceVariable and
        /// SetUploadWeldingList_SeqParams read its flags, so it must be set before either of them
        /// runs.
        /// </summary>
        private SeqTeachingRun_InitParam _InitParam = null;

        #endregion ▶ Sequence Context: Device Setting

        #region ▶ Sequence Context: Local Variable

        /// <summary>
        /// The value is in seconds, since the waits compare TotalSeconds against it; on expiry they
        /// only log a warning and restart the timer, and they keep waiting.
        /// </summary>
        private const int PLC_TIMEOUT = 60;
        /// <summary>
        /// Set to List1 in InitSequenceVariable; the upload subsequence fills this list number and
        /// ExecuteWelding runs the same one, so the two always agree.
        /// </summary>
        private eListNo _WeldingScannerListNo;
        /// <summary>
        /// SetUploadWeldingList_SeqParams replaces this for each page with the objects of the layer
        /// indexed by _CurrentPageNo.
        /// </summary>
        private List<IDrawObject> _SelectedObjectList;
        /// <summary>
        /// Static, so it is shared by every instance; ExecuteWelding reuses it for several timings
        /// in turn and logs each one right after setting it.
        /// </summary>
        private static TimeSpan _WeldingSpanTime;
        /// <summary>
        /// Derived as plcPageNo - 1, so PLC page 1 selects layer 0 and page 2 selects layer 1.
        /// </summary>
        private int _CurrentPageNo = 0;      // 0-based 페이지 인덱스
        private int _CenterBeamPower = 0;
        private int _RingBeamPower = 0;
        private int _CenterRingRatio = 0;

        #endregion ▶ Sequence Context: Local Variable


        /// <summary>
        /// Registers each node under its id constant, then links the nodes with Flows; decision
        /// nodes may only move to targets linked from them here.
        /// </summary>
        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(100000, true, LogLevel.Normal);

            builder.AddAction(SEQ_ENTER, Sequence_Enter);
            builder.AddDecision(SEQ_CHECK_INIT_CONDITION, CheckInitCondition);
            builder.AddAction(SEQ_CHECK_PAGENO, CheckPageNo);
            builder.AddAction(SEQ_CHECK_PAGENO_COMPLETE, CheckPageNoComp);
            builder.AddAction(SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ, SetUploadWeldingList_SeqParams);
            builder.AddSubsequence(SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ, GetSeqBuilder_SeqUploadWeldingList());
            builder.AddAction(SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ, GetUploadWeldingList_SeqResult);
            builder.AddAction(SEQ_CHECK_WELDING_START_READ_BIT, WeldingStartReadBit);
            builder.AddAction(SEQ_WAIT_WELDING_START, WaitWeldingStart);
            builder.AddAction(SEQ_EXECUTE_WELDING, ExecuteWelding);
            builder.AddDecision(SEQ_CHECK_CYCLE_STOP, CheckCycleStop);
            builder.AddAction(SEQ_SAVE_RESULT_DATA, SaveResultData);
            builder.AddAction(SEQ_WRITE_COMPLETION_PLC_BIT, WriteCompletionPLCBit);
            builder.AddAction(SEQ_COMPLETE, Complete);

            // Main path: enter, init check, then per page read the page number, upload that page's
            // layer, handshake with the PLC, weld, and decide; only after page 2 does it go on to
            // save, clear bits and complete.
            builder.Flows(
                builder.Init > builder[SEQ_ENTER] >
                builder[SEQ_CHECK_INIT_CONDITION] > builder[SEQ_CHECK_PAGENO] >
                builder[SEQ_CHECK_PAGENO_COMPLETE] >
                builder[SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ] > builder[SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ] >
                builder[SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ] >
                builder[SEQ_CHECK_WELDING_START_READ_BIT] > builder[SEQ_WAIT_WELDING_START] > builder[SEQ_EXECUTE_WELDING] >
                builder[SEQ_CHECK_CYCLE_STOP] > builder[SEQ_SAVE_RESULT_DATA] > builder[SEQ_WRITE_COMPLETION_PLC_BIT] > builder[SEQ_COMPLETE] > builder.Final
            );
            // Loop edge taken when CheckCycleStop returns SEQ_CHECK_PAGENO, so after page 1 the
            // sequence waits for the next page change request instead of finishing.
            builder.Flows(builder[SEQ_CHECK_CYCLE_STOP] > builder[SEQ_CHECK_PAGENO]);
            // Route from the init check straight to Complete; on this route SaveResultData never
            // runs, so Complete finds no true result and reports failure.
            builder.Flows(builder[SEQ_CHECK_INIT_CONDITION] > builder[SEQ_COMPLETE] > builder.Final);

            // Both handlers end in OnSeqActionStop, so a stop and a forced error leave the PLC
            // outputs, the laser gate outputs and the scanner in the same reset state.
            builder.OnStopped(OnStopped);
            builder.OnForceError(OnForceError);
            builder.Draw("SeqAutoRunTDC.pdf");

            return builder;
        }


        /// <summary>
        /// Must run after _InitParam is assigned, since it reads IsObjectSelectAll; the object list
        /// chosen here is only a starting value that SetUploadWeldingList_SeqParams overwrites for
        /// each page.
        /// </summary>
        private bool InitSequenceVariable(SequenceContext context)
        {
            Log.I($"[InitSequenceVariable] 노드 Start", nameof(InitSequenceVariable));

            var main = WeldingCommon.Utils.CommonHelper.GetMainPage();

            _ScannerCanvasUserCtrl = main.ScannerCanvasCtrlTeaching;
            _WeldingScannerListNo = eListNo.List1;

            // With select-all set, the whole active layer is taken; otherwise only the objects
            // currently selected on the teaching canvas are used.
            if (_InitParam.IsObjectSelectAll)
            {
                _SelectedObjectList = _ScannerCanvasUserCtrl.Model.ActiveLayer.Objects;
            }
            else
            {
                _SelectedObjectList = _ScannerCanvasUserCtrl.Canvas.Model.SelectedObjects;
            }

            Log.I($"[InitSequenceVariable] 노드 End", nameof(InitSequenceVariable));

            return true;
        }

        /// <summary>
        /// Raw 1-based page number from the PLC's page word; it picks the anode (1) or P-side (2)
        /// handshake bits and decides whether the cycle loops or finishes.
        /// </summary>
        private short plcPageNo = 0;
        /// <summary>
        /// Holds the readings taken in CheckPageNoComp; it is recreated on each call, so indexes 0
        /// to 2 always refer to the current page.
        /// </summary>
        private List<short> plcPageNoList = new List<short>();
        /// <summary>
        /// Milliseconds to wait between switching both laser gate outputs on and starting the
        /// scanner list.
        /// </summary>
        private int laserEmissionGateDelayMs = 15;

        /// <summary>
        /// The "as" cast yields null if the "SystemParameterILSOS" entry is of another type;
        /// Complete uses this object for the production counters.
        /// </summary>
        public SeqAutoRunTDC()
        {
            _SystemParameter = Aurora.ApplicationExt.AuroraEnv(Application.Current).SettingEntry["SystemParameterILSOS"] as SystemParameter;
        }

        #region ▶ Common Logic

        /// <summary>
        /// Entry node: takes the init param from the incoming result, stamps the start time on the
        /// welding data, resolves the devices, then raises both auto-status bits; InitDev has to
        /// come before the PLC writes because it is what assigns _PLC.
        /// </summary>
        private SequenceActionResult Sequence_Enter(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[Sequence_Enter] 시퀀스 진입 - 레시피 초기화 및 장비 연결", nameof(Sequence_Enter));

            MessageUtil.ShowToast(nameof(Sequence_Enter), null);

            //Recipe Object Selection            
            int selectedRecipeID = Aurora.ApplicationExt.AuroraEnv(Application.Current).RecipeManager.ActivatedRecipe().Id;
            string recipeTitle = RecipeHelper.SearchRecipeItem(selectedRecipeID);
            // Must come before InitSequenceVariable, which dereferences _InitParam.
            _InitParam = param.Param as SeqTeachingRun_InitParam;

            Status.GetProcessingWeldingData().AutoRunStartTime = DateTime.Now;
            Status.GetProcessingWeldingData().Clear();

            Log.I($"[Sequence_Enter] 레시피 [{selectedRecipeID}], {recipeTitle.ToString()} 활성화, 장비 초기화 완료", nameof(Sequence_Enter));

            InitSequenceVariable(context); // Sequence 사용 변수 초기화
            InitDev(context); // LBAD사용 Dev Init

            // Both the anode-side and the P-side auto status go on here; OnSeqActionStop turns
            // them off, but RestoreDeviceStatus leaves them on between cycles.
            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS, true);
            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS_P, true);

            Log.I($"[Sequence_Enter] 장비 초기화 완료", nameof(Sequence_Enter));

            System.Threading.Thread.Sleep(5);

            Log.I($"[Sequence_Enter] 완료 → CheckInitCondition 이동", nameof(Sequence_Enter));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Decision node whose return value is the id of the next node; it sets the working
        /// position and returns SEQ_CHECK_PAGENO.
        /// </summary>
        private string CheckInitCondition(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            Log.I($"[CheckInitCondition] 초기 조건 확인 중", nameof(CheckInitCondition));

            Status.SetWorkingPosition(eWorkingPosition.AutoRunReady);

            System.Threading.Thread.Sleep(5);

            Log.I($"[CheckInitCondition] 조건 확인 완료 → CheckPageNo 이동", nameof(CheckInitCondition));
            return SEQ_CHECK_PAGENO;
        }

        /// <summary>
        /// Polls PLC_PAGE_CHANGE_REQ every 10 ms until it is on or the context is stopped; a stop
        /// or a null _PLC returns null instead of Ok.
        /// </summary>
        private SequenceActionResult CheckPageNo(SequenceContext context, string id, SequenceActionResult param)
        {
            //PageNo
            Log.I($"[CheckPageNo] PLC_PAGE_CHANGE_REQ 신호 대기 중...", nameof(CheckPageNo));
            Status.SetWorkingPosition(eWorkingPosition.ReadCellData);
            DateTime startTime = DateTime.Now;

            // This wait is also where page 2 starts, reached again from CheckCycleStop after page
            // 1 is welded.
            while (!context.Stopped)
            {
                // _PLC가 null이면 영원히 대기하는 현상(무한 루프) 방지
                if (_PLC == null)
                {
                    Log.E("[CheckPageNo] _PLC instance is null! Handshake cannot proceed.", nameof(CheckPageNo));
                    return null;
                }

                // ReadBit returns a tuple, and only its bool Item2 is tested here.
                if (_PLC.ReadBit(eBitInput.PLC_PAGE_CHANGE_REQ).Item2)
                {
                    Log.I($"---> [CheckPageNo] Check OK -> PLC_PAGE_CHANGE_REQ : ON", nameof(CheckPageNo));
                    break;
                }

                // With PLC_TIMEOUT at 60 the warning appears at about 60 s, 120 s and so on, while
                // the wait itself continues.
                if ((DateTime.Now - startTime).TotalSeconds > PLC_TIMEOUT)
                {
                    Log.W($"[CheckPageNo] Waiting for PLC_PAGE_CHANGE_REQ -> TIMEOUT...", nameof(CheckPageNo));
                    startTime = DateTime.Now;
                }

                Thread.Sleep(10);
            }

            // Tells a loop exit caused by a stop apart from one caused by break.
            if (context.Stopped) return null;

            Log.I($"[CheckPageNo] PLC_PAGE_CHANGE_REQ ON 감지 → CheckPageNoComp 이동", nameof(CheckPageNo));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Reads the PLC page word three times, 200 ms apart, and refreshes the cell and lot ids on
        /// each pass. It then echoes the page back to the PLC and publishes the 0-based index.
        /// </summary>
        private SequenceActionResult CheckPageNoComp(SequenceContext context, string id, SequenceActionResult param)
        {
            // PLC Page 번호 읽기 (최대 3회 연속 유효해야 통과)
            Log.I($"[CheckPageNoComp] PLC 페이지 번호 읽기 시작 (3회 연속 검증)", nameof(CheckPageNoComp));
            Status.SetWorkingPosition(eWorkingPosition.ReadCellData);

            int listCnt = 0;
            // A new list on each call, so plcPageNoList[listCnt] indexes only this call's
            // readings.
            plcPageNoList = new List<short>();

            while (!context.Stopped)
            {
                plcPageNoList.Add(_PLC.ReadWord(eWordInput.PLC_PAGE_NO).Item2);
                // plcPageNo always holds the latest reading; after the third pass it is the value
                // that is validated and used.
                plcPageNo = plcPageNoList[listCnt];
                listCnt++;

                // Example: a reading of 2 gives _CurrentPageNo 1, the second canvas layer.
                _CurrentPageNo = plcPageNo - 1; // 0-based 변환

                // The 200 ms pause comes before the cell and lot ids are read, so the three passes
                // take at least 600 ms.
                Thread.Sleep(200);
                string cellId = _PLC.CellId();
                string lotId = _PLC.LotId();
                Status.GetProcessingWeldingData().CellId = cellId;
                Status.GetProcessingWeldingData().LotId = lotId;

                Log.I($"[CheckPageNoComp]페이지 확인 [{listCnt}/3] - PLC_Page: [{plcPageNo}], PC_Index: [{_CurrentPageNo}], CellId: [{cellId}], LotId: [{lotId}]", nameof(CheckPageNoComp));

                // Only the third reading is range-checked; the first two only appear in the list
                // log below. Valid pages are 1 and 2; anything else, such as 0 or 3, shows an
                // error toast, pauses 3 s and returns null.
                if (listCnt > 2)
                {
                    // 3개의 값을 모두 모았을 때 만 에러검사 및 검증을 실행합니다.
                    if (plcPageNo > 2 || plcPageNo < 1)
                    {
                        Log.E($"[CheckPageNoComp] Invalid PageNo received: {plcPageNo}", nameof(CheckPageNoComp));
                        MessageUtil.ShowErrorToast($"ReadWord -> {plcPageNo}", null);
                        Thread.Sleep(3000);
                        return null;
                    }

                    Log.E($"[CheckPageNoComp] List {plcPageNoList[0]}/{plcPageNoList[1]}/{plcPageNoList[2]}", nameof(CheckPageNoComp));
                    break;
                }
            }

            Thread.Sleep(5);
            // Echoes the accepted page number to the PLC's PC_PAGE_NO word.
            _PLC.WriteWord(eWordOutput.PC_PAGE_NO, plcPageNo);
            Log.I($"---> [CheckPageNoComp] Set PC_PAGE_NO: {plcPageNo}", nameof(CheckPageNoComp));

            // This write clears the page change complete bit; it does not set it.
            _PLC.WriteBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE, false);
            Log.I($"[CheckPageNoComp] Set PC_PAGE_CHANGE_COMPLETE false", nameof(CheckPageNoComp));

            // Publishes the 0-based index, not the PLC page number, with the
            // "EventAutoRunUpdatePageNum" message.
            Aurora.ApplicationExt.AuroraEnv(Application.Current).EventPublisher.Publish(new EventMessage("", "EventAutoRunUpdatePageNum", _CurrentPageNo));

            Thread.Sleep(5);
            Log.I($"[CheckPageNoComp] 페이지 확정 - PC_PAGE_NO: [{plcPageNo}] 에코 완료 → WeldingList 업로드 이동", nameof(CheckPageNoComp));

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Logs and returns true without touching any device.
        /// </summary>
        private bool LaserReadyResponse()
        {
            Log.I($"[LaserReadyResponse] 노드 Start", nameof(LaserReadyResponse));

            Log.I($"[LaserReadyResponse] 노드 End", nameof(LaserReadyResponse));

            return true;
        }

        /// <summary>
        /// Chooses the canvas layer for the current page and builds the upload subsequence's init
        /// param; the object returned through Ok is what the upload subsequence receives next.
        /// </summary>
        private SequenceActionResult SetUploadWeldingList_SeqParams(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[SetUploadWeldingList_SeqParams] PageNo [{_CurrentPageNo}] 용접 리스트 레이어 선택 시작", nameof(SetUploadWeldingList_SeqParams));
            Status.SetWorkingPosition(eWorkingPosition.DownloadWeldingProc);

            // 현재 페이지에 해당하는 Layer 선택
            int totalLayers = _ScannerCanvasUserCtrl.Model.Layers.Count();
            // Example: with two layers, page index 1 selects Layers[1]; with one layer, index 1
            // fails this check and the active layer is used instead.
            if (totalLayers > _CurrentPageNo && _CurrentPageNo >= 0)
            {
                var targetLayer = _ScannerCanvasUserCtrl.Model.Layers[_CurrentPageNo];
                _SelectedObjectList = targetLayer.Objects;
                Log.I($"[SetUploadWeldingList] Selected PageNo [{_CurrentPageNo}] → Layer Name: [{targetLayer.No}], Object Count: [{_SelectedObjectList.Count()}]", nameof(SetUploadWeldingList_SeqParams));
            }
            else
            {
                Log.E($"[SetUploadWeldingList] Invalid PageNo [{_CurrentPageNo}] (Total Layers: {totalLayers}) → Fallback to Active Layer", nameof(SetUploadWeldingList_SeqParams));
                _SelectedObjectList = _ScannerCanvasUserCtrl.Model.ActiveLayer.Objects;
                Log.W($"[SetUploadWeldingList] Fallback Layer Name: [{_ScannerCanvasUserCtrl.Model.ActiveLayer.No}], Object Count: [{_SelectedObjectList.Count()}]", nameof(SetUploadWeldingList_SeqParams));
            }

            // ListNo에 데이터가 없으면 즉시 실패 출력
            if (_SelectedObjectList == null || _SelectedObjectList.Count() == 0)
            {
                // An empty or null object list returns null, so nothing is uploaded and the
                // welding handshake is not started for this page.
                Log.E($"[SetUploadWeldingList] No welding objects found! Sequence will fail.", nameof(SetUploadWeldingList_SeqParams));
                return null;
            }

            // 디버깅 로그: Group/Line 개수 로깅
            var groups = _SelectedObjectList.OfType<Group>().ToList();
            // Groups and their Line children are counted for the log only; the whole
            // _SelectedObjectList, including any objects that are not groups, is what gets
            // uploaded.
            int totalLines = groups.Sum(g => g.SubObjects.OfType<Line>().Count());
            Log.I($"[SetUploadWeldingList] Group Count: [{groups.Count}], Total Line Count: [{totalLines}]", nameof(SetUploadWeldingList_SeqParams));

            for (int gi = 0; gi < groups.Count; gi++)
            {
                int lineCount = groups[gi].SubObjects.OfType<Line>().Count();
                Log.I($"[SetUploadWeldingList] Group[{gi}] Line Count: [{lineCount}]", nameof(SetUploadWeldingList_SeqParams));
            }

            // Center offsets are zero and list start and end are included; only NeedSetLaserTiming
            // comes from the entry param.
            var seqUploadWeldingList_InitParam = new SeqUploadWeldingList_InitParam()
            {
                NeedSetLaserTiming = _InitParam.NeedSetLaserTiming,  // 함수에서 체크
                IncludeListStartEnd = true,
                CellMeasureCenterOffsetX = 0,
                CellMeasureCenterOffsetY = 0,
                SelectedDrawObjectList = _SelectedObjectList,
                WeldingScannerListNo = _WeldingScannerListNo,
            };

            Log.I($"[SetUploadWeldingList_SeqParams] 용접 파라미터 세팅 완료 → UploadWeldingList 서브시퀀스 실행", nameof(SetUploadWeldingList_SeqParams));

            return SequenceAction.Ok(seqUploadWeldingList_InitParam);
        }

        /// <summary>
        /// Reads the upload subsequence's out param from the incoming result; a false Success
        /// returns null before any ready bit is sent to the PLC.
        /// </summary>
        private SequenceActionResult GetUploadWeldingList_SeqResult(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[GetUploadWeldingList_SeqResult] 용접 리스트 업로드 결과 확인 중", nameof(GetUploadWeldingList_SeqResult));
            Status.SetWorkingPosition(eWorkingPosition.DownloadWeldingProc);

            var Result = param.Param as SeqUploadWeldingList_OutParam;

            if (!Result.Success)
            {
                Log.E($"[GetUploadWeldingList_SeqResult] 업로드 실패 → 시퀀스 중단", nameof(GetUploadWeldingList_SeqResult));
                return null;
            }

            Log.I($"[GetUploadWeldingList_SeqResult] 업로드 성공 → WeldingStartReadBit 이동", nameof(GetUploadWeldingList_SeqResult));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Waits for PLC_WELD_READY_REQ with the same 10 ms polling and warn-and-restart timeout as
        /// CheckPageNo; this one input bit is used for both pages.
        /// </summary>
        private SequenceActionResult WeldingStartReadBit(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"---> [WeldingStartReadBit] PLC_WELD_READY_REQ 신호 대기 중... ", nameof(WeldingStartReadBit));
            var startTime = DateTime.Now;

            while (!context.Stopped)
            {
                // _PLC가 null이면 영원히 대기하는 현상(무한 루프) 방지
                if (_PLC == null)
                {
                    Log.E("[WeldingStartReadBit] _PLC instance is null!", nameof(WeldingStartReadBit));
                    return null;
                }

                if (_PLC.ReadBit(eBitInput.PLC_WELD_READY_REQ).Item2)
                {
                    Log.I("[WeldingStartReadBit] Check OK -> PLC_WELD_READY_REQ : ON", nameof(WeldingStartReadBit));
                    MessageUtil.ShowToast("PLC_WELD_READY_REQ : ON", null);
                    break;
                }

                if ((DateTime.Now - startTime).TotalSeconds > PLC_TIMEOUT)
                {
                    Log.W($"[WeldingStartReadBit] PLC_WELD_READY_REQ -> TIMEOUT...", nameof(WeldingStartReadBit));
                    startTime = DateTime.Now;
                }

                Thread.Sleep(10);
            }

            if (context.Stopped) return null;

            Log.I($"---> [WeldingStartReadBit] PLC_WELD_READY_REQ ON 감지 → WaitWeldingStart 이동", nameof(WeldingStartReadBit));
            return SequenceAction.Ok();
        }


        /// <summary>
        /// Raises the ready and busy outputs of the side chosen by plcPageNo and clears that side's
        /// completion output, with 200 ms between the busy write and the clear.
        /// </summary>
        private SequenceActionResult WaitWeldingStart(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[---> WaitWeldingStart] 용접 준비 신호 송신 - PageNo: [{plcPageNo}] CurrentPage: {_CurrentPageNo + 1})", nameof(WaitWeldingStart));
            Status.SetWorkingPosition(eWorkingPosition.SendPlcReadyAck);

            // page no 따라 동작 다름. 1=>anode, pagenum:2=>cathode

            if (plcPageNo == 1)
            {
                // Page 1 drives the anode bits READY_ACK, BUSY and COMPLETE, and page 2 drives
                // P_READY_REQ, P_BUSY and P_COMP_ACK; ExecuteWelding later reverses exactly these
                // three bits for the same side.
                _PLC.WriteBit(eBitOutput.PC_WELD_READY_ACK, true);
                _PLC.WriteBit(eBitOutput.PC_WELD_BUSY, true);
                Thread.Sleep(200);
                _PLC.WriteBit(eBitOutput.PC_WELD_COMPLETE, false);
                Thread.Sleep(5);

                Log.I($"[WaitWeldingStart] WriteBit Anode Welding Ready ACK TRUE", nameof(WaitWeldingStart));
                Log.I($"[WaitWeldingStart] WriteBit Anode Welding Busy  TRUE", nameof(WaitWeldingStart));
                Log.I($"[WaitWeldingStart] WriteBit Anode Welding Comp  False", nameof(WaitWeldingStart));

            }
            else if (plcPageNo == 2)
            {
                _PLC.WriteBit(eBitOutput.PC_WELD_P_READY_REQ, true);
                _PLC.WriteBit(eBitOutput.PC_WELD_P_BUSY, true);
                Thread.Sleep(200);
                _PLC.WriteBit(eBitOutput.PC_WELD_P_COMP_ACK, false);
                Thread.Sleep(5);

                Log.I($"[WaitWeldingStart] WriteBit Cathode Welding Ready REQ TRUE", nameof(WaitWeldingStart));
                Log.I($"[WaitWeldingStart] WriteBit Cathode Welding Busy  TRUE", nameof(WaitWeldingStart));
                Log.I($"[WaitWeldingStart] WriteBit Cathode Welding Comp  False", nameof(WaitWeldingStart));
            }
            else
            {
                // CheckPageNoComp returns null for pages other than 1 and 2; this branch only logs
                // and writes no bits.
                Log.I($"[WaitWeldingStart] Page num 1,2 etc..", nameof(WaitWeldingStart));
            }

            Log.I($"---> [WaitWeldingStart] READY_ACK/BUSY ON, COMPLETE OFF 완료 → ExecuteWelding 이동", nameof(WaitWeldingStart));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Opens both laser gate outputs and waits laserEmissionGateDelayMs. It then runs the
        /// uploaded list and blocks until it ends, closes the gates and parks the scanner. Finally
        /// it flips the side's handshake bits to report completion.
        /// </summary>
        private SequenceActionResult ExecuteWelding(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[ExecuteWelding] 용접 실행 시작 - PageNo: [{plcPageNo}], ListNo: [{_WeldingScannerListNo}]", nameof(ExecuteWelding));
            Status.SetWorkingPosition(eWorkingPosition.ProcessWeld);
            //Center Beam 출력 변경용 아날로그 PWM 전압 On
            _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.CoreLaser_Control), true);

            //Ring Beam 출력변경용 아날로그 SPWM 전압 On
            _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.RingLaser_Control), true);
            Log.I("[ExecuteWelding] Laser Gate ON (Core+Ring)", nameof(ExecuteWelding));

            Thread.Sleep(laserEmissionGateDelayMs);
            Log.I($"[ExecuteWelding] Gate ON Delay {laserEmissionGateDelayMs}ms 완료 → ExecuteList 시작", nameof(ExecuteWelding));

            #region Start Scanner List

            var startDT = DateTime.Now;
            Status.GetProcessingWeldingData().WeldingStartTime = startDT;
            // ExecuteList starts the list and WaitForListTaskCompleted blocks this node until it
            // ends, so the gate-off writes below come only after the weld; OnSeqActionStop forces
            // the same two outputs off on a stop.
            _Scanner.ExecuteList(_WeldingScannerListNo);

            Log.I($"[ExecuteWelding] ExecuteList 시작 - ListNo: {_WeldingScannerListNo}", nameof(ExecuteWelding));
            _Scanner.WaitForListTaskCompleted();
            Log.I($"[ExecuteWelding] WaitForListTaskCompleted 완료", nameof(ExecuteWelding));
            //Center Beam 출력 변경용 아날로그 PWM 전압 Off
            _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.CoreLaser_Control), false);

            //Ring Beam 출력변경용 아날로그 SPWM 전압 Off
            _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.RingLaser_Control), false);

            Log.I("[ExecuteWelding] Laser Gate OFF (Core+Ring)", nameof(ExecuteWelding));

            // The span runs from just before ExecuteList to after the gate-off writes, so it
            // leaves out the gate delay but includes the gate-off writes.
            _WeldingSpanTime = DateTime.Now.Subtract(startDT);
            Status.GetProcessingWeldingData().WeldingEndTime = DateTime.Now;
            if (_CurrentPageNo == 1)
            {
                Log.D(string.Format($"[ExecuteWelding] -->(Wedling TackTime) {_CurrentPageNo} Welding Complete Time : {_WeldingSpanTime.TotalMilliseconds}"), nameof(ExecuteWelding));
            }
            else
            {
                Log.D(string.Format($"[ExecuteWelding] -->(Wedling TackTime) {_CurrentPageNo} Welding Complete Time : {_WeldingSpanTime.TotalMilliseconds}"), nameof(ExecuteWelding));
            }



            #endregion Start Scanner List
            #region Save Record
            _Scanner.GetTime();
            startDT = DateTime.Now;

            _WeldingSpanTime = DateTime.Now.Subtract(startDT);

            Log.D(string.Format($"[ExecuteWelding] SaveScannerRecordFileFormat Time : {_WeldingSpanTime.TotalMilliseconds}"), nameof(ExecuteWelding));
            startDT = DateTime.Now;
            // Moves the scanner to 0,0 and selects correction table 1 after every page;
            // SaveScannerRecordFileFormat and OnSeqActionStop repeat the same pair.
            _Scanner.JumpAbs(0, 0, eFunctionType.None);
            _Scanner.SelectCorrectionTable(1);
            _WeldingSpanTime = DateTime.Now.Subtract(startDT);
            Log.D($"[ExecuteWelding] JumpAbs + SelectCorrectionTable Time: {_WeldingSpanTime.TotalMilliseconds}ms", nameof(ExecuteWelding));
            Log.D(string.Format($"[ExecuteWelding] Change SelectCorrectionTable Time : {_WeldingSpanTime.TotalMilliseconds}"), nameof(ExecuteWelding));
            #endregion Save Record



            #region Start Reset Welding Complete Bit

            // Completion handshake: ready off, busy off, then completion on, 5 ms apart; the bits
            // stay this way until the next WaitWeldingStart for this side or RestoreDeviceStatus.
            if (plcPageNo == 1)
            {
                _PLC.WriteBit(eBitOutput.PC_WELD_READY_ACK, false);
                Log.I("[PLCInterface] PageNo[1] READY_ACK false", nameof(ExecuteWelding));
                Thread.Sleep(5);
                _PLC.WriteBit(eBitOutput.PC_WELD_BUSY, false);
                Log.I("[PLCInterface] PageNo[1] BUSY false", nameof(ExecuteWelding));
                Thread.Sleep(5);
                _PLC.WriteBit(eBitOutput.PC_WELD_COMPLETE, true);
                Log.I("[PLCInterface] PageNo[1] COMPLETE true", nameof(ExecuteWelding));
                Thread.Sleep(5);
            }
            else if (plcPageNo == 2)
            {
                _PLC.WriteBit(eBitOutput.PC_WELD_P_READY_REQ, false);
                Log.I("[PLCInterface] PageNo[2] READY_REQ false", nameof(ExecuteWelding));
                Thread.Sleep(5);
                _PLC.WriteBit(eBitOutput.PC_WELD_P_BUSY, false);
                Log.I("[PLCInterface] PageNo[2] BUSY false", nameof(ExecuteWelding));
                Thread.Sleep(5);
                _PLC.WriteBit(eBitOutput.PC_WELD_P_COMP_ACK, true);
                Log.I("[PLCInterface] PageNo[2] COMP_ACK true", nameof(ExecuteWelding));
                Thread.Sleep(5);
            }
            #endregion


            Status.SetWorkingPosition(eWorkingPosition.LoadingCompletion); // 1 page wlding complete wating for other page compete

            Log.I($"[ExecuteWelding] 완료 → CheckCycleStop 이동", nameof(ExecuteWelding));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Page 2 ends the cycle through saving and completion, and page 1 loops back to wait for
        /// the next page change. Example: pages 1 then 2 give two welds and one save; if the first
        /// page received is 2, the cycle ends after one weld.
        /// </summary>
        private string CheckCycleStop(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            Log.I($"[CheckCycleStop] 사이클 중지 여부 확인 중", nameof(CheckCycleStop));
            Status.SetWorkingPosition(eWorkingPosition.CheckCycleStop);

            if (plcPageNo == 2)
            {
                Log.I($"[CheckCycleStop] Anode/Cathode 용접 완료 → SaveResultData 이동", nameof(CheckCycleStop));
                return SEQ_SAVE_RESULT_DATA;
            }

            Log.I($"[CheckCycleStop] 사이클 계속 진행 → CheckPageNo 이동", nameof(CheckCycleStop));
            return SEQ_CHECK_PAGENO;
        }

        /// <summary>
        /// Saves the scanner record, then writes true under KEY_SEQUENCE_RESULT and marks the
        /// welding data as not NG.
        /// </summary>
        private SequenceActionResult SaveResultData(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[SaveResultData] 용접 결과 데이터 저장 시작", nameof(SaveResultData));
            Status.SetWorkingPosition(eWorkingPosition.SaveProcData);

            //Check and Set Before Complete
            SaveScannerRecordFileFormat();

            // This is the only write of the result key in this class; Complete reads it back to
            // decide success.
            context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, true);

            Status.GetProcessingWeldingData().IsVisionNG = false;

            Log.I($"[SaveResultData] Welding Process Result: SUCCESS", nameof(SaveResultData));
            Log.I($"[SaveResultData] 결과 저장 완료 → WriteCompletionPLCBit 이동", nameof(SaveResultData));

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Saves the record under the name "AutoRunTDC", then parks the scanner at 0,0 with
        /// correction table 1.
        /// </summary>
        private void SaveScannerRecordFileFormat()
        {
            Log.I($"[SaveScannerRecordFileFormat] 노드 Start", nameof(SaveScannerRecordFileFormat));

            //A모드 용접 수행 후 Offset 사안 대비 Record 함수 조치
            _Scanner.SaveRecord("AutoRunTDC");

            Log.I($"[SaveResultData] SaveRecord Complete", nameof(SaveScannerRecordFileFormat));

            _Scanner.JumpAbs(0, 0, eFunctionType.None);
            _Scanner.SelectCorrectionTable(1);

            Log.D($"[SaveResultData] JumpAbs + SelectCorrectionTable Complete", nameof(SaveScannerRecordFileFormat));


            Log.I($"[SaveScannerRecordFileFormat] 노드 End", nameof(SaveScannerRecordFileFormat));
        }

        /// <summary>
        /// Clears every handshake bit on both sides through RestoreDeviceStatus; that method
        /// returns true, so the debug line is always written.
        /// </summary>
        private SequenceActionResult WriteCompletionPLCBit(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[WriteCompletionPLCBit] PLC 완료 비트 초기화 시작", nameof(WriteCompletionPLCBit));
            Status.SetWorkingPosition(eWorkingPosition.SaveProcData);

            if (RestoreDeviceStatus())
            {
                Log.D("AutoRun Sequence WriteCompletionPLCBit", nameof(WriteCompletionPLCBit));
            }

            Log.I($"[WriteCompletionPLCBit] PLC 비트 초기화 완료 → Complete 이동", nameof(WriteCompletionPLCBit));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Builds the out param from KEY_SEQUENCE_RESULT and updates the counters only on success;
        /// on failure it marks the welding data NG.
        /// </summary>
        private SequenceActionResult Complete(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I($"[Complete] 1사이클 완료 처리]", nameof(Complete));

            //시퀀스 완료 처리           
            bool sequenceResult = false;
            // If SaveResultData has not run, the key is absent and sequenceResult keeps its false
            // default.
            context.TryGetValue(ContextKey.KEY_SEQUENCE_RESULT, out sequenceResult);

            SeqAutoRunTDC_OutParam outParam = new SeqAutoRunTDC_OutParam()
            {
                Success = sequenceResult
            };

            if (sequenceResult)
            {
                // The old values are kept only for the log line. Example: Total 41 and Today 3
                // become 42 and 4, and those new values are copied into the welding data.
                uint oldTotal = _SystemParameter.TotalProductCount;
                uint oldToday = _SystemParameter.TodayProductCount;

                _SystemParameter.TotalProductCount++;
                _SystemParameter.TodayProductCount++;
                _SystemParameter.LastProductTime = DateTime.Now;

                // Log 테이블 생성 시 정확한 제품 수량을 저장하기 위해 추가
                Status.GetProcessingWeldingData().TotalProduct = _SystemParameter.TotalProductCount;
                Status.GetProcessingWeldingData().TodayProduct = _SystemParameter.TodayProductCount;

                Log.I($"[Complete] Product Count Updated - Total: {oldTotal} -> {_SystemParameter.TotalProductCount}, Today: {oldToday} -> {_SystemParameter.TodayProductCount}", nameof(Complete));
            }
            else
            {
                Status.GetProcessingWeldingData().IsVisionNG = true;
                Log.W($"[Complete] Sequence result was FAIL. Product count not incremented.", nameof(Complete));
            }

            Status.SetWorkingPosition(eWorkingPosition.LotReady);

            Log.I($"[Complete] 카운트 업데이트 완료 → 다음 사이클 진입", nameof(Complete));
            return SequenceAction.Ok(outParam);
        }

        /// <summary>
        /// Clears page change complete and all anode and P-side handshake outputs, but leaves both
        /// auto-status bits on, so the PLC still sees the PC in auto mode for the next cycle.
        /// </summary>
        private bool RestoreDeviceStatus()
        {
            Log.I($"[RestoreDeviceStatus] 노드 Start", nameof(RestoreDeviceStatus));

            _PLC.WriteBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_READY_ACK, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_BUSY, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_COMPLETE, false);
            Log.I($"[PLCInterface]PC Anod Bit Off", nameof(RestoreDeviceStatus));

            _PLC.WriteBit(eBitOutput.PC_WELD_P_READY_REQ, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_P_BUSY, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_P_COMP_ACK, false);
            Log.I($"[PLCInterface]PC Cathode Bit Off", nameof(RestoreDeviceStatus));

            Log.I($"[RestoreDeviceStatus] 노드 End", nameof(RestoreDeviceStatus));
            return true;
        }

        #endregion ▶ Common Logic

        #region ▶ Device Handler
        /// <summary>
        /// Adds no members of its own; Complete fills the inherited Success.
        /// </summary>
        public class SeqAutoRunTDC_OutParam : OutParam { }

        /// <summary>
        /// Values are output bit indexes on the IO unit, passed through Convert.ToInt32 to
        /// WriteDoBit; only the two Control entries are written in this class.
        /// </summary>
        public enum ePrismaticDOAddress
        {
            CoreLaser_Control = 9,     // 1 출력변경용 아날로그 PWM 전압 MD-D32X P13
            CoreLaser_ErrorClearing = 10, // 2 레이저 제어 핀 MD-D32X P14
            RingLaser_Control = 13,    // 5 출력변경용 아날로그 SPWM 전압 MD-D32X P17
            RingLaser_ErrorClearing = 14, // 6 레이저 제어 핀 MD-D32X P18
            EX_Red_Control = 17        // 9 EX.Red Control
        }


        #endregion ▶ Device Handler

        #region ▶ Check Init Condition

        /// <summary>
        /// Takes the scanner, PLC and IO unit from the context; the PLC is cast with as, so a
        /// controller of another type leaves _PLC null, which the polling loops check for.
        /// </summary>
        private void InitDev(SequenceContext context)
        {
            Log.I($"[InitDev] 노드 Start", nameof(InitDev));

            _Scanner = context.GetLaserScanner(); 
            _PLC = context.GetPLC() as PLCControllerPrismaticScanner;
            _IO = context.GetIOUnit();

            Log.I($"[InitDev] 노드 End", nameof(InitDev));
        }

        /// <summary>
        /// Returns false if any of the four named devices is not activated; the loop still checks
        /// the rest after one fails.
        /// </summary>
        private bool CheckDeviceReady(SequenceContext context)
        {
            Log.I($"[CheckDeviceReady] 노드 Start", nameof(CheckDeviceReady));

            List<string> deviceLists = new List<string>()
            {
                "Scanner",
                "Laser",
                "PLC",
                "IO_Board"
            };

            bool isAvailability = true;

            foreach (string deviceName in deviceLists)
            {
                if (!context.Devices[deviceName].IsActivated)
                {
                    isAvailability = false;
                }
            }
            Log.I($"[CheckDeviceReady] 노드 End", nameof(CheckDeviceReady));

            return isAvailability;
        }

        /// <summary>
        /// True only when both the interlock check and InitializeDeviceStatus succeed;
        /// InitializeDeviceStatus is not called when the interlock check fails.
        /// </summary>
        private bool CheckCondition(SequenceContext context)
        {
            Log.I($"[CheckCondition] 노드 Start", nameof(CheckCondition));

            if (CheckCondition_Interlock())
                if (InitializeDeviceStatus(context))
                {
                    Log.I($"[CheckCondition] 노드 End", nameof(CheckCondition));
                    return true;
                }


            Log.I($"[CheckCondition] 노드 End", nameof(CheckCondition));

            return false;

        }

        /// <summary>
        /// Logs and returns true without checking any condition.
        /// </summary>
        private bool CheckCondition_Interlock()
        {
            Log.I($"[CheckCondition_Interlock] 노드 Start", nameof(CheckCondition_Interlock));

            Log.I($"[CheckCondition_Interlock] 노드 End", nameof(CheckCondition_Interlock));

            return true;
        }

        /// <summary>
        /// Resets the PLC handshake bits through InitAutoRunBit before setting IO output 8.
        /// </summary>
        private bool InitializeDeviceStatus(SequenceContext context)
        {
            Log.I($"[InitializeDeviceStatus] 노드 Start", nameof(InitializeDeviceStatus));

            InitAutoRunBit();

            _IO._iOUnit.WriteDoBit(8, true); // PC LBAD Ready
            Log.I($"[IOInterface]SET PCLBADReadyStatus true", nameof(InitializeDeviceStatus));

            Log.I($"[InitializeDeviceStatus] 노드 End", nameof(InitializeDeviceStatus));
            return true;
        }

        #endregion ▶ Check Init Condition

        #region ▶ Mitsubishi MELSEC Protocol Address

        /// <summary>
        /// Clears the three handshake outputs of each side and sets that side's auto-status bit,
        /// anode side first and then the P side.
        /// </summary>
        private void InitAutoRunBit()
        {
            Log.I($"[InitAutoRunBit] 노드 Start", nameof(InitAutoRunBit));

            Log.I($"[PLCInterface] Start AutoRun PLC Bit Initialize", nameof(InitAutoRunBit));

            _PLC.WriteBit(eBitOutput.PC_WELD_READY_ACK, false);
            Log.I($"[PLCInterface]SET (-)PC_WELD_READY_ACK False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_WELD_BUSY, false);
            Log.I($"[PLCInterface]SET (-)PC_WELD_BUSY False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_WELD_COMPLETE, false);
            Log.I($"[PLCInterface]SET (-)PC_WELD_COMPLETE False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS, true);
            Log.I($"[PLCInterface]SET (-)PC_AUTO_STATUS True", nameof(InitAutoRunBit));

            Log.I($"[PLCInterface] Start AutoRun PLC Bit Initialize", nameof(InitAutoRunBit));

            _PLC.WriteBit(eBitOutput.PC_WELD_P_READY_REQ, false);
            Log.I($"[PLCInterface]SET (+)PC_WELD_READY_ACK False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_WELD_P_BUSY, false);
            Log.I($"[PLCInterface]SET (+)PC_WELD_BUSY False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_WELD_P_COMP_ACK, false);
            Log.I($"[PLCInterface]SET (+)PC_WELD_COMPLETE False", nameof(InitAutoRunBit));
            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS_P, true);
            Log.I($"[PLCInterface]SET (+)PC_AUTO_STATUS True", nameof(InitAutoRunBit));





            Log.I($"[InitAutoRunBit] 노드 End", nameof(InitAutoRunBit));
        }





        #endregion ▶ Mitsubishi MELSEC Protocol Address

        #region ▶ Forced OnStop Process, (if (sequenceAction == null))

        /// <summary>
        /// Forced-error handler; it ignores its arguments and runs the same reset as a normal stop.
        /// </summary>
        private void OnForceError(SequenceContext arg1, string arg2)
        {
            Log.I($"[OnForceError] 노드 Start", nameof(OnForceError));
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnForceError", nameof(OnForceError));
            Log.I($"[OnForceError] 노드 End", nameof(OnForceError));
        }

        private void OnStopped(SequenceContext obj)
        {
            Log.I($"[OnStopped] 노드 Start", nameof(OnStopped));
            OnSeqActionStop();
            Log.I("SequenceAction Ok : OnStopped", nameof(OnStopped));
            Log.I($"[OnStopped] 노드 End", nameof(OnStopped));
        }

        /// <summary>
        /// Turns off both auto-status bits, all handshake outputs and page change complete, and
        /// zeroes the PC error code word. It then closes both laser gates, stops the scanner and
        /// parks it at 0,0 with correction table 1.
        /// </summary>
        private void OnSeqActionStop()
        {
            Log.I($"[OnSeqActionStop] 시퀀스 강제 중지 - PLC/IO/Scanner 초기화 시작", nameof(OnSeqActionStop));

            //PLC IO 신호 초기화         
            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS, false);

            _PLC.WriteBit(eBitOutput.PC_WELD_READY_ACK, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_BUSY, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_COMPLETE, false);

            Log.I($"[OnSeqActionStop] PLC ANODE(-) Output All false", nameof(OnSeqActionStop));

            _PLC.WriteBit(eBitOutput.PC_AUTO_STATUS_P, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_P_READY_REQ, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_P_COMP_ACK, false);
            _PLC.WriteBit(eBitOutput.PC_WELD_P_BUSY, false);
            Log.I($"[OnSeqActionStop] PLC Cathod(+) Output  All false", nameof(OnSeqActionStop));

            _PLC.WriteBit(eBitOutput.PC_PAGE_CHANGE_COMPLETE, false);
            Log.I($"[OnSeqActionStop] PLC IO Output PAGECHANGE Init", nameof(OnSeqActionStop));

            _PLC.WriteDWord(eWordOutput.PC_ERROR_CODE, 0);
            Log.I($"[OnSeqActionStop] PLC IO Output Word Init", nameof(OnSeqActionStop));

            Log.I($"[PLCInterface] PC All Bit Off (Auto, ReadyAck, Busy, Complete)", nameof(OnSeqActionStop));

            // IO 신호 초기화
            try
            {
                // These writes sit inside try, so an IO failure is logged and the scanner below is
                // still stopped and parked.
                _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.CoreLaser_Control), false);
                _IO._iOUnit.WriteDoBit(Convert.ToInt32(ePrismaticDOAddress.RingLaser_Control), false);

                Log.I($"[IOInterface] PC All Bit Off (Laser Control, LBAD Trigger, LBAD Ready)", nameof(OnSeqActionStop));
            }
            catch (Exception ex)
            {
                Log.E("[IOInterface] Failed to reset IO Bits: " + ex.Message, nameof(OnSeqActionStop));
            }

            // Scanner 초기화
            _Scanner.StopExecution();
            _Scanner.JumpAbs(0, 0, eFunctionType.None);
            Log.I($"[Scanner] StopExecution and JumpAbs(0,0)", nameof(OnSeqActionStop));
            _Scanner.SelectCorrectionTable(1);
            Log.I($"[OnSeqActionStop] 모든 장비 초기화 완료", nameof(OnSeqActionStop));
        }

        #endregion ▶ Forced OnStop Process, (if (sequenceAction == null))


        #region ▶ Sequence Context

        /// <summary>
        /// Each key ends with the class name, so values put here stay apart from keys that other
        /// sequences put in the same context.
        /// </summary>
        private static class ContextKey
        {
            public const string KEY_SEQUENCE_RESULT = "KEY_SEQUENCE_RESULT_" + nameof(SeqAutoRunTDC);
            public const string KEY_SEQUENCE_START_TIME = "KEY_SEQUENCE_START_TIME_" + nameof(SeqAutoRunTDC);
        }
        #endregion ▶ Sequence Context
    }
}
