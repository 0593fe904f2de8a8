/*
 * Builds a looping sequence that polls each enabled device for fault conditions and raises
 * numbered alarms through AlarmManager. StartNode loads the "Sequence" settings and caches device
 * handles in static fields, which every check node then reads. LoopFirstNode sends control through
 * WaitTime and the eight checks in fixed order, then back to itself, until the context is stopped;
 * it then goes to Final. Every action node returns Ok whatever it finds, so alarms are side
 * effects and never halt the loop. A check skips a device whose handle is null, whose setting flag
 * is off, or which is simulated.
 */
using Aurora.Api;
using AuroraIO.AJINEXTEK.AjinIO;
using AuroraLaser;
using AuroraLaser.Trumpf;
using IxdaTec.Alarm;
using IxdaTec.Device;
using IxdaTec.Device.IO;
using WeldingCommon.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WeldingCommon.Alarm;
using AuroraChiller;
using AuroraOCT;
using AuroraLBAD;
using static IxdaTec.Device.IO.PAIX_PrismaticScanner;
using static AuroraPLC.PLCBase;
using Aurora;

namespace WeldingCommon.Sequences
{
    /// <summary>
    /// Settings and device handles are static, so every instance of this class shares one cache. A
    /// second run started from this class overwrites the handles of the first.
    /// </summary>
    internal class SeqAlarmMonitor
    {

        #region 시퀀스 노드
        private const string SEQ_START = "SEQ START";
        private const string SEQ_LoopFirst = "SEQ Loop First";
        private const string SEQ_WAIT_TIME = "SEQ Wait Time";

        public const string CHECK_ALARM_PLC = "Check Alarm PLC";
        public const string CHECK_ALARM_SCANNER = "Check Alarm Scanner";
        public const string CHECK_ALARM_LASER = "Check Alarm Laser";
        public const string CHECK_ALARM_LBAD = "Check Alarm LBAD";
        public const string CHECK_ALARM_OCT = "Check Alarm OCT";
        public const string CHECK_ALARM_CHILLER = "Check Alarm Chiller";
        public const string CHECK_ALARM_LEAK_SENSOR = "Check Alarm LeakSensor";
        public const string CHECK_ALARM_IO_BOARD = "Check Alarm IOBoard";
        #endregion

        /// <summary>
        /// Filled by StartNode. InitDev and the checks read its flags without a null check, so no
        /// check may run before StartNode.
        /// </summary>
        private static SequenceSetting _SequenceSetting;

        // Device 
        private static PLCControllerPrismaticScanner _Plc;
        /// <summary>
        /// InitDev fills these handles, and _Plc above, only when the matching Activated flag is
        /// on. Being static, a handle from an earlier run stays set when its flag is later turned
        /// off, which is why each check tests both the handle and the flag.
        /// </summary>
        private static AuroraLaserScanner.Scanner _Scanner;
        private static Laser _Laser;
        /// <summary>
        /// The laser core cast to LaserTruFiber. It is null when the core is another type.
        /// CheckAlarmLaser recasts it on every pass that takes the non-IO path.
        /// </summary>
        private static LaserTruFiber _LaserTruFiber;
        /// <summary>
        /// Loaded when any WithIO flag is set. The cast yields null for other IO unit types, which
        /// is why every digital-input read first goes through CheckDeviceIO.
        /// </summary>
        private static PAIX_PrismaticScanner _IO;
        private static SmcChiller _Chiller;
        private static OCT _OCT;
        private static LBAD _LBAD;

        #region Constants
        /// <summary>
        /// Milliseconds CheckAlarmPLC keeps polling the live bit before it raises 210002. Reads are
        /// 10 ms apart, so a dead PLC costs about 200 reads and roughly 2 s per pass.
        /// </summary>
        public const int TIMEOUT_PLC_LIVE_CHECK = 2000;
        #endregion

