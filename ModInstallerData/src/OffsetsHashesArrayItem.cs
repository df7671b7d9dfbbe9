/*
 * One entry of the offset/hash table, tagged with the ParamNames node it belongs to.
 */
using Gibbed.IO;

namespace ModInstallerData
{
    public class OffsetsHashesArrayItem
    {
        public uint offset { get; set; }
        public ulong hash { get; set; }
        public CCombinedMoveFile.ParamNames param { get; set; }

        /// <summary>
        /// The cast is unchecked, so a value outside ParamNames is kept but never matches a node in
        /// OffsetsHashesArray_Serialize.
        /// </summary>
        public OffsetsHashesArrayItem(uint offset, ulong hash, uint fixupsParam)
        {
            this.offset = offset;
            this.hash = hash;
            this.param = (CCombinedMoveFile.ParamNames)fixupsParam;
        }
        public OffsetsHashesArrayItem(uint offset, ulong hash, CCombinedMoveFile.ParamNames fixupsParam)
        {
            this.offset = offset;
            this.hash = hash;
            this.param = fixupsParam;
        }
    }
}
