using System;
using System.Text.RegularExpressions;

namespace Cyotek.Web.BbCodeFormatter
{
    /// <summary>
    /// Applies one regex replacement to the whole input, so every match is replaced.
    /// </summary>
    internal class RegexFormatter : IHtmlFormatter
    {
        #region Fields

        /// <summary>
        /// The regex
        /// </summary>
        private Regex _regex;

        /// <summary>
        /// The replace
        /// </summary>
        private string _replace;

        #endregion

        #region  Public  Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="RegexFormatter"/> class.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="replace">The replace.</param>
        public RegexFormatter(string pattern, string replace)
            : this(pattern, replace, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegexFormatter"/> class.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="replace">The replace.</param>
        /// <param name="ignoreCase">if set to <c>true</c> [ignore case].</param>
        public RegexFormatter(string pattern, string replace, bool ignoreCase)
        {
            RegexOptions options;

            // Compiled makes construction slower but makes repeated Format calls faster.
            options = RegexOptions.Compiled;

            // The two-argument constructor passes true, so matching ignores case by default.
            if (ignoreCase)
            {
                options = options | RegexOptions.IgnoreCase;
            }

            _replace = replace;
            // An invalid pattern throws ArgumentException here, at construction rather than in
            // Format.
            _regex = new Regex(pattern, options);
        }

        #endregion

        #region IHtmlFormatter Members
        /// <summary>
        /// Formats the specified input.
        /// </summary>
        /// <param name="data">The input.</param>
        /// <returns>
        /// The formatted output.
        /// </returns>
        public virtual string Format(string data)
        {
            // The replacement may use group references such as $1. A null input throws
            // ArgumentNullException.
            return _regex.Replace(data, _replace);
        }

        #endregion

        #region  Protected Properties 

        /// <summary>
        /// Gets the regex.
        /// </summary>
        /// <value>The regex.</value>
        protected Regex Regex
        {
            get { return _regex; }
        }

        /// <summary>
        /// Gets the replace.
        /// </summary>
        /// <value>The replace.</value>
        protected string Replace
        {
            get { return _replace; }
        }

        #endregion
    }
}
