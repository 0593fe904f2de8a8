// Working replacement of WeldingCommon.Settings: the common settings (plain data) and the laser power calibration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WeldingCommon.Data;
using WeldingCommon.RMS;

namespace WeldingCommon.Settings
{
    public class SystemParameter
    {
        public DateTime LastProductTime { get; set; }
        public uint TodayProductCount { get; set; }
        public uint TotalProductCount { get; set; }
        public eSequenceType SequenceType { get; set; }
        public double CellPosMeasureCenterOffsetX { get; set; }
        public double CellPosMeasureCenterOffsetY { get; set; }
        public double CameraPixelSize { get; set; } = 5.5;
        public double LensMagnification { get; set; } = 1.0;
        public string CellHistoryFolderPath { get; set; } = "CellHistory";
    }

    public enum eSequenceType { Component }

    public class SequenceSetting
    {
        public bool PlcActivated { get; set; } = true;
        public bool PlcActivatedLive { get; set; } = true;
        public bool ScannerActivated { get; set; } = true;
        public bool LaserActivated { get; set; } = true;
        public bool LbadActivated { get; set; }
        public bool OctActivated { get; set; }
        public bool ChillerActivated { get; set; }
        public bool ScannerActivatedWithIO { get; set; }
        public bool LaserActivatedWithIO { get; set; }
        public bool LbadActivatedWithIO { get; set; }
        public bool OctActivatedWithIO { get; set; }
        public bool ChillerActivatedWithIO { get; set; }
        public bool LeakSensorActivatedWithIO { get; set; }
        public int LastPageNo { get; set; } = 1;
        public bool UseImageAcquire { get; set; }
        public bool UseCellOffset { get; set; }
        public bool UseCellReport { get; set; }
        public bool UsePageChangeMode { get; set; } = true;
        public bool UseExistOffset { get; set; }
        public bool UseSubPatternOnFailure { get; set; }
        public bool UseWeldResultImage { get; set; }
        public bool UseNgCellSkip { get; set; }
        public int LightValue { get; set; } = 255;
        public int CompensationLightValue { get; set; } = 255;
        public int ImageAcquireDelayTime { get; set; }
        public double FirstLimitScore { get; set; } = 50;
        public double SecondLimitScore { get; set; } = 50;
        public double CellOffsetLimit { get; set; } = 1.0;
        public string VisionFolderName { get; set; } = "VisionData";
        public string WeldResultFolderName { get; set; } = "WeldResult";
    }

    public class LaserPowerCalParam
    {
        readonly SortedDictionary<int, double>[] _Tables = { new SortedDictionary<int, double>(), new SortedDictionary<int, double>() };

        public string PowerCalibrationCenterBeamCSVFile { get; set; } = "";
        public string PowerCalibrationRingBeamCSVFile { get; set; } = "";

        // Reads the two calibration tables: one row "set watt,measured watt" per line; a missing file leaves its beam uncalibrated.
        public void Initialize(string centerBeamCsvFile, string ringBeamCsvFile)
        {
            string[] files = { centerBeamCsvFile, ringBeamCsvFile };
            for (int beam = 0; beam < 2; beam++)
            {
                _Tables[beam].Clear();
                if (string.IsNullOrEmpty(files[beam]) || !File.Exists(files[beam])) continue;
                foreach (var line in File.ReadAllLines(files[beam]))
                {
                    var cells = line.Split(',');
                    if (cells.Length >= 2
                        && int.TryParse(cells[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var set)
                        && double.TryParse(cells[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var measured))
                        _Tables[beam][set] = measured;
                }
            }
        }

        // The watt to command so that the beam (1 centre, 2 ring) measures `watt`, interpolated between the table's rows.
        public int CalibrateWattToWatt(int watt, uint beamNo)
        {
            var rows = _Tables[beamNo == 2 ? 1 : 0].ToList();
            if (rows.Count < 2) return watt;
            for (int i = 1; i < rows.Count; i++)
            {
                var (low, high) = (rows[i - 1], rows[i]);
                if (watt <= high.Value || i == rows.Count - 1)
                {
                    if (high.Value == low.Value) return low.Key;
                    return (int)Math.Round(low.Key + (watt - low.Value) * (high.Key - low.Key) / (high.Value - low.Value));
                }
            }
            return watt;
        }
    }

    public class SettingUploadDataList
    {
        public List<UploadProcessData> UploadProcessDatas { get; set; } = new List<UploadProcessData>();
    }

    // The RMS rows: the recipe number and the eight parameters of the three scanner parameter sets, one PLC word each, in the PLC's order.
    public class SettingRmsDataList
    {
        public bool IgnoreRMS { get; set; }
        public List<RmsReportData> RmsDatas { get; set; } = new[] { "RecipeNo" }
            .Concat(Enumerable.Range(0, 3).SelectMany(i => new[] { "MarkSpeed", "JumpSpeed", "LaserPower1", "LaserPower2", "RampingStartPower", "RampingStartDist", "RampingEndPower", "RampingEndDist" }
                .Select(name => $"{name}_{i}")))
            .Select(key => new RmsReportData { Key = key }).ToList();
    }
}
