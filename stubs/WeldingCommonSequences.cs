// Working replacement of WeldingCommon.Sequences (+ .Main): the shared sequences, their params and the SequenceContext extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using Aurora.Api;
using CoreUnit.Control.UserControl.Canvas;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using WeldingCommon.Devices;
using WeldingCommon.Settings;

namespace WeldingCommon.Sequences
{
    public class InitParam { }
    public class OutParam { public bool Success { get; set; } }

    public static class SequenceContextEx
    {
        public static T GetSetting<T>(this SequenceContext context, string key) where T : class => context.Settings[key] as T;
        public static AuroraLaser.Laser GetLaser(this SequenceContext context) => context.Devices["Laser"] as AuroraLaser.Laser;
        public static AuroraLaserScanner.Scanner GetLaserScanner(this SequenceContext context) => context.Devices["Scanner"] as AuroraLaserScanner.Scanner;
        public static PLCController GetPLC(this SequenceContext context) => context.Devices["PLC"] as PLCController;
        public static AuroraIO.IODevice GetIOUnit(this SequenceContext context) => context.Devices["IO_Board"] as AuroraIO.IODevice;
        public static AuroraLBAD.LBAD GetLBAD(this SequenceContext context) => context.Devices["LBAD"] as AuroraLBAD.LBAD;
        public static AuroraOCT.OCT GetOCT(this SequenceContext context) => context.Devices["OCT"] as AuroraOCT.OCT;
        public static AuroraChiller.SmcChiller GetChiller(this SequenceContext context) => context.Devices["Chiller"] as AuroraChiller.SmcChiller;
        public static LightDevice GetLight(this SequenceContext context) => context.Devices["Light"] as LightDevice;
    }

    public class CommonSequenceManager
    {
        static readonly SeqUploadWeldingList _SeqUploadWeldingList = new SeqUploadWeldingList();

        public virtual void Register(IAuroraEnvironment aurora, SequenceRegister register) =>
            register("SeqUploadWeldingList", _SeqUploadWeldingList.Builder());

        public static SequenceBuilder GetSeqBuilder_SeqUploadWeldingList() => _SeqUploadWeldingList.Builder();
    }

    // Sequences that the equipment only registers: they start and end.
    public abstract class PlainSequence
    {
        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.Flows(builder.Init > builder.Final);
            return builder;
        }
    }

    public class SeqMarkGrid : PlainSequence { }
    public class SeqScannerCalibration : PlainSequence { }
    public class SeqReportCellResult : PlainSequence { }
    public class SeqScoutNormal : PlainSequence { }
    public class SeqTeachingRun : PlainSequence { }

    // Uploads the selected draw objects (groups unpacked), shifted by the cell offset, into the scanner's welding list.
    public class SeqUploadWeldingList
    {
        const string SEQ_UPLOAD = "[SeqUploadWeldingList] Upload";

        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.AddAction(SEQ_UPLOAD, Upload);
            builder.Flows(builder.Init > builder[SEQ_UPLOAD] > builder.Final);
            return builder;
        }

        static SequenceActionResult Upload(SequenceContext context, string id, SequenceActionResult param)
        {
            var initParam = param.Param as SeqUploadWeldingList_InitParam;
            var scanner = context.GetLaserScanner();
            if (initParam?.SelectedDrawObjectList == null || scanner == null || !scanner.IsActivated)
                return SequenceAction.Ok(new SeqUploadWeldingList_OutParam { Success = false });

            var points = new List<(double X, double Y)>();
            foreach (var point in Points(initParam.SelectedDrawObjectList))
                points.Add((point.X + initParam.CellMeasureCenterOffsetX, point.Y + initParam.CellMeasureCenterOffsetY));
            scanner.SetList(initParam.WeldingScannerListNo, points);
            return SequenceAction.Ok(new SeqUploadWeldingList_OutParam { Success = true });
        }

        internal static IEnumerable<UnitPoint> Points(IEnumerable<IDrawObject> objects)
        {
            foreach (var drawObject in objects)
            {
                switch (drawObject)
                {
                    case Group group: foreach (var point in Points(group.SubObjects)) yield return point; break;
                    case Line line: yield return line.P1; yield return line.P2; break;
                    case Arc arc: yield return arc.Center; break;
                    case Dot dot: yield return dot.P1; break;
                    case Spline spline: foreach (var point in spline.Points) yield return point; break;
                }
            }
        }
    }

    // Reads the cell and lot id from the PLC into the processing data.
    public class SeqReceiveCellInfo
    {
        const string SEQ_RECEIVE = "[SeqReceiveCellInfo] Receive";

        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.AddAction(SEQ_RECEIVE, (context, id, param) =>
            {
                var plc = context.GetPLC();
                var data = Status.GetProcessingWeldingData();
                data.CellId = plc.ReadText(PLCController.eCommonWordInput.CellId, 10);
                data.LotId = plc.ReadText(PLCController.eCommonWordInput.LotId, 8);
                return SequenceAction.Ok(new SeqReceiveCellInfo_OutParam { Success = true });
            });
            builder.Flows(builder.Init > builder[SEQ_RECEIVE] > builder.Final);
            return builder;
        }
    }

    // Grabs the first FOV's camera, finds its first pattern and gives the found offset from the image centre in mm.
    public class SeqScoutFlyingVision
    {
        const string SEQ_SCOUT = "[SeqScoutFlyingVision] Grab And Find";

        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.AddAction(SEQ_SCOUT, Scout);
            builder.Flows(builder.Init > builder[SEQ_SCOUT] > builder.Final);
            return builder;
        }

        static SequenceActionResult Scout(SequenceContext context, string id, SequenceActionResult param)
        {
            var fov = VisionRecipeManager.GetFovInfos().First();
            var display = CameraDisplayManager.GetDisplay(fov);
            var agent = FovPatternAgentManager.GetAgent(fov.ToSubSysInfo());
            var camera = CameraAgentManager.GetCameraAgent(fov);
            object image = null;
            camera.StopLive();
            camera.GrabSync(display, ref image);
            var result = agent.Find(agent.GetMainPatterns(fov).First(), image, display, null);
            var outParam = new SeqScoutFlyingVision_OutParam { Success = result.Status == eFoundStatus.Found };
            if (outParam.Success && MilCommon.MilEnvironment.TryGetSize((MIL_ID)image, out var width, out var height))
            {
                var found = result.Results.First() is MilCommon.ModelFinderResult modelFinder ? modelFinder.ImagePosition : ((MilCommon.PatternMatchingResult)result.Results.First()).ImagePosition;
                var system = context.GetSetting<SystemParameter>("SystemParameterILSOS");
                var mmPerPixel = system.CameraPixelSize / system.LensMagnification / 1000;
                outParam.OffsetX = (found.X - width * 0.5) * mmPerPixel;
                outParam.OffsetY = (height * 0.5 - found.Y) * mmPerPixel;
            }
            MilCommon.MilEnvironment.FreeImage((MIL_ID)image);
            return SequenceAction.Ok(outParam);
        }
    }

    public class SeqReceiveCellInfo_InitParam : InitParam { }
    public class SeqReceiveCellInfo_OutParam : OutParam { }

    public class SeqScoutFlyingVision_InitParam : InitParam { }
    public class SeqScoutFlyingVision_OutParam : OutParam
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }

    public class SeqTeachingRun_InitParam : InitParam
    {
        public bool IsObjectSelectAll { get; set; }
        public bool IsUseExternalObjects { get; set; }
        public List<IDrawObject> ExternalObjects { get; set; }
        public bool UseStream { get; set; }
        public bool UseBlow { get; set; }
        public int IntervalTimeBlowOn { get; set; }
        public int IntervalTimeBlowOff { get; set; }
        public bool NeedSetLaserTiming { get; set; }
        public double CellCenterOffsetX { get; set; }
        public double CellCenterOffsetY { get; set; }
    }
    public class SeqTeachingRun_OutParam : OutParam { }

    public class SeqUploadWeldingList_InitParam : InitParam
    {
        public bool NeedSetLaserTiming { get; set; }
        public bool IncludeListStartEnd { get; set; }
        public double CellMeasureCenterOffsetX { get; set; }
        public double CellMeasureCenterOffsetY { get; set; }
        public List<IDrawObject> SelectedDrawObjectList { get; set; }
        public AuroraLaserScanner.eListNo WeldingScannerListNo { get; set; }
    }
    public class SeqUploadWeldingList_OutParam : OutParam { }
}

