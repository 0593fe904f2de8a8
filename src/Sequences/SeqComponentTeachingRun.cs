/*
 * Runs a teaching weld of drawing objects from the teaching scanner canvas as a step sequence.
 * Sequence_Enter gathers devices and settings, CheckInitCondition checks alarms and switches the
 * scanner to correction table 2, blow is turned on, and StartWelding splits the chosen objects
 * into a queue of batches. A loop around CheckEndList then takes the batch at the queue front,
 * loads its scanner parameters into the upload data, builds the scanner list through the
 * UploadWeldingList subsequence and executes it. The batch is dequeued only after it has been
 * welded. When the queue is empty the scanner is reset, blow is turned off and success is stored
 * in the context. Most run state lives in static fields, so every run overwrites values that all
 * instances share.
 */
using Aurora.Api;
using Aurora.View;
using AuroraIO.Vendor.PAIX;
using AuroraLaser;
using AuroraLaser.Trumpf;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using IxdaTec.Device;
using IxdaTec.Device.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Data;
using WeldingCommon.Sequences;
using WeldingCommon.Settings;
using WeldingCommon.Utils;
using static Aurora.Api.SequenceAction;

namespace IxdaTec.Sequences
{
    /// <summary>
    /// Holds no state between runs except the PLC handle and the static fields, which each run
    /// resets or reassigns in its early steps.
    /// </summary>
    public class SeqComponentTeachingRun
    {
        private static readonly Logger Log = new Logger(nameof(SeqComponentTeachingRun));
        /// <summary>
        /// Each step id is used both as a builder key and in the flows, and CheckEndList returns
        /// two of them as branch names, so any rename must keep all uses in step.
        /// </summary>
        private const string SEQ_ENTER = "[" + nameof(SeqComponentTeachingRun) + "] SEQ_ENTER";
        private const string SEQ_CHECK_INIT_CONDITION = "[" + nameof(SeqComponentTeachingRun) + "] Check Init Condition";
        private const string SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ = "[" + nameof(SeqComponentTeachingRun) + "] Set Sequence Param (UploadWeldingList Seq)";
        private const string SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ = "[" + nameof(SeqComponentTeachingRun) + "] Process (UploadWeldingList Seq)";
        private const string SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ = "[" + nameof(SeqComponentTeachingRun) + "] Get Sequence Result (UploadWeldingList Seq)";

        private const string SEQ_SET_BLOW_ON = "[" + nameof(SeqComponentTeachingRun) + "] Set Blow On";
        private const string SEQ_SET_BLOW_OFF = "[" + nameof(SeqComponentTeachingRun) + "] Set Blow Off";
        private const string SEQ_SAVE_RESULT_DATA = "[" + nameof(SeqComponentTeachingRun) + "] Save Result Data";
        private const string SEQ_COMPLETE = "[" + nameof(SeqComponentTeachingRun) + "] SEQ_COMPLETE";
        private const string SEQ_UPDATE_COMPONENT_WELDING_PARAMETERS = "[" + nameof(SeqComponentTeachingRun) + "] Update Component Welding Parameters";
        private const string SEQ_START_WELDING = "[" + nameof(SeqComponentTeachingRun) + "] Start All Welding";
        private const string SEQ_DO_COMPONENT_WELDING = "[" + nameof(SeqComponentTeachingRun) + "] Do Component Welding";
        private const string SEQ_CHECK_END_LIST = "[" + nameof(SeqComponentTeachingRun) + "] Check End List";
        private const string SEQ_END_WELDING = "[" + nameof(SeqComponentTeachingRun) + "] End All Welding";



        /// <summary>
        /// KEY_SEQUENCE_RESULT is written false by CheckInitCondition on failure and true by
        /// SaveResultData, and Complete reads it; KEY_SEQUENCE_START_TIME is written when the init
        /// check passes.
        /// </summary>
        private static class ContextKey
        {
            public const string KEY_SEQUENCE_RESULT = "KEY_SEQUENCE_RESULT_" + nameof(SeqComponentTeachingRun);
            public const string KEY_SEQUENCE_START_TIME = "KEY_SEQUENCE_START_TIME_" + nameof(SeqComponentTeachingRun);
        }

