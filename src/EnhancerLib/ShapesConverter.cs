/*
 * Turns the Shapes objects into the renderer's interop structs. Most converters copy scalar
 * fields, map bools to 1 or 0 and append a NUL to names. Fixed-length point sets are copied only
 * when they have their expected count. Variable-length point and duration arrays are instead
 * pinned and passed by address, with their handles kept per converter name in thread-static
 * storage. The overloads taking a ref Renderer convert and then push the results into the
 * renderer. Field rules and 3D boxes also send per-index object lists or attributes after the main
 * list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EnhancerLib
{
    class ShapesConverter
    {
        // The point arrays whose addresses a converter hands out stay pinned, so that the garbage
        // collector neither moves nor frees them, until the same converter runs again on the same
        // thread; by then the renderer has taken them.
        [ThreadStatic]
        static Dictionary<string, List<GCHandle>> t_pinned;

        /// <summary>
        /// Frees every handle from this converter's previous call on this thread, then stores a
        /// fresh empty list under the same key. The dictionary is created lazily because each
        /// thread starts with null. Keys are method names, so both ConvertExclusiveArea overloads
        /// share one list, and calling either releases the arrays the other handed out.
        /// </summary>
        static List<GCHandle> NewPins(string converter)
        {
            if (t_pinned == null) t_pinned = new Dictionary<string, List<GCHandle>>();
            List<GCHandle> pins;
            if (t_pinned.TryGetValue(converter, out pins)) pins.ForEach(pin => pin.Free());
            return t_pinned[converter] = new List<GCHandle>();
        }

        /// <summary>
        /// Records the handle in the caller's list so that the next NewPins for that converter
        /// frees it. The returned address stays valid only while the handle lives.
        /// </summary>
        static IntPtr Pin(List<GCHandle> pins, Array array)
        {
            var pin = GCHandle.Alloc(array, GCHandleType.Pinned);
            pins.Add(pin);
            return pin.AddrOfPinnedObject();
        }

        #region -Motion Detection
        /* ------ Motion Detection ------ */
        public static List<RendererVCAMotionDetectionAlert> ConvertMotionDetectionAlert(List<Shapes.Polygon> shapes)
        {
            List<RendererVCAMotionDetectionAlert> vcaPolygons = new List<RendererVCAMotionDetectionAlert>();
            // A fresh pin list frees the arrays from this thread's previous motion conversion,
            // even when shapes is empty.
            var pins = NewPins(nameof(ConvertMotionDetectionAlert));

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCAMotionDetectionAlert vcaPoly = new RendererVCAMotionDetectionAlert();

                // ToArray copies the points, so later edits to the Polygon's list do not change
                // what the renderer reads through the pointer.
                PointF[] points = shapes[i].Points.ToArray();
                vcaPoly.Points = Pin(pins, points);

                vcaPoly.Count = points.Length;
                vcaPolygons.Add(vcaPoly);
            }

            return vcaPolygons;
        }
        #endregion

        #region -Line Detection
        /* ------ Line Detection ------ */
        public static List<RendererVCALineDetection> ConvertLineDetection(List<Shapes.LineDetection> shapes)
        {
            List<RendererVCALineDetection> vcaLineDetection = new List<RendererVCALineDetection>();

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCALineDetection vcaLine = new RendererVCALineDetection();

                // Appends a NUL character, so the string carries its own terminator.
                vcaLine.RuleName = shapes[i].Name + "\0";
                vcaLine.Triggered = shapes[i].Triggered ? 1 : 0;
                vcaLine.DirectionText = shapes[i].DirectionText + "\0";

                // Points is set only when the rule has exactly three points. With any other count
                // the field keeps the new struct's default, and the rule is still added to the
                // list.
                if (shapes[i].Points.Count == 3)
                {
                    vcaLine.Points = new PointF[3];
                    vcaLine.Points[0] = shapes[i].Points[0];
                    vcaLine.Points[1] = shapes[i].Points[1];
                    vcaLine.Points[2] = shapes[i].Points[2];
                }

                vcaLineDetection.Add(vcaLine);
            }
            return vcaLineDetection;
        }
        #endregion

        #region -Field Detection
        /* ------ Field Detection ------ */
        public static List<RendererVCAFieldDetection> ConvertFieldDetection(List<Shapes.FieldDetection> shapes)
        {
            // Arrays are built in a first pass and pinned in a second. Index i in pointsList
            // matches shapes[i], and the second loop relies on that to read the name and flag.
            List<PointF[]> pointsList = new List<PointF[]>();
            foreach (var shape in shapes)
            {
                pointsList.Add(shape.Points.ToArray());
            }

            List<RendererVCAFieldDetection> vcaFieldDetection = new List<RendererVCAFieldDetection>();
            var pins = NewPins(nameof(ConvertFieldDetection));
            for (int i = 0; i < pointsList.Count; i++)
            {
                var vcaField = new RendererVCAFieldDetection
                {
                    RuleName = shapes[i].Name + "\0",
                    Triggered = shapes[i].Triggered ? 1 : 0,
                    Count = pointsList[i].Length,
                    Points = Pin(pins, pointsList[i])
                };
                vcaFieldDetection.Add(vcaField);
            }

            return vcaFieldDetection;
        }

        public static List<RendererVCAPolygon> ConvertFieldDetectionObjects(Shapes.FieldDetection shape)
        {
            List<RendererVCAPolygon> objectsList = new List<RendererVCAPolygon>();

            // An empty object list returns before NewPins is called, so the handles from this
            // converter's previous call stay pinned.
            if (shape.ObjectPoints.Count == 0)
            {
                return objectsList;
            }

            List<PointF[]> pointsList = new List<PointF[]>();
            foreach (var polygon in shape.ObjectPoints)
            {
                pointsList.Add(polygon.Points.ToArray());
            }

            var pins = NewPins(nameof(ConvertFieldDetectionObjects));
            foreach (var points in pointsList)
            {
                objectsList.Add(new RendererVCAPolygon
                {
                    Points = Pin(pins, points),
                    Count = points.Length
                });
            }

            return objectsList;
        }

        /// <summary>
        /// Sends the field rules first, then each rule's detected objects under its list index cast
        /// to uint. That index lines up with the order of fieldList.
        /// </summary>
        public static void ConvertFieldDetection(List<Shapes.FieldDetection> shapes, ref Renderer renderer)
        {
            List<RendererVCAFieldDetection> fieldList = ConvertFieldDetection(shapes);
            renderer.SetVCAFieldDetection(fieldList);

            for (var i = 0; i < shapes.Count; i++)
            {
                List<RendererVCAPolygon> objectsList = ConvertFieldDetectionObjects(shapes[i]);
                renderer.SetVCAFieldDetectionObjects((uint)i, objectsList);
            }
        }
        #endregion

        #region -Counting
        /* ------ Counting ------ */
        public static List<RendererVCACounting> ConvertCounting(List<Shapes.Counting> shapes)
        {
            List<RendererVCACounting> vcaCounting = new List<RendererVCACounting>();

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCACounting vcaRule = new RendererVCACounting();

                vcaRule.RuleName = shapes[i].Name + "\0";
                vcaRule.Triggered = shapes[i].Triggered ? 1 : 0;
                vcaRule.TotalIn = shapes[i].TotalIn;
                vcaRule.TotalOut = shapes[i].TotalOut;

                if (shapes[i].Points.Count == 3)
                {
                    vcaRule.Points = new PointF[3];
                    vcaRule.Points[0] = shapes[i].Points[0];
                    vcaRule.Points[1] = shapes[i].Points[1];
                    vcaRule.Points[2] = shapes[i].Points[2];
                }

                vcaCounting.Add(vcaRule);
            }
            return vcaCounting;
        }

        public static List<RendererVCAFlowPathCounting> ConvertFlowPathCounting(List<Shapes.FlowPathCounting> shapes)
        {
            List<RendererVCAFlowPathCounting> vcaFlowPath = new List<RendererVCAFlowPathCounting>();

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCAFlowPathCounting vcaRule = new RendererVCAFlowPathCounting();

                vcaRule.RuleName = shapes[i].Name + "\0";
                vcaRule.Triggered = shapes[i].Triggered ? 1 : 0;
                vcaRule.TotalIn = shapes[i].TotalIn;
                vcaRule.TotalOut = shapes[i].TotalOut;

                // Only exactly 14 points are copied, element by element. A rule with 13 or 15
                // points keeps Points at its default.
                if (shapes[i].Points.Count == 14)
                {
                    vcaRule.Points = new PointF[14];
                    for (int j = 0; j < vcaRule.Points.Length; ++j)
                    {
                        vcaRule.Points[j] = shapes[i].Points[j];
                    }
                }

                vcaFlowPath.Add(vcaRule);
            }
            return vcaFlowPath;
        }
        #endregion

        #region -Exclusive Area
        /* ------ Exclusive Area ------ */
        public static List<RendererVCAExclusiveArea> ConvertExclusiveArea(List<Shapes.Polygon> shapes)
        {
            List<RendererVCAExclusiveArea> vcaPolygons = new List<RendererVCAExclusiveArea>();
            var pins = NewPins(nameof(ConvertExclusiveArea));

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCAExclusiveArea vcaPoly = new RendererVCAExclusiveArea();

                PointF[] points = shapes[i].Points.ToArray();
                vcaPoly.Points = Pin(pins, points);

                vcaPoly.Count = points.Length;
                vcaPolygons.Add(vcaPoly);
            }

            return vcaPolygons;
        }

        /// <summary>
        /// Builds the same structs as the list-returning overload and passes them straight to
        /// SetVCAExclusiveArea instead of returning them.
        /// </summary>
        public static void ConvertExclusiveArea(List<Shapes.Polygon> shapes, ref Renderer renderer)
        {
            List<PointF[]> pointsList = new List<PointF[]>();
            foreach (var shape in shapes)
            {
                pointsList.Add(shape.Points.ToArray());
            }

            List<RendererVCAExclusiveArea> exclusiveList = new List<RendererVCAExclusiveArea>();
            var pins = NewPins(nameof(ConvertExclusiveArea));
            foreach (var points in pointsList)
            {
                exclusiveList.Add(new RendererVCAExclusiveArea { Points = Pin(pins, points), Count = points.Length });
            }
            renderer.SetVCAExclusiveArea(exclusiveList);
        }
        #endregion

        #region -Summary
        /* ------ Summary ------ */
        public static RendererVCASummary ConvertSummary(Shapes.Summary shapes)
        {
            var vcaSummary = new RendererVCASummary();
            vcaSummary.TotalIn = shapes.TotalIn;
            vcaSummary.TotalOut = shapes.TotalOut;
            return vcaSummary;
        }
        #endregion

        #region -Bounding Box
        /* ------ Bounding Box ------ */
        public static List<RendererVCABoundingBox> ConvertBoundingBox(List<Shapes.BoundingBox> shapes)
        {
            List<RendererVCABoundingBox> vcaBoundingBox = new List<RendererVCABoundingBox>();

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCABoundingBox vcaBox = new RendererVCABoundingBox();

                vcaBox.ID = shapes[i].ID;
                vcaBox.Left = shapes[i].Left;
                vcaBox.Top = shapes[i].Top;
                vcaBox.Right = shapes[i].Right;
                vcaBox.Bottom = shapes[i].Bottom;
                // The bool becomes 1 or 0 for the int field.
                vcaBox.Loitering = shapes[i].Loitering ? 1 : 0;

                vcaBoundingBox.Add(vcaBox);
            }

            return vcaBoundingBox;
        }
        #endregion

        #region -Bounding Box 3D
        /* ------ Bounding Box 3D ------ */
        static List<RendererVCABoundingBox3D> ConvertBoundingBox3D(List<Shapes.BoundingBox3D> shapes)
        {
            List<RendererVCABoundingBox3D> vcaBoundingBox3D = new List<RendererVCABoundingBox3D>();

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCABoundingBox3D vcaBox = new RendererVCABoundingBox3D();

                vcaBox.ID = shapes[i].ID;
                vcaBox.Height = shapes[i].Height;
                vcaBox.Speed = shapes[i].Speed;
                vcaBox.Origin = shapes[i].Origin;
                vcaBox.Peak = shapes[i].Peak;
                vcaBox.Loitering = shapes[i].Loitering ? 1 : 0;

                if (shapes[i].Points.Count == 8)
                {
                    vcaBox.Points = new PointF[8];
                    for (int j = 0; j < vcaBox.Points.Length; ++j)
                    {
                        vcaBox.Points[j] = shapes[i].Points[j];
                    }
                }

                vcaBoundingBox3D.Add(vcaBox);
            }

            return vcaBoundingBox3D;
        }

        public static void ConvertBoundingBox3D(List<Shapes.BoundingBox3D> shapes, ref Renderer renderer)
        {
            List<RendererVCABoundingBox3D> boundingBox3D = ConvertBoundingBox3D(shapes);
            renderer.SetVCABoundingBox3D(boundingBox3D);

            // Each box's durations are copied to an array, pinned and sent as an attribute under
            // the box's list index, after SetVCABoundingBox3D has received the boxes. A box with
            // no durations still gets an attribute, with a zero count and the address of an empty
            // pinned array.
            var pins = NewPins(nameof(ConvertBoundingBox3D));
            for (var i = 0; i < shapes.Count; i++)
            {
                RendererVCABoundingBox3DAttribute attribute = new RendererVCABoundingBox3DAttribute();

                var durations = shapes[i].Durations.ToArray();
                attribute.Durations = Pin(pins, durations);

                attribute.DurationCount = durations.Length;
                renderer.SetVCABoundingBox3DAttribute((uint)i, attribute);
            }
        }
        #endregion

        #region -Face
        /* ------ Face ------ */
        public static List<RendererVCAFace> ConvertFace(List<Shapes.Face> shapes)
        {
            // Copies the four floats of each face. Nothing here is passed by address, so no
            // pinning is needed.
            List<RendererVCAFace> vcaFace = new List<RendererVCAFace>();

            foreach (var shape in shapes)
            {
                RendererVCAFace vcaTemp = new RendererVCAFace();

                vcaTemp.X = shape.X;
                vcaTemp.Y = shape.Y;
                vcaTemp.Width = shape.Width;
                vcaTemp.Height = shape.Height;

                vcaFace.Add(vcaTemp);
            }

            return vcaFace;
        }
        #endregion

        #region -Missing Object
        /* ------ Missing Object ------ */
        public static List<RendererVCAMissingObject> ConvertMissingObject(List<Shapes.Polygon> shapes)
        {
            List<RendererVCAMissingObject> vcaPolygons = new List<RendererVCAMissingObject>();
            // Same pattern as ConvertMotionDetectionAlert but with its own pin key, so neither
            // converter frees the other's arrays.
            var pins = NewPins(nameof(ConvertMissingObject));

            for (int i = 0; i < shapes.Count(); i++)
            {
                RendererVCAMissingObject vcaPoly = new RendererVCAMissingObject();

                PointF[] points = shapes[i].Points.ToArray();
                vcaPoly.Points = Pin(pins, points);

                vcaPoly.Count = points.Length;
                vcaPolygons.Add(vcaPoly);
            }

            return vcaPolygons;
        }
        #endregion

        #region -Cell Motion
        /* ------ Cell Motion ------ */
        public static RendererVCACellMotion ConvertCellMotion(Shapes.CellMotion shapes)
        {
            // Splits the Size into two separate fields and passes ActiveCells through unchanged.
            var vcaCellMotion = new RendererVCACellMotion();
            vcaCellMotion.ActiveCells = shapes.ActiveCells;
            vcaCellMotion.LayoutWidth = shapes.Layout.Width;
            vcaCellMotion.LayoutHeight = shapes.Layout.Height;
            return vcaCellMotion;
        }
        #endregion
    }
}
