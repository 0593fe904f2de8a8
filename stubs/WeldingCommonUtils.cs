// Working replacement of WeldingCommon.Utils (+ .Diff): main page, messages, recipe loading, change checks, image and CSV files, property diffs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Aurora;
using Aurora.Api;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using WeldingCommon.Data;

namespace WeldingCommon.Utils
{
    public static class CommonHelper
    {
        static readonly object _Lock = new object();
        static GUI.MainPage _MainPage;

        public static GUI.MainPage GetMainPage()
        {
            lock (_Lock)
            {
                return _MainPage ?? (_MainPage = new GUI.MainPage
                {
                    ScannerCanvasCtrlAutoPage = new ScannerCanvasUserCtrl(),
                    ScannerCanvasCtrlTeaching = new ScannerCanvasUserCtrl(),
                });
            }
        }
    }

    // The toasts are WPF popups; here they are logged.
    public static class MessageUtil
    {
        static readonly Logger DefaultLog = new Logger("Toast");

        public static void ShowToast(string message, Logger log = null) => (log ?? DefaultLog).I(message, "Toast");
        public static void ShowSuccessToast(string message, Logger log = null) => (log ?? DefaultLog).I(message, "SuccessToast");
        public static void ShowWarningToast(string message, Logger log = null) => (log ?? DefaultLog).W(message, "WarningToast");
        public static void ShowErrorToast(string message, Logger log = null) => (log ?? DefaultLog).E(message, "ErrorToast");
    }

    public static class RecipeHelper
    {
        static RecipeManager Manager => (RecipeManager)AuroraEnvironment.Current.RecipeManager;

        internal static ScannerParam Copy(ScannerParam p) => new ScannerParam
        {
            MarkSpeed = p.MarkSpeed, JumpSpeed = p.JumpSpeed, LaserPower1 = p.LaserPower1, LaserPower2 = p.LaserPower2,
            RampingStartPower = p.RampingStartPower, RampingStartDist = p.RampingStartDist, RampingEndPower = p.RampingEndPower, RampingEndDist = p.RampingEndDist,
        };

        static void Load(RecipeManager.Recipe recipe, ScannerCanvasUserCtrl canvas)
        {
            if (recipe == null) return;
            ScannerCanvasUserCtrl.ScannerParams = recipe.ScanParams.Select(Copy).ToList();
            canvas.Model.Layers = recipe.Layers;
            canvas.Model.ActiveLayer = recipe.Layers.FirstOrDefault();
        }

        public static void OnActiveReloaded() => Load(Manager.Activated, CommonHelper.GetMainPage().ScannerCanvasCtrlTeaching);

        public static void UpdateAutorunRecipe() => Load(Manager.Activated, CommonHelper.GetMainPage().ScannerCanvasCtrlAutoPage);

        public static void RollbackRecipe()
        {
            OnActiveReloaded();
            UpdateAutorunRecipe();
        }

        public static void ReloadRecipe(string name) => Load(Manager.Find(name), CommonHelper.GetMainPage().ScannerCanvasCtrlTeaching);

        public static void SaveRecipe(string name, bool flag)
        {
            var recipe = Manager.Find(name);
            if (recipe != null) recipe.ScanParams = ScannerCanvasUserCtrl.ScannerParams.Select(Copy).ToList();
        }

        public static RecipeInfo getRecipeInfo(string name) => RecipeManager.Snapshot(Manager.Find(name));

        public static string SearchRecipeItem(int recipeId) => Manager.Recipes().FirstOrDefault(r => r.Id == recipeId)?.Name;
    }

    public static class AuroraEx
    {
        public static RMS.RecipeChangeHandler RchHandler(this Aurora.Api.Manager.IRecipeManager recipeManager) => ((RecipeManager)recipeManager).ChangeHandler;
    }

    public static class ChangeChecker
    {
        static readonly Dictionary<string, bool> _Last = new Dictionary<string, bool>();

        // Keeps the last value per key (at first `from`); true when the value changes to `to`.
        public static bool IsChangedBoolMonitoring(string key, bool value, bool to, bool from)
        {
            lock (_Last)
            {
                var last = _Last.TryGetValue(key, out var stored) ? stored : from;
                _Last[key] = value;
                return last != value && value == to;
            }
        }
    }

    public static class ImageUtil
    {
        // A `\` in the path separates folders, as on Windows.
        public static void SaveFieldScanImageJPG(Matrox.MatroxImagingLibrary.MIL_ID image, string path, int quality) =>
            MilCommon.MilEnvironment.SaveImage(image, path.Replace('\\', Path.DirectorySeparatorChar));
    }

    public class CSV_Manager
    {
        static readonly CSV_Manager _Instance = new CSV_Manager();

        public static CSV_Manager GetInstance() => _Instance;

        // Appends the table's rows to folder/file, the header first when the file is new.
        public void Save_DataTableToCsv(string folderPath, string fileName, DataTable table)
        {
            Directory.CreateDirectory(folderPath);
            var path = Path.Combine(folderPath, fileName);
            Func<object, string> cell = value =>
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return text.Contains(",") || text.Contains("\"") ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
            };
            var lines = new List<string>();
            lock (this)
            {
                if (!File.Exists(path)) lines.Add(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => cell(c.ColumnName))));
                lines.AddRange(table.Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray.Select(cell))));
                File.AppendAllLines(path, lines);
            }
        }
    }
}

namespace WeldingCommon.Utils.Diff
{
    public class PropertyDiff
    {
        public string Name { get; set; }
        public object Before { get; set; }
        public object After { get; set; }

        public override string ToString() => $"{Name}: {Before} -> {After}";
    }

    public static class CompareHelper
    {
        // Adds a PropertyDiff for each field whose values differ.
        public static void Fill<T>(T before, T after, ObservableCollection<PropertyDiff> diffs, params FieldSpec<T>[] fields)
        {
            foreach (var field in fields)
            {
                var (b, a) = (field.Selector(before), field.Selector(after));
                if (!Equals(b, a)) diffs.Add(new PropertyDiff { Name = field.Name, Before = b, After = a });
            }
        }

        public class FieldSpec<T>
        {
            internal readonly string Name;
            internal readonly Func<T, object> Selector;

            public FieldSpec(string name, Func<T, object> selector)
            {
                Name = name;
                Selector = selector;
            }
        }
    }
}
