using System;
using System.IO;
using ModInstallerData;

namespace ModInstaller_Data
{
    public static class OasisNew
    {
        public static void OasisDeserialize(Stream input, Stream output, GameType currentGame)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }

        public static void OasisSerialize(Stream input, Stream output, GameType currentGame)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }
    }

    public static class SoundInfo
    {
        public static void ConvertBin(Stream input, Stream output)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }

        public static void ConvertXml(Stream input, Stream output)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }
    }
}
