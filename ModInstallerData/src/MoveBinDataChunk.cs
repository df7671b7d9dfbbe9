// One chunk of the bin part of combinedmovefile.bin (CCombinedMoveFile) as a MoveBinDataChunkItem
// tree, and back. The code shows only that a chunk starts with its 8-byte resource path id, that
// hashes travel through the FCB's offsets/hashes tables (CCombinedMoveFile.offsetsHashesDict on
// reading, offsetsHashesArray on writing, with offsets counted from the start of the bin part)
// and that the replace code matches roots by their "hash" and "count" fields and nodes by their
// "Class" field. The rest of the layout is the smallest that the reader and writer below agree on
// (little-endian; a text is BinaryWriter's: 7-bit-encoded byte length, then UTF-8):
//   chunk = u64 resourcePathId, node
//   node  = text class, u32 fieldCount, fieldCount * (text key, value), u32 childCount, childCount * node
//   value = u64 0 when key is a CCombinedMoveFile.ParamNames name (the hash is in the FCB table
//           at this offset, for that param), else text
// The root item gets the fields "hash" (the resource path id) and "rootNodeId" (from the
// PerMoveResourceInfo), every item the field "Class" (= Type); a root added by a replace block
// must carry hash and rootNodeId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModInstallerData
{
    public class MoveBinDataChunk
    {
        private readonly uint fcbPos;

        public MoveBinDataChunk(uint fcbPos, GameType currentGame)
        {
            this.fcbPos = fcbPos;
        }

        public MoveBinDataChunkItem Deserialize(byte[] chunkData, ulong rootNodeId)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(chunkData));
            ulong hash = reader.ReadUInt64();
            MoveBinDataChunkItem item = ReadNode(reader);
            item.Fields["hash"] = hash.ToString();
            item.Fields["rootNodeId"] = rootNodeId.ToString();
            return item;
        }

        public byte[] Serialize(MoveBinDataChunkItem item)
        {
            MemoryStream output = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(output);
            ulong hash = ulong.Parse(item.Fields["hash"]);
            writer.Write(hash);
            WriteNode(writer, item, true);
            writer.Flush();
            CCombinedMoveFile.perMoveResourceInfos[hash] = new PerMoveResourceInfoItem((uint)output.Length, ulong.Parse(item.Fields["rootNodeId"]));
            return output.ToArray();
        }

        private MoveBinDataChunkItem ReadNode(BinaryReader reader)
        {
            MoveBinDataChunkItem item = new MoveBinDataChunkItem { Type = reader.ReadString() };
            item.Fields["Class"] = item.Type;
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                string key = reader.ReadString();
                if (Enum.GetNames(typeof(CCombinedMoveFile.ParamNames)).Contains(key))
                {
                    item.Fields[key] = CCombinedMoveFile.offsetsHashesDict[fcbPos + (uint)reader.BaseStream.Position].ToString();
                    reader.ReadUInt64();
                }
                else
                {
                    item.Fields[key] = reader.ReadString();
                }
            }
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                item.Children.Add(ReadNode(reader));
            }
            return item;
        }

        private void WriteNode(BinaryWriter writer, MoveBinDataChunkItem item, bool isRoot)
        {
            writer.Write(item.Fields.GetValueOrDefault("Class", item.Type));
            List<KeyValuePair<string, string>> fields = item.Fields.Where(f => f.Key != "Class" && !(isRoot && (f.Key == "hash" || f.Key == "rootNodeId"))).ToList();
            writer.Write(fields.Count);
            foreach (KeyValuePair<string, string> field in fields)
            {
                writer.Write(field.Key);
                if (Enum.GetNames(typeof(CCombinedMoveFile.ParamNames)).Contains(field.Key))
                {
                    CCombinedMoveFile.offsetsHashesArray.Add(new OffsetsHashesArrayItem(fcbPos + (uint)writer.BaseStream.Position, ulong.Parse(field.Value), Enum.Parse<CCombinedMoveFile.ParamNames>(field.Key)));
                    writer.Write(0UL);
                }
                else
                {
                    writer.Write(field.Value);
                }
            }
            writer.Write(item.Children.Count);
            foreach (MoveBinDataChunkItem child in item.Children)
            {
                WriteNode(writer, child, false);
            }
        }
    }
}
