using System;

namespace Copyless
{
    // One release as the feed describes it.
    internal class ReleaseInfo
    {
        public string Tag;
        public Version Version;
        public string Url; // the release's .exe
    }
}
