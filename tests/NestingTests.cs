/*
 * Tests the nesting in IxbetraNativeNesting by calling its private static methods and building its
 * private nested types through reflection. Parts come either from Part, which builds a NestShape
 * from a box or outline, or from rectangles selected in a Corel.Interop.VGCore document and loaded
 * by LoadShapesDirectFromCorel. RunNativeNesting lays them out into sheets of pieces, and
 * ApplySheetsToCorel writes the sheets back to the document using the two values that the load
 * call left in its argument array. The checks cover staying on the sheet without overlap, the
 * rectangle and raster paths, the minimum gap, oversized parts, the choice of a container, colour
 * splitting, kept originals and overflow onto a new page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Corel.Interop.VGCore;
using Xunit;
using Point = System.Windows.Point;

namespace Yerel3D.Tests
{
    /// <summary>Drives the private statics of IxbetraNativeNesting by reflection, as OpenWindow joins them.</summary>
    public class NestingTests
    {
        private static readonly Type Nest = typeof(IxbetraNativeNesting);

        public NestingTests() { _ = TestHome.Root; }

        /// <summary>
        /// Only non-public static methods are found. A wrong name gives a null MethodInfo and so a
        /// NullReferenceException, and an exception thrown inside the method arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(string method, object[] args) =>
            Nest.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// fieldValues alternate between a field name and its value, so Make("NestOptions",
        /// "SheetW", 1000.0, "SheetH", 600.0) sets two fields. Passing true lets Activator use a
        /// non-public parameterless constructor, but GetField finds only public fields.
        /// </summary>
        private static object Make(string type, params object[] fieldValues)
        {
            object o = Activator.CreateInstance(Nest.GetNestedType(type, BindingFlags.NonPublic), true);
            for (int i = 0; i < fieldValues.Length; i += 2) o.GetType().GetField((string)fieldValues[i]).SetValue(o, fieldValues[i + 1]);
            return o;
        }

        private static object Get(object o, string field) => o.GetType().GetField(field).GetValue(o);
        private static double D(object o, string field) => Convert.ToDouble(Get(o, field));

        /// <summary>A part of the given box; with no outline given, the box itself.</summary>
        private static object Part(double w, double h, params double[] outline)
        {
            // The outline is read as x,y pairs; the default 0,0,w,0,w,h,0,h is the box's four
            // corners. A single closed path is added, so each part has one subpath.
            var pts = outline.Length > 0 ? outline : new[] { 0, 0, w, 0, w, h, 0, h };
            var path = new List<Point>();
            for (int i = 0; i < pts.Length; i += 2) path.Add(new Point(pts[i], pts[i + 1]));
            var part = Make("NestShape", "WidthMm", w, "HeightMm", h, "ColorHex", "#111827");
            ((List<List<Point>>)Get(part, "Subpaths")).Add(path);
            return part;
        }

        private static IList Nesting(IEnumerable<object> parts, object opt)
        {
            // RunNativeNesting needs a list of the private NestShape type, so the list type is
            // made with MakeGenericType rather than List<object>.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Nest.GetNestedType("NestShape", BindingFlags.NonPublic)));
            foreach (var p in parts) list.Add(p);
            return (IList)Call("RunNativeNesting", new[] { list, opt });
        }

        /// <summary>
        /// Flattens the pieces of all sheets in sheet order, so a count here does not tell how many
        /// sheets were used.
        /// </summary>
        private static List<object> Pieces(IList sheets) => sheets.Cast<object>().SelectMany(s => ((IList)Get(s, "Pieces")).Cast<object>()).ToList();

        private static Corel.Interop.VGCore.Application AppWithRects(params double[] boxes)
        {
            var app = new Corel.Interop.VGCore.Application { ActiveDocument = new Document() };
            var range = app.CreateShapeRange();
            // Boxes come in fours: left, bottom, width, height. All the rectangles end up
            // selected.
            for (int i = 0; i < boxes.Length; i += 4) range.Add(app.ActiveDocument.ActiveLayer.CreateRectangle2(boxes[i], boxes[i + 1], boxes[i + 2], boxes[i + 3]));
            range.CreateSelection();
            return app;
        }

        /// <summary>Loads the selection, nests it and applies it, as Apply and OK of the window do.</summary>
        private static object[] LoadNestApply(Corel.Interop.VGCore.Application app, object opt, out IList sheets)
        {
            // The args array is kept so that anything the method writes to ref or out parameters
            // can be read from load[1] and load[2] afterwards; both go on to ApplySheetsToCorel.
            var load = new object[] { app, 0.0, 0.0 };
            var shapes = (IEnumerable)Call("LoadShapesDirectFromCorel", load);
            sheets = Nesting(shapes.Cast<object>(), opt);
            Call("ApplySheetsToCorel", new[] { app, sheets, load[1], load[2], opt });
            return load;
        }

        /// <summary>
        /// Even-odd rule over all subpaths: each edge crossed by a ray running right from (x, y)
        /// flips the result. Edges with both ends on the same side of y are skipped, which also
        /// keeps the division away from zero-height edges.
        /// </summary>
        private static bool Inside(double x, double y, List<List<Point>> paths)
        {
            bool inside = false;
            foreach (var p in paths)
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                    if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }

        /// <summary>
        /// Largest of the four directed distances between two boxes, positive when they are apart
        /// on at least one axis. Example: a at x 0..100 and b at x 110..210, both at y 0..100, give
        /// 10 on x and -100 on y, so the gap is 10.
        /// </summary>
        private static double BoxGap(object a, object b) => Math.Max(
            Math.Max(D(b, "Xmm") - D(a, "Xmm") - D(a, "Wmm"), D(a, "Xmm") - D(b, "Xmm") - D(b, "Wmm")),
            Math.Max(D(b, "Ymm") - D(a, "Ymm") - D(a, "Hmm"), D(a, "Ymm") - D(b, "Ymm") - D(b, "Hmm")));

        [Fact]
        public void SelectedShapesEndInsideTheSheetWithoutOverlap()
        {
            // The areas total 60000 + 62500 + 40000 + 22500 = 185000 mm² against 600000 for the
            // 1000 x 600 sheet, and the test expects one sheet to hold them all.
            var app = AppWithRects(500, 900, 300, 200, 40, 40, 250, 250, 1200, 300, 400, 100, 800, 50, 150, 150);
            var originals = app.ActiveDocument.SelectionRange.Cast<Shape>().ToList();
            var load = LoadNestApply(app, Make("NestOptions", "SheetW", 1000.0, "SheetH", 600.0), out IList sheets);

            double left = (double)load[1], bottom = (double)load[2];
            Assert.Single(sheets);
            foreach (var s in originals)
            {
                // Each original must lie within the sheet whose lower-left corner is (left,
                // bottom), allowing 1e-6 for rounding; the overlap check below allows shared
                // edges.
                Assert.InRange(s.LeftX, left - 1e-6, left + 1000 - s.SizeWidth + 1e-6);
                Assert.InRange(s.BottomY, bottom - 1e-6, bottom + 600 - s.SizeHeight + 1e-6);
                foreach (var o in originals.Where(o => o != s))
                    Assert.True(s.LeftX + s.SizeWidth <= o.LeftX + 1e-6 || o.LeftX + o.SizeWidth <= s.LeftX + 1e-6
                        || s.BottomY + s.SizeHeight <= o.BottomY + 1e-6 || o.BottomY + o.SizeHeight <= s.BottomY + 1e-6);
            }
        }

        [Fact]
        public void RectanglesTakeMaxRectsAndTurnWhenOnlyThatFits()
        {
            // On a 2200 mm sheet a raster cell is 2 mm, so a mask would count 41 x 125 cells, not the box area.
            var piece = Pieces(Nesting(new[] { Part(250, 81) }, Make("NestOptions", "SheetW", 100.0, "SheetH", 2200.0))).Single();
            // 250 x 81 does not fit a 100 mm wide sheet as it stands, but 81 x 250 does, so the
            // piece must turn 90° and its width becomes 81. A cell count equal to the exact area
            // 20250 shows the rectangle path was used.
            Assert.Equal(90, (int)Get(piece, "RotDeg"));
            Assert.Equal(81, D(piece, "Wmm"), 6);
            Assert.Equal(250 * 81, (int)Get(piece, "CellCount"));
        }

        [Fact]
        public void NonRectangularPartsTakeTheRasterPathWithoutOverlap()
        {
            // Each part is an L: a 100 x 100 box less its upper-right 70 x 70, with an area of
            // 10000 - 4900 = 5100 mm².
            var parts = Enumerable.Range(0, 6).Select(_ => Part(100, 100, 0, 0, 100, 0, 100, 30, 30, 30, 30, 100, 0, 100)).ToList();
            var sheets = Nesting(parts, Make("NestOptions", "SheetW", 250.0, "SheetH", 300.0));
            var pieces = Pieces(sheets);

            Assert.Single(sheets);
            Assert.Equal(6, pieces.Count);
            Assert.All(pieces, p => Assert.True((int)Get(p, "CellCount") < 100 * 100));
            Assert.All(pieces, p => Assert.True(D(p, "Xmm") >= -1e-6 && D(p, "Ymm") >= -1e-6 && D(p, "Xmm") + D(p, "Wmm") <= 250 + 1e-6 && D(p, "Ymm") + D(p, "Hmm") <= 300 + 1e-6));
            // Samples a 1 mm grid offset by 0.37, so no sample lies on an edge at a whole
            // millimetre. Each point is moved into a piece's own frame and may fall inside at most
            // one piece's rotated outline.
            for (double x = 0.37; x < 250; x += 1)
                for (double y = 0.37; y < 300; y += 1)
                    Assert.True(pieces.Count(p => Inside(x - D(p, "Xmm"), y - D(p, "Ymm"), (List<List<Point>>)Get(p, "RotSubpaths"))) <= 1, $"overlap at {x},{y}");
        }

        [Fact]
        public void RasterPartsStayOnASheetWhoseWidthIsNotWholeCellsAndInsideAnLContainer()
        {
            // 1220 mm over 3.18 mm cells leaves a part cell past the sheet's right edge.
            var pieces = Pieces(Nesting(Enumerable.Range(0, 3).Select(_ => Part(101.5, 101.5, 0, 0, 101.5, 0, 101.5, 30, 30, 30, 30, 101.5, 0, 101.5)), Make("NestOptions")));
            // Default options are used here, and each piece's right edge must stay within the 1220
            // mm sheet width.
            Assert.All(pieces, p => Assert.True(D(p, "Xmm") + D(p, "Wmm") <= 1220 + 1e-6));

            // With no gap the snap must not slide parts from the L's upright arm out of its outline.
            var container = Part(400, 400, 0, 0, 400, 0, 400, 100, 100, 100, 100, 400, 0, 400);
            var sheets = Nesting(new[] { container }.Concat(Enumerable.Range(0, 7).Select(_ => Part(80, 80))), Make("NestOptions"));
            var outline = (List<List<Point>>)Get(container, "Subpaths");
            Assert.Same(container, Get(sheets[0], "ContainerShape"));
            // The points 2 mm inside a piece's lower-left and upper-right corners must both lie in
            // the L's outline, which a piece slid into the cut-out would fail.
            Assert.All(Pieces(sheets), p => Assert.True(Inside(D(p, "Xmm") + 2, D(p, "Ymm") + 2, outline) && Inside(D(p, "Xmm") + 78, D(p, "Ymm") + 78, outline)));
        }

        [Fact]
        public void MinimumGapIsKept()
        {
            // 100 + 10 + 100 = 210 mm fits in the 300 mm width, so both squares can be placed with
            // the gap between them.
            var pieces = Pieces(Nesting(new[] { Part(100, 100), Part(100, 100) }, Make("NestOptions", "SheetW", 300.0, "SheetH", 150.0, "MinGap", 10.0)));
            Assert.Equal(2, pieces.Count);
            Assert.True(BoxGap(pieces[0], pieces[1]) >= 10 - 1e-6);
        }

        [Fact]
        public void PartLargerThanTheSheetIsLeftOut()
        {
            var small = Part(100, 100);
            // With AutoContainer off, the 500 x 500 part is not taken as a container. It fits no
            // 300 x 300 sheet and is dropped, leaving only the small part.
            var pieces = Pieces(Nesting(new[] { Part(500, 500), small }, Make("NestOptions", "SheetW", 300.0, "SheetH", 300.0, "AutoContainer", false)));
            Assert.Same(small, Get(pieces.Single(), "Source"));
        }

        [Fact]
        public void LargestPartBecomesTheContainerOnlyPastThreeAndAHalfTimesTheNext()
        {
            var big = Part(400, 400);
            // The 400 x 400 part is 4 times the next part by side and 16 times by area, past 3.5
            // either way. The sheet takes its 400 mm width and holds only the two small parts.
            var sheets = Nesting(new[] { big, Part(100, 100), Part(100, 100) }, Make("NestOptions"));
            var sheet = sheets.Cast<object>().Single();
            Assert.True((bool)Get(sheet, "IsContainer"));
            Assert.Same(big, Get(sheet, "ContainerShape"));
            Assert.Equal(400, D(sheet, "WidthMm"), 6);
            Assert.Equal(2, Pieces(sheets).Count);

            var notBig = Part(180, 180);
            // 180 against 100 is 1.8 by side and 3.24 by area, both under 3.5, so no container is
            // made and the larger part is nested like any other.
            sheets = Nesting(new[] { notBig, Part(100, 100) }, Make("NestOptions"));
            Assert.False((bool)Get(sheets[0], "IsContainer"));
            Assert.Contains(Pieces(sheets), p => Get(p, "Source") == notBig);
        }

        [Fact]
        public void SplitByColourGivesEachColourItsOwnSheets()
        {
            var app = AppWithRects(0, 0, 100, 100, 200, 0, 100, 100, 400, 0, 100, 100);
            var shapes = app.ActiveDocument.SelectionRange.Cast<Shape>().ToList();
            // The first and third rectangles are filled red and the second blue. The expected tags
            // are upper-case hex, in the order the colours first appear in the selection.
            foreach (var s in shapes) s.Fill.Type = cdrFillType.cdrUniformFill;
            shapes[0].Fill.UniformColor = shapes[2].Fill.UniformColor = app.CreateRGBColor(255, 0, 0);
            shapes[1].Fill.UniformColor = app.CreateRGBColor(0, 0, 255);

            var load = new object[] { app, 0.0, 0.0 };
            var parts = ((IEnumerable)Call("LoadShapesDirectFromCorel", load)).Cast<object>();
            // SplitByColor takes the panel's option text as its value, not a flag.
            var sheets = Nesting(parts, Make("NestOptions", "SplitByColor", "Farklı sayfalarda"));

            Assert.Equal(new[] { "#FF0000", "#0000FF" }, sheets.Cast<object>().Select(s => (string)Get(s, "ColorTag")));
            foreach (var sheet in sheets)
                Assert.All(((IList)Get(sheet, "Pieces")).Cast<object>(), p => Assert.Equal(Get(sheet, "ColorTag"), Get(Get(p, "Source"), "ColorHex")));
        }

        [Fact]
        public void KeepOriginalsMovesCopiesAndLeavesTheOriginals()
        {
            var app = AppWithRects(500, 500, 100, 100, 700, 500, 100, 100);
            var originals = app.ActiveDocument.SelectionRange.Cast<Shape>().ToList();
            // DrawBorders is off so that no border shape is counted among the copies below. The
            // range 500 to 1400 fits a 1000 mm sheet starting at the selection's left edge of 500,
            // less the 100 mm box width.
            LoadNestApply(app, Make("NestOptions", "SheetW", 1000.0, "SheetH", 1000.0, "DrawBorders", false, "KeepOriginals", true), out _);

            Assert.Equal(new[] { 500.0, 700.0 }, originals.Select(s => s.LeftX));
            var copies = app.ActiveDocument.ActivePage.Shapes.Cast<Shape>().Except(originals).ToList();
            Assert.Equal(2, copies.Count);
            Assert.All(copies, c => Assert.InRange(c.LeftX, 500, 1400));
            // The copies must have been moved, not left at the originals' left edges.
            Assert.NotEqual(copies.Select(c => c.LeftX).OrderBy(x => x), new[] { 500.0, 700.0 });
        }

        [Fact]
        public void OverflowGoesToASecondSheetThatSeparatePagesPutsOnANewPage()
        {
            // Three 200 x 200 squares on a 250 x 450 sheet: only one fits across (2 x 200 > 250)
            // and two fit upward (400 <= 450), so the sheets hold 2 and 1.
            var app = AppWithRects(0, 0, 200, 200, 300, 0, 200, 200, 600, 0, 200, 200);
            var firstPage = app.ActiveDocument.ActivePage;
            LoadNestApply(app, Make("NestOptions", "SheetW", 250.0, "SheetH", 450.0, "DrawBorders", false, "SeparatePages", true), out IList sheets);

            Assert.Equal(new[] { 2, 1 }, sheets.Cast<object>().Select(s => ((IList)Get(s, "Pieces")).Count));
            var newPage = app.ActiveDocument.ActivePage;
            Assert.NotSame(firstPage, newPage);
            // The first page keeps one shape, a group of its two pieces; the new page, now active,
            // holds the third.
            Assert.Equal(2, firstPage.Shapes.Cast<Shape>().Single().Shapes.Count);
            Assert.Single(newPage.Shapes.Cast<Shape>());
        }
    }
}
