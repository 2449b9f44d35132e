// Stand-in for the maker's base library (ETS.Base): source of translated texts.
using System.Collections.Generic;
using System.Globalization;

namespace ETS.Translate
{
    /// <summary>
    /// Source of translated texts.
    /// </summary>
    public interface ITranslationProvider
    {
        /// <summary>
        /// The languages that have texts.
        /// </summary>
        IEnumerable<CultureInfo> Languages { get; }

        /// <summary>
        /// The text for the key in the language.
        /// </summary>
        string Translate(string key, CultureInfo language);
    }
}
