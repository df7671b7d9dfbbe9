using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ModInstallerData {
    /// <summary>
    /// Maps placeholder names to their replacement text for GetString.
    /// </summary>
    public class LangRepl : Dictionary<string, string> {
        public LangRepl() { }

        /// <summary>
        /// The id of a named string, kept in config.xml as LangRepl/&lt;group&gt;/&lt;name index stringID&gt;;
        /// a name not listed gives 0, which GetString shows as its missing-string text. flag
        /// changes nothing: the data file gives one id per group, name and index.
        /// </summary>
        public static int Value(string group, string name, int index, bool flag = false)
        {
            XElement entry = Config.GetConfig("LangRepl")?.Element(group)?.Elements(name).FirstOrDefault(e => e.Attribute("index")?.Value == index.ToString());
            return int.Parse(entry?.Attribute("stringID").Value ?? "0");
        }
    }
}
