/*
 * Configures this machine for the host framework by overriding the setup hooks of
 * CommonEquipmentSetup, and every override also calls the base version. The hooks register devices
 * (an I/O board, a laser and a PLC), recipes, models, sequences, settings, optional stream
 * services and the main menu tree with the registries the framework passes in. At startup the
 * devices may be activated first, then recipe handlers are attached and three monitor sequences
 * are started by name, and shutdown stops the same three names. Sequences and devices are looked
 * up by string key, so renaming a registration means changing every matching lookup here and in
 * the views. The "Equipment" setting is read in several hooks, and its UseStream flag gates both
 * the stream services and the StreamDevice menu.
 */
using Aurora;
using Aurora.Api;
using Aurora.Api.Manager;
using Aurora.Api.Services;
using Aurora.View;
using IxdaTec;
using IxdaTec.Alarm;
using IxdaTec.Device;
using IxdaTec.Device.IO;
using IxdaTec.Models;
using IxdaTec.Sequences;
using IxdaTec.Settings;
using IxdaTec.Views;
using BraneVio.Sequences;
using AuroraPLC;
using AuroraLBAD.Services;
using AuroraLaser;
using System;
using System.Reactive.Linq;
using AuroraPLC.Views;
using AuroraIO;
using AuroraIO.View;
using WeldingCommon;
using WeldingCommon.Alarm;
using WeldingCommon.Recipes;
using WeldingCommon.Sequences;
using WeldingCommon.Utils;
using WeldingCommon.Views;
using WeldingCommon.Views.Manual;
using WeldingCommon.Views.Recipes.History;
using EventMsg = Aurora.Api.EventMessage;
using System.Windows;
using CoreUnit.Scanner;
using VisionCommon;

namespace IxdaTec
{
    class EquipmentSetup : CommonEquipmentSetup, IEquipmentSetup
    {
        /// <summary>
        /// These builders are set in RegisterSequences and then handed to the sequence register;
        /// they are null until that hook has run.
        /// </summary>
        SequenceBuilder _SeqAutoRunPrismaticScanner_Builder;
        SequenceBuilder _SeqAutoRunComponentWeld_Builder;
        SequenceBuilder _SeqTestRun_Builder;
        SequenceBuilder _SeqAlarmMonitor_Builder;
        SequenceBuilder _SeqAutoRunTDC_Builder;

        public override void BuildMainStatusView(MainStatusBuilder builder)
        {
            base.BuildMainStatusView(builder);
            // Adds active-status indicators for two devices by name, after the entries the base
            // class adds.
            builder.AddDeviceActiveStatus("CellTracker");
            builder.AddDeviceActiveStatus("OCT");
        }

        public override string GetEquipmentName()
        {
            return "ILSOS PrismaticRD_PTOP";
        }

        /// <summary>
        /// Every alarm goes to the base handler first; only heavy alarms also make the scanner
        /// alarm manager stop sequences, and the alarm code is passed along.
        /// </summary>
        public void OnSetAlarm(int code, bool isHeavy)
        {
            base.OnSetAlarm(code, isHeavy);

            if (isHeavy)
            {
                AlarmManager_PrismaticScanner.StopSequenceByAlarm(code);
            }
        }

        /// <summary> Device Connection 및 각종 Sequence들이 동작하는 엔진 </summary>
        public override async void OnStartUp()
        {
            // The "Equipment" entry must be an EquipmentInfo; otherwise the as-cast yields null
            // and the property read on the next line throws.
            var equipSetting = AuroraEnv.SettingEntry["Equipment"] as EquipmentInfo;
            if (equipSetting.AutomaticallyConnectDevices)
            {
                // Because of the await, recipe handlers, monitor sequences and base startup all
                // run only after device activation finishes; the method is async void, so whoever
                // calls OnStartUp does not wait for any of this.
                await ActivateDevices();
            }

            // Two recipe device handlers are attached to the environment, the recipe manager's own
            // and a scanner-specific one, before any monitor sequence starts.
            AuroraEnv.RecipeManager.RchHandler().RegistryDeviceHandler(AuroraEnv);
            new IxdaTec.Recipes.RMSHandlerForScanner().RegistryDeviceHandler(AuroraEnv);

            // These names are resolved through SequenceEntry at run time; SeqAlarmMonitor and
            // SeqStatusMonitor are registered in RegisterSequences below.
            AuroraEnv.SequenceEntry["SeqAlarmMonitor"].Start();
            AuroraEnv.SequenceEntry["SeqStatusMonitor"].Start();
            AuroraEnv.SequenceEntry["PLCMonitor"].Start();

            base.OnStartUp();
        }

