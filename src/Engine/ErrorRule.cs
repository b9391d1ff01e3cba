using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LfExport.Licensing;
using LfExport.Sources;

namespace LfExport.Engine;

/// <summary>
/// One classification rule: a failure whose HTTP status, server error code or phrase matches
/// lands in <see cref="Name"/>, which the report, the distinct-errors CSV and the hand-off pack
/// group by. Matching compares whole phrases and codes, not loose substrings.
/// </summary>
/// <remarks>
/// Phrases are matched at word boundaries, so a phrase never matches inside a longer word.
/// A status match is independent of the message text.
/// </remarks>
public sealed class ErrorRule
{
    public string Name { get; set; } = "";
    public List<int> Status { get; set; } = [];
    public List<string> Codes { get; set; } = [];
    public List<string> Phrases { get; set; } = [];
    public ErrorKind Kind { get; set; } = ErrorKind.Permanent;
    public string ResolvedBy { get; set; } = "";
    public string Resolution { get; set; } = "";

    /// <summary>"built-in" or the file a file-loaded rule came from (shown by the status command).</summary>
    [JsonIgnore] public string Source { get; set; } = "built-in";

    private Regex? _phraseRx;
    private Regex? _codeRx;

    /// <summary>
    /// True when <paramref name="status"/> (the HTTP code the failure carried, or 0 if none) or the
    /// lower-cased message/body <paramref name="lower"/> matches this rule.
    /// </summary>
    /// <remarks>
    /// Status matching is independent: a listed status matches even if the body mentions no phrase.
    /// An error code only matches after "[", "errorcode:" / "errorcode=" or "error code ", and not
    /// when more digits follow, so a short code does not match inside other numbers.
    /// Phrases are matched at word boundaries.
    /// </remarks>
    public bool Matches(int status, string lower)
    {
        // Status 0 means none and never matches, even when 0 is listed.
        if (status > 0 && Status.Contains(status))
        {
            return true;
        }
        if (Codes.Count > 0)
        {
            // Built once on first use and cached, so later changes to Codes are ignored. Example:
            // code "9013" matches "[9013]" and "errorcode": 9013, but not "[90131]".
            _codeRx ??= new Regex(
                string.Join("|", Codes.Select(c =>
                    "(?:\\[|errorcode\"?\\s*[:=]\\s*|error code\\s+)" + Regex.Escape(c) + "(?!\\d)")),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (_codeRx.IsMatch(lower))
            {
                return true;
            }
        }
        if (Phrases.Count > 0)
        {
            // Trimmed, and bounded by non-letters/digits so a longer word cannot match.
            _phraseRx ??= new Regex(
                string.Join("|", Phrases.Where(p => p.Length > 0)
                    .Select(p => "(?<![\\p{L}\\p{N}])" + Regex.Escape(p.Trim()) + "(?![\\p{L}\\p{N}])")),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // The pattern ignores case, so matching does not depend on the caller lower-casing the
            // text.
            if (_phraseRx.IsMatch(lower))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>The contents of an <c>error_rules.json</c> file.</summary>
internal sealed class RuleFile
{
    public List<ErrorRule> Rules { get; set; } = [];

    /// <summary>
    /// When true, the file's rules replace the built-in error rules instead of extending them.
    /// </summary>
    public bool ReplaceDefaults { get; set; }
}
