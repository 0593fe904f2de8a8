// Plain stand-in for the device library AuroraLaser (+ .Trumpf): keeps the state a real laser would.
using System.Collections.Generic;

namespace AuroraLaser
{
    public interface ILaser
    {
    }

    public class Laser : Aurora.Api.IDevice
    {
        private readonly AuroraLaser.Trumpf.LaserTruFiber _Core;
        private volatile bool _EmissionReady;

        public Laser(string deviceId, bool isSimul)
        {
            IsSimul = isSimul;
            Config = new LaserConfig();
            _Core = new AuroraLaser.Trumpf.LaserTruFiber(this);
        }

        public bool IsSimul { get; set; }

        public bool IsActivated { get; set; }

        public LaserConfig Config;

        public bool GetLaserReady()
        {
            return IsActivated && _EmissionReady;
        }

        public bool Connected { get; set; } = true;

        public bool GetConnected()
        {
            return Connected;
        }

        public void LaserOn()
        {
            _EmissionReady = true;
        }

        public void LaserOff()
        {
            _EmissionReady = false;
        }

        public ILaser getCore()
        {
            return _Core;
        }

        public void GetLaserDevice(ref ILaser laserDevice)
        {
            laserDevice = _Core;
        }
    }

    public class LaserConfig
    {
        public AuroraLaser.Trumpf.eTruFiberType TruFiberType = AuroraLaser.Trumpf.eTruFiberType.DS;
    }

    public enum eResult
    {
        TimeOut = -4000
    }

    public class UCLaserDevice : System.Windows.Controls.UserControl
    {
    }

    public class UCLaserDeviceViewModel
    {
        public UCLaserDeviceViewModel(Aurora.Api.IAuroraEnvironment aurora, string deviceId)
        {
        }
    }
}

namespace AuroraLaser.Trumpf
{
    public enum eTruFiberType
    {
        DS
    }

    public class LaserTruFiber : AuroraLaser.ILaser
    {
        private readonly AuroraLaser.Laser _Owner;
        private readonly Dictionary<int, int> _ProgramWords = new Dictionary<int, int>();
        private readonly object _Sync = new object();
        private bool _ProgramCompleted = true;

        internal LaserTruFiber(AuroraLaser.Laser owner)
        {
            _Owner = owner;
        }

        public bool GetLaserReady()
        {
            return _Owner.GetLaserReady();
        }

        public bool GetProgramCompleted()
        {
            lock (_Sync)
            {
                return _ProgramCompleted;
            }
        }

        public bool UpdatesDatasIfChanged(List<(int, int, bool)> datas)
        {
            bool changed = false;
            lock (_Sync)
            {
                if (datas == null)
                {
                    return false;
                }

                foreach (var (index, value, enable) in datas)
                {
                    if (!enable)
                    {
                        continue;
                    }

                    int stored;
                    if (_ProgramWords.TryGetValue(index, out stored) && stored == value)
                    {
                        continue;
                    }

                    _ProgramWords[index] = value;
                    changed = true;
                }

                if (changed)
                {
                    // a write starts the program, which completes at once
                    _ProgramCompleted = true;
                }
            }

            return changed;
        }

        public int GetWriteInputWord(int index)
        {
            lock (_Sync)
            {
                int value;
                return _ProgramWords.TryGetValue(index, out value) ? value : 0;
            }
        }

        // The laser control's state and last message, as it reports them.
        public bool EStopOpen { get; set; }
        public bool FaultLaser { get; set; }
        public bool Monitoring { get; set; }
        public int LastMessageCompID { get; set; }
        public int LastMessageCompNum { get; set; }
        public int LastMessageMsgCode { get; set; }
        public string LastMessageShortText { get; set; } = "";

        public bool GetEStopOpen()
        {
            return EStopOpen;
        }

        public bool GetFaultLaser()
        {
            return FaultLaser;
        }

        public bool GetMonitoring()
        {
            return Monitoring;
        }

        public int GetLastMessageCompID()
        {
            return LastMessageCompID;
        }

        public int GetLastMessageCompNum()
        {
            return LastMessageCompNum;
        }

        public int GetLastMessageMsgCode()
        {
            return LastMessageMsgCode;
        }

        public string GetLastMessageShortText()
        {
            return LastMessageShortText;
        }
    }
}
