using System.Reflection;
using System.Text;
using System.Text.Json;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

// Classifies an error message (plus any HTTP status it carries) into what the run should
// do. You don't edit the source to teach lfexport about a new error: add a rule to
// "error_rules.json" next to "config.json" and re-run -- no rebuild.
public sealed class ErrorRules
{
    // The rules table in force for this process; starts as the built-in table.
    public static ErrorRules Current { get; set; } = LoadBuiltIn();

    private readonly Dictionary<string, ErrorRule> _byName;

    public IReadOnlyList<ErrorRule> Rules { get; }
    // Path of the on-disk rules file if one was loaded, else null (built-ins only).
    public string? OverrideFile { get; }

    private ErrorRules(List<ErrorRule> rules, string? overrideFile)
    {
        Rules = rules;
        OverrideFile = overrideFile;
        _byName = new Dictionary<string, ErrorRule>(StringComparer.OrdinalIgnoreCase);
        // Duplicate names keep the first rule, case-insensitively, so a file rule shadows a
        // built-in of the same name in ByName.
        foreach (var rule in rules) _byName.TryAdd(rule.Name, rule);
    }

    public ErrorRule? ByName(string? name) =>
        name != null && _byName.TryGetValue(name, out var r) ? r : null;

    // First matching rule wins; Classify("") or an unmatched message comes back as
    // (Unclassified, null).
    public (ErrorKind Kind, ErrorRule? Rule) Classify(int status, string? message)
    {
        // A null message is treated as empty and still goes through every rule, so status-only
        // rules can match it.
        var text = (message ?? "").ToLowerInvariant();
        foreach (var rule in Rules)
            if (rule.Matches(status, text)) return (rule.Kind, rule);
        return (ErrorKind.Unclassified, null);
    }

    // The compiled-in table: the same file, embedded.
    public static ErrorRules LoadBuiltIn()
    {
        using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("LfExport.error_rules.json")
                        ?? throw new InvalidOperationException("error_rules.json is missing from the build.");
        using var reader = new StreamReader(res);
        return new ErrorRules(Parse(reader.ReadToEnd(), "built-in").Rules, null);
    }

    // The built-ins plus the rules file next to config.json when there is one: a rule you
    // add is tried first, and a message an added rule doesn't cover still falls through to
    // the built-in rules. replace_defaults: true makes the file alone.
    public static ErrorRules Load(AppConfig cfg)
    {
        var path = cfg.ErrorRulesFile;
        if (string.IsNullOrWhiteSpace(path))
        {
            var dir = Path.GetDirectoryName(cfg.ConfigPath);
            // A config path with no directory part resolves against the working directory.
            path = string.IsNullOrEmpty(dir)
                ? "error_rules.json"
                : Path.Combine(dir, "error_rules.json");
        }
        else if (!Path.IsPathRooted(path))
            path = Path.Combine(Path.GetDirectoryName(cfg.ConfigPath) ?? "", path);

        var builtIn = LoadBuiltIn().Rules.ToList();
        // With no file, only the built-ins are used and OverrideFile stays null.
        if (!File.Exists(path)) return new ErrorRules(builtIn, null);

        RuleFile file;
        try
        {
            file = Parse(File.ReadAllText(path), path);
        }
        catch (Exception ex)
        {
            // Any read or parse failure becomes a ConfigException naming the file.
            throw new ConfigException($"Error rules file {path} could not be read: {ex.Message}");
        }
        foreach (var r in file.Rules) r.Source = Path.GetFileName(path);

        // File rules go ahead of the built-ins because Classify stops at the first match.
        var combined = file.ReplaceDefaults ? file.Rules : file.Rules.Concat(builtIn).ToList();
        Log.Info(
            $"Error rules: {file.Rules.Count} from {path}" +
            (file.ReplaceDefaults ? " (replacing the built-in rules)" : $" tried before the {builtIn.Count} built-in rules") + ".");
        return new ErrorRules(combined, path);
    }

    private static RuleFile Parse(string json, string source)
    {
        // A JSON null yields an empty file with no rules.
        var file = JsonSerializer.Deserialize<RuleFile>(json, JsonOpts.Config) ?? new RuleFile();
        int i = 0;
        foreach (var r in file.Rules)
        {
            i++;
            if (string.IsNullOrWhiteSpace(r.Name))
                throw new ConfigException($"{source}: rule {i} has no name.");
            if (r.Status.Count == 0 && r.Codes.Count == 0 && r.Phrases.Count == 0)
                throw new ConfigException($"{source}: rule \"{r.Name}\" has no status, codes or phrases to match.");
            // These kinds are rejected because a rule must name an outcome a rule can produce.
            if (r.Kind is ErrorKind.None or ErrorKind.SignIn or ErrorKind.Unclassified)
                throw new ConfigException($"{source}: rule \"{r.Name}\": kind must be AccessDenied, NotFound, Timeout, Transient, Content or Permanent.");
            // Phrases are lowercased here so they agree with the lowercased message in Classify. A
            // blank phrase or code is dropped: its pattern would match almost any message.
            r.Phrases = r.Phrases.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.ToLowerInvariant()).ToList();
            r.Codes = r.Codes.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        }
        return file;
    }

    // The HTTP status embedded in a message, for the rules that key on one: Laserfiche
    // answers 429 Too Many Requests and the REST client writes "…: HTTP 429 …" into the
    // message. 0 when there is none.
    public static int StatusFromText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int i = text.IndexOf("HTTP ", StringComparison.Ordinal);
        // Reads exactly the three characters after the first "HTTP " only; the length check keeps
        // that slice in range. "HTTP 429 Too Many" gives 429, and "HTTP 4" or "HTTP abc" gives 0.
        return i >= 0 && i + 8 <= text.Length && int.TryParse(text.AsSpan(i + 5, 3), out var code) ? code : 0;
    }

    // A stored failure message reduced to its shape by collapsing each run of digits to one
    // placeholder, capped at 160 characters: the same failure on fifty instruments groups as
    // one line.
    public static string Pattern(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "(no message)";
        var sb = new StringBuilder(text.Length);
        bool prevWasDigit = false;
        foreach (var ch in text)
        {
            // Each run of digits becomes one '#', so "HTTP 429 at 12:05" becomes "HTTP # at #:#".
            if (char.IsDigit(ch)) { if (!prevWasDigit) sb.Append('#'); prevWasDigit = true; }
            else { sb.Append(ch); prevWasDigit = false; }
        }
        var result = sb.ToString().Trim();
        // The cap applies after trimming.
        return result.Length > 160 ? result[..160] : result;
    }
}
