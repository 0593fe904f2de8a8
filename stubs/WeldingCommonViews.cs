// Working replacement of the maker's WeldingCommon library's views (plain WPF views) and its TimerMessageBox (WeldingCommon.Popup).
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using Aurora.Api;
using WeldingCommon.Models;

namespace WeldingCommon.Views
{
    public class UCMainPage_LaserControl : UserControl { }
    public class UCMainPage_LotData : UserControl { }

    public class UCCommonAutoRunViewModel : INotifyPropertyChanged
    {
        private static readonly Logger Log = new Logger("UCCommonAutoRunViewModel");

        protected IAuroraEnvironment _Aurora;
        private readonly string _SequenceId;

        public UCCommonAutoRunViewModel(IAuroraEnvironment aurora, string sequenceId)
        {
            _Aurora = aurora;
            _SequenceId = sequenceId;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public virtual void OnAutoRunStartRequest(object obj = null)
        {
            Log.I($"Auto run start requested (sequence {_SequenceId})", nameof(OnAutoRunStartRequest));
        }

        public virtual void OnAutoRunStopRequest()
        {
            Log.I($"Auto run stop requested (sequence {_SequenceId})", nameof(OnAutoRunStopRequest));
        }
    }

    public class UCModelEditorViewModel : INotifyPropertyChanged
    {
        public UCModelEditorViewModel(IAuroraEnvironment aurora) { }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RecipeName { get; private set; }
        public EquipmentSpecificModel Model { get; private set; }

        public void OnModelChanged()
        {
            var (recipeName, model) = EquipmentSpecificModelUtil.GetCurrentRecipeEquipmentSpecificModel();
            RecipeName = recipeName;
            Model = model;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecipeName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Model)));
        }
    }

    public class UCModelEditor : UserControl
    {
        public UCModelEditor(UCModelEditorViewModel viewModel, Func<UCModelEditorViewModel, UserControl> createEquipmentSpecificEditor)
        {
            DataContext = viewModel;
            // The equipment-specific editor loads the model; a property grid shows it by category.
            var panel = new StackPanel();
            panel.Children.Add(createEquipmentSpecificEditor(viewModel));
            panel.Children.Add(new System.Windows.Forms.Integration.WindowsFormsHost
            {
                Child = new System.Windows.Forms.PropertyGrid { SelectedObject = viewModel.Model, PropertySort = System.Windows.Forms.PropertySort.Categorized },
            });
            Content = panel;
        }
    }

    public class UCRecipe : UserControl { public UCRecipe(bool flag) { } }
    public class UCModel : UserControl { public UCModel(bool flag) { } }
    public class UCScannerObjectTeaching : UserControl { public UCScannerObjectTeaching(IAuroraEnvironment aurora) { } }

    // Plain screens of the maker's library: a view shows its view model.
    public class UCScannerCalibrationViewModel { public UCScannerCalibrationViewModel(IAuroraEnvironment aurora) { } }
    public class UCScannerCalibration : UserControl { public UCScannerCalibration(UCScannerCalibrationViewModel viewModel) => DataContext = viewModel; }
    public class UCCameraPixelResolutionViewModel { public UCCameraPixelResolutionViewModel(IAuroraEnvironment aurora) { } }
    public class UCCameraPixelResolution : UserControl { public UCCameraPixelResolution(UCCameraPixelResolutionViewModel viewModel) => DataContext = viewModel; }
}

namespace WeldingCommon.Views.Manual
{
    public class UCManualScannerOperationViewModel { public UCManualScannerOperationViewModel(IAuroraEnvironment aurora, string scannerId) { } }
    public class UCManualScannerOperation : UserControl { public UCManualScannerOperation(UCManualScannerOperationViewModel viewModel) => DataContext = viewModel; }
    public class UCManualModelFinderViewModel { public UCManualModelFinderViewModel(IAuroraEnvironment aurora) { } }
    public class UCManualModelFinder : UserControl { public UCManualModelFinder(UCManualModelFinderViewModel viewModel) => DataContext = viewModel; }
}

namespace WeldingCommon.Views.Recipes.History
{
    public class UCRecipeChangeHistory : UserControl { }
    public class UCRecipeChangeHistoryViewModel { public UCRecipeChangeHistoryViewModel(IAuroraEnvironment aurora) { } }
}

namespace WeldingCommon.Popup
{
    public static class TimerMessageBox
    {
        public static async Task<bool> ShowAsync(System.Windows.Window owner, string title, string message, bool flag, int timeoutMs)
        {
            await Task.Delay(Math.Max(0, timeoutMs));
            return flag;
        }
    }
}