        public override void OnShutDown()
        {
            // Stops the same three monitors that OnStartUp started, and does so before the base
            // shutdown runs.
            AuroraEnv.SequenceEntry["SeqAlarmMonitor"].Stop();
            AuroraEnv.SequenceEntry["SeqStatusMonitor"].Stop();
            AuroraEnv.SequenceEntry["PLCMonitor"].Stop();

            // Wait Sequence Stop
            System.Threading.Thread.Sleep(200);

            base.OnShutDown();
        }

        public override void OnPostDeviceActivated(string dev)
        {
            base.OnPostDeviceActivated(dev);

            // Follow-up work after activation is done per device name; any other device gets only
            // the base handling.
            switch (dev)
            {
                case "IO_Board":
                    {
                        var io = AuroraEnv.DeviceManager[dev] as IODevice;
                    }
                    break;

                case "PLC":
                    {
                        var _PLC = AuroraEnv.DeviceManager[dev] as PLCControllerPrismaticScanner;
                        // Clears the PC auto status output bit in the PLC's Y device area each
                        // time the PLC is activated, so the bit starts out cleared.
                        _PLC.WriteBit(PLCControllerPrismaticScanner.eBitOutput.PC_AUTO_STATUS, false, PLCBase.ePLCDevice.Y);
                    }
                    break;
            }
        }

        public override void RegisterDevices(IDeviceRegistry registry)
        {
            base.RegisterDevices(registry);

            // The flag is read once and captured by the ctor lambdas below, so the I/O board and
            // the laser are built with the same simulation setting.
            bool isSimul = ApplicationExt.IsSimulation;

            //Register Cell I/O Unit -> Main I/O
            {
                // This name is the key used later by DeviceManager lookups, by
                // OnPostDeviceActivated and by the IO interface monitoring view.
                string typeName = "IO_Board";
                var ioConfig = new AuroraIO.IOUnitConfig();
                registry.Register(
                    name: typeName,
                    ctor: () => { return new PAIX_PrismaticScanner(AuroraEnv, typeName, isSimul); },
                    config: ioConfig
                    );
            }

            {//Laser
                string deviceName = "Laser";
                // The ctor and ctrlFn are delegates given to the registry, which decides when to
                // call them; ctrlFn builds the WPF control for the device, and its view model
                // receives the device name rather than the device itself.
                registry.Register(
                    name: deviceName,
                    ctor: () =>
                    {
                        return new Laser(deviceName, isSimul);
                    },
                    config: new LaserConfig()
                    ,
                    ctrlFn: (device) =>
                    {
                        return new UCLaserDevice()
                        {
                            DataContext = new UCLaserDeviceViewModel(AuroraEnv, deviceName)
                        };
                    });
            }

            // PLC
            {
                string deviceName = "PLC";
                // Unlike the other devices, the PLC is created right here and the ctor lambda
                // returns this same instance every time it is called, so the control's view model
                // can hold the instance directly; it reads ApplicationExt.IsSimulation itself
                // rather than isSimul.
                var newDevice = new PLCControllerPrismaticScanner("PLC", ePLCNetType.MELSEC_ACT, ApplicationExt.IsSimulation, PLCMMapFileType.D129REGISTRY, AuroraEnv);
                registry.Register(
                    name: deviceName,
                    ctor: () => { return newDevice; },
                    config: PLCMxComponentConfig.GetDefaultConfig(),
                    ctrlFn: (device) => new UCPLCDevice
                    {
                        DataContext = new UCPLCDeviceViewModel(AuroraEnv, newDevice)
                    });
            }


            AlarmManager.Init(AuroraEnv);
        }

