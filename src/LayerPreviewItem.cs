namespace ObriZa
{
    /// <summary>
    /// One row of the DXF import preview: a layer of the file with its entity counts.
    /// </summary>
    public class LayerPreviewItem
    {
        public string Name { get; init; }
        public bool Selected { get; set; }
        public int Lines { get; set; }
        public int Polylines { get; set; }
        public int Circles { get; set; }
        public int Arcs { get; set; }
        public int Points { get; set; }
        public int Texts { get; set; }
        public int Inserts { get; set; }
        public int Total { get; set; }
    }
}
