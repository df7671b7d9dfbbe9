using System;

namespace ModInstallerData
{
    public class MoveBinDataChunk
    {
        public MoveBinDataChunk(uint fcbPos, GameType currentGame)
        {
        }

        public MoveBinDataChunkItem Deserialize(byte[] chunkData, ulong rootNodeId)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }

        public byte[] Serialize(MoveBinDataChunkItem item)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }
    }
}