namespace WeldingCommon.Sequences.Main
{
    // Handshake of one PLC request bit and one PC answer bit (M area).
    public class SeqExecutePlcBitInterface
    {
        const string SEQ_EXECUTE = "[SeqExecutePlcBitInterface] Execute";

        public SequenceBuilder Builder()
        {
            var builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.AddAction(SEQ_EXECUTE, Execute);
            builder.Flows(builder.Init > builder[SEQ_EXECUTE] > builder.Final);
            return builder;
        }

        static SequenceActionResult Execute(SequenceContext context, string id, SequenceActionResult param)
        {
            var initParam = (SeqExecutePlcBitInterface_InitParam)param.Param;
            var plc = context.GetPLC();
            int get = Convert.ToInt32(initParam.GetAddress), set = Convert.ToInt32(initParam.SetAddress);
            Func<bool, int, bool> waitGet = (on, seconds) =>
                context.RetryUntilSuccess(() => plc.ReadBit(get, AuroraPLC.PLCBase.ePLCDevice.M).Item2 == on, seconds * 1000, 10) == 0;

            bool success;
            if (initParam.IsSetMode)
            {
                plc.WriteBit(set, true, AuroraPLC.PLCBase.ePLCDevice.M);
                success = waitGet(true, initParam.TimeoutSec);
                plc.WriteBit(set, false, AuroraPLC.PLCBase.ePLCDevice.M);
                success = success && waitGet(false, initParam.TimeoutSec);
            }
            else
            {
                success = waitGet(true, initParam.FirstTimeoutSec);
                if (success)
                {
                    plc.WriteBit(set, true, AuroraPLC.PLCBase.ePLCDevice.M);
                    success = waitGet(false, initParam.TimeoutSec);
                    plc.WriteBit(set, false, AuroraPLC.PLCBase.ePLCDevice.M);
                }
            }
            return SequenceAction.Ok(new SeqExecutePlcBitInterface_InitParam.SeqExecutePlcBitInterface_OutParam { Success = success });
        }
    }

    public class SeqCheckWeldingComplete : PlainSequence { }

    public class SeqExecutePlcBitInterface_InitParam : InitParam
    {
        public Enum GetAddress { get; set; }
        public Enum SetAddress { get; set; }
        public int TimeoutSec { get; set; }
        public int FirstTimeoutSec { get; set; }
        public bool IsSetMode { get; set; }

        public class SeqExecutePlcBitInterface_OutParam : OutParam { }
    }
}
