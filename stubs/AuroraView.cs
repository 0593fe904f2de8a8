// Plain stand-in for the host's views and menus (Aurora.View, .AutoBackup, .Alarm): menus keep what is added, views are empty.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Aurora.View
{
    public class MainMenu
    {
        public MainMenu(string name, object icon, Aurora.Api.AccessControl.Roll roll, bool flag = false)
        {
            Name = name;
            Icon = icon;
            Roll = roll;
        }

        public string Name { get; }
        public object Icon { get; }
        public Aurora.Api.AccessControl.Roll Roll { get; }
        public List<(string Name, UserControl View)> SubMenus { get; } = new List<(string Name, UserControl View)>();

        public void AddSubMenu(string name, UserControl view)
        {
            SubMenus.Add((name, view));
        }
    }

    public static class MenuIcon
    {
        public static object GetMenuIcon(eMenuIcon icon)
        {
            return icon.ToString();
        }
    }

    public enum eMenuIcon { File, Process, Setting, Calibration, Monitoring, Device, Alarm, GStreamer }

    public class DeviceSettingView : UserControl { }
    public class EquipSettingView : UserControl { }
    public class LogSettingView : UserControl { }
    public class UCServiceSettingView : UserControl { }

    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _Execute;

        public DelegateCommand(Action<object> execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _Execute?.Invoke(parameter);
        }
    }
}

namespace Aurora.View.AutoBackup
{
    public class AutoBackupView2 : System.Windows.Controls.UserControl { }
    public class AutoBackupViewModel { }
}

namespace Aurora.View.Alarm
{
    public class AlarmHistoryView : System.Windows.Controls.UserControl { }
    public class AlarmDescView : System.Windows.Controls.UserControl { }
}
