/*
 * Converts a combined move file between its binary form and an editable tree, in both directions.
 * ConvertBin reads a three-value header and splits the rest into a chunk block and an FCB block.
 * It moves the offset/hash and per-move resource tables out of the FCB into static collections,
 * then cuts the chunk block into per-move chunks that MoveBinDataChunk decodes into
 * MoveBinDataChunkItem children. ConvertXml reverses this: it re-encodes the children, rebuilds
 * the FCB tables from the static collections onto the FCB object, and writes the header, chunks
 * and FCB. ParseXML builds, from an XML element tree, the MoveBinDataChunkItem tree that
 * ConvertXml takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Gibbed.Dunia2.FileFormats;
using Gibbed.IO;

namespace ModInstallerData
{
    public class CCombinedMoveFile
    {
        /// <summary>
        /// Read by OffsetsHashesArray_Serialize when writing; being static, it is shared by every
        /// instance and is reset at the start of ConvertXml.
        /// </summary>
        public static List<OffsetsHashesArrayItem> offsetsHashesArray;
        /// <summary>
        /// Filled by ConvertBin from each offsetsArray/hashesArray node and keyed by offset, so Add
        /// throws if an offset appears twice.
        /// </summary>
        public static Dictionary<uint, ulong> offsetsHashesDict;
        /// <summary>
        /// Keyed by resource path id, used by both directions and reset at the start of each
        /// Convert call.
        /// </summary>
        public static Dictionary<ulong, PerMoveResourceInfoItem> perMoveResourceInfos;
        /// <summary>
        /// These values are compared with BinaryObject.NameHash in OffsetsHashesArray_Serialize; a
        /// node whose hash is not listed here gets no offset/hash arrays written.
        /// </summary>
        public enum ParamNames : uint
        {
            ANIMPARAM = 3324928103,
            POSEANIMPARAM = 698988808,
            MOTIONMATCHINGPARAM = 2395932676,
            BLENDPARAM = 1608936243,
            CURVEPARAM = 3020094394,
            CLIPPARAM = 438514225,
            LAYERPARAM = 1304798653,
            LOOAKATPARAM = 3106312372,
            MOVEBLENDPARAM = 1606123814,
            MOVESTATEPARAM = 3105302744,
            PMSVALUEPARAM = 2803151549,
            RAGDOLLPARAM = 1761566118,
            SECONDARYMOTIONPARAM = 670538874,
            BLENDADJUSTPARAM = 1387024244,
            MOTIONMATCHINGANIMSPEEDPARAM = 2695365952,
            MOTIONMATCHINGANIMMOTIONPARAM = 2309232124,
        }
        public CCombinedMoveFile() {}
        /// <summary>
        /// Returns both outputs as null for an unsupported version; otherwise it disposes the
        /// reader and the caller's stream before returning, so the stream cannot be read again
        /// afterwards.
        /// </summary>
        public void ConvertBin(Stream CombinedMoveFileStream, GameType currentGame, out MoveBinDataChunkItem moveBinDataChunkItem, out BinaryObjectFile fcbBinaryObjectFile)
        {
            offsetsHashesDict = new Dictionary<uint, ulong>();
            perMoveResourceInfos = new Dictionary<ulong, PerMoveResourceInfoItem>();
            moveBinDataChunkItem = new MoveBinDataChunkItem();
            
            // Read Header
            BinaryReader reader = new BinaryReader(CombinedMoveFileStream);
            uint version = reader.ReadUInt32();
            uint binFileSize = reader.ReadUInt32();
            uint fcbFileSize = reader.ReadUInt32();
            // Only versions 64 and 65 are handled, and this early return leaves the stream open.
            if(version != 64 && version != 65)
            {
            	moveBinDataChunkItem = null;
                fcbBinaryObjectFile = null;
                return;
        	}
             // Stored so that ConvertXml can write the same version back.
             moveBinDataChunkItem.Fields.Add("Version", version.ToString());

            // Split Files
            byte[] chunksBytes = reader.ReadBytes((int)binFileSize);
            byte[] fcbBytes = reader.ReadBytes((int)fcbFileSize);

            // Load FCB
            BinaryObjectFile fcb = new BinaryObjectFile();
            fcb.Deserialize(new MemoryStream(fcbBytes));
            fcbBinaryObjectFile = fcb;

            // Parse FCB Data
            foreach (var binaryObject in fcb.Root.Children)
            {
                // Fields are cleared after parsing so that the Serialize methods in ConvertXml can
                // Add them again to this same FCB object without a duplicate-key exception.
                if (binaryObject.Fields.Count == 2 && binaryObject.Fields.ContainsKey(CRC32.Hash("offsetsArray")) && binaryObject.Fields.ContainsKey(CRC32.Hash("hashesArray")))
                {
                    OffsetsHashesArray_Deserialize(binaryObject.Fields);
                    binaryObject.Fields.Clear();
                }
                else if (binaryObject.Fields.Count == 3 && 
                	binaryObject.Fields.ContainsKey(CRC32.Hash("rootNodeIds")) && binaryObject.Fields.ContainsKey(CRC32.Hash("resourcePathIds")))
	            {
	                // The check above does not test for sizes, but PerMoveResourceInfo_Deserialize
	                // looks it up, so a third field with another name throws KeyNotFoundException.
	                PerMoveResourceInfo_Deserialize(binaryObject.Fields);
	                binaryObject.Fields.Clear();
	            }
            }

            // Parse Bin Data
            uint fcbpos = 0;
            MemoryStream uncompressedchunks = new MemoryStream(chunksBytes);
            // One chunk is read per resource entry, back to back; their order in the block need
            // not match dictionary order because each chunk is identified by its own leading
            // bytes.
            for (int i = 0; i < perMoveResourceInfos.Count(); i++)
            {
                long currPos = uncompressedchunks.Position;
                ulong resourceRootNodeHash = BitConverter.ToUInt64(uncompressedchunks.ReadBytes(8));

                // Seeking back after peeking the first 8 bytes as the resource path id means the
                // chunk handed to MoveBinDataChunk still starts with them; an id absent from
                // perMoveResourceInfos throws KeyNotFoundException.
                uncompressedchunks.Seek(currPos, SeekOrigin.Begin);
                PerMoveResourceInfoItem thisinfo = perMoveResourceInfos[resourceRootNodeHash];
                uint thissize = thisinfo.size;
                byte[] chunkData = uncompressedchunks.ReadBytes((int)thissize);
                MoveBinDataChunk mdc = new MoveBinDataChunk(fcbpos, currentGame);
                MoveBinDataChunkItem moveBinDataChunk = mdc.Deserialize(chunkData, thisinfo.rootNodeId);
                moveBinDataChunkItem.Children.Add(moveBinDataChunk);
                // fcbpos is each chunk's start offset inside the chunk block: with sizes 256 and
                // 128, the two chunks get 0 and 256.
                fcbpos += thissize;
            }
            reader.Dispose();
            CombinedMoveFileStream.Dispose();
        }
        /// <summary>
        /// moveBinDataChunkItem must carry the Version field that ConvertBin stores;
        /// fcbBinaryObjectFile is changed in place by having arrays added to its root children.
        /// </summary>
        public void ConvertXml(MemoryStream outFile, MoveBinDataChunkItem moveBinDataChunkItem, BinaryObjectFile fcbBinaryObjectFile, GameType currentGame)
        {
            // Both collections start empty here and are only read after the chunk loop, so the FCB
            // arrays reflect whatever they hold at that point; if they stay empty, no arrays are
            // added.
            offsetsHashesArray = new List<OffsetsHashesArrayItem>();
            perMoveResourceInfos = new Dictionary<ulong, PerMoveResourceInfoItem>();

            // Head Data
            uint version = uint.Parse(moveBinDataChunkItem.Fields["Version"]);

            // Serialize MoveBinDataChunk
            List<byte[]> chunksBytes = new List<byte[]>();
            uint fcbpos = 0;
            for (int i = 0; i < moveBinDataChunkItem.Children.Count(); i++)
            {
                MoveBinDataChunk mdc = new MoveBinDataChunk(fcbpos, currentGame);
                byte[] chunkData = mdc.Serialize(moveBinDataChunkItem.Children[i]);
                chunksBytes.Add(chunkData);
                // The running offset mirrors ConvertBin, so each chunk is told where it will start
                // in the combined block.
                fcbpos += (uint)chunkData.Length;
            }
            byte[] chunksCombined = chunksBytes.SelectMany(byteArr => byteArr).ToArray();

            // Serialize FCB
            foreach (var binaryObject in fcbBinaryObjectFile.Root.Children)
            {
                OffsetsHashesArray_Serialize(binaryObject);
                PerMoveResourceInfo_Serialize(binaryObject);
            }
            MemoryStream fcbStream = new MemoryStream();
            fcbBinaryObjectFile.Serialize(fcbStream);
            byte[] fcbBytes = fcbStream.ToArray();

            // Write to File
            outFile.WriteValueU32(version);
            outFile.WriteValueU32((uint)chunksCombined.Length);
            outFile.WriteValueU32((uint)fcbBytes.Length);
            outFile.WriteBytes(chunksCombined);
            outFile.WriteBytes(fcbBytes);
        }
        
		/// <summary>
		/// Pairs the two unpacked arrays by index, with 4-byte offsets and 8-byte hashes, so both
		/// must hold the same number of entries.
		/// </summary>
		private void OffsetsHashesArray_Deserialize(Dictionary<uint, byte[]> node)
		{
		    var offsetsArrayBytes = node[CRC32.Hash("offsetsArray")];
		    var hashesArrayBytes = node[CRC32.Hash("hashesArray")];
		    List<byte[]> listOffsetsArrayBytes = Helpers.UnpackArray(offsetsArrayBytes, 4);
		    List<byte[]> listHashesArrayBytes = Helpers.UnpackArray(hashesArrayBytes, 8);
		
		    for (int i = 0; i < listOffsetsArrayBytes.Count(); i++)
		    {
		        offsetsHashesDict.Add(BitConverter.ToUInt32(listOffsetsArrayBytes[i], 0), BitConverter.ToUInt64(listHashesArrayBytes[i], 0));
		    }
		}
		
		private void OffsetsHashesArray_Serialize(BinaryObject node)
		{
			if(!Enum.IsDefined(typeof(ParamNames), node.NameHash)) 
			{
				return;
			}
		    List<byte[]> offsetsT = new List<byte[]>();
		    List<byte[]> hashesT = new List<byte[]>();
		
		    for (int i = 0; i < offsetsHashesArray.Count(); i++)
		    {
		        // Entries are kept in list order, filtered to the param that this node's name hash
		        // stands for.
		        if ((uint)offsetsHashesArray[i].param == node.NameHash)
		        {
		            offsetsT.Add(BitConverter.GetBytes(offsetsHashesArray[i].offset));
		            hashesT.Add(BitConverter.GetBytes(offsetsHashesArray[i].hash));
		        }
		    }
		    if (offsetsT.Count() > 0)
		    {
		        // Each array is prefixed with its 4-byte element count, so two matching entries
		        // give a 12-byte offsetsArray and a 20-byte hashesArray.
		        offsetsT.Insert(0, BitConverter.GetBytes(offsetsT.Count()));
		        hashesT.Insert(0, BitConverter.GetBytes(hashesT.Count()));
		        node.Fields.Add(CRC32.Hash("offsetsArray"), offsetsT.SelectMany(byteArr => byteArr).ToArray());
		        node.Fields.Add(CRC32.Hash("hashesArray"), hashesT.SelectMany(byteArr => byteArr).ToArray());
		    }
		}
		
		/// <summary>
		/// Keys each entry by its resource path id, which ConvertBin matches against the first 8
		/// bytes of each chunk; a repeated path id makes Add throw.
		/// </summary>
		private void PerMoveResourceInfo_Deserialize(Dictionary<uint, byte[]> node)
		{
		    var sizesArrayBytes = node[CRC32.Hash("sizes")];
		    var rootNodeIdsBytes = node[CRC32.Hash("rootNodeIds")];
		    var resourcePathIdsBytes = node[CRC32.Hash("resourcePathIds")];
		    List<byte[]> sizesBytes = Helpers.UnpackArray(sizesArrayBytes, 4);
		    List<byte[]> rootNodeIdssBytes = Helpers.UnpackArray(rootNodeIdsBytes, 8);
		    List<byte[]> resourcePathIdssBytes = Helpers.UnpackArray(resourcePathIdsBytes, 8);
		
		    for (int i = 0; i < sizesBytes.Count(); i++)
		    {
		        perMoveResourceInfos.Add(BitConverter.ToUInt64(resourcePathIdssBytes[i], 0), new PerMoveResourceInfoItem(BitConverter.ToUInt32(sizesBytes[i], 0), BitConverter.ToUInt64(rootNodeIdssBytes[i], 0)));
		    }
		}
		
		private void PerMoveResourceInfo_Serialize(BinaryObject node)
		{			
		    // Only the node with this name hash receives the three arrays; all other nodes are
		    // left unchanged.
		    if (node.NameHash != 1650810464u) return;
		    List<byte[]> sizesT = new List<byte[]>();
		    List<byte[]> rootNodeIdsT = new List<byte[]>();
		    List<byte[]> resourcePathIdsT = new List<byte[]>();
		    foreach (KeyValuePair<ulong, PerMoveResourceInfoItem> item in perMoveResourceInfos)
		    {
		        sizesT.Add(BitConverter.GetBytes(item.Value.size));
		        rootNodeIdsT.Add(BitConverter.GetBytes(item.Value.rootNodeId));
		        resourcePathIdsT.Add(BitConverter.GetBytes(item.Key));
		    }
		    if (sizesT.Count() > 0)
		    {
		        // Uses the same count prefix as the offset arrays: three entries give a 16-byte
		        // sizes array and 28-byte id arrays.
		        sizesT.Insert(0, BitConverter.GetBytes(sizesT.Count()));
		        rootNodeIdsT.Insert(0, BitConverter.GetBytes(rootNodeIdsT.Count()));
		        resourcePathIdsT.Insert(0, BitConverter.GetBytes(resourcePathIdsT.Count()));
		        node.Fields.Add(CRC32.Hash("sizes"), sizesT.SelectMany(byteArr => byteArr).ToArray());
		        node.Fields.Add(CRC32.Hash("rootNodeIds"), rootNodeIdsT.SelectMany(byteArr => byteArr).ToArray());
		        node.Fields.Add(CRC32.Hash("resourcePathIds"), resourcePathIdsT.SelectMany(byteArr => byteArr).ToArray());
		    }
		}
		
        /// <summary>
        /// Recursively maps an element's name to Type, its attributes to Fields and its child
        /// elements, in document order, to Children; namespaced names keep the {namespace} prefix
        /// that XName.ToString adds.
        /// </summary>
        public static MoveBinDataChunkItem ParseXML(XElement root)
        {
            MoveBinDataChunkItem xmlobject = new MoveBinDataChunkItem();
            xmlobject.Type = root.Name.ToString();
            
            foreach (XAttribute xAttribute in root.Attributes())
            {
                xmlobject.Fields.Add(xAttribute.Name.ToString(), xAttribute.Value);
            }

            foreach (XElement xElement in root.Elements())
            {
                xmlobject.Children.Add(CCombinedMoveFile.ParseXML(xElement));
            }

            return xmlobject;
        }
    }
}