        public override void RegisterRecipes(RecipeRegister register)
        {
            // The teaching recipe is registered before the base recipes; its editor factory
            // ignores id and item and builds a new editor on each call.
            register.Invoke("ScannerObjectTeaching", new ScannerObjectTeachingRecipe(), (id, item) => { return new UCScannerObjectTeaching(AuroraEnv); });

            base.RegisterRecipes(register);
        }

        public override void RegisterModels(ModelRegister register)
        {
            // The model editor factory also ignores its arguments, and the equipment-specific part
            // of the editor is supplied by ModelExternalDelegate.
            register.Invoke("EquipmentSpecificModel", new EquipmentSpecificModel_PrismaticScanner(),
                new ModelItemEditorFactory((id, item) =>
                {
                    return new UCModelEditor(new UCModelEditorViewModel(AuroraEnv), ModelExternalDelegate.ExternalCreateEquipmentSpecificEditor);
                }));

            base.RegisterModels(register);
        }

        public override void RegisterSequences(SequenceRegister register)
        {
            // The sequence manager's sequences and the base sequences are registered before the
            // ones this class creates below.
            Sequences.SequenceManager.RegisterSequence(AuroraEnv, register);

            base.RegisterSequences(register);

            EquipmentInfo equipSetting = AuroraEnv.SettingEntry["Equipment"] as EquipmentInfo;


            #region Create Sequences
            SeqAutoRunPrismaticScanner SeqAutoRunPrismaticScanner = new SeqAutoRunPrismaticScanner();
            SeqAutoRunComponentWeld SeqAutoRunComponentWeld = new SeqAutoRunComponentWeld();
            SeqAlarmMonitor SeqAlarmMonitor = new SeqAlarmMonitor();
            SeqAutoRunTDC SeqAutoRunTDC = new SeqAutoRunTDC();
            #endregion

            #region Build Sequences
            // Builder() is called once on each new sequence object, and only the builders are kept
            // and registered; the sequence objects themselves are not stored.
            _SeqAutoRunPrismaticScanner_Builder = SeqAutoRunPrismaticScanner.Builder();
            _SeqAutoRunComponentWeld_Builder = SeqAutoRunComponentWeld.Builder();
            _SeqAlarmMonitor_Builder = SeqAlarmMonitor.Builder();
            _SeqAutoRunTDC_Builder = SeqAutoRunTDC.Builder();
            #endregion

            #region Register Sequences
            // The scanner auto-run builder is registered under "SeqAutoRun", while the Auto Run
            // view in RegisterViews is bound to "SeqAutoRunTDC".
            register.Invoke("SeqAutoRun", _SeqAutoRunPrismaticScanner_Builder);
            register.Invoke("SeqAlarmMonitor", _SeqAlarmMonitor_Builder);
            // SeqStatusMonitor and SeqStreamTest are built through a static Builder(), while the
            // other sequences are built from instances.
            register.Invoke("SeqStatusMonitor", SeqStatusMonitor.Builder());
            register.Invoke("SeqAutoRunTDC", _SeqAutoRunTDC_Builder);
            // The remaining ids come from SequenceIds constants instead of string literals.
            register.Invoke(SequenceIds.SeqAutoRunComponentWeld, _SeqAutoRunComponentWeld_Builder);
            register.Invoke(SequenceIds.SeqEventQTest, new SeqEventQTest().Builder());
            register.Invoke(SequenceIds.SeqStreamTest, SeqStreamTest.Builder());
            #endregion

        }

        public override void RegisterSettings(SettingRegister register)
        {
            base.RegisterSettings(register);

            // Registered with a null third argument, whereas the recipe and model registrations
            // above pass an editor factory.
            register.Invoke("UploadDatas", new SettingUploadDataListForScanner(), null);
        }

