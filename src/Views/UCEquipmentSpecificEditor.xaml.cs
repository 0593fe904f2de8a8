/*
 * Hosts a user control that binds to the model editor view model passed in. The constructor builds
 * the visual tree, sets that view model as DataContext, then calls its OnModelChanged.
 */
using System.Windows.Controls;
using WeldingCommon.Data;
using WeldingCommon.Views;

namespace IxdaTec.Views
{
    /// <summary>
    /// Interaction logic for UCEquipmentSpecificEditor.xaml
    /// </summary>
    public partial class UCEquipmentSpecificEditor : UserControl
    {
        UCModelEditorViewModel _ViewModel;
        public UCEquipmentSpecificEditor(UCModelEditorViewModel viewModel)
        {
            InitializeComponent();
            _ViewModel = viewModel;
            DataContext = _ViewModel;
            _ViewModel.OnModelChanged();
        }
    }
}
