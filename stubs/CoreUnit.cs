// Working replacement for CoreUnit's scanner canvas and its draw model (CoreUnit.Control.UserControl.Canvas, CoreUnit.Scanner.UserControl.ScannerCanvas).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CoreUnit.Control.UserControl.Canvas
{
    public interface IDrawObject
    {
        int ScannerParamID { get; }
    }

    public struct UnitPoint
    {
        public double X;
        public double Y;

        public UnitPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class Group : IDrawObject
    {
        public int ScannerParamID { get; set; }
        public List<IDrawObject> SubObjects = new List<IDrawObject>();
    }

    public class Line : IDrawObject
    {
        public int ScannerParamID { get; set; }
        public UnitPoint P1;
        public UnitPoint P2;
    }

    public class Arc : IDrawObject
    {
        public int ScannerParamID { get; set; }
        public UnitPoint Center;
        public double Radius;
    }

    public class Dot : IDrawObject
    {
        public int ScannerParamID { get; set; }
        public UnitPoint P1;
    }

    public class Spline : IDrawObject
    {
        public int ScannerParamID { get; set; }
        public List<UnitPoint> Points = new List<UnitPoint>();

        public UnitPoint Center
        {
            get
            {
                if (Points == null || Points.Count == 0)
                {
                    return default(UnitPoint);
                }
                return new UnitPoint(Points.Average(p => p.X), Points.Average(p => p.Y));
            }
        }
    }

    public interface ICanvasLayer
    {
        int No { get; }
        List<IDrawObject> Objects { get; }
    }

    public class CanvasLayer : ICanvasLayer
    {
        public int No { get; set; }
        public List<IDrawObject> Objects { get; set; } = new List<IDrawObject>();
    }

    public class DataModel
    {
        public List<ICanvasLayer> Layers = new List<ICanvasLayer>();
        public ICanvasLayer ActiveLayer;
        public List<IDrawObject> SelectedObjects = new List<IDrawObject>();
    }

    public class CanvasCtrl
    {
        public DataModel Model;

        public void CommandScaleToFit()
        {
        }
    }
}

namespace CoreUnit.Scanner.UserControl.ScannerCanvas
{
    using CoreUnit.Control.UserControl.Canvas;

    public class ScannerCanvasUserCtrl : global::System.Windows.Forms.UserControl
    {
        public static List<ScannerParam> ScannerParams = new List<ScannerParam>
        {
            new ScannerParam(),
            new ScannerParam(),
            new ScannerParam(),
        };

        public DataModel Model = new DataModel();
        public CanvasCtrl Canvas;

        private readonly global::System.Windows.Forms.Label _TimeLabel;

        public ScannerCanvasUserCtrl()
        {
            Canvas = new CanvasCtrl { Model = Model };
            _TimeLabel = new global::System.Windows.Forms.Label
            {
                AutoSize = true,
                Dock = global::System.Windows.Forms.DockStyle.Bottom,
            };
            Controls.Add(_TimeLabel);
        }

        public void TimeLabelUpdate(double weldingTimeMs, double totalTimeMs)
        {
            string text = string.Format(CultureInfo.InvariantCulture, "Weld {0:0.0} ms / Total {1:0.0} ms", weldingTimeMs, totalTimeMs);
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(() => _TimeLabel.Text = text));
            }
            else
            {
                _TimeLabel.Text = text;
            }
        }
    }

    public class ScannerParam
    {
        public double MarkSpeed { get; set; }
        public double JumpSpeed { get; set; }
        public double LaserPower1 { get; set; }
        public double LaserPower2 { get; set; }
        public double RampingStartPower { get; set; }
        public double RampingStartDist { get; set; }
        public double RampingEndPower { get; set; }
        public double RampingEndDist { get; set; }
    }
}