        /// <summary>
        /// Multiplied by 1000 to give the 10000 passed to the laser-ready retries.
        /// </summary>
        private const int timeoutSeconds = 10;
        private SeqTeachingRun_InitParam _InitParam = null;
        /// <summary>
        /// Static handles assigned by InitDev at the start of each run and then used by most later
        /// steps and by both stop handlers.
        /// </summary>
        private static Scanner _Scanner;
        private static PAIX_PrismaticScanner _IO;
        private Laser _Laser;
        private ILaser _LaserDevice;
        private LaserTruFiber _LaserTruFiber;
        private LaserPowerCalParam _LaserPowerCalParam;
        private PLCControllerPrismaticScanner _plc;
        private SystemParameter _SystemParameter = null;

        private ScannerCanvasUserCtrl _ScannerCanvasUserCtrl;
        private static SequenceSetting _SequenceSetting;
        private eListNo _WeldingScannerListNo;
        private List<IDrawObject> _SelectedObjectList;
        /// <summary>
        /// Batches still to weld. The parameter and upload steps only peek at the front batch, and
        /// DoComponentWelding dequeues it, so CheckEndList sees the count fall by one per loop.
        /// </summary>
        private Queue<List<IDrawObject>> _DivideObjectsQueue;
        private List<IDrawObject> _TargetObjects;

        private static DateTime _WeldingStartTime;
        private static TimeSpan _MeasurementSpanTime;
        /// <summary>
        /// Cumulative time spent on scanner record operations across the whole run;
        /// CheckInitCondition resets it to zero.
        /// </summary>
        private static TimeSpan _ScannerSaveLogTime;
        private static DateTime _partialWeldingStartTime;

        private static bool _LaserPowerControlByRatio = false;

        /// <summary>
        /// Container Num
        /// </summary>
        private static int _CountWeldingObject = 0;
        /// <summary>
        /// Current Index
        /// </summary>
        private static int _CurrentObjectIndex = 0;
        /// <summary>
        /// Before Index
        /// </summary>
        private static int _BeforeObjectIndex = 0;
        /// <summary>
        /// ObjectChange Welding Point ScannerParam Program No
        /// </summary>
        private static int _BeforeProgramNo = -1;
        /// <summary>
        /// ObjectChange Welding Point ScannerParam Parameter No
        /// </summary>
        private static int _BeforeParameterNo = -1;

        /// <summary>
        /// Beam powers and the center share in percent, recomputed for every batch in
        /// UpdateComponentWeldingParameters.
        /// </summary>
        private static int _CenterBeamPower;
        private static int _RingBeamPower;
        private static int _CenterRingRatio;

        private static double _LaserPowerRatio;

