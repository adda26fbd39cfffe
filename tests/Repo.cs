using System;
using System.IO;
using Xunit;

// The engine tests set process-wide environment settings, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleRel.Tests
{
    static class Repo
    {
        // The checkout's root: the folder above this build that holds src/TorleRelUI.cs.
        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "src", "TorleRelUI.cs"))) d = d.Parent;
                return d?.FullName ?? throw new DirectoryNotFoundException("checkout root not found");
            }
        }
    }
}
