/*
 * Turns a version-range string into a PackageVersionRange of optional minimum and maximum
 * versions, each with an inclusive flag. Parse first decides the form from the outer brackets. It
 * then splits the inner text on the comma and checks that the bounds are consistent. ParseVersion
 * reads each bound, so a bad version anywhere surfaces as FormatException naming the whole range.
 */
using System;

namespace JalneLia.Models
{
    /// <summary>
    /// Parses NuGet-style version ranges: "1.0" (&gt;= 1.0), "[1.0]" (exactly 1.0), "(1.0,)",
    /// "[1.0,2.0)", "(,2.0]". Throws FormatException on anything else.
    /// </summary>
    public static class PackageVersionRangeFactory
    {
        public static PackageVersionRange Parse(string i_Range)
        {
            var range = i_Range?.Trim();
            if (range.IsNullOrEmpty())
            {
                throw new FormatException("Empty version range");
            }

            // The input is trimmed first, so "  [1.0] " still has its brackets at index 0 and at
            // the end.
            var first = range[0];
            var last = range[range.Length - 1];
            if (first != '[' && first != '(')
            {
                // An unbracketed version is an inclusive minimum with no maximum: "1.5" gives
                // [1.5, unbounded).
                return new PackageVersionRange(ParseVersion(range, i_Range), true, null, false);
            }

            if (last != ']' && last != ')')
            {
                throw new FormatException($"Invalid version range ({i_Range})");
            }

            var includeMin = first == '[';
            var includeMax = last == ']';
            // For "[1.0,2.0)" the inner text is "1.0,2.0", giving parts "1.0" and "2.0", with the
            // minimum included and the maximum excluded.
            var parts = range.Substring(1, range.Length - 2).Split(',');
            if (parts.Length == 1)
            {
                // "[1.0]" is the only single-version form.
                if (!includeMin || !includeMax)
                {
                    throw new FormatException($"Invalid version range ({i_Range})");
                }
                var version = ParseVersion(parts[0], i_Range);
                return new PackageVersionRange(version, true, version, true);
            }

            // Three or more parts ("[1,2,3]") are rejected, and so is a range open at both ends
            // ("(,)").
            if (parts.Length != 2 || (parts[0].Trim().Length == 0 && parts[1].Trim().Length == 0))
            {
                throw new FormatException($"Invalid version range ({i_Range})");
            }

            var min = parts[0].Trim().Length == 0 ? null : ParseVersion(parts[0], i_Range);
            var max = parts[1].Trim().Length == 0 ? null : ParseVersion(parts[1], i_Range);
            // Rejects empty ranges: a minimum above the maximum, or equal bounds unless both are
            // inclusive. "[1.0,1.0]" passes, while "(1.0,1.0]" throws.
            if (min != null && max != null && (min > max || (min == max && !(includeMin && includeMax))))
            {
                throw new FormatException($"Invalid version range ({i_Range})");
            }

            return new PackageVersionRange(min, includeMin, max, includeMax);
        }

        private static Version ParseVersion(string i_Version, string i_Range)
        {
            var text = i_Version.Trim();
            // A bare major version ("2") means 2.0.
            if (!text.Contains('.'))
            {
                // Version.TryParse needs at least two components, so "2" becomes "2.0" before
                // parsing.
                text += ".0";
            }
            if (!Version.TryParse(text, out var version))
            {
                throw new FormatException($"Invalid version ({i_Version}) in range ({i_Range})");
            }
            return version;
        }
    }
}
