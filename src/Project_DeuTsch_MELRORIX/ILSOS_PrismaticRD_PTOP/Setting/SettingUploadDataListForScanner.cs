using WeldingCommon.Settings;
using Aurora.Api;

namespace IxdaTec.Settings
{
    public class SettingUploadDataListForScanner : SettingUploadDataList
    {
        public SettingUploadDataListForScanner()
        {
        }
    }
}