        #region 시퀀스 빌더
        /// <summary>
        /// Registers the nodes and wires one cycle: Init, start, the loop decision, wait, the eight
        /// checks, and back to the loop decision. The second Flows call adds the decision's exit to
        /// Final, which LoopFirstNode picks once the context is stopped.
        /// </summary>
        public SequenceBuilder Builder()
        {
            SequenceBuilder builder = new(timeoutMs: 1000, useMetric: true, limit: LogLevel.Error);

            builder.AddAction(SEQ_START, StartNode);
            builder.AddDecision(SEQ_LoopFirst, LoopFirstNode);
            builder.AddAction(SEQ_WAIT_TIME, WaitTime);
            builder.AddAction(CHECK_ALARM_PLC, CheckAlarmPLC);
            builder.AddAction(CHECK_ALARM_SCANNER, CheckAlarmScanner);
            builder.AddAction(CHECK_ALARM_LASER, CheckAlarmLaser);
            builder.AddAction(CHECK_ALARM_LBAD, CheckAlarmLBAD);
            builder.AddAction(CHECK_ALARM_OCT, CheckAlarmOCT);
            builder.AddAction(CHECK_ALARM_CHILLER, CheckAlarmChiller);
            builder.AddAction(CHECK_ALARM_LEAK_SENSOR, CheckAlarmLeakSensor);
            builder.AddAction(CHECK_ALARM_IO_BOARD, CheckAlarmIOBoard);

            // This order fixes the order in which alarms are raised within one pass. The PLC
            // check, including its live wait, always runs before the other devices are examined.
            builder.Flows(
                builder.Init > builder[SEQ_START] > builder[SEQ_LoopFirst] > builder[SEQ_WAIT_TIME] > builder[CHECK_ALARM_PLC] >
                builder[CHECK_ALARM_SCANNER] > builder[CHECK_ALARM_LASER] > builder[CHECK_ALARM_LBAD] >
                builder[CHECK_ALARM_OCT] > builder[CHECK_ALARM_CHILLER] > builder[CHECK_ALARM_LEAK_SENSOR] > builder[CHECK_ALARM_IO_BOARD] > builder[SEQ_LoopFirst]
                );
            builder.Flows(builder[SEQ_LoopFirst] > builder.Final);

            builder.OnStopped(OnStopped);
            builder.OnForceError(OnForceError);
            return builder;
        }
        #endregion


        #region 시퀀스 노드
        /// <summary>
        /// Runs once, before the loop. It must load the settings before calling InitDev, because
        /// InitDev and every check read _SequenceSetting.
        /// </summary>
        private static SequenceActionResult StartNode(SequenceContext context, string id, SequenceActionResult param)
        {
            _SequenceSetting = context.GetSetting<SequenceSetting>("Sequence");

            InitDev(context);
            return SequenceAction.Ok();
        }

        private static void InitDev(SequenceContext context)
        {
            if (_SequenceSetting.PlcActivated)
                _Plc = context.Devices["PLC"] as PLCControllerPrismaticScanner;

            if (_SequenceSetting.ScannerActivated)
                _Scanner = context.GetLaserScanner();

            if (_SequenceSetting.LaserActivated)
            {
                _Laser = context.GetLaser();
                // If the core is not a LaserTruFiber, the cast leaves _LaserTruFiber null.
                _LaserTruFiber = (_Laser.getCore()) as LaserTruFiber;
            }

            if (_SequenceSetting.LbadActivated)
                _LBAD = context.GetLBAD();

            if (_SequenceSetting.OctActivated)
                _OCT = context.GetOCT();

            if (_SequenceSetting.ChillerActivated)
                _Chiller = context.GetChiller();

            // A single shared IO unit serves every device whose WithIO flag is on. Any one flag is
            // enough to load it.
            if (_SequenceSetting.ScannerActivatedWithIO == true ||
                _SequenceSetting.LaserActivatedWithIO == true ||
                _SequenceSetting.LbadActivatedWithIO == true ||
                _SequenceSetting.OctActivatedWithIO == true || 
                _SequenceSetting.ChillerActivatedWithIO == true||
                _SequenceSetting.LeakSensorActivatedWithIO == true)
            {
                _IO = context.GetIOUnit() as PAIX_PrismaticScanner;
            }
        }

