/*
 * Generic tree node for decoded move data, with a Type string, string-keyed string Fields and
 * child nodes; both collections start empty.
 */
using System;
using System.Collections.Generic;

namespace ModInstallerData
{
    public class MoveBinDataChunkItem
    {
        public string Type {
            get;
            set;
        }
        public List<MoveBinDataChunkItem> Children {
			get;
			set;
		} = new List<MoveBinDataChunkItem>();
        public Dictionary<string, string> Fields {
			get;
			set;
		} = new Dictionary<string, string>();
		
        /// <summary>
        /// Yields matches lazily in depth-first pre-order, each child before its own descendants;
        /// the node itself is never tested, and children without a uniqueID field are skipped but
        /// still searched.
        /// </summary>
        public IEnumerable<MoveBinDataChunkItem> GetDescendantChild(string uniqueID)
        {
            foreach (var child in Children)
            {
                var fields = child.Fields;

                if (fields.ContainsKey("uniqueID") && fields["uniqueID"] == uniqueID)
                {
                    yield return child;
                }

                foreach (var descendant in child.GetDescendantChild(uniqueID))
                {
                    yield return descendant;
                }
            }
        }
    }
}