        /// <summary>
        /// Registers every step and wires three flows. The first runs setup up to the CheckEndList
        /// decision. The second is the per-batch loop that returns to that decision. The third is
        /// the ending path chosen once the queue is empty.
        /// </summary>
        public SequenceBuilder Builder()
        {
            var _builder = new SequenceBuilder(1000, true, LogLevel.Debug);

            _builder.AddAction(SEQ_ENTER, Sequence_Enter);
            _builder.AddAction(SEQ_CHECK_INIT_CONDITION, CheckInitCondition);
            _builder.AddAction(SEQ_SET_BLOW_ON, SetBlowOn);
            _builder.AddAction(SEQ_START_WELDING, StartWelding);
            // A decision rather than an action: its string return value picks which outgoing flow
            // is taken.
            _builder.AddDecision(SEQ_CHECK_END_LIST, CheckEndList);

            _builder.AddAction(SEQ_UPDATE_COMPONENT_WELDING_PARAMETERS, UpdateComponentWeldingParameters);

            _builder.AddAction(SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ, SetUploadWeldingList_SeqParams);
            _builder.AddSubsequence(SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ, CommonSequenceManager.GetSeqBuilder_SeqUploadWeldingList());
            _builder.AddAction(SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ, GetUploadWeldingList_SeqResult);

            _builder.AddAction(SEQ_DO_COMPONENT_WELDING, DoComponentWelding);

            _builder.AddAction(SEQ_END_WELDING, EndWelding);
            _builder.AddAction(SEQ_SET_BLOW_OFF, SetBlowOff);
            _builder.AddAction(SEQ_SAVE_RESULT_DATA, SaveResultData);
            _builder.AddAction(SEQ_COMPLETE, Complete);


            // Setup path; blow is switched on before the batch queue is built and before any
            // welding starts.
            _builder.Flows(
                _builder.Init
                > _builder[SEQ_ENTER]
                > _builder[SEQ_CHECK_INIT_CONDITION]
                > _builder[SEQ_SET_BLOW_ON]
                > _builder[SEQ_START_WELDING]
                > _builder[SEQ_CHECK_END_LIST]
            );

            // Per-batch loop; the upload subsequence must run between setting its parameters and
            // reading its result, and welding comes last so the uploaded list is executed.
            _builder.Flows(
                _builder[SEQ_CHECK_END_LIST]
                > _builder[SEQ_UPDATE_COMPONENT_WELDING_PARAMETERS]
                > _builder[SEQ_SET_PARAMS_UPLOAD_WELDING_LIST_SEQ]
                > _builder[SEQ_DO_ID_UPLOAD_WELDING_LIST_SEQ]
                > _builder[SEQ_GET_RESULT_UPLOAD_WELDING_LIST_SEQ]
                > _builder[SEQ_DO_COMPONENT_WELDING]
                > _builder[SEQ_CHECK_END_LIST]
            );

            // Ending path; EndWelding resets the scanner before blow is turned off, and the result
            // is saved before Complete reads it.
            _builder.Flows(
                _builder[SEQ_CHECK_END_LIST]
                > _builder[SEQ_END_WELDING]
                > _builder[SEQ_SET_BLOW_OFF]
                > _builder[SEQ_SAVE_RESULT_DATA]
                > _builder[SEQ_COMPLETE]
                > _builder.Final
            );

            // Hooks for a stopped or force-errored run, both of which do the same scanner and blow
            // cleanup.
            _builder.OnStopped(OnStopped);
            _builder.OnForceError(OnForceError);

            return _builder;
        }

        private SequenceActionResult Sequence_Enter(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.I("SeqTeachingRun Start", nameof(Sequence_Enter));

            // Uses an as cast, so anything other than a SeqTeachingRun_InitParam gives null here,
            // while later steps read its fields without a null check.
            this._InitParam = param.Param as SeqTeachingRun_InitParam;


            this._SystemParameter = context.GetSetting<SystemParameter>("SystemParameterILSOS");
            this._Laser = context.GetLaser();
            // The ref argument lets the laser fill _LaserDevice.
            this._Laser.GetLaserDevice(ref this._LaserDevice);
            // Looked up only while _plc is null, so one instance keeps the same PLC across runs.
            if (_plc == null) this._plc = context.Devices["PLC"] as PLCControllerPrismaticScanner;
            this._LaserPowerCalParam = context.GetSetting<LaserPowerCalParam>("LaserPowerCalParam");
            // Loads the center and ring beam calibration files whose paths come from the setting's
            // own properties.
            this._LaserPowerCalParam.Initialize(
                this._LaserPowerCalParam.PowerCalibrationCenterBeamCSVFile,
                this._LaserPowerCalParam.PowerCalibrationRingBeamCSVFile
            );
            _SequenceSetting = context.Settings["Sequence"] as SequenceSetting;


            // Sets the static _Scanner and _IO before any later step uses them.
            InitDev(context);

            // If the scanner or IO board is not activated, alarm 202001 is raised and null is
            // returned instead of Ok.
            if (!CheckDeviceReady(context))
            {
                AlarmManager.Alarm(202001);
                Log.E("The devices are not active.", nameof(Sequence_Enter));

                return null;
            }

            if (!InitSequenceVariable(context))
            {
                AlarmManager.Alarm(202002);

                return null;
            }

            return Ok();
        }

        private void InitDev(SequenceContext context)
        {
            _Scanner = context.GetLaserScanner();
            _IO = context.Devices["IO_Board"] as PAIX_PrismaticScanner;
        }

        private bool CheckDeviceReady(SequenceContext context)
        {
            // Every listed device is checked without stopping early, so the result is false if
            // even one of them is inactive.
            List<string> deviceNames = new List<string> { "Scanner", "IO_Board" };
            bool result = true;

            foreach (var deviceName in deviceNames)
            {
                if (!context.Devices[deviceName].IsActivated) result = false;
            }

            return result;
        }

