/*
 * Holds constants describing the source-control state the assembly was built from: a dirty flag,
 * branch, commit identifiers, tag, and a version split into parts. Being const, the values are
 * copied into any code that reads them at build time.
 */
namespace Elsavio.FuelCell5
{
    internal class ThisAssembly
    {
        public static class Git
        {
            public const bool IsDirty = false;
            /// <summary>
            /// Mirrors IsDirty as text, so both must agree.
            /// </summary>
            public const string IsDirtyString = "false";
            public const string RepositoryUrl = "M:/Engineering/Working/Application SW/DotNet/repos/FuelCell5";
            public const string Branch = "master";
            public const string Commit = "452744b";
            public const string Sha = "452744b4434acf19dc1654c097796ffaf246ecac";
            public const string CommitDate = "2025-08-21T10:40:15-04:00";
            public const string Commits = "33";
            /// <summary>
            /// Joins BaseTag, Commits and Commit with a g prefix.
            /// </summary>
            public const string Tag = "v1.0.0-33-g452744b";
            public const string BaseTag = "v1.0.0";

            public static class SemVer
            {
                public const string Major = "1";
                public const string Minor = "0";
                /// <summary>
                /// Equals Commits here: 33 commits past the base patch of 0.
                /// </summary>
                public const string Patch = "33";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "Tag";
            }
            /// <summary>
            /// Splits BaseTag into its numeric parts.
            /// </summary>
            public static class BaseVersion
            {
                public const string Major = "1";
                public const string Minor = "0";
                public const string Patch = "0";
            }
        }
    }

}
