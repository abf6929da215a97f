using System;

namespace velvoVel.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Compares two app versions such as "4.30.27" part by part as numbers, so that 4.4.0 comes before 4.30.27; a
        /// version that is not of that form is compared as text.
        /// </summary>
        public static int CompareVersionTo(this string version, string other)
        {
            Version thisVersion, otherVersion;
            if (Version.TryParse(version, out thisVersion) && Version.TryParse(other, out otherVersion))
                return thisVersion.CompareTo(otherVersion);
            // If either side fails to parse, such as "4" or "4.30.22-beta", the strings are
            // compared as text; a null version throws here.
            return version.CompareTo(other);
        }
    }
}
