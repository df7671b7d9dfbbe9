using System;
using System.Collections.Generic;
using System.IO;

namespace ModInstallerData.Tests
{
    /// <summary>
    /// A temporary folder that is SharedFunctions.BaseDir for one test and is deleted after it.
    /// Classes deriving from it join the "BaseDir" collection, so they never run side by side.
    /// </summary>
    public abstract class TempBaseDir : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "mi-" + Guid.NewGuid().ToString("N")) + "/";

        protected TempBaseDir()
        {
            Directory.CreateDirectory(dir);
            SharedFunctions.BaseDir = dir;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>SharedFunctions as MainClass sets it up before the packages load.</summary>
        protected static SharedFunctions NewShared(GameType game = GameType.FarCry5)
        {
            return new SharedFunctions("v1.0", game) { Packages = new List<Package>(), IncludeFile = new(), IncludeFileOption = new() };
        }
    }
}
