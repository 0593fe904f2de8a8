/*
 * Runs a looping sequence that moves the laser scanner between two absolute targets, grabs a
 * camera image at each stop and runs a pattern find on it. Each image pair goes to a separate
 * event-queue branch that writes the images to disk. Sequence_Enter loads the settings and the
 * scanner, and InitSequenceVariable binds the pattern, display and camera agents that every later
 * pass uses. Each pass runs CheckSeqFinish, then MoveScanner, then SendEvent, which raises
 * EVENT_TRIGGER_SAVE_FILE with a payload. The queued branch runs SaveImagesEvent, which saves both
 * images and frees them.
 */
using Aurora.Api;
using AuroraLaserScanner;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisionCommon;
using WeldingCommon.Data;
using WeldingCommon.Sequences;
using WeldingCommon.Utils;

namespace IxdaTec.Sequences
{
    class SeqEventQTest
    {
        /// <summary>
        /// Payload that MoveScanner creates and SaveImagesEvent reads back with an as cast. Both
        /// use this nested type, not the namespace-level SeqVisionData_Param, so a payload of the
        /// other type would be read as null.
        /// </summary>
        public class SeqVisionData_Param
        {
            /// <summary>
            /// MIL image IDs owned by the payload; SaveImagesEvent frees each one and resets it to
            /// M_NULL.
            /// </summary>
            public MIL_ID originalImageID;
            public MIL_ID overlayImageID;
            public bool IsSuccess;
            public string VisionData_Folder;
        };

        private const string SEQ_ENTER = "SEQ_ENTER";
        private const string SEQ_CHECK_INIT_CONDITION = "Check Init Condition";
        private const string SEQ_CHECK_SEQ_FINISH = "Check Seq Finish";
        private const string SEQ_MOVE_SCANNER = "Move Scanner";
        private const string SEQ_SEND_EVENT_SENDER = "Event Sender";
        private const string SEQ_EVENT_Q_SAVE_FILE = "EventQ Save File";
        private const string SEQ_SAVE_IMAGES = "Save Images";
        private const string SEQ_COMPLETE = "Complete";

        /// <summary>
        /// Set on each pass from the find status and copied into the payload as IsSuccess, which
        /// selects the OK or NG subfolder.
        /// </summary>
        private bool _SuccessVisionCompensation = false;
        private int _SeqCount = 0;
        private int _RetryCount = 0;
        private double _OffsetXfromModelFinder = 0;
        private double _OffsetYfromModelFinder = 0;

        private Scanner _Scanner = null;

        private CameraAgentBase _CameraAgent = null;
        private ICameraDisplay _CameraDisplay = null;
        private PatternAgentBase _PatternAgent = null;
        private PatternInfo _PatternInfo = null;
        private PatternResult _PatternResult = null;
        private FieldScanParams _FieldScanParams = null;

        private object _GrabImage = null;

        private MIL_ID _GrabImageMilId = MIL.M_NULL;
        private MIL_ID _ResultImageMilId = MIL.M_NULL;

        private WeldingCommon.Settings.SystemParameter _SystemParameter = null;
        /// <summary>
        /// Static, so every instance shares it, and the most recent Sequence_Enter decides which
        /// VisionFolderName goes into payloads.
        /// </summary>
        private static WeldingCommon.Settings.SequenceSetting _SequenceSetting = null;
        /// <summary>
        /// Links the Send in the main loop to the On of the queued branch, so both calls in Builder
        /// must use this same string.
        /// </summary>
        public string EVENT_TRIGGER_SAVE_FILE = "EventTriggerSaveFile";

        private static readonly Logger Log = new Logger("SeqAutoRunPrismaticScanner");

        /// <summary>
        /// Wires three flows: the main loop, the save branch triggered by the event, and the exit
        /// to Complete. The step name returned by CheckSeqFinish selects which outgoing edge is
        /// followed.
        /// </summary>
        public SequenceBuilder Builder()
        {
            SequenceBuilder builder = new SequenceBuilder(1000, true, LogLevel.Info);
            builder.AddAction(SEQ_ENTER, Sequence_Enter);
            builder.AddDecision(SEQ_CHECK_INIT_CONDITION, CheckInitCondition);
            builder.AddDecision(SEQ_CHECK_SEQ_FINISH, CheckSeqFinish);
            builder.AddAction(SEQ_MOVE_SCANNER, MoveScanner);
            builder.AddEventSender(SEQ_SEND_EVENT_SENDER, SendEvent);
            builder.AddEventQ(SEQ_EVENT_Q_SAVE_FILE, 2);
            builder.AddAction(SEQ_SAVE_IMAGES, SaveImagesEvent);
            builder.AddAction(SEQ_COMPLETE, Complete);

            builder.Flows(
                builder.Init > builder[SEQ_ENTER] > builder[SEQ_CHECK_INIT_CONDITION] > builder[SEQ_CHECK_SEQ_FINISH] > builder[SEQ_MOVE_SCANNER] > builder[SEQ_SEND_EVENT_SENDER].Send(EVENT_TRIGGER_SAVE_FILE) > builder[SEQ_CHECK_SEQ_FINISH]);

            // Runs each time the event arrives, apart from the main loop, and ends at FlowFinal
            // rather than the sequence's Final.
            builder.Flows(
               builder[SEQ_EVENT_Q_SAVE_FILE].On(EVENT_TRIGGER_SAVE_FILE) > builder[SEQ_SAVE_IMAGES] > builder.FlowFinal);

            builder.Flows(
                builder[SEQ_CHECK_SEQ_FINISH] > builder[SEQ_COMPLETE] > builder.Final);



            builder.OnForceError(OnForceError);

            builder.OnStopped(OnStopped);

            return builder;
        }