        public override void RegisterServices(IServiceRegistry register)
        {
            EquipmentInfo equipSetting = AuroraEnv.SettingEntry["Equipment"] as EquipmentInfo;
            // When UseStream is false, no stream service is registered at all; RegisterViews
            // checks the same flag before adding the StreamDevice menu.
            if (equipSetting.UseStream)
            {
                register.Register(
                                name: "StreamLBADClient",
                                ctor: () =>
                                {
                                    // The channel name "LBADRPC" is shared by this client,
                                    // StreamServerTest and StreamClientTest, and "PubSubTest"
                                    // pairs StreamPubTest with StreamSubTest.
                                    return new StreamLBADClient("LBADRPC");
                                },
                                config: new Aurora.Api.Services.StreamClientConfig()
                                );

                register.Register(
                                name: "StreamPubTest",
                                ctor: () =>
                                {
                                    return new StreamPub("PubSubTest");
                                },
                                config: new StreamPubConfig()
                                );

                register.Register(
                                name: "StreamSubTest",
                                ctor: () =>
                                {
                                    return new StreamSub("PubSubTest", "#");
                                },
                                config: new StreamSubConfig()
                                );

                register.Register(
                                name: "StreamServerTest",
                                ctor: () =>
                                {
                                    return new StreamServer("LBADRPC");
                                },
                                config: new StreamServerConfig()
                                );

                register.Register(
                                name: "StreamClientTest",
                                ctor: () =>
                                {
                                    return new StreamClient("LBADRPC");
                                },
                                config: new StreamClientConfig()
                                );

                register.Register(
                                name: "StreamBroadcastPub",
                                ctor: () =>
                                {
                                    return new StreamBroadcastPub();
                                },
                                config: new StreamBroadcastPubConfig()
                                );

                register.Register(
                                name: "StreamBroadcastSub",
                                ctor: () =>
                                {
                                    return new StreamBroadcastSub();
                                },
                                config: new StreamBroadcastSubConfig()
                                );
            }
        }

