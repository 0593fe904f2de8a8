/*
 * Copies scanner recipe parameters between the recipe store and RMS report rows, in both
 * directions. On a recipe-change event, the named recipe is reloaded and its three scanner
 * parameter sets are written into the rows and uploaded. On a parameter read request, the rows are
 * refreshed, and the recipe named by the RecipeNo row is reloaded, overwritten from the rows,
 * saved and compared with its earlier state. That recipe is then activated and the change is
 * confirmed back. Each failure stops the current flow, shows a toast and raises alarm 210701,
 * 210704 or 210705.
 */
using System;
using System.Collections.ObjectModel;
using Aurora;
using Aurora.Api;
using IxdaTec.Device;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Aurora.View;
using System.Reactive.Linq;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using WeldingCommon.Data;
using WeldingCommon.RMS;
using WeldingCommon.Settings;
using WeldingCommon.Utils;
using WeldingCommon.Utils.Diff;

namespace IxdaTec.Recipes
{
    public class RMSHandlerForScanner : RMSHandler
    {
        private PLCControllerPrismaticScanner _plc;
        SettingRmsDataList _RmsSetting;
        /// <summary>
        /// Key of the report row that holds the recipe id; ApplyParamToReport writes it and
        /// OnParameterReadRequest reads it.
        /// </summary>
        private const string RecipeNo = "RecipeNo";

        /// <summary>
        /// The PLC entry is cast with as, so a device of another type leaves _plc null. The
        /// recipe-change handler runs on the dispatcher thread.
        /// </summary>
        public override void RegistryDeviceHandler(IAuroraEnvironment aurora)
        {
            base.RegistryDeviceHandler(aurora);
            _plc = aurora.DeviceManager["PLC"] as PLCControllerPrismaticScanner;
            _RmsSetting = aurora.SettingEntry["RmsDatas"] as SettingRmsDataList;

            aurora.EventObservable.AsObservable(ConstCommands.EventChangeRecipeInfo)
                        .ObserveOnDispatcher()
                        .Select(param => param.Param as RecipeInfo)
                        .Subscribe(OnUpdateCurrentActivatedRecipe);
        }

        /// <summary>
        /// Reloads the named recipe before the upload reads ScannerCanvasUserCtrl.ScannerParams.
        /// </summary>
        private void OnUpdateCurrentActivatedRecipe(RecipeInfo info)
        {

            RecipeHelper.ReloadRecipe(info.Name);
            UploadActivatedRecipeParameter();
        }
        /// <summary>
        /// A missing key is logged, shown and raised as alarm 210704, and the false return tells
        /// the caller to stop.
        /// </summary>
        private bool TrySetReportData(string key, double value)
        {
            var row = getReportData(key);
            if (row == null)
            {
                Log.E($"RMS 데이터 항목을 찾을 수 없음: {key}", nameof(TrySetReportData));
                MessageUtil.ShowToast($"RMS 설정 항목 누락: {key}", Log);
                _aurora.AlarmService.SetAlarm(210704, true);
                return false;
            }
            row.Value = value;
            return true;
        }

        private void UploadActivatedRecipeParameter()
        {
            try
            {
                // Copies parameter sets 0 to 2. The first failure returns without uploading, but
                // rows set before that failure keep their new values.
                for (int i = 0; i < 3; i++)
                {
                    if (!ApplyParamToReport(ScannerCanvasUserCtrl.ScannerParams[i], i))
                        return;
                }
                UploadRmsParameter();
            }

            catch (System.Exception ex)
            {
                Log.E($"UploadActivatedRecipeParameter 예외: {ex.Message}", nameof(UploadActivatedRecipeParameter));
                MessageUtil.ShowToast($"RMS 파라미터 업로드 중 오류 발생", Log);
                _aurora.AlarmService.SetAlarm(210704, true);
            }
        }

        #region RMS Handler

