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

        public bool GetConnected()
        {
            return IsActivated;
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

        public bool GetEStopOpen()
        {
            return false;
        }

        public bool GetFaultLaser()
        {
            return false;
        }

        public bool GetMonitoring()
        {
            return false;
        }

        public int GetLastMessageCompID()
        {
            return 0;
        }

        public int GetLastMessageCompNum()
        {
            return 0;
        }

        public int GetLastMessageMsgCode()
        {
            return 0;
        }

        public string GetLastMessageShortText()
        {
            return "";
        }
    }
}
