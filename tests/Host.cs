/*
 * Builds one AuroraEnvironment on first use and shares it with every test class. The assembly
 * attribute turns off parallel test runs, so tests take turns on its devices, settings and
 * sequences. Load registers settings, devices, models, recipes, sequences and services through
 * EquipmentSetup, then activates the devices before anything reads them. The other members give
 * tests their access to that environment: typed lookups, PLC input writes and output reads, alarm
 * control, and the teaching canvas drawing. They also include temp folders, plus polling and run
 * helpers that turn asynchronous sequence behaviour into blocking calls with timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using WeldingCommon.Utils;
using System.Diagnostics;
using System.Threading;
using Aurora;
using Aurora.Api;
using AuroraPLC;
using IxdaTec;
using IxdaTec.Device;
using IxdaTec.Sequences;
using WeldingCommon.Sequences;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ILSOS_PrismaticRD_PTOP.Tests
{
    // Plays the Aurora host once for the whole run: the plug-in keeps its devices and sequences in statics, as under the real host.
    static class Host
    {
        /// <summary>
        /// Lazy's default mode runs Load once even if several threads touch Env first; if Load
        /// throws, the same exception is rethrown on every later access.
        /// </summary>
        static readonly Lazy<AuroraEnvironment> _Env = new Lazy<AuroraEnvironment>(Load);
        internal static EquipmentSetup Setup;

        internal static AuroraEnvironment Env => _Env.Value;
        internal static PLCControllerPrismaticScanner Plc => (PLCControllerPrismaticScanner)Env.DeviceManager["PLC"];
        /// <summary>
        /// Through as, an entry of another type gives null rather than an exception.
        /// </summary>
        internal static T Setting<T>(string key) where T : class => Env.SettingEntry[key] as T;
        internal static T Device<T>(string key) where T : class => Env.DeviceManager[key] as T;

        static AuroraEnvironment Load()
        {
            var env = new AuroraEnvironment();
            Setup = new EquipmentSetup();
            env.Setup = Setup;
            Setup.RegisterSettings(env.RegisterSetting);
            Setup.RegisterDevices(env.DeviceRegistry);
            Setup.RegisterModels(env.RegisterModel);
            Setup.RegisterRecipes(env.RegisterRecipe);
            try { Setup.RegisterSequences(env.RegisterSequence); }
            catch (Exception) { } // under Mono: SeqAutoRunTDC's constructor needs WPF, so the builders after SequenceManager's are registered below as RegisterSequences makes them
            // These six registrations run whether or not RegisterSequences threw.
            env.RegisterSequence("SeqAutoRun", new SeqAutoRunPrismaticScanner().Builder());
            env.RegisterSequence("SeqAlarmMonitor", new SeqAlarmMonitor().Builder());
            env.RegisterSequence("SeqStatusMonitor", SeqStatusMonitor.Builder());
            env.RegisterSequence(SequenceIds.SeqAutoRunComponentWeld, new SeqAutoRunComponentWeld().Builder());
            env.RegisterSequence(SequenceIds.SeqEventQTest, new SeqEventQTest().Builder());
            env.RegisterSequence(SequenceIds.SeqStreamTest, SeqStreamTest.Builder());
            ((EquipmentInfo)env.SettingEntry["Equipment"]).UseStream = true;
            Setup.RegisterServices(env.ServiceRegistry);
            // Blocks until device activation finishes, so the first caller of Env gets active
            // devices.
            env.ActivateDevices().Wait();
            return env;
        }

        // The test plays the PLC: PLC -> PC bits and words.
        internal static void PlcBit(PLCControllerPrismaticScanner.eBitInput bit, bool on) => Plc.WriteBit((int)bit, on, PLCBase.ePLCDevice.M, false);
        /// <summary>
        /// PLC inputs are written as M bits and D words.
        /// </summary>
        internal static void PlcWord(PLCControllerPrismaticScanner.eWordInput word, short value) => Plc.WriteWord((int)word, value, PLCBase.ePLCDevice.D, false);
        /// <summary>
        /// Item2 of ReadOutBit's result holds the bit.
        /// </summary>
        internal static bool PcBit(PLCControllerPrismaticScanner.eBitOutput bit) => Plc.ReadOutBit(bit).Item2;

        internal static void ResetAlarms() => ((AlarmService)Env.AlarmService).ResetAll();
        internal static bool AlarmIsSet(int code) => ((AlarmService)Env.AlarmService).IsSet(code);

        /// <summary>
        /// The main page's teaching canvas; Drawing sets its model, and HandshakeTests passes that
        /// model to the sequences for page lookups.
        /// </summary>
        internal static ScannerCanvasUserCtrl Canvas => CommonHelper.GetMainPage().ScannerCanvasCtrlTeaching;

        // The drawing on the teaching canvas: one layer (page) per list of objects.
        internal static void Drawing(params List<IDrawObject>[] pages)
        {
            // Layer numbers start at 1, so pages[0] becomes page 1; the first layer is made
            // active.
            Canvas.Model.Layers = pages.Select((objects, i) => (ICanvasLayer)new CanvasLayer { No = i + 1, Objects = objects }).ToList();
            Canvas.Model.ActiveLayer = Canvas.Model.Layers[0];
        }

        internal static string TempFolder(string name)
        {
            // A GUID in N format, 32 hex digits, makes each call's folder new, so files from
            // earlier calls never show up; the folders are not deleted.
            var path = Path.Combine(Path.GetTempPath(), "ilsos-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void StopAndWait(string name)
        {
            var sequence = Env.SequenceEntry[name];
            sequence.Stop();
            // Waits up to WaitUntil's default of 10 s and fails the test with the sequence's name.
            Assert.True(WaitUntil(() => sequence.RunState != SequenceRunState.Running), $"{name} did not stop");
        }

        /// <summary>
        /// Polls every 10 ms and returns false instead of throwing on timeout, so callers wrap it
        /// in Assert.True; a condition that is already true returns at once without sleeping.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        // Starts a registered sequence and waits for its end; the run's final result (null when it failed).
        internal static SequenceActionResult Run(string name, object param = null, int timeoutMs = 20000)
        {
            var done = new ManualResetEventSlim();
            SequenceActionResult result = null;
            // The callback stores the result before setting the event, so once Wait returns the
            // result is in place.
            Env.SequenceEntry[name].Start(param, r => { result = r; done.Set(); });
            // If the sequence runs past the timeout, the assertion throws and the sequence is left
            // running.
            Assert.True(done.Wait(timeoutMs), $"{name} did not end");
            return result;
        }
    }
}
