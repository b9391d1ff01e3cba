/*
 * Checks a signed license file offline and follows it for the length of a run. Evaluate reads the
 * machine id and embedded public key, verifies the signature through ReadAndVerify, then checks
 * product, machine, clock, start date and expiry in that order, returning the first failing status
 * as a LicenseState. RequireActive gates the start of a command. RunMayContinue is called while an
 * export runs and first passes the state through Latest, which at most once a minute compares the
 * file's write time and re-evaluates the file if it changed. The static fields shared between
 * calls are read and written under the Gate lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using static LfExport.Licensing.LicenseStatus;

namespace LfExport.Licensing;

/// <summary>The license: one signed file, checked without a server.</summary>
/// <remarks>
/// The public key is compiled into the assembly as an embedded resource. The verifier rejects
/// any change to the signed payload byte-for-byte, so a license cannot be edited (expiry, scope,
/// machine) to extend itself.
/// </remarks>
public static class LicenseGate
{
    /// <summary>
    /// Compared case-insensitively with the signed payload's Product.
    /// </summary>
    private const string ProductName = "LfExport";

    // A renewal dropped into place during a run is picked up at most once a minute.
    private static LicenseState? _refreshed;
    /// <summary>
    /// MinValue makes the first Latest call check the file at once.
    /// </summary>
    private static DateTime _nextCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Serializes Latest so concurrent callers neither re-evaluate at the same time nor race on the
    /// shared fields.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Write time of the last replacement that was warned about, so an unusable file logs one
    /// warning per write instead of one every minute.
    /// </summary>
    private static DateTime _warnedWriteUtc;

    /// <summary>
    /// The resource is read once; a missing resource, or one without a PEM public key marker,
    /// yields null, and Evaluate then reports NoKeyInBuild.
    /// </summary>
    private static readonly Lazy<string?> PublicKeyPem = new(() =>
    {
        using var stream = typeof(LicenseGate).Assembly
            .GetManifestResourceStream("LfExport.public.pem");
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        var pem = reader.ReadToEnd();
        return pem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal) ? pem : null;
    });

    /// <summary>Evaluates the license once; everything afterwards uses the result.</summary>
    public static LicenseState Evaluate(string? path, string? outputRoot)
    {
        // Computed first so every returned state carries the id, including failures whose message
        // asks for a license for this machine.
        var machineId = MachineIdentity.Get();
        if (PublicKeyPem.Value is null)
        {
            return new LicenseState
            {
                Status = NoKeyInBuild,
                Path = path,
                MachineId = machineId,
                Message = "This build has no licensing key compiled in. Run scripts/setup-keys and publish again.",
            };
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return new LicenseState
            {
                Status = Missing,
                Path = path,
                MachineId = machineId,
                Message = $"No license file found{(path is null ? "" : $" at {path}")}. " +
                          $"Ask LorroTro, LLC for lfexport.lic (this machine's id: {machineId}).",
            };
        }

        // Stored on the state so Latest can later tell whether the file was replaced.
        var fileStamp = FileWriteUtc(path);
        LicensePayload payload;
        try
        {
            // Any exception from JSON, base64 or signature checks becomes Invalid, with the
            // exception message shown.
            payload = ReadAndVerify(File.ReadAllText(path), PublicKeyPem.Value);
        }
        catch (Exception ex)
        {
            return new LicenseState
            {
                Status = Invalid,
                Path = path,
                MachineId = machineId,
                FileWriteUtc = fileStamp,
                Message = $"The license file is not valid: {ex.Message}",
            };
        }

        if (!string.Equals(payload.Product, ProductName, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseState
            {
                Status = Invalid,
                Path = path,
                MachineId = machineId,
                Payload = payload,
                FileWriteUtc = fileStamp,
                Message = $"The license is for another product ({payload.Product}).",
            };
        }
        // A payload machine id of "*" accepts any machine; otherwise the comparison ignores case.
        if (payload.MachineId != "*" && !string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseState
            {
                Status = WrongMachine,
                Path = path,
                MachineId = machineId,
                Payload = payload,
                FileWriteUtc = fileStamp,
                Message = $"The license is for machine {payload.MachineId}; this machine is {machineId}.",
            };
        }

        var now = Clock.UtcNow;
        // The clock is checked before the date tests, so a rolled-back clock reports ClockRollback
        // instead of passing as not yet expired.
        var clock = ClockGuard.Check(outputRoot, now);
        if (!clock.Ok)
        {
            return new LicenseState
            {
                Status = ClockRollback,
                Path = path,
                MachineId = machineId,
                Payload = payload,
                FileWriteUtc = fileStamp,
                Message = clock.Message,
            };
        }

        // NotBeforeUtc is optional; when it is absent, only expiry limits the license.
        if (payload.NotBeforeUtc is { } notBefore && now < notBefore)
        {
            return new LicenseState
            {
                Status = NotYetValid,
                Path = path,
                MachineId = machineId,
                Payload = payload,
                FileWriteUtc = fileStamp,
                Message = $"The license starts on {notBefore:yyyy-MM-dd}.",
            };
        }
        // An expired license still carries its payload, which RunMayContinue needs for its
        // grace-period check.
        if (now > payload.ExpiresUtc)
        {
            return new LicenseState
            {
                Status = Expired,
                Path = path,
                MachineId = machineId,
                Payload = payload,
                FileWriteUtc = fileStamp,
                Message = $"The license expired on {payload.ExpiresUtc:yyyy-MM-dd}. Status, reconcile and " +
                          $"reports still work; exporting needs a renewed license from LorroTro, LLC.",
            };
        }

        var left = payload.ExpiresUtc - now;
        return new LicenseState
        {
            Status = left.TotalDays <= 30 ? ExpiringSoon : Valid,
            Path = path,
            MachineId = machineId,
            Payload = payload,
            FileWriteUtc = fileStamp,
            Message = $"Valid until {payload.ExpiresUtc:yyyy-MM-dd} UTC " +
                      $"({Math.Ceiling(left.TotalDays):0} day(s) left).",
        };
    }

    /// <summary>How often a license replaced during a run is re-checked (at most).</summary>
    private static TimeSpan RecheckInterval => TimeSpan.FromMinutes(1);

    /// <summary>Verifies the file's signature over its signed bytes and returns the payload.</summary>
    public static LicensePayload ReadAndVerify(string licenseJson, string publicKeyPem)
    {
        // A JSON null document deserializes to null and is reported as an empty file.
        var file = JsonSerializer.Deserialize<LicenseFile>(licenseJson)
                   ?? throw new FormatException("empty file");
        if (string.IsNullOrEmpty(file.Payload) || string.IsNullOrEmpty(file.Signature))
        {
            throw new FormatException("payload or signature missing");
        }
        // The payload is the base64 of the exact signed bytes; they are parsed as JSON only after
        // the ECDSA SHA-256 signature over them verifies.
        var bytes = Convert.FromBase64String(file.Payload);
        var signature = Convert.FromBase64String(file.Signature);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        if (!ecdsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256))
        {
            throw new FormatException("the signature does not match (the file was changed, or it was signed with a different key)");
        }
        return JsonSerializer.Deserialize<LicensePayload>(bytes)
               ?? throw new FormatException("empty payload");
    }

    /// <summary>Throws when the license does not allow a command to start.</summary>
    public static void RequireActive(LicenseState license)
    {
        // The decision rests entirely on LicenseState.CanStart.
        if (!license.CanStart)
        {
            throw new LicenseException($"Not started: this command needs a valid license (status: {license.Status}; see above).");
        }
    }

    /// <summary>
    /// Decides, for a running export, whether it may continue. It stops when there is no valid
    /// license, when the license expired past its grace period, or when the clock was rolled back.
    /// </summary>
    public static bool RunMayContinue(LicenseState license, string? outputRoot, out string reason)
    {
        reason = "";
        // A renewal discovered by Latest replaces the caller's state for this decision.
        license = Latest(license, outputRoot);
        // Runs stop on any state without a payload or hard-stop time.
        if (license.Payload is null || license.HardStopUtc is null)
        {
            reason = "no valid license";
            return false;
        }
        var now = Clock.UtcNow;
        if (now > license.HardStopUtc.Value)
        {
            // The grace clause appears only when GraceDays is above zero.
            reason =
                $"the license expired on {license.Payload.ExpiresUtc:yyyy-MM-dd}" +
                (license.Payload.GraceDays > 0
                    ? $" and the {license.Payload.GraceDays}-day grace period for runs in progress has ended"
                    : "") +
                ". Progress is saved; outputs are untouched. A renewed license file placed at " +
                $"{license.Path} is picked up by a running export within a minute and by the next run at its start.";
            return false;
        }
        // Checked on every call, so a clock rolled back mid-run also stops the export.
        var clock = ClockGuard.Check(outputRoot, now);
        if (!clock.Ok)
        {
            reason = clock.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A license replaced while the tool is running is picked up within <see cref="RecheckInterval"/>
    /// and logged once (so an operator who renewed mid-run sees that it worked). The identity
    /// check is never skipped: a file must still be signed by this build's key.
    /// </summary>
    public static LicenseState Latest(LicenseState state, string? outputRoot)
    {
        // Without a path there is no file to re-check.
        if (string.IsNullOrEmpty(state.Path))
        {
            return state;
        }
        lock (Gate)
        {
            // The stored renewal is used only for the same path and a newer write time than the
            // caller's state. A caller still holding the original state therefore keeps getting
            // the renewal after the first discovery.
            var current = _refreshed is not null &&
                          string.Equals(_refreshed.Path, state.Path, StringComparison.Ordinal) &&
                          _refreshed.FileWriteUtc > state.FileWriteUtc
                ? _refreshed
                : state;
            var now = DateTime.UtcNow;
            // Uses DateTime.UtcNow, not Clock.UtcNow, so across all callers the file is examined
            // at most once per RecheckInterval.
            if (now < _nextCheckUtc)
            {
                return current;                 // the last write time was checked recently
            }
            // Advanced before the file is examined, so even a failed re-evaluation waits a full
            // interval before the next attempt.
            _nextCheckUtc = now + RecheckInterval;
            var write = FileWriteUtc(state.Path);
            if (write == current.FileWriteUtc)
            {
                return current;
            }
            var renewed = Evaluate(state.Path, outputRoot);
            // An Expired replacement is adopted as well, and RunMayContinue then applies its hard
            // stop; any other status keeps the current license.
            if (renewed.Payload is not null && renewed.Status is Valid or ExpiringSoon or Expired)
            {
                _refreshed = renewed;
                Util.Log.Info(
                    $"The license file {state.Path} was replaced during the run: licensed to {renewed.Payload.Licensee}, " +
                    $"valid until {renewed.Payload.ExpiresUtc:yyyy-MM-dd} UTC ({renewed.Status}).");
                return renewed;
            }
            if (_warnedWriteUtc != write)
            {
                _warnedWriteUtc = write;
                Util.Log.Warn(
                    $"The license file {state.Path} was changed during the run but cannot be used: {renewed.Message} The run continues under the license it started with.");
            }
            return current;
        }
    }

    private static DateTime FileWriteUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A file that cannot be examined reads as MinValue, which differs from a real stamp,
            // so Latest re-evaluates it and Evaluate reports the failure.
            return DateTime.MinValue;
        }
    }
}

/// <summary>The license payload. Everything that can extend a license lives here and is signed with it.</summary>
public sealed class LicensePayload
{
    [JsonPropertyName("product")] public string Product { get; set; } = "LfExport";
    [JsonPropertyName("licenseId")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("licensee")] public string Licensee { get; set; } = "";
    [JsonPropertyName("licensor")] public string Licensor { get; set; } = "LorroTro, LLC";
    /// <summary>
    /// "*" lets the license start on any machine.
    /// </summary>
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = "*";
    [JsonPropertyName("project")] public string? Project { get; set; }
    [JsonPropertyName("issuedUtc")] public DateTime IssuedUtc { get; set; }
    [JsonPropertyName("notBeforeUtc")] public DateTime? NotBeforeUtc { get; set; }
    [JsonPropertyName("expiresUtc")] public DateTime ExpiresUtc { get; set; }
    /// <summary>
    /// Extra days past expiry that running exports may continue, as reflected in RunMayContinue's
    /// message.
    /// </summary>
    [JsonPropertyName("graceDays")] public int GraceDays { get; set; }
    [JsonPropertyName("features")] public List<string> Features { get; set; } = [];
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>
/// ReadAndVerify reads only Payload and Signature; Format and Summary are not checked there.
/// </summary>
public sealed class LicenseFile
{
    [JsonPropertyName("format")] public string Format { get; set; } = "lfexport-license-1";
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
    [JsonPropertyName("summary")] public string? Summary { get; set; }
}
