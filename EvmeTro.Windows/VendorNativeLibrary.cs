using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EvmeTro.Windows;

/// <summary>
/// A GPU vendor's driver library, loaded only from the Windows system folder and only when its
/// signature is valid and names the vendor. The file stays open for reading until disposal, so it
/// cannot be replaced while it is in use.
/// </summary>
public sealed class VendorNativeLibrary : IDisposable
{
    readonly FileStream _file;
    readonly nint _handle;

    public VendorNativeLibrary(string fileName, string signer)
    {
        var path = Path.Combine(Environment.SystemDirectory, Path.GetFileName(fileName));
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!SignatureTrust.Organization(path).Contains(signer, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException($"{fileName} is not signed by {signer}. It was not loaded.");
            _handle = NativeLibrary.Load(path);
        }
        catch { _file.Dispose(); throw; }
    }

    /// <summary>The export as a delegate; a missing export throws EntryPointNotFoundException.</summary>
    public T Function<T>(string exportName) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_handle, exportName));

    public void Dispose()
    {
        NativeLibrary.Free(_handle);
        _file.Dispose();
    }
}
