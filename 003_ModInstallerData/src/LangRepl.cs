using System.Collections.Generic;

namespace ModInstallerData {
    /// <summary>
    /// Maps placeholder names to their replacement text for GetString.
    /// </summary>
    public class LangRepl : Dictionary<string, string> {
        public LangRepl() { }
    }
}
