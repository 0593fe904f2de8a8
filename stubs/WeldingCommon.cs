// Working replacement of the maker's shared library WeldingCommon (root namespace, .Models, .Recipes): equipment status, light device and the common equipment setup.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aurora;
using Aurora.Api;
using WeldingCommon.Data;
using WeldingCommon.Settings;

namespace WeldingCommon
{
    public static class Status
    {
        static readonly WeldingData _ProcessingData = new WeldingData();

        public static eEqpStatus EquipmentStatus;
        public static bool RMSUse { get; set; }
        public static eWorkingPosition WorkingPosition { get; private set; }

        // The processing data's upload items are the "UploadDatas" setting's items.
        public static WeldingData GetProcessingWeldingData()
        {
            if (AuroraEnvironment.Current?.SettingEntry["UploadDatas"] is SettingUploadDataList uploadDatas)
                _ProcessingData.UploadProcessDatas = uploadDatas.UploadProcessDatas;
            return _ProcessingData;
        }

        public static void SetWorkingPosition(eWorkingPosition position) => WorkingPosition = position;

        public static void SetStatus(eEqpStatus status)
        {
            EquipmentStatus = status;
            AuroraEnvironment.Current?.EventPublisher.Publish(new EventMessage("Status", "EventEquipmentStatusChange", status));
        }
    }

    public enum eEqpStatus { IDLE, AUTORUN }

    public enum eWorkingPosition
    {
        None, HOME, PanelAndEqLink, Progress, AutoRunReady, ReadCellData, DownloadWeldingProc,
        SendPlcReadyAck, ProcessWeld, LoadingCompletion, CheckCycleStop, SaveProcData, LotReady,
        SequenceCheckCondition, SequenceWaitWeldingRequest, SequenceActionCompleteWeldInterface,
        SequenceResultDataProcessing, Finished,
    }

    // Plain stand-in of the vision light controller: keeps its channel values.
    public class LightDevice : IDevice
    {
        readonly List<int> _Values = new List<int> { 0, 0, 0, 0 };

        public bool IsActivated { get; set; }
        public IReadOnlyList<int> Values => _Values;

        public bool CheckLightOnAndValue(int value) => IsActivated && _Values.All(v => v == value);

        public void SetLightValue(List<int> values)
        {
            _Values.Clear();
            _Values.AddRange(values);
        }
    }

    public class CommonDeviceIds { }
    public class CommonSequenceIds { }

    public class CommonEquipmentSetup : IEquipmentSetup
    {
        static readonly Logger Log = new Logger(nameof(CommonEquipmentSetup));

        protected IAuroraEnvironment AuroraEnv => AuroraEnvironment.Current;

        protected Task ActivateDevices() => AuroraEnvironment.Current.ActivateDevices();

        public virtual void BuildMainStatusView(MainStatusBuilder builder)
        {
            foreach (var device in new[] { "PLC", "Laser", "Scanner", "IO_Board" }) builder.AddDeviceActiveStatus(device);
        }

        public virtual string GetEquipmentName() => "WeldingCommon";

        public void OnSetAlarm(int code, bool isHeavy) => Log.W($"Alarm {code} set (heavy: {isHeavy})", nameof(OnSetAlarm));

        public virtual void OnStartUp() => Log.I("Started up", nameof(OnStartUp));

        public virtual void OnShutDown() => Log.I("Shut down", nameof(OnShutDown));

        public virtual void OnPostDeviceActivated(string dev) => Log.I($"{dev} activated", nameof(OnPostDeviceActivated));

        public virtual void RegisterDevices(IDeviceRegistry registry)
        {
            bool isSimul = ApplicationExt.IsSimulation;
            registry.Register("Scanner", () => new AuroraLaserScanner.Scanner("Scanner", isSimul), null);
            registry.Register("Light", () => new LightDevice(), null);
            registry.Register("LBAD", () => new AuroraLBAD.LBAD("LBAD", isSimul), null);
            registry.Register("OCT", () => new AuroraOCT.OCT("OCT", isSimul), null);
            registry.Register("Chiller", () => new AuroraChiller.SmcChiller("Chiller", isSimul), null);
        }

        public virtual void RegisterRecipes(RecipeRegister register) { }

        public virtual void RegisterModels(ModelRegister register) { }

        public virtual void RegisterSequences(SequenceRegister register) { }

        public virtual void RegisterSettings(SettingRegister register)
        {
            register("Equipment", new EquipmentInfo(), null);
            register("Sequence", new SequenceSetting(), null);
            register("SystemParameterILSOS", new SystemParameter(), null);
            register("LaserPowerCalParam", new LaserPowerCalParam(), null);
            register("RmsDatas", new SettingRmsDataList(), null);
        }

        public virtual void RegisterServices(Aurora.Api.Services.IServiceRegistry register) { }

        public virtual void RegisterViews(Aurora.Api.Manager.IViewManager manager) { }
    }
}

namespace WeldingCommon.Models
{
    public class EquipmentSpecificModel
    {
        public bool UseBlow { get; set; }
        public bool UseStream { get; set; }
        public int IntervalTimeBlowOn { get; set; }
        public int IntervalTimeBlowOff { get; set; }
    }

    public static class EquipmentSpecificModelUtil
    {
        // The activated recipe's name and the registered equipment specific model.
        public static (string, EquipmentSpecificModel) GetCurrentRecipeEquipmentSpecificModel()
        {
            var env = AuroraEnvironment.Current;
            env.Models.TryGetValue("EquipmentSpecificModel", out var model);
            return (env.RecipeManager.ActivatedRecipe()?.Name, model as EquipmentSpecificModel);
        }
    }
}

namespace WeldingCommon.Recipes
{
    public class ScannerObjectTeachingRecipe { }
}