        /// <summary>
        /// The work runs on a pool thread through Task.Run, so the caller returns at once. Recipe
        /// reload and save are marshalled to the dispatcher with a blocking Invoke.
        /// </summary>
        public override void OnParameterReadRequest(EventMessage message)
        {

            Task.Run(() =>
            {

                if (_setting.IgnoreRMS)
                {
                    MessageUtil.ShowToast("Not Used RMS Recipe", Log);
                    _aurora.AlarmService.SetAlarm(210705, true);
                    return;
                }

                if (UpdateRmsParameter() != 0)
                {
                    MessageUtil.ShowToast("RMS Parameter Read Fail", Log);
                    _aurora.AlarmService.SetAlarm(210701, true);
                    return;
                }

                var recipeNoRow = getReportData(RecipeNo);
                if (recipeNoRow == null)
                {
                    MessageUtil.ShowToast("RMS 설정 항목 누락: RecipeNo", Log);
                    _aurora.AlarmService.SetAlarm(210704, true);
                    return;
                }
                var recipeId = recipeNoRow.readValue(-1);
                // The id from the RecipeNo row must match an existing recipe Id; if nothing
                // matches, no recipe is touched and alarm 210701 is raised.
                var recipe = _recipeEntry.Recipes().FirstOrDefault(x => x.Id == recipeId);
                if (recipe == null)
                {
                    MessageUtil.ShowToast($"{recipeId}번 레시피 없음", Log);
                    _aurora.AlarmService.SetAlarm(210701, true);
                    return;
                }
                // Recipe info is taken before the reload and overwrite so it can be compared with
                // the info taken after the save.
                var activeParm = RecipeHelper.getRecipeInfo(recipe.Name);


                Application.Current.Dispatcher.Invoke(() =>
                {
                    RecipeHelper.ReloadRecipe(recipe.Name);
                });


                // A failed set returns before anything is saved, but sets written by earlier
                // iterations keep their new values in memory.
                for (var i = 0; i < 3; i++)
                {
                 
                    if (!ApplyReportToParam(ScannerCanvasUserCtrl.ScannerParams[i], i))
                        return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    RecipeHelper.SaveRecipe(recipe.Name, true);
                });
                var activeParm1 =    RecipeHelper.getRecipeInfo(recipe.Name);
                for (var i = 0; i < 3; i++)
                {
                    // Compares eight fields per set. Changed fields are logged and recorded under
                    // the recipe name plus a 1-based suffix, for example name-ScanParam2 for index
                    // 1.
                    var scanParamDiffs = new ObservableCollection<PropertyDiff>();
                    CompareHelper.Fill(
                        activeParm.ReadOnlyScanParams[i],
                        activeParm1.ReadOnlyScanParams[i],
                        scanParamDiffs,
                        new CompareHelper.FieldSpec<ScannerParam>("Draw Speed", x => x.MarkSpeed),
                        new CompareHelper.FieldSpec<ScannerParam>("Jump Speed", x => x.JumpSpeed),
                        new CompareHelper.FieldSpec<ScannerParam>("Power#1", x => x.LaserPower1),
                        new CompareHelper.FieldSpec<ScannerParam>("Power#2", x => x.LaserPower2),
                        new CompareHelper.FieldSpec<ScannerParam>("RampingStartPower", x => x.RampingStartPower),
                        new CompareHelper.FieldSpec<ScannerParam>("RampingStartDist", x => x.RampingStartDist),
                        new CompareHelper.FieldSpec<ScannerParam>("RampingEndPower", x => x.RampingEndPower),
                        new CompareHelper.FieldSpec<ScannerParam>("RampingEndDist", x => x.RampingEndDist)
                    );
                    if (scanParamDiffs.Count > 0)
                    {
                        Log.FuncI($"ScanParameter{i + 1} Recipe Changed") ;
                        _aurora.RecipeManager.RchHandler().AppendChangedItem(recipe.Name + $"-ScanParam{i + 1}", scanParamDiffs);
                        foreach (var diff in scanParamDiffs) Log.V($"{diff}");
                    }



                }
                // The previous recipe is captured before activation so the toast can show the old
                // and new ids, for example 3 -> 5.
                var prevRecipe = _aurora.RecipeManager.ActivatedRecipe();
                _aurora.RecipeManager.ActivateRecipe(recipe.Id, "RMS Request");
                MessageUtil.ShowToast($"RMS Change Recipe Parameter & Activated Recipe ( {prevRecipe.Id} -> {recipe.Id} )", Log);

                // A false result is reported as an ack timeout with alarm 210701, but the recipe
                // has already been activated by then.
                if (!ReportChangeConfirm())
                {
                    MessageUtil.ShowToast("RMS Change Recipe Ack Timeout", Log);
                    _aurora.AlarmService.SetAlarm(210701, true);
                }
                else MessageUtil.ShowToast("Complete OnParameterReadRequest", Log);
            });
        }


