// Stand-in for the NuGet package XSystem.Security.Cryptography, which the registry does not
// serve. Only SHA256Managed.ComputeHash(byte[]), handed on to the framework's SHA-256.
namespace XSystem.Security.Cryptography;

public class SHA256Managed : IDisposable
{
    private readonly System.Security.Cryptography.SHA256 _sha = System.Security.Cryptography.SHA256.Create();

    public byte[] ComputeHash(byte[] buffer) => _sha.ComputeHash(buffer);

    public void Dispose() => _sha.Dispose();
}
