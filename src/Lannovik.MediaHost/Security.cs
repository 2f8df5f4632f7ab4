/*
 * Provides three independent checks: URL admission for media sources, lookup of this process's
 * direct parent, and COM identity comparison. TryValidate accepts only absolute URLs without user
 * info. Outside test mode, only HTTPS on the default port to a host in the suffix list passes.
 * Test mode also admits loopback HTTP or HTTPS and existing local files with one of four video
 * extensions. The other two helpers call Win32 and COM directly and release what they acquire in
 * finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Lannovik.MediaHost {
    internal static class UrlPolicy {
        private static readonly string[] TrustedHttpsSuffixes = new[] {
            "media.lannovik.site", "myqcloud.com", "baidupcs.com", "baidu.com"
        };

        internal static bool TryValidate(string raw, bool testMode, out Uri uri) {
            uri = null;
            // Empty, whitespace-only or over-16384-character input is rejected before parsing.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 16384) return false;
            Uri parsed;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed)) return false;
            if (!string.IsNullOrEmpty(parsed.UserInfo)) return false;
            if (string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                // IdnHost gives the ASCII form of international names, so the suffix match
                // compares ASCII hosts. An explicit non-default port such as 8443 fails this
                // branch.
                if (parsed.IsDefaultPort && IsTrustedHttpsHost(parsed.IdnHost)) { uri = parsed; return true; }
                if (testMode && parsed.IsLoopback) { uri = parsed; return true; }
                return false;
            }
            if (!testMode) return false;
            if (string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) {
                if (parsed.IsLoopback) { uri = parsed; return true; }
            }
            // File URLs pass only in test mode, only when the file exists at check time, and only
            // for the four listed extensions, compared case-insensitively.
            if (parsed.IsFile && File.Exists(parsed.LocalPath)) {
                string ext = Path.GetExtension(parsed.LocalPath);
                if (string.Equals(ext, ".mp4", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".m4v", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".mov", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".wmv", StringComparison.OrdinalIgnoreCase)) { uri = parsed; return true; }
            }
            return false;
        }

        private static bool IsTrustedHttpsHost(string host) {
            if (string.IsNullOrEmpty(host)) return false;
            for (int i = 0; i < TrustedHttpsSuffixes.Length; i++) {
                string suffix = TrustedHttpsSuffixes[i];
                // A host matches when it equals a suffix or ends with a dot plus that suffix.
                // Subdomains therefore match, but a name that shares only the trailing letters
                // without the dot does not.
                if (string.Equals(host, suffix, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    internal static class ProcessSecurity {
        internal static uint GetDirectParentProcessId() {
            // Walks a Toolhelp snapshot until it finds the entry for this process and returns that
            // entry's parent id. A result of 0 means the snapshot failed or no entry matched.
            IntPtr snapshot = NativeMethods.CreateToolhelp32Snapshot(2u, 0);
            if (snapshot == NativeMethods.INVALID_HANDLE_VALUE) return 0;
            try {
                ProcessEntry32 entry = new ProcessEntry32();
                // Size must be set before Process32First, or the enumeration call fails.
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
                uint current = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
                if (NativeMethods.Process32First(snapshot, ref entry)) {
                    do { if (entry.ProcessId == current) return entry.ParentProcessId; } while (NativeMethods.Process32Next(snapshot, ref entry));
                }
                return 0;
            } finally { NativeMethods.CloseHandle(snapshot); }
        }
    }

    internal static class ComIdentity {
        /// <summary>
        /// Compares by each object's IUnknown pointer rather than by managed reference, so two
        /// wrappers or interface views of one native object count as the same. A null argument on
        /// either side gives false.
        /// </summary>
        internal static bool IsSame(object left, object right) {
            if (left == null || right == null) return false;
            IntPtr leftUnknown = IntPtr.Zero;
            IntPtr rightUnknown = IntPtr.Zero;
            try {
                leftUnknown = Marshal.GetIUnknownForObject(left);
                rightUnknown = Marshal.GetIUnknownForObject(right);
                return leftUnknown == rightUnknown;
            } finally {
                // GetIUnknownForObject adds a reference, so each non-zero pointer is released
                // here, even when the second call throws.
                if (leftUnknown != IntPtr.Zero) Marshal.Release(leftUnknown);
                if (rightUnknown != IntPtr.Zero) Marshal.Release(rightUnknown);
            }
        }
    }
}
