using ETS.Base.Extensions;
using ETS.Collections;
using System.Collections.Generic;

namespace SolsaRel.Collections {
    /// <summary>
    /// Dictionary tweaked for serialization for serial port configuration
    /// </summary>
    public class ConfigurationDictionary : SerializableDictionary<string, string> {
        public ConfigurationDictionary() : base() { }
        public ConfigurationDictionary(Dictionary<string, string> map) {
            this.AddRange(map);
        }
    }
}
