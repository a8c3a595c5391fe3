// Stand-in for the ACadSharp package (symbol table entries, layouts), which the registry does not serve.
// Only the members ObriZa's DXF export and import use.
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Tables
{
    public abstract class TableEntry
    {
        protected TableEntry(string name) => Name = name;
        public string Name { get; }
    }

    public class Layer : TableEntry
    {
        public Layer(string name) : base(name) { }
        public Color Color { get; set; } = new(7);
    }

    public class LineType : TableEntry
    {
        public LineType(string name) : base(name) { }
        public static LineType Continuous { get; } = new("Continuous");
        internal List<Segment> Segments { get; } = new();
        public void AddSegment(Segment segment) => Segments.Add(segment);

        /// <summary>One element of the pattern: a dash (length > 0), a gap (length < 0), or a text/shape.</summary>
        public class Segment
        {
            public double Length { get; set; }
            public double Scale { get; set; } = 1;
            public XY Offset { get; set; }
            public LinetypeShapeFlags Shapeflag { get; set; }
            public int ShapeNumber { get; set; }
            public TextStyle Style { get; set; }
            public string Text { get; set; }
        }
    }

    /// <summary>DXF group 74 of a line type element.</summary>
    [Flags]
    public enum LinetypeShapeFlags : short
    {
        Text = 2,
    }

    public class TextStyle : TableEntry
    {
        public TextStyle(string name) : base(name) { }
        public string Filename { get; set; }
        public FontFlags TrueType { get; set; }
    }

    /// <summary>TrueType font flags as the ACAD extended data of a style stores them.</summary>
    [Flags]
    public enum FontFlags
    {
        Bold = 0x2000000,
    }

    public class BlockRecord : TableEntry
    {
        public BlockRecord(string name) : base(name) { }
        public CadObjectCollection<Entity> Entities { get; } = new();
        public UnitsType Units { get; set; }
    }

    public class VPort : TableEntry
    {
        public VPort(string name) : base(name) { }
        public XY Center { get; set; }
        public double ViewHeight { get; set; } = 10;
        public double AspectRatio { get; set; } = 1;
    }
}

namespace ACadSharp.Objects
{
    public class Layout
    {
        public Layout(string name) => Name = name;
        internal string Name { get; }
        public BlockRecord AssociatedBlock { get; internal set; }
        public string PaperSize { get; set; } = "";
        public string SystemPrinterName { get; set; } = "none_device";
        public string StyleSheet { get; set; } = "";
        public double PaperWidth { get; set; } = 210;
        public double PaperHeight { get; set; } = 297;
        public PlotRotation PaperRotation { get; set; }
        public PlotPaperUnits PaperUnits { get; set; }
        public XY MinLimits { get; set; }
        public XY MaxLimits { get; set; } = new(420, 297);
    }

    /// <summary>DXF group 73 of the plot settings.</summary>
    public enum PlotRotation : short
    {
        Degrees90 = 1,
    }

    /// <summary>DXF group 72 of the plot settings (0 inches).</summary>
    public enum PlotPaperUnits : short
    {
        Millimeters = 1,
    }
}
