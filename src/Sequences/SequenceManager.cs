/*
 * Keeps one manager instance that registers the welding sequences with the Aurora environment.
 * RegisterSequence forwards to that instance's Register. Register registers PLCMonitor first, then
 * the base sequences, then creates each sequence object once and registers its builder under a
 * string ID. The static GetSeqBuilder methods call Builder() again on the stored objects, so
 * Register must have run first or those fields are still null. UpdateSequenceStatus starts
 * PLCMonitor when it is not already running.
 */
using System.Collections.Generic;
using Aurora;
using Aurora.Api;
using WeldingCommon.Devices;
using WeldingCommon.Sequences;
using static WeldingCommon.Devices.PLCController;

namespace IxdaTec.Sequences
{
    public class SequenceManager : CommonSequenceManager
    {
        /// <summary>
        /// Created once when the class is first used; Instance and RegisterSequence both use it.
        /// </summary>
        private static readonly SequenceManager _SequenceManager = new SequenceManager();

        private WeldingCommon.Sequences.SeqMarkGrid _SeqMarkGrid = null;
        private WeldingCommon.Sequences.SeqScannerCalibration _SeqScannerCalibration = null;
        private WeldingCommon.Sequences.SeqReceiveCellInfo _SeqReceiveCellInfo = null;
        private WeldingCommon.Sequences.SeqReportCellResult _SeqReportCellResult = null;

        private WeldingCommon.Sequences.SeqScoutFlyingVision _SeqScoutFlyingVision = null;
        private WeldingCommon.Sequences.SeqScoutNormal _SeqScoutNormal = null;

        private WeldingCommon.Sequences.Main.SeqExecutePlcBitInterface _SeqExecutePlcBitInterface = null;
        /// <summary>
        /// A second, separate object of the same sequence class, registered under its own ID.
        /// </summary>
        private WeldingCommon.Sequences.Main.SeqExecutePlcBitInterface _SeqExecutePlcBitInterfaceForStatusChange = null;
        private WeldingCommon.Sequences.Main.SeqCheckWeldingComplete _SeqCheckWeldingComplete = null;
        private SeqWaitWeldOrChangePage _SeqWaitWeldOrChangePage = null;

        private WeldingCommon.Sequences.SeqTeachingRun _SeqTeachingRun = null;
        private SeqComponentTeachingRun _SeqComponentTeachingRun = null;

        internal static SequenceManager Instance { get => _SequenceManager; }

        /// <summary>
        /// Ensures the PLCMonitor sequence is running; only the entry argument is used.
        /// </summary>
        internal void UpdateSequenceStatus(WeldingCommon.Settings.SequenceSetting sequenceSetting, ISequenceEntry sequenceEntry)
        {
            ChangeRunState(sequenceEntry, "PLCMonitor", true);
        }

