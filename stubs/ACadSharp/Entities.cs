// Stand-in for the ACadSharp package (ACadSharp.Entities), which the registry does not serve.
// Only the entities and members ObriZa's DXF export uses, plus the property names the DXF import
// looks up by reflection (Position of texts and polyline vertices, Location of points).
// Angles of arcs, inserts and texts are in radians.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public Layer Layer { get; set; }
        public Color Color { get; set; } = Color.ByLayer;
        public LineType LineType { get; set; }
        public LineweightType LineWeight { get; set; } = LineweightType.ByLayer;
        public double LinetypeScale { get; set; } = 1;
    }

    public class Line : Entity
    {
        public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    public class Circle : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
    }

    public class Arc : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    public class LwPolyline : Entity
    {
        public List<Vertex> Vertices { get; } = new();
        public bool IsClosed { get; set; }
        public double ConstantWidth { get; set; }

        public class Vertex
        {
            public Vertex(XY location) => Location = location;
            public XY Location { get; set; }
            public XY Position => Location;
        }
    }

    /// <summary>DXF group 71 of MTEXT.</summary>
    public enum AttachmentPointType : short
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3,
        MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomCenter = 8, BottomRight = 9,
    }

    public class MText : Entity
    {
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public XYZ Position => InsertPoint;
        public double Height { get; set; }
        public TextStyle Style { get; set; }
        public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
        public double Rotation { get; set; }
        public double RectangleWidth { get; set; }
    }

    /// <summary>Single-line TEXT; only read from files.</summary>
    public class TextEntity : Entity
    {
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public XYZ Position => InsertPoint;
        public XYZ AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
    }

    /// <summary>An ATTRIB of an insert; nothing here creates them.</summary>
    public class AttributeEntity : TextEntity
    {
        internal AttributeEntity() { }
    }

    public class Insert : Entity
    {
        public Insert(BlockRecord block) => Block = block;
        public BlockRecord Block { get; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public double Rotation { get; set; }
        public CadObjectCollection<AttributeEntity> Attributes { get; } = new();
    }

    public class Solid : Entity
    {
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
    }

    public class Viewport : Entity
    {
        public int Id { get; set; }
        public XYZ Center { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public XY ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public XYZ ViewDirection { get; set; } = XYZ.AxisZ;
    }

    /// <summary>POINT; only read from files.</summary>
    public class Point : Entity
    {
        public XYZ Location { get; set; }
    }

    /// <summary>The old heavy POLYLINE; only recognised by type, neither read nor written.</summary>
    public class Polyline : Entity
    {
        internal Polyline() { }
    }
}
