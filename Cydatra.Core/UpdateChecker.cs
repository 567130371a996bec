/*
 * Compares semantic version strings and verifies downloaded files by SHA-256. SplitSemver parses a
 * version into three numbers and a pre-release tag, CompareSemver orders two parsed versions, and
 * IsNewer and NormalizeVersion build on that; empty or unparseable versions throw FormatException,
 * which callers such as UpdateNoticePolicy catch.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cydatra.Core {
    /// <summary>
    /// Сравнение версий (semver) и проверка контрольной суммы скачанного файла.
    /// </summary>
    public static class UpdateChecker {
        public static bool IsNewer(string current, string candidate) {
            // Argument order is swapped: the candidate goes first, so true means the candidate is
            // strictly greater than current.
            return CompareSemver(candidate, current) > 0;
        }

        public static int CompareSemver(string a, string b) {
            SemverParts left = SplitSemver(a);
            SemverParts right = SplitSemver(b);
            // Major, minor and patch compare as integers, so 1.10.0 is above 1.9.0.
            for (int i = 0; i < 3; i++) {
                if (left.Numbers[i] != right.Numbers[i]) {
                    return left.Numbers[i].CompareTo(right.Numbers[i]);
                }
            }

            bool leftPrerelease = left.Prerelease.Length > 0;
            bool rightPrerelease = right.Prerelease.Length > 0;
            if (leftPrerelease != rightPrerelease) {
                return leftPrerelease ? -1 : 1; // релиз старше любой пред-версии
            }

            // Numbers are equal and both sides are releases or both pre-releases; two releases
            // compare equal here because both tags are empty.
            return ComparePrerelease(left.Prerelease, right.Prerelease);
        }

        private static int ComparePrerelease(string x, string y) {
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length) {
                // Digit runs are compared numerically, every other character one at a time by code
                // point, so dots and letters compare ordinally.
                bool dx = x[i] >= '0' && x[i] <= '9';
                bool dy = y[j] >= '0' && y[j] <= '9';
                if (dx && dy) {
                    int si = i, sj = j;
                    while (i < x.Length && x[i] >= '0' && x[i] <= '9') i++;
                    while (j < y.Length && y[j] >= '0' && y[j] <= '9') j++;
                    // Leading zeros are dropped, then the longer number is larger: "rc.10" beats
                    // "rc.9", while "01" equals "1" and scanning continues.
                    string nx = x.Substring(si, i - si).TrimStart('0');
                    string ny = y.Substring(sj, j - sj).TrimStart('0');
                    if (nx.Length != ny.Length) {
                        return nx.Length.CompareTo(ny.Length);
                    }
                    int c = string.CompareOrdinal(nx, ny);
                    if (c != 0) {
                        return c;
                    }
                } else {
                    if (x[i] != y[j]) {
                        return x[i].CompareTo(y[j]);
                    }
                    i++;
                    j++;
                }
            }
            // When one tag is a prefix of the other, the side with more left over is larger: "rc"
            // is below "rc.1".
            return (x.Length - i).CompareTo(y.Length - j);
        }

        public static string FileSha256(string path) {
            using (SHA256 sha = SHA256.Create()) {
                // Opens read-only with FileShare.Read so other readers may keep the file open; a
                // missing file throws.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // SHA-256 gives 32 bytes, written as 64 lowercase hex characters.
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder hex = new StringBuilder(hash.Length * 2);
                    foreach (byte value in hash) {
                        hex.Append(value.ToString("x2"));
                    }
                    return hex.ToString();
                }
            }
        }

        public static bool VerifyFileSha256(string path, string expectedHex) {
            // An empty expected hash returns false without reading the file; otherwise the
            // expected value is trimmed and lowercased to match FileSha256's output.
            return !string.IsNullOrEmpty(expectedHex)
                && string.Equals(FileSha256(path), expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }

        public static string NormalizeVersion(string version) {
            SemverParts parts = SplitSemver(version);
            // Drops pre-release and build metadata: "v1.2.3-beta+7" becomes "1.2.3", and "1.2"
            // becomes "1.2.0".
            return parts.Numbers[0].ToString(CultureInfo.InvariantCulture) + "."
                + parts.Numbers[1].ToString(CultureInfo.InvariantCulture) + "."
                + parts.Numbers[2].ToString(CultureInfo.InvariantCulture);
        }

        private static SemverParts SplitSemver(string version) {
            if (string.IsNullOrEmpty(version)) {
                throw new FormatException("Empty version");
            }

            string core = version.Trim();
            // A leading 'v' or 'V' is ignored.
            if (core.StartsWith("v", StringComparison.OrdinalIgnoreCase)) {
                core = core.Substring(1);
            }

            string prerelease = string.Empty;
            // The pre-release tag starts after the first '-', so "1.0.0-rc-2" has the tag "rc-2".
            int dash = core.IndexOf('-');
            if (dash >= 0) {
                prerelease = core.Substring(dash + 1);
                core = core.Substring(0, dash);
            }

            // Build metadata after '+' is dropped from whichever part holds it.
            int prereleasePlus = prerelease.IndexOf('+');
            if (prereleasePlus >= 0) {
                prerelease = prerelease.Substring(0, prereleasePlus);
            }

            int corePlus = core.IndexOf('+');
            if (corePlus >= 0) {
                core = core.Substring(0, corePlus);
            }

            string[] pieces = core.Split('.');
            int[] numbers = new int[3];
            for (int i = 0; i < 3; i++) {
                // Missing pieces stay 0 and pieces past the third are ignored; a piece that is
                // empty, signed or too large for int throws, as in "1..2".
                if (i < pieces.Length
                    && !int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) {
                    throw new FormatException("Bad semver: " + version);
                }
            }

            return new SemverParts { Numbers = numbers, Prerelease = prerelease };
        }

        private struct SemverParts {
            public int[] Numbers;
            public string Prerelease;
        }
    }
}
