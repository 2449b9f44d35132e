using System.Globalization;

namespace SolsaRel.VM
{
    /// <summary>
    /// One entry of the language list, wrapping its culture.
    /// </summary>
    public class LanguageInfoVM
    {
        public LanguageInfoVM(CultureInfo ci)
        {
            CI = ci;
        }

        public CultureInfo CI { get; set; }
    }
}
