// Stand-in for the object-file ("FCB") part of Gibbed.Dunia2.FileFormats (not served by any
// registry): BinaryObjectFile and BinaryObject, written from the mod installer's call sites.
// The callers show only that a file starts with the four bytes "nbCF"; the rest of the layout is
// this stand-in's own, the smallest that its reader and writer agree on (all little-endian):
//   file   = "nbCF" object
//   object = u32 nameHash, u32 fieldCount, fieldCount * (u32 hash, u32 length, length bytes),
//            u32 childCount, childCount * object
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gibbed.Dunia2.FileFormats
{
    public class BinaryObjectFile
    {
        private static readonly byte[] Magic = { 0x6E, 0x62, 0x43, 0x46 }; // "nbCF"

        public BinaryObject Root { get; set; }

        /// <summary>Reads a file from the stream's current position.</summary>
        public void Deserialize(Stream input)
        {
            var reader = new BinaryReader(input, Encoding.UTF8, true);
            if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic))
            {
                throw new FormatException("Not an object file: it does not start with \"nbCF\".");
            }
            Root = ReadObject(reader, null);
        }

        public void Serialize(Stream output)
        {
            var writer = new BinaryWriter(output, Encoding.UTF8, true);
            writer.Write(Magic);
            WriteObject(writer, Root);
            writer.Flush();
        }

        private static BinaryObject ReadObject(BinaryReader reader, BinaryObject parent)
        {
            var obj = new BinaryObject { NameHash = reader.ReadUInt32(), Parent = parent };
            for (uint i = reader.ReadUInt32(); i > 0; i--)
            {
                uint hash = reader.ReadUInt32();
                obj.Fields.Add(hash, reader.ReadBytes(checked((int)reader.ReadUInt32())));
            }
            for (uint i = reader.ReadUInt32(); i > 0; i--)
            {
                obj.Children.Add(ReadObject(reader, obj));
            }
            return obj;
        }

        private static void WriteObject(BinaryWriter writer, BinaryObject obj)
        {
            writer.Write(obj.NameHash);
            writer.Write((uint)obj.Fields.Count);
            foreach (var field in obj.Fields)
            {
                writer.Write(field.Key);
                writer.Write((uint)field.Value.Length);
                writer.Write(field.Value);
            }
            writer.Write((uint)obj.Children.Count);
            foreach (var child in obj.Children)
            {
                WriteObject(writer, child);
            }
        }
    }

    public class BinaryObject
    {
        public uint NameHash { get; set; }
        public Dictionary<uint, byte[]> Fields { get; } = new Dictionary<uint, byte[]>();
        public List<BinaryObject> Children { get; } = new List<BinaryObject>();

        /// <summary>Set when a file is read, an object is imported or copied. Callers attach
        /// objects with Children.Add, which cannot set it; GetDescendantChild therefore sets it
        /// again on every object it walks past.</summary>
        public BinaryObject Parent { get; set; }

        /// <summary>Every descendant (not this object) whose NameHash is nameHash, depth-first in
        /// pre-order, matches nested in matches included. The list is taken before it is returned,
        /// so the tree may be changed while it is enumerated.</summary>
        public IEnumerable<BinaryObject> GetDescendantChild(uint nameHash)
        {
            var found = new List<BinaryObject>();
            Collect(this, nameHash, found);
            return found;
        }

        private static void Collect(BinaryObject obj, uint nameHash, List<BinaryObject> found)
        {
            foreach (var child in obj.Children)
            {
                child.Parent = obj;
                if (child.NameHash == nameHash)
                {
                    found.Add(child);
                }
                Collect(child, nameHash, found);
            }
        }

        /// <summary>For every descendant (not this object, pre-order) whose NameHash is a key of
        /// objectHashToFieldHash and which has the field named by that key's value: the field's
        /// bytes as uppercase hex in stored order, e.g. {0x0F, 0xA0} gives "0FA0".</summary>
        public List<string> GetDescendantFields(Dictionary<uint, uint> objectHashToFieldHash)
        {
            var values = new List<string>();
            var stack = new Stack<BinaryObject>();
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                stack.Push(Children[i]);
            }
            while (stack.Count > 0)
            {
                var obj = stack.Pop();
                if (objectHashToFieldHash.TryGetValue(obj.NameHash, out uint fieldHash) && obj.Fields.TryGetValue(fieldHash, out byte[] value))
                {
                    values.Add(Convert.ToHexString(value));
                }
                for (int i = obj.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(obj.Children[i]);
                }
            }
            return values;
        }

        /// <summary>A deep copy of source (fields' bytes copied too). Its Parent is parent, or
        /// source.Parent when parent is null, so a copy meant to sit beside source (the callers
        /// pass (null, obj, -10) and add it to obj.Parent.Children) knows its parent; the caller
        /// adds it.</summary>
        public static BinaryObject MakeNewInstance(BinaryObject parent, BinaryObject source, int position)
        {
            var copy = new BinaryObject { NameHash = source.NameHash, Parent = parent ?? source.Parent };
            foreach (var field in source.Fields)
            {
                copy.Fields.Add(field.Key, (byte[])field.Value.Clone());
            }
            foreach (var child in source.Children)
            {
                copy.Children.Add(MakeNewInstance(copy, child, -1));
            }
            return copy;
        }
    }
}
