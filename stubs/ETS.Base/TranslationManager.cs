// Stand-in for the maker's base library (ETS.Base): the program's current language and texts.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETS.Translate
{
    /// <summary>
    /// One shared manager that holds the translation provider and the current language.
    /// </summary>
    public class TranslationManager
    {
        static readonly TranslationManager sInstance = new TranslationManager();

        /// <summary>
        /// The shared manager.
        /// </summary>
        public static TranslationManager Instance
        {
            get { return sInstance; }
        }

        public ITranslationProvider TranslationProvider { get; set; }

        /// <summary>
        /// The language Translate uses; null until set, which leaves keys untranslated.
        /// </summary>
        public CultureInfo CurrentLanguage { get; set; }

        /// <summary>
        /// The provider's languages; none without a provider.
        /// </summary>
        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                if (TranslationProvider == null)
                {
                    return Enumerable.Empty<CultureInfo>();
                }
                return TranslationProvider.Languages;
            }
        }

        /// <summary>
        /// The culture of Languages with this two-letter name, the same object Languages yields,
        /// or null.
        /// </summary>
        public CultureInfo FindCultureInfo(string twoLetterName)
        {
            return Languages.FirstOrDefault(ci => ci.TwoLetterISOLanguageName == twoLetterName);
        }

        /// <summary>
        /// The text for the key in the current language; the key itself without a provider.
        /// </summary>
        public static string Translate(string key)
        {
            if (sInstance.TranslationProvider == null)
            {
                return key;
            }
            return sInstance.TranslationProvider.Translate(key, sInstance.CurrentLanguage);
        }
    }
}
