/*
 * Manages a machine-bound license by keeping a random machine id and the license state as
 * DPAPI-protected files in the shared application data folder. ActivateOnline gets or creates the
 * id, posts it with the key to the given endpoint, checks the server's RSA signature over the id
 * and expiry, and saves the result. GetStoredLicenseState reads the state back and accepts it only
 * if its id matches this machine's and the signature still verifies. IsLicenseValidNow then
 * compares that expiry with the current time. Both files are written through a temporary file, so
 * an interrupted save leaves the earlier file in place.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Online-check licensing with:
/// - Data in ProgramData (outside C:\Program Files) for durability
/// - DPAPI protection (LocalMachine) + atomic writes
/// - MachineId persisted to ProgramData\SeldaRo\machine.id
/// - Server RSA signature verification for authenticity
/// </summary>
public static class Licensing
{
    private const string Company = "Bellelor";
    private const string Product = "SeldaRo";

    // Public key in RSAKeyValue XML
    private const string ServerRsaPublicKeyXml =
        @"<RSAKeyValue><Modulus>pihtkN+8+hLtNoSs6sLPtbWYBIQzYIkQwPkIPovuHdXu9/uqSIReaCp1U9jjdSd3yP67vqYYB215Dm3pt9XljHMGBeFjrEFnp74p479Dv/PjgVZOv5+Qz4WQ6I8Jzr3FEnX09wduyPFppLMYHEj02leI2ikfel9+AakVAqd04cwspkCgonC1Tw80Xoy9MxcbqlSe6OV1QDGx+S0l0Wy3uaXz6YmNEQJO4YKoTaZomFr5Y+5ZbkkkCLmfRcv620ecx6Cg2rktgF2JSlpZi88MWWD3VSwHJkqfcZp+Jly/6+PwLdrWEz73/uSFElVlKPQcZZ5JJGOkLGazqmVW44xBRQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // Extra entropy for DPAPI protection (keep stable across versions)
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(Product + "-LicenseState-v1");

    /// <summary>
    /// Resolves to the common application data folder plus company and product subfolders, shared
    /// by all users because the protection scope is LocalMachine.
    /// </summary>
    private static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Company, Product);

    private static string MachineIdPath => Path.Combine(DataDir, "machine.id");
    private static string LicensePath => Path.Combine(DataDir, "license.dat");

    // --------- Public API ---------

    public static string GetOrCreateMachineId()
    {
        // Creates the folder if it is missing, because AtomicWrite does not create it.
        Directory.CreateDirectory(DataDir);

        if (File.Exists(MachineIdPath))
        {
            try
            {
                byte[] enc = File.ReadAllBytes(MachineIdPath);
                byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(dec);
            }
            catch
            {
                // A file that cannot be read or unprotected is dropped and a new id is issued. Any
                // stored license then fails the id check in GetStoredLicenseState, so the machine
                // must activate again.
                TryDelete(MachineIdPath); // if corrupt, recreate
            }
        }

        // The "N" format gives 32 hex digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(id), Entropy, DataProtectionScope.LocalMachine);
        AtomicWrite(MachineIdPath, protectedBytes);
        return id;
    }

    /// <summary>
    /// Call this from your "Activate" flow after the user submits the activation code.
    /// It does: POST -> verify signature -> persist locally.
    /// </summary>
    public static LicenseState ActivateOnline(string licenseKey, Uri endpointUrl, string appVersion = "1.0.0")
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("License key is required.", nameof(licenseKey));
        if (endpointUrl == null) throw new ArgumentNullException(nameof(endpointUrl));

        // This may create the id file as a side effect, so activation works on a first run.
        string machineId = GetOrCreateMachineId();

        var req = new ActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            MachineId = machineId,
            AppVersion = appVersion
        };

        ActivationResponse resp;
        using (var http = new HttpClient())
        using (var content = new StringContent(ToJson(req), Encoding.UTF8, "application/json"))
        {
            // Blocks on the async calls so the method can stay synchronous for its callers.
            var response = http.PostAsync(endpointUrl, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // The response body is read first so the server's error text can go into the exception
            // message.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Activation failed: {(int)response.StatusCode} {response.ReasonPhrase}. {body}");

            resp = FromJson<ActivationResponse>(body);
        }

        if (resp == null) throw new InvalidOperationException("Activation response was empty.");

        // Validate and verify
        if (string.IsNullOrWhiteSpace(resp.ValidUntilUtcIso) || string.IsNullOrWhiteSpace(resp.SignatureBase64))
            throw new InvalidOperationException("Activation response missing required fields.");

        // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal returns
        // a Utc-kind value. A malformed string throws FormatException.
        DateTime validUntilUtc = DateTime.Parse(resp.ValidUntilUtcIso, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

        // The server must sign exactly the string VerifyServerSignature builds from this machine
        // id and expiry, so a response issued for another id or another expiry is rejected.
        if (!VerifyServerSignature(machineId, validUntilUtc, resp.SignatureBase64))
            throw new CryptographicException("Activation response signature invalid.");

        var state = new LicenseState
        {
            MachineId = machineId,
            ValidUntilUtc = validUntilUtc,
            LastCheckedUtc = DateTime.UtcNow,
            SignatureBase64 = resp.SignatureBase64
        };

        SaveLicenseState(state);
        return state;
    }

    /// <summary>
    /// Returns stored state if it exists AND is bound to this machine AND server signature verifies.
    /// </summary>
    public static LicenseState GetStoredLicenseState()
    {
        // Returns null for a missing, unreadable, foreign or unverifiable file alike, so callers
        // treat all of these as unlicensed.
        if (!File.Exists(LicensePath)) return null;

        try
        {
            byte[] protectedBytes = File.ReadAllBytes(LicensePath);
            // With LocalMachine scope, a file copied from another computer fails here and falls
            // through to the catch.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            var state = FromJson<LicenseState>(Encoding.UTF8.GetString(bytes));
            if (state == null) return null;

            string machineId = GetOrCreateMachineId();
            // Compares without regard to case, so ids that differ only in letter case still match.
            if (!string.Equals(state.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
                return null; // moved machine / changed identity

            if (!VerifyServerSignature(state.MachineId, state.ValidUntilUtc, state.SignatureBase64))
                return null; // tampered or corrupt

            return state;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsLicenseValidNow(out DateTime validUntilLocal)
    {
        // MinValue is what callers see when no valid stored state exists.
        validUntilLocal = DateTime.MinValue;
        var state = GetStoredLicenseState();
        if (state == null) return false;

        validUntilLocal = state.ValidUntilUtc.ToLocalTime();
        // The expiry moment itself still counts as valid.
        return DateTime.UtcNow <= state.ValidUntilUtc;
    }

    // --------- Internals ---------

    private static void SaveLicenseState(LicenseState state)
    {
        Directory.CreateDirectory(DataDir);

        string json = ToJson(state);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        byte[] protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);

        AtomicWrite(LicensePath, protectedBytes);
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // A crash during WriteAllBytes damages only the .tmp file, and a leftover .tmp from an
        // earlier failure is overwritten.
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);

        // File.Replace needs an existing destination and File.Move fails when one exists, so the
        // branch picks whichever call fits.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    private static void TryDelete(string path)
    {
        // Swallows every error, because a file that cannot be deleted is simply overwritten on the
        // next write.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string ToJson<T>(T obj)
    {
        using (var ms = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(T)).WriteObject(ms, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    private static T FromJson<T>(string json)
    {
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
    }

    private static bool VerifyServerSignature(string machineId, DateTime validUntilUtc, string signatureBase64)
    {
        // Hashes the expiry as ticks after ToUniversalTime, so an id "abc" and a Utc expiry with 5
        // ticks sign as "abc|5" regardless of where the value was parsed.
        string payload = $"{machineId}|{validUntilUtc.ToUniversalTime().Ticks}";
        byte[] msg = Encoding.UTF8.GetBytes(payload);

        byte[] sig;
        // Bad base64 counts as a failed check and does not throw.
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch { return false; }

        using (var rsa = new RSACryptoServiceProvider())
        {
            // Loads only the public modulus and exponent, which is enough to verify but not to
            // sign.
            rsa.FromXmlString(ServerRsaPublicKeyXml);
            using (var sha = SHA256.Create())
                return rsa.VerifyData(msg, sha, sig);
        }
    }

    // --------- DTOs ---------

    [DataContract]
    private sealed class ActivationRequest
    {
        /// <summary>
        /// The Name values set the camel-case JSON keys the endpoint receives.
        /// </summary>
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; }
        [DataMember(Name = "machineId")] public string MachineId { get; set; }
        [DataMember(Name = "appVersion")] public string AppVersion { get; set; }
    }

    /// <summary>
    /// Maps the server's JSON reply, and only the expiry and signature are read by ActivateOnline.
    /// </summary>
    [DataContract]
    private sealed class ActivationResponse
    {
        [DataMember(Name = "validUntilUtc")] public string ValidUntilUtcIso { get; set; } // ISO8601 UTC
        [DataMember(Name = "signatureBase64")] public string SignatureBase64 { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}

/// <summary>
/// This is the record that is serialized, protected and saved to the license file. Its members keep
/// their property names as JSON keys, and only MachineId and ValidUntilUtc are covered by the
/// signature.
/// </summary>
[DataContract]
public sealed class LicenseState
{
    [DataMember] public string MachineId { get; set; }
    [DataMember] public DateTime ValidUntilUtc { get; set; }     // stored as UTC
    [DataMember] public DateTime LastCheckedUtc { get; set; }
    [DataMember] public string SignatureBase64 { get; set; }
}
