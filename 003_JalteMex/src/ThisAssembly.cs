/*
 * Build constants describing the source-control state: base tag version, semantic version, commits
 * since that tag and commit identity; all are const, so callers compile the values in.
 */
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace JalteMex;

internal class ThisAssembly
{
    public static class Git
    {
        public static class BaseVersion
        {
            public const string Major = "0";
            public const string Minor = "0";
            public const string Patch = "1";
        }

        public static class SemVer
        {
            public const string Major = "0";
            public const string Minor = "0";
            /// <summary>
            /// Equals BaseVersion.Patch plus Commits: 1 + 39 = 40.
            /// </summary>
            public const string Patch = "40";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
        /// <summary>
        /// default(bool) is false; IsDirtyString holds the same value as text.
        /// </summary>
        public const bool IsDirty = default(bool);
        public const string IsDirtyString = "false";
        public const string RepositoryUrl = "M:\\Engineering\\Working\\Application SW\\DotNet\\repos\\JalteMex.git";
        public const string Branch = "HEAD";
        public const string BaseTag = "v0.0.1";
        public const string Commit = "35656c8";
        public const string Sha = "35656c8fd2cc59cea9b1598a00d64444ec661456";
        public const string CommitDate = "2025-09-18T11:50:26-04:00";

        public const string Commits = "39";
        /// <summary>
        /// Joins BaseTag, Commits and the short Commit hash with dashes, prefixing the hash with g.
        /// </summary>
        public const string Tag = "v0.0.1-39-g35656c8";
    }
}