        /// <summary>
        /// The while acts as an if and returns on its first pass. While the context is running it
        /// goes to the wait node and starts another round; once stopped it returns FINAL. Apart
        /// from the PLC live wait, this is the only place a stop is seen, so a mid-round stop takes
        /// effect after the IO board check.
        /// </summary>
        private static string LoopFirstNode(SequenceContext context, string id, ICollection<string> branches, SequenceActionResult param)
        {
            while (context.Stopped == false)
            {
                return SEQ_WAIT_TIME;
            }
            return SequenceBuilder.FINAL;
        }

        /// <summary>
        /// Returns Ok at once; no delay happens here, so rounds follow one another directly.
        /// </summary>
        private static SequenceActionResult WaitTime(SequenceContext context, string id, SequenceActionResult param)
        {
            return SequenceAction.Ok();
        }

        private static SequenceActionResult CheckAlarmPLC(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_Plc == null || _SequenceSetting.PlcActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_Plc.IsSimul)
                    return SequenceAction.Ok();

                if (_Plc.IsActivated == false)
                {
                    
                }
                else
                {
                    // When live checking is on, the live bit is polled every 10 ms until one of
                    // three things happens: it reads true, the context stops, or more than 2000 ms
                    // pass. On timeout, 210002 is raised once and the loop breaks, so the EMO and
                    // alarm-bit reads below still run. Item2 of each ReadBit result is taken as
                    // the bit value.
                    if (_SequenceSetting.PlcActivatedLive == true)
                    {
                        var sw = Stopwatch.StartNew();
                        while (context.Stopped == false)
                        {
                            var plcAlive = _Plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_LIVE_STATUS);
                            if (plcAlive.Item2 == true)
                            {
                                break;
                            }

                            if (sw.ElapsedMilliseconds > TIMEOUT_PLC_LIVE_CHECK)
                            {
                                AlarmManager.Alarm(210002, true, true);
                                break;
                            }

                            Thread.Sleep(10);
                        }
                    }

					// A true EMO bit raises 210003 and switches the laser off when a laser handle
					// is cached. This is the only place in this class that acts on a device rather
					// than just raising an alarm.
					var emo = _Plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_EMO_STATUS);
					if (emo.Item2 == true)
					{
						AlarmManager.Alarm(210003, true, true);
                        if (_Laser != null)
                            _Laser.LaserOff();
					}

