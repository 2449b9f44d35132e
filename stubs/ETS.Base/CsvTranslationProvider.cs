// Stand-in for the maker's base library (ETS.Base): translations read from a CSV file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ETS.Translate
{
    /// <summary>
    /// Reads Translations.csv from a folder. The first row is "Key" and then one culture name a
    /// column (en, de, ...); each further row is a key and then its text in each language. Fields
    /// may be put in double quotes, with "" for a quote inside.
    /// </summary>
    public class CsvTranslationProvider : ITranslationProvider
    {
        const string FileName = "Translations.csv";

        readonly List<CultureInfo> _languages = new List<CultureInfo>();
        readonly Dictionary<string, List<string>> _texts = new Dictionary<string, List<string>>();

        /// <summary>
        /// Loads the file once; without it there are no languages and every key stays as it is.
        /// </summary>
        public CsvTranslationProvider(string folder)
        {
            string path = Path.Combine(folder, FileName);
            if (!File.Exists(path))
            {
                return;
            }
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0)
            {
                return;
            }
            foreach (string name in SplitLine(lines[0]).Skip(1))
            {
                _languages.Add(new CultureInfo(name.Trim()));
            }
            foreach (string line in lines.Skip(1))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                List<string> fields = SplitLine(line);
                _texts[fields[0].Trim()] = fields.Skip(1).ToList();
            }
        }

        /// <summary>
        /// The cultures of the header row; the same objects on every call.
        /// </summary>
        public IEnumerable<CultureInfo> Languages
        {
            get { return _languages; }
        }

        /// <summary>
        /// The text for the key in the language; the key itself when the key, the language or its
        /// text is missing or empty.
        /// </summary>
        public string Translate(string key, CultureInfo language)
        {
            int column = _languages.IndexOf(language);
            List<string> texts;
            if (column < 0 || key == null || !_texts.TryGetValue(key, out texts) || column >= texts.Count || texts[column].Length == 0)
            {
                return key;
            }
            return texts[column];
        }

        /// <summary>
        /// Splits one CSV line at commas outside double quotes.
        /// </summary>
        static List<string> SplitLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
