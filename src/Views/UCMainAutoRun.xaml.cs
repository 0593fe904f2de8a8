/*
 * Builds the auto-run screen from a camera view for the first configured field of view, the main
 * page's scanner canvas hosted in a WindowsFormsHost, and a view model set as DataContext. The
 * scanner control is taken from the main page and placed in this host both on load and each time
 * the control becomes visible. Visibility changes are also passed to the view model and start or
 * stop the auto-run camera live feeds.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Aurora.Api;

namespace IxdaTec.Views
{
    /// <summary>
    /// UCMainAutoRun.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UCMainAutoRun : UserControl
    {
        private UCMainAutoRunViewModel _ViewModel;

        public UCMainAutoRun(UCMainAutoRunViewModel viewModel)
        {
            this.InitializeComponent();
            // This has to run after InitializeComponent, because it fills
            // gridCommonAutoRunCameraView, which comes from the XAML.
            CreateAutoRunCameraView(); // camera view add
            _ViewModel = viewModel;
            this.DataContext = _ViewModel;


        }

        // Camera view add
        private void CreateAutoRunCameraView()
        {
            // 이미 생성되어 있다면 중복 생성 방지
            if (gridCommonAutoRunCameraView.Children.Count == 0)
            {
                // Only the first FOV gets a view; when there is none, the grid stays empty.
                var fov = VisionCommon.VisionRecipeManager.GetFovInfos().FirstOrDefault();
                if (fov != null)
                {
                    MilUI.CameraView view = VisionUI.IpViewManager.CreateCameraView(
                                    fov,
                                    VisionCommon.eDisplayType.AutoRun);
                    gridCommonAutoRunCameraView.Children.Add(view);
                }
            }
        }

        private void WindowsFormsHost_Loaded(object sender, RoutedEventArgs e)
        {
            // These are the same steps as the visible branch of uc_IsVisibleChanged, which sets
            // the main page's scanner control as this host's Child, scaled to fit and docked left.
            var mainPage = WeldingCommon.Utils.CommonHelper.GetMainPage();
            var scanner = mainPage.ScannerCanvasCtrlAutoPage;
            scanner.Canvas.CommandScaleToFit();
            scanner.Dock = System.Windows.Forms.DockStyle.Left;
            windowsFormsHost.Child = scanner;
        }

        private void uc_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // e.NewValue holds the new IsVisible value, and the view model is told about it before
            // the scanner is reattached or the camera live state changes.
            bool newValue = (bool)e.NewValue;
            _ViewModel.CMD_VisibleChanged.Execute(newValue);
            // 화면에 나타났을 때
            if (newValue)
            {
                var mainPage = WeldingCommon.Utils.CommonHelper.GetMainPage();
                var scanner = mainPage.ScannerCanvasCtrlAutoPage;
                scanner.Canvas.CommandScaleToFit();
                scanner.Dock = System.Windows.Forms.DockStyle.Left;
                windowsFormsHost.Child = scanner;

                // Camera view add
                VisionUI.Camera.CameraUcManager.Instance.StartLiveAll(VisionCommon.eDisplayType.AutoRun);
            }
            // 화면에서 사라졌을 때
            else
            {
                // Camera view add
                VisionUI.Camera.CameraUcManager.Instance.StopLiveAll();
            }
        }
    }
}
