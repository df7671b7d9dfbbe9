/*
 * Runs a text through a fixed, ordered list of regex formatters, each taking the previous one's
 * output, so later patterns see the HTML that earlier ones wrote. Multi-line tags match with the
 * lazy (?:.|\n)*?, which pairs an opening tag with its nearest closing one, and the newline rule
 * comes last so those patterns still see raw line breaks.
 */
using System.Collections.Generic;

namespace Cyotek.Web.BbCodeFormatter
{
    /// <summary>
    /// Turns the BBCode of package descriptions, and the library's own header and dependency box
    /// tags, into HTML: one formatter for each tag, applied in order, so list items are closed
    /// before their list and line breaks come last.
    /// </summary>
    public static class BbCodeProcessor
    {
        /// <summary>
        /// Shared by every call. [*] takes text up to the next "[", so "[list][*]a[*]b[/list]"
        /// becomes "[list]&lt;li&gt;a&lt;/li&gt;&lt;li&gt;b&lt;/li&gt;[/list]" and then
        /// "&lt;ul&gt;&lt;li&gt;a&lt;/li&gt;&lt;li&gt;b&lt;/li&gt;&lt;/ul&gt;"; a newline inside an
        /// item stays in the item and becomes &lt;br /&gt; at the end.
        /// </summary>
        private static readonly List<IHtmlFormatter> _formatters = new List<IHtmlFormatter>
        {
            new RegexFormatter(@"\[mainheader\]((?:.|\n)*?)\[/mainheader\]", "<h2 class=\"header-text\">$1</h2>"),
            new RegexFormatter(@"\[box\]((?:.|\n)*?)\[/box\]", "<table class=\"bdr\"><tr><td>$1</td></tr></table>"),
            new RegexFormatter(@"\[boxheader\]((?:.|\n)*?)\[/boxheader\]", "<strong class=\"header-text\">$1</strong><br />"),
            new RegexFormatter(@"\[boxdesc\]((?:.|\n)*?)\[/boxdesc\]", "<div>$1</div>"),
            new RegexFormatter(@"\[b\]((?:.|\n)*?)\[/b\]", "<strong>$1</strong>"),
            new RegexFormatter(@"\[i\]((?:.|\n)*?)\[/i\]", "<em>$1</em>"),
            new RegexFormatter(@"\[u\]((?:.|\n)*?)\[/u\]", "<u>$1</u>"),
            new RegexFormatter(@"\[s\]((?:.|\n)*?)\[/s\]", "<s>$1</s>"),
            new RegexFormatter(@"\[color=([^\]]+)\]((?:.|\n)*?)\[/color\]", "<span style=\"color:$1\">$2</span>"),
            new RegexFormatter(@"\[size=([1-7])\]((?:.|\n)*?)\[/size\]", "<font size=\"$1\">$2</font>"),
            new RegexFormatter(@"\[center\]((?:.|\n)*?)\[/center\]", "<div style=\"text-align:center\">$1</div>"),
            new RegexFormatter(@"\[url\]([^\[]+)\[/url\]", "<a href=\"$1\">$1</a>"),
            new RegexFormatter(@"\[url=([^\]]+)\]((?:.|\n)*?)\[/url\]", "<a href=\"$1\">$2</a>"),
            new RegexFormatter(@"\[img\]([^\[]+)\[/img\]", "<img src=\"$1\" alt=\"\" />"),
            new RegexFormatter(@"\[\*\]([^\[]*)", "<li>$1</li>"),
            new RegexFormatter(@"\[list\]((?:.|\n)*?)\[/list\]", "<ul>$1</ul>"),
            new RegexFormatter(@"\[list=1\]((?:.|\n)*?)\[/list\]", "<ol>$1</ol>"),
            new RegexFormatter(@"\[table\]((?:.|\n)*?)\[/table\]", "<table class=\"bdr\">$1</table>"),
            new RegexFormatter(@"\[tr\]((?:.|\n)*?)\[/tr\]", "<tr>$1</tr>"),
            new RegexFormatter(@"\[th\]((?:.|\n)*?)\[/th\]", "<th>$1</th>"),
            new RegexFormatter(@"\[td\]((?:.|\n)*?)\[/td\]", "<td>$1</td>"),
            new RegexFormatter(@"\r?\n", "<br />"),
        };

        public static string Format(string data)
        {
            foreach (IHtmlFormatter formatter in _formatters)
            {
                // A tag that no pattern matches, such as [size=9] or a [url] whose address holds
                // "[", passes through as typed.
                data = formatter.Format(data);
            }
            return data;
        }
    }
}
