/*
 * Finds, checks and launches the GPU vendor's graphics control application. Find tries fixed
 * install folders under both Program Files roots, then the App Paths registry entry for each known
 * executable name, first in the machine hive and then in the user hive. Verify accepts a file only
 * if its name is on the vendor's list, its embedded signature passes SignatureTrust, and its
 * certificate's organization is one the vendor uses. Open holds the file open, verifies it and
 * starts it from its own folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public static class GpuTuningTools
{
    /// <summary>
    /// Unknown vendors get an empty array, so Verify rejects every file name for them and Find
    /// skips the registry search.
    /// </summary>
    public static string[] ExecutableNames(GpuVendor vendor) => vendor switch
    {
        GpuVendor.Amd => ["RadeonSoftware.exe"],
        GpuVendor.Nvidia => ["NVIDIA App.exe"],
        GpuVendor.Intel => ["IntelGraphicsSoftware.exe", "ArcControl.exe"],
        _ => []
    };

    public static string? Find(GpuVendor vendor)
    {
        var locations = vendor switch
        {
            GpuVendor.Amd => new[] { "AMD/CNext/CNext/RadeonSoftware.exe" },
            GpuVendor.Nvidia => new[] { "NVIDIA Corporation/NVIDIA App/CEF/NVIDIA App.exe" },
            GpuVendor.Intel => new[] { "Intel/Intel Graphics Software/IntelGraphicsSoftware.exe", "Intel/IGS/IntelGraphicsSoftware.exe", "Intel/Intel Arc Control/ArcControl.exe" },
            _ => Array.Empty<string>()
        };
        // An unavailable special folder comes back as an empty string and is dropped, so
        // Path.Combine never builds a relative candidate.
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(p => p.Length > 0))
            foreach (var location in locations)
            {
                var candidate = Path.Combine(root, location);
                if (File.Exists(candidate)) return candidate;
            }
        foreach (var name in ExecutableNames(vendor))
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name);
                // App Paths values may be quoted, so quotes are trimmed before the existence check
                // and the returned path is made absolute.
                if (key?.GetValue("") is string candidate && File.Exists(candidate = candidate.Trim('"'))) return Path.GetFullPath(candidate);
            }
        return null;
    }

    public static string Verify(string path, GpuVendor vendor)
    {
        if (!ExecutableNames(vendor).Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose the matching vendor's graphics application executable.");
        // Holding the file open with read-only sharing stops other processes from writing it while
        // the signature and certificate are checked.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var embedded = X509Certificate.CreateFromSignedFile(path);
        using var certificate = X509CertificateLoader.LoadCertificate(embedded.GetRawCertData());
        SignatureTrust.Verify(path, certificate.Thumbprint);
        // Takes the O= attribute of the subject, quoted in group 1 or unquoted up to the next
        // comma in group 2; O="Advanced Micro Devices, Inc." fills group 1 because its comma sits
        // inside the quotes.
        var groups = Regex.Match(certificate.Subject, "(?:^|,\\s*)O=(?:\"([^\"]+)\"|([^,]+))").Groups;
        string organization = groups[1].Success ? groups[1].Value : groups[2].Value.Trim();
        string[] expected = vendor switch
        {
            GpuVendor.Amd => ["Advanced Micro Devices", "Advanced Micro Devices Inc.", "Advanced Micro Devices, Inc."],
            GpuVendor.Nvidia => ["NVIDIA Corporation"],
            GpuVendor.Intel => ["Intel Corporation"],
            _ => Array.Empty<string>()
        };
        if (!expected.Contains(organization, StringComparer.OrdinalIgnoreCase))
            throw new CryptographicException("The application is not signed by the selected GPU vendor. Use the official vendor download.");
        return organization;
    }

    public static void Open(string path, GpuVendor vendor)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Verify(path, vendor);
        // With shell execution off, the verified file itself is started rather than a shell
        // association.
        var info = new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path))! };
        using var process = Process.Start(info) ?? throw new IOException("The graphics application did not start.");
    }
}