        /// <summary>
        /// Only logs; stopping leaves the scanner and camera as they are.
        /// </summary>
        private void OnStopped(SequenceContext context)
        {
            Log.I("SeqEventQ Stop", "OnStopped");
        }

        private void OnForceError(SequenceContext context, string arg2)
        {
            Log.I("SeqEventQ Force Error", "OnForceError");
        }

        /// <summary>
        /// An inactive scanner or a failed variable setup raises an alarm and returns null instead
        /// of an Ok result.
        /// </summary>
        private SequenceActionResult? Sequence_Enter(SequenceContext? context, string id, SequenceActionResult? param)
        {
            Log.I("SeqEventQ Start", "Sequence_Enter");

            _SystemParameter = context.GetSetting<WeldingCommon.Settings.SystemParameter>("SystemParameterILSOS");
            _SequenceSetting = context.GetSetting<WeldingCommon.Settings.SequenceSetting>("Sequence");

            _Scanner = context.GetLaserScanner();

            if (!_Scanner.IsActivated)
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)WeldingCommon.Alarm.AlarmItem.A203001_FailedToInitializeDevice, true, true);
                Log.E("The devices are not active.", "Sequence_Enter");
                return null;
            }

            if(!InitSequenceVariable(context))
            {
                WeldingCommon.Alarm.AlarmManager.Alarm((int)WeldingCommon.Alarm.AlarmItem.A203002_FailedToInitializeSequenceVariable, true, true);
                return null;
            }

          

            return SequenceAction.Ok();
        }
        /// <summary>
        /// Uses only the first FOV and the first of its main patterns; the list indexer throws if
        /// that FOV has no main patterns. Resetting _SeqCount to 0 here makes each entry into the
        /// sequence start a full loop.
        /// </summary>
        bool InitSequenceVariable(SequenceContext? context)
        {
            
            FovInfo fovInfo = VisionRecipeManager.GetFovInfos().FirstOrDefault();
            _PatternAgent = FovPatternAgentManager.GetAgent(fovInfo.ToSubSysInfo());
            List<PatternInfo> mainPatterns = _PatternAgent.GetMainPatterns(fovInfo);
            _PatternInfo = mainPatterns[0];

            _CameraDisplay = CameraDisplayManager.GetDisplay(fovInfo);
            _CameraAgent = CameraAgentManager.GetCameraAgent(fovInfo);

            _FieldScanParams = FieldScanParams.GetInstance();
            _RetryCount = 3;
            _SeqCount = 0;

            GUI.MainPage mainpage = CommonHelper.GetMainPage();
            return true; ;
        }

        /// <summary>
        /// Always routes straight to CheckSeqFinish.
        /// </summary>
        private string CheckInitCondition(SequenceContext? context, string id, ICollection<string> branches,  SequenceActionResult? param)
        {
            return SEQ_CHECK_SEQ_FINISH;
          
        }
        private string CheckSeqFinish(SequenceContext? context, string id, ICollection<string> branches, SequenceActionResult? param)
        {
            // _SeqCount starts at 0 and rises by one per SendEvent, so passes run with counts 0
            // through 20 and the check at 21 returns SEQ_COMPLETE: 21 moves in all.
            if (_SeqCount > 20)
                return SEQ_COMPLETE;
            return SEQ_MOVE_SCANNER;
        }


        private SequenceActionResult MoveScanner(SequenceContext? context, string id, SequenceActionResult? param)
        {
            // Even counts jump with -10 as the first argument and odd counts with 1, with 5 as the
            // second argument in both; count 0 goes to -10, count 1 to 1, and so on in turn.
            if(_SeqCount%2==1)
                _Scanner.JumpAbs(1, 5, eFunctionType.GeneralPurpose);
            else
                _Scanner.JumpAbs(-10, 5, eFunctionType.GeneralPurpose);

            Thread.Sleep(20);
            // Clearing measure, train and find graphics keeps drawings from an earlier pass out of
            // the overlay captured at the end of this method.
            _CameraDisplay.ClearMeasureGraphics();
            _CameraDisplay.ClearTrainGraphics();
            _CameraDisplay.ClearFindGraphics();

            _GrabImage = null;
            Log.D("Image Grab Start", "MoveScanner");

            _CameraAgent.StopLive();
            _CameraAgent.GrabSync(_CameraDisplay, ref _GrabImage);
            Log.D("Image Grab Complete", "MoveScanner");

          

            Log.D("Pattern Find Start", "MoveScanner");
            _PatternResult = _PatternAgent.Find(_PatternInfo, _GrabImage, _CameraDisplay, null);
            _PatternAgent.Draw(_PatternInfo, _PatternResult, _CameraDisplay);

            // Only a Found status counts as success; any other status saves the images under NG.
            if(_PatternResult.Status== eFoundStatus.Found)
            {
                _PatternAgent.Draw(_PatternInfo, _PatternResult, _CameraDisplay);
                _SuccessVisionCompensation = true;
                Log.D("Pattern Find Success!!", "MoveScanner");
            }
            else
            {
                _SuccessVisionCompensation = false;
            }

            Log.D("Pattern Find Complete", "MoveScanner");


            // The grab is cloned so the payload owns an image that SaveImagesEvent can free, and
            // the overlay is taken from the display for that clone. Both IDs must be freed
            // downstream.
            MIL_ID originalImageID = MilEnvironment.CloneImage((MIL_ID)_GrabImage);
            MIL_ID overlayImageID = MilEnvironment.GetOverlayImage((MilCommon.IMilCameraDisplay)_CameraDisplay, originalImageID);

            return SequenceAction.Ok(new SeqVisionData_Param
            {
                originalImageID = originalImageID,
                overlayImageID = overlayImageID,
                IsSuccess = _SuccessVisionCompensation,
                VisionData_Folder = _SequenceSetting.VisionFolderName,
            });
        }


        /// <summary>
        /// _SeqCount advances only here, once a pass has been sent. The incoming payload is
        /// returned unchanged.
        /// </summary>
        private object SendEvent(SequenceContext context, string id, SequenceActionResult param)
        {
            SeqVisionData_Param imageData = param.Param as SeqVisionData_Param;
            _SeqCount++;
            return imageData;
        }

        private SequenceActionResult SaveImagesEvent(SequenceContext? context, string id, SequenceActionResult param)
        {
            SeqVisionData_Param imageData = param.Param as SeqVisionData_Param;
            string visionDataFolder = imageData.VisionData_Folder;
            string rawSubFolder = imageData.IsSuccess ? "OK" : "NG";
            string resultSubFolder = imageData.IsSuccess ? "OK" : "NG";
            // One timestamp serves both paths, so the raw and result files share a name. For
            // example, folder F with IsSuccess false gives F\Raw\NG\<stamp>.png and
            // F\Result\NG\<stamp>.png.
            string dateString = DateTime.Now.ToString("yyMMdd-HHmmss_fff");
            string rawPath = visionDataFolder + @"\Raw\" + rawSubFolder + @"\" + dateString + ".png";
            string resultPath = visionDataFolder + @"\Result\" + resultSubFolder + @"\" + dateString + ".png";

            // A null ID is logged and skipped. After saving, the ID is freed and reset to M_NULL
            // so this method cannot free it twice.
            if (imageData.originalImageID != MIL.M_NULL)
            {
                WeldingCommon.Utils.ImageUtil.SaveFieldScanImageJPG(imageData.originalImageID, rawPath, 10);
                Log.D($"Update Q Raw Image Complete;{rawPath}", "SaveImagesEvent");
                MilEnvironment.FreeImage(imageData.originalImageID);
                imageData.originalImageID = MIL.M_NULL;
            }
            else
            {
                Log.E($"Update Q Raw Image Failed;{rawPath};rawImage Is Null..", "SaveImagesEvent");
            }
            if (imageData.overlayImageID != MIL.M_NULL)
            {
                WeldingCommon.Utils.ImageUtil.SaveFieldScanImageJPG(imageData.overlayImageID, resultPath, 10);
                Log.D($"Update Q Overlay Image Complete;{resultPath}", "SaveImagesEvent");

                MilEnvironment.FreeImage(imageData.overlayImageID);
                imageData.overlayImageID = MIL.M_NULL;
            }
            else
            {
                Log.E($"Update Q Overlay Image Failed;{resultPath};resultImage Is Null", "SaveImagesEvent");
            }

          return SequenceAction.Ok();
        }


        /// <summary>
        /// Returns Ok without releasing the scanner or camera.
        /// </summary>
        private SequenceActionResult Complete(SequenceContext? context, string id, SequenceActionResult? param)
        {

            return SequenceAction.Ok();
        }
    }




}