        private bool InitSequenceVariable(SequenceContext context)
        {
            // Objects always come from the teaching canvas of the main page, and list number List1
            // is used both for uploading and for ExecuteList.
            var mainPage = CommonHelper.GetMainPage();
            _ScannerCanvasUserCtrl = mainPage.ScannerCanvasCtrlTeaching;
            _WeldingScannerListNo = eListNo.List1;

            _SelectedObjectList = FindObjects();

            return true;
        }

        private List<IDrawObject> FindObjects()
        {
            List<IDrawObject> objects = null;

            // Source order: external objects if requested, otherwise the whole active layer if
            // select-all is set, otherwise the canvas selection.
            if (_InitParam.IsUseExternalObjects)
            {
                objects = _InitParam.ExternalObjects;
            }
            else
            {
                if (_InitParam.IsObjectSelectAll)
                {
                    objects = _ScannerCanvasUserCtrl.Model.ActiveLayer.Objects;
                }
                else
                {
                    objects = _ScannerCanvasUserCtrl.Canvas.Model.SelectedObjects;
                }
            }

            return objects;
        }

        private SequenceActionResult CheckInitCondition(SequenceContext context, string id, SequenceActionResult param)
        {
            // Runs the interlock check and then the device setup; if either fails, alarm 202003 is
            // raised and false is stored as the result.
            if (!CheckCondition())
            {
                AlarmManager.Alarm(202003);
                Log.E("Condition is not in state to start sequence.", nameof(CheckInitCondition));

                context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, false);

                return null;
            }

            #region DivideObjectsQueue

            // These counters are static, so they are reset here so that values from an earlier run
            // do not carry over.
            _CurrentObjectIndex = 0;
            _BeforeObjectIndex = 0;
            _CountWeldingObject = 0;
            _BeforeParameterNo = -1;
            _BeforeProgramNo = -1;
            _ScannerSaveLogTime = TimeSpan.Zero;

            #endregion DivideObjectsQueue

            context.PutValue(ContextKey.KEY_SEQUENCE_START_TIME, DateTime.Now);

            Log.D("ComponentTeachingRun Sequence CheckInitCondition", nameof(CheckInitCondition));

            return Ok();
        }

        private bool CheckCondition()
        {
            if (CheckCondition_Interlock())
            {
                if (InitializeDeviceStatus())
                {
                    return true;
                }
            }

            return false;
        }

        private bool CheckCondition_Interlock()
        {
            // Any high-level alarm blocks the start and is also shown to the operator as a warning
            // toast.
            if (AlarmManager.HasAlarmLevelHigh())
            {
                Log.E("Clear Heavy Alarms For Welding!", nameof(CheckCondition_Interlock));

                MessageUtil.ShowWarningToast(string.Format("Clear Heavy Alarms For Welding!"));

                return false;
            }

            return true;
        }

        private bool InitializeDeviceStatus()
        {
            // Table 2 stays selected for the whole run; EndWelding switches back to table 1.
            _Scanner.SelectCorrectionTable(2);

            return true;
        }

        private SequenceActionResult SetBlowOn(SequenceContext context, string id, SequenceActionResult param)
        {
            // When UseBlow is off, the blow output is left untouched.
            if (!_InitParam.UseBlow)
            {
                return Ok();
            }

            // blow supply on
            _IO._iOUnit.WriteDoBit((int)(PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY), true);
            // After the blow output is set, the step waits IntervalTimeBlowOn milliseconds before
            // the sequence moves on to welding.
            Thread.Sleep(_InitParam.IntervalTimeBlowOn);
            Log.D(string.Format("[ComponentTeachingRun] Blow ON Complete"));

            return Ok();
        }

        private void SaveScannerRecordFileFormat()
        {
            // Saves the record only when record signals are enabled, and adds the time taken to
            // the run total.
            if (_Scanner.Config.UseRecordSignal)
            {
                var st = DateTime.Now;

                _Scanner.SaveStackRecord("Normal");

                _ScannerSaveLogTime += DateTime.Now.Subtract(st);
            }
        }

