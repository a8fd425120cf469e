/*
 * Build metadata held as compile-time string constants plus one bool, describing the source
 * revision and the version numbers derived from it.
 */
namespace ExeServer.Properties
{
    internal class ThisAssembly
    {
        public ThisAssembly()
        {
        }
        public static class Git
        {
            public const bool IsDirty = false;
            /// <summary>
            /// Text copy of IsDirty for places that need a string rather than a bool.
            /// </summary>
            public const string IsDirtyString = "false";
            public const string RepositoryUrl = "M:/Engineering/Working/Application SW/DotNet/repos/S890";
            public const string Branch = "master";
            public const string Commit = "e9f5a8a";
            public const string Sha = "e9f5a8a2a73247977d3a99e0629597ca7024964d";
            public const string CommitDate = "2025-09-30T16:22:33-07:00";
            public const string Commits = "38";
            /// <summary>
            /// Joins BaseTag, Commits and "g" plus Commit with dashes, so v1.0.0, 38 and e9f5a8a
            /// give v1.0.0-38-ge9f5a8a.
            /// </summary>
            public const string Tag = "v1.0.0-38-ge9f5a8a";
            public const string BaseTag = "v1.0.0";
            public static class SemVer
            {
                public const string Major = "1";
                public const string Minor = "0";
                /// <summary>
                /// Equals Commits (38) rather than BaseVersion's Patch of 0.
                /// </summary>
                public const string Patch = "38";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "Tag";
            }
            public static class BaseVersion
            {
                public const string Major = "1";
                public const string Minor = "0";
                public const string Patch = "0";
            }
        }
    }
}
