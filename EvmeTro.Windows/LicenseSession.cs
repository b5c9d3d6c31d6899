/*
 * Holds a short-lived signed licence lease for this process and gates features on it. RefreshAsync
 * sends an entered or stored key to the licensing service, along with the device ID, hashed
 * hardware identity, release ID and a fresh nonce. It checks the returned lease with Verify, then
 * stores the lease and a monotonic deadline. IsEnabled and Require read that state, and Require
 * re-runs Verify. A one-slot semaphore serializes refreshes; a 4xx answer clears the lease, while
 * other failures leave any current lease in place.
 */
using System.Diagnostics;
using System.Management;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public sealed class LicenseSession : IEntitlements
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A Stopwatch timestamp read and written through Interlocked, so changing the wall clock
    /// cannot lengthen a session.
    /// </summary>
    private long _deadline;
    private string? _lease;

    public static LicenseSession Current { get; } = new();
    /// <summary>
    /// An expired lease is hidden from callers, but _lease itself stays until a refresh replaces or
    /// clears it.
    /// </summary>
    public string? Lease => IsEnabled("tweaks") ? _lease : null;
    private static string Folder => Path.Combine(AppPaths.Data, "licensing");
    private static string KeyPath => Path.Combine(Folder, "key.bin");

    public static string DeviceId
    {
        get
        {
            // Makes a random 32-hex-digit ID once per data folder. With CreateNew and the
            // exception filter, a concurrent creator wins and both callers read the same file. A
            // file that is not an N-format GUID throws rather than being replaced.
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, "device.txt");
            if (!File.Exists(path)) try
            {
                using var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                create.Write(Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
            }
            catch (IOException) when (File.Exists(path)) { }
            var value = File.ReadAllText(path).Trim();
            return Guid.TryParseExact(value, "N", out _) ? value : throw new InvalidDataException("The installation identity is damaged. Contact Fabrikam support for a device reset.");
        }
    }

    public bool IsEnabled(string feature) => _lease is not null && Stopwatch.GetTimestamp() < Interlocked.Read(ref _deadline);

    public void Require()
    {
        ReleaseIntegrity.Require();
        if (!IsEnabled("tweaks")) throw new UnauthorizedAccessException(LastError);
        // Re-checks the signature and claims on every call, so a lease for another device or
        // release, or one past its exp, throws even before the local deadline.
        Verify(_lease!);
    }

    public static DateTimeOffset Verify(string lease, string? nonce = null)
    {
        // Converts base64url to base64 and pads to a multiple of four; for example, a 10-character
        // segment gets (4 - 10 % 4) % 4 = 2 '=' characters.
        static byte[] Decode(string value) => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        if (lease is null || lease.Length > 8192) throw new UnauthorizedAccessException("A current EvmeTro licence is required.");
        // The lease has the form payload.signature, and the signature covers the ASCII text of the
        // encoded payload, not the decoded JSON.
        var parts = lease.Split('.');
        if (parts.Length != 2) throw new UnauthorizedAccessException("Invalid licence signature.");
        using var rsa = RSA.Create();
        using var stream = typeof(LicenseSession).Assembly.GetManifestResourceStream("EvmeTro.LicensePublicKey") ?? throw new InvalidDataException("Licence verification key missing.");
        using var reader = new StreamReader(stream);
        rsa.ImportFromPem(reader.ReadToEnd());
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new UnauthorizedAccessException("Invalid licence signature.");
        using var payload = JsonDocument.Parse(Decode(parts[0]));
        var root = payload.RootElement;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var issued = root.GetProperty("iat").GetInt64();
        var expires = root.GetProperty("exp").GetInt64();
        // The claims must match this install, and the lease must be issued at most 15 s ahead, be
        // unexpired, expire after iat and last at most 180 s; iat 1000 with exp 1200 fails because
        // 200 > 180. The nonce is checked only when supplied: RefreshAsync supplies it and Require
        // does not.
        if (root.GetProperty("iss").GetString() != "https://licensing.example"
            || root.GetProperty("aud").GetString() != "evmetro"
            || root.GetProperty("product_id").GetString() != "evmetro"
            || root.GetProperty("hardware_id").GetString() != Hardware.Value
            || root.GetProperty("device_id").GetString() != DeviceId
            || root.GetProperty("release_id").GetString() != ReleaseIntegrity.Id
            || nonce is not null && root.GetProperty("nonce").GetString() != nonce
            || issued > now + 15 || expires <= now || expires <= issued || expires - issued > 180)
            throw new UnauthorizedAccessException("This licence session is expired or belongs to another PC.");
        return DateTimeOffset.FromUnixTimeSeconds(expires);
    }

    public async Task<bool> RefreshAsync(string? enteredKey = null)
    {
        await _gate.WaitAsync();
        try
        {
            ReleaseIntegrity.Require();
            // An entered key takes precedence; otherwise the saved key is decrypted under the
            // current user's DPAPI scope.
            var key = enteredKey ?? (File.Exists(KeyPath)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser))
                : null);
            if (string.IsNullOrWhiteSpace(key)) return false;
            // A new 64-hex-character nonce per request, which Verify must find echoed in the
            // returned lease.
            var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            using var response = await Client.PostAsJsonAsync("https://licensing.example/api/program?action=tweaks_lease",
                new { key = key.Trim(), device_id = DeviceId, hardware_id = Hardware.Value, nonce, release_id = ReleaseIntegrity.Id });
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // A client error means the key itself was refused, so the session ends at once; a
                // server error keeps any unexpired lease.
                if (status is >= 400 and < 500)
                {
                    _lease = null;
                    Interlocked.Exchange(ref _deadline, 0);
                    LastError = "The licence was rejected. It may be expired, revoked, for another product, or bound to another PC. Contact Fabrikam support.";
                }
                else LastError = "Fabrikam licensing is temporarily unavailable. Retry shortly; recovery remains available.";
                return IsEnabled("tweaks");
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var lease = document.RootElement.GetProperty("lease").GetString()!;
            var expires = Verify(lease, nonce);
            // The key is saved only after a lease has verified, so a rejected entry never
            // overwrites the stored key.
            if (enteredKey is not null)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
            }
            _lease = lease;
            // The deadline is the shorter of 180 s and the time until exp, in Stopwatch ticks;
            // with exp 120 s away and a Frequency of 10,000,000, it adds 1,200,000,000 ticks.
            Interlocked.Exchange(ref _deadline, Stopwatch.GetTimestamp() + (long)(Math.Min(180, (expires - DateTimeOffset.UtcNow).TotalSeconds) * Stopwatch.Frequency));
            // Set ahead of time so that once the deadline passes, Require throws with this text.
            LastError = "Your licence session has ended. Reopen Start-EvmeTro.bat to reactivate. Recovery is always available.";
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or CryptographicException or JsonException or UnauthorizedAccessException or InvalidOperationException or ManagementException or FormatException or KeyNotFoundException)
        {
            LastError = "Could not verify the licence. Check your connection and retry, or contact Fabrikam support. Recovery remains available.";
            return IsEnabled("tweaks");
        }
        finally { _gate.Release(); }
    }

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Hashes the registry MachineGuid and the first WMI system UUID, each trimmed and lowercased,
    /// behind a fixed prefix. Lazy caches the first outcome, including the exception thrown when
    /// either value is missing.
    /// </summary>
    private static readonly Lazy<string> Hardware = new(() =>
    {
        using var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = machine?.GetValue("MachineGuid") as string;
        using var search = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
        using var results = search.Get();
        var uuid = results.Cast<ManagementObject>().Select(r => r["UUID"]?.ToString()).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(uuid))
            throw new InvalidOperationException("Windows could not identify this PC. Contact Fabrikam support.");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("evmetro:v1|" + guid.Trim().ToLowerInvariant() + "|" + uuid.Trim().ToLowerInvariant())));
    });
    public string LastError { get; private set; } = "Activate a EvmeTro licence to apply new tweaks. Recovery is always available.";
}
