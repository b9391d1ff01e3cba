/*
 * Splits the raw arguments into a lowercased command, case-insensitive options and leftover
 * positional tokens. "--key=value" always carries a value; "--key value" works only for keys in
 * TakesValue, and other options store null. For example, run --until 06:00 --verbose gives command
 * "run", until "06:00", verbose null.
 */
namespace LfExport.Util;

public static class AppInfo
{
    public static string Version =>
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

public sealed class Args
{
    private readonly Dictionary<string, string?> _opts = new(StringComparer.OrdinalIgnoreCase);
    public string Command { get; private set; } = "";
    public List<string> Positional { get; } = new();

    public Args(string[] argv)
    {
        for (int i = 0; i < argv.Length; i++)
        {
            var token = argv[i];
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                var body = token[2..];
                string? value = null;
                var eq = body.IndexOf('=');
                if (eq >= 0) { value = body[(eq + 1)..]; body = body[..eq]; }
                else if (i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal)
                         && TakesValue(body))
                {
                    value = argv[++i];
                }
                // A repeated option overwrites the earlier one.
                _opts[body] = value;
            }
            else if (Command.Length == 0) Command = token.ToLowerInvariant();
            else Positional.Add(token);
        }
    }

    /// <summary>
    /// A flag missing from this list never takes the next token, so in "--verbose run" the word run
    /// stays the command.
    /// </summary>
    private static bool TakesValue(string key) => key.ToLowerInvariant() switch
    {
        "config"  => true,
        "license" => true,   // a path, not a flag: its value must not be taken as the command
        "command" => true,
        "top"     => true,
        "port"    => true,
        "from"    => true,
        "user"    => true,
        "until"   => true,
        "at"      => true,
        _         => false,
    };

    public bool Has(string key) => _opts.ContainsKey(key);
    public string? Get(string key) => _opts.TryGetValue(key, out var v) ? v : null;
}
