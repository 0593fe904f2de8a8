// Working replacement of WeldingCommon.Data: the processing data of the cell being welded, recipe snapshots and the field-scan image size.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldingCommon.Data
{
    public class WeldingData
    {
        public uint TodayProduct { get; set; }
        public uint TotalProduct { get; set; }
        public DateTime AutoRunStartTime { get; set; }
        public DateTime WeldingStartTime { get; set; }
        public DateTime WeldingEndTime { get; set; }
        public string WeldingSpanTimeMilliseconds { get; set; }
        public string LotId { get; set; }
        public string CellId { get; set; }
        public bool IsVisionNG { get; set; }
        public List<UploadProcessData> UploadProcessDatas = new List<UploadProcessData>();

        // Resets the values of one cell.
        public void Clear()
        {
            LotId = "";
            CellId = "";
            IsVisionNG = false;
            WeldingStartTime = default;
            WeldingEndTime = default;
            WeldingSpanTimeMilliseconds = "0";
            foreach (var data in UploadProcessDatas) data.Value = 0;
        }
    }

    public class UploadProcessData
    {
        public string DataName;
        public double Value { get; set; }
    }

    public class RecipeInfo
    {
        public int Id;
        public string Name;
        public IReadOnlyList<CoreUnit.Scanner.UserControl.ScannerCanvas.ScannerParam> ReadOnlyScanParams;
    }

    public class FieldScanParams
    {
        static readonly FieldScanParams _Instance = new FieldScanParams();

        public static FieldScanParams GetInstance() => _Instance;

        public double GetimageSizeWidthChild() => VisionCommon.VisionRecipeManager.GetFovInfos().First().CameraWidth;

        public double GetimageSizeHeightChild() => VisionCommon.VisionRecipeManager.GetFovInfos().First().CameraHeight;
    }
}
