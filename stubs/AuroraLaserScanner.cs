// Plain stand-in for the device library AuroraLaserScanner: keeps the position, correction table, lists and records a real scanner would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AuroraLaserScanner
{
    public class Scanner : Aurora.Api.IDevice
    {
        private const int ListCapacity = 8192;

        private readonly object _Sync = new object();
        private readonly Dictionary<int, int> _DAValues = new Dictionary<int, int>();
        private readonly Dictionary<eListNo, List<(double X, double Y)>> _Lists = new Dictionary<eListNo, List<(double X, double Y)>>();
        private readonly List<(double X, double Y)> _RecordBuffer = new List<(double X, double Y)>();
        private readonly List<List<(double X, double Y)>> _RecordStack = new List<List<(double X, double Y)>>();
        private (double X, double Y) _Position;
        private int _CorrectionTable = 1;
        private bool _Executing;

        public Scanner(string deviceId, bool isSimul)
        {
            IsSimul = isSimul;
            Config = new ScannerConfig();
            foreach (eListNo listNo in Enum.GetValues(typeof(eListNo)))
            {
                _Lists[listNo] = new List<(double X, double Y)>();
            }
        }

        public bool IsSimul { get; set; }

        public bool IsActivated { get; set; }

        public ScannerConfig Config;

        public List<List<(double X, double Y)>> ExecutedLists { get; } = new List<List<(double X, double Y)>>();

        public (double X, double Y) Position
        {
            get
            {
                lock (_Sync)
                {
                    return _Position;
                }
            }
        }

        public int CorrectionTable
        {
            get
            {
                lock (_Sync)
                {
                    return _CorrectionTable;
                }
            }
        }

        public int GetDA(int channel)
        {
            lock (_Sync)
            {
                int value;
                return _DAValues.TryGetValue(channel, out value) ? value : 0;
            }
        }

        public void SetList(eListNo listNo, List<(double X, double Y)> points)
        {
            lock (_Sync)
            {
                _Lists[listNo] = points == null ? new List<(double X, double Y)>() : new List<(double X, double Y)>(points);
            }
        }

        public IReadOnlyList<(double X, double Y)> GetList(eListNo listNo)
        {
            lock (_Sync)
            {
                return new List<(double X, double Y)>(_Lists[listNo]).AsReadOnly();
            }
        }

        public int GetLastError()
        {
            return 0;
        }

        public void SelectCorrectionTable(int tableNo)
        {
            lock (_Sync)
            {
                _CorrectionTable = tableNo;
            }
        }

        public void JumpAbs(double x, double y, eFunctionType functionType = eFunctionType.None)
        {
            lock (_Sync)
            {
                _Position = (x, y);
            }
        }

        public void WriteDA(int channel, int value, eFunctionType functionType)
        {
            lock (_Sync)
            {
                _DAValues[channel] = value;
            }
        }

        public int GetListSpace()
        {
            lock (_Sync)
            {
                int largest = _Lists.Values.Count == 0 ? 0 : _Lists.Values.Max(l => l.Count);
                return ListCapacity - largest;
            }
        }

        public void ExecuteList(eListNo listNo)
        {
            lock (_Sync)
            {
                _Executing = true;
                var points = _Lists[listNo];
                foreach (var point in points)
                {
                    _Position = point;
                    _RecordBuffer.Add(point);
                }

                ExecutedLists.Add(new List<(double X, double Y)>(points));
                _Executing = false;
            }
        }

        public void WaitForListTaskCompleted(int timeout = default)
        {
            // execution is synchronous: the list has completed when ExecuteList returns
        }

        public void StopExecution()
        {
            lock (_Sync)
            {
                _Executing = false;
            }
        }

        public void InitializeRecord()
        {
            lock (_Sync)
            {
                _RecordBuffer.Clear();
            }
        }

        public void StackRecord()
        {
            lock (_Sync)
            {
                _RecordStack.Add(new List<(double X, double Y)>(_RecordBuffer));
            }
        }

        public void SaveStackRecord(string name)
        {
            lock (_Sync)
            {
                WriteRecordFile(name, _RecordStack);
                _RecordStack.Clear();
            }
        }

        public void SaveRecord(string name)
        {
            lock (_Sync)
            {
                WriteRecordFile(name, new List<List<(double X, double Y)>> { new List<(double X, double Y)>(_RecordBuffer) });
            }
        }

        public DateTime GetTime()
        {
            return DateTime.Now;
        }

        private void WriteRecordFile(string name, List<List<(double X, double Y)>> records)
        {
            string fileName = $"{name}_{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}.txt";
            string path = Path.Combine(Config.RecordFolder ?? "", fileName);
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);

            var text = new StringBuilder();
            for (int i = 0; i < records.Count; i++)
            {
                if (i > 0)
                {
                    text.AppendLine();
                }

                foreach (var point in records[i])
                {
                    text.Append(point.X.ToString(CultureInfo.InvariantCulture));
                    text.Append(',');
                    text.AppendLine(point.Y.ToString(CultureInfo.InvariantCulture));
                }
            }

            File.WriteAllText(path, text.ToString());
        }
    }

    public class ScannerConfig
    {
        public bool UseRecordSignal;
        public string RecordFolder = "ScannerRecord";
    }

    public enum eFunctionType
    {
        None,
        GeneralPurpose,
        Both,
        Wobbel
    }

    public enum eListNo
    {
        List1,
        List2
    }
}