        private SequenceActionResult StartWelding(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.D(string.Format("[ComponentTeachingRun] Start Component Welding"));
            // Start of the whole run; EndWelding subtracts it to get the total weld time.
            _WeldingStartTime = DateTime.Now;
            // The queue is built once per run, and the loop then consumes it one batch at a time.
            _DivideObjectsQueue = BuildDivideObjectsQueue(_SelectedObjectList);
            Log.I($"Divided DrawObjects List Count[{_DivideObjectsQueue.Count}]");
            return Ok();
        }

        /// <summary>
        /// Splits a list into runs of consecutive objects that share a ScannerParamID, keeping the
        /// original order. For IDs [1,1,2,1] it gives [[1,1],[2],[1]]; the last 1 starts a new list
        /// because only neighbours are merged.
        /// </summary>
        public static Queue<List<IDrawObject>> SplitByScannerParamID(List<IDrawObject> source)
        {
            var result = new Queue<List<IDrawObject>>();
            // A null or empty source gives an empty queue.
            if (source == null || source.Count == 0) return result;

            List<IDrawObject> current = null;
            int? currentScannerParamID = null;

            foreach (var obj in source)
            {
                // The first object, or a change of ID, starts a new list. The list is enqueued at
                // once and filled by the following objects.
                if (current == null || currentScannerParamID != obj.ScannerParamID)
                {
                    current = new List<IDrawObject>();
                    result.Enqueue(current);
                    currentScannerParamID = obj.ScannerParamID;
                }
                current.Add(obj);
            }

            return result;
        }

        /// <summary>
        /// Builds the batch queue in source order. Each top-level Group becomes a batch of its own,
        /// and the plain objects between groups are split by ScannerParamID. For [a(1), G, b(1),
        /// c(2)] the result is [[a],[G],[b],[c]].
        /// </summary>
        private static Queue<List<IDrawObject>> BuildDivideObjectsQueue(List<IDrawObject> source)
        {
            var result = new Queue<List<IDrawObject>>();
            if (source == null || source.Count == 0) return result;

            var buffer = new List<IDrawObject>();

            foreach (var obj in source)
            {
                // The pending buffer is flushed before the group is added, so the order of batches
                // still matches the source order.
                if (obj is Group)
                {
                    // flush Buffer First(Keep Order)
                    if (buffer.Count > 0)
                    {
                        foreach (var list in SplitByScannerParamID(buffer))
                            result.Enqueue(list);

                        buffer.Clear();
                    }
                    // add Group as independent list
                    result.Enqueue(new List<IDrawObject> { obj });
                }
                else
                {
                    // Plain objects collect in the buffer until the next group or the end of the
                    // source.
                    FlattenIntoBuffer(obj, buffer);
                }
            }

            // flush reamin buffer
            if (buffer.Count > 0)
            {
                foreach (var list in SplitByScannerParamID(buffer))
                    result.Enqueue(list);
            }

            return result;
        }

        // IDrawObject to list and flatten recursively
        private static void FlattenIntoBuffer(IDrawObject obj, List<IDrawObject> buffer)
        {
            // Expands groups recursively, depth first, so their leaf objects are added in the same
            // order as the subobjects.
            if (obj is Group group)
            {
                foreach (var sub in group.SubObjects)
                    FlattenIntoBuffer(sub, buffer);
            }
            else
            {
                buffer.Add(obj);
            }
        }

        private string CheckEndList(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            // An empty queue ends the loop. The returned strings must equal step ids registered in
            // Builder.
            if (_DivideObjectsQueue.Count == 0) return SEQ_END_WELDING;

            // stack current record file
            if (_Scanner.Config.UseRecordSignal)
            {
                var st = DateTime.Now;

                _Scanner.InitializeRecord();

                _ScannerSaveLogTime += DateTime.Now.Subtract(st);
            }

            return SEQ_UPDATE_COMPONENT_WELDING_PARAMETERS;
        }