        /// <summary>
        /// Starts the sequence only when it is not Running and stops it only when it is, so
        /// repeated calls with the same flag have no further effect. param goes to Start only.
        /// </summary>
        private void ChangeRunState(ISequenceEntry sequenceEntry, string sequenceId, bool isRunning, object param = null)
        {
            if (isRunning == true)
            {
                if (sequenceEntry[sequenceId].RunState != SequenceRunState.Running)
                {
                    sequenceEntry[sequenceId].Start(param);
                }
            }
            else
            {
                if (sequenceEntry[sequenceId].RunState == SequenceRunState.Running)
                {
                    sequenceEntry[sequenceId].Stop();
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws when the same seqId is registered twice.
        /// </summary>
        static Dictionary<string, SequenceBuilder> mapSequenceBuilders = new Dictionary<string, SequenceBuilder>();

        internal static void RegisterSequence(IAuroraEnvironment aurora, SequenceRegister register)
        {
            _SequenceManager.Register(aurora, register);
        }

        public static void RegisterSequenceBuilder(SequenceRegister register, string seqId, SequenceBuilder builder)
        {
            mapSequenceBuilders.Add(seqId, builder);
        }

        /// <summary>
        /// Order matters here: PLCMonitor is registered before the base sequences, and the local
        /// sequences after them. On repeated calls the null checks keep the existing objects, but
        /// register.Invoke runs again for each ID.
        /// </summary>
        public override void Register(IAuroraEnvironment aurora, SequenceRegister register)
        {
            register.Invoke("PLCMonitor", WeldingCommon.Devices.PLCMonitor.Builder());

            base.Register(aurora, register);

            if (_SeqMarkGrid == null)
            {
                _SeqMarkGrid = new WeldingCommon.Sequences.SeqMarkGrid();
            }

            register.Invoke("SeqMarkGrid", _SeqMarkGrid.Builder());


            if (_SeqScannerCalibration == null)
            {
                _SeqScannerCalibration = new WeldingCommon.Sequences.SeqScannerCalibration();
            }
            register.Invoke("SeqScannerCalibration", _SeqScannerCalibration.Builder());

            if (_SeqReceiveCellInfo == null)
            {
                _SeqReceiveCellInfo = new WeldingCommon.Sequences.SeqReceiveCellInfo();
            }
            register.Invoke("SeqReceiveCellInfo", _SeqReceiveCellInfo.Builder());


            if (_SeqReportCellResult == null)
            {
                _SeqReportCellResult = new WeldingCommon.Sequences.SeqReportCellResult();
            }
            register.Invoke("SeqReportCellResult", _SeqReportCellResult.Builder());

            if (_SeqScoutFlyingVision == null)
            {
                _SeqScoutFlyingVision = new WeldingCommon.Sequences.SeqScoutFlyingVision();
            }
            register.Invoke("SeqScoutFlyingVision", _SeqScoutFlyingVision.Builder());


            if (_SeqScoutNormal == null)
            {
                _SeqScoutNormal = new WeldingCommon.Sequences.SeqScoutNormal();
            }
            register.Invoke("SeqScoutNormal", _SeqScoutNormal.Builder());


            if (_SeqExecutePlcBitInterface == null)
            {
                _SeqExecutePlcBitInterface = new WeldingCommon.Sequences.Main.SeqExecutePlcBitInterface();
            }
            register.Invoke("SeqExecutePlcBitInterface", _SeqExecutePlcBitInterface.Builder());


            if (_SeqExecutePlcBitInterfaceForStatusChange == null)
            {
                _SeqExecutePlcBitInterfaceForStatusChange = new WeldingCommon.Sequences.Main.SeqExecutePlcBitInterface();
            }
            register.Invoke("SeqExecutePlcBitInterfaceForStatusChange", _SeqExecutePlcBitInterfaceForStatusChange.Builder());


            if (_SeqCheckWeldingComplete == null)
            {
                _SeqCheckWeldingComplete = new WeldingCommon.Sequences.Main.SeqCheckWeldingComplete();
            }
            register.Invoke("SeqCheckWeldingComplete", _SeqCheckWeldingComplete.Builder());

            if (_SeqTeachingRun == null)
            {
                _SeqTeachingRun = new WeldingCommon.Sequences.SeqTeachingRun();
            }
            register.Invoke("SeqTeachingRun", _SeqTeachingRun.Builder());

            if (_SeqComponentTeachingRun == null)
            {
                _SeqComponentTeachingRun = new SeqComponentTeachingRun();
            }
            register.Invoke("SeqComponentTeachingRun", _SeqComponentTeachingRun.Builder());

            if (_SeqWaitWeldOrChangePage == null)
            {
                _SeqWaitWeldOrChangePage = new SeqWaitWeldOrChangePage();
            }
            register.Invoke("SeqWaitWeldOrChangePage", _SeqWaitWeldOrChangePage.Builder());
        }

        /// <summary>
        /// These getters read fields that stay null until Register has run on Instance.
        /// </summary>
        public static SequenceBuilder GetSeqBuilder_SeqReceiveCellInfo()
        {
            return Instance._SeqReceiveCellInfo.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqReportCellResult()
        {
            return Instance._SeqReportCellResult.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqScoutFlyingVision()
        {
            return Instance._SeqScoutFlyingVision.Builder();
        }
        public static SequenceBuilder GetSeqBuilder_SeqScoutNormal()
        {
            return Instance._SeqScoutNormal.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqExecutePlcBitInterface()
        {
            return Instance._SeqExecutePlcBitInterface.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqExecutePlcBitInterfaceForStatusChange()
        {
            return Instance._SeqExecutePlcBitInterfaceForStatusChange.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqCheckWeldingComplete()
        {
            return Instance._SeqCheckWeldingComplete.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqWaitWeldOrChangePage()
        {
            return Instance._SeqWaitWeldOrChangePage.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqTeachingRun()
        {
            return Instance._SeqTeachingRun.Builder();
        }

        public static SequenceBuilder GetSeqBuilder_SeqComponentTeachingRun()
        {
            return Instance._SeqComponentTeachingRun.Builder();
        }

        /// <summary>
        /// Does nothing here; a subclass can override it.
        /// </summary>
        public virtual void Terminate()
        {
        }
    }
}
