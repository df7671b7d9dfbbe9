using System;
using System.Xml;

namespace ModInstallerData
{
    public partial class MainClass
    {
        private XmlNode EditorSaveWriteNode(XmlDocument doc, XmlNode parent, int type, string hash, string value = "", string fieldType = "")
        {
            throw new NotImplementedException("Issue 7: editors.");
        }

        private string LoadImageFromResourcesToFile()
        {
            throw new NotImplementedException("Issue 7: editors.");
        }
    }
}