        /// <summary>
        /// Overwrites one set's eight fields from rows keyed by property name and index, such as
        /// MarkSpeed_0 or RampingEndDist_2, and passes the current field value to readValue. Fields
        /// are assigned in order, so an exception partway through leaves the earlier fields
        /// updated; it is caught, raised as 210704, and the method returns false.
        /// </summary>
        private bool ApplyReportToParam(ScannerParam param, int parameterNo)
        {
            try
            {
                // Power/Speed 값 읽기
                param.MarkSpeed = getReportData($"{nameof(param.MarkSpeed)}_{parameterNo}").readValue(param.MarkSpeed);
                param.JumpSpeed = getReportData($"{nameof(param.JumpSpeed)}_{parameterNo}").readValue(param.JumpSpeed);
                param.LaserPower1 = getReportData($"{nameof(param.LaserPower1)}_{parameterNo}").readValue(param.LaserPower1);
                param.LaserPower2 = getReportData($"{nameof(param.LaserPower2)}_{parameterNo}").readValue(param.LaserPower2);
                param.RampingStartPower = getReportData($"{nameof(param.RampingStartPower)}_{parameterNo}").readValue(param.RampingStartPower);
                param.RampingStartDist = getReportData($"{nameof(param.RampingStartDist)}_{parameterNo}").readValue(param.RampingStartDist);
                param.RampingEndPower = getReportData($"{nameof(param.RampingEndPower)}_{parameterNo}").readValue(param.RampingEndPower);
                param.RampingEndDist = getReportData($"{nameof(param.RampingEndDist)}_{parameterNo}").readValue(param.RampingEndDist);
            }
            catch (System.Exception ex)
            {
                Log.E($"ApplyReportToParam[{parameterNo}] 예외: {ex.Message}", nameof(ApplyReportToParam));
                MessageUtil.ShowToast($"RMS 파라미터 읽기 중 오류 발생 (param={parameterNo})", Log);
                _aurora.AlarmService.SetAlarm(210704, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes RecipeNo and then the eight fields, stopping at the first missing row. Each of
        /// the three calls from UploadActivatedRecipeParameter writes RecipeNo again with the same
        /// activated id.
        /// </summary>
        private bool ApplyParamToReport(ScannerParam param, int parameterNo)
        {
            if (!TrySetReportData(RecipeNo, (double)_aurora.RecipeManager.ActivatedRecipe().Id)) return false;
            if (!TrySetReportData($"{nameof(param.MarkSpeed)}_{parameterNo}", param.MarkSpeed)) return false;
            if (!TrySetReportData($"{nameof(param.JumpSpeed)}_{parameterNo}", param.JumpSpeed)) return false;
            if (!TrySetReportData($"{nameof(param.LaserPower1)}_{parameterNo}", param.LaserPower1)) return false;
            if (!TrySetReportData($"{nameof(param.LaserPower2)}_{parameterNo}", param.LaserPower2)) return false;
            if (!TrySetReportData($"{nameof(param.RampingStartPower)}_{parameterNo}", param.RampingStartPower)) return false;
            if (!TrySetReportData($"{nameof(param.RampingStartDist)}_{parameterNo}", param.RampingStartDist)) return false;
            if (!TrySetReportData($"{nameof(param.RampingEndPower)}_{parameterNo}", param.RampingEndPower)) return false;
            if (!TrySetReportData($"{nameof(param.RampingEndDist)}_{parameterNo}", param.RampingEndDist)) return false;
            return true;
        }
        #endregion
    }


}
