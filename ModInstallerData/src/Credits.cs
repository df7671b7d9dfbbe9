/*
 * Builds the installer's credits in two forms: a list of entries in which a flag marks heading
 * lines, and a single string in BBCode-style markup. Both begin with a two-line title chosen by
 * the game type, go on with the same contributor, translation and thanks groups, and close with
 * the version text passed in. The two methods hold their text separately, so a change to the names
 * or wording in one has to be made in the other as well.
 */
using System.Collections.Generic;

namespace ModInstallerData
{
    public static class Credits
    {
        /// <summary>
        /// One display line of the credits. Header true marks a heading and false a normal line. An
        /// entry whose Credit is empty is how the list puts a blank spacer line between groups.
        /// </summary>
        public class CreditEntry
        {
            public bool Header { get; set; }
            public string Credit { get; set; }
        }

        /// <summary>
        /// Returns a new list on each call, in display order: the game's two heading lines,
        /// contributor lines, language credits, two headed groups of thanks, and closing lines that
        /// carry the version. Nothing is cached, so callers may change the list they receive.
        /// </summary>
        public static List<CreditEntry> ReturnCredits(GameType currentGame, string version)
        {
            List<CreditEntry> credits = new List<CreditEntry>();

            // The five game checks are separate if statements, but currentGame can equal only one
            // of them, so at most one pair of heading lines is added. A game type outside these
            // five leaves the list starting straight at the contributor lines.
            if (currentGame == GameType.FarCry6)
            {
                // Each game adds its project title and then its team name, both as headings, so
                // the title comes first whenever a title is present.
                credits.Add(new CreditEntry { Header = true, Credit = "FAR CRY 6 MOD INSTALLER" });
                credits.Add(new CreditEntry { Header = true, Credit = "MOD INSTALLER TEAM" });
            }

            if (currentGame == GameType.FarCryNewDawn)
            {
                credits.Add(new CreditEntry { Header = true, Credit = "FAR CRY NEW DAWN SCAVENGER MOD" });
                credits.Add(new CreditEntry { Header = true, Credit = "SCAVENGER MOD TEAM" });
            }

            if (currentGame == GameType.FarCry5)
            {
                credits.Add(new CreditEntry { Header = true, Credit = "FAR CRY 5 RESISTANCE MOD" });
                credits.Add(new CreditEntry { Header = true, Credit = "RESISTANCE MOD TEAM" });
            }

            if (currentGame == GameType.FarCry4)
            {
                credits.Add(new CreditEntry { Header = true, Credit = "FAR CRY 4 GOLDEN PATH MOD" });
                credits.Add(new CreditEntry { Header = true, Credit = "GOLDEN PATH MOD TEAM" });
            }

            if (currentGame == GameType.FarCry3)
            {
                credits.Add(new CreditEntry { Header = true, Credit = "FAR CRY 3 MOD INSTALLER" });
                credits.Add(new CreditEntry { Header = true, Credit = "MOD INSTALLER TEAM" });
            }

            // From here on every entry is the same for all game types. Each contributor line is a
            // plain entry holding the name and the credited work in parentheses as one string.
            credits.Add(new CreditEntry { Header = false, Credit = "Kestrel7 (discovery, data mods, magic, new Mod Installer)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Birchwood (big help with mod stuff, some packages, his work is credited in each package, Hebrew language of Mod Installer)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Pixelwren (icons for store items, some packages, her work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Toolsmith88 (tools, first version of Mod Installer - without him the mod would never have come into being)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Copperleaf (many packages in the mod, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "quietfern (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "stormrider42 (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "lanternfish (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "driftwood (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Ravenhall (some packages, his work is credited in each package, Russian language of Mod Installer, description of the mod on its website)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Waldlaeufer9 (some packages, his work is credited in each package, German language of Mod Installer)" });
            credits.Add(new CreditEntry { Header = false, Credit = "xLumina (some packages, her work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "QT (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "K_ (some packages, her work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "@Moss (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Orbit0Walker (special ammo damage in the Weapon Editor)" });
            credits.Add(new CreditEntry { Header = false, Credit = "pinecone204 (found where are defined weapon sight params)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Glyph (icons for weapons)" });
            credits.Add(new CreditEntry { Header = false, Credit = "NightFrameZ (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Jon Ellery III (some packages, his work is credited in each package)" });
            credits.Add(new CreditEntry { Header = false, Credit = "TrailBlazer71 (some packages, his work is credited in each package)" });
            // This empty entry ends the contributor group, and the three translation credits that
            // follow form a separate group.
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            credits.Add(new CreditEntry { Header = false, Credit = "Tulip64x (Dutch language of Mod Installer)" });
            credits.Add(new CreditEntry { Header = false, Credit = "FJORDKIT (Norwegian language of Mod Installer)" });
            credits.Add(new CreditEntry { Header = false, Credit = "Wisla (Polish language of Mod Installer)" });
            // A blank line followed by a heading entry opens the first thanks group. The same
            // blank-then-heading pattern repeats for the special thanks group below.
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            credits.Add(new CreditEntry { Header = true, Credit = "THANKS" });
            credits.Add(new CreditEntry { Header = false, Credit = "ambervale" });
            credits.Add(new CreditEntry { Header = false, Credit = "tclearwater" });
            credits.Add(new CreditEntry { Header = false, Credit = "Marisol" });
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            credits.Add(new CreditEntry { Header = true, Credit = "Special thanks" });
            credits.Add(new CreditEntry { Header = false, Credit = "tinkerbolt" });
            credits.Add(new CreditEntry { Header = false, Credit = "Moonshard" });
            credits.Add(new CreditEntry { Header = false, Credit = "Harbor2001" });
            credits.Add(new CreditEntry { Header = false, Credit = "Hexwright" });
            credits.Add(new CreditEntry { Header = false, Credit = "Ozric" });
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            // A plain catch-all line, set apart by blank entries on both sides.
            credits.Add(new CreditEntry { Header = false, Credit = "And others who I forgot to add!" });
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            // The label line and the caller's version string are two separate entries, so the
            // version appears on its own line directly under the label. It is inserted exactly as
            // given, with no prefix or formatting.
            credits.Add(new CreditEntry { Header = false, Credit = "Packed with Mod Installer" });
            credits.Add(new CreditEntry { Header = false, Credit = version });
            credits.Add(new CreditEntry { Header = false, Credit = "" });
            // A row of asterisks framed by blank entries closes the list. It is the last non-empty
            // entry, and the list ends on a blank entry.
            credits.Add(new CreditEntry { Header = false, Credit = "**********************************" });
            credits.Add(new CreditEntry { Header = false, Credit = "" });

            return credits;
        }

        /// <summary>
        /// Builds the same credits as one BBCode-style string using the size, b, color, list, * and
        /// center tags. Every color tag carries the literal token ::main:color::, which this method
        /// leaves in place, so the returned text contains that token wherever a colour is set.
        /// </summary>
        public static string ReturnBBCredits(GameType currentGame, string version)
        {
            // Starts empty. For a game type outside the five below, the result begins directly
            // with the first [list] tag.
            string credits = "";

            // Headings use size 1, bold and the shared colour token, matching the heading flag of
            // the list form.
            if (currentGame == GameType.FarCry6)
            {
                credits += "[size=1][b][color=::main:color::]FAR CRY 6 MOD INSTALLER[/color][/b][/size]" + System.Environment.NewLine;
                // Only the first of the two title lines ends with a newline. The team line has
                // none, so the string runs straight on into the opening [list] tag.
                credits += "[size=1][b][color=::main:color::]MOD INSTALLER TEAM[/color][/b][/size]";
            }

            if (currentGame == GameType.FarCryNewDawn)
            {
                credits += "[size=1][b][color=::main:color::]FAR CRY NEW DAWN SCAVENGER MOD[/color][/b][/size]" + System.Environment.NewLine;
                credits += "[size=1][b][color=::main:color::]SCAVENGER MOD TEAM[/color][/b][/size]";
            }

            if (currentGame == GameType.FarCry5)
            {
                credits += "[size=1][b][color=::main:color::]FAR CRY 5 RESISTANCE MOD[/color][/b][/size]" + System.Environment.NewLine;
                credits += "[size=1][b][color=::main:color::]RESISTANCE MOD TEAM[/color][/b][/size]";
            }

            if (currentGame == GameType.FarCry4)
            {
                credits += "[size=1][b][color=::main:color::]FAR CRY 4 GOLDEN PATH MOD[/color][/b][/size]" + System.Environment.NewLine;
                credits += "[size=1][b][color=::main:color::]GOLDEN PATH MOD TEAM[/color][/b][/size]";
            }

            if (currentGame == GameType.FarCry3)
            {
                credits += "[size=1][b][color=::main:color::]FAR CRY 3 MOD INSTALLER[/color][/b][/size]" + System.Environment.NewLine;
                credits += "[size=1][b][color=::main:color::]MOD INSTALLER TEAM[/color][/b][/size]";
            }

            // Each contributor becomes one [*] item, with only the name inside the color tag and
            // the description after it as plain text. No newlines are placed between items or
            // around the list tags.
            credits += "[list]";
            credits += "[*][color=::main:color::]Kestrel7[/color] (discovery, data mods, magic, new Mod Installer)";
            credits += "[*][color=::main:color::]Birchwood[/color] (big help with mod stuff, some packages, his work is credited in each package, Hebrew language of Mod Installer)";
            credits += "[*][color=::main:color::]Pixelwren[/color] (icons for store items, some packages, her work is credited in each package)";
            credits += "[*][color=::main:color::]Toolsmith88[/color] (tools, first version of Mod Installer - without him the mod would never have come into being)";
            credits += "[*][color=::main:color::]Copperleaf[/color] (many packages in the mod, his work is credited in each package)";
            credits += "[*][color=::main:color::]quietfern[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]stormrider42[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]lanternfish[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]driftwood[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]Ravenhall[/color] (some packages, his work is credited in each package, Russian language of Mod Installer, description of the mod on its website)";
            credits += "[*][color=::main:color::]Waldlaeufer9[/color] (some packages, his work is credited in each package, German language of Mod Installer)";
            credits += "[*][color=::main:color::]xLumina[/color] (some packages, her work is credited in each package)";
            credits += "[*][color=::main:color::]QT[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]K_[/color] (some packages, her work is credited in each package)";
            credits += "[*][color=::main:color::]@Moss[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]Orbit0Walker[/color] (special ammo damage in the Weapon Editor)";
            credits += "[*][color=::main:color::]pinecone204[/color] (found where are defined weapon sight params)";
            credits += "[*][color=::main:color::]Glyph[/color] (icons for weapons)";
            credits += "[*][color=::main:color::]NightFrameZ[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]Jon Ellery III[/color] (some packages, his work is credited in each package)";
            credits += "[*][color=::main:color::]TrailBlazer71[/color] (some packages, his work is credited in each package)";
            // Closing and reopening the list puts the three translation credits in a second list,
            // which takes the place of the blank spacer entry used in the list form.
            credits += "[/list][list]";
            credits += "[*][color=::main:color::]Tulip64x[/color] (Dutch language of Mod Installer)";
            credits += "[*][color=::main:color::]FJORDKIT[/color] (Norwegian language of Mod Installer)";
            credits += "[*][color=::main:color::]Wisla[/color] (Polish language of Mod Installer)";
            credits += "[/list]";
            // The thanks heading sits between the lists with the same markup as the game title.
            // Each name in the following list is coloured and has no description.
            credits += "[size=1][b][color=::main:color::]THANKS[/color][/b][/size]";
            credits += "[list]";
            credits += "[*][color=::main:color::]ambervale[/color]";
            credits += "[*][color=::main:color::]tclearwater[/color]";
            credits += "[*][color=::main:color::]Marisol[/color]";
            credits += "[/list]";
            // Special thanks follows the same heading-then-list pattern as the thanks group above.
            credits += "[size=1][b][color=::main:color::]Special thanks[/color][/b][/size]";
            credits += "[list]";
            credits += "[*][color=::main:color::]tinkerbolt[/color]";
            credits += "[*][color=::main:color::]Moonshard[/color]";
            credits += "[*][color=::main:color::]Harbor2001[/color]";
            credits += "[*][color=::main:color::]Hexwright[/color]";
            credits += "[*][color=::main:color::]Ozric[/color]";
            credits += "[/list]";
            // Three newlines after the catch-all line stand in for the blank entries of the list
            // form.
            credits += "And others who I forgot to add!" + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;
            // The label and the version share one center block, separated by a single newline.
            // Unlike the list form, no asterisk separator or trailing blank line follows.
            credits += "[center]Mod Installer" + System.Environment.NewLine;
            credits += version + "[/center]";

            return credits;
        }
    }
}
