/*
 * Extends the EnhancerLib builders with a display color, a display size and a list of WPF shapes.
 * After the base Build has filled Points or the box edges, BuildShapes clears the list and refills
 * it through ShapeDrawing.Outline, which scales metadata coordinates to the display size. Each
 * builder keeps its color and shapes in a Style object, which holds the color as a packed number
 * and creates the list only on first use.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Size = System.Drawing.Size;

namespace MELTALIX.Enhancer.Shapes
{
    /// <summary>
    /// WPF drawing of the EnhancerLib builders' geometry, scaled from the metadata's 0-10000
    /// coordinates to the viewer's DisplaySize. Call Build first, then BuildShapes on the UI thread.
    /// </summary>
    internal static class ShapeDrawing
    {
        /// <summary>
        /// A builder's color and shapes. They are held as a number and an object, so that Mono,
        /// which has no WPF, can still load the builders and the classes that keep them.
        /// </summary>
        public class Style
        {
            /// <summary>
            /// A is kept in bits 24-31, R in 16-23, G in 8-15 and B in 0-7. The default 0 reads as
            /// transparent black.
            /// </summary>
            private uint _argb;
            /// <summary>
            /// Stays null until Shapes is first read.
            /// </summary>
            private object _shapes;

            public Color Color
            {
                // The byte casts keep only the low eight bits of each shift: 0xFF102030 gives A
                // 255, R 16, G 32, B 48.
                get { return Color.FromArgb((byte)(_argb >> 24), (byte)(_argb >> 16), (byte)(_argb >> 8), (byte)_argb); }
                set { _argb = (uint)value.A << 24 | (uint)value.R << 16 | (uint)value.G << 8 | value.B; }
            }

            /// <summary>
            /// The list is created on first access, and after that the same list is always
            /// returned.
            /// </summary>
            public List<Shape> Shapes { get { return (List<Shape>)(_shapes ?? (_shapes = new List<Shape>())); } }
        }

        public const double CoordinateRange = 10000;

        public static Shape Outline(IEnumerable<PointF> points, Color color, Size displaySize, bool closed)
        {
            // Each axis is scaled on its own: the point (5000, 2500) on a 640x480 display becomes
            // (320, 120).
            var scaled = new PointCollection(points.Select(p => new System.Windows.Point(
                p.X * displaySize.Width / CoordinateRange, p.Y * displaySize.Height / CoordinateRange)));
            // A Polygon joins the last point back to the first; a Polyline leaves the outline
            // open.
            Shape shape = closed ? (Shape)new Polygon { Points = scaled } : new Polyline { Points = scaled };
            shape.Stroke = new SolidColorBrush(color);
            shape.StrokeThickness = 2;
            return shape;
        }
    }

    public class LineDetectionBuilder : EnhancerLib.LineDetectionBuilder
    {
        private readonly ShapeDrawing.Style _style = new ShapeDrawing.Style();
        public Color DisplayColor { get { return _style.Color; } set { _style.Color = value; } }
        public Size DisplaySize { get; set; }
        public List<Shape> Shapes { get { return _style.Shapes; } }

        public void BuildShapes()
        {
            // Clearing first lets repeated calls replace the shapes instead of piling them up.
            Shapes.Clear();
            Shapes.Add(ShapeDrawing.Outline(Points, DisplayColor, DisplaySize, false));
        }
    }

    public class FieldDetectionBuilder : EnhancerLib.FieldDetectionBuilder
    {
        private readonly ShapeDrawing.Style _style = new ShapeDrawing.Style();
        public Color DisplayColor { get { return _style.Color; } set { _style.Color = value; } }
        public Size DisplaySize { get; set; }
        public List<Shape> Shapes { get { return _style.Shapes; } }

        public void BuildShapes()
        {
            Shapes.Clear();
            Shapes.Add(ShapeDrawing.Outline(Points, DisplayColor, DisplaySize, true));
        }
    }

    public class BoundingBox2DBuilder : EnhancerLib.BoundingBox2DBuilder
    {
        private readonly ShapeDrawing.Style _style = new ShapeDrawing.Style();
        public Color DisplayColor { get { return _style.Color; } set { _style.Color = value; } }
        public Size DisplaySize { get; set; }
        public List<Shape> Shapes { get { return _style.Shapes; } }

        public void BuildShapes()
        {
            Shapes.Clear();
            // The corners run clockwise from the top left.
            var corners = new[] { new PointF(Left, Top), new PointF(Right, Top), new PointF(Right, Bottom), new PointF(Left, Bottom) };
            Shapes.Add(ShapeDrawing.Outline(corners, DisplayColor, DisplaySize, true));
        }
    }

    /// <summary>
    /// Draws the base (corners 0-3), the top (4-7) and the four edges between them.
    /// </summary>
    public class BoundingBox3DBuilder : EnhancerLib.BoundingBox3DBuilder
    {
        private readonly ShapeDrawing.Style _style = new ShapeDrawing.Style();
        public Color DisplayColor { get { return _style.Color; } set { _style.Color = value; } }
        public Size DisplaySize { get; set; }
        public List<Shape> Shapes { get { return _style.Shapes; } }

        public void BuildShapes()
        {
            Shapes.Clear();
            // This needs the eight corners that Build fills; with fewer points, Points[i + 4] in
            // the loop throws.
            Shapes.Add(ShapeDrawing.Outline(Points.Take(4), DisplayColor, DisplaySize, true));
            Shapes.Add(ShapeDrawing.Outline(Points.Skip(4), DisplayColor, DisplaySize, true));
            for (int i = 0; i < 4; i++)
            {
                // Edge i joins base corner i to top corner i + 4.
                Shapes.Add(ShapeDrawing.Outline(new[] { Points[i], Points[i + 4] }, DisplayColor, DisplaySize, false));
            }
        }
    }
}