        public override void RegisterViews(IViewManager manager)
        {
            base.RegisterViews(manager);

            #region Main Menu

            #region Main
            var mMain = new MainMenu("Auto Run", MenuIcon.GetMenuIcon(eMenuIcon.File), AccessControl.Roll.OP);
            {
                // The Auto Run view model is given the sequence name "SeqAutoRunTDC", which must
                // match the name registered in RegisterSequences.
                mMain.AddSubMenu("Auto Run", new UCMainAutoRun(new UCMainAutoRunViewModel(AuroraEnv, "SeqAutoRunTDC")));
            }
            manager.RegisterMainMenu(mMain);
            #endregion

            #region Recipe
            var mMain1 = new MainMenu("Recipe", MenuIcon.GetMenuIcon(eMenuIcon.Process), AccessControl.Roll.OP, true);
            {
                mMain1.AddSubMenu("Recipe", new UCRecipe(true));
                mMain1.AddSubMenu("RecipeChangeHistory", new UCRecipeChangeHistory() { DataContext = new UCRecipeChangeHistoryViewModel(AuroraEnv) });
                mMain1.AddSubMenu("ModelEditor", new UCModel(true));
            }

            manager.RegisterMainMenu(mMain1);
            #endregion

            // Menu state follows the equipment status: each EventEquipmentStatusChange message's
            // Param is cast to eEqpStatus, and a Param of another type throws in Select. The
            // handling is moved onto the dispatcher because it changes WPF menus. In AUTORUN the
            // view switches to Auto Run, the Recipe menu is disabled and the active-recipe reload
            // hook runs; any other status re-enables every menu.
            AuroraEnv.EventObservable.AsObservable("EventEquipmentStatusChange")
                                     .Select(msg => (eEqpStatus)msg.Param)
                                     .ObserveOnDispatcher()
                                     .Subscribe(status =>
                                        {
                                            if (status == eEqpStatus.AUTORUN)
                                            {
                                                AuroraEnv.ViewManager.ChangeMenu("Auto Run", "");
                                                AuroraEnv.ViewManager.MainMenuEnable(false, "Recipe");
                                                RecipeHelper.OnActiveReloaded();
                                            }
                                            else
                                            {
                                                AuroraEnv.ViewManager.MainMenuAllEnable(true);
                                            }
                                        });
            #region Manual
            var mManual = new MainMenu("Manual", MenuIcon.GetMenuIcon(eMenuIcon.Setting), AccessControl.Roll.OP, true);
            {
                mManual.AddSubMenu("ScannerOperation", new UCManualScannerOperation(new UCManualScannerOperationViewModel(AuroraEnv, "Scanner")));
                mManual.AddSubMenu("ModelFinder", new UCManualModelFinder(new UCManualModelFinderViewModel(AuroraEnv)));
            }

            manager.RegisterMainMenu(mManual);
            #endregion

            #region Calibration
            var mCalibration = new MainMenu("Calibration", MenuIcon.GetMenuIcon(eMenuIcon.Calibration), AccessControl.Roll.OP, true);
            {
                mCalibration.AddSubMenu("Scanner", new UCScannerCalibration(new UCScannerCalibrationViewModel(AuroraEnv) { }));
                mCalibration.AddSubMenu("PixelResolution", new UCCameraPixelResolution(new UCCameraPixelResolutionViewModel(AuroraEnv)));
            }
            manager.RegisterMainMenu(mCalibration);
            #endregion

            #region Monitoring
            var mMonitoring = new MainMenu("Monitoring", MenuIcon.GetMenuIcon(eMenuIcon.Monitoring), AccessControl.Roll.OP, true);
            {
                // Both PLC monitors get view models for the device named "PLC" on the MELSEC_ACT
                // net type, which matches the PLC registered in RegisterDevices.
                mMonitoring.AddSubMenu("PLCBitMonitoring", new UCPLCBit() { DataContext = PLCStatic.GetInstanceBitVM(AuroraEnv, "PLC", ePLCNetType.MELSEC_ACT) });
                mMonitoring.AddSubMenu("PLCWordMonitoring", new UCPLCWord() { DataContext = PLCStatic.GetInstanceWordVM(AuroraEnv, "PLC", ePLCNetType.MELSEC_ACT) });
                // "IO_Board" must match the I/O device name registered in RegisterDevices.
                mMonitoring.AddSubMenu("IOInterfaceView", new UCIOInterfaceView(AuroraEnv, "IO_Board"));
            }
            manager.RegisterMainMenu(mMonitoring);
            #endregion

            #region Device
            // Access to the Device menu is granted to either the MAINT or the Eng role, combined
            // with a bitwise OR.
            var mDev = new MainMenu("Device", MenuIcon.GetMenuIcon(eMenuIcon.Device), AccessControl.Roll.MAINT | AccessControl.Roll.Eng);
            {
                mDev.AddSubMenu("Device", new DeviceSettingView());
            }
            manager.RegisterMainMenu(mDev);
            #endregion

            #region Setting
            var mSetting = new MainMenu("Setting", MenuIcon.GetMenuIcon(eMenuIcon.Setting), AccessControl.Roll.MAINT, true);
            {
                mSetting.AddSubMenu("Setting", new EquipSettingView());
                mSetting.AddSubMenu("LogSetting", new LogSettingView());
                mSetting.AddSubMenu("AutoBackupView", new Aurora.View.AutoBackup.AutoBackupView2() { DataContext = new Aurora.View.AutoBackup.AutoBackupViewModel() });
            }
            manager.RegisterMainMenu(mSetting);
            #endregion

            #region Alarm
            var maAlarm = new MainMenu("Alarm", MenuIcon.GetMenuIcon(eMenuIcon.Alarm), AccessControl.Roll.OP, true);
            maAlarm.AddSubMenu("History", new Aurora.View.Alarm.AlarmHistoryView());
            maAlarm.AddSubMenu("Description", new Aurora.View.Alarm.AlarmDescView());
            manager.RegisterMainMenu(maAlarm);
            #endregion

            // This reads the same Equipment setting and UseStream flag as RegisterServices, so the
            // StreamDevice menu is added only in the case where the stream services were
            // registered.
            EquipmentInfo equipSetting = AuroraEnv.SettingEntry["Equipment"] as EquipmentInfo;
            #region StreamDevice
            if (equipSetting.UseStream)
            {
                var mStreamDevice = new MainMenu("StreamDevice", MenuIcon.GetMenuIcon(eMenuIcon.GStreamer), AccessControl.Roll.OP);
                {
                    mStreamDevice.AddSubMenu("StreamDevice", new UCServiceSettingView());
                }
                manager.RegisterMainMenu(mStreamDevice);
            }
            #endregion

            #endregion
        }
    }
}
