/*
 * Adds six upload process entries to the base list, a power and a velocity name for each of pages
 * 1 to 3. They are added in loop order: Power_1_1, Velocity_1_1, Power_1_2, and so on.
 */
using WeldingCommon.Settings;
using Aurora.Api;
using WeldingCommon.Data;

namespace IxdaTec.Settings
{
    public class SettingUploadDataListForScanner : SettingUploadDataList
    {
        public SettingUploadDataListForScanner()
        {
            // Slot 1, pages 1..3: the PLC map's PC_FDC_PAGE1..3_POWER / VELOCITY words
            for (int page = 1; page <= 3; page++)
            {
                UploadProcessDatas.Add(new UploadProcessData { DataName = $"Power_1_{page}" });
                UploadProcessDatas.Add(new UploadProcessData { DataName = $"Velocity_1_{page}" });
            }
        }
    }
}
