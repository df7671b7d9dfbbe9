using System.Collections.Generic;

namespace ModInstallerData {
    /// <summary>
    /// Maps placeholder names to their replacement text for GetString.
    /// </summary>
    public class LangRepl : Dictionary<string, string> {
        public LangRepl() { }

        public static int Value(string group, string name, int index, bool flag = false)
        {
            throw new System.NotImplementedException("Issue 5: languages.");
        }
    }
}
