// Working replacement of WeldingCommon.Alarm: raises and resets alarms in the host's alarm service.
using System;
using System.Linq;
using System.Reactive.Linq;
using Aurora;
using Aurora.Api;
using Aurora.Framework.Alarm;

namespace WeldingCommon.Alarm
{
    public class AlarmManager
    {
        public static AlarmManager _Instance;
        public IAlarmService _AlarmService;
        readonly IAuroraEnvironment _Aurora;

        public AlarmManager(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
            _AlarmService = aurora.AlarmService;
            aurora.EventObservable.AsObservable("EventResetAllAlarmsRequest").Subscribe(_ => Service.ResetAll());
        }

        AlarmService Service => (AlarmService)_AlarmService;

        public static void Init(IAuroraEnvironment aurora) => _Instance = new AlarmManager(aurora);

        // Sets (or with set false resets) the alarm, Critical when heavy.
        public static void Alarm(int code, bool isHeavy = true, bool set = true)
        {
            if (set) _Instance.Service.Raise(code, isHeavy);
            else _Instance.Service.Reset(code);
        }

        public static void ChangeAlarmDescription(int code, string description, bool isHeavy, bool set)
        {
            if (set) _Instance.Service.Raise(code, isHeavy, description);
            else _Instance._AlarmService.GetAlarmDescription(code).Text = description;
        }

        static bool HasAlarmOf(AlarmLevel level) =>
            _Instance != null && _Instance.Service.SetAlarms().Any(code => _Instance._AlarmService.GetAlarmDescription(code).Level == level);

        public static bool HasAlarmLevelHigh() => HasAlarmOf(AlarmLevel.Critical);

        public static bool HasAlarmLevelLow() => HasAlarmOf(AlarmLevel.Warning);

        public static void StopSequence(string sequenceId)
        {
            var sequence = _Instance._Aurora.SequenceEntry[sequenceId];
            if (sequence != null && sequence.RunState == SequenceRunState.Running) sequence.Stop();
        }
    }

    public class AlarmCode { }

    public enum AlarmItem
    {
        A203000_FailedToRunAutoSequence = 203000,
        A203001_FailedToInitializeDevice = 203001,
        A203002_FailedToInitializeSequenceVariable = 203002,
        A203003_ConditionIsNotInStateToStartSequence = 203003,
    }
}