					// The light, heavy and door bits are read independently. Each true bit raises
					// its own named code, so several alarms can fire in one pass.
					var light = _Plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_LIGHT_ALARM_STATUS);
					if (light.Item2 == true)
					{
						AlarmManager.Alarm(AlarmCode_PrismaticScanner.ALARM_DEVICE_PLC_Light, true, true);
                        
					}
					var heavy = _Plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_HEAVY_ALARM_STATUS);
					if (heavy.Item2 == true)
					{
						AlarmManager.Alarm(AlarmCode_PrismaticScanner.ALARM_DEVICE_PLC_Heavy, true, true);
					}
					var door = _Plc.ReadBit(PLCControllerPrismaticScanner.eBitInput.PLC_DOOR_INTERLOCK);
					if (door.Item2 == true)
					{
						AlarmManager.Alarm(AlarmCode_PrismaticScanner.ALARM_DEVICE_PLC_DOOR_INTERLOCK, true, true);
					}
					
				}
                return SequenceAction.Ok();
            }
        }

        private static SequenceActionResult CheckAlarmScanner(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_Scanner == null || _SequenceSetting.ScannerActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_Scanner.IsSimul)
                    return SequenceAction.Ok();

                // An inactive scanner raises 210101.
                if (_Scanner.IsActivated == false)
                {
                    AlarmManager.Alarm(210101, true, true);
                }
                else
                {
					var lastError = _Scanner.GetLastError();
					if (lastError != 0)
					{

					}
				}
                return SequenceAction.Ok();
            }
        }

        private static SequenceActionResult CheckAlarmLaser(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_Laser == null || _SequenceSetting.LaserActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_Laser.IsSimul)
                    return SequenceAction.Ok();

                // An inactive laser raises 210201. An active laser that reports no connection
                // raises 210202.
                if (_Laser.IsActivated == false)
                {
                    AlarmManager.Alarm(210201, true, true);
                }
                else
                {
                    if (_Laser.GetConnected() == false)
                    {
                        AlarmManager.Alarm(210202, true, true);
                    }

					
					// With LaserActivatedWithIO on and the IO unit usable, laser state comes from
					// digital inputs; otherwise it comes from the TruFiber core. So an IO unit
					// that is missing or inactive sends the check down the core path.
					if (_SequenceSetting.LaserActivatedWithIO == true && CheckDeviceIO() == true)
					{
						// Polarity differs by input. I07 low raises 210202, the same code as a
						// lost connection, while I02 high raises 210203 and I05 high raises
						// 210204.
						if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I07)) == false)
						{
							AlarmManager.Alarm(210202, true, true);
						}
						if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I02)) == true)
						{

							AlarmManager.Alarm(210203, true, true);
						}
						if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I05)) == true)
						{

							AlarmManager.Alarm(210204, true, true);
						}
						// If either I28 or I29 reads low, 210205 is raised once. The core path
						// uses the same code when GetEStopOpen is true.
						if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I28)) == false||_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I29)) == false)
						{
							AlarmManager.Alarm(210205, true, true);
						}
					}
					else
					{
						// Recast on every pass. The calls that follow require the core to be a
						// LaserTruFiber.
						_LaserTruFiber = (_Laser.getCore()) as LaserTruFiber;

						if (_LaserTruFiber.GetEStopOpen() == true)
						{
							AlarmManager.Alarm(210205, true, true);
						}

						// A fault takes precedence over monitoring, so at most one of 210207 or
						// 210206 has its description changed per pass. The text is the component
						// id and number as uppercase hex, each padded to two digits, then a space,
						// the message code in hex, a space, and the short text. For example, id 3,
						// number 10 and code 31 give "030A 1F"; values above 255 give three or
						// more digits.
						if (_LaserTruFiber.GetFaultLaser() == true)
						{
							string Warning1 = Convert.ToString(_LaserTruFiber.GetLastMessageCompID(),16).ToUpper().PadLeft(2, '0') + Convert.ToString(_LaserTruFiber.GetLastMessageCompNum(), 16).ToUpper().PadLeft(2, '0') + " "
								+ Convert.ToString(_LaserTruFiber.GetLastMessageMsgCode(),16).ToUpper().PadLeft(2, '0');
							string Warning2 = " " + _LaserTruFiber.GetLastMessageShortText();
							AlarmManager.ChangeAlarmDescription(210207, Warning1 + Warning2, true, true);
						}
						else if (_LaserTruFiber.GetMonitoring() == true)
						{
							string Warning1 = Convert.ToString(_LaserTruFiber.GetLastMessageCompID(), 16).ToUpper().PadLeft(2, '0') + Convert.ToString(_LaserTruFiber.GetLastMessageCompNum(), 16).ToUpper().PadLeft(2, '0') + " "
								+ Convert.ToString(_LaserTruFiber.GetLastMessageMsgCode(), 16).ToUpper().PadLeft(2, '0');
							string Warning2 = " " + _LaserTruFiber.GetLastMessageShortText();
							AlarmManager.ChangeAlarmDescription(210206, Warning1 + Warning2, true, true);
						}
					}
					
                }
                return SequenceAction.Ok();
            }
        }

        private static SequenceActionResult CheckAlarmLBAD(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_LBAD == null || _SequenceSetting.LbadActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_LBAD.IsSimul)
                    return SequenceAction.Ok();

                if (_LBAD.IsActivated == false)
                {
                    AlarmManager.Alarm(210301, true, true);
                }
                else
                {
                    // Connection and IO checks run only while GetReadybyAuto is true; otherwise an
                    // active LBAD raises nothing. When ready, no connection raises 210302, and
                    // input I08 low raises 210303.
                    if (_LBAD.GetReadybyAuto() == true)
                    {
                        if (_LBAD.GetConnected() == false)
                        {
                            AlarmManager.Alarm(210302, true, true);
                        }
                        if (_SequenceSetting.LbadActivatedWithIO == true && CheckDeviceIO() == true)
                        {
                            if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I08)) == false)
                            {
                                AlarmManager.Alarm(210303, true, true);
                            }
                        }
                    }

                }
                return SequenceAction.Ok();
            }
        }

        private static SequenceActionResult CheckAlarmOCT(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_OCT == null || _SequenceSetting.OctActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_OCT.IsSimul)
                    return SequenceAction.Ok();

                // An inactive OCT raises 210401 and a missing connection raises 210402. When its
                // IO is in use, input I27 low raises 210403.
                if (_OCT.IsActivated == false)
                {
                    AlarmManager.Alarm(210401, true, true);
                }
                else
                {
                    if (_OCT.GetConnected() == false)
                    {
                        AlarmManager.Alarm(210402, true, true);
                    }
                    if (_SequenceSetting.OctActivatedWithIO == true && CheckDeviceIO() == true)
                    {
                        if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I27)) == false)
                        {
                            AlarmManager.Alarm(210403, true, true);
                        }
                    }
                }
                return SequenceAction.Ok();
            }
        }

        private static SequenceActionResult CheckAlarmChiller(SequenceContext context, string id, SequenceActionResult param)
        {
            if (_Chiller == null || _SequenceSetting.ChillerActivated == false)
            {
                return SequenceAction.Ok();
            }
            else
            {
                if (_Chiller.IsSimul)
                    return SequenceAction.Ok();

                // An inactive chiller raises 210501. An active one raises 210502 when not
                // connected and 210503 when its running flag reads true.
                if (_Chiller.IsActivated == false)
                {
                    AlarmManager.Alarm(210501, true, true);
                }
                else
                {
                    if (_Chiller.GetConnected() == false)
                    {
                        AlarmManager.Alarm(210502, true, true);
                    }

                    if (_Chiller.GetChillerRunningFlag() == true)
                    {
                        AlarmManager.Alarm(210503, true, true);
                    }
                    if (_SequenceSetting.ChillerActivatedWithIO == true && CheckDeviceIO() == true)
                    {

                    }
                }
                return SequenceAction.Ok();
            }
        }
        /// <summary>
        /// Has no device handle or Activated flag of its own; it depends only on
        /// LeakSensorActivatedWithIO and the shared IO unit. Inputs I30 and I31 reading high raise
        /// 210603 and 210604 independently. It reads _SequenceSetting without a null check, so it
        /// relies on StartNode having run.
        /// </summary>
        private static SequenceActionResult CheckAlarmLeakSensor(SequenceContext context, string id, SequenceActionResult param)
        {
            
            if (_SequenceSetting.LeakSensorActivatedWithIO == true && CheckDeviceIO() == true)
            {
                if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I30)) == true)
                {
                    AlarmManager.Alarm(210603, true, true);
                }
                if (_IO._iOUnit.ReadDiBit(Convert.ToInt32(IOModuleInfo.eADIAddress.I31)) == true)
                {
                    AlarmManager.Alarm(210604, true, true);
                }
            }
            
            
            return SequenceAction.Ok();
        }
        private static SequenceActionResult CheckAlarmIOBoard(SequenceContext context, string id, SequenceActionResult param)
        {
            if (CheckDeviceIO() == false)
                return SequenceAction.Ok();
            else
                return SequenceAction.Ok();
        }
        #endregion

        #region Private 함수
        /// <summary>
        /// True only when the shared IO unit was loaded as a PAIX_PrismaticScanner and is active.
        /// Every digital-input read in the checks sits behind this, so none touches _IO while it is
        /// null.
        /// </summary>
        private static bool CheckDeviceIO()
        {
            return _IO != null && _IO.IsActivated;
        }
        #endregion


        /// <summary>
        /// This callback and OnStopped are registered in Builder and have empty bodies. After a
        /// stop, the static handles keep their values for the next run.
        /// </summary>
        private static void OnForceError(SequenceContext arg1, string arg2)
        {

        }

        private static void OnStopped(SequenceContext obj)
        {
        }
    }
}
