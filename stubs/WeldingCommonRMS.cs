// Working replacement of WeldingCommon.RMS: the recipe management system's PLC exchange and the recipe change history.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using Aurora.Api;
using Aurora.Api.Manager;
using WeldingCommon.Devices;
using WeldingCommon.Settings;
using WeldingCommon.Utils.Diff;
using static AuroraPLC.PLCBase;

namespace WeldingCommon.RMS
{
    public class RMSHandler
    {
        // The RMS area of the PLC map: the PLC's rows from word 60 (PLC -> PC), the PC's from word 0x3C (PC -> PLC); the request and its ack are bit 0x25.
        const int PLC_RMS_ALLOC_START = 60;
        const int PC_RMS_ALLOC_START = 0x3C;
        const int RMS_PARAMETER_READ_REQUEST = 0x25;
        const int ConfirmTimeoutMs = 5000;

        protected IAuroraEnvironment _aurora;
        protected SettingRmsDataList _setting;
        protected IRecipeManager _recipeEntry;
        protected Logger Log = new Logger("RMSHandler");

        PLCController Plc => _aurora.DeviceManager["PLC"] as PLCController;

        public virtual void RegistryDeviceHandler(IAuroraEnvironment aurora)
        {
            _aurora = aurora;
            _setting = aurora.SettingEntry["RmsDatas"] as SettingRmsDataList;
            _recipeEntry = aurora.RecipeManager;
            aurora.EventObservable.AsObservable(PLCMonitor.EventRmsParameterReadRequest).Subscribe(OnParameterReadRequest);
        }

        public virtual void OnParameterReadRequest(EventMessage message)
        {
            if (UpdateRmsParameter() == 0) ReportChangeConfirm();
        }

        protected RmsReportData getReportData(string key) => _setting.RmsDatas.FirstOrDefault(row => row.Key == key);

        // Reads the PLC's RMS words into the rows; 0 when done.
        protected int UpdateRmsParameter()
        {
            var plc = Plc;
            if (plc == null) return -1;
            var (result, words) = plc.ReadWordBlock(PLC_RMS_ALLOC_START, _setting.RmsDatas.Count, ePLCDevice.D);
            if (result != 0) return result;
            for (int i = 0; i < words.Length; i++) _setting.RmsDatas[i].Value = words[i];
            return 0;
        }

        protected void UploadRmsParameter()
        {
            var words = _setting.RmsDatas.Select(row => (short)Math.Round(row.Value)).ToArray();
            Plc.WriteWordBlock(PC_RMS_ALLOC_START, words.Length, words, ePLCDevice.D, true);
        }

        // Acknowledges the PLC's request and waits, bounded, for the PLC to drop it.
        protected bool ReportChangeConfirm()
        {
            var plc = Plc;
            plc.WriteBit(RMS_PARAMETER_READ_REQUEST, true, ePLCDevice.M);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            bool dropped;
            while (!(dropped = !plc.ReadBit(RMS_PARAMETER_READ_REQUEST, ePLCDevice.M).Item2) && watch.ElapsedMilliseconds < ConfirmTimeoutMs)
                System.Threading.Thread.Sleep(10);
            plc.WriteBit(RMS_PARAMETER_READ_REQUEST, false, ePLCDevice.M);
            return dropped;
        }
    }

    // The recipe change history behind the Recipe Change History screen.
    public class RecipeChangeHandler
    {
        public List<string> History { get; } = new List<string>();

        public void RegistryDeviceHandler(IAuroraEnvironment aurora) =>
            aurora.EventObservable.AsObservable(ConstCommands.EventChangeRecipeInfo)
                .Subscribe(message => Record($"Activated {(message.Param as Data.RecipeInfo)?.Name}"));

        public void AppendChangedItem(string name, ObservableCollection<PropertyDiff> diffs)
        {
            foreach (var diff in diffs) Record($"{name}: {diff}");
        }

        void Record(string line)
        {
            lock (History) History.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
        }
    }

    public class RmsReportData
    {
        public string Key { get; set; }
        public double Value { get; set; }

        public T readValue<T>(T defaultValue)
        {
            try { return (T)Convert.ChangeType(Value, typeof(T)); }
            catch (Exception) { return defaultValue; }
        }
    }
}
