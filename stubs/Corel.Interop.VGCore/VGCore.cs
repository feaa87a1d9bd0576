/*
 * STAND-IN for the CorelDRAW interop assembly. CorelDRAW is the host program and cannot be had
 * here, so this assembly carries the same assembly and namespace name with only the types,
 * members and enum values that PanelControl.cs and IxbetraNativeNesting.cs use. Its behaviour is
 * plain: properties keep what is set (units are not converted), a document holds pages, a page
 * holds layers of shapes, and the document has a selection. Export, view and refresh calls do
 * nothing, and an import places an empty bitmap shape without reading the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Corel.Interop.VGCore
{
    public enum cdrShapeType { cdrNoShape, cdrRectangleShape, cdrEllipseShape, cdrCurveShape, cdrGroupShape, cdrBitmapShape }
    public enum cdrUnit { cdrInch = 1, cdrMillimeter }
    // The unnamed zero values stand for "no fill" and "line segment".
    public enum cdrFillType { cdrUniformFill = 1 }
    public enum cdrOutlineType { cdrNoOutline }
    public enum cdrSegmentType { cdrCurveSegment = 1 }
    public enum cdrSegmentOffsetType { cdrParamSegmentOffset }
    public enum cdrTriState { cdrUndefined }
    public enum cdrOutlineLineCaps { cdrOutlineUndefinedLineCaps }
    public enum cdrOutlineLineJoin { cdrOutlineUndefinedLineJoin }
    public enum cdrFilter { cdrPNG, cdrSVG }
    public enum cdrExportRange { cdrSelection }
    public enum cdrAntiAliasingType { cdrNormalAntiAliasing }
    public enum cdrImageType { cdrRGBColorImage }
    public enum cdrTextLanguage { cdrLanguageNone }
    public enum cdrTextCharSet { cdrCharSetMixed }
    public enum cdrFontLine { cdrMixedFontLine }
    public enum cdrAlignment { cdrMixedAlignment }

    /// <summary>The collections of the host are indexed from 1.</summary>
    public class OneBasedList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index - 1];
        public void Add(T item) { Items.Add(item); }
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Application
    {
        public Document ActiveDocument { get; set; }
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        public void Refresh() { }
        public Color CreateRGBColor(int red, int green, int blue) => new Color { RGBRed = red, RGBGreen = green, RGBBlue = blue };
        /// <summary>
        /// The colour string is ignored and black (all channels 0) comes back, whereas CorelDRAW's
        /// CreateColor reads the colour from that string.
        /// </summary>
        public Color CreateColor(string colorString = null) => new Color();
        public ShapeRange CreateShapeRange() => new ShapeRange();
        public StructExportOptions CreateStructExportOptions() => new StructExportOptions();
        public StructImportOptions CreateStructImportOptions() => new StructImportOptions();
    }

    public class Document
    {
        internal readonly List<Shape> Selected = new List<Shape>();

        /// <summary>A new document has one page with one layer, and that page is active.</summary>
        public Document() { ActivePage = AddPages(1); }

        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;
        public Page ActivePage { get; internal set; }
        public Layer ActiveLayer => ActivePage.ActiveLayer;
        public Window ActiveWindow { get; } = new Window();
        public ShapeRange SelectionRange => new ShapeRange(Selected);
        public Shape ActiveShape => Selected.LastOrDefault();

        /// <summary>The selection as a group-like shape that lies on no layer.</summary>
        public Shape Selection()
        {
            var sel = new Shape(cdrShapeType.cdrGroupShape);
            foreach (var s in Selected) sel.Shapes.Add(s);
            return sel;
        }

        public Page AddPages(int numberOfPages)
        {
            Page last = null;
            for (int i = 0; i < numberOfPages; i++) last = new Page(this);
            return last;
        }

        /// <summary>
        /// Begin and end record nothing here; in CorelDRAW, the changes made between them form one
        /// command that is undone in a single step.
        /// </summary>
        public void BeginCommandGroup(string name = "") { }
        public void EndCommandGroup() { }
        public void Export(string fileName, cdrFilter filter, cdrExportRange range) { }
        public ExportFilter ExportEx(string fileName, cdrFilter filter, cdrExportRange range, StructExportOptions options, object paletteOptions) => new ExportFilter();
    }

    public class Page
    {
        internal readonly Document Document;

        internal Page(Document document)
        {
            Document = document;
            ActiveLayer = new Layer(this) { Name = "Layer 1" };
        }

        public Layer ActiveLayer { get; }
        public double LeftX { get; set; }
        public double BottomY { get; set; }
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }

        /// <summary>
        /// Only the active layer's shapes are listed, whereas CorelDRAW's Page.Shapes gathers the
        /// shapes of every layer on the page.
        /// </summary>
        public Shapes Shapes
        {
            get
            {
                var all = new Shapes();
                foreach (var s in ActiveLayer.Items) all.Add(s);
                return all;
            }
        }

        public void Activate() { Document.ActivePage = this; }

        /// <summary>Finds a shape of this page by StaticID; recursive also looks inside groups.</summary>
        public Shape FindShape(string name = null, cdrShapeType type = cdrShapeType.cdrNoShape, int staticID = 0, bool recursive = false)
        {
            // The name argument is ignored and only StaticID decides a match, with type too when
            // one is given, whereas CorelDRAW also finds shapes by name. IDs here start at 1, so a
            // search by name alone finds nothing.
            var pending = new List<Shape>(ActiveLayer.Items);
            for (int i = 0; i < pending.Count; i++)
            {
                var s = pending[i];
                if (s.StaticID == staticID && (type == cdrShapeType.cdrNoShape || s.Type == type)) return s;
                if (recursive) pending.AddRange(s.Shapes);
            }
            return null;
        }
    }

    public class Layer
    {
        internal readonly Page Page;
        internal readonly List<Shape> Items = new List<Shape>();

        internal Layer(Page page) { Page = page; }

        public string Name { get; set; }

        public Shape CreateRectangle2(double x, double y, double width, double height, double radiusUL = 0, double radiusUR = 0, double radiusLR = 0, double radiusLL = 0)
        {
            return Place(new Shape(cdrShapeType.cdrRectangleShape) { LeftX = x, BottomY = y, SizeWidth = width, SizeHeight = height });
        }

        /// <summary>
        /// Text, font, size and style are all dropped, and the new shape has type cdrNoShape and no
        /// size, while CorelDRAW creates a text shape sized to its text.
        /// </summary>
        public Shape CreateArtisticText(double left, double bottom, string text, cdrTextLanguage languageID, cdrTextCharSet charSet, string font, float size, cdrTriState bold, cdrTriState italic, cdrFontLine underline, cdrAlignment alignment)
        {
            return Place(new Shape(cdrShapeType.cdrNoShape) { LeftX = left, BottomY = bottom });
        }

        public ImportFilter ImportEx(string fileName, cdrFilter filter, StructImportOptions options)
        {
            Place(new Shape(cdrShapeType.cdrBitmapShape) { SizeWidth = 1, SizeHeight = 1 }).CreateSelection();
            return new ImportFilter();
        }

        internal Shape Place(Shape shape)
        {
            shape.Layer = this;
            Items.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        private static int _lastStaticId;

        internal Shape(cdrShapeType type)
        {
            Type = type;
            StaticID = Interlocked.Increment(ref _lastStaticId);
        }

        public int StaticID { get; }
        public cdrShapeType Type { get; }
        public Layer Layer { get; internal set; }
        public double LeftX { get; set; }
        public double BottomY { get; set; }
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }
        public double TopY { get => BottomY + SizeHeight; set => BottomY = value - SizeHeight; }
        public double RotationAngle { get; set; }
        public Fill Fill { get; } = new Fill();
        public Outline Outline { get; } = new Outline();
        public Shapes Shapes { get; } = new Shapes();
        public Curve Curve { get; set; }
        public Curve DisplayCurve => Curve;
        public Bitmap Bitmap { get; set; }

        private Document Document => Layer?.Page.Document;

        public void CreateSelection()
        {
            if (Document == null) return;
            Document.Selected.Clear();
            Document.Selected.Add(this);
        }

        public void Delete()
        {
            Document?.Selected.Remove(this);
            Layer?.Items.Remove(this);
        }

        /// <summary>A copy with a new StaticID, moved by the offset and placed on the same layer.</summary>
        public Shape Duplicate(double offsetX = 0, double offsetY = 0)
        {
            var copy = Copy(offsetX, offsetY);
            return Layer != null ? Layer.Place(copy) : copy;
        }

        private Shape Copy(double offsetX, double offsetY)
        {
            // The copy shares the original's Curve and Bitmap objects, whereas a CorelDRAW
            // duplicate has a curve of its own.
            var copy = new Shape(Type) { LeftX = LeftX + offsetX, BottomY = BottomY + offsetY, SizeWidth = SizeWidth, SizeHeight = SizeHeight, RotationAngle = RotationAngle, Curve = Curve, Bitmap = Bitmap, Layer = Layer };
            copy.Fill.Type = Fill.Type;
            copy.Fill.UniformColor = Fill.UniformColor;
            copy.Outline.Color = Outline.Color;
            foreach (var child in Shapes) copy.Shapes.Add(child.Copy(offsetX, offsetY));
            return copy;
        }

        /// <summary>
        /// Does nothing, so Type is unchanged and Curve stays null unless it was set, whereas
        /// CorelDRAW turns the shape into a curve shape with a path.
        /// </summary>
        public void ConvertToCurves() { }

        public void OrderToBack()
        {
            if (Layer == null) return;
            Layer.Items.Remove(this);
            Layer.Items.Insert(0, this);
        }

        public void OrderBackOf(Shape other)
        {
            if (Layer == null || other == this) return;
            Layer.Items.Remove(this);
            int at = Layer.Items.IndexOf(other);
            Layer.Items.Insert(Math.Max(0, at), this);
        }

        public void SetSize(double width = 0, double height = 0)
        {
            SizeWidth = width;
            SizeHeight = height;
        }

        /// <summary>A quarter turn swaps the box's width and height.</summary>
        public void Rotate(double angle)
        {
            // The lower-left corner stays put and other angles leave the size as it is. CorelDRAW
            // instead turns the shape about its rotation centre, and any angle that is not a
            // multiple of 90° widens its bounding box.
            RotationAngle += angle;
            if (Math.Abs(angle % 180) == 90)
            {
                double w = SizeWidth;
                SizeWidth = SizeHeight;
                SizeHeight = w;
            }
        }

        public void MoveToLayer(Layer layer)
        {
            Layer?.Items.Remove(this);
            layer.Place(this);
        }
    }

    public class Shapes : OneBasedList<Shape>
    {
        public ShapeRange All() => new ShapeRange(Items);
    }

    public class ShapeRange : OneBasedList<Shape>
    {
        public ShapeRange() { }
        internal ShapeRange(IEnumerable<Shape> shapes) { Items.AddRange(shapes); }

        public double LeftX => Count == 0 ? 0 : Items.Min(s => s.LeftX);
        public double BottomY => Count == 0 ? 0 : Items.Min(s => s.BottomY);

        public ShapeRange Duplicate() => new ShapeRange(Items.Select(s => s.Duplicate()).ToList());
        public void ConvertToCurves() { foreach (var s in Items) s.ConvertToCurves(); }
        public void Delete() { foreach (var s in Items.ToList()) s.Delete(); }

        public void CreateSelection()
        {
            var doc = Items.Select(s => s.Layer?.Page.Document).FirstOrDefault(d => d != null);
            if (doc == null) return;
            doc.Selected.Clear();
            doc.Selected.AddRange(Items);
        }

        /// <summary>Takes the shapes off their layers into one group placed on the first one's layer.</summary>
        public Shape Group()
        {
            if (Count == 0) return null;
            var layer = Items[0].Layer;
            var group = new Shape(cdrShapeType.cdrGroupShape)
            {
                LeftX = LeftX,
                BottomY = BottomY,
                SizeWidth = Items.Max(s => s.LeftX + s.SizeWidth) - LeftX,
                SizeHeight = Items.Max(s => s.BottomY + s.SizeHeight) - BottomY
            };
            foreach (var s in Items)
            {
                s.Delete();
                group.Shapes.Add(s);
            }
            return layer != null ? layer.Place(group) : group;
        }
    }

    public class Curve
    {
        public SubPaths SubPaths { get; } = new SubPaths();
    }

    public class SubPaths : OneBasedList<SubPath> { }

    public class SubPath
    {
        public Segments Segments { get; } = new Segments();
    }

    public class Segments : OneBasedList<Segment> { }

    public class Node
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
    }

    public class Segment
    {
        public Node StartNode { get; set; }
        public Node EndNode { get; set; }
        public cdrSegmentType Type { get; set; }
        public double StartingControlPointX { get; set; }
        public double StartingControlPointY { get; set; }
        public double EndingControlPointX { get; set; }
        public double EndingControlPointY { get; set; }

        /// <summary>The point at parameter t (0..1): a cubic Bézier for curve segments, else the straight line.</summary>
        public void GetPointPositionAt(out double x, out double y, double offset = 1, cdrSegmentOffsetType offsetType = cdrSegmentOffsetType.cdrParamSegmentOffset)
        {
            double t = offset, mt = 1 - t;
            if (Type == cdrSegmentType.cdrCurveSegment)
            {
                x = mt * mt * mt * StartNode.PositionX + 3 * mt * mt * t * StartingControlPointX + 3 * mt * t * t * EndingControlPointX + t * t * t * EndNode.PositionX;
                y = mt * mt * mt * StartNode.PositionY + 3 * mt * mt * t * StartingControlPointY + 3 * mt * t * t * EndingControlPointY + t * t * t * EndNode.PositionY;
            }
            else
            {
                x = mt * StartNode.PositionX + t * EndNode.PositionX;
                y = mt * StartNode.PositionY + t * EndNode.PositionY;
            }
        }
    }

    /// <summary>Colours are held as RGB, so converting to RGB changes nothing.</summary>
    public class Color
    {
        public int RGBRed { get; set; }
        public int RGBGreen { get; set; }
        public int RGBBlue { get; set; }

        public void CopyAssign(Color source)
        {
            RGBRed = source.RGBRed;
            RGBGreen = source.RGBGreen;
            RGBBlue = source.RGBBlue;
        }

        public void ConvertToRGB() { }
    }

    public class Fill
    {
        public cdrFillType Type { get; set; }
        public Color UniformColor { get; set; }
    }

    public class Outline
    {
        public cdrOutlineType Type { get; set; }
        public Color Color { get; set; }

        /// <summary>
        /// Only the colour is kept; width, style, arrows, caps, joins and the other arguments are
        /// ignored, whereas CorelDRAW applies each one that is given.
        /// </summary>
        public void SetProperties(double width = -1, object style = null, Color color = null, object startArrow = null, object endArrow = null,
            cdrTriState behindFill = cdrTriState.cdrUndefined, cdrTriState scaleWithShape = cdrTriState.cdrUndefined,
            cdrOutlineLineCaps lineCaps = cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps, cdrOutlineLineJoin lineJoin = cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin,
            double nibAngle = -9999, int nibStretch = 0, double dashDotLength = -1, double penWidth = 0, double miterLimit = 0)
        {
            if (color != null) Color = color;
        }
    }

    public class Bitmap
    {
        public int SizeWidth { get; set; }
        public int SizeHeight { get; set; }
    }

    public class StructExportOptions
    {
        public cdrAntiAliasingType AntiAliasingType { get; set; }
        public cdrImageType ImageType { get; set; }
        public bool Overwrite { get; set; }
        public bool Transparent { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public bool MaintainAspect { get; set; }
    }

    public class StructImportOptions
    {
        public bool MaintainLayers { get; set; }
    }

    public class ExportFilter { public void Finish() { } }
    public class ImportFilter { public void Finish() { } }

    public class Window
    {
        public View ActiveView { get; } = new View();
        public void Refresh() { }
    }

    public class View { public void ToFitSelection() { } }
}
