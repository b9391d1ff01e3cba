using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LfExport.Util;

/// <summary>
/// Remembers the LaserFiche password between runs, so the weekly export can run as a scheduled task with no one
/// signing in: <c>lfexport run</c> loads it on its own. "Remember me" in the dashboard and
/// <c>lfexport password --save</c> write <c>password.dat</c> beside config.json; <c>lfexport install</c> reminds
/// you if a key file is pointed at but no password is saved. This is convenience, not a vault: anyone who can
/// read the file as the same Windows account (or the same Linux user) can read the password.
///
/// <c>password.dat</c> (a small JSON record):
///   { "format": "lfexport-password-1", "protection": "dpapi", "scope": "User",
///     "username": "...", "data": "&lt;base64 blob&gt;", "savedUtc": "..." }
/// Windows: "data" is Data Protection API with the CurrentUser (or, when the scope is "Machine", LocalMachine)
/// scope: only that Windows account on that machine can read it, and a password copied to another computer
/// fails to open. Elsewhere (the build machine, CI): "data" is AES-256-GCM with a key derived from the node's
/// machine id plus the Linux user, so the file is not readable text; it is a development fallback, not a design
/// to offer in the field. The username names which account the saved password is for; a file saved for a
/// different account than config.json names is refused, so a stale password never runs against the wrong one.
/// </summary>
public static class PasswordStore
{
    /// <summary>The file name, beside config.json inside the install folder.</summary>
    public const string FileName = "password.dat";

    /// <summary>
    /// Load refuses any record whose format differs from this string, so changing it makes every
    /// existing password.dat unreadable until the password is saved again.
    /// </summary>
    private const string Format = "lfexport-password-1";

    /// <summary>
    /// UI_FORBIDDEN makes DPAPI fail instead of prompting, because a scheduled run has no one to
    /// answer a prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    /// <summary>
    /// LOCAL_MACHINE uses the machine key, so any account on this computer can open the blob;
    /// without it only the saving account can.
    /// </summary>
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    /// <summary>The on-disk record.</summary>
    private sealed class Record
    {
        [JsonPropertyName("format")] public string Format { get; set; } = "";
        [JsonPropertyName("protection")] public string Protection { get; set; } = "";
        /// <summary>
        /// A record with no "scope" field opens with the per-account key.
        /// </summary>
        [JsonPropertyName("scope")] public string Scope { get; set; } = "User";
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        [JsonPropertyName("data")] public string Data { get; set; } = "";
        [JsonPropertyName("savedUtc")] public DateTime SavedUtc { get; set; }
    }

    /// <summary>Where the saved password lives: beside config.json in the install folder.</summary>
    public static string PathFor(AppConfig cfg)
        => Path.Combine(string.IsNullOrEmpty(cfg.ConfigPath) ? AppContext.BaseDirectory
                                                            : Path.GetDirectoryName(cfg.ConfigPath)!, FileName);

    /// <summary>Whether a password is saved for the current config.</summary>
    public static bool Exists(AppConfig cfg) => File.Exists(PathFor(cfg));

    /// <summary>Whether the config asks for a machine-wide password (<c>api.passwordScope</c>).</summary>
    public static bool MachineScope(AppConfig cfg)
        => cfg.Api.PasswordScope.Trim().Equals("Machine", StringComparison.OrdinalIgnoreCase);

    // ---- DPAPI (native, Windows) ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        /// <summary>
        /// Sequential layout of a length and then a pointer matches the native DATA_BLOB;
        /// reordering these fields breaks the call.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// The output buffer is allocated by DPAPI, so it is released with LocalFree, not
    /// Marshal.FreeHGlobal.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    // ---- what binds the password to its purpose (and to the account name) ------

    private static byte[] Entropy(string username)
        => Encoding.UTF8.GetBytes("LfExport password v1|" + username.Trim().ToLowerInvariant());

    /// <summary>
    /// The blob's format depends on the OS that saved it, which is why Save records "dpapi" or
    /// "dev" beside it.
    /// </summary>
    private static byte[] Protect(byte[] plain, byte[] entropy, bool machine)
    {
        if (!OperatingSystem.IsWindows()) return DevProtect(plain, entropy, machine);
        return Dpapi(plain, entropy, machine, protect: true);
    }

    private static byte[] Unprotect(byte[] data, byte[] entropy, bool machine)
    {
        if (!OperatingSystem.IsWindows()) return DevUnprotect(data, entropy, machine);
        return Dpapi(data, entropy, machine, protect: false);
    }

