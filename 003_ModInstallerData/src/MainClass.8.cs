using System;

namespace ModInstallerData
{
    public partial class MainClass
    {
        public void SaveSettings()
        {
            throw new NotImplementedException("Issue 5: settings.");
        }

        public void GetConsole()
        {
            throw new NotImplementedException("Issue 5: command line.");
        }

        public void EasterEgg()
        {
            throw new NotImplementedException("Issue 5: command line.");
        }

        public void Prepacked_Create(string folder)
        {
            throw new NotImplementedException("Issue 5: command line.");
        }

        public void Prepacked_Unpack(string manifestFile)
        {
            throw new NotImplementedException("Issue 5: command line.");
        }
    }
}