        private SequenceActionResult UpdateComponentWeldingParameters(SequenceContext context, string id, SequenceActionResult param)
        {
            _partialWeldingStartTime = System.DateTime.Now;

            // Peek and not Dequeue, because SetUploadWeldingList_SeqParams has to see the same
            // front batch.
            List<IDrawObject> currentDrawObjectList = _DivideObjectsQueue.Peek();

            // The first object's ID picks the parameter set for the whole batch, and ScannerParams
            // is indexed from zero. For example, ID 3 reads ScannerParams[2].
            var targetIndex = currentDrawObjectList[0].ScannerParamID - 1;
            Log.I($"Remain Divided DrawObjects Count[{currentDrawObjectList.Count}] / ParameterNo[{targetIndex + 1}]");

            // The current slot comes from the second item of the PLC word read; a value of zero or
            // less is treated as slot 1.
            int SlotNo = _plc.ReadWord(PLCControllerPrismaticScanner.eWordInput.PLC_CURRENT_SLOT_NO).Item2;

            if (SlotNo <= 0) SlotNo = 1;

            // The upload entry is found by name. Slot 2 on page 5 gives "Power_2_5", and its value
            // is the sum of both laser powers, for example 300 + 100 = 400.
            var pwr = WeldingCommon.Status.GetProcessingWeldingData().UploadProcessDatas.Where(data => data.DataName == $"Power_{SlotNo}_{_SequenceSetting.LastPageNo}").FirstOrDefault();
            pwr.Value = ScannerCanvasUserCtrl.ScannerParams[targetIndex].LaserPower1 + ScannerCanvasUserCtrl.ScannerParams[targetIndex].LaserPower2;

            var vel = WeldingCommon.Status.GetProcessingWeldingData().UploadProcessDatas.Where(data => data.DataName == $"Velocity_{SlotNo}_{_SequenceSetting.LastPageNo}").FirstOrDefault();
            vel.Value = ScannerCanvasUserCtrl.ScannerParams[targetIndex].MarkSpeed;

            _CenterBeamPower = (int)ScannerCanvasUserCtrl.ScannerParams[targetIndex].LaserPower1;
            _RingBeamPower = (int)ScannerCanvasUserCtrl.ScannerParams[targetIndex].LaserPower2;
            // Center share in percent, rounded. For 300 and 100 it is round(30000 / 400) = 75;
            // when both are zero it is 100, so there is no division by zero.
            _CenterRingRatio = 0;
            if (_CenterBeamPower == 0 && _RingBeamPower == 0) _CenterRingRatio = 100;
            else _CenterRingRatio = (int)Math.Round((double)(100 * _CenterBeamPower) / (_CenterBeamPower + _RingBeamPower), 0);

            // Retries GetLaserReady for up to 10000. A timeout returns null instead of Ok.
            int ret = context.RetryUntilSuccess(this._Laser.GetLaserReady, timeoutSeconds * 1000);

            if (ret == (int)AuroraLaser.eResult.TimeOut)
            {
                Log.E($"[Page Change Req] Laser Program Ready Timeout When LaserReady");
                return null;
            }

            Log.D($"[Page Change Req] Laser Program Ready OK");

            List<(int mapIndex, int pwr, bool enable)> valMaps = new List<(int, int, bool)>();
            valMaps.Add((14, _CenterBeamPower, true));
            valMaps.Add((15, _RingBeamPower, true));
            valMaps.Add((16, _CenterRingRatio, true));

            return Ok();
        }

        private SequenceActionResult SetUploadWeldingList_SeqParams(SequenceContext context, string id, SequenceActionResult param)
        {
            // Sets the working position to PanelAndEqLink before the upload subsequence runs.
            Status.SetWorkingPosition(eWorkingPosition.PanelAndEqLink);

            // This parameter object is the Ok payload, and the flow hands it on to the
            // UploadWeldingList subsequence, which is the next step. Each cell offset is the
            // system offset plus the offset for this run.
            var seqParam = new SeqUploadWeldingList_InitParam
            {
                NeedSetLaserTiming = this._InitParam.NeedSetLaserTiming,
                IncludeListStartEnd = true,
                CellMeasureCenterOffsetX = this._SystemParameter.CellPosMeasureCenterOffsetX + _InitParam.CellCenterOffsetX,
                CellMeasureCenterOffsetY = this._SystemParameter.CellPosMeasureCenterOffsetY + _InitParam.CellCenterOffsetY,
                SelectedDrawObjectList = _DivideObjectsQueue.Peek(),
                WeldingScannerListNo = this._WeldingScannerListNo,
            };
            Log.W($"page {_SequenceSetting.LastPageNo}({Status.GetProcessingWeldingData().CellId}) : Cell Offset Value Check ; X : {_SystemParameter.CellPosMeasureCenterOffsetX} + {_InitParam.CellCenterOffsetX} ; Y : {_SystemParameter.CellPosMeasureCenterOffsetY} + {_InitParam.CellCenterOffsetY}");
            Log.D(string.Format("[ComponentTeachingRun] Set UploadWelindList Seq Param"));
            return Ok(seqParam);
        }

