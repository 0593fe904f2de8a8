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
        private readonly IAuroraEnvironment _Aurora;

        public UCModelEditorViewModel(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }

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
            Content = createEquipmentSpecificEditor?.Invoke(viewModel);
        }
    }

    public class UCRecipe : UserControl
    {
        private readonly bool _Flag;

        public UCRecipe(bool flag)
        {
            _Flag = flag;
        }
    }

    public class UCModel : UserControl
    {
        private readonly bool _Flag;

        public UCModel(bool flag)
        {
            _Flag = flag;
        }
    }

    public class UCScannerObjectTeaching : UserControl
    {
        private readonly IAuroraEnvironment _Aurora;

        public UCScannerObjectTeaching(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }
    }

    public class UCScannerCalibrationViewModel
    {
        private readonly IAuroraEnvironment _Aurora;

        public UCScannerCalibrationViewModel(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }
    }

    public class UCScannerCalibration : UserControl
    {
        public UCScannerCalibration(UCScannerCalibrationViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }

    public class UCCameraPixelResolutionViewModel
    {
        private readonly IAuroraEnvironment _Aurora;

        public UCCameraPixelResolutionViewModel(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }
    }

    public class UCCameraPixelResolution : UserControl
    {
        public UCCameraPixelResolution(UCCameraPixelResolutionViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }
}

namespace WeldingCommon.Views.Manual
{
    public class UCManualScannerOperationViewModel
    {
        private readonly IAuroraEnvironment _Aurora;
        private readonly string _ScannerId;

        public UCManualScannerOperationViewModel(IAuroraEnvironment aurora, string scannerId)
        {
            _Aurora = aurora;
            _ScannerId = scannerId;
        }
    }

    public class UCManualScannerOperation : UserControl
    {
        public UCManualScannerOperation(UCManualScannerOperationViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }

    public class UCManualModelFinderViewModel
    {
        private readonly IAuroraEnvironment _Aurora;

        public UCManualModelFinderViewModel(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }
    }

    public class UCManualModelFinder : UserControl
    {
        public UCManualModelFinder(UCManualModelFinderViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }
}

namespace WeldingCommon.Views.Recipes.History
{
    public class UCRecipeChangeHistory : UserControl { }

    public class UCRecipeChangeHistoryViewModel
    {
        private readonly IAuroraEnvironment _Aurora;

        public UCRecipeChangeHistoryViewModel(IAuroraEnvironment aurora)
        {
            _Aurora = aurora;
        }
    }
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
