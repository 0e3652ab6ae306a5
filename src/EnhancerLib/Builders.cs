using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

namespace EnhancerLib
{
    /// <summary>
    /// Builders turn metadata geometry into shape geometry. Build() is false on missing or too
    /// short input; the coordinate values stay those of the metadata, which the renderer scales.
    /// </summary>
    public class LineDetectionBuilder
    {
        public string Name { get; set; }
        public List<System.Windows.Point> Line { get; set; }
        public List<PointF> Points { get; private set; } = new List<PointF>();

        public bool Build()
        {
            if (Line == null || Line.Count < 2) return false;
            Points = Line.Select(p => new PointF((float)p.X, (float)p.Y)).ToList();
            return true;
        }
    }

    public class FieldDetectionBuilder
    {
        public string Name { get; set; }
        public List<System.Windows.Point> Field { get; set; }
        public List<PointF> Points { get; private set; } = new List<PointF>();

        public bool Build()
        {
            if (Field == null || Field.Count < 3) return false;
            Points = Field.Select(p => new PointF((float)p.X, (float)p.Y)).ToList();
            return true;
        }
    }

    public class ExclusiveAreaBuilder : FieldDetectionBuilder
    {
    }

    /// <summary>
    /// Outline of an object inside a field rule.
    /// </summary>
    public class FieldObjectBuilder : FieldDetectionBuilder
    {
    }

    public class BoundingBox2DBuilder
    {
        public Rect Rectangle { get; set; } = Rect.Empty;
        public float Left { get; private set; }
        public float Top { get; private set; }
        public float Right { get; private set; }
        public float Bottom { get; private set; }

        public bool Build()
        {
            if (Rectangle.IsEmpty || Rectangle.Width <= 0 || Rectangle.Height <= 0) return false;
            Left = (float)Rectangle.Left;
            Top = (float)Rectangle.Top;
            Right = (float)Rectangle.Right;
            Bottom = (float)Rectangle.Bottom;
            return true;
        }
    }

    public class FaceBuilder : BoundingBox2DBuilder
    {
        public float X { get { return Left; } }
        public float Y { get { return Top; } }
        public float Width { get { return Right - Left; } }
        public float Height { get { return Bottom - Top; } }
    }

    /// <summary>
    /// A person's box: the 8 corners, the peak above the centroid and the track origin are
    /// projected by LibvcaWrapper with the camera's project JSON. Origin is given on the ground and
    /// holds its projection after Build.
    /// </summary>
    public class BoundingBox3DBuilder
    {
        /// <summary>
        /// Width and depth of a box, in the units of the centroid.
        /// </summary>
        public const int BoxSize = 600;

        public string JSON { get; set; }
        public LibvcaWrapper Libvca { get; set; }
        public int ID { get; set; }
        public LibvcaPoint3I Centroid { get; set; }
        public int Height { get; set; }
        public int Speed { get; set; } = -1;
        public Dictionary<string, int> Attributes { get; set; }
        public PointF Origin { get; set; }
        public PointF Peak { get; private set; }
        public List<int> Durations { get; private set; } = new List<int>();
        public List<PointF> Points { get; private set; } = new List<PointF>();

        public bool Build()
        {
            if (string.IsNullOrEmpty(JSON) || Libvca == null || Height <= 0 || !Libvca.SetProject(JSON)) return false;
            var box = Libvca.GetBoundingBox(Centroid.x, Centroid.y, Centroid.z, Height, BoxSize, BoxSize);
            Points = box.Points.ToList();
            Peak = Libvca.GetProjectedPoint2D(Centroid.x, Centroid.y, Centroid.z + Height);
            Origin = Libvca.GetProjectedPoint2D((int)Origin.X, (int)Origin.Y, 0);
            Durations = Attributes == null ? new List<int>() : Attributes.Values.ToList();
            return true;
        }
    }
}
