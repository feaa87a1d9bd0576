/*
 * Reads the shapes selected in CorelDRAW as millimetre polygons and packs them onto one or more
 * rectangular sheets or onto a container shape. It previews the result in a WPF window, then moves
 * or copies the real shapes into place. Geometry flows from the loaders into NestShape records,
 * then through RunNativeNesting into NestedSheet and PlacedPiece results. RunNativeNesting uses
 * exact free-rectangle packing when every part is a rectangle; otherwise it rasterises the parts
 * to bitmasks and scans cells. The window keeps the loaded shapes and the last result in closure
 * state shared by its handlers: Apply computes on a worker thread, and OK hands the stored result
 * to ApplySheetsToCorel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Yerel3D
{
    /// <summary>
    /// IXBETRA 3D - Yuvalama (NEST)
    ///
    ///   1) Seçili şekillerin nokta dizileri ve renkleri CorelDRAW'dan okunur.
    ///   2) Tüm parçalar dikdörtgense MaxRects ile kesin paketleme yapılır; aksi halde
    ///      parçalar BitMask üzerine taranıp adım adım hücre testiyle yerleştirilir.
    ///   3) Minimum mesafe 0 ise parçalar gerçek geometriyle kenara ve birbirine yaslanır.
    ///   4) En iyi sonuç araması (cbBest), renge göre böl (cbColor), sığdırma (cbFit),
    ///      başlangıç noktası (cbOrigin) ve kapsayıcı plaka desteklenir.
    ///   5) Onaylanan yerleşim CorelDRAW'a uygulanır.
    /// </summary>
    public static class IxbetraNativeNesting
    {
        // ==============================================================
        //  BÖLÜM 1 — CorelDRAW'DAN VEKTÖR GEOMETRİ ÇEKME
        // ==============================================================

        private static void ExtractCurvePolysMm(Corel.Interop.VGCore.Curve curve, double leftRef, double bottomRef, List<List<System.Windows.Point>> output)
        {
            // Flattens every subpath of a curve into a point list relative to (leftRef,
            // bottomRef), so the result lives in the shape's own space with the lower-left corner
            // of its box at the origin. Straight segments add their end node; curved segments are
            // sampled at ten parametric steps from 0.1 to 1.0, and the last step lands on the end
            // node. Any interop failure abandons the rest of the curve but keeps the subpaths
            // already added to output.
            if (curve == null) return;
            try
            {
                foreach (Corel.Interop.VGCore.SubPath sp in curve.SubPaths)
                {
                    var pts = new List<System.Windows.Point>();
                    foreach (Corel.Interop.VGCore.Segment seg in sp.Segments)
                    {
                        double sx = seg.StartNode.PositionX - leftRef;
                        double sy = seg.StartNode.PositionY - bottomRef;
                        // Only the first segment adds its start point, because each later segment
                        // starts where the previous one ended and that point is already in the
                        // list. A closed four-segment rectangle therefore yields five points with
                        // the last equal to the first, a form IsSimpleRect accepts.
                        if (pts.Count == 0) pts.Add(new System.Windows.Point(sx, sy));
                        if (seg.Type == cdrSegmentType.cdrCurveSegment)
                        {
                            for (int i = 1; i <= 10; i++)
                            {
                                double x, y;
                                // GetPointPositionAt returns positions in document coordinates, so
                                // the same reference offset is subtracted as for the nodes; the
                                // caller has already switched the unit to millimetres.
                                seg.GetPointPositionAt(out x, out y, i * 0.1, cdrSegmentOffsetType.cdrParamSegmentOffset);
                                pts.Add(new System.Windows.Point(x - leftRef, y - bottomRef));
                            }
                        }
                        else
                        {
                            pts.Add(new System.Windows.Point(seg.EndNode.PositionX - leftRef, seg.EndNode.PositionY - bottomRef));
                        }
                    }
                    // Fragments with fewer than three points cannot enclose area for the scanline
                    // rasteriser or the inside tests, so they are dropped here.
                    if (pts.Count >= 3) output.Add(pts);
                }
            }
            catch { /* curve kullanılamıyorsa sessizce geç */ }
        }

        private static void CollectShapeGeometryMm(Corel.Interop.VGCore.Shape sh, double leftRef, double bottomRef, List<List<System.Windows.Point>> output)
        {
            // Walks groups recursively so the polygons of every leaf shape land in one flat list.
            // All of them are offset by the top-level shape's left and bottom, not each child's
            // own, so children keep their relative positions inside the group.
            if (sh == null) return;
            try
            {
                if (sh.Type == cdrShapeType.cdrGroupShape)
                {
                    foreach (Corel.Interop.VGCore.Shape child in sh.Shapes)
                    {
                        CollectShapeGeometryMm(child, leftRef, bottomRef, output);
                    }
                    return;
                }

                // DisplayCurve is tried first and Curve second; either can throw for shapes that
                // have no curve. Such shapes add nothing, and the caller's rectangle fallback then
                // covers them.
                Corel.Interop.VGCore.Curve curve = null;
                try { curve = sh.DisplayCurve; } catch { }
                if (curve == null) { try { curve = sh.Curve; } catch { } }
                if (curve != null) ExtractCurvePolysMm(curve, leftRef, bottomRef, output);
            }
            catch { }
        }

        private static string ColorToHexSafe(Corel.Interop.VGCore.Application app, Corel.Interop.VGCore.Color c)
        {
            // Returns the colour as a #RRGGBB string, or null when neither path can read it. The
            // conversion runs on a fresh colour copied from the input, so ConvertToRGB leaves the
            // shape's own colour object untouched. If that fails, the RGB components of the
            // original are read directly.
            if (c == null) return null;
            try
            {
                var copy = app.CreateColor(null);
                copy.CopyAssign(c);
                copy.ConvertToRGB();
                return "#" + copy.RGBRed.ToString("X2") + copy.RGBGreen.ToString("X2") + copy.RGBBlue.ToString("X2");
            }
            catch
            {
                try { return "#" + c.RGBRed.ToString("X2") + c.RGBGreen.ToString("X2") + c.RGBBlue.ToString("X2"); }
                catch { return null; }
            }
        }

        private static string ExtractShapeColorHex(Corel.Interop.VGCore.Application app, Corel.Interop.VGCore.Shape sh)
        {
            // A group takes the first child colour that is neither empty nor this default,
            // searched depth-first in child order. A leaf prefers a uniform fill, then the colour
            // of a visible outline. Every other case, including interop errors, falls back to the
            // default. The result drives the preview tint and the colour grouping keys.
            const string grayDefault = "#111827";
            if (sh == null) return grayDefault;

            try
            {
                if (sh.Type == cdrShapeType.cdrGroupShape)
                {
                    foreach (Corel.Interop.VGCore.Shape child in sh.Shapes)
                    {
                        string h = ExtractShapeColorHex(app, child);
                        if (!string.IsNullOrEmpty(h) && h != grayDefault) return h;
                    }
                    return grayDefault;
                }

                // Only uniform fills are read; shapes with any other fill type go straight to the
                // outline check.
                if (sh.Fill != null && sh.Fill.Type == cdrFillType.cdrUniformFill && sh.Fill.UniformColor != null)
                {
                    string fillHex = ColorToHexSafe(app, sh.Fill.UniformColor);
                    if (!string.IsNullOrEmpty(fillHex)) return fillHex;
                }
                if (sh.Outline != null && sh.Outline.Type != cdrOutlineType.cdrNoOutline && sh.Outline.Color != null)
                {
                    string outHex = ColorToHexSafe(app, sh.Outline.Color);
                    if (!string.IsNullOrEmpty(outHex)) return outHex;
                }
            }
            catch { }

            return grayDefault;
        }

        /// <summary>
        /// Builds one NestShape per selected top-level shape, with its box and polygons in
        /// millimetres. It also returns the selection's left and bottom through the out parameters,
        /// so results can later be laid out from that origin. Shapes 0.01 mm or smaller in either
        /// dimension are skipped. The document unit is switched to millimetres for the whole read
        /// and restored in finally.
        /// </summary>
        private static List<NestShape> LoadShapesDirectFromCorel(Corel.Interop.VGCore.Application app, out double selLeftMm, out double selBottomMm)
        {
            selLeftMm = 0;
            selBottomMm = 0;
            var result = new List<NestShape>();
            if (app == null || app.ActiveDocument == null) return result;

            var doc = app.ActiveDocument;
            var oldUnit = doc.Unit;
            // Optimization is turned on before the try, so the reset in finally covers every exit
            // after this point, including the early return on an empty selection.
            app.Optimization = true;
            try
            {
                doc.Unit = cdrUnit.cdrMillimeter;
                var sel = doc.SelectionRange;
                if (sel == null || sel.Count == 0) return result;
                selLeftMm = sel.LeftX;
                selBottomMm = sel.BottomY;

                foreach (Corel.Interop.VGCore.Shape sh in sel)
                {
                    if (sh == null) continue;
                    double left = sh.LeftX, bottom = sh.BottomY, w = sh.SizeWidth, h = sh.SizeHeight;
                    if (w <= 0.01 || h <= 0.01) continue;

                    string colorHex = ExtractShapeColorHex(app, sh);
                    // The layer name defaults to this text when the shape has no layer or its name
                    // cannot be read; the layer split mode groups parts on this value.
                    string layerName = "Layer 1";
                    try { if (sh.Layer != null && !string.IsNullOrEmpty(sh.Layer.Name)) layerName = sh.Layer.Name; } catch { }

                    // StaticId is stored next to the live reference so ApplySheetsToCorel can
                    // still find the shape by ID when the reference is missing. OrigRot is always
                    // zero on this path.
                    var ns = new NestShape { StaticId = sh.StaticID, CorelShape = sh, LeftMm = left, BottomMm = bottom, WidthMm = w, HeightMm = h, OrigRot = 0, ColorHex = colorHex, LayerName = layerName,
                        IsGroup = sh.Type == cdrShapeType.cdrGroupShape, IsBitmap = sh.Type == cdrShapeType.cdrBitmapShape };
                    CollectShapeGeometryMm(sh, left, bottom, ns.Subpaths);
                    // A shape that produced no polygon gets its bounding rectangle instead. Every
                    // part then has geometry for rasterising and overlap tests, and IsSimpleRect
                    // treats such a part as a rectangle.
                    if (ns.Subpaths.Count == 0)
                        ns.Subpaths.Add(new List<System.Windows.Point> { new System.Windows.Point(0, 0), new System.Windows.Point(w, 0), new System.Windows.Point(w, h), new System.Windows.Point(0, h) });
                    result.Add(ns);
                }
            }
            finally
            {
                try { doc.Unit = oldUnit; } catch { }
                app.Optimization = false;
            }
            return result;
        }

        /// <summary>
        /// Reads the same NestShape data from a JSON file in the user's temp folder. The root
        /// object must hold a "shapes" array. Missing fields in an entry fall back to zero
        /// position, a 10 x 10 mm box, zero rotation and the default colour. CorelShape stays null,
        /// so applying relies on the StaticId lookup. When the root lacks sel_left_mm or
        /// sel_bottom_mm, the origin becomes the minimum left or bottom of the loaded shapes.
        /// </summary>
        private static List<NestShape> LoadShapesFromCache(out double selLeftMm, out double selBottomMm)
        {
            selLeftMm = 0;
            selBottomMm = 0;
            var result = new List<NestShape>();
            string cachePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Yerel3D", "shapes_cache.json");
            // A missing file yields an empty list, while unreadable JSON or non-numeric values
            // make the Convert calls throw to the caller.
            if (!File.Exists(cachePath)) return result;

            string json = File.ReadAllText(cachePath, Encoding.UTF8);
            // MaxJsonLength is raised because the serializer's default length limit would reject
            // large polygon lists. DeserializeObject yields Dictionary<string, object> for JSON
            // objects and object[] for arrays, which the casts below rely on.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("shapes")) return result;
            if (root.ContainsKey("sel_left_mm")) selLeftMm = Convert.ToDouble(root["sel_left_mm"]);
            if (root.ContainsKey("sel_bottom_mm")) selBottomMm = Convert.ToDouble(root["sel_bottom_mm"]);

            object[] items = root["shapes"] as object[];
            if (items == null) return result;

            foreach (object item in items)
            {
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                var ns = new NestShape
                {
                    StaticId = d.ContainsKey("static_id") ? Convert.ToInt32(d["static_id"]) : 0,
                    LeftMm = d.ContainsKey("left_mm") ? Convert.ToDouble(d["left_mm"]) : 0,
                    BottomMm = d.ContainsKey("bottom_mm") ? Convert.ToDouble(d["bottom_mm"]) : 0,
                    WidthMm = d.ContainsKey("w_mm") ? Convert.ToDouble(d["w_mm"]) : 10,
                    HeightMm = d.ContainsKey("h_mm") ? Convert.ToDouble(d["h_mm"]) : 10,
                    OrigRot = d.ContainsKey("rot") ? Convert.ToDouble(d["rot"]) : 0,
                    ColorHex = d.ContainsKey("color_hex") ? Convert.ToString(d["color_hex"]) : "#111827",
                    IsGroup = d.ContainsKey("is_group") && Convert.ToBoolean(d["is_group"]),
                    IsBitmap = d.ContainsKey("is_bitmap") && Convert.ToBoolean(d["is_bitmap"])
                };
                // Subpaths may be nested to any depth; ExtractPolysRecursive collects every point
                // list it finds at any level.
                if (d.ContainsKey("subpaths")) ExtractPolysRecursive(d["subpaths"], ns.Subpaths);
                if (ns.Subpaths.Count == 0)
                    ns.Subpaths.Add(new List<System.Windows.Point> { new System.Windows.Point(0, 0), new System.Windows.Point(ns.WidthMm, 0), new System.Windows.Point(ns.WidthMm, ns.HeightMm), new System.Windows.Point(0, ns.HeightMm) });
                result.Add(ns);
            }

            if (result.Count > 0)
            {
                if (!root.ContainsKey("sel_left_mm")) selLeftMm = result.Min(s => s.LeftMm);
                if (!root.ContainsKey("sel_bottom_mm")) selBottomMm = result.Min(s => s.BottomMm);
            }
            return result;
        }

        // ==============================================================
        //  BÖLÜM 2 — PARÇA VERİSİ
        // ==============================================================

        private class NestShape
        {
            /// <summary>
            /// StaticID of the CorelDRAW shape, used to find the shape again when CorelShape is
            /// null.
            /// </summary>
            public int StaticId;
            public Corel.Interop.VGCore.Shape CorelShape;   // Corel'daki canlı referans
            public double LeftMm;
            public double BottomMm;
            public double WidthMm;
            public double HeightMm;
            public double OrigRot;
            public string ColorHex;
            /// <summary>
            /// LayerName is the grouping key for the layer split mode; shapes without a readable
            /// layer keep this default.
            /// </summary>
            public string LayerName = "Layer 1";
            /// <summary>
            /// Each inner list is one closed polygon with curves already flattened; polygons from
            /// grouped children share the group's origin.
            /// </summary>
            public List<List<System.Windows.Point>> Subpaths = new List<List<System.Windows.Point>>();   // sol-alt köşeye göre nokta dizileri
            public bool IsGroup;
            public bool IsBitmap;
            /// <summary>
            /// IsContainer marks the shape chosen through the context menu as the plate the other
            /// parts are packed into. At most one shape has it set, because the menu clears the
            /// flag on all shapes before setting it.
            /// </summary>
            public bool IsContainer;
            /// <summary>
            /// Process false removes the shape from nesting entirely: it is neither placed nor used
            /// as a container.
            /// </summary>
            public bool Process = true;
            /// <summary>
            /// AngleOverride holds "Oto", "0", "90" or "180" from the context menu.
            /// GetAnglesForShape matches these exact strings; any other value falls through to the
            /// global angle rule.
            /// </summary>
            public string AngleOverride = "Oto";
        }

        // ==============================================================
        //  BÖLÜM 3 — HÜCRE (CELL) BAZLI İKİLİ MATRİS (BITMASK) RENDER MOTORU
        // ==============================================================
        private class BitMask
        {
            public int Width, Height;          // dönme uygulanmış hücre çizim boyutları
            /// <summary>
            /// RotDeg is the rotation this mask was built for; the placed piece copies it for the
            /// final Rotate call in CorelDRAW.
            /// </summary>
            public int RotDeg;
            public double RotW, RotH;          // dönme uygulanmış mm genişlik/yükseklik
            public int CellCount;              // kaplanan hücre sayısı
            public List<List<System.Windows.Point>> RotSubpaths; // dönme uygulanmış alt yollar
            // Bit-paralel kontrol: 64 hücre tek u64'e
            public int BaseWords;                  // Width'i kapsayan 64'lük blok sayısı
            /// <summary>
            /// Rows holds Height rows of BaseWords ulongs each. Cell x of a row is bit (x &amp; 63)
            /// of word (x &gt;&gt; 6), and a set bit means the cell is covered. This cover mask is
            /// what CollidesBitGrid tests against the sheet grid.
            /// </summary>
            public ulong[] Rows;                     // COVER maskesi
            /// <summary>
            /// DilatedRows is the cover mask grown by GapCells cells on every side, laid out as
            /// DilH rows of DilWords words. StampBitGrid writes it into the sheet so the gap is
            /// reserved around each placed part. With a zero gap it is the same array as Rows.
            /// </summary>
            public ulong[] DilatedRows;              // min boşluk dilate edilmiş maske
            public int DilW, DilH;                   // dilate maskenin kendi (taşmış) boyutu
            public int DilWords;
            /// <summary>
            /// GapCells is also the offset between the two masks: dilated cell (x, y) corresponds
            /// to cover cell (x - GapCells, y - GapCells).
            /// </summary>
            public int GapCells;                     // sol/alt'a taşan düzeltme ofseti
        }

        /// <summary>
        /// Finds point lists in a deserialised JSON tree. An array whose first element is a
        /// two-item array of non-arrays is taken as a polygon [[x,y],...]; any other array is
        /// searched element by element. So [[0,0],[10,0],[10,5]] is one polygon, while
        /// [[[0,0],[10,0],[10,5]]] first recurses one level. Point entries with fewer than two
        /// items are skipped, and polygons with fewer than three points are dropped.
        /// </summary>
        private static void ExtractPolysRecursive(object node, List<List<System.Windows.Point>> output)
        {
            object[] arr = node as object[];
            if (arr == null || arr.Length == 0) return;

            object[] firstElem = arr[0] as object[];
            if (firstElem != null && firstElem.Length == 2 && !(firstElem[0] is object[]))
            {
                // Bu bir nokta dizisi: [[x,y],[x,y],...]
                var pts = new List<System.Windows.Point>(arr.Length);
                foreach (var p in arr)
                {
                    object[] pObj = p as object[];
                    if (pObj != null && pObj.Length >= 2)
                        pts.Add(new System.Windows.Point(Convert.ToDouble(pObj[0]), Convert.ToDouble(pObj[1])));
                }
                if (pts.Count >= 3) output.Add(pts);
            }
            else
            {
                foreach (var item in arr)
                    ExtractPolysRecursive(item, output);
            }
        }

        /// <summary>
        /// Rotates every point about the origin by rotDeg degrees, then shifts the result so its
        /// bounding box starts at (0, 0), and returns that box's size. For 90°, a 10 x 5
        /// rectangle's corner (10, 0) moves to (0, 10) and (0, 5) moves to (-5, 0); after the shift
        /// the box is 5 x 10, so width and height swap. Sizes are floored at 0.5 mm. An input with
        /// no points returns the unshifted list with a 1 x 1 box.
        /// </summary>
        private static List<List<System.Windows.Point>> RotateSubpaths(List<List<System.Windows.Point>> subpaths, int rotDeg, out double outW, out double outH)
        {
            var rad = rotDeg * Math.PI / 180.0;
            double cosA = Math.Cos(rad), sinA = Math.Sin(rad);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // Önce döndür ve sınır kutusunu bul, sonra kutuyu (0,0)'a kaydır.
            var rotPass = new List<List<System.Windows.Point>>(subpaths.Count);
            foreach (var path in subpaths)
            {
                var pts = new List<System.Windows.Point>(path.Count);
                foreach (var p in path)
                {
                    double rx = p.X * cosA - p.Y * sinA;
                    double ry = p.X * sinA + p.Y * cosA;
                    // Minimum and maximum are tracked across all subpaths together, so holes and
                    // the outer contour keep their relative positions after the shift.
                    if (rx < minX) minX = rx; if (ry < minY) minY = ry;
                    if (rx > maxX) maxX = rx; if (ry > maxY) maxY = ry;
                    pts.Add(new System.Windows.Point(rx, ry));
                }
                rotPass.Add(pts);
            }
            if (minX == double.MaxValue) { outW = 1; outH = 1; return rotPass; }
            // Bounding box (0,0)'a kaydır → rasterize dar maske üzerinde çalışsın.
            var shifted = new List<List<System.Windows.Point>>(rotPass.Count);
            foreach (var path in rotPass)
            {
                var pts = new List<System.Windows.Point>(path.Count);
                foreach (var p in path) pts.Add(new System.Windows.Point(p.X - minX, p.Y - minY));
                shifted.Add(pts);
            }
            outW = Math.Max(0.5, maxX - minX);
            outH = Math.Max(0.5, maxY - minY);
            return shifted;
        }

        /// <summary>
        /// Turns shifted polygons into a grid of cells res millimetres wide: ceil(w/res) by
        /// ceil(h/res) cells, at least one each way. In box mode every cell is set. Otherwise each
        /// cell row is scanned at three heights (just above its bottom, its middle and just below
        /// its top), and any cell crossed by a filled span at one of them is set, which rounds
        /// edges outward. If nothing is covered the whole box is filled. Finally the gap-dilated
        /// mask is built for stamping.
        /// </summary>
        private static BitMask RasterizeBitMask(List<List<System.Windows.Point>> subpaths, double wMm, double hMm, double res, int gapCells, bool allowInside, bool boxMode, int rotDeg)
        {
            int cw = Math.Max(1, (int)Math.Ceiling(wMm / res));
            int ch = Math.Max(1, (int)Math.Ceiling(hMm / res));
            // (cw + 63) >> 6 is cw / 64 rounded up: 100 cells need 2 words, 64 cells need 1.
            int baseWords = (cw + 63) >> 6;
            // Bit maske: 64 hücre = 1 ulong
            ulong[] grid = new ulong[ch * baseWords];
            int coveredCells = 0;

            if (boxMode)
            {
                for (int gy = 0; gy < ch; gy++)
                {
                    int r = gy * baseWords;
                    for (int gx = 0; gx < cw; gx++)
                    {
                        grid[r + (gx >> 6)] |= (1UL << (gx & 63));
                        coveredCells++;
                    }
                }
            }
            else
            {
                var xs = new List<double>(32);
                double[] samples = { 0.01, 0.50, 0.99 };
                for (int gy = 0; gy < ch; gy++)
                {
                    int row = gy * baseWords;
                    for (int s = 0; s < 3; s++)
                    {
                        // cyV is the sample height in millimetres; with res 3.2 on row 5, the
                        // middle sample sits at (5 + 0.5) · 3.2 = 17.6 mm.
                        double cyV = (gy + samples[s]) * res;
                        xs.Clear();

                        for (int pi = 0; pi < subpaths.Count; pi++)
                        {
                            var pts = subpaths[pi];
                            int n = pts.Count;
                            if (n < 3) continue;
                            // j and k walk each edge (k, j), with k the previous vertex and the
                            // walk wrapping from last to first. The half-open test (one end at or
                            // below the line, the other strictly above) counts a vertex lying
                            // exactly on the scan line once, which keeps the crossings paired.
                            int j = 0, k = n - 1;
                            while (j < n)
                            {
                                double yj = pts[j].Y, yk = pts[k].Y;
                                if ((yj <= cyV && yk > cyV) || (yk <= cyV && yj > cyV))
                                {
                                    double xj = pts[j].X, xk = pts[k].X;
                                    xs.Add(xj + (cyV - yj) * (xk - xj) / (yk - yj));
                                }
                                k = j++;
                            }
                        }

                        // Eğer ray tek veya hiç kesişim bulamazsa boşluk olarak bırak:
                        if (xs.Count >= 2)
                        {
                            xs.Sort();
                            // With allowInside, crossings are filled in pairs (even-odd), so holes
                            // stay empty and other parts can later be placed in them. Without it,
                            // the whole span from the first to the last crossing is filled,
                            // closing holes and concavities on that scan line.
                            if (allowInside)
                            {
                                for (int p = 0; p + 1 < xs.Count; p += 2)
                                {
                                    // Floor on the start and ceiling on the end round each span
                                    // outward to whole cells, and the result is then clamped to
                                    // the mask. A span from 3.5 to 9.1 mm at res 2 covers cells 1
                                    // through 5.
                                    int a = (int)Math.Floor(xs[p] / res);
                                    int bb = (int)Math.Ceiling(xs[p + 1] / res);
                                    if (a < 0) a = 0;
                                    if (bb > cw - 1) bb = cw - 1;
                                    for (int x = a; x <= bb; x++)
                                    {
                                        ulong bit = 1UL << (x & 63);
                                        // Each bit is tested before it is set, so CellCount counts
                                        // a cell once even when several samples or overlapping
                                        // spans hit it.
                                        if ((grid[row + (x >> 6)] & bit) == 0)
                                        {
                                            grid[row + (x >> 6)] |= bit;
                                            coveredCells++;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                int a0 = (int)Math.Floor(xs[0] / res);
                                int bEnd = (int)Math.Ceiling(xs[xs.Count - 1] / res);
                                if (a0 < 0) a0 = 0;
                                if (bEnd > cw - 1) bEnd = cw - 1;
                                for (int x = a0; x <= bEnd; x++)
                                {
                                    ulong bit = 1UL << (x & 63);
                                    if ((grid[row + (x >> 6)] & bit) == 0)
                                    {
                                        grid[row + (x >> 6)] |= bit;
                                        coveredCells++;
                                    }
                                }
                            }
                        }
                    }
                }

                // A shape whose polygons give no crossings at any sample still gets a full
                // rectangle, so it never places as an empty mask.
                if (coveredCells == 0)
                {
                    // Tarama sonuçsuzsa tam dikdörtgene düşür
                    for (int gy = 0; gy < ch; gy++)
                    {
                        int r = gy * baseWords;
                        for (int gx = 0; gx < cw; gx++)
                        {
                            grid[r + (gx >> 6)] |= (1UL << (gx & 63));
                            coveredCells++;
                        }
                    }
                }
            }

            // --- Min Mesafe (Dilation) maskesi ---
            int gDilW = cw + 2 * gapCells;
            // The dilated mask is 2·GapCells cells wider and taller than the cover mask; for a 10
            // x 6 cell mask and a gap of 2 it is 14 x 10.
            int gDilH = ch + 2 * gapCells;
            int gDilWords = (gDilW + 63) >> 6;
            ulong[] dilated;
            if (gapCells <= 0)
            {
                // With no gap, the dilated mask shares the cover array instead of copying it; the
                // code here never writes to either after this method returns.
                dilated = grid;
            }
            else
            {
                dilated = new ulong[gDilH * gDilWords];
                // Dilation runs as two separate passes. First each covered cell is smeared across
                // 2·gap+1 columns of its own row; then each resulting row is ORed into 2·gap+1
                // output rows. The smear starts at the cell's own index rather than gx − gap,
                // which shifts the mask by GapCells, and StampBitGrid undoes that shift. The grown
                // region is square, so corners are reserved diagonally as well.
                ulong[] tmpH = new ulong[ch * gDilWords]; // sadece X boyunca genişletilmiş, aynı y satırında
                // 1) X genişlet (aynı satır içinde)
                for (int gy = 0; gy < ch; gy++)
                {
                    int srcR = gy * baseWords;
                    int dstR = gy * gDilWords;
                    for (int gx = 0; gx < cw; gx++)
                    {
                        if ((grid[srcR + (gx >> 6)] & (1UL << (gx & 63))) == 0) continue;
                        // kaynak pikselden 2*gap genişliğinde yay
                        for (int dx = gx; dx <= gx + 2 * gapCells; dx++)
                        {
                            tmpH[dstR + (dx >> 6)] |= (1UL << (dx & 63));
                        }
                    }
                }
                // 2) Y genişlet (dilated rows)
                for (int dyRow = 0; dyRow < ch; dyRow++)
                {
                    int srcR = dyRow * gDilWords;
                    for (int ay = dyRow; ay <= dyRow + 2 * gapCells; ay++)
                    {
                        int dstR = ay * gDilWords;
                        for (int w = 0; w < gDilWords; w++)
                        {
                            dilated[dstR + w] |= tmpH[srcR + w];
                        }
                    }
                }
            }

            // RotW and RotH keep the exact millimetre size while Width and Height are cell counts;
            // placed pieces take their size from the millimetre values.
            return new BitMask { Width = cw, Height = ch, RotDeg = rotDeg, RotW = wMm, RotH = hMm, CellCount = coveredCells, RotSubpaths = subpaths,
                BaseWords = baseWords, Rows = grid, DilW = gDilW, DilH = gDilH, DilWords = gDilWords, DilatedRows = dilated, GapCells = gapCells };
        }

        /// <summary>
        /// Returns true when any cover cell of the mask, placed with its lower-left cell at (gx,
        /// gy), lands on an occupied sheet cell. Each mask word is shifted left by gx &amp; 63 into
        /// grid word (gx &gt;&gt; 6) + w, and the bits pushed out the top are checked in the next
        /// word. For gx = 70 the shift is 6, so mask bit 0 lands on grid bit 70 in word 1. The
        /// caller keeps the mask inside the grid, and the placement grid has two spare words per
        /// row so the w + 1 read stays in the row.
        /// </summary>
        private static bool CollidesBitGrid(ulong[] grid, int gridWords, BitMask m, int gx, int gy)
        {
            int wordOff = gx >> 6;
            int shift = gx & 63;
            int back = 64 - shift;
            int h = m.Height;
            int words = m.BaseWords;
            ulong[] rows = m.Rows;

            // A zero shift needs its own branch: in C# a ulong shift count is taken modulo 64, so
            // bits >> 64 returns the whole word rather than zero, and the carry formula would
            // report false hits.
            if (shift == 0)
            {
                for (int y = 0; y < h; y++)
                {
                    int gRow = (gy + y) * gridWords + wordOff;
                    int mRow = y * words;
                    for (int w = 0; w < words; w++)
                    {
                        if ((grid[gRow + w] & rows[mRow + w]) != 0) return true;
                    }
                }
            }
            else
            {
                for (int y = 0; y < h; y++)
                {
                    int gRow = (gy + y) * gridWords + wordOff;
                    int mRow = y * words;
                    for (int w = 0; w < words; w++)
                    {
                        ulong bits = rows[mRow + w];
                        // Empty mask words are skipped, which saves work for shapes with large
                        // empty areas such as rings.
                        if (bits == 0) continue;
                        if ((grid[gRow + w] & (bits << shift)) != 0) return true;
                        ulong carry = bits >> back;
                        if (carry != 0 && (grid[gRow + w + 1] & carry) != 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marks the mask's dilated cells as occupied in the sheet grid. The dilated origin sits
        /// GapCells left of and below the cover origin, so the reserved margin surrounds the part
        /// evenly. Rows outside the grid are skipped. When the dilated mask starts at column 0 or
        /// later, it is written word by word with the same shift and carry split as
        /// CollidesBitGrid, dropping words past the row end. When it starts left of column 0 (a
        /// part near the left edge with a gap), it is copied bit by bit and negative columns are
        /// skipped.
        /// </summary>
        private static void StampBitGrid(ulong[] grid, int gridW, int gridH, int gridWords, BitMask m, int gx, int gy)
        {
            int ox = gx - m.GapCells;
            int oy = gy - m.GapCells;
            int dilH = m.DilH;
            int dilWords = m.DilWords;
            ulong[] rows = m.DilatedRows;

            for (int y = 0; y < dilH; y++)
            {
                int ty = oy + y;
                if (ty < 0 || ty >= gridH) continue;
                int gRow = ty * gridWords;
                int mRow = y * dilWords;
                if (ox >= 0)
                {
                    int wordOff = ox >> 6;
                    int shift = ox & 63;
                    int back = 64 - shift;
                    for (int w = 0; w < dilWords; w++)
                    {
                        ulong bits = rows[mRow + w];
                        if (bits == 0) continue;
                        int tw = wordOff + w;
                        if (tw < gridWords) grid[gRow + tw] |= bits << shift;
                        // shift != 0 guards the carry write for the same reason as in
                        // CollidesBitGrid: >> 64 on a ulong would return the word unchanged.
                        if (shift != 0 && tw + 1 < gridWords) grid[gRow + tw + 1] |= bits >> back;
                    }
                }
                else
                {
                    for (int x = 0; x < m.DilW; x++)
                    {
                        int tx = ox + x;
                        if (tx >= 0 && tx < gridW && (rows[mRow + (x >> 6)] & (1UL << (x & 63))) != 0)
                            grid[gRow + (tx >> 6)] |= 1UL << (tx & 63);
                    }
                }
            }
        }

        // ==============================================================
        //  BÖLÜM 4 — PARÇA ROTASYON SEÇİMLERİ (AÇI KURALLARI)
        // ==============================================================

        private static int[] GetAnglesForShape(NestShape p, string globalMode)
        {
            // Parça bazlı sabit açı önceliklidir; "90" ve "180" 0° ile birlikte denenir.
            if (p.AngleOverride == "0") return new int[] { 0 };
            // Every list starts with 0, and RunNativeNesting relies on that when it reads a part's
            // first mask as its unrotated cell count. The fixed choices still try 0° as well, so
            // "90" means 0 or 90, not 90 alone.
            if (p.AngleOverride == "90") return new int[] { 0, 90 };
            if (p.AngleOverride == "180") return new int[] { 0, 180 };

            // Kareye yakın parçalarda dönme gereksiz.
            bool square = Math.Abs(p.WidthMm - p.HeightMm) <= Math.Max(1.5, p.WidthMm * 0.04);
            // The tolerance is the larger of 1.5 mm and 4 % of the width. A 100 x 103 part has
            // tolerance 4 and difference 3, so it counts as square and is tried only at 0°. The
            // per-part override is checked before this, so an override still rotates a square
            // part.
            if (square) return new int[] { 0 };

            // The global mode is matched by substring on the combo text, in this order. "Otomatik
            // (0/90/180/270)" contains none of these keywords or degree-sign forms, so it reaches
            // the default list at the end.
            if (globalMode.Contains("Döndürme Yok")) return new int[] { 0 };
            if (globalMode.Contains("180°")) return new int[] { 0, 180 };
            if (globalMode.Contains("90°")) return new int[] { 0, 90 };
            if (globalMode.Contains("Serbest")) return new int[] { 0, 45, 90, 135, 180, 225, 270, 315 };

            // Oto (0/90/180/270)
            return new int[] { 0, 90, 180, 270 };
        }

        // ==============================================================
        //  BÖLÜM 5 — NEST MOTORU (PLAKA PAKETLEME)
        // ==============================================================
        private class NestedSheet
        {
            /// <summary>
            /// Sheet size in millimetres, already reduced by PageShrink on both sides; for a
            /// container sheet it is the container's box minus that shrink.
            /// </summary>
            public double WidthMm, HeightMm;
            /// <summary>
            /// UsagePct is the summed rotated box areas of the placed pieces over the sheet area,
            /// capped at 100; it counts bounding boxes, not true shape area.
            /// </summary>
            public double UsagePct;
            /// <summary>
            /// UsedWidthMm and UsedHeightMm measure the extent of the placed pieces: the MaxRects
            /// path measures from the leftmost and lowest piece, the raster path from the sheet
            /// origin.
            /// </summary>
            public double UsedWidthMm;
            public double UsedHeightMm;
            public bool IsContainer;
            public NestShape ContainerShape;
            /// <summary>
            /// ColorTag is the colour or layer key of the group that produced the sheet, empty when
            /// not splitting; the preview navigator and the stats text show it.
            /// </summary>
            public string ColorTag;
            public List<PlacedPiece> Pieces = new List<PlacedPiece>();
        }

        private class PlacedPiece
        {
            /// <summary>
            /// Source links back to the NestShape, so applying can find the real CorelDRAW shape
            /// and the preview can tint the piece by its colour.
            /// </summary>
            public NestShape Source;
            public double Xmm, Ymm;   // sol-alt köşe (plaka içi mm, Y alt-taban)
            public double Wmm, Hmm;   // ROTASYONDAN SONRAKİ boyutlar
            /// <summary>
            /// RotDeg is applied as a CorelDRAW rotation before LeftX and BottomY are set, so Xmm
            /// and Ymm always refer to the rotated box.
            /// </summary>
            public int RotDeg;
            public List<List<System.Windows.Point>> RotSubpaths; // ROTASYONDAN SONRA şeklin kendi subpath'leri (0..W, 0..H aralığında).
            /// <summary>
            /// CellCount is the mask's covered cell count on the raster path, but the box area in
            /// mm² (at least 1) on the MaxRects path.
            /// </summary>
            public int CellCount;     // kaplanan alan metriği
        }

        /// <summary>
        /// Holds a snapshot of the dialog settings. The string fields hold the chosen combo text
        /// and are tested with Contains or equality against those texts, so renaming an item in the
        /// window changes behaviour here. The defaults match the window's initial selections.
        /// </summary>
        private class NestOptions
        {
            public double SheetW = 1220, SheetH = 3500;
            /// <summary>
            /// PageShrink is taken off each side of the sheet, so 10 turns a 1220 mm width into
            /// 1200. EdgePad is a keep-out margin inside that reduced sheet.
            /// </summary>
            public double PageShrink = 0;
            public double EdgePad = 0;
            public double MinGap = 0;
            public bool AllowInside = true;
            public bool BestSearch = false;
            /// <summary>
            /// SplitByColor is the raw text of the colour-split combo; RunNativeNesting and
            /// ApplySheetsToCorel look for substrings in it.
            /// </summary>
            public string SplitByColor = "Hayır";
            public string Approximation = "Gerçek şekil (True-Shape)";
            public string AngleMode = "Otomatik (0/90/180/270)";
            public string Origin = "Sağ alt";
            public string FitMode = "Düz Üst (Flat-Top)";
            public double SheetSpacing = 150;
            public string LayoutDir = "Yatay (Yan yana)";
            public bool DrawBorders = true;
            public bool KeepOriginals;
            public bool SeparatePages;
            public bool WriteStatsText;
            public bool AutoContainer = true;
        }

        /// <summary>
        /// True only for a single polygon with four points, or five when the closing point is
        /// repeated, where every point lies at x 0 or w and at y 0 or h within 0.001 mm. In
        /// practice that is the unrotated axis-aligned box of the shape. Such parts can use
        /// box-only overlap tests and the MaxRects packer. A rectangle drawn with extra collinear
        /// nodes, or made of several subpaths, fails the test.
        /// </summary>
        private static bool IsSimpleRect(List<List<Point>> sp, double w, double h)
        {
            if (sp == null || sp.Count != 1) return false;
            var pts = sp[0];
            int cnt = pts.Count;
            if (cnt == 5 && Math.Abs(pts[0].X - pts[4].X) < 0.0001 && Math.Abs(pts[0].Y - pts[4].Y) < 0.0001) cnt = 4;
            if (cnt != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                bool xOk = Math.Abs(pts[i].X) < 0.001 || Math.Abs(pts[i].X - w) < 0.001;
                bool yOk = Math.Abs(pts[i].Y) < 0.001 || Math.Abs(pts[i].Y - h) < 0.001;
                if (!xOk || !yOk) return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a proper crossing, where each segment's end points lie on strictly
        /// opposite sides of the other segment's line by more than 1e-7. Touching at an end point,
        /// lying along a shared edge or being collinear all return false, which lets the zero-gap
        /// snap slide parts into contact. The first two lines are a quick bounding-box rejection.
        /// </summary>
        private static bool SegmentsStrictlyIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            if (Math.Max(ax, bx) < Math.Min(cx, dx) - 1e-7 || Math.Max(cx, dx) < Math.Min(ax, bx) - 1e-7) return false;
            if (Math.Max(ay, by) < Math.Min(cy, dy) - 1e-7 || Math.Max(cy, dy) < Math.Min(ay, by) - 1e-7) return false;
            // d1 and d2 are cross products giving the side of A and of B relative to line CD; d3
            // and d4 give the side of C and of D relative to line AB.
            double d1 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
            double d2 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
            double d3 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            double d4 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
            if (((d1 > 1e-7 && d2 < -1e-7) || (d1 < -1e-7 && d2 > 1e-7)) && ((d3 > 1e-7 && d4 < -1e-7) || (d3 < -1e-7 && d4 > 1e-7))) return true;
            return false;
        }

        /// <summary>
        /// Tests the distance from a point to a segment. The projection parameter u is clamped to
        /// [0, 1] so the nearest point stays on the segment, and a zero-length segment falls back
        /// to the distance from its start. Squared distances avoid a square root. For segment
        /// (0,0)-(10,0) and point (12,1), u clamps to 1 and the distance is √5.
        /// </summary>
        private static bool PointNearSegment(double px, double py, double ax, double ay, double bx, double by, double tol)
        {
            double vx = bx - ax, vy = by - ay;
            double len2 = vx * vx + vy * vy;
            if (len2 < 1e-12) return (px - ax) * (px - ax) + (py - ay) * (py - ay) <= tol * tol;
            double u = ((px - ax) * vx + (py - ay) * vy) / len2;
            if (u < 0) u = 0; else if (u > 1) u = 1;
            double cxp = ax + u * vx, cyp = ay + u * vy;
            double dx = px - cxp, dy = py - cyp;
            return dx * dx + dy * dy <= tol * tol;
        }

        /// <summary>
        /// Runs an even-odd ray test across all subpaths of a shape offset by (ox, oy), so a point
        /// inside a hole counts as outside. A point within 1e-4 mm of any edge returns false at
        /// once, so contact on the boundary never counts as overlap.
        /// </summary>
        private static bool PointStrictlyInShape(double px, double py, List<List<Point>> subpaths, double ox, double oy)
        {
            bool inside = false;
            for (int pi = 0; pi < subpaths.Count; pi++)
            {
                var pts = subpaths[pi];
                int n = pts.Count;
                if (n < 3) continue;
                int j = 0; int k = n - 1;
                while (j < n)
                {
                    double xj = pts[j].X + ox, yj = pts[j].Y + oy;
                    double xk = pts[k].X + ox, yk = pts[k].Y + oy;
                    if (PointNearSegment(px, py, xj, yj, xk, yk, 1e-4)) return false;
                    if ((yj > py) != (yk > py))
                    {
                        double xint = (xk - xj) * (py - yj) / (yk - yj) + xj;
                        if (px < xint) inside = !inside;
                    }
                    k = j++;
                }
            }
            return inside;
        }

        /// <summary>
        /// Decides whether two placed shapes share interior area. Bounding boxes that are apart, or
        /// touch within 1e-4, return false; two simple rectangles with overlapping boxes return
        /// true. Otherwise it looks for a proper edge crossing, then for any vertex or edge
        /// midpoint of one shape strictly inside the other. That catches a shape lying wholly
        /// inside another, and overlaps where edges only run along each other. The cost is the
        /// product of both edge counts, so detailed shapes make the zero-gap snap slow.
        /// </summary>
        private static bool ShapesOverlapExact(List<List<Point>> spA, double ax, double ay, double aw, double ah, bool rectA,
            List<List<Point>> spB, double bx, double by, double bw, double bh, bool rectB)
        {
            if (ax + aw <= bx + 1e-4 || bx + bw <= ax + 1e-4 || ay + ah <= by + 1e-4 || by + bh <= ay + 1e-4) return false;
            if (rectA && rectB) return true;
            for (int pa = 0; pa < spA.Count; pa++)
            {
                var pathA = spA[pa];
                int nA = pathA.Count;
                if (nA < 2) continue;
                for (int i = 0; i < nA; i++)
                {
                    int j = (i + 1) % nA;
                    double x1 = pathA[i].X + ax, y1 = pathA[i].Y + ay;
                    double x2 = pathA[j].X + ax, y2 = pathA[j].Y + ay;
                    for (int pb = 0; pb < spB.Count; pb++)
                    {
                        var pathB = spB[pb];
                        int nB = pathB.Count;
                        if (nB < 2) continue;
                        for (int k = 0; k < nB; k++)
                        {
                            int l = (k + 1) % nB;
                            if (SegmentsStrictlyIntersect(x1, y1, x2, y2, pathB[k].X + bx, pathB[k].Y + by, pathB[l].X + bx, pathB[l].Y + by)) return true;
                        }
                    }
                }
            }
            for (int pa = 0; pa < spA.Count; pa++)
            {
                var pathA = spA[pa];
                int nA = pathA.Count;
                for (int i = 0; i < nA; i++)
                {
                    double x1 = pathA[i].X + ax, y1 = pathA[i].Y + ay;
                    // The box check before PointStrictlyInShape skips the full ray test for points
                    // outside B's bounding box.
                    if (x1 > bx && x1 < bx + bw && y1 > by && y1 < by + bh && PointStrictlyInShape(x1, y1, spB, bx, by)) return true;
                    int j = (i + 1) % nA;
                    double me_x = (pathA[i].X + pathA[j].X) * 0.5 + ax;
                    double me_y = (pathA[i].Y + pathA[j].Y) * 0.5 + ay;
                    if (me_x > bx && me_x < bx + bw && me_y > by && me_y < by + bh && PointStrictlyInShape(me_x, me_y, spB, bx, by)) return true;
                }
            }
            for (int pb = 0; pb < spB.Count; pb++)
            {
                var pathB = spB[pb];
                int nB = pathB.Count;
                for (int i = 0; i < nB; i++)
                {
                    double x1 = pathB[i].X + bx, y1 = pathB[i].Y + by;
                    if (x1 > ax && x1 < ax + aw && y1 > ay && y1 < ay + ah && PointStrictlyInShape(x1, y1, spA, ax, ay)) return true;
                    int j = (i + 1) % nB;
                    double me_x = (pathB[i].X + pathB[j].X) * 0.5 + bx;
                    double me_y = (pathB[i].Y + pathB[j].Y) * 0.5 + by;
                    if (me_x > ax && me_x < ax + aw && me_y > ay && me_y < ay + ah && PointStrictlyInShape(me_x, me_y, spA, ax, ay)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compacts a sheet's pieces against their real geometry when no gap is wanted, since
        /// raster placement leaves up to a cell of slack. Each of four passes slides every piece
        /// along Y toward the chosen wall, then along X. A piece moves as far as it can without
        /// crossing the padded sheet edge or overlapping another piece where it currently sits.
        /// Pieces nearest the target wall move first, so the pieces they rest on have already
        /// settled. Pieces only ever move toward the walls.
        /// </summary>
        private static void SnapSheetPiecesExactZeroGap(NestedSheet sheet, double edgePadMm, bool preferRight, bool preferTop)
        {
            if (sheet == null || sheet.Pieces.Count == 0) return;
            var pcs = sheet.Pieces;
            int n = pcs.Count;
            var isRect = new bool[n];
            var ptCounts = new int[n];
            for (int i = 0; i < n; i++)
            {
                isRect[i] = IsSimpleRect(pcs[i].RotSubpaths, pcs[i].Wmm, pcs[i].Hmm);
                int c = 0; if (pcs[i].RotSubpaths != null) foreach (var p in pcs[i].RotSubpaths) c += p.Count;
                ptCounts[i] = c;
            }
            // The walls are the sheet edges moved inward by the edge padding; a piece must keep
            // its whole box between them.
            double minXWall = edgePadMm, maxXWall = sheet.WidthMm - edgePadMm;
            double minYWall = edgePadMm, maxYWall = sheet.HeightMm - edgePadMm;
            // A non-rectangular container's outline plus a frame around it encloses, by even-odd,
            // just the area outside the container, and a piece must not overlap that area.
            var cont = sheet.IsContainer ? sheet.ContainerShape : null;
            List<List<Point>> outside = null;
            if (cont != null && !IsSimpleRect(cont.Subpaths, cont.WidthMm, cont.HeightMm))
                outside = new List<List<Point>>(cont.Subpaths) { new List<Point> { new Point(-1, -1), new Point(cont.WidthMm + 1, -1), new Point(cont.WidthMm + 1, cont.HeightMm + 1), new Point(-1, cont.HeightMm + 1) } };
            // isValid sees the other pieces at their positions as already updated in this pass, so
            // each move builds on the earlier ones.
            Func<int, double, double, bool> isValid = (idx, nx, ny) => {
                var pc = pcs[idx];
                if (nx < minXWall - 1e-4 || ny < minYWall - 1e-4 || nx + pc.Wmm > maxXWall + 1e-4 || ny + pc.Hmm > maxYWall + 1e-4) return false;
                if (outside != null && ShapesOverlapExact(pc.RotSubpaths, nx, ny, pc.Wmm, pc.Hmm, isRect[idx], outside, 0, 0, cont.WidthMm + 1, cont.HeightMm + 1, false)) return false;
                for (int j = 0; j < n; j++) {
                    if (j == idx) continue;
                    var o = pcs[j];
                    if (ShapesOverlapExact(pc.RotSubpaths, nx, ny, pc.Wmm, pc.Hmm, isRect[idx], o.RotSubpaths, o.Xmm, o.Ymm, o.Wmm, o.Hmm, isRect[j])) return false;
                }
                return true;
            };
            for (int pass = 0; pass < 4; pass++)
            {
                // Pieces are sorted by distance to the target wall: with preferTop the highest top
                // edges come first, otherwise the lowest bottom edges.
                var order = Enumerable.Range(0, n).OrderBy(i => preferTop ? -(pcs[i].Ymm + pcs[i].Hmm) : pcs[i].Ymm).ToList();
                foreach (int idx in order)
                {
                    var pc = pcs[idx];
                    double curY = pc.Ymm;
                    double targetY = preferTop ? (maxYWall - pc.Hmm) : minYWall;
                    double dy = Math.Abs(curY - targetY);
                    if (dy < 1e-4) continue;
                    double dir = preferTop ? 1.0 : -1.0;
                    // The search probes in steps of at most 1 mm until a step fails or would pass
                    // the wall, then runs 20 bisections between the last good and the first bad
                    // distance, well below a micron for a 1 mm interval. For a 3.4 mm distance to
                    // the wall with nothing in the way, probes at 1, 2 and 3 succeed and 4 exceeds
                    // the limit. Bisection between 3 and 3.4 then converges on 3.4.
                    double upL = 0, upH = Math.Min(1.0, dy), searchMax = dy;
                    while (upL + upH <= searchMax && isValid(idx, pc.Xmm, curY + dir * (upL + upH))) { upL += upH; }
                    double loB = upL, hiB = Math.Min(searchMax, upL + upH);
                    if (hiB - loB > 0.00001) { for (int b = 0; b < 20; b++) { double mid = (loB + hiB) * 0.5; if (isValid(idx, pc.Xmm, curY + dir * mid)) loB = mid; else hiB = mid; } }
                    // Curved, finely sampled shapes stop 0.005 mm short of contact, while plain
                    // rectangles and polygons with up to ten points go all the way; moves under
                    // 0.0001 mm are ignored.
                    double trimY = (isRect[idx] || ptCounts[idx] <= 10) ? 0.0 : 0.005;
                    double moveBy = Math.Max(0, loB - trimY);
                    if (moveBy > 0.0001) { pc.Ymm += dir * moveBy; }
                }
                var orderX = Enumerable.Range(0, n).OrderBy(i => preferRight ? -(pcs[i].Xmm + pcs[i].Wmm) : pcs[i].Xmm).ToList();
                foreach (int idx in orderX)
                {
                    var pc = pcs[idx];
                    double curX = pc.Xmm;
                    double targetX = preferRight ? (maxXWall - pc.Wmm) : minXWall;
                    double dx = Math.Abs(curX - targetX);
                    if (dx < 1e-4) continue;
                    double dir = preferRight ? 1.0 : -1.0;
                    double upL = 0, upH = Math.Min(1.0, dx), searchMax = dx;
                    while (upL + upH <= searchMax && isValid(idx, curX + dir * (upL + upH), pc.Ymm)) { upL += upH; }
                    double loB = upL, hiB = Math.Min(searchMax, upL + upH);
                    if (hiB - loB > 0.00001) { for (int b = 0; b < 20; b++) { double mid = (loB + hiB) * 0.5; if (isValid(idx, curX + dir * mid, pc.Ymm)) loB = mid; else hiB = mid; } }
                    double trimX = (isRect[idx] || ptCounts[idx] <= 10) ? 0.0 : 0.005;
                    double moveBy = Math.Max(0, loB - trimX);
                    if (moveBy > 0.0001) { pc.Xmm += dir * moveBy; }
                }
            }
        }

        /// <summary>
        /// An empty axis-aligned region in the MaxRects packer. Its coordinates start at the padded
        /// corner of the sheet, and its size already includes the gap.
        /// </summary>
        private struct FreeRect
        {
            public double X, Y, W, H;
            public FreeRect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
        }

        /// <summary>
        /// Packs rectangle-only parts with a MaxRects free-rectangle list. It tries six part orders
        /// crossed with four placement scores, 24 full runs, and keeps the run with the fewest
        /// unplaced parts, then the fewest sheets, then the smallest last-sheet footprint. Parts
        /// turn only between their 0° and 90° footprints, which covers every rectangle orientation.
        /// It returns null if no run placed anything. With a zero gap, the winning sheets are
        /// compacted with SnapSheetPiecesExactZeroGap.
        /// </summary>
        private static List<NestedSheet> RunExactMaxRectsGroup(List<NestShape> grpPieces, NestShape activeCont, double targetW, double targetH, string colorTag, NestOptions opt, bool preferRight, bool preferTop, bool verticalFit)
        {
            double gap = Math.Max(0, opt.MinGap), pad = Math.Max(0, opt.EdgePad);
            var orderPool = new List<List<NestShape>>();
            // The six orders sort descending by area, longest side, height, width, width plus
            // height and shortest side, each with a tie-breaker.
            orderPool.Add(grpPieces.OrderByDescending(p => p.WidthMm * p.HeightMm).ThenByDescending(p => Math.Max(p.WidthMm, p.HeightMm)).ToList());
            orderPool.Add(grpPieces.OrderByDescending(p => Math.Max(p.WidthMm, p.HeightMm)).ThenByDescending(p => p.WidthMm * p.HeightMm).ToList());
            orderPool.Add(grpPieces.OrderByDescending(p => p.HeightMm).ThenByDescending(p => p.WidthMm).ToList());
            orderPool.Add(grpPieces.OrderByDescending(p => p.WidthMm).ThenByDescending(p => p.HeightMm).ToList());
            orderPool.Add(grpPieces.OrderByDescending(p => p.WidthMm + p.HeightMm).ThenByDescending(p => p.WidthMm * p.HeightMm).ToList());
            orderPool.Add(grpPieces.OrderByDescending(p => Math.Min(p.WidthMm, p.HeightMm)).ThenByDescending(p => Math.Max(p.WidthMm, p.HeightMm)).ToList());

            var angleOptions = new Dictionary<NestShape, bool[]>();
            foreach (var pc in grpPieces)
            {
                var allowedAngles = GetAnglesForShape(pc, opt.AngleMode);
                // 180° and 270° give the same rectangles as 0° and 90°, so the allowed angles
                // collapse to two footprint flags; a part with neither flag gets the horizontal
                // one.
                bool useH = allowedAngles.Contains(0) || allowedAngles.Contains(180);
                bool useV = allowedAngles.Contains(90) || allowedAngles.Contains(270);
                if (!useH && !useV) useH = true;
                angleOptions[pc] = new bool[] { useH, useV };
            }

            List<NestedSheet> bestResult = null;
            double overallBestScore = double.MaxValue;

            foreach (var order in orderPool)
            {
                for (int orient = 0; orient < 4; orient++)
                {
                    var sheets = new List<NestedSheet>();
                    var rem = new List<NestShape>(order);
                    NestShape subCont = activeCont;
                    double curW = targetW;
                    double curH = targetH;

                    // A run stops after 15 sheets or when a sheet places nothing; any parts still
                    // left count as unplaced and weigh heavily in the score.
                    while (rem.Count > 0 && sheets.Count < 15)
                    {
                        double usableW = curW - 2 * pad;
                        double usableH = curH - 2 * pad;
                        if (usableW <= 0.1 || usableH <= 0.1) break;

                        var free = new List<FreeRect>(64);
                        // Each part reserves its size plus the gap, and the free area is enlarged
                        // by one gap so the last part on the far edge needs no trailing space.
                        // With 1000 mm usable, a 5 mm gap and 495 mm parts, each part takes 500 mm
                        // and two fit in 1005.
                        free.Add(new FreeRect(0, 0, usableW + gap, usableH + gap));

                        var sht = new NestedSheet { WidthMm = curW, HeightMm = curH, IsContainer = subCont != null, ContainerShape = subCont, ColorTag = colorTag };
                        var leftover = new List<NestShape>();

                        foreach (var pc in rem)
                        {
                            bool[] useAllowed = angleOptions[pc];
                            double bPrimary = double.MaxValue;
                            double bSecondary = double.MaxValue;
                            double bTertiary = double.MaxValue;
                            double bRx = -1, bRy = -1, bPlW = 0, bPlH = 0;
                            int bRot = 0;

                            for (int rt = 0; rt < 2; rt++)
                            {
                                if (!useAllowed[rt]) continue;
                                int rot = (rt == 0) ? 0 : 90;
                                double dW = (rot == 0) ? pc.WidthMm : pc.HeightMm;
                                double dH = (rot == 0) ? pc.HeightMm : pc.WidthMm;
                                double plW = dW + gap;
                                double plH = dH + gap;

                                for (int fIdx = 0; fIdx < free.Count; fIdx++)
                                {
                                    var r = free[fIdx];
                                    // The 1e-6 tolerance lets a part fill a free rectangle exactly
                                    // despite floating-point error.
                                    if (r.W + 1e-6 < plW || r.H + 1e-6 < plH) continue;

                                    double sL = Math.Max(0, r.W - plW);
                                    double sH = Math.Max(0, r.H - plH);
                                    double primaryScore;
                                    double secondary;
                                    double tertiary;

                                    // Scores are compared in order, smaller winning. orient 0
                                    // prefers the lowest top edge, or the leftmost right edge when
                                    // fitting vertically. orient 1 prefers the smallest short-side
                                    // leftover, 2 the least leftover area and 3 the smallest
                                    // long-side leftover. Those last three use the top or right
                                    // edge as the final tie-breaker.
                                    if (orient == 0) { primaryScore = verticalFit ? (r.X + plW) : (r.Y + plH); secondary = verticalFit ? r.Y : r.X; tertiary = sL * sH; }
                                    else if (orient == 1) { primaryScore = Math.Min(sL, sH); secondary = Math.Max(sL, sH); tertiary = verticalFit ? (r.X + plW) : (r.Y + plH); }
                                    else if (orient == 2) { primaryScore = r.W * r.H - plW * plH; secondary = Math.Min(sL, sH); tertiary = verticalFit ? (r.X + plW) : (r.Y + plH); }
                                    else { primaryScore = Math.Max(sL, sH); secondary = Math.Min(sL, sH); tertiary = verticalFit ? (r.X + plW) : (r.Y + plH); }

                                    if (primaryScore < bPrimary - 1e-6 || (Math.Abs(primaryScore - bPrimary) <= 1e-6 && secondary < bSecondary - 1e-6) || (Math.Abs(primaryScore - bPrimary) <= 1e-6 && Math.Abs(secondary - bSecondary) <= 1e-6 && tertiary < bTertiary - 1e-6))
                                    {
                                        bPrimary = primaryScore;
                                        bSecondary = secondary;
                                        bTertiary = tertiary;
                                        bRx = r.X;
                                        bRy = r.Y;
                                        bPlW = plW;
                                        bPlH = plH;
                                        bRot = rot;
                                    }
                                }
                            }

                            if (bRx >= 0)
                            {
                                double rx1 = bRx, ry1 = bRy, rx2 = bRx + bPlW, ry2 = bRy + bPlH;

                                // Every free rectangle overlapping the placed box is replaced by
                                // up to four maximal strips: left of, right of, below and above
                                // the box. Each strip spans the full other dimension of the
                                // original rectangle, so strips may overlap each other. i counts
                                // down as originals are removed, so strips appended during this
                                // loop are not split again.
                                for (int i = free.Count, j = 0; j < i; j++)
                                {
                                    var f = free[j];
                                    if (rx1 >= f.X + f.W - 1e-5 || rx2 <= f.X + 1e-5 || ry1 >= f.Y + f.H - 1e-5 || ry2 <= f.Y + 1e-5) continue;
                                    if (rx1 > f.X + 1e-5) free.Add(new FreeRect(f.X, f.Y, rx1 - f.X, f.H));
                                    if (rx2 < f.X + f.W - 1e-5) free.Add(new FreeRect(rx2, f.Y, (f.X + f.W) - rx2, f.H));
                                    if (ry1 > f.Y + 1e-5) free.Add(new FreeRect(f.X, f.Y, f.W, ry1 - f.Y));
                                    if (ry2 < f.Y + f.H - 1e-5) free.Add(new FreeRect(f.X, ry2, f.W, (f.Y + f.H) - ry2));
                                    free.RemoveAt(j);
                                    j--;
                                    i--;
                                }

                                // Free rectangles contained in another are removed, so the list
                                // keeps only maximal regions. When the outer entry fx is removed
                                // the inner loop breaks, since fa no longer exists.
                                for (int fx = 0; fx < free.Count; fx++)
                                {
                                    var fa = free[fx];
                                    for (int fy = fx + 1; fy < free.Count; fy++)
                                    {
                                        var fb = free[fy];
                                        if (fa.X >= fb.X - 1e-5 && fa.Y >= fb.Y - 1e-5 && fa.X + fa.W <= fb.X + fb.W + 1e-5 && fa.Y + fa.H <= fb.Y + fb.H + 1e-5) { free.RemoveAt(fx); fx--; break; }
                                        if (fb.X >= fa.X - 1e-5 && fb.Y >= fa.Y - 1e-5 && fb.X + fb.W <= fa.X + fa.W + 1e-5 && fb.Y + fb.H <= fa.Y + fa.H + 1e-5) { free.RemoveAt(fy); fy--; }
                                    }
                                }

                                // The polygons are rotated only for the preview and the zero-gap
                                // snap; the placed size comes from the box dimensions, without the
                                // gap.
                                var rotated = RotateSubpaths(pc.Subpaths, bRot, out double rw, out double rh);
                                double plW = bRot == 0 ? pc.WidthMm : pc.HeightMm;
                                double plH = bRot == 0 ? pc.HeightMm : pc.WidthMm;

                                // Packing works from the usable lower-left corner, and a right or
                                // top origin mirrors the position across the sheet. With sheet
                                // width 1220, pad 10, free X 0 and a 300 mm part, preferRight
                                // places it at 1220 − 10 − 0 − 300 = 910.
                                double pX = preferRight ? (curW - pad - bRx - plW) : (pad + bRx);
                                double pY = preferTop ? (curH - pad - bRy - plH) : (pad + bRy);

                                sht.Pieces.Add(new PlacedPiece { Source = pc, Xmm = Math.Max(0, pX), Ymm = Math.Max(0, pY), Wmm = plW, Hmm = plH, RotDeg = bRot, RotSubpaths = rotated, CellCount = (int)Math.Max(1, plW * plH) });
                            }
                            else
                            {
                                leftover.Add(pc);
                            }
                        }

                        // A sheet that takes none of the remaining parts ends the run, so a part
                        // larger than every sheet cannot cause endless new sheets.
                        if (sht.Pieces.Count == 0) break;
                        double totalPiecesArea = sht.Pieces.Sum(pp => pp.Wmm * pp.Hmm);
                        sht.UsagePct = Math.Min(100.0, totalPiecesArea / Math.Max(1, curW * curH) * 100.0);
                        sht.UsedWidthMm = sht.Pieces.Max(pp => pp.Xmm + pp.Wmm) - sht.Pieces.Min(pp => pp.Xmm);
                        sht.UsedHeightMm = sht.Pieces.Max(pp => pp.Ymm + pp.Hmm) - sht.Pieces.Min(pp => pp.Ymm);
                        sheets.Add(sht);

                        rem = leftover;
                        // Only the first sheet of a run is the container; overflow sheets use the
                        // full sheet size minus the shrink.
                        subCont = null;
                        curW = Math.Max(10, opt.SheetW - opt.PageShrink * 2);
                        curH = Math.Max(10, opt.SheetH - opt.PageShrink * 2);
                    }

                    if (sheets.Count > 0)
                    {
                        var lastS = sheets[sheets.Count - 1];
                        double lastArea = lastS.UsedWidthMm * lastS.UsedHeightMm;
                        double lastLen = verticalFit ? lastS.UsedWidthMm : lastS.UsedHeightMm;
                        // The weights make this a strict priority: unplaced parts outweigh sheet
                        // count, which outweighs the last sheet's used area plus a length term.
                        // curW and curH here are the size used for the next sheet after the loop.
                        double score = (rem.Count * 1e12) + (sheets.Count * 1e9) + lastArea + (lastLen * Math.Max(curW, curH) * 0.2);
                        if (score < overallBestScore)
                        {
                            overallBestScore = score;
                            bestResult = sheets;
                        }
                    }
                }
            }

            // The gap test uses a small tolerance, so tiny gaps that round to nothing still get
            // the exact zero-gap snap; the used extents are then recomputed because pieces have
            // moved.
            if (bestResult != null && gap <= 0.001)
            {
                foreach (var s in bestResult)
                {
                    SnapSheetPiecesExactZeroGap(s, pad, preferRight, preferTop);
                    s.UsedWidthMm = s.Pieces.Max(pp => pp.Xmm + pp.Wmm) - s.Pieces.Min(pp => pp.Xmm);
                    s.UsedHeightMm = s.Pieces.Max(pp => pp.Ymm + pp.Hmm) - s.Pieces.Min(pp => pp.Ymm);
                }
            }

            return bestResult;
        }

        /// <summary>
        /// Main entry of the packer. It keeps only parts with Process set, picks a container and
        /// splits the parts into colour or layer groups if asked. Each group is packed into its own
        /// sheets: a group of rectangles goes to RunExactMaxRectsGroup, and other groups, or a
        /// MaxRects run that placed nothing, go to the raster packer. Groups run in descending
        /// order of total box area, and their sheets are appended in that order. The mixed-dense
        /// mode instead packs each group separately and stacks the results in bands on shared
        /// sheets.
        /// </summary>
        private static List<NestedSheet> RunNativeNesting(List<NestShape> allShapes, NestOptions opt)
        {
            var result = new List<NestedSheet>();

            var baseShapes = allShapes.Where(s => s.Process).ToList();
            if (baseShapes.Count == 0) return result;

            NestShape container = baseShapes.FirstOrDefault(s => s.IsContainer);
            // Auto container: with at least two parts, the largest by box area becomes the
            // container when it is more than 3.5 times the next largest. A 1000 x 1000 part beside
            // parts of at most 200 x 1000 (5 times smaller) qualifies, but a 300 x 1000 neighbour
            // (3.33 times) prevents it.
            if (container == null && opt.AutoContainer && baseShapes.Count >= 2)
            {
                var biggest = baseShapes.OrderByDescending(s => s.WidthMm * s.HeightMm).First();
                double maxOtherArea = baseShapes.Where(s => s != biggest).Max(s => s.WidthMm * s.HeightMm);
                if (biggest.WidthMm * biggest.HeightMm > maxOtherArea * 3.5) container = biggest;
            }

            var shapes = baseShapes.Where(s => s != container).ToList();
            if (shapes.Count == 0) return result;

            string splitMode = opt.SplitByColor ?? "Hayır";
            // "Karışmasız" selects the mixed-dense mode and "Katman" the layer grouping. Any other
            // text except "Hayır" groups by upper-cased colour hex, so the different-pages and
            // same-page choices pack alike and differ only when applied.
            bool mixedDense = splitMode.Contains("Karışmasız");
            bool layerMode = splitMode.Contains("Katman");

            var groupsList = new List<Tuple<string, List<NestShape>>>();
            if (layerMode)
            {
                var byLayer = shapes.GroupBy(p => string.IsNullOrEmpty(p.LayerName) ? "Layer 1" : p.LayerName);
                foreach (var g in byLayer.OrderByDescending(g => g.Sum(x => x.WidthMm * x.HeightMm))) groupsList.Add(Tuple.Create(g.Key, g.ToList()));
            }
            else if (splitMode != "Hayır")
            {
                var byColor = shapes.GroupBy(p => (p.ColorHex ?? "#111827").ToUpperInvariant());
                foreach (var g in byColor.OrderByDescending(g => g.Sum(x => x.WidthMm * x.HeightMm))) groupsList.Add(Tuple.Create(g.Key, g.ToList()));
            }
            else groupsList.Add(Tuple.Create("", shapes));

            bool boxMode = opt.Approximation.Contains("kutular");
            bool preferRight = opt.Origin.Contains("Sağ");
            bool preferTop = opt.Origin.Contains("Üst");
            bool verticalFit = opt.FitMode.Contains("Dikey");

            // The mixed-dense mode applies only with more than one group; a single group takes the
            // normal path below.
            if (mixedDense && groupsList.Count > 1)
            {
                double fullW = Math.Max(10, (container != null ? container.WidthMm : opt.SheetW) - opt.PageShrink * 2);
                double fullH = Math.Max(10, (container != null ? container.HeightMm : opt.SheetH) - opt.PageShrink * 2);
                double gap = Math.Max(0, opt.MinGap), pad = Math.Max(0, opt.EdgePad);
                var sht = new NestedSheet { WidthMm = fullW, HeightMm = fullH, IsContainer = container != null, ContainerShape = container, ColorTag = "Karışmasız (" + groupsList.Count + " Renk)" };
                double currentY = 0;
                // The sub-run gets the same sheet size, no splitting, no auto container and always
                // a bottom origin; a top origin is applied here by flipping each finished sheet.
                var subOpt = new NestOptions { SheetW = fullW, SheetH = fullH, PageShrink = 0, EdgePad = pad, MinGap = opt.MinGap, AllowInside = opt.AllowInside, BestSearch = opt.BestSearch, SplitByColor = "Hayır", Approximation = opt.Approximation, AngleMode = opt.AngleMode, Origin = preferRight ? "Sağ alt" : "Sol alt", FitMode = opt.FitMode, AutoContainer = false };
                foreach (var entry in groupsList)
                {
                    // The recursive call returns its own sheets, and each one becomes a band
                    // shifted so its lowest piece starts at the next free height, which currentY
                    // tracks.
                    var subSheets = RunNativeNesting(entry.Item2, subOpt);
                    foreach (var sub in subSheets)
                    {
                        if (sub.Pieces.Count == 0) continue;
                        double minY = sub.Pieces.Min(pp => pp.Ymm);
                        double maxY = sub.Pieces.Max(pp => pp.Ymm + pp.Hmm);
                        double subH = maxY - minY;
                        double nextStart = (sht.Pieces.Count == 0) ? pad : (currentY + gap);
                        // When the next band would pass the top padding, the current sheet is
                        // closed and a fresh full-size, non-container sheet is started. A band
                        // taller than the sheet is still placed when the sheet is otherwise empty.
                        if (sht.Pieces.Count > 0 && (nextStart + subH > fullH - pad + 0.001))
                        {
                            // The flip turns a bottom-based Y into a top-based one: a piece at Y
                            // 10 with height 50 on a 3500 mm sheet moves to 3500 − 60 = 3440.
                            if (preferTop) { foreach (var pp in sht.Pieces) pp.Ymm = Math.Max(0, fullH - (pp.Ymm + pp.Hmm)); }
                            double totalPiecesArea = sht.Pieces.Sum(pp => pp.Wmm * pp.Hmm); sht.UsagePct = Math.Min(100, totalPiecesArea / Math.Max(1, fullW * fullH) * 100);
                            sht.UsedWidthMm = sht.Pieces.Max(pp => pp.Xmm + pp.Wmm) - sht.Pieces.Min(pp => pp.Xmm); sht.UsedHeightMm = sht.Pieces.Max(pp => pp.Ymm + pp.Hmm) - sht.Pieces.Min(pp => pp.Ymm);
                            result.Add(sht);
                            fullW = Math.Max(10, opt.SheetW - opt.PageShrink * 2); fullH = Math.Max(10, opt.SheetH - opt.PageShrink * 2);
                            sht = new NestedSheet { WidthMm = fullW, HeightMm = fullH, IsContainer = false, ContainerShape = null, ColorTag = "Karışmasız" }; currentY = 0; nextStart = pad;
                        }
                        // Each piece keeps its X from the sub-run, and its Y is shifted so the
                        // band's lowest piece sits at nextStart.
                        foreach (var pp in sub.Pieces) { pp.Ymm = nextStart + (pp.Ymm - minY); sht.Pieces.Add(pp); }
                        currentY = nextStart + subH;
                    }
                }
                if (sht.Pieces.Count > 0)
                {
                    if (preferTop) { foreach (var pp in sht.Pieces) pp.Ymm = Math.Max(0, fullH - (pp.Ymm + pp.Hmm)); }
                    double totalPiecesArea = sht.Pieces.Sum(pp => pp.Wmm * pp.Hmm); sht.UsagePct = Math.Min(100, totalPiecesArea / Math.Max(1, fullW * fullH) * 100);
                    sht.UsedWidthMm = sht.Pieces.Max(pp => pp.Xmm + pp.Wmm) - sht.Pieces.Min(pp => pp.Xmm); sht.UsedHeightMm = sht.Pieces.Max(pp => pp.Ymm + pp.Hmm) - sht.Pieces.Min(pp => pp.Ymm);
                    result.Add(sht);
                }
                return result;
            }

            // ÇOK PLAKALI PAKETLEME (RENK BAZLI AYRILIK)
            foreach (var entry in groupsList)
            {
                // The container is used only while no sheet has been produced yet, so normally
                // just the first group packs into it and later groups get plain sheets.
                NestShape activeCont = result.Count == 0 ? container : null;
                string colorTag = entry.Item1;
                var grpPieces = entry.Item2;

                double targetW = Math.Max(10, (activeCont != null ? activeCont.WidthMm : opt.SheetW) - opt.PageShrink * 2);
                double targetH = Math.Max(10, (activeCont != null ? activeCont.HeightMm : opt.SheetH) - opt.PageShrink * 2);

                // Tüm parçalar dikdörtgense dikdörtgen-dikdörtgen kesin paketleme (MaxRects) denenir.
                bool allRect = boxMode || grpPieces.All(p => IsSimpleRect(p.Subpaths, p.WidthMm, p.HeightMm));
                // Box mode treats every part as its rectangle, so it always qualifies for MaxRects
                // as long as any container is a plain rectangle too. A non-rectangular container
                // forces the raster path, which can mark the cells outside its outline as
                // occupied.
                bool contRect = activeCont == null || IsSimpleRect(activeCont.Subpaths, activeCont.WidthMm, activeCont.HeightMm);
                if (allRect && contRect)
                {
                    var exactSheets = RunExactMaxRectsGroup(grpPieces, activeCont, targetW, targetH, colorTag, opt, preferRight, preferTop, verticalFit);
                    if (exactSheets != null && exactSheets.Count > 0)
                    {
                        result.AddRange(exactSheets);
                        continue;
                    }
                }

                double maxDim = Math.Max(targetW, targetH);
                // The cell size grows with the sheet so the long side stays at about 1100 cells,
                // and it is never below 1 mm. For 1220 x 3500 the cell is about 3.18 mm, giving a
                // grid of about 384 x 1100 cells. Gap and padding are rounded to whole cells but
                // never to zero when set: MinGap 5 becomes round(1.57) = 2 cells, and EdgePad 1
                // becomes ceil(0.31) = 1.
                double res = Math.Max(1.0, maxDim / 1100.0);
                int gapCells = opt.MinGap > 0.001 ? Math.Max(1, (int)Math.Round(opt.MinGap / res)) : 0;
                int padCells = opt.EdgePad > 0.001 ? Math.Max(1, (int)Math.Ceiling(opt.EdgePad / res)) : 0;

                var variantsMap = new Dictionary<NestShape, List<BitMask>>();
                object lockObj = new object();

                // Masks for every allowed angle are built in parallel. The shared dictionary is
                // written under a lock because Dictionary does not support concurrent writes, and
                // each worker reads only its own part.
                Parallel.ForEach(grpPieces, p =>
                {
                    var variants = new List<BitMask>();
                    foreach (int rot in GetAnglesForShape(p, opt.AngleMode))
                    {
                        var rotated = RotateSubpaths(p.Subpaths, rot, out double rw, out double rh);
                        variants.Add(RasterizeBitMask(rotated, rw, rh, res, gapCells, opt.AllowInside, boxMode, rot));
                    }
                    lock (lockObj) { variantsMap[p] = variants; }
                });

                var orderPool = new List<List<NestShape>>();
                // variantsMap[p][0] is the 0° mask, since every angle list starts with 0. The
                // extra orders are tried only for groups of up to 160 and 80 parts, unless best
                // search is on.
                orderPool.Add(grpPieces.OrderByDescending(p => variantsMap[p][0].CellCount).ThenByDescending(p => Math.Max(p.WidthMm, p.HeightMm)).ToList());
                if (opt.BestSearch || grpPieces.Count <= 160) orderPool.Add(grpPieces.OrderByDescending(p => Math.Max(p.WidthMm, p.HeightMm)).ThenByDescending(p => variantsMap[p][0].CellCount).ToList());
                if (opt.BestSearch || grpPieces.Count <= 80) orderPool.Add(grpPieces.OrderByDescending(p => p.HeightMm).ThenByDescending(p => p.WidthMm).ToList());

                List<NestedSheet> bestConfig = null; double globalBestScore = double.MaxValue;

                foreach (var order in orderPool)
                {
                    var sheets = new List<NestedSheet>();
                    var currentOrder = new List<NestShape>(order);
                    NestShape subCont = activeCont;
                    double curW = targetW, curH = targetH;

                    while (currentOrder.Count > 0 && sheets.Count < 15)
                    {
                        // The grid is at least 16 cells each way, and each row carries two spare
                        // words so shifted writes and carry reads stay inside the row.
                        int gridW = Math.Max(16, (int)Math.Ceiling(curW / res)), gridH = Math.Max(16, (int)Math.Ceiling(curH / res));
                        int gridWords = ((gridW + 63) >> 6) + 2;
                        ulong[] gridArr = new ulong[gridH * gridWords];

                        if (subCont != null)
                        {
                            // The container is rasterised with even-odd filling, and every cell it
                            // does not cover, holes included, is marked occupied, so parts can
                            // land only inside its outline.
                            var m = RasterizeBitMask(subCont.Subpaths, subCont.WidthMm, subCont.HeightMm, res, 0, true, false, 0);
                            for (int y = 0; y < gridH; y++)
                            {
                                int gR = y * gridWords;
                                for (int x = 0; x < gridW; x++) { bool exists = y < m.Height && x < m.Width && (m.Rows[y * m.BaseWords + (x >> 6)] & (1UL << (x & 63))) != 0; if (!exists) gridArr[gR + (x >> 6)] |= (1UL << (x & 63)); }
                            }
                        }

                        // The padding border is pre-filled as occupied, and the placement loops
                        // also start at padCells, so parts never reach into it.
                        if (padCells > 0)
                        {
                            for (int y = 0; y < gridH; y++)
                            {
                                int rowBase = y * gridWords;
                                if (y < padCells || y >= gridH - padCells) { for (int x = 0; x < gridW; x++) gridArr[rowBase + (x >> 6)] |= (1UL << (x & 63)); }
                                else { for (int x = 0; x < padCells; x++) gridArr[rowBase + (x >> 6)] |= (1UL << (x & 63)); for (int x = Math.Max(0, gridW - padCells); x < gridW; x++) gridArr[rowBase + (x >> 6)] |= (1UL << (x & 63)); }
                            }
                        }

                        var sht = new NestedSheet { WidthMm = curW, HeightMm = curH, IsContainer = subCont != null, ContainerShape = subCont, ColorTag = colorTag };
                        var leftover = new List<NestShape>();

                        foreach (var pc in currentOrder)
                        {
                            var variants = variantsMap[pc];
                            int bx = -1, by = -1; BitMask bm = null; int bScore = int.MaxValue;

                            foreach (var m in variants)
                            {
                                int dw = m.Width, dh = m.Height;
                                // Valid lower-left cells keep the whole mask inside the padded
                                // grid and the part's real size inside the padded sheet, since the
                                // grid's last cell can reach past the sheet edge. A variant too big
                                // for the sheet is skipped, and if every variant is skipped the
                                // part moves to the next sheet.
                                int xMin = padCells, xMax = Math.Min(gridW - padCells - dw, (int)Math.Floor((curW - m.RotW) / res) - padCells), yMin = padCells, yMax = Math.Min(gridH - padCells - dh, (int)Math.Floor((curH - m.RotH) / res) - padCells);
                                if (xMax < xMin || yMax < yMin) continue;

                                // Search steps are coarse for large masks: a 42-cell-wide mask
                                // steps 3 cells in X and a 40-cell-tall one 2 cells in Y, while
                                // small masks step 1. The slides after a hit recover most of what
                                // the coarse steps skip.
                                int xStep = Math.Max(1, Math.Min(3, dw / 14)), yStep = Math.Max(1, Math.Min(2, dh / 20));
                                bool found = false; int fx = -1, fy = -1;

                                if (verticalFit)
                                {
                                    // Vertical fit scans column by column from the origin side and
                                    // scores the far edge; columns whose far edge could not beat
                                    // the best score so far are not scanned.
                                    int xTarget = preferRight ? xMax + xMin - Math.Max(xMin, gridW - bScore) : Math.Min(xMax, bScore - dw);
                                    for (int x = xMin; x <= xTarget; x += xStep)
                                    {
                                        int cx = preferRight ? xMax + xMin - x : x;
                                        for (int y = yMin; y <= yMax; y += yStep)
                                        {
                                            if (!CollidesBitGrid(gridArr, gridWords, m, cx, y)) { fx = cx; fy = y; found = true; break; }
                                        }
                                        if (found) break;
                                    }
                                    // The found position is slid toward the origin side, then
                                    // down, one cell at a time while the mask stays free; the far
                                    // edge is the score, and it replaces the best only when smaller.
                                    if (found) { if (preferRight) { while (fx < xMax && !CollidesBitGrid(gridArr, gridWords, m, fx + 1, fy)) fx++; } else { while (fx > xMin && !CollidesBitGrid(gridArr, gridWords, m, fx - 1, fy)) fx--; } while (fy > yMin && !CollidesBitGrid(gridArr, gridWords, m, fx, fy - 1)) fy--; int score = preferRight ? gridW - fx : fx + dw; if (score < bScore) { bScore = score; bx = fx; by = fy; bm = m; } }
                                }
                                else
                                {
                                    // Flat-top scans row by row from the bottom, right to left
                                    // when the origin is on the right, and scores the top edge.
                                    // Rows that cannot beat the current best are skipped, so
                                    // across variants this picks the rotation with the lowest top
                                    // edge.
                                    int yTarget = Math.Min(yMax, bScore - dh);
                                    if (yTarget >= yMin)
                                    {
                                        for (int y = yMin; y <= yTarget; y += yStep)
                                        {
                                            if (preferRight)
                                            {
                                                for (int x = xMax; x >= xMin; x -= xStep)
                                                {
                                                    if (!CollidesBitGrid(gridArr, gridWords, m, x, y)) { fx = x; fy = y; found = true; break; }
                                                }
                                            }
                                            else
                                            {
                                                for (int x = xMin; x <= xMax; x += xStep)
                                                {
                                                    if (!CollidesBitGrid(gridArr, gridWords, m, x, y)) { fx = x; fy = y; found = true; break; }
                                                }
                                            }
                                            if (found) break;
                                        }
                                        if (found)
                                        {
                                            while (fy > yMin && !CollidesBitGrid(gridArr, gridWords, m, fx, fy - 1)) fy--;
                                            // After dropping to the lowest free row, the part is
                                            // nudged up to four cells toward the origin side to
                                            // close gaps left by the coarse X step.
                                            int slackPx = 4;
                                            if (preferRight) { while (slackPx-- > 0 && fx < xMax && !CollidesBitGrid(gridArr, gridWords, m, fx + 1, fy)) fx++; }
                                            else { while (slackPx-- > 0 && fx > xMin && !CollidesBitGrid(gridArr, gridWords, m, fx - 1, fy)) fx--; }
                                            int score = fy + dh;
                                            // When two variants reach the same top edge, the one
                                            // starting lower, that is the taller one, wins.
                                            if (score < bScore || (score == bScore && fy < by)) { bScore = score; bx = fx; by = fy; bm = m; }
                                        }
                                    }
                                }
                            }

                            if (bm != null)
                            {
                                // The dilated mask is stamped, so the next part's cover mask stays
                                // GapCells clear of this part.
                                StampBitGrid(gridArr, gridW, gridH, gridWords, bm, bx, by);
                                // Positions are the cell index times res, measured from the sheet
                                // corner including the padding cells. The size is the exact
                                // rotated millimetre size, which can be up to a cell smaller than
                                // the mask.
                                sht.Pieces.Add(new PlacedPiece { Source = pc, Xmm = bx * res, Ymm = by * res, Wmm = bm.RotW, Hmm = bm.RotH, RotDeg = bm.RotDeg, RotSubpaths = bm.RotSubpaths, CellCount = bm.CellCount });
                            }
                            else
                            {
                                leftover.Add(pc);
                            }
                        }

                        if (sht.Pieces.Count == 0) break;
                        // Top origins are built bottom-up and flipped afterwards, and the snap
                        // then pushes the pieces toward the top wall.
                        if (preferTop) { foreach (var pp in sht.Pieces) pp.Ymm = Math.Max(0, curH - (pp.Ymm + pp.Hmm)); }
                        if (opt.MinGap <= 0.001) { SnapSheetPiecesExactZeroGap(sht, opt.EdgePad, preferRight, preferTop); }
                        double totalPiecesArea = sht.Pieces.Sum(pp => pp.Wmm * pp.Hmm);
                        sht.UsagePct = Math.Min(100.0, totalPiecesArea / Math.Max(1, curW * curH) * 100.0);
                        // The used extent here is measured from the sheet origin, not from the
                        // lowest piece as in the MaxRects path.
                        sht.UsedWidthMm = sht.Pieces.Max(pp => pp.Xmm + pp.Wmm);
                        sht.UsedHeightMm = sht.Pieces.Max(pp => pp.Ymm + pp.Hmm);
                        sheets.Add(sht);

                        currentOrder = leftover; subCont = null;
                        curW = Math.Max(10, opt.SheetW - opt.PageShrink * 2); curH = Math.Max(10, opt.SheetH - opt.PageShrink * 2);
                    }

                    double lastSheetLen = sheets.Count > 0 ? sheets[sheets.Count - 1].UsedHeightMm : 0;
                    // The same strict priority as in MaxRects, with smaller weights: unplaced
                    // parts, then sheet count, then the used height of the last sheet.
                    double globalScore = (currentOrder.Count * 1e7) + (sheets.Count * 1e6) + lastSheetLen;
                    if (globalScore < globalBestScore) { globalBestScore = globalScore; bestConfig = sheets; }
                }
                if (bestConfig != null) result.AddRange(bestConfig);
            }
            return result;
        }

        // ==============================================================
        //  BÖLÜM 6 — COREL ÜZERİNE UYGULAMA VE TEXTLER
        // ==============================================================

        private static void ApplySheetsToCorel(Corel.Interop.VGCore.Application app, List<NestedSheet> sheets, double selLeftMm, double selBottomMm, NestOptions opt)
        {
            // Moves or duplicates the real shapes into the computed positions. All changes sit in
            // one command group, so a single undo reverts them, and millimetres are used
            // throughout. Sheets are laid out from the original selection's lower-left corner, one
            // after another to the right or downward with at least 50 mm between them, or one per
            // new page. A container sheet is drawn at the container's own position instead.
            // Frames, stats text and grouping are optional per sheet.
            if (app == null || sheets == null || sheets.Count == 0) return;
            var doc = app.ActiveDocument; if (doc == null) return;

            var oldUnit = doc.Unit;
            doc.BeginCommandGroup("IXBETRA 3D - Yuvalama");
            app.Optimization = true;

            try
            {
                doc.Unit = cdrUnit.cdrMillimeter;

                // Seçimdeki şekiller StaticID ile eşlenir.
                var staticMap = new Dictionary<int, Corel.Interop.VGCore.Shape>();
                // The current selection is mapped by StaticID as a fallback for pieces without a
                // live reference; a repeated ID overwrites the earlier entry.
                var curSel = doc.SelectionRange;
                if (curSel != null)
                    foreach (Corel.Interop.VGCore.Shape sh in curSel) staticMap[sh.StaticID] = sh;

                double nextX = selLeftMm, nextY = selBottomMm;
                bool verticalLayout = opt.LayoutDir.Contains("Dikey");
                // Separate pages come either from the checkbox or from a colour-split text
                // containing one of these phrases.
                bool sepPages = opt.SeparatePages || (!string.IsNullOrEmpty(opt.SplitByColor) && (opt.SplitByColor.Contains("Farklı sayfa") || opt.SplitByColor.Contains("Ayrı sayfa")));
                // groupByColor is set only by the mixed-dense colour mode; in that mode pieces are
                // grouped per colour rather than per sheet.
                bool groupByColor = !string.IsNullOrEmpty(opt.SplitByColor) && opt.SplitByColor.Contains("Karışmasız");

                for (int sIdx = 0; sIdx < sheets.Count; sIdx++)
                {
                    var currentSht = sheets[sIdx];
                    var activePage = doc.ActivePage;

                    // Each sheet after the first gets a new page, and its placement restarts at
                    // the selection origin.
                    if (sepPages && sIdx > 0) { activePage = doc.AddPages(1); activePage.Activate(); nextX = selLeftMm; nextY = selBottomMm; }
                    double drawX = currentSht.IsContainer && currentSht.ContainerShape != null ? currentSht.ContainerShape.LeftMm : nextX;
                    double drawY = currentSht.IsContainer && currentSht.ContainerShape != null ? currentSht.ContainerShape.BottomMm : nextY;

                    if (opt.DrawBorders && !currentSht.IsContainer)
                    {
                        // A thin outline frame marks each plain sheet, and any failure is ignored
                        // so placement continues; container sheets get no frame.
                        try { var bord = activePage.ActiveLayer.CreateRectangle2(drawX, drawY, currentSht.WidthMm, currentSht.HeightMm, 0, 0, 0, 0); bord.Outline.SetProperties(0.2, null, app.CreateRGBColor(225, 29, 72), null, null, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps, cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin, -9999, 0, -1, 0, 0); } catch { }
                    }

                    if (opt.WriteStatsText)
                    {
                        try {
                            string ctag = string.IsNullOrEmpty(currentSht.ColorTag) ? "" : " | Renk: " + currentSht.ColorTag;
                            string statsText = string.Format("IXBETRA 3D | Plaka {0}: {1:0}x{2:0} mm | Kullanılan: {3:0}x{4:0} mm (%{5:0.1}){6}", sIdx + 1, currentSht.WidthMm, currentSht.HeightMm, currentSht.UsedWidthMm, currentSht.UsedHeightMm, currentSht.UsagePct, ctag);
                            // The stats line is placed 25 mm below the sheet's bottom edge.
                            activePage.ActiveLayer.CreateArtisticText(drawX, drawY - 25, statsText, cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0.0f, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                        } catch { }
                    }

                    var batchDict = new Dictionary<string, Corel.Interop.VGCore.ShapeRange>();
                    Corel.Interop.VGCore.ShapeRange totalRange = app.CreateShapeRange();

                    foreach (var pt in currentSht.Pieces)
                    {
                        Corel.Interop.VGCore.Shape src = pt.Source.CorelShape;
                        // Lookup order: the live reference from loading, then the selection map,
                        // then a search of the active page by StaticID. A piece whose shape cannot
                        // be found is skipped.
                        if (src == null && !staticMap.TryGetValue(pt.Source.StaticId, out src))
                        {
                            // Referans yoksa StaticID ile etkin sayfada ara.
                            try { src = doc.ActivePage.FindShape(null, cdrShapeType.cdrNoShape, pt.Source.StaticId, true); } catch { src = null; }
                        }
                        if (src == null) continue;

                        // With KeepOriginals a duplicate is moved and the original stays where it
                        // was; otherwise the original itself is moved.
                        var clone = opt.KeepOriginals ? src.Duplicate(0, 0) : src;

                        // Sayfa-başı modda şekli hedef sayfanın katmanına taşı.
                        if (sepPages && sIdx > 0)
                        {
                            try { clone.MoveToLayer(activePage.ActiveLayer); } catch { }
                        }

                        // Dönme komutu klonun bbox merkezine göre döner. Bu yüzden önce
                        // döndür, sonra LeftX/BottomY ile konumlandır.
                        if (pt.RotDeg != 0) clone.Rotate(pt.RotDeg);

                        // LeftX and BottomY place the rotated shape's bounding box; drawX and
                        // drawY are the sheet corner, so the piece lands at its sheet-relative
                        // millimetre offset.
                        clone.LeftX = drawX + pt.Xmm;
                        clone.BottomY = drawY + pt.Ymm;

                        try {
                            totalRange.Add(clone);
                            if (groupByColor) {
                                string hx = (pt.Source.ColorHex ?? "#111827").ToUpperInvariant();
                                Corel.Interop.VGCore.ShapeRange subRng;
                                if (!batchDict.TryGetValue(hx, out subRng)) { subRng = app.CreateShapeRange(); batchDict[hx] = subRng; }
                                subRng.Add(clone);
                            }
                        } catch { }
                    }

                    if (groupByColor)
                    {
                        // Colour groups with a single shape are left ungrouped.
                        foreach (var kvp in batchDict) { if (kvp.Value.Count > 1) { try { kvp.Value.Group(); } catch { } } }
                    }
                    else if (sheets.Count > 1 && totalRange.Count > 1)
                    {
                        // Without colour batches, a sheet's shapes are grouped only when there is
                        // more than one sheet, so each sheet then moves as one object.
                        try { totalRange.Group(); } catch { }
                    }

                    if (!sepPages)
                    {
                        // The next sheet starts one sheet size plus at least 50 mm further along;
                        // in vertical layout it goes below the current sheet's bottom.
                        double plateGap = Math.Max(50, opt.SheetSpacing);
                        if (verticalLayout) nextY = drawY - (currentSht.HeightMm + plateGap); else nextX = drawX + currentSht.WidthMm + plateGap;
                    }
                }
            }
            finally
            {
                // Cleanup always restores the unit, ends the command group and refreshes, even
                // after a failure while placing.
                try { doc.Unit = oldUnit; } catch { }
                app.Optimization = false;
                doc.EndCommandGroup();
                app.Refresh();
            }
        }

        // ==============================================================
        //  BÖLÜM 7 — ARAYÜZ VE ÖNİZLEME
        // ==============================================================

        public static void OpenWindow(Corel.Interop.VGCore.Application corelApp, Action<string> statusCallback)
        {
            // Loads the selection, builds the dialog entirely in code and wires up its handlers.
            // Nothing is computed until Apply is pressed. OK writes the last computed result,
            // using the output options as they read at that moment, then calls statusCallback and
            // closes. The window is shown modeless, so this method returns right after Show.
            double selLeft = 0, selBottom = 0;
            var shapes = LoadShapesDirectFromCorel(corelApp, out selLeft, out selBottom);
            if (shapes.Count == 0) { IxbetraAlertWindow.Show("Lütfen CorelDRAW sayfasında dizilecek şekilleri seçip tekrar deneyin.", "IXBETRA 3D - Yuvalama", false); return; }

            double pageW = 1220, pageH = 3500;
            // The active page size is read in millimetres for the page-size checkbox and the unit
            // is restored; any failure keeps the 1220 x 3500 defaults.
            try { if (corelApp != null && corelApp.ActiveDocument != null) { var doc = corelApp.ActiveDocument; var u = doc.Unit; doc.Unit = cdrUnit.cdrMillimeter; pageW = Math.Round(doc.ActivePage.SizeWidth, 1); pageH = Math.Round(doc.ActivePage.SizeHeight, 1); doc.Unit = u; } } catch { }

            Brush panelBg = (SolidColorBrush)new BrushConverter().ConvertFromString("#F0F0F0");
            Brush ctlEdge = (SolidColorBrush)new BrushConverter().ConvertFromString("#C8C8C8");
            Brush textDark = (SolidColorBrush)new BrushConverter().ConvertFromString("#1F2937");

            var win = new Window { Title = "IXBETRA 3D - Yuvalama", Width = 1080, Height = 760, MinWidth = 900, MinHeight = 620, Background = panelBg, WindowStartupLocation = WindowStartupLocation.CenterScreen, FontFamily = new FontFamily("Segoe UI") };
            var root = new Grid(); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            var bodyGrid = new Grid(); bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(295) });
            Grid.SetRow(bodyGrid, 0); root.Children.Add(bodyGrid);

            var canvasBorder = new Border { Background = Brushes.White, Margin = new Thickness(8, 8, 4, 4), BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#4B5563"), BorderThickness = new Thickness(1), ClipToBounds = true };
            
            // TUVAL VE ÜSTÜNDEKİ BİLGİ KATMANI
            var canvasInner = new Grid();
            var previewCanvas = new System.Windows.Controls.Canvas { Background = Brushes.White };
            canvasInner.Children.Add(previewCanvas);
            
            var overlayStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 8), IsHitTestVisible = true };
            var txtOverlayLine1 = new TextBlock { Text = "0 x 0 mm   0 %", FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Brushes.Black, Background = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)) };
            var txtOverlayLine2 = new TextBlock { Text = "Kullanım: 0 %", FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Brushes.Black, Background = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)) };
            
            var sheetNavPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            var btnPrev = new Button { Content = "◀", Width = 26, Height = 22, Margin = new Thickness(0, 0, 4, 0) };
            var txtSheetNav = new TextBlock { Text = "Plaka 1 / 1", VerticalAlignment = VerticalAlignment.Center, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 4, 0) };
            var btnNext = new Button { Content = "▶", Width = 26, Height = 22, Margin = new Thickness(4, 0, 0, 0) };
            sheetNavPanel.Children.Add(btnPrev); sheetNavPanel.Children.Add(txtSheetNav); sheetNavPanel.Children.Add(btnNext);

            overlayStack.Children.Add(txtOverlayLine1); overlayStack.Children.Add(txtOverlayLine2); overlayStack.Children.Add(sheetNavPanel);
            canvasInner.Children.Add(overlayStack);

            var txtHelp = new TextBlock { Text = "Tekerlek: Yakınlaştır • Orta Tuş: Kaydır • Parça Sürükle: Taşı • Sağ Tık: Menü", FontSize = 10, Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#6B7280"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 8, 0), IsHitTestVisible = false };
            canvasInner.Children.Add(txtHelp);

            canvasBorder.Child = canvasInner; Grid.SetColumn(canvasBorder, 0); bodyGrid.Children.Add(canvasBorder);

            // ==========================================
            //  SAĞ PANEL (AYARLAR)
            // ==========================================
            var rightPanel = new Grid { Margin = new Thickness(4, 8, 8, 4) };
            rightPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(rightPanel, 1); bodyGrid.Children.Add(rightPanel);

            // ÜSTTEKİ GÖRÜNÜM SIFIRLAMA VE ÖN AYAR SEÇİMİ
            var presetBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var btnZoomReset = new Button { Content = "🔍", ToolTip = "Görünümü Sıfırla (Sığdır)", Width = 34, Height = 36, FontSize = 15, Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(btnZoomReset, Dock.Right);
            presetBar.Children.Add(btnZoomReset);
            var cbPreset = new System.Windows.Controls.ComboBox { Height = 36, FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center };
            cbPreset.Items.Add("Ön ayar: Standart (1220 x 3500)"); cbPreset.Items.Add("Ön ayar: Kompozit (1250 x 3200)"); cbPreset.Items.Add("Ön ayar: Pleksi (2050 x 3050)"); cbPreset.Items.Add("Ön ayar: Folyo Rulo (1220 x 5000)");
            cbPreset.SelectedIndex = 0;
            presetBar.Children.Add(cbPreset);
            Grid.SetRow(presetBar, 0); rightPanel.Children.Add(presetBar);

            var tabControl = new System.Windows.Controls.TabControl { Background = panelBg, BorderBrush = ctlEdge }; Grid.SetRow(tabControl, 1); rightPanel.Children.Add(tabControl);

            // Adds a row with a label, a text box and up/down buttons. The buttons parse the text
            // with either comma or dot as the decimal separator, add or subtract step, and write
            // back up to two decimals. Down never goes below zero, and unparsable text is left
            // alone.
            Func<StackPanel, string, string, double, TextBox> addFieldFactory = (parent, lbl, val, step) => {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                var slbl = new TextBlock { Text = lbl, FontSize = 11, Foreground = textDark, VerticalAlignment = VerticalAlignment.Center }; grid.Children.Add(slbl);
                var tb = new TextBox { Text = val, Height = 22, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
                Grid.SetColumn(tb, 1); grid.Children.Add(tb);
                var spPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                var btnUp = new Button { Content = "▲", FontSize = 7, Height = 11, Padding = new Thickness(0) }; var btnDn = new Button { Content = "▼", FontSize = 7, Height = 11, Padding = new Thickness(0) };
                btnUp.Click += (s, e) => { double cv; if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out cv)) tb.Text = (cv + step).ToString("0.##", CultureInfo.InvariantCulture); };
                btnDn.Click += (s, e) => { double cv; if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out cv)) tb.Text = Math.Max(0, cv - step).ToString("0.##", CultureInfo.InvariantCulture); };
                spPanel.Children.Add(btnUp); spPanel.Children.Add(btnDn); Grid.SetColumn(spPanel, 2); grid.Children.Add(spPanel); parent.Children.Add(grid); return tb;
            };

            // Adds a labelled combo filled with the given items and preselects index idx; the
            // chosen item text later becomes a NestOptions string field.
            Func<StackPanel, string, string[], int, System.Windows.Controls.ComboBox> addCBFactory = (parent, lbl, items, idx) => {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
                var slbl = new TextBlock { Text = lbl, FontSize = 11, Foreground = textDark, VerticalAlignment = VerticalAlignment.Center }; grid.Children.Add(slbl);
                var combo = new System.Windows.Controls.ComboBox { Height = 22, FontSize = 10.5, VerticalContentAlignment = VerticalAlignment.Center }; foreach (var it in items) combo.Items.Add(it);
                combo.SelectedIndex = idx; Grid.SetColumn(combo, 1); grid.Children.Add(combo); parent.Children.Add(grid); return combo;
            };

            var tabGen = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; var genStack = new StackPanel { Margin = new Thickness(4) }; tabGen.Content = genStack;
            tabControl.Items.Add(new TabItem { Header = "Ana", Content = tabGen });

            var gbSize = new GroupBox { Header = "Levha boyutu", FontSize = 11, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4) };
            var sizeSP = new StackPanel(); gbSize.Content = sizeSP; genStack.Children.Add(gbSize);
            TextBox tbW = addFieldFactory(sizeSP, "Levha genişliği", "1220", 10.0);
            TextBox tbH = addFieldFactory(sizeSP, "Levha yüksekliği", "3500", 10.0);
            var chkUsePage = new System.Windows.Controls.CheckBox { Content = "Etkin sayfa boyutunu kullanın", FontSize = 11, Margin = new Thickness(0, 4, 0, 4) }; sizeSP.Children.Add(chkUsePage);
            TextBox tbShrink = addFieldFactory(sizeSP, "Sayfa boyutunu küçültme", "0", 5.0);
            TextBox tbPad = addFieldFactory(sizeSP, "Kenar dolgusu", "0", 1.0);
            // Checking the box copies the page size into the width and height boxes and locks
            // them; unchecking only unlocks them and keeps the page values.
            chkUsePage.Checked += (s, e) => { tbW.Text = pageW.ToString("0.#", CultureInfo.InvariantCulture); tbH.Text = pageH.ToString("0.#", CultureInfo.InvariantCulture); tbW.IsEnabled = tbH.IsEnabled = false; };
            chkUsePage.Unchecked += (s, e) => { tbW.IsEnabled = tbH.IsEnabled = true; };

            var gbNest = new GroupBox { Header = "Yerleştirme seçenekleri", FontSize = 11, Padding = new Thickness(4) };
            var nestSP = new StackPanel(); gbNest.Content = nestSP; genStack.Children.Add(gbNest);
            TextBox tbGap = addFieldFactory(nestSP, "Minimum mesafe", "0.00", 1.0);
            var chkInside = new System.Windows.Controls.CheckBox { Content = "İçeriye izin ver", FontSize = 11, IsChecked = true, Margin = new Thickness(0, 3, 0, 4) }; nestSP.Children.Add(chkInside);
            System.Windows.Controls.ComboBox cbBest = addCBFactory(nestSP, "En iyi sonucu ara", new string[] { "Hayır", "Evet (Çoklu Strateji)" }, 0);
            TextBox tbTimer = addFieldFactory(nestSP, "Arama zamanlayıcısı, sn", "60", 10.0);
            TextBox tbCount = addFieldFactory(nestSP, "Arama sayısı", "60", 10.0);
            System.Windows.Controls.ComboBox cbColor = addCBFactory(nestSP, "Renge göre böl", new string[] { "Hayır", "Farklı sayfalarda", "Aynı sayfada", "Karışmasız aynı levhada", "Katmana göre böl" }, 0);
            System.Windows.Controls.ComboBox cbApprox = addCBFactory(nestSP, "Yaklaşım", new string[] { "Gerçek şekil (True-Shape)", "Taslak (kutular)" }, 0);
            System.Windows.Controls.ComboBox cbAngle = addCBFactory(nestSP, "Düzeltme açısı", new string[] { "Otomatik (0/90/180/270)", "180° (0/180)", "90° (0/90)", "Döndürme Yok (0°)", "Serbest (45°)" }, 0);
            System.Windows.Controls.ComboBox cbOrigin = addCBFactory(nestSP, "Başlangıç noktası", new string[] { "Sağ alt", "Sol alt", "Sağ üst", "Sol üst" }, 0);
            System.Windows.Controls.ComboBox cbFit = addCBFactory(nestSP, "Şekilleri sığdır", new string[] { "Düz Üst (Flat-Top)", "Köşe", "Dikey" }, 0);

            var tabLay = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; var layStack = new StackPanel { Margin = new Thickness(4) }; tabLay.Content = layStack;
            tabControl.Items.Add(new TabItem { Header = "Düzen", Content = tabLay });

            var gbOut = new GroupBox { Header = "Plaka Yerleşimi & Çıktı", FontSize = 11, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4) };
            var outSP = new StackPanel(); gbOut.Content = outSP; layStack.Children.Add(gbOut);
            TextBox tbSpacing = addFieldFactory(outSP, "Plaka aralığı (mm)", "150", 10.0);
            System.Windows.Controls.ComboBox cbLayoutDir = addCBFactory(outSP, "Plaka yönü", new string[] { "Yatay (Yan yana)", "Dikey (Alt alta)" }, 0);
            var chkBorders = new System.Windows.Controls.CheckBox { Content = "Plaka çerçevelerini CorelDRAW'a çiz", FontSize = 11, IsChecked = true, Margin = new Thickness(0, 4, 0, 3) }; outSP.Children.Add(chkBorders);
            var chkKeepOrig = new System.Windows.Controls.CheckBox { Content = "Orijinal şekilleri koru (Kopya oluştur)", FontSize = 11, IsChecked = false, Margin = new Thickness(0, 2, 0, 3) }; outSP.Children.Add(chkKeepOrig);
            var chkSepPages = new System.Windows.Controls.CheckBox { Content = "Her plakayı ayrı Corel sayfasına koy", FontSize = 11, IsChecked = false, Margin = new Thickness(0, 2, 0, 3) }; outSP.Children.Add(chkSepPages);
            var chkWriteStats = new System.Windows.Controls.CheckBox { Content = "Plaka altına kullanım bilgisi yaz", FontSize = 11, IsChecked = false, Margin = new Thickness(0, 2, 0, 3) }; outSP.Children.Add(chkWriteStats);

            var gbCont = new GroupBox { Header = "Kapsayıcı & Etkileşim", FontSize = 11, Padding = new Thickness(4) };
            var contSP = new StackPanel(); gbCont.Content = contSP; layStack.Children.Add(gbCont);
            var chkAutoCont = new System.Windows.Controls.CheckBox { Content = "En büyük dikdörtgeni kapsayıcı yap", FontSize = 11, IsChecked = true, Margin = new Thickness(0, 2, 0, 6) }; contSP.Children.Add(chkAutoCont);
            contSP.Children.Add(new TextBlock { Text = "İpucu: Tuvaldeki herhangi bir parçayı fareyle sürükleyerek yerini elle düzeltebilir, sağ tıklayarak kapsayıcı yapabilir, açısını kilitleyebilir veya hariç tutabilirsiniz.", FontSize = 10.5, Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#4B5563"), TextWrapping = TextWrapping.Wrap });

            // Presets fill in width and height only while the page-size option is off.
            cbPreset.SelectionChanged += (s, e) => { if (chkUsePage.IsChecked == true) return; if (cbPreset.SelectedIndex == 0) { tbW.Text = "1220"; tbH.Text = "3500"; } else if (cbPreset.SelectedIndex == 1) { tbW.Text = "1250"; tbH.Text = "3200"; } else if (cbPreset.SelectedIndex == 2) { tbW.Text = "2050"; tbH.Text = "3050"; } else if (cbPreset.SelectedIndex == 3) { tbW.Text = "1220"; tbH.Text = "5000"; } };

            var bottomBar = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
            var btnShowOrig = new Button { Content = "Orijinali göster", Width = 115, Height = 28, FontSize = 11.5 }; DockPanel.SetDock(btnShowOrig, Dock.Left); bottomBar.Children.Add(btnShowOrig);
            var rightBtnBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnApplyCalc = new Button { Content = "Uygula", Width = 90, Height = 28, FontSize = 11.5, Margin = new Thickness(0, 0, 8, 0) };
            var btnOk = new Button { Content = "TAMAM", Width = 90, Height = 28, FontSize = 11.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 0) };
            var btnCancel = new Button { Content = "İptal", Width = 90, Height = 28, FontSize = 11.5 };
            rightBtnBar.Children.Add(btnApplyCalc); rightBtnBar.Children.Add(btnOk); rightBtnBar.Children.Add(btnCancel);
            bottomBar.Children.Add(rightBtnBar);
            Grid.SetRow(bottomBar, 1); root.Children.Add(bottomBar);

            // ==========================================
            //  DURUM VE ETKİLEŞİMLER
            // ==========================================
            List<NestedSheet> currentSheets = null;
            // activeSheetIdx −1 shows every sheet side by side; any other value indexes
            // currentSheets.
            int activeSheetIdx = 0;
            bool showingOriginal = false;
            // lastScale, lastOx and lastOy record the transform of the latest draw; the drag
            // handler turns mouse movement into millimetres with lastScale.
            double zoomFactor = 1.0, panX = 0, panY = 0, lastCalcSec = 0, lastScale = 1.0, lastOx = 0, lastOy = 0;
            
            bool isPanning = false;
            System.Windows.Point panStartPt = new System.Windows.Point();
            double panStartX = 0, panStartY = 0;
            // draggingPiece is non-null only between a left press on a piece and the release; it
            // points straight into the current result, so drags edit the sheets OK will apply.
            PlacedPiece draggingPiece = null;
            System.Windows.Point dragStartPt = new System.Windows.Point();
            double dragOrigXmm = 0, dragOrigYmm = 0;

            // Reads all controls into a new NestOptions. Numbers accept comma or dot. A width or
            // height that is unparsable or 10 mm or less falls back to 1220 x 3500; other
            // unparsable numbers become zero, and negatives are clamped to zero. It touches
            // controls, so it must run on the UI thread.
            Func<NestOptions> readOptions = () => {
                double.TryParse(tbW.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double w); double.TryParse(tbH.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double h);
                double.TryParse(tbShrink.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double sh); double.TryParse(tbPad.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double pd);
                double.TryParse(tbGap.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double g); double.TryParse(tbSpacing.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double sp);
                return new NestOptions { SheetW = w > 10 ? w : 1220, SheetH = h > 10 ? h : 3500, PageShrink = Math.Max(0, sh), EdgePad = Math.Max(0, pd), MinGap = Math.Max(0, g), AllowInside = chkInside.IsChecked == true, BestSearch = cbBest.SelectedIndex == 1, SplitByColor = cbColor.SelectedItem != null ? cbColor.SelectedItem.ToString() : "Hayır", Approximation = cbApprox.SelectedItem != null ? cbApprox.SelectedItem.ToString() : "Gerçek şekil (True-Shape)", AngleMode = cbAngle.SelectedItem != null ? cbAngle.SelectedItem.ToString() : "Otomatik (0/90/180/270)", Origin = cbOrigin.SelectedItem != null ? cbOrigin.SelectedItem.ToString() : "Sağ alt", FitMode = cbFit.SelectedItem != null ? cbFit.SelectedItem.ToString() : "Düz Üst (Flat-Top)", SheetSpacing = Math.Max(0, sp), LayoutDir = cbLayoutDir.SelectedItem != null ? cbLayoutDir.SelectedItem.ToString() : "Yatay (Yan yana)", DrawBorders = chkBorders.IsChecked == true, KeepOriginals = chkKeepOrig.IsChecked == true, SeparatePages = chkSepPages.IsChecked == true, WriteStatsText = chkWriteStats.IsChecked == true, AutoContainer = chkAutoCont.IsChecked == true };
            };

            // drawCanvas is declared first and assigned below, so the context menu handlers
            // defined in between can call it.
            Action drawCanvas = null;

            // Builds the right-click menu for a shape. Toggling the container clears the flag on
            // all shapes first, so there is never more than one. Menu actions change only the
            // NestShape; the result is not recomputed until Apply is pressed again, though the
            // container and include toggles redraw the canvas.
            Action<NestShape> showShapeContextMenu = (targetShape) => {
                if (targetShape == null) return; var cm = new System.Windows.Controls.ContextMenu();
                var miC = new System.Windows.Controls.MenuItem { Header = targetShape.IsContainer ? "🗑️ Kapsayıcı Plakayı Kaldır" : "📦 Bu Şekli Kapsayıcı Plaka Yap" };
                miC.Click += (s, e) => { bool newVal = !targetShape.IsContainer; foreach (var o in shapes) o.IsContainer = false; targetShape.IsContainer = newVal; drawCanvas(); };
                cm.Items.Add(miC);
                var miP = new System.Windows.Controls.MenuItem { Header = targetShape.Process ? "🚫 Bu Şekli Dizimden Hariç Tut" : "✅ Bu Şekli Dizime Dahil Et" };
                miP.Click += (s, e) => { targetShape.Process = !targetShape.Process; drawCanvas(); };
                cm.Items.Add(miP);
                var miA = new System.Windows.Controls.MenuItem { Header = "🔄 Parça Açısı (" + targetShape.AngleOverride + ")" };
                foreach (var angOpt in new string[] { "Oto", "0", "90", "180" })
                {
                    var miSub = new System.Windows.Controls.MenuItem { Header = angOpt == "Oto" ? "Otomatik" : angOpt + "° Sabit" };
                    miSub.Click += (s, e) => { targetShape.AngleOverride = angOpt; };
                    miA.Items.Add(miSub);
                }
                cm.Items.Add(miA); cm.IsOpen = true;
            };

            // Returns a translucent brush of a #RRGGBB colour with the given alpha; any other
            // format or a parse failure gives a fixed fallback colour.
            Func<string, byte, Brush> makeTintBrush = (hex, alpha) => {
                try { if (!string.IsNullOrEmpty(hex) && hex.StartsWith("#") && hex.Length == 7) { var cObj = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, cObj.R, cObj.G, cObj.B)); } } catch { }
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 14, 165, 233));
            };

            // Redraws the whole preview from scratch. Without a result, or when showing originals,
            // it draws the selection as loaded relative to its lower-left corner, with the sheet
            // outline at that corner. Otherwise it draws one result sheet or all of them, laid out
            // as they will be applied, fitted into the canvas, then zoomed and panned. Millimetre
            // Y grows upward, so screen Y is computed downward from the top of each sheet.
            drawCanvas = () => {
                previewCanvas.Children.Clear();
                // The available drawing area, inside margins, with a 200 px floor for very small
                // windows.
                double w = Math.Max(200, canvasBorder.ActualWidth - 40), h = Math.Max(200, canvasBorder.ActualHeight - 50);

                if (showingOriginal || currentSheets == null || currentSheets.Count == 0)
                {
                    sheetNavPanel.Visibility = Visibility.Collapsed; var opt = readOptions();
                    // The view extent covers both the sheet at the origin and every shape,
                    // including any shape left of or below the selection origin.
                    double minX = Math.Min(0, shapes.Min(s => s.LeftMm - selLeft)), minY = Math.Min(0, shapes.Min(s => s.BottomMm - selBottom));
                    double maxX = Math.Max(opt.SheetW, shapes.Max(s => s.LeftMm - selLeft + s.WidthMm)), maxY = Math.Max(opt.SheetH, shapes.Max(s => s.BottomMm - selBottom + s.HeightMm));
                    double tW = Math.Max(10, maxX - minX), tH = Math.Max(10, maxY - minY);
                    double origScale = Math.Min(w / tW, h / tH); double origAppScale = origScale * zoomFactor;
                    // origOffsetY is the screen Y of millimetre 0, and points are drawn at
                    // origOffsetY − y·scale, which flips the axis; adding maxY puts the top of the
                    // extent at the upper margin.
                    double origOffsetX = (canvasBorder.ActualWidth - (tW * origAppScale)) / 2.0 + panX - (minX * origAppScale), origOffsetY = (canvasBorder.ActualHeight - (tH * origAppScale)) / 2.0 + panY + (maxY * origAppScale);
                    lastScale = origAppScale; lastOx = origOffsetX; lastOy = origOffsetY;

                    var rectSht = new System.Windows.Shapes.Rectangle { Width = opt.SheetW * origAppScale, Height = opt.SheetH * origAppScale, Stroke = (SolidColorBrush)new BrushConverter().ConvertFromString("#EF4444"), StrokeThickness = 1.0, Fill = Brushes.Transparent, IsHitTestVisible = false };
                    System.Windows.Controls.Canvas.SetLeft(rectSht, origOffsetX); System.Windows.Controls.Canvas.SetTop(rectSht, origOffsetY - (opt.SheetH * origAppScale));
                    previewCanvas.Children.Add(rectSht);

                    foreach (var s in shapes)
                    {
                        var geo = new StreamGeometry();
                        using (var ctx = geo.Open())
                        {
                            foreach (var sp in s.Subpaths)
                            {
                                if (sp.Count < 3) continue;
                                double bx = s.LeftMm - selLeft, by = s.BottomMm - selBottom;
                                ctx.BeginFigure(new System.Windows.Point(origOffsetX + (bx + sp[0].X) * origAppScale, origOffsetY - (by + sp[0].Y) * origAppScale), true, true);
                                for (int i = 1; i < sp.Count; i++) ctx.LineTo(new System.Windows.Point(origOffsetX + (bx + sp[i].X) * origAppScale, origOffsetY - (by + sp[i].Y) * origAppScale), true, false);
                            }
                        }
                        geo.Freeze(); var pathEl = new System.Windows.Shapes.Path { Data = geo, Stroke = s.IsContainer ? Brushes.Crimson : (s.Process ? Brushes.Black : Brushes.LightGray), StrokeThickness = s.IsContainer ? 1.5 : 0.9, Fill = s.IsContainer ? Brushes.Transparent : makeTintBrush(s.ColorHex, 70), Cursor = System.Windows.Input.Cursors.Hand };
                        // Shapes in the original view respond only to right-click; they cannot be
                        // dragged.
                        pathEl.MouseRightButtonDown += (sn, ev) => { ev.Handled = true; showShapeContextMenu(s); };
                        previewCanvas.Children.Add(pathEl);
                    }
                    txtOverlayLine1.Text = $"Orijinal Görünüm  |  {shapes.Count} parça"; txtOverlayLine2.Text = "Dizmek için 'Uygula' butonuna basın"; return;
                }

                // After a recompute with fewer sheets, an index past the end resets to the
                // all-sheets view for several sheets, or to the single sheet.
                if (activeSheetIdx >= currentSheets.Count) activeSheetIdx = currentSheets.Count > 1 ? -1 : 0;
                if (currentSheets.Count == 1 && activeSheetIdx < 0) activeSheetIdx = 0;
                sheetNavPanel.Visibility = currentSheets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                var layoutOpt = readOptions(); bool verticalLayout = layoutOpt.LayoutDir.Contains("Dikey");
                double spacing = Math.Max(50, layoutOpt.SheetSpacing);

                List<NestedSheet> targetSheets = new List<NestedSheet>();
                if (activeSheetIdx < 0) { targetSheets.AddRange(currentSheets); txtSheetNav.Text = $"Tümü ({currentSheets.Count} Plaka)"; }
                else { var thisSht = currentSheets[activeSheetIdx]; targetSheets.Add(thisSht); string tagText = string.IsNullOrEmpty(thisSht.ColorTag) ? "" : "  [" + thisSht.ColorTag + "]"; txtSheetNav.Text = $"Plaka {activeSheetIdx + 1} / {currentSheets.Count}{tagText}"; }

                double[] posX = new double[targetSheets.Count], posY = new double[targetSheets.Count];
                double maxUnifiedW = 0, maxUnifiedH = 0, curPosX = 0, curPosY = 0;
                for (int i = 0; i < targetSheets.Count; i++)
                {
                    var sht = targetSheets[i]; posX[i] = curPosX; posY[i] = curPosY;
                    // Sheets are placed one after another along the layout direction, with the
                    // same spacing as applying uses (at least 50 mm), and the bounding size of
                    // that row or column is fitted into the view.
                    if (verticalLayout) { maxUnifiedW = Math.Max(maxUnifiedW, sht.WidthMm); maxUnifiedH = curPosY + sht.HeightMm; curPosY += sht.HeightMm + spacing; }
                    else { maxUnifiedW = curPosX + sht.WidthMm; maxUnifiedH = Math.Max(maxUnifiedH, sht.HeightMm); curPosX += sht.WidthMm + spacing; }
                }

                double scale = Math.Min(w / Math.Max(1, maxUnifiedW), h / Math.Max(1, maxUnifiedH)); double appScale = scale * zoomFactor;
                double offsetX = (canvasBorder.ActualWidth - (maxUnifiedW * appScale)) / 2.0 + panX;
                double offsetY = (canvasBorder.ActualHeight - (maxUnifiedH * appScale)) / 2.0 + panY;
                lastScale = appScale; lastOx = offsetX; lastOy = offsetY;

                int totalPacked = 0;
                for (int sIdx = 0; sIdx < targetSheets.Count; sIdx++)
                {
                    var thisSht = targetSheets[sIdx]; totalPacked += thisSht.Pieces.Count;
                    // In horizontal layout shorter sheets are bottom-aligned with the tallest; in
                    // vertical layout each sheet sits at its running Y, with the first sheet at
                    // the top.
                    double sheetScreenLeft = offsetX + posX[sIdx] * appScale, sheetScreenTop = verticalLayout ? offsetY + posY[sIdx] * appScale : offsetY + (maxUnifiedH - thisSht.HeightMm) * appScale;

                    var rectSht = new System.Windows.Shapes.Rectangle { Width = thisSht.WidthMm * appScale, Height = thisSht.HeightMm * appScale, Stroke = (SolidColorBrush)new BrushConverter().ConvertFromString("#EF4444"), StrokeThickness = 1.2, Fill = Brushes.Transparent, IsHitTestVisible = false };
                    System.Windows.Controls.Canvas.SetLeft(rectSht, sheetScreenLeft); System.Windows.Controls.Canvas.SetTop(rectSht, sheetScreenTop); previewCanvas.Children.Add(rectSht);

                    foreach (var pt in thisSht.Pieces)
                    {
                        var geo = new StreamGeometry();
                        using (var ctx = geo.Open())
                        {
                            foreach (var sp in pt.RotSubpaths)
                            {
                                if (sp.Count < 3) continue;
                                // Piece polygons are in the rotated box's own space, so the sheet
                                // position, the piece offset and the flipped Y are added for each
                                // point.
                                ctx.BeginFigure(new System.Windows.Point(sheetScreenLeft + (pt.Xmm + sp[0].X) * appScale, sheetScreenTop + (thisSht.HeightMm - (pt.Ymm + sp[0].Y)) * appScale), true, true);
                                for (int i = 1; i < sp.Count; i++) ctx.LineTo(new System.Windows.Point(sheetScreenLeft + (pt.Xmm + sp[i].X) * appScale, sheetScreenTop + (thisSht.HeightMm - (pt.Ymm + sp[i].Y)) * appScale), true, false);
                            }
                        }
                        geo.Freeze(); var pathEl = new System.Windows.Shapes.Path { Data = geo, Stroke = Brushes.Black, StrokeThickness = 0.85, Fill = makeTintBrush(pt.Source.ColorHex, 110), Cursor = System.Windows.Input.Cursors.SizeAll };
                        // A left-click starts a drag: it stores the start point and the original
                        // position, highlights the outline and captures the mouse on the canvas so
                        // moves are received off the piece. Every redraw recreates the path
                        // elements, so the highlight lasts only until the next draw.
                        pathEl.MouseLeftButtonDown += (sn, ev) => { draggingPiece = pt; dragStartPt = ev.GetPosition(previewCanvas); dragOrigXmm = pt.Xmm; dragOrigYmm = pt.Ymm; pathEl.Stroke = Brushes.OrangeRed; pathEl.StrokeThickness = 1.5; previewCanvas.CaptureMouse(); ev.Handled = true; };
                        pathEl.MouseRightButtonDown += (sn, ev) => { ev.Handled = true; showShapeContextMenu(pt.Source); };
                        previewCanvas.Children.Add(pathEl);
                    }
                }

                // The overlay shows totals for the all-sheets view, and usage, extent and part
                // count for a single sheet, with the last computation time in both.
                if (activeSheetIdx < 0) { txtOverlayLine1.Text = $"Toplam {currentSheets.Count} Plaka (Yan Yana Görünüm)"; txtOverlayLine2.Text = $"{totalPacked} parça  |  Süre: {lastCalcSec:0.00} sn"; }
                else { var sht = targetSheets[0]; txtOverlayLine1.Text = $"{sht.UsedWidthMm:0} x {sht.UsedHeightMm:0} mm   %{sht.UsagePct:0.1}"; txtOverlayLine2.Text = $"Kullanım %{sht.UsagePct:0.1}  |  {sht.Pieces.Count} parça  |  Süre: {lastCalcSec:0.00} sn"; }
            };

            // Each wheel notch zooms by 18 %, limited to 0.25 to 15 times the fitted scale; the
            // view stays centred rather than following the mouse.
            canvasBorder.MouseWheel += (s, e) => { double multiplier = e.Delta > 0 ? 1.18 : (1.0 / 1.18); zoomFactor = Math.Max(0.25, Math.Min(15.0, zoomFactor * multiplier)); drawCanvas(); };
            // The middle button starts a pan; it records the starting point and offsets and
            // captures the mouse so the pan continues outside the border.
            canvasBorder.MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Middle) { isPanning = true; panStartPt = e.GetPosition(canvasBorder); panStartX = panX; panStartY = panY; canvasBorder.CaptureMouse(); } };
            // Dragging converts the pixel offset to millimetres with the scale of the last draw,
            // with screen Y inverted, and clamps the piece to non-negative coordinates. At 0.2
            // px/mm, a 40 px move to the right shifts the piece 200 mm.
            previewCanvas.MouseMove += (s, e) => { if (draggingPiece != null && lastScale > 0.0001) { var cp = e.GetPosition(previewCanvas); double dxMm = (cp.X - dragStartPt.X) / lastScale, dyMm = -(cp.Y - dragStartPt.Y) / lastScale; draggingPiece.Xmm = Math.Max(0, dragOrigXmm + dxMm); draggingPiece.Ymm = Math.Max(0, dragOrigYmm + dyMm); drawCanvas(); } };
            previewCanvas.MouseLeftButtonUp += (s, e) => { if (draggingPiece != null) { draggingPiece = null; previewCanvas.ReleaseMouseCapture(); drawCanvas(); } };
            canvasBorder.MouseMove += (s, e) => { if (isPanning) { var p = e.GetPosition(canvasBorder); panX = panStartX + (p.X - panStartPt.X); panY = panStartY + (p.Y - panStartPt.Y); drawCanvas(); } };
            canvasBorder.MouseUp += (s, e) => { if (isPanning && e.ChangedButton == MouseButton.Middle) { isPanning = false; canvasBorder.ReleaseMouseCapture(); } };
            btnZoomReset.Click += (s, e) => { zoomFactor = 1.0; panX = 0; panY = 0; drawCanvas(); };
            // Prev steps down as far as −1, the all-sheets view, and Next walks up to the last
            // sheet.
            btnPrev.Click += (s, e) => { if (currentSheets != null && currentSheets.Count > 1 && activeSheetIdx > -1) { activeSheetIdx -= 1; drawCanvas(); } };
            btnNext.Click += (s, e) => { if (currentSheets != null && activeSheetIdx < currentSheets.Count - 1) { activeSheetIdx += 1; drawCanvas(); } };

            // Options are read on the UI thread before Task.Run, because the worker must not touch
            // controls. The buttons stay disabled until the result is posted back through
            // Dispatcher.Invoke, which also records the timing and redraws.
            Action runNestingAsync = () => {
                var opt = readOptions();
                btnApplyCalc.IsEnabled = false; btnOk.IsEnabled = false; txtOverlayLine2.Text = "⚡ Hesaplanıyor...";
                Task.Run(() => {
                    try {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var res = RunNativeNesting(shapes, opt); sw.Stop();
                        win.Dispatcher.Invoke(() => {
                            // A result with several sheets opens in the all-sheets view.
                            currentSheets = res; activeSheetIdx = (res != null && res.Count > 1) ? -1 : 0;
                            // OK is enabled only when the run produced at least one sheet.
                            showingOriginal = false; lastCalcSec = sw.Elapsed.TotalSeconds; btnApplyCalc.IsEnabled = true; btnOk.IsEnabled = res != null && res.Count > 0;
                            drawCanvas();
                        });
                    } catch (Exception ex) { win.Dispatcher.Invoke(() => { btnApplyCalc.IsEnabled = true; txtOverlayLine2.Text = "Hata: " + ex.Message; }); }
                });
            };

            // Before any result exists, the button only forces the original view and leaves its
            // caption unchanged.
            btnShowOrig.Click += (s, e) => { if (currentSheets == null || currentSheets.Count == 0) { showingOriginal = true; drawCanvas(); return; } showingOriginal = !showingOriginal; btnShowOrig.Content = showingOriginal ? "Dizimi göster" : "Orijinali göster"; drawCanvas(); };
            btnApplyCalc.Click += (s, e) => { runNestingAsync(); };
            // OK reads the options again, so layout, border and copy settings changed after
            // computing still take effect; packing settings only take effect through Apply.
            btnOk.Click += (s, e) => { if (currentSheets == null || currentSheets.Count == 0) return; ApplySheetsToCorel(corelApp, currentSheets, selLeft, selBottom, readOptions()); if (statusCallback != null) statusCallback("✅ IXBETRA 3D - Yuvalama CorelDRAW'a uygulandı!"); win.Close(); };
            btnCancel.Click += (s, e) => { win.Close(); };
            
            // The dialog opens on the original view, and OK stays disabled until a computation
            // succeeds.
            showingOriginal = true; btnOk.IsEnabled = false;
            win.SizeChanged += (s, e) => { drawCanvas(); };
            // Drawing waits for Loaded so the canvas has its real size, and the element tree is
            // translated before the first draw.
            win.Loaded += (s, ev) => { Yerel3D.IxbetraLang.TranslateTree(win); drawCanvas(); };
            win.Content = root; win.Show();
        }
    }
}
