// Plain stand-in for the vision libraries Matrox.MatroxImagingLibrary, MilCommon, VisionCommon, MilUI, VisionUI (+ .Camera) and GUI: images are handles into an in-memory table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Matrox.MatroxImagingLibrary
{
    public class MIL_ID
    {
        internal MIL_ID(long id)
        {
            Id = id;
        }

        internal long Id { get; }

        public override bool Equals(object obj)
        {
            MIL_ID other = obj as MIL_ID;
            return !ReferenceEquals(other, null) && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id.ToString(CultureInfo.InvariantCulture);
        }

        // a null MIL_ID compares as M_NULL (id 0), like an unset MIL id
        public static bool operator ==(MIL_ID a, MIL_ID b)
        {
            return IdOf(a) == IdOf(b);
        }

        public static bool operator !=(MIL_ID a, MIL_ID b)
        {
            return IdOf(a) != IdOf(b);
        }

        private static long IdOf(MIL_ID image)
        {
            return ReferenceEquals(image, null) ? 0 : image.Id;
        }
    }

    public static class MIL
    {
        public static readonly MIL_ID M_NULL = new MIL_ID(0);
    }
}

namespace MilCommon
{
    using Matrox.MatroxImagingLibrary;

    public static class MilEnvironment
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<long, (int Width, int Height)> _Images = new Dictionary<long, (int Width, int Height)>();
        private static long _LastId;

