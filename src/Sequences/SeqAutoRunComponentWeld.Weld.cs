/*
 * These are the welding steps of an automatic run. A vision step measures the cell's position
 * offset. The current page's drawing objects are selected and packed into the upload parameters
 * together with that offset. The PLC is told the weld is busy, and the lasers are gated on while
 * the scanner runs the uploaded list; then the timings are recorded. The steps share state through
 * the fields below, so their order matters: the vision result must come before the upload
 * parameters are built, GenerateWeldingObject must run before the upload, and WaitWeldingStart
 * must run before ExecuteWelding, because it starts the interface timer. A step reports failure by
 * returning null instead of a result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Aurora.Api;
using AuroraLaserScanner;
using CoreUnit.Control.UserControl.Canvas;
using IxdaTec.Device;
using IxdaTec.Device.IO;
using VisionCommon;
using WeldingCommon;
using WeldingCommon.Sequences;
using static WeldingCommon.Status;

namespace IxdaTec.Sequences
{
    partial class SeqAutoRunComponentWeld
    {
        /// <summary>
        /// One-based page number: GenerateWeldingObject reads layer _PageNo - 1, so page 1 is layer
        /// 0, and 0 or a page past the last layer throws.
        /// </summary>
        private int _PageNo = 1;
        /// <summary>
        /// The cell offsets are written only by a successful vision result. After a failed find
        /// they keep their earlier values, which are zero until the first success.
        /// </summary>
        private double _CellOffsetX = 0;
        private double _CellOffsetY = 0;
        /// <summary>
        /// The same list number is used both for the upload parameters and for ExecuteList, so the
        /// list that is filled is the list that is run.
        /// </summary>
        private eListNo _WeldingScannerListNo = eListNo.List1;
        /// <summary>
        /// Time in milliseconds between switching both laser control outputs on and starting the
        /// scanner list.
        /// </summary>
        private int _LaserEmissionGateDelayMs = 15;

        /// <summary>
        /// Uses only the first FOV. It clears the display's measure, find and train graphics and
        /// stops live view before handing a new init parameter to the vision sub-sequence.
        /// </summary>
        private SequenceActionResult SetMilModelFinder_SeqParams(SequenceContext context, string id, SequenceActionResult param)
        {
            var fovInfo = VisionRecipeManager.GetFovInfos()[0];
            _CameraDisplay = CameraDisplayManager.GetDisplay(fovInfo);
            _CameraAgent = CameraAgentManager.GetCameraAgent(fovInfo);

            _CameraDisplay.ClearMeasureGraphics();
            _CameraDisplay.ClearFindGraphics();
            _CameraDisplay.ClearTrainGraphics();
            _CameraAgent.StopLive();

            Log.I($"Set MIL Model Finder Seq Param; Page No : {_PageNo}", nameof(SetMilModelFinder_SeqParams));
            return SequenceAction.Ok(new SeqScoutFlyingVision_InitParam());
        }

        private SequenceActionResult GetMilModelFinder_SeqResult(SequenceContext context, string id, SequenceActionResult param)
        {
            // On failure the processing data is flagged vision NG and the run fails here. On
            // success the flag is cleared and the offsets are replaced.
            var seqResult = param.Param as SeqScoutFlyingVision_OutParam;
            if (!seqResult.Success)
            {
                GetProcessingWeldingData().IsVisionNG = true;
                Log.E("Failed MIL Model Finder Sequence", nameof(GetMilModelFinder_SeqResult));
                return null;
            }

            GetProcessingWeldingData().IsVisionNG = false;
            _CellOffsetX = seqResult.OffsetX;
            _CellOffsetY = seqResult.OffsetY;
            Log.I($"Cell Position Offset X : {_CellOffsetX}, Y : {_CellOffsetY}", nameof(GetMilModelFinder_SeqResult));
            return SequenceAction.Ok();
        }

        private SequenceActionResult GenerateWeldingObject(SequenceContext context, string id, SequenceActionResult param)
        {
            // Keeps a reference to the page's object list, not a copy, so the upload sees that
            // layer's objects as they are then.
            _SelectedDrawObjectList = _ScannerCanvasUserCtrl.Model.Layers[_PageNo - 1].Objects;
            Log.I($"Welding Objects of Page {_PageNo} : {_SelectedDrawObjectList.Count}", nameof(GenerateWeldingObject));
            return SequenceAction.Ok();
        }

        private SequenceActionResult SetUploadWeldingList_SeqParams(SequenceContext context, string id, SequenceActionResult param)
        {
            SetWorkingPosition(eWorkingPosition.DownloadWeldingProc);

            // Each centre offset is the system parameter plus the measured cell offset. For
            // example, a parameter X of 1.5 with a measured X of 0.2 gives 1.7.
            var seqParam = new SeqUploadWeldingList_InitParam
            {
                NeedSetLaserTiming = true,
                IncludeListStartEnd = true,
                CellMeasureCenterOffsetX = _SystemParameter.CellPosMeasureCenterOffsetX + _CellOffsetX,
                CellMeasureCenterOffsetY = _SystemParameter.CellPosMeasureCenterOffsetY + _CellOffsetY,
                SelectedDrawObjectList = _SelectedDrawObjectList,
                WeldingScannerListNo = _WeldingScannerListNo,
            };
            return SequenceAction.Ok(seqParam);
        }

        private SequenceActionResult GetUploadWeldingList_SeqResult(SequenceContext context, string id, SequenceActionResult param)
        {
            var seqResult = param.Param as SeqUploadWeldingList_OutParam;
            if (!seqResult.Success)
            {
                Log.E("Failed UploadWeldingList Sequence", nameof(GetUploadWeldingList_SeqResult));
                return null;
            }

            return SequenceAction.Ok();
        }

        private SequenceActionResult WaitWeldingStart(SequenceContext context, string id, SequenceActionResult param)
        {
            SetWorkingPosition(eWorkingPosition.SendPlcReadyAck);
            // Starts the interface timer. ExecuteWelding subtracts it at the end, so the interface
            // time includes the 200 ms wait below and the whole weld.
            _InterfaceStartTime = DateTime.Now;

            // Busy is raised first, and complete is cleared only after 200 ms.
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, true);
            Thread.Sleep(200);
            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_COMPLETE, false);

            Log.I($"Weld Busy On, Weld Complete Off; Page No : {_PageNo}", nameof(WaitWeldingStart));
            return SequenceAction.Ok();
        }

        /// <summary>
        /// The steps run in this order: gate the core and ring lasers on, wait the gate delay, run
        /// the list and block until it finishes, then gate both off. The weld time spans only the
        /// list execution and excludes the gate delay. For example, a start at 12.000 s and an end
        /// at 12.850 s stores "850".
        /// </summary>
        private SequenceActionResult ExecuteWelding(SequenceContext context, string id, SequenceActionResult param)
        {
            SetWorkingPosition(eWorkingPosition.ProcessWeld);
            _IO._iOUnit.WriteDoBit((int)PAIX_PrismaticScanner.ePrismaticDOAddress.CoreLaser_Control, true);
            _IO._iOUnit.WriteDoBit((int)PAIX_PrismaticScanner.ePrismaticDOAddress.RingLaser_Control, true);
            Thread.Sleep(_LaserEmissionGateDelayMs);

            _WeldStartTime = DateTime.Now;
            GetProcessingWeldingData().WeldingStartTime = _WeldStartTime;
            _Scanner.ExecuteList(_WeldingScannerListNo);
            _Scanner.WaitForListTaskCompleted();

            _IO._iOUnit.WriteDoBit((int)PAIX_PrismaticScanner.ePrismaticDOAddress.CoreLaser_Control, false);
            _IO._iOUnit.WriteDoBit((int)PAIX_PrismaticScanner.ePrismaticDOAddress.RingLaser_Control, false);

            _WeldEndTime = DateTime.Now;
            _WeldSpanTime = _WeldEndTime.Subtract(_WeldStartTime);
            GetProcessingWeldingData().WeldingEndTime = _WeldEndTime;
            GetProcessingWeldingData().WeldingSpanTimeMilliseconds = _WeldSpanTime.TotalMilliseconds.ToString();

            // After the weld, the record is saved, the scanner jumps back to 0,0 and correction
            // table 1 is selected. Only then is busy cleared; complete is not set here.
            _Scanner.SaveRecord("AutoRunComponentWeld");
            _Scanner.JumpAbs(0, 0, eFunctionType.None);
            _Scanner.SelectCorrectionTable(1);

            _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_WELD_BUSY, false);
            _InterfaceSpanTime = DateTime.Now.Subtract(_InterfaceStartTime);
            Log.I($"[TactTime] Page({_PageNo}) Welding : {_WeldSpanTime.TotalMilliseconds}ms, Interface : {_InterfaceSpanTime.TotalMilliseconds}ms", nameof(ExecuteWelding));

            SetWorkingPosition(eWorkingPosition.LoadingCompletion);
            return SequenceAction.Ok();
        }

        /// <summary>
        /// Depth-first search for the first drawing object, descending into groups. Empty groups
        /// return null and are skipped. For example, [empty group, group {A, B}, C] gives A. An
        /// empty list, or one holding only empty groups, gives null.
        /// </summary>
        private static IDrawObject FirstObject(List<IDrawObject> objects)
        {
            foreach (var drawObject in objects)
            {
                var first = drawObject is Group group ? FirstObject(group.SubObjects) : drawObject;
                if (first != null) return first;
            }
            return null;
        }
    }
}
