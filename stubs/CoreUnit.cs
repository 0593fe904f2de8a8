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

        internal bool HasExtents;
        internal double MinX;
        internal double MinY;
        internal double MaxX;
        internal double MaxY;

        public void CommandScaleToFit()
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            bool any = false;

            void Include(double x, double y)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                any = true;
            }

            void Visit(IEnumerable<IDrawObject> objects)
            {
                if (objects == null)
                {
                    return;
                }

                foreach (IDrawObject obj in objects)
                {
                    if (obj is Group group)
                    {
                        Visit(group.SubObjects);
                    }
                    else if (obj is Line line)
                    {
                        Include(line.P1.X, line.P1.Y);
                        Include(line.P2.X, line.P2.Y);
                    }
                    else if (obj is Arc arc)
                    {
                        double r = Math.Abs(arc.Radius);
                        Include(arc.Center.X - r, arc.Center.Y - r);
                        Include(arc.Center.X + r, arc.Center.Y + r);
                    }
                    else if (obj is Dot dot)
                    {
                        Include(dot.P1.X, dot.P1.Y);
                    }
                    else if (obj is Spline spline && spline.Points != null)
                    {
                        foreach (UnitPoint p in spline.Points)
                        {
                            Include(p.X, p.Y);
                        }
                    }
                }
            }

            if (Model != null && Model.Layers != null)
            {
                foreach (ICanvasLayer layer in Model.Layers)
                {
                    if (layer != null)
                    {
                        Visit(layer.Objects);
                    }
                }
            }

            HasExtents = any;
            MinX = any ? minX : 0;
            MinY = any ? minY : 0;
            MaxX = any ? maxX : 0;
            MaxY = any ? maxY : 0;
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
