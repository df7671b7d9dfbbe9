// Plain stand-in for TheArtOfDev.HtmlRenderer.WPF, an HTML renderer that is not rebuilt here:
// HtmlPanel shows the text of its HTML without rendering it, and raises no link clicks.
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.Core.Entities
{
    public sealed class HtmlLinkClickedEventArgs
    {
        public string Link { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public bool Handled { get; set; }
    }
}

namespace TheArtOfDev.HtmlRenderer.WPF
{
    public class RoutedEventArgs<T> : RoutedEventArgs
    {
        public T Data { get; set; }
    }

    public delegate void RoutedEventHandler<T>(object sender, RoutedEventArgs<T> args);

    public class HtmlPanel : ContentControl
    {
        private string text;

        public event RoutedEventHandler<HtmlLinkClickedEventArgs> LinkClicked;

        /// <summary>The HTML to show; the stand-in shows the body's text with the tags left out.</summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                string body = Regex.Replace(value ?? "", "<(style|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Content = new TextBlock { Text = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]+>", "")), TextWrapping = TextWrapping.Wrap };
            }
        }
    }

    public static class HtmlRender
    {
        public static void AddFontFamily(FontFamily fontFamily)
        {
        }
    }
}
