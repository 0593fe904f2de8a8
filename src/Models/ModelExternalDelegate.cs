using System.Windows;
using Aurora.Api;
using WeldingCommon.Views;
using IxdaTec.Views;


namespace IxdaTec.Models
{
    //모델의 특정 파라미터를 커스터 마이징 또는 구조 변경시
    //custom 한 구조로 외부에서 연결하는 함수를 가지는 곳. 
    //외부 호출시 꼭 public 이 아닌 internal로 해서 외부에 노출 되지 않도록 한다.
    internal class ModelExternalDelegate
    {
        /// <summary>
        /// Creates a new editor on every call. Nothing is cached, so each caller gets its own
        /// instance.
        /// </summary>
        internal static UCEquipmentSpecificEditor ExternalCreateEquipmentSpecificEditor(UCModelEditorViewModel viewModel)
        {
            return new UCEquipmentSpecificEditor(viewModel);
        }
    }
}
