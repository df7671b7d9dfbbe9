namespace Cyotek.Web.BbCodeFormatter
{
    /// <summary>
    /// Turns one kind of BBCode markup into HTML.
    /// </summary>
    internal interface IHtmlFormatter
    {
        string Format(string data);
    }
}
