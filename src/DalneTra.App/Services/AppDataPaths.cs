/*
 * Resolves the app's data directory once, on first use, by trying candidates in priority order: a
 * --data-dir command-line value, LOCALAPPDATA, the system local application data folder, the temp
 * folder, then a data folder beside the executable. The first candidate that can be turned into a
 * full path and created becomes Root, and Attachments and Updates are subfolders of it. If every
 * candidate fails, an IOException is thrown with the last failure as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalneTra.App.Services;

internal static class AppDataPaths
{
    /// <summary>
    /// Lazy runs ResolveRoot and its directory creation only on the first read of Root; in its
    /// default mode a thrown exception is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<string> RootValue = new(ResolveRoot);

    public static string Root => RootValue.Value;

    public static string Attachments => Path.Combine(Root, "attachments");

    public static string Updates => Path.Combine(Root, "updates");

    private static string ResolveRoot()
    {
        var candidates = new List<string>();

        string? argumentRoot = ReadArgumentValue("--data-dir");
        if (!string.IsNullOrWhiteSpace(argumentRoot))
        {
            candidates.Add(argumentRoot);
        }

        string? localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            candidates.Add(Path.Combine(localAppData, "DalneTra"));
        }

        string? systemLocalAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (!string.IsNullOrWhiteSpace(systemLocalAppData))
        {
            candidates.Add(Path.Combine(systemLocalAppData, "DalneTra"));
        }

        candidates.Add(Path.Combine(Path.GetTempPath(), "DalneTra"));

        // Keep a final fallback near the app itself for unusual sandbox/profile setups.
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "data"));

        var failures = new List<Exception>();
        // Case-insensitive Distinct drops repeats while keeping the first occurrence's order, e.g.
        // when LOCALAPPDATA and the special folder give the same path in different case.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                string fullPath = Path.GetFullPath(candidate);
                // CreateDirectory also succeeds when the folder already exists; any exception
                // moves on to the next candidate.
                Directory.CreateDirectory(fullPath);
                return fullPath;
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        throw new IOException("DalneTra could not create a writable data directory.", failures.LastOrDefault());
    }

    internal static string? ReadArgumentValue(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        // Index 0 holds the executable path, so scanning starts at 1.
        for (int i = 1; i < args.Length; i++)
        {
            string arg = args[i];
            // Accepts both "--data-dir=C:\x" and "--data-dir C:\x", matching the name
            // case-insensitively and trimming surrounding quotes; a bare name in last position is
            // skipped.
            if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return arg[(name.Length + 1)..].Trim('"');
            }

            if (arg.Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1].Trim('"');
            }
        }

        return null;
    }
}
