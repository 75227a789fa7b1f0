/*
 * Turns kernel device paths into drive-letter or UNC paths and derives a display name for a
 * program. ResolvePath swaps the leading device segment for a drive letter found by
 * GetDriveLetter, which asks kernel32's QueryDosDevice about each letter A to Z. ResolveName then
 * reads the resolved file's version description and falls back to the bare file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WindowsFirewallControl.Logger;

namespace WindowsFirewallControl.Services
{
    public static class RulesService
    {
        public static string ResolvePath(string input, int processId)
        {
            // Example: "\device\mup\srv\share\a.exe" keeps "\srv\share\a.exe" after Substring(11),
            // and the extra leading backslash makes the UNC path "\\srv\share\a.exe". The match is
            // case-sensitive.
            if (input.Contains("\\device\\mup\\"))
                return $"\\{input.Substring(11, input.Length - 11)}";

            // Each of these markers, including the empty string, becomes the single "System" value
            // that ResolveName recognises.
            if (input.Equals("System") || input.Equals(string.Empty) || input.Equals("'%%14593") || input.Equals("-"))
                return "System";

            try
            {
                // "\Device\HarddiskVolume3\Windows\a.exe" gives devicePath
                // "\Device\HarddiskVolume3", which becomes "C:" if that letter maps to it. With no
                // matching letter the prefix is replaced by an empty string. Fewer than two
                // segments throws and lands in the catch.
                var split = input.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                var devicePath = $"\\{split[0]}\\{split[1]}";
                var resolvedPath = input.Replace(devicePath, GetDriveLetter(devicePath));

                // A path containing '~', as in short 8.3 names, is normalised with
                // Path.GetFullPath.
                if (resolvedPath.Contains('~'))
                    resolvedPath = Path.GetFullPath(resolvedPath);

                return resolvedPath;
            }
            catch (Exception ex)
            {
                // On any failure the input comes back unchanged, so callers still get a string.
                Log.Warning(201, "Resolving the path of the program has failed.", $"Input: {input}", ex);
                return input;
            }
        }

        public static string ResolveName(string input)
        {
            return string.IsNullOrEmpty(input) ? null : input.Equals("System") ? "NT Kernel & System" : GetFileName(input);
        }

        private static string GetDriveLetter(string devicePath)
        {
            // QueryDosDevice writes each letter's target into this buffer, capped at 250
            // characters. Clearing it on each pass stops a previous letter's target from being
            // compared.
            var target = new StringBuilder(250);

            for (var c = 'A'; c <= 'Z'; c++)
            {
                target.Clear();

                QueryDosDevice($"{c}:", target, 250);

                // The comparison ignores case, and the first matching letter wins.
                if (string.Compare(target.ToString(), devicePath, StringComparison.OrdinalIgnoreCase) != 0) continue;

                return $"{c}:";
            }

            return string.Empty;
        }

        [DllImport("kernel32.dll", EntryPoint = "QueryDosDevice")]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        private static string GetFileName(string appPath)
        {
            try
            {
                // The trimmed version-resource description is preferred. A blank description, or
                // any exception such as a missing file, falls back to the last path segment.
                if (!string.IsNullOrWhiteSpace(FileVersionInfo.GetVersionInfo(appPath).FileDescription))
                    return FileVersionInfo.GetVersionInfo(appPath).FileDescription.Trim();

                return Path.GetFileName(appPath);
            }
            catch
            {
                return Path.GetFileName(appPath);
            }
        }
    }
}
