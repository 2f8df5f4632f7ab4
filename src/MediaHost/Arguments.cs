/*
 * Validates the host's command line: it needs exactly two arguments, "--pipe" and then a pipe
 * name. The name may carry the local pipe path prefix, which is stripped before the name is
 * matched against the allowed pattern.
 */
using System;
using System.Text.RegularExpressions;

namespace Lannovik.MediaHost
{
    internal static class Arguments
    {
        /// <summary>
        /// After the fixed prefix, the name needs 16 to 96 letters, digits or hyphens, and the
        /// first of them must not be a hyphen.
        /// </summary>
        private static readonly Regex PipeNamePattern = new Regex(
            "^lannovik-media-[A-Za-z0-9][A-Za-z0-9-]{15,95}$",
            RegexOptions.CultureInvariant);

        internal static bool TryGetPipeName(
            string[] args,
            out string pipeName)
        {
            pipeName = null;

            if (args == null || args.Length != 2 || !string.Equals(args[0], "--pipe", StringComparison.Ordinal))
            {
                return false;
            }

            var candidate = args[1] ?? string.Empty;
            if (candidate.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate.Substring(@"\\.\pipe\".Length);
            }

            if (!PipeNamePattern.IsMatch(candidate))
            {
                return false;
            }

            pipeName = candidate;
            return true;
        }
    }
}