        internal static MIL_ID AllocImage(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "Image size must be positive.");
            }

            long id = Interlocked.Increment(ref _LastId);
            lock (_Lock)
            {
                _Images[id] = (width, height);
            }
            return new MIL_ID(id);
        }

        internal static bool TryGetSize(MIL_ID image, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (ReferenceEquals(image, null) || image.Id == 0)
            {
                return false;
            }

            lock (_Lock)
            {
                if (!_Images.TryGetValue(image.Id, out var size))
                {
                    return false;
                }
                width = size.Width;
                height = size.Height;
                return true;
            }
        }

        public static MIL_ID CloneImage(MIL_ID image)
        {
            if (!TryGetSize(image, out int width, out int height))
            {
                return MIL.M_NULL;
            }
            return AllocImage(width, height);
        }

        public static MIL_ID GetOverlayImage(VisionCommon.ICameraDisplay display, MIL_ID image)
        {
            MilCameraDisplay milDisplay = display as MilCameraDisplay;
            if (milDisplay == null)
            {
                return MIL.M_NULL;
            }

            lock (milDisplay.SyncRoot)
            {
                if (milDisplay.LastImageWidth <= 0 || milDisplay.LastImageHeight <= 0)
                {
                    return MIL.M_NULL;
                }
                return AllocImage(milDisplay.LastImageWidth, milDisplay.LastImageHeight);
            }
        }

        public static void FreeImage(MIL_ID image)
        {
            if (ReferenceEquals(image, null))
            {
                return;
            }

            lock (_Lock)
            {
                _Images.Remove(image.Id);
            }
        }

        internal static void SaveImage(MIL_ID image, string path)
        {
            if (!TryGetSize(image, out int width, out int height))
            {
                throw new ArgumentException("The image is not allocated.", nameof(image));
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
            {
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    public interface IMilCameraDisplay : VisionCommon.ICameraDisplay
    {
    }

    internal class MilCameraDisplay : IMilCameraDisplay
    {
        internal readonly object SyncRoot = new object();
        internal int LastImageWidth;
        internal int LastImageHeight;

        public void ClearMeasureGraphics()
        {
        }

        public void ClearTrainGraphics()
        {
        }

        public void ClearFindGraphics()
        {
        }

        internal void SetLastImage(int width, int height)
        {
            lock (SyncRoot)
            {
                LastImageWidth = width;
                LastImageHeight = height;
            }
        }
    }

    public class ModelFinderResult : VisionCommon.BaseResult
    {
        public System.Windows.Point ImagePosition;
        public double Score;
    }

    public class PatternMatchingResult : VisionCommon.BaseResult
    {
        public System.Windows.Point ImagePosition;
        public double Score;
    }
}

namespace VisionCommon
{
    using Matrox.MatroxImagingLibrary;
    using MilCommon;

    public enum eDisplayType
    {
        AutoRun,
    }

    public enum ePatternType
    {
        ModelFinder,
        ArcFinder,
        ModelFinderInspectionEx,
        PatternMatching,
    }

    public enum eFoundStatus
    {
        NotFound,
        Found,
    }

    public class FovInfo
    {
        internal int CameraWidth = 1280;
        internal int CameraHeight = 1024;
        internal List<PatternInfo> Patterns = new List<PatternInfo>
        {
            new PatternInfo { PatternType = ePatternType.ModelFinder },
            new PatternInfo { PatternType = ePatternType.ModelFinder },
            new PatternInfo { PatternType = ePatternType.ModelFinder },
            new PatternInfo { PatternType = ePatternType.ModelFinder },
        };

        public object ToSubSysInfo()
        {
            return this;
        }
    }

    public class FovRecipe
    {
    }

    public class CamConfig
    {
    }

    public static class VisionRecipeManager
    {
        private static readonly List<FovInfo> _FovInfos = new List<FovInfo> { new FovInfo() };

        public static List<FovInfo> GetFovInfos()
        {
            return _FovInfos;
        }
    }

    public static class FovPatternAgentManager
    {
        private static readonly PatternAgentBase _Agent = new PatternAgentBase();

        public static PatternAgentBase GetAgent(object subSysInfo)
        {
            return _Agent;
        }
    }

    public static class CameraDisplayManager
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<FovInfo, MilCameraDisplay> _Displays = new Dictionary<FovInfo, MilCameraDisplay>();

        public static ICameraDisplay GetDisplay(FovInfo fov)
        {
            if (fov == null)
            {
                return null;
            }

            lock (_Lock)
            {
                if (!_Displays.TryGetValue(fov, out MilCameraDisplay display))
                {
                    display = new MilCameraDisplay();
                    _Displays[fov] = display;
                }
                return display;
            }
        }
    }

    public static class CameraAgentManager
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<FovInfo, CameraAgentBase> _Agents = new Dictionary<FovInfo, CameraAgentBase>();

        public static CameraAgentBase GetCameraAgent(FovInfo fov)
        {
            if (fov == null)
            {
                return null;
            }

            lock (_Lock)
            {
                if (!_Agents.TryGetValue(fov, out CameraAgentBase agent))
                {
                    agent = new CameraAgentBase(fov);
                    _Agents[fov] = agent;
                }
                return agent;
            }
        }
    }

    public class PatternAgentBase
    {
        public List<PatternInfo> GetMainPatterns(FovInfo fov)
        {
            if (fov == null)
            {
                return new List<PatternInfo>();
            }
            return new List<PatternInfo>(fov.Patterns);
        }

        public PatternResult Find(PatternInfo pattern, object image, ICameraDisplay display, object roi)
        {
            PatternResult result = new PatternResult { Status = eFoundStatus.NotFound, Results = new List<BaseResult>() };
            if (!MilEnvironment.TryGetSize(image as MIL_ID, out int width, out int height))
            {
                return result;
            }

            System.Windows.Point centre = new System.Windows.Point(width / 2.0, height / 2.0);
            if (pattern != null && pattern.PatternType == ePatternType.PatternMatching)
            {
                result.Results.Add(new PatternMatchingResult { ImagePosition = centre, Score = 100 });
            }
            else
            {
                result.Results.Add(new ModelFinderResult { ImagePosition = centre, Score = 100 });
            }
            result.Status = eFoundStatus.Found;
            return result;
        }

        public void Draw(PatternInfo pattern, PatternResult result, ICameraDisplay display)
        {
        }
    }

    public class PatternInfo
    {
        public ePatternType PatternType;
    }

    public class PatternResult
    {
        public eFoundStatus Status;
        public List<BaseResult> Results = new List<BaseResult>();
    }

    public class BaseResult
    {
    }

    public interface ICameraDisplay
    {
        void ClearMeasureGraphics();
        void ClearTrainGraphics();
        void ClearFindGraphics();
    }

    public class CameraAgentBase
    {
        internal CameraAgentBase(FovInfo fov)
        {
            Fov = fov;
        }

        internal FovInfo Fov { get; }

        public void StopLive()
        {
        }

        public void GrabSync(ICameraDisplay display, ref object image)
        {
            int width = Fov.CameraWidth;
            int height = Fov.CameraHeight;
            MIL_ID grabbed = MilEnvironment.AllocImage(width, height);
            image = grabbed;

            MilCameraDisplay milDisplay = display as MilCameraDisplay;
            if (milDisplay != null)
            {
                milDisplay.SetLastImage(width, height);
            }
        }
    }
}

namespace MilUI
{
    public class CameraView : System.Windows.Controls.UserControl
    {
    }
}

namespace VisionUI
{
    public static class IpViewManager
    {
        public static MilUI.CameraView CreateCameraView(VisionCommon.FovInfo fov, VisionCommon.eDisplayType displayType)
        {
            return new MilUI.CameraView();
        }
    }
}

namespace VisionUI.Camera
{
    using VisionCommon;

    public class CameraUcManager
    {
        public static CameraUcManager Instance = new CameraUcManager();

        public void StartLiveAll(eDisplayType displayType)
        {
        }

        public void StopLiveAll()
        {
        }
    }
}

namespace GUI
{
    public class MainPage
    {
        public global::CoreUnit.Scanner.UserControl.ScannerCanvas.ScannerCanvasUserCtrl ScannerCanvasCtrlAutoPage;
        public global::CoreUnit.Scanner.UserControl.ScannerCanvas.ScannerCanvasUserCtrl ScannerCanvasCtrlTeaching;
    }
}
