// Stand-in for the ACadSharp package (ACadSharp.IO.DwgWriter), which the registry does not serve.
// The binary DWG format would outgrow everything ObriZa asks of it: this stand-in writes no DWG and
// says so, in Dutch and English. DXF export (DxfWriter) is complete.
namespace ACadSharp.IO
{
    public class DwgWriter : IDisposable
    {
        public DwgWriter(string path, CadDocument doc) { }

        public void Write() => throw new NotSupportedException(
            "DWG-export wordt niet ondersteund; kies DXF. / DWG export is not supported; choose DXF.");

        public void Dispose() { }
    }
}
