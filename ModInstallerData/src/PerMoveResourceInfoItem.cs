/*
 * Size and root node id for one move chunk, looked up by resource path id.
 */
namespace ModInstallerData
{
    public class PerMoveResourceInfoItem
    {
        public uint size { get; set; }
        public ulong rootNodeId { get; set; }

        public PerMoveResourceInfoItem(uint size, ulong rootNodeId)
        {
            this.size = size;
            this.rootNodeId = rootNodeId;
        }
    }
}
