// Stand-in for the ACadSharp package (CadDocument, its tables and collections, Color, line weights),
// which the registry does not serve. Only the members ObriZa's DXF export and import use.
using System.Collections;
using ACadSharp.Header;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp
{
    public class CadDocument
    {
        public CadHeader Header { get; } = new();
        public Table<Layer> Layers { get; } = new();
        public Table<LineType> LineTypes { get; } = new();
        public Table<TextStyle> TextStyles { get; } = new();
        public Table<BlockRecord> BlockRecords { get; } = new();
        public Table<VPort> VPorts { get; } = new();
        public CadObjectCollection<Layout> Layouts { get; } = new();
        public BlockRecord ModelSpace { get; }
        public BlockRecord PaperSpace { get; }
        /// <summary>The model space entities.</summary>
        public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

        public CadDocument()
        {
            Layers.Add(new Layer("0"));
            LineTypes.Add(new LineType("ByBlock"));
            LineTypes.Add(new LineType("ByLayer"));
            LineTypes.Add(LineType.Continuous);
            TextStyles.Add(new TextStyle("Standard") { Filename = "txt" });
            VPorts.Add(new VPort("*Active"));
            ModelSpace = new BlockRecord("*Model_Space");
            PaperSpace = new BlockRecord("*Paper_Space");
            BlockRecords.Add(ModelSpace);
            BlockRecords.Add(PaperSpace);
            Layouts.Add(new Layout("Model") { AssociatedBlock = ModelSpace });
            // The first paper layout takes the active paper space, every further one a block of its own.
            Layouts.Added = layout =>
            {
                var block = Layouts.Any(l => l.AssociatedBlock == PaperSpace)
                    ? new BlockRecord("*Paper_Space" + (BlockRecords.Count(b => b.Name.StartsWith("*Paper_Space")) - 1)) : PaperSpace;
                if (block != PaperSpace) BlockRecords.Add(block);
                layout.AssociatedBlock = block;
            };
        }
    }

    /// <summary>A symbol table: entries by name, names compared without case as in CAD programs.</summary>
    public class Table<T> : IEnumerable<T> where T : TableEntry
    {
        private readonly List<T> entries = new();

        public T this[string name] => entries.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"'{name}' is not in the {typeof(T).Name} table.");

        public void Add(T entry)
        {
            if (entries.Any(e => e.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"{typeof(T).Name} '{entry.Name}' already exists.");
            entries.Add(entry);
        }

        internal bool Contains(string name) => entries.Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<T> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CadObjectCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new();
        internal Action<T> Added;

        public void Add(T item)
        {
            items.Add(item);
            Added?.Invoke(item);
        }

        public bool Remove(T item) => items.Remove(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An AutoCAD colour index (0 by block, 256 by layer) or a true colour given as red, green, blue.
    /// </summary>
    public readonly struct Color
    {
        private const int TrueColorFlag = 0x1000000;
        private readonly int value;

        public Color(short index) => value = index;
        public Color(byte r, byte g, byte b) => value = TrueColorFlag | r << 16 | g << 8 | b;

        public static Color ByBlock => new(0);
        internal static Color ByLayer => new(256);
        internal bool IsTrueColor => (value & TrueColorFlag) != 0;
        internal short Index => IsTrueColor ? (short)7 : (short)value;
        internal int Rgb => value & 0xFFFFFF;
        internal static Color FromRgb(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>Line weights in hundredths of a millimetre, with the DXF codes for by layer/by block/default.</summary>
    public enum LineweightType : short
    {
        Default = -3,
        ByLayer = -1,
        W0 = 0,
        W30 = 30,
    }
}

namespace ACadSharp.Header
{
    public class CadHeader
    {
        public CSMath.XYZ ModelSpaceExtMin { get; set; } = new(1e20, 1e20, 1e20);
        public CSMath.XYZ ModelSpaceExtMax { get; set; } = new(-1e20, -1e20, -1e20);
        public Types.Units.UnitsType InsUnits { get; set; }
        public bool DisplayLineWeight { get; set; }
        public bool FillMode { get; set; } = true;
    }
}

namespace ACadSharp.Types.Units
{
    /// <summary>Drawing units with their $INSUNITS codes.</summary>
    public enum UnitsType : short
    {
        Millimeters = 4,
        Meters = 6,
    }
}