        private SequenceActionResult GetUploadWeldingList_SeqResult(SequenceContext context, string id, SequenceActionResult param)
        {
            Log.D(string.Format("[ComponentTeachingRun] Get UploadWelindList Seq Param"));
            // Reads the subsequence output; if Success is false, the step returns null instead of
            // Ok.
            var seqResult = param.Param as SeqUploadWeldingList_OutParam;
            if (!seqResult.Success)
            {
                Log.E($"[ComponentTeachingRun] Failed UploadWeldingList Sequence");
                return null;
            }

            return Ok();
        }

        private SequenceActionResult DoComponentWelding(SequenceContext context, string id, SequenceActionResult param)
        {
            // The front batch has already been uploaded, so it is removed here, and CheckEndList
            // later sees one fewer batch.
            _DivideObjectsQueue.Dequeue();
            Log.I($"UploadWeldingList Complete");
            Log.D(string.Format($"[ComponentTeachingRun] Component Welding Start idx :({_BeforeObjectIndex} ~ {_BeforeObjectIndex + _CountWeldingObject - 1})"));

            Log.D($"[ComponentTeachingRun] Check LaserReadyResponse");
            // Retries LaserReadyResponse for up to 10000, and a timeout returns null.
            // LaserReadyResponse returns true, so the first try succeeds.
            int ret = context.RetryUntilSuccess(LaserReadyResponse, timeoutSeconds * 1000, timeoutSeconds);

            if (ret == (int)AuroraLaser.eResult.TimeOut)
            {
                Log.E($"[ComponentTeachingRun] Laser Program Ready Timeout When LaserReadyResponse");
                return null;
            }

            Log.D($"[ComponentTeachingRun] Laser Program Ready OK When ReadyResponse");

            Status.SetWorkingPosition(eWorkingPosition.Progress);

            Log.I($"Welding List Space : {_Scanner.GetListSpace()}");

            // Measures only the list execution and the wait for it to finish; this time is shown
            // on the canvas label.
            DateTime chkTime = DateTime.Now;
            _Scanner.ExecuteList(this._WeldingScannerListNo);
            _Scanner.WaitForListTaskCompleted();
            _MeasurementSpanTime = DateTime.Now.Subtract(chkTime);
            Log.D($"[ComponentTeachingRun] Component Welding Complete Time : {_MeasurementSpanTime.TotalMilliseconds}");

            Log.D($"[ComponentTeachingRun] Laser Program Complete OK");

            // stack current record file
            if (_Scanner.Config.UseRecordSignal)
            {
                var st = DateTime.Now;

                _Scanner.StackRecord();

                _ScannerSaveLogTime += DateTime.Now.Subtract(st);
            }

            SaveScannerRecordFileFormat();
            Log.D($"[ComponentTeachingRun] SaveScannerRecordFileFormat Time : {_ScannerSaveLogTime.TotalMilliseconds}");

            // Runs from the start of UpdateComponentWeldingParameters, so it covers the parameter
            // update, the upload and the weld for this batch.
            var partialWeldingDuration = DateTime.Now.Subtract(_partialWeldingStartTime);
            Log.D($"[TactTime] Complete Partial Component Weld : {partialWeldingDuration.TotalMilliseconds}");
            _ScannerCanvasUserCtrl.TimeLabelUpdate(_MeasurementSpanTime.TotalMilliseconds, partialWeldingDuration.TotalMilliseconds);

            return Ok();
        }

        private bool LaserReadyResponse()
        {
            return true;
        }

