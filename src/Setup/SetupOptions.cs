namespace PoE2Tool.Setup;

/// <summary>
/// The setup's command line: the install folder and the SID that an elevated relaunch carries.
/// </summary>
internal sealed record SetupOptions(string Directory, string? InitiatingUserSid = null)
{
    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MultiTool");

    /// <summary>
    /// The arguments that start setup again with these options, as an elevated relaunch needs them.
    /// </summary>
    internal IEnumerable<string> Arguments => InitiatingUserSid is null
        ? ["--directory", Directory]
        : ["--directory", Directory, "--initiating-user-sid", InitiatingUserSid];

    /// <summary>
    /// Throws on an unknown option or a missing value; App shows the error and exits with 1.
    /// </summary>
    internal static SetupOptions Parse(string[] args)
    {
        var options = new SetupOptions(DefaultDirectory);
        for (var i = 0; i < args.Length; i += 2)
        {
            if (args[i] is not ("--directory" or "--initiating-user-sid"))
                throw new ArgumentException("Unknown setup option: " + args[i]);
            // The next option in place of a value counts as a missing value.
            if (i + 1 == args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Missing value for " + args[i]);
            options = args[i] == "--directory"
                ? options with { Directory = Path.GetFullPath(args[i + 1]) }
                : options with { InitiatingUserSid = args[i + 1] };
        }
        return options;
    }
}
