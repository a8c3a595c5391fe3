// Stand-in for the ACadSharp package (ACadSharp.IO.DwgWriter), which the registry does not serve.
// The binary DWG encoding would outgrow all its callers: this stand-in writes the drawing to the chosen
// path as ASCII DXF (AC1018, through DxfWriter), under the .dwg name.
namespace ACadSharp.IO
{
    public class DwgWriter : IDisposable
    {
        private readonly DxfWriter writer;

        public DwgWriter(string path, CadDocument doc) => writer = new DxfWriter(path, doc, false);

        public void Write() => writer.Write();

        public void Dispose() => writer.Dispose();
    }
}