        private SequenceActionResult EndWelding(SequenceContext context, string id, SequenceActionResult param)
        {
            // Total time from StartWelding to the end of the last batch.
            _MeasurementSpanTime = DateTime.Now.Subtract(_WeldingStartTime);
            Log.D($"[TactTime] Complete All Component Weld : {_MeasurementSpanTime.TotalMilliseconds}");

            // Both wobble DA channels are set to zero and the scanner jumps back to the origin.
            _Scanner.WriteDA(1, 0, eFunctionType.Wobbel);
            _Scanner.WriteDA(2, 0, eFunctionType.Wobbel);
            _Scanner.JumpAbs(0, 0);

            var chkTime = DateTime.Now;
            // Switches back to table 1; _MeasurementSpanTime is reused here to hold only the time
            // this switch takes.
            _Scanner.SelectCorrectionTable(1);
            _MeasurementSpanTime = DateTime.Now.Subtract(chkTime);
            Log.D($"[ComponentTeachingRun] Change SelectCorrectionTable Time : {_MeasurementSpanTime.TotalMilliseconds}");

            return Ok();
        }

        private SequenceActionResult SetBlowOff(SequenceContext context, string id, SequenceActionResult param)
        {
            if (!_InitParam.UseBlow)
            {
                return Ok();
            }

            // Waits IntervalTimeBlowOff milliseconds before clearing the blow output.
            Thread.Sleep(_InitParam.IntervalTimeBlowOff);

            // blow supply off
            _IO._iOUnit.WriteDoBit((int)(PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY), false);

            Log.D($"[ComponentTeachingRun] Blow OFF Complete");

            return Ok();
        }

        private SequenceActionResult SaveResultData(SequenceContext context, string id, SequenceActionResult param)
        {
            // The only place that stores true, and it runs only on the ending path after all
            // batches are done.
            context.PutValue(ContextKey.KEY_SEQUENCE_RESULT, true);

            return Ok();
        }

        private SequenceActionResult Complete(SequenceContext context, string id, SequenceActionResult param)
        {
            // If the key is missing, result stays false, and alarm 202000 is raised.
            context.TryGetValue(ContextKey.KEY_SEQUENCE_RESULT, out bool result);

            SeqTeachingRun_OutParam outParam = new SeqTeachingRun_OutParam { Success = result };

            if (!result)
            {
                AlarmManager.Alarm(202000);
            }
            Log.D("ComponentTeachingRun Sequence Complete", nameof(Complete));
            return Ok(outParam);
        }

        private void OnForceError(SequenceContext context, string arg2)
        {
            // Saves the record, stops execution, zeroes both wobble channels, and clears blow only
            // when it was in use, then returns the scanner to the origin.
            SaveScannerRecordFileFormat();

            _Scanner.StopExecution();
            _Scanner.WriteDA(1, 0, eFunctionType.Wobbel);
            _Scanner.WriteDA(2, 0, eFunctionType.Wobbel);
            if (_InitParam.UseBlow) _IO._iOUnit.WriteDoBit((int)(PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY), false);

            ForceLaserReady();
            Thread.Sleep(timeoutSeconds);
            _Scanner.JumpAbs(0, 0);
            Thread.Sleep(timeoutSeconds);

            Log.I("SequenceAction Ok : OnForceError");
        }

        private void OnStopped(SequenceContext context)
        {
            // Same cleanup as OnForceError, run when the sequence is stopped.
            SaveScannerRecordFileFormat();

            _Scanner.StopExecution();
            _Scanner.WriteDA(1, 0, eFunctionType.Wobbel);
            _Scanner.WriteDA(2, 0, eFunctionType.Wobbel);
            if (_InitParam.UseBlow) _IO._iOUnit.WriteDoBit((int)(PAIXIO.ePDOAddress.PDO_BLOW_SUPPLY), false);

            ForceLaserReady();
            Thread.Sleep(timeoutSeconds);
            _Scanner.JumpAbs(0, 0);
            Thread.Sleep(timeoutSeconds);

            Log.I("SequenceAction Ok : OnStopped");
        }

        private void ForceLaserReady()
        {
            if (!_Laser.IsSimul)
            {
                Log.I("SequenceAction Ok : Set Laser Ready");
            }
        }
    }
}