    private static byte[] Dpapi(byte[] input, byte[] entropy, bool machine, bool protect)
    {
        IntPtr pIn = Marshal.AllocHGlobal(input.Length);
        IntPtr pEnt = Marshal.AllocHGlobal(entropy.Length);
        // Output starts zeroed, so the finally skips LocalFree when the call failed before filling
        // it.
        DATA_BLOB output = default;
        try
        {
            Marshal.Copy(input, 0, pIn, input.Length);
            Marshal.Copy(entropy, 0, pEnt, entropy.Length);
            var dataIn = new DATA_BLOB { cbData = input.Length, pbData = pIn };
            var ent = new DATA_BLOB { cbData = entropy.Length, pbData = pEnt };
            int flags = CRYPTPROTECT_UI_FORBIDDEN | (machine ? CRYPTPROTECT_LOCAL_MACHINE : 0);

            bool ok = protect
                ? CryptProtectData(ref dataIn, "LF Export Utility password", ref ent, IntPtr.Zero, IntPtr.Zero, flags, out output)
                : CryptUnprotectData(ref dataIn, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, flags, out output);
            // GetLastWin32Error relies on SetLastError = true on the imports and must be read
            // straight after the call.
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());

            // The result is copied into managed memory before the finally frees the native buffer.
            byte[] result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, result.Length);
            return result;
        }
        finally
        {
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            Marshal.FreeHGlobal(pIn);
            Marshal.FreeHGlobal(pEnt);
        }
    }

    /// <summary>Key for the development fallback: the node's machine id plus (for a user-scope password) the Linux user.</summary>
    private static byte[] DevKey(bool machine)
    {
        string machineId;
        try
        {
            // A missing or unreadable machine-id falls back to the host name, so a file saved
            // under one source will not open under the other.
            machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim()
                                                       : Environment.MachineName;
        }
        catch (IOException) { machineId = Environment.MachineName; }
        catch (UnauthorizedAccessException) { machineId = Environment.MachineName; }
        // Machine scope leaves the user part empty, so every user on the node derives the same
        // key; user scope adds the user name, so another user gets a different key.
        string seed = "LfExport dev password key|" + machineId + "|" + (machine ? "" : Environment.UserName);
        // SHA-256 gives 32 bytes, the key size for AES-256.
        return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
    }

    private static byte[] DevProtect(byte[] plain, byte[] entropy, bool machine)
    {
        // The key is fixed per node and user, so every save needs a fresh random nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using var gcm = new AesGcm(DevKey(machine), 16);
        // The entropy goes in as associated data: it is not stored, but a blob opened with another
        // account's entropy fails the tag check.
        gcm.Encrypt(nonce, plain, cipher, tag, entropy);
        // Layout is nonce(12) | tag(16) | ciphertext; a 10-byte password gives 38 bytes, 52 base64
        // characters.
        return nonce.Concat(tag).Concat(cipher).ToArray();
    }

    private static byte[] DevUnprotect(byte[] data, byte[] entropy, bool machine)
    {
        // Fewer than 28 bytes cannot hold the nonce and tag; an empty password gives exactly 28
        // and is accepted.
        if (data.Length < 12 + 16) throw new CryptographicException("too short");
        byte[] nonce = data.AsSpan(0, 12).ToArray();
        byte[] tag = data.AsSpan(12, 16).ToArray();
        byte[] cipher = data.AsSpan(28).ToArray();
        byte[] plain = new byte[cipher.Length];
        using var gcm = new AesGcm(DevKey(machine), 16);
        // A wrong key, entropy or changed byte throws a CryptographicException subtype, which Load
        // turns into its "cannot be read" message.
        gcm.Decrypt(nonce, cipher, tag, plain, entropy);
        return plain;
    }

    // ---- public operations ---------------------------------------------------------------------

    /// <summary>Encrypts and saves the password so the scheduled export can use it; overwrites any saved one.</summary>
    public static void Save(AppConfig cfg, string password)
    {
        string path = PathFor(cfg);
        byte[] plain = Encoding.UTF8.GetBytes(password);
        byte[] blob;
        // The entropy is built from the trimmed, lower-cased account name, so a blob saved for one
        // account never opens under another.
        try { blob = Protect(plain, Entropy(cfg.Api.Username), MachineScope(cfg)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var record = new Record
        {
            Format = Format,
            Protection = OperatingSystem.IsWindows() ? "dpapi" : "dev",
            Scope = MachineScope(cfg) ? "Machine" : "User",
            Username = cfg.Api.Username,
            Data = Convert.ToBase64String(blob),
            SavedUtc = DateTime.UtcNow,
        };
        // Writing a temp file and moving it over the old one means a crash mid-write leaves the
        // previous file rather than a truncated one.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(record, JsonOpts.Pretty));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// The saved password, or <c>null</c> when <c>password.dat</c> does not exist. Throws a <see cref="ConfigException"/>
    /// naming the cause when the file exists but cannot serve this config: another account's password file, a file
    /// written by another program, a foreign protection, or a value DPAPI/the AEAD will not open on this computer.
    /// </summary>
    public static string? Load(AppConfig cfg)
    {
        string path = PathFor(cfg);
        // No file is not an error: null lets the caller ask for the password instead.
        if (!File.Exists(path)) return null;
        Record? record;
        // Unparseable JSON is reported the same way as a wrong format.
        try { record = JsonSerializer.Deserialize<Record>(File.ReadAllText(path), JsonOpts.Config); }
        catch (JsonException) { record = null; }
        if (record is null || record.Format != Format || string.IsNullOrEmpty(record.Data))
            throw new ConfigException(
                $"{path} is not a saved password file (it was changed, or it was written by another program). " +
                "Delete it, then save the password again: lfexport password --save, or tick \"Remember\" in the dashboard.");
        // Checked before decrypting so a changed account name gets its own message instead of the
        // generic one; the case-insensitive match agrees with the lower-casing in the entropy.
        if (!record.Username.Equals(cfg.Api.Username, StringComparison.OrdinalIgnoreCase))
            throw new ConfigException(
                $"The password saved in {path} is for account \"{record.Username}\", but config.json now names " +
                $"\"{cfg.Api.Username}\". Save the password for the new account (lfexport password --save, or tick " +
                "\"Remember\" in the dashboard), or delete the file.");
        // A DPAPI blob would only fail the AES fallback, so this gives a clearer message first.
        if (record.Protection == "dpapi" && !OperatingSystem.IsWindows())
            throw new ConfigException(
                $"The password saved in {path} was protected by Windows and cannot be read on this system. " +
                "Save it again here, or delete the file.");
        byte[] plain;
        try
        {
            byte[] blob = Convert.FromBase64String(record.Data);
            // The recorded username and scope must be the ones used when saving, or the entropy
            // and key will not match.
            plain = Unprotect(blob, Entropy(record.Username), record.Scope.Equals("Machine", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            throw new ConfigException(
                $"The password saved in {path} cannot be read by this " +
                (OperatingSystem.IsWindows() ? "Windows " : "") +
                "account on this computer: it was saved by another account or on another computer, or the file was changed. " +
                "Enter the password again and save it (lfexport password --save, or tick \"Remember\" in the dashboard), or delete the file.");
        }
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>The scope name recorded with the saved password, or <c>null</c> when nothing is saved.</summary>
    public static string? SavedScope(AppConfig cfg)
    {
        string path = PathFor(cfg);
        if (!File.Exists(path)) return null;
        // A file that is not valid JSON gives null, the same as no file.
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(path), JsonOpts.Config)?.Scope; }
        catch (JsonException) { return null; }
    }

    /// <summary>Deletes the saved password; <c>false</c> when there was nothing to delete.</summary>
    public static bool Delete(AppConfig cfg)
    {
        string path = PathFor(cfg);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>One line describing the saved password (never the password itself) for the dashboard.</summary>
    public static string Describe(AppConfig cfg)
    {
        string path = PathFor(cfg);
        if (!File.Exists(path)) return "No password is saved on this computer.";
        try
        {
            Record? r = JsonSerializer.Deserialize<Record>(File.ReadAllText(path), JsonOpts.Config);
            if (r is null || r.Format != Format) return path + " exists but is not a saved password file.";
            string scope = r.Scope.Equals("Machine", StringComparison.OrdinalIgnoreCase)
                ? "any account on this computer" : "this account on this computer only";
            string who = string.IsNullOrEmpty(r.Username) ? "(no account name in config.json)" : r.Username;
            // SavedUtc is printed as its UTC date, which can differ by one from the local date.
            return $"Password saved for account {who} on {r.SavedUtc:yyyy-MM-dd} in {path}; readable by {scope}.";
        }
        catch (JsonException) { return path + " exists but is not a saved password file."; }
    }
}
