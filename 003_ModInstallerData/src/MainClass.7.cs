using System;

namespace ModInstallerData
{
    public partial class MainClass
    {
        public void Pack()
        {
            throw new NotImplementedException("Issue 3: pack.");
        }

        public void VerifyPatchFiles(Action afterDone)
        {
            throw new NotImplementedException("Issue 3: pack.");
        }

        public void ShowPatchHashes()
        {
            throw new NotImplementedException("Issue 3: pack.");
        }
    }
}
