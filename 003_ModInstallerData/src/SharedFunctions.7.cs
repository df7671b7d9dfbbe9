using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Gibbed.Dunia2.FileFormats;

namespace ModInstallerData
{
    public partial class SharedFunctions
    {
        private void ReplacePackage_ReplaceSpBarkManager(XElement parentObject, XElement docParent)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }

        private void ReplacePackage_ReplaceRML(XElement parentObject, IEnumerable<XElement> templates, List<XElement> nodesToClear, XElement docParent, Dictionary<string, string> option, bool isRoot)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }

        private void ReplacePackage_ProcessNodesToClear(List<BinaryObject> nodesToClear, List<XElement> nodesToClearXml)
        {
            throw new NotImplementedException("Issue 4: replace packages.");
        }
    }
}
