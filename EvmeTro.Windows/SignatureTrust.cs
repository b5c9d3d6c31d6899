using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace EvmeTro.Windows;

/// <summary>The process ids at the two ends of a named pipe.</summary>
public static class PipeIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out int processId);
}

/// <summary>The pinned signing certificate of EvmeTro.exe; empty in this unsigned development build, so the check is skipped.</summary>
public static class AppSignatureTrust
{
    public const string ExpectedThumbprint = "";
}

/// <summary>Authenticode checks: WinVerifyTrust accepts the file's embedded signature, and its signer is the expected one.</summary>
public static class SignatureTrust
{
    /// <summary>The signature is valid and the signer certificate has this thumbprint; throws CryptographicException otherwise.</summary>
    public static void Verify(string path, string thumbprint)
    {
        if (!string.Equals(Signer(path).Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The file is not signed with the expected certificate.");
    }

    /// <summary>The organisation (O=) of the signer of a validly signed file; throws CryptographicException when the signature is not valid.</summary>
    public static string Organization(string path)
    {
        using var certificate = Signer(path);
        return certificate.SubjectName.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue() ?? "";
    }

    static X509Certificate2 Signer(string path)
    {
        var full = Path.GetFullPath(path);
        var file = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = full };
        var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = NoUi, UnionChoice = ChoiceFile, StateAction = StateVerify };
        var action = GenericVerifyV2;
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            data.File = filePointer;
            var result = WinVerifyTrust(-1, ref action, ref data);
            data.StateAction = StateClose;
            WinVerifyTrust(-1, ref action, ref data);
            if (result != 0) throw new CryptographicException($"The Authenticode signature of {Path.GetFileName(full)} is not valid (0x{result:X8}).");
        }
        finally
        {
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
        using var embedded = X509Certificate.CreateFromSignedFile(full);
        return X509CertificateLoader.LoadCertificate(embedded.GetRawCertData());
    }

    const int NoUi = 2, ChoiceFile = 1, StateVerify = 1, StateClose = 2;
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TrustFile { public int Size; public string Path; public nint Handle; public nint KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size; public nint PolicyCallbackData; public nint SipClientData; public int UiChoice; public int RevocationChecks;
        public int UnionChoice; public nint File; public int StateAction; public nint StateData; public nint UrlReference;
        public int ProviderFlags; public int UiContext; public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
}
