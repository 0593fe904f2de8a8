/*
 * Drives the automatic-run screen. It takes the recipe manager, scanner, PLC, alarm service, a
 * system parameter setting and four sequences from the environment. It then wires UI commands,
 * event subscriptions and a 100 ms dispatcher timer to the shared Status and its processing
 * welding data. A start request, from the UI command or an event, must pass a running check and a
 * confirmation box; it then sets two PLC auto status bits and starts the TDC auto-run sequence. A
 * stop clears those bits, sets status to idle, rolls back the recipe and selects scanner
 * correction table 1. Today's product count is zeroed and saved when the day changes.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Input;
using Aurora.Api.Manager;
using Aurora.Api;
using Microsoft.Win32;
using WeldingCommon;
using WeldingCommon.Data;
using WeldingCommon.Settings;
using WeldingCommon.Utils;
using IxdaTec.Device;
using IxdaTec.Sequences;
using System.Reactive.Linq;
using Aurora;
using Aurora.View;
using WeldingCommon.Views;
using AuroraPLC;
using static AuroraPLC.PLCBase;
using WeldingCommon.Popup;

namespace IxdaTec.Views
{
    public class UCMainAutoRunViewModel : UCCommonAutoRunViewModel
    {
        readonly IRecipeManager _RecipeManager;
        readonly AuroraLaserScanner.Scanner _Scanner;
        readonly IxdaTec.Device.PLCControllerPrismaticScanner _Plc;
        readonly IAlarmService _AlarmService;
        readonly ISequence _SeqAutoRun, _SeqPlcInterface, _SeqQTest, _SeqAutoRunTDC;

        /// <summary>
        /// _SystemParameter is not readonly because the reset paths reassign it from the setting
        /// entry before each change and save.
        /// </summary>
        ISettingEntry _SettingEntry;
        SystemParameter _SystemParameter;

        #region COMMAND
        public ICommand CMD_VisibleChanged { get; }
        public ICommand CMD_RunSequenceAutoRun { get; }
        public ICommand CMD_StopSequenceAutoRun { get; }
        public ICommand CMD_Reset { get; }
        #endregion

        /// <summary>
        /// Changed only by the EventEquipmentStatusChange subscription, and true exactly while
        /// Status.EquipmentStatus is AUTORUN.
        /// </summary>
        private bool _IsSequenceRunning_AutoRun = false;

        public bool IsSequenceRunning_AutoRun
        {
            get => _IsSequenceRunning_AutoRun;
            set => SetProperty(ref _IsSequenceRunning_AutoRun, value);
        }

        /// <summary>
        /// Recomputed from AlarmManager.HasAlarmLevelHigh on every set, reset or reset-all alarm
        /// event, instead of toggled per event.
        /// </summary>
        private bool _IsAlarm = false;

        public bool IsAlarm
        {
            get => _IsAlarm;
            set => SetProperty(ref _IsAlarm, value);
        }

        /// <summary>
        /// Holds the time of the last timer tick, which OnMonitoring compares with the clock to
        /// detect a day change.
        /// </summary>
        private DateTime _NowDateTime;

        public DateTime NowDateTime
        {
            get => _NowDateTime;
            set => SetProperty(ref _NowDateTime, value);
        }

        /// <summary>
        /// Evaluated on every access, so each read returns whatever Status reports as the
        /// processing welding data at that moment.
        /// </summary>
        public WeldingData CurrentWeldingData => Status.GetProcessingWeldingData();

        /// <summary>
        /// One-based page for display; the event carries a zero-based index, e.g. 0 is shown as 1.
        /// </summary>
        int _CurrentPageNum;
        public int CurrentPageNum
        {
            get => _CurrentPageNum;
            set => SetProperty(ref _CurrentPageNum, value);
        }

        /// <summary>
        /// Runs only while the view is visible, because VisibleChanged starts and stops it.
        /// </summary>
        readonly DispatcherTimer _MonitorTimer;

        private readonly Logger Log;

        public UCMainAutoRunViewModel(IAuroraEnvironment aurora, string sequenceId) : base(aurora, sequenceId)
        {
            Log = new Logger(nameof(UCMainAutoRunViewModel));

            _RecipeManager = _Aurora.RecipeManager;
            _SettingEntry = _Aurora.SettingEntry;
            _AlarmService = _Aurora.AlarmService;
            // The as casts give null instead of throwing when an entry has another type.
            _SystemParameter = _Aurora.SettingEntry["SystemParameterILSOS"] as SystemParameter;
            _Scanner = _Aurora.DeviceManager["Scanner"] as AuroraLaserScanner.Scanner;
            _Plc = _Aurora.DeviceManager["PLC"] as IxdaTec.Device.PLCControllerPrismaticScanner;

            _SeqAutoRun = _Aurora.SequenceEntry["SeqAutoRun"];
            _SeqAutoRunTDC = _Aurora.SequenceEntry["SeqAutoRunTDC"];
            _SeqPlcInterface = _Aurora.SequenceEntry["SeqExecutePlcBitInterfaceForStatusChange"];
            _SeqQTest = _Aurora.SequenceEntry["SeqEventQTest"];

            // Must follow loading _SystemParameter, since InitVariable reads its stored counts and
            // last product time.
            InitVariable();

            CMD_VisibleChanged = new DelegateCommand(VisibleChanged);
            CMD_RunSequenceAutoRun = new DelegateCommand(OnAutoRunStartRequest);
            CMD_StopSequenceAutoRun = new DelegateCommand(OnStopSequenceAutoRun);
            CMD_Reset = new DelegateCommand(PerformCmdReset);

            // Monitor
            _MonitorTimer = new DispatcherTimer();
            _MonitorTimer.Tick += OnMonitoring;
            _MonitorTimer.Interval = TimeSpan.FromMilliseconds(100);

            // Start and stop events are moved onto the dispatcher because both paths show UI and
            // change bound state.
            _Aurora.EventObservable.AsObservable("EventAutoRunStartRequest")
                            .ObserveOnDispatcher()
                            .Subscribe(x => OnAutoRunStartRequest());

            _Aurora.EventObservable.AsObservable("EventAutoRunStopRequest")
                .ObserveOnDispatcher()
                .Subscribe(x => OnStopSequenceAutoRun());

            // This subscription and the alarm merge are not moved to the dispatcher, so their
            // setters run on the thread that publishes the event.
            _Aurora.EventObservable.AsObservable("EventEquipmentStatusChange")
                .Subscribe(x => IsSequenceRunning_AutoRun = Status.EquipmentStatus == eEqpStatus.AUTORUN);

            Observable.Merge(_Aurora.EventObservable.AsObservable("SYS_ALARM_SET_ALARM"),
                _Aurora.EventObservable.AsObservable("SYS_ALARM_RESET_ALARM"),
                _Aurora.EventObservable.AsObservable("SYS_ALARM_RESET_ALL_ALARM")).Subscribe(x => IsAlarm = WeldingCommon.Alarm.AlarmManager.HasAlarmLevelHigh());

            // Param is cast straight to RecipeInfo; the handler does not read it.
            _Aurora.EventObservable.AsObservable("EventChangeRecipeInfo")
                .ObserveOnDispatcher()
                .Select(param => (RecipeInfo)param.Param)
                .Subscribe(OnUpdateCurrentActivatedRecipe);

            _Aurora.EventObservable.AsObservable("EventAutoRunUpdatePageNum")
                .ObserveOnDispatcher()
                .Subscribe(x => OnAutoRunUpdatePageNum(x));

            Status.SetWorkingPosition(eWorkingPosition.HOME);
        }

        private void InitVariable()
        {
            NowDateTime = DateTime.Now;
            // Compares calendar dates only, e.g. a last product at 23:59 yesterday resets today's
            // count even a minute later.
            if (NowDateTime.Date != _SystemParameter.LastProductTime.Date)
                InitializeTodayCount();

            // Seeds the shared welding data from the persisted counters; AutoRunStartTime stays
            // default DateTime until a run is confirmed.
            CurrentWeldingData.TodayProduct = _SystemParameter.TodayProductCount;
            CurrentWeldingData.TotalProduct = _SystemParameter.TotalProductCount;
            CurrentWeldingData.AutoRunStartTime = new DateTime();
            CurrentWeldingData.WeldingEndTime = _SystemParameter.LastProductTime;
            CurrentWeldingData.WeldingSpanTimeMilliseconds = "0";
            CurrentWeldingData.LotId = "Default_Lot_Id";
            CurrentWeldingData.CellId = "Default_Cell_Id";
        }

        private void OnUpdateCurrentActivatedRecipe(RecipeInfo info)
        {
            // Runs on EventChangeRecipeInfo and at the start of every run; null is passed in the
            // latter case, which works because info is unused.
            RecipeHelper.OnActiveReloaded();
            RecipeHelper.UpdateAutorunRecipe();
        }

        private void OnAutoRunUpdatePageNum(EventMessage x)
        {
            // Events whose Param is not a boxed int are ignored and the page number is left
            // unchanged.
            if (x.Param is int page)
            {
                CurrentPageNum = page + 1;
            }
        }

        private void VisibleChanged(object obj)
        {
            // The command parameter must be a boxed bool; null or any other type makes this cast
            // throw.
            bool isVisible = (bool)obj;

            if (isVisible)
            {
                _MonitorTimer.Start();
            }
            else
            {
                _MonitorTimer.Stop();
            }
        }

        private void OnMonitoring(object sender, EventArgs e)
        {
            // Compares day of month, e.g. ticks at 23:59:59.95 on the 31st and just after midnight
            // on the 1st differ and reset once, since NowDateTime is then updated.
            if (NowDateTime.Day != DateTime.Now.Day)
                InitializeTodayCount();
            NowDateTime = DateTime.Now;
        }

        /// <summary>
        /// Serves both the UI command and the start event; base.OnAutoRunStartRequest runs before
        /// the confirmation, so it runs even if the user declines.
        /// </summary>
        public override async void OnAutoRunStartRequest(object obj = null)
        {
            if (!ApproveAutorunByUserOrAuto())
                return;

            base.OnAutoRunStartRequest();

            var IsStart = await TimerMessageBox.ShowAsync(Application.Current.MainWindow,
               "운전 시작",
               "자동 운전을 시작하시겠습니까?",
               true,
               5000);

            // Declining clears both PLC auto status bits, the same writes a stop makes.
            if (!IsStart)
            {
                _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, false, ePLCDevice.M, true);
                _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS_P, false, ePLCDevice.M, true);
                return;
            }

            // Both bits are set with the same device and flag arguments used to clear them, before
            // the run begins.
            _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, true, ePLCDevice.M, true);
            _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS_P, true, ePLCDevice.M, true);

            // AutoRun 시작 시간 표시
            Status.GetProcessingWeldingData().AutoRunStartTime = DateTime.Now;
            RunSequenceAutoRun();
        }

        private void RunSequenceAutoRun()
        {
            // Refreshes the recipe right before each run.
            OnUpdateCurrentActivatedRecipe(null);
            var param = new WeldingCommon.Sequences.SeqTeachingRun_InitParam()
            {
                IsObjectSelectAll = true
            };
            // Status becomes AUTORUN before Start is called on the sequence.
            Status.SetStatus(eEqpStatus.AUTORUN);
            // The TDC sequence runs with IsObjectSelectAll true and reports back through
            // OnCompleteAutoRunTDC.
            _SeqAutoRunTDC.Start(param, r => OnCompleteAutoRunTDC(r), true);
        }

        private void OnCompleteAutoRun(SequenceActionResult res)
        {
            // Success needs a result whose Param is the expected out-param type with Success set;
            // a null result, another type or Success false all show the warning.
            if (res?.Param is SeqAutoRunPrismaticScanner_OutParam outParam && outParam.Success)
            {
                MessageUtil.ShowSuccessToast($"Success SeqAutoRunPrismaticScanner");
            }
            else
            {
                MessageUtil.ShowWarningToast($"Fail SeqAutoRunPrismaticScanner");
            }
        }

        private void OnCompleteAutoRunTDC(SequenceActionResult res)
        {
            if (res?.Param is BraneVio.Sequences.SeqAutoRunTDC.SeqAutoRunTDC_OutParam outParam && outParam.Success)
            {
                MessageUtil.ShowSuccessToast($"Success SeqAutoRunTDC");
            }
            else
            {
                MessageUtil.ShowWarningToast($"Fail SeqAutoRunTDC");
            }
        }

        /// <summary>
        /// 사용자의 요청에 대한 자동운전 시작가능여부. 시퀀스 상태 체크
        /// </summary>
        /// <returns>자동운전시작 승인여부</returns>
        private bool ApproveAutorunByUserOrAuto()
        {
            // Only the TDC sequence is checked; a run already in progress is refused with a logged
            // warning.
            if (_SeqAutoRunTDC.RunState == SequenceRunState.Running)
            {
                MessageUtil.ShowWarningToast("이미 시퀀스가 Start 상태입니다.", Log);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 외부(PLC)에서 오는 종료요청
        /// </summary>
        public override void OnAutoRunStopRequest()
        {
            base.OnAutoRunStopRequest();
        }

        /// <summary>
        /// PC UI에서 요청하는 종료요청
        /// </summary>
        private void OnStopSequenceAutoRun(object obj = null)
        {
            // Stop is called only when the sequence reports Running, but the cleanup below runs
            // every time, so the command also resets bits and status on an idle machine.
            if (_SeqAutoRunTDC.RunState == SequenceRunState.Running)
                _SeqAutoRunTDC.Stop();

            Status.SetStatus(eEqpStatus.IDLE);
            _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, false, ePLCDevice.M, true);
            _Plc.WriteBit(IxdaTec.Device.PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS_P, false, ePLCDevice.M, true);

            RecipeHelper.RollbackRecipe();
            _Scanner.SelectCorrectionTable(1);

            Log.I($"Stop AutoRun Requested and Cleaned up.");
        }

        private void PerformCmdReset(object commandParameter)
        {
            // Re-reads the setting first so the change is made on the object the setting entry
            // holds now.
            _SystemParameter = _Aurora.SettingEntry["SystemParameterILSOS"] as SystemParameter;

            // The parameter is matched as a string; null or any other value does nothing.
            switch (commandParameter)
            {
                case "TotalProduct":
                    CurrentWeldingData.TotalProduct = 0;
                    _SystemParameter.TotalProductCount = CurrentWeldingData.TotalProduct;
                    Status.GetProcessingWeldingData().TotalProduct = 0;
                    _SettingEntry.Save("SystemParameterILSOS", _SystemParameter, "UCMainAutoRunViewModel");
                    break;
                case "TodayProduct":
                    CurrentWeldingData.TodayProduct = 0;
                    _SystemParameter.TodayProductCount = CurrentWeldingData.TodayProduct;
                    _SettingEntry.Save("SystemParameterILSOS", _SystemParameter, "UCMainAutoRunViewModel");
                    Status.GetProcessingWeldingData().TodayProduct = 0;
                    break;
            }
        }

        /// <summary>
        /// Zeroes and saves only today's count, leaving the total untouched; it is used at
        /// construction and on a day change.
        /// </summary>
        private void InitializeTodayCount()
        {
            _SystemParameter = _Aurora.SettingEntry["SystemParameterILSOS"] as SystemParameter;

            CurrentWeldingData.TodayProduct = 0;
            _SystemParameter.TodayProductCount = CurrentWeldingData.TodayProduct;
            _SettingEntry.Save("SystemParameterILSOS", _SystemParameter, "UCMainAutoRunViewModel");
        }
    }
}
