// Stand-in for NuGet.SemanticVersion as the Squirrel update manager hands it out (Squirrel is served by
// no package registry): a version number with an optional pre-release tag ("1.2.3-beta"), parsed from
// release file names and compared so that a pre-release sorts below its release.
using System;

namespace NuGet
{
    public class SemanticVersion : IComparable<SemanticVersion>
    {
        public Version Version { get; }
        public string SpecialVersion { get; }

        public SemanticVersion(Version version, string specialVersion = "")
        {
            Version = version;
            SpecialVersion = specialVersion ?? "";
        }

        public static SemanticVersion Parse(string text)
        {
            int dash = text.IndexOf('-');
            return dash < 0 ? new SemanticVersion(Version.Parse(text)) : new SemanticVersion(Version.Parse(text.Substring(0, dash)), text.Substring(dash + 1));
        }

        public int CompareTo(SemanticVersion other)
        {
            int result = Version.CompareTo(other.Version);
            if (result != 0 || SpecialVersion == other.SpecialVersion) return result;
            if (SpecialVersion.Length == 0) return 1;
            if (other.SpecialVersion.Length == 0) return -1;
            return string.CompareOrdinal(SpecialVersion, other.SpecialVersion);
        }

        public override string ToString()
        {
            return SpecialVersion.Length == 0 ? Version.ToString() : Version + "-" + SpecialVersion;
        }
    }
}
