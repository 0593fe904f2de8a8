/*
 * Runs one handshake with the PLC: it waits until the PLC raises a page-change request or a weld
 * request, then handles whichever it sees. Builder links the steps into two paths from one
 * decision. The page-change path waits for the request, may load the new page's draw objects and
 * push their laser powers to the laser, sets the PC acknowledge, waits for the request to drop,
 * clears the acknowledge and returns to the decision. The weld path records the time, waits for
 * the weld request and completes with the current page number. Sequence_Enter must run first,
 * because it sets the PLC, laser, init parameters and models that every later step reads; the page
 * number, request bits, unpacked objects and weld time are static and so shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Aurora.Api;
using AuroraLaser;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using System.Windows;
using WeldingCommon.Devices;
using WeldingCommon.Sequences;
using Group = CoreUnit.Control.UserControl.Canvas.Group;
using static WeldingCommon.Devices.PLCController;
using WeldingCommon.Settings;
using Point = System.Windows.Point;
using AuroraLaser.Trumpf;
using Aurora;

namespace IxdaTec.Sequences
{

    public class SeqWaitWeldOrChangePage
    {
        /// <summary>
        /// Step identifiers. Each is registered in Builder and used to link the flows, and
        /// CheckInitCondition returns two of them to choose a branch.
        /// </summary>
        const string SEQ_ENTER = "[SeqWaitWeldOrChangePage] SEQ_ENTER";
        const string SEQ_CHECK_WELD_OR_PAGE_CHANGE = "[SeqWaitWeldOrChangePage] Check Init Condition";
        const string SEQ_GET_PLC_PAGE_CHANGE_REQ_ON = "[SeqWaitWeldOrChangePage] Get PLC Page Change Request On";
        const string SEQ_SET_PC_PAGE_CHANGE_ACK_ON = "[SeqWaitWeldOrChangePage] Set PC Page Change Ack On";
        const string SEQ_GET_PLC_PAGE_CHANGE_REQ_OFF = "[SeqWaitWeldOrChangePage] Get PLC Page Change Request Off";
        const string SEQ_SET_PC_PAGE_CHANGE_ACK_OFF = "[SeqWaitWeldOrChangePage] Set PC Page Change Ack Off";
        const string SEQ_GET_PLC_WELD_REQ_ON = "[SeqWaitWeldOrChangePage] Get PLC Weld Request On";
        const string SEQ_COMPLETE = "[SeqWaitWeldOrChangePage] SEQ_COMPLETE";

        private static readonly Logger Log = new Logger("SeqWaitWeldOrChangePage");

        /// <summary>
        /// Set from the init parameters in Sequence_Enter; on a page change its Layers are indexed
        /// by page number.
        /// </summary>
        private static DataModel Models { set; get; }
        PLCController _PLC = null;
        AuroraLaser.Laser _Laser = null;
        ILaser _LaserDevice = null;
        LaserTruFiber _LaserTruFiber = null;
        WeldingCommon.Settings.LaserPowerCalParam _LaserPowerCalParam = null;
        /// <summary>
        /// Flat list of the current page's drawable objects, replaced on every page change;
        /// UnpackRecipes appends to it, so it must be assigned before that call.
        /// </summary>
        static List<IDrawObject> _UnpackDrawObject = null;

        private SeqWaitWeldOrChangePage_InitParam _InitParam;
        private SeqWaitWeldOrChangePage_OutParam _OutParam;

        /// <summary>
        /// The three values written to laser words 14, 15 and 16; LaserReadyResponse compares the
        /// laser's words against these same fields.
        /// </summary>
        int _CenterBeamPower;
        int _RingBeamPower;
        int _CenterRingRatio;
        /// <summary>
        /// Starts at 1 and is reset in Sequence_Enter; the page-change steps update it, and
        /// Complete reports it.
        /// </summary>
        static short _PLCPageNo = 1;
        /// <summary>
        /// Written by CheckRequest on every poll and read by CheckInitCondition to choose the
        /// branch.
        /// </summary>
        static bool pageChangeRequestBit = false;
        static bool weldRequestBit = false;


        /// <summary>
        /// 데모 확인용 시간 측정 ms 단위
        /// </summary>
        static DateTime WeldReqTime;

        /// <summary>
        /// Each call builds a new SequenceBuilder whose step delegates are bound to this instance's
        /// methods.
        /// </summary>
        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);

            builder.AddAction(SEQ_ENTER, Sequence_Enter);

            builder.AddDecision(SEQ_CHECK_WELD_OR_PAGE_CHANGE, CheckInitCondition);
            builder.AddAction(SEQ_GET_PLC_PAGE_CHANGE_REQ_ON, GetPLCPageChangeRequestOn);
            builder.AddAction(SEQ_SET_PC_PAGE_CHANGE_ACK_ON, SetPCPageChangeRequestACKOn);
            builder.AddAction(SEQ_GET_PLC_PAGE_CHANGE_REQ_OFF, GetPLCPageChangeRequestOff);
            builder.AddAction(SEQ_SET_PC_PAGE_CHANGE_ACK_OFF, SetPCPageChangeRequestACKOff);
            builder.AddAction(SEQ_GET_PLC_WELD_REQ_ON, GetPLCWeldRequestOn);

            builder.AddAction(SEQ_COMPLETE, Complete);

            // The page-change path ends back at the decision, so any number of page changes can be
            // handled before a weld request finishes the sequence.
            builder.Flows(builder.Init > builder[SEQ_ENTER] > builder[SEQ_CHECK_WELD_OR_PAGE_CHANGE] >
                          builder[SEQ_GET_PLC_PAGE_CHANGE_REQ_ON] > builder[SEQ_SET_PC_PAGE_CHANGE_ACK_ON] >
                          builder[SEQ_GET_PLC_PAGE_CHANGE_REQ_OFF] > builder[SEQ_SET_PC_PAGE_CHANGE_ACK_OFF] >
                          builder[SEQ_CHECK_WELD_OR_PAGE_CHANGE]);

            // Weld path: once the weld request is seen, the sequence completes and reaches Final.
            builder.Flows(builder[SEQ_CHECK_WELD_OR_PAGE_CHANGE] > builder[SEQ_GET_PLC_WELD_REQ_ON] >
                          builder[SEQ_COMPLETE] > builder.Final);

            builder.OnForceError(OnForceError);
            builder.OnStopped(OnStopped);
            return builder;
        }
        /// <summary>
        /// Returns null instead of Ok when the PLC device is not activated; the later steps also
        /// return null on failure.
        /// </summary>
        private SequenceActionResult Sequence_Enter(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I("SeqWaitWledORPageChange Start", nameof(Sequence_Enter));

            // _PLC must be set here, because every later step reads PLC bits and words through it.
            InitDev(context);

            // 장비 초기화 확인
            if (!CheckDeviceReady(context))
            {
                Log.E("The devices are not active.", nameof(Sequence_Enter));
                return null;
            }

            if (!InitSequenceVariable(context))
            {
                return null;
            }

            // The caller must pass a SeqWaitWeldOrChangePage_InitParam; with any other type the
            // as-cast gives null.
            _InitParam = param.Param as SeqWaitWeldOrChangePage_InitParam;

            // The caller's page number is used only when NeedPageNo is set; otherwise the page
            // starts at 1.
            if (_InitParam.NeedPageNo) _PLCPageNo = _InitParam.CurrentPageNo;
            else _PLCPageNo = 1;

            Models = _InitParam.Models;

            _Laser = context.GetLaser();
            // Fills _LaserDevice through the ref argument; the LaserTruFiber cast is used later to
            // write and read the laser's program words.
            _Laser.GetLaserDevice(ref _LaserDevice);
            _LaserTruFiber = _LaserDevice as LaserTruFiber;
            _LaserPowerCalParam = context.GetSetting<WeldingCommon.Settings.LaserPowerCalParam>("LaserPowerCalParam");
            // Loads the center-beam and ring-beam calibration tables from the configured CSV
            // paths; CalibrateWattToWatt uses them on DS-type lasers.
            _LaserPowerCalParam.Initialize(_LaserPowerCalParam.PowerCalibrationCenterBeamCSVFile, _LaserPowerCalParam.PowerCalibrationRingBeamCSVFile);

            return SequenceAction.Ok();
        }

        /// <summary>
        /// Polls CheckRequest with int.MaxValue as the limit until either request bit is on, then
        /// returns the step ID of the branch to take; null ends the sequence.
        /// </summary>
        string CheckInitCondition(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            int retval = context.RetryUntilSuccess(CheckRequest, int.MaxValue, 10);

            if (retval == SequenceResult.ActionFailed)
            {
                Log.E(string.Format("대기 시간 초과로 시퀀스 정지"), nameof(CheckInitCondition));
                return null;
            }
            else if (retval == -1000)
            {
                Log.E("시퀀스 정지 요청에 의한 CheckRequest 취소", nameof(CheckInitCondition));
                return null;
            }

            // The page change is checked first, so when both bits are on the page change is
            // handled and the weld request is picked up on the next pass through this decision.
            if (pageChangeRequestBit) return SEQ_GET_PLC_PAGE_CHANGE_REQ_ON;
            else if (weldRequestBit) return SEQ_GET_PLC_WELD_REQ_ON;
            else
            {
                // Logs the bit values left by the last CheckRequest call.
                Log.E(string.Format("NULL ERROR IN Interface >> pageChangeRequestBit({0} >> weldRequestBit{1}", pageChangeRequestBit, weldRequestBit), nameof(CheckInitCondition));
                return null;
            }
        }


        /// <summary>
        /// Waits, with TimeoutSec converted to milliseconds as the limit, for PageChgReq to read
        /// true.
        /// </summary>
        SequenceActionResult GetPLCPageChangeRequestOn(SequenceContext context, string id, SequenceActionResult param)
        {
            //RetryUntilSuccess : 대기 시간이 끝나기 전까진 조건을 성공할때까지 계속 retry
            int retval = context.RetryUntilSuccess(() => _PLC.ReadBit(eCommonBitInput.PageChgReq).Item2 == true, _InitParam.TimeoutSec * 1000, 10);
            if (retval == SequenceResult.ActionFailed)
            {
                Log.FuncE("Get PLC Page Change Request On Timeout !", nameof(GetPLCPageChangeRequestOn));
                return null;
            }

            Log.W(string.Format("PLC Page Change Request On"), nameof(GetPLCPageChangeRequestOn));

            return SequenceAction.Ok();
        }
        /// <summary>
        /// Without NeedPageNo this step only sets the acknowledge bit. With it, it echoes the page
        /// number, loads that page's objects, derives beam powers, updates the laser and waits
        /// until the laser confirms them before acknowledging. Any failure returns null before the
        /// acknowledge is set.
        /// </summary>
        SequenceActionResult SetPCPageChangeRequestACKOn(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_InitParam.NeedPageNo)
            {
                Thread.Sleep(100);
                _PLCPageNo = _PLC.ReadWord(eCommonWordInput.PageNo).Item2;
                // Echoes the page number read from the PLC back on the PC's output word.
                _PLC.WriteWord(eCommonWordOutput.PageNo, _PLCPageNo, AuroraPLC.PLCBase.ePLCDevice.M);
                Log.D(string.Format("When PageChangeReq is ON;{0}", _PLCPageNo), nameof(SetPCPageChangeRequestACKOn));

                // The old list is cleared and replaced before UnpackRecipes appends to it, so no
                // objects from the previous page are carried over.
                _UnpackDrawObject?.Clear();
                _UnpackDrawObject = new List<IDrawObject>();
                // Page numbers are 1-based: page 1 reads Layers[0], and page 3 with only two
                // layers is rejected, as is page 0.
                if (_PLCPageNo > 0 && Models.Layers.Count() > _PLCPageNo - 1) UnpackRecipes(Models.Layers[_PLCPageNo - 1].Objects);
                else
                {
                    Log.E(string.Format("[Page Change Req] Page No is not proper;{0};{1}", Models.Layers.Count(), _PLCPageNo), nameof(SetPCPageChangeRequestACKOn));
                    return null;
                }

                // ScannerParamID is 1-based: an ID of 3 selects ScannerParams[2]. When the page
                // has no objects, entry 0 is used and an error is logged, but the step goes on.
                int nArrayIndFor_UnpackDrawObject = 0;
                if (_UnpackDrawObject.Count > 0)
                {
                    nArrayIndFor_UnpackDrawObject = _UnpackDrawObject[0].ScannerParamID - 1;
                }
                else
                {
                    nArrayIndFor_UnpackDrawObject = 0;
                    Log.E("[Page Change Req] Draw Objects is zero", nameof(SetPCPageChangeRequestACKOn));
                }

                // LaserPower1 gives the center beam and LaserPower2 the ring beam; each is cast to
                // int, dropping the fraction.
                _CenterBeamPower = (int)ScannerCanvasUserCtrl.ScannerParams[nArrayIndFor_UnpackDrawObject].LaserPower1;
                _RingBeamPower = (int)ScannerCanvasUserCtrl.ScannerParams[nArrayIndFor_UnpackDrawObject].LaserPower2;

                // Center share in percent. For example, center 300 and ring 100 give round(30000 /
                // 400) = 75. When both are 0, the ratio is set to 100, which also avoids dividing
                // by zero.
                _CenterRingRatio = 0;
                if (_CenterBeamPower == 0 && _RingBeamPower == 0) _CenterRingRatio = 100;
                else _CenterRingRatio = (int)Math.Round((double)(100 * _CenterBeamPower) / (_CenterBeamPower + _RingBeamPower), 0);

                // Only DS-type lasers get calibrated powers: table 1u for the center beam and 2u
                // for the ring beam. The ratio above is already taken from the uncalibrated
                // values.
                if (_Laser.Config.TruFiberType == eTruFiberType.DS)
                {
                    _CenterBeamPower = _LaserPowerCalParam.CalibrateWattToWatt(_CenterBeamPower, 1u);
                    _RingBeamPower = _LaserPowerCalParam.CalibrateWattToWatt(_RingBeamPower, 2u);
                }

                // 레이저 프로그램 Ready 응답
                int retval = context.RetryUntilSuccess(_Laser.GetLaserReady, _InitParam.TimeoutSec * 1000, 1);
                if (retval == SequenceResult.ActionFailed)
                {
                    Log.E(string.Format("[Page Change Req] Laser Program Ready Timeout When LaserReady"), nameof(SetPCPageChangeRequestACKOn));
                    return null;
                }
                Log.D(string.Format("[Page Change Req] Laser Program Ready OK"), nameof(SetPCPageChangeRequestACKOn));

                // Word indexes 14, 15 and 16 carry center power, ring power and ratio, the same
                // indexes LaserReadyResponse reads back.
                List<(int, int, bool)> SetProgramSrc = new List<(int, int, bool)>();
                SetProgramSrc.Add((14, _CenterBeamPower, true));
                SetProgramSrc.Add((15, _RingBeamPower, true));
                SetProgramSrc.Add((16, _CenterRingRatio, true));
                // The wait for program completion runs only when this call returns true.
                if (_LaserTruFiber.UpdatesDatasIfChanged(SetProgramSrc))
                {
                    retval = context.RetryUntilSuccess(_LaserTruFiber.GetProgramCompleted, _InitParam.TimeoutSec * 1000, 10);
                    if (retval == SequenceResult.ActionFailed)
                    {
                        Log.E(string.Format("[Page Change Req] Laser Program Completed Timeout When Parameter Changes"), nameof(SetPCPageChangeRequestACKOn));
                        return null;
                    }
                    Log.D(string.Format("[Page Change Req] Laser Program Completed OK When Data Updated"), nameof(SetPCPageChangeRequestACKOn));
                }
                // Retries until the laser's words hold the new values and the laser reports ready.
                retval = context.RetryUntilSuccess(() => LaserReadyResponse(), _InitParam.TimeoutSec * 1000, 1);
                if (retval == SequenceResult.ActionFailed)
                {
                    Log.E(string.Format("[Page Change Req] Laser Program Ready Timeout When LaserReadyResponse"), nameof(SetPCPageChangeRequestACKOn));
                    return null;
                }
                Log.D(string.Format("[Page Change Req] Laser Program Ready OK When ReadyResponse"), nameof(SetPCPageChangeRequestACKOn));
            }

            // Set in both cases, after any laser update has been confirmed; bits use device B,
            // while page words use device M.
            _PLC.WriteBit(eCommonBitOutput.PageChgAck, true, AuroraPLC.PLCBase.ePLCDevice.B);
            Log.W(string.Format("Set PC Page Change Request ACK On"), nameof(SetPCPageChangeRequestACKOn));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Depth-first flattening: each Group is replaced by its sub-objects, to any depth, and the
        /// other objects are appended to _UnpackDrawObject in order. A null list adds nothing.
        /// </summary>
        private static void UnpackRecipes(List<IDrawObject> recipes)
        {
            if (recipes == null)
                return;

            for (int i = 0; i < recipes.Count; i++)
            {
                if (recipes[i] is Group)
                {
                    var group = recipes[i] as Group;
                    UnpackRecipes(group.SubObjects);
                }
                else
                {
                    _UnpackDrawObject.Add(recipes[i]);
                }
            }
        }

        /// <summary>
        /// In simulation this always succeeds. Otherwise all three words must match the computed
        /// fields and the laser must report ready.
        /// </summary>
        private bool LaserReadyResponse()
        {
            if (ApplicationExt.IsSimulation) return true;

            return (_LaserTruFiber.GetWriteInputWord(14) == _CenterBeamPower &&
                    _LaserTruFiber.GetWriteInputWord(15) == _RingBeamPower &&
                    _LaserTruFiber.GetWriteInputWord(16) == _CenterRingRatio &&
                    _LaserTruFiber.GetLaserReady()); // 레이저 응답 체크
        }

        /// <summary>
        /// Second half of the handshake: waits for the PLC to drop its request after seeing the
        /// acknowledge.
        /// </summary>
        SequenceActionResult GetPLCPageChangeRequestOff(SequenceContext context, string id, SequenceActionResult param)
        {
            int retval = context.RetryUntilSuccess(() => _PLC.ReadBit(eCommonBitInput.PageChgReq).Item2 == false, _InitParam.TimeoutSec * 1000, 10);
            if (retval == SequenceResult.ActionFailed)
            {
                Log.FuncE($"Get PLC Page Change Request OFF Timeout ! : {eCommonBitInput.PageChgReq}", nameof(GetPLCPageChangeRequestOff));
                return null;
            }

            Log.W($"Get PLC Page Change Request OFF Complete : {eCommonBitInput.PageChgReq}", nameof(GetPLCPageChangeRequestOff));

            return SequenceAction.Ok();
        }

        /// <summary>
        /// When NeedPageNo is set, re-reads the page number but does not write it back, then clears
        /// the acknowledge so the PLC can raise a new request.
        /// </summary>
        SequenceActionResult SetPCPageChangeRequestACKOff(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_InitParam.NeedPageNo)
            {
                _PLCPageNo = _PLC.ReadWord(eCommonWordInput.PageNo).Item2;
                Log.D(string.Format("When PageChangeReq is OFF;{0}", _PLCPageNo), nameof(SetPCPageChangeRequestACKOff));
            }

            _PLC.WriteBit(eCommonBitOutput.PageChgAck, false, AuroraPLC.PLCBase.ePLCDevice.B);
            Log.W(string.Format("Set PC Page Change Request ACK Off"), nameof(SetPCPageChangeRequestACKOff));

            return SequenceAction.Ok();
        }


        /// <summary>
        /// The time is taken before the wait. The step returns Ok whatever RetryUntilSuccess
        /// returns; CheckInitCondition routes here only after reading WeldReq on.
        /// </summary>
        SequenceActionResult GetPLCWeldRequestOn(SequenceContext context, string id, SequenceActionResult param)
        {
            WeldReqTime = DateTime.Now; // 데모 확인용 시간 측정 ms 단위
            context.RetryUntilSuccess(() => _PLC.ReadBit(eCommonBitInput.WeldReq).Item2 == true, _InitParam.TimeoutSec * 1000, 10);

            Log.W(string.Format("Get PLC Weld Request On"), nameof(GetPLCWeldRequestOn));

            return SequenceAction.Ok();
        }

        /// <summary>
        /// The output carries the page number, Success set to true and the weld-request time;
        /// IsComplete is left at its default.
        /// </summary>
        SequenceActionResult Complete(SequenceContext context, string id, SequenceActionResult param)
        {
            var outparam = new SeqWaitWeldOrChangePage_OutParam
            {
                PLCPageNo = _PLCPageNo,
                Success = true,
                _WeldReqTime = WeldReqTime
            };

            Log.D("CheckWeldingComplete Sequence Complete", nameof(Complete));

            return SequenceAction.Ok(outparam);
        }

        /// <summary>
        /// The stop and forced-error callbacks only log a warning.
        /// </summary>
        void OnStopped(SequenceContext context)
        {
            Log.W("SequenceAction Ok : OnStopped", nameof(OnStopped));
        }
        void OnForceError(SequenceContext context, string arg2)
        {
            Log.W("SequenceAction Ok : OnForceError", nameof(OnForceError));
        }
        /// <summary>
        /// When NeedPageNo is set, reads the page word and echoes it to the output; returns true
        /// once PageChgReq reads false.
        /// </summary>
        private bool UpdatePLCPageWord()
        {
            if (_InitParam.NeedPageNo)
            {
                _PLCPageNo = _PLC.ReadWord(eCommonWordInput.PageNo).Item2;
                _PLC.WriteWord(eCommonWordOutput.PageNo, _PLCPageNo, AuroraPLC.PLCBase.ePLCDevice.M);
            }

            return _PLC.ReadBit(eCommonBitInput.PageChgReq).Item2 == false;
        }

        /// <summary>
        /// Reads both bits on every call and stores them in the static fields; returns true when at
        /// least one is on.
        /// </summary>
        private bool CheckRequest()
        {
            pageChangeRequestBit = _PLC.ReadBit(eCommonBitInput.PageChgReq).Item2;
            weldRequestBit = _PLC.ReadBit(eCommonBitInput.WeldReq).Item2;

            return pageChangeRequestBit || weldRequestBit;
        }

        /// <summary>
        /// Returns true without checking anything, so Sequence_Enter always passes this step.
        /// </summary>
        private bool InitSequenceVariable(SequenceContext context)
        {
            return true;
        }
        private void InitDev(SequenceContext context)
        {
            _PLC = context.GetPLC();
        }

        /// <summary>
        /// Only the "PLC" device is listed. Any listed device that is not activated makes the
        /// result false.
        /// </summary>
        private bool CheckDeviceReady(SequenceContext context)
        {
            var targetDevs = new List<string>()
            {
                "PLC"
            };

            var deviceIsActive = true;
            foreach (var devId in targetDevs)
            {
                if (!context.Devices[devId].IsActivated)
                {
                    deviceIsActive &= false;
                }
            }
            return deviceIsActive;
        }

        /// <summary>
        /// Returns true only when both helper checks pass; as written, both helpers return true
        /// without checking anything.
        /// </summary>
        private bool CheckCondition(SequenceContext context)
        {
            if (CheckCondition_Interlock() == true)
            {
                if (InitializeDeviceStatus(context) == true)
                {
                    return true;
                }
            }

            return false;
        }

        private bool InitializeDeviceStatus(SequenceContext context)
        {
            return true;
        }

        private bool CheckCondition_Interlock()
        {
            return true;
        }
    }

    /// <summary>
    /// Inputs: CurrentPageNo is read only when NeedPageNo is set, and TimeoutSec, in seconds, is
    /// the limit for each timed wait.
    /// </summary>
    public class SeqWaitWeldOrChangePage_InitParam : WeldingCommon.Sequences.InitParam
    {
        public short CurrentPageNo { get; set; }
        public bool NeedPageNo { get; set; }
        public DataModel Models { get; set; }
        public int TimeoutSec { get; set; }
    }
    /// <summary>
    /// PLCPageNo is the last page number read or set by the sequence.
    /// </summary>
    public class SeqWaitWeldOrChangePage_OutParam : WeldingCommon.Sequences.OutParam
    {
        public bool IsComplete { get; set; }
        public short PLCPageNo { get; set; }
        public DateTime _WeldReqTime { get; set; } // 데모 확인용 시간 측정 ms 나옴.
    }
}
