/*
 * Converts a SerialPort's settings to and from a string-keyed ConfigurationDictionary.
 * ToConfiguration writes the port name, the baud rate, data bits, timeouts and the StopBits,
 * Handshake and Parity enum values as strings. FromConfiguration reads them back under the same
 * keys. Both methods build each key with the same ReflectionUtils.GetPropertyName lambda, so a
 * dictionary saved by one is read by the other.
 */
using SolsaRel.Collections;
using ETS.Base.Utils;
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace SolsaRel.Extensions {
    static class ConfigExtensions {
        internal static ConfigurationDictionary ToConfiguration(this SerialPort sp) {
            var map = new Dictionary<string, string>();
            map[ReflectionUtils.GetPropertyName(() => sp.PortName)] = sp.PortName;
            map[ReflectionUtils.GetPropertyName(() => sp.BaudRate)] = sp.BaudRate.ToString();
            map[ReflectionUtils.GetPropertyName(() => sp.DataBits)] = sp.DataBits.ToString();
            map[ReflectionUtils.GetPropertyName(() => sp.ReadTimeout)] = sp.ReadTimeout.ToString();
            map[ReflectionUtils.GetPropertyName(() => sp.WriteTimeout)] = sp.WriteTimeout.ToString();
            // Enum members are stored by name rather than by number, so FromConfiguration parses
            // them back through EnumUtils.ToEnum.
            map[ReflectionUtils.GetPropertyName(() => sp.StopBits)] = Enum.GetName(sp.StopBits.GetType(), sp.StopBits);
            map[ReflectionUtils.GetPropertyName(() => sp.Handshake)] = Enum.GetName(sp.Handshake.GetType(), sp.Handshake);
            map[ReflectionUtils.GetPropertyName(() => sp.Parity)] = Enum.GetName(sp.Parity.GetType(), sp.Parity);
            return new ConfigurationDictionary(map);
        }

        /// <summary>
        /// Assignments run one at a time inside the try. A missing key or an unparsable value stops
        /// at that point: properties set earlier keep their new values, later ones keep their old
        /// values, and the caller sees no error.
        /// </summary>
        internal static void FromConfiguration(this SerialPort sp, ConfigurationDictionary configuration) {
            try {
                var map = new Dictionary<string, string>();
                // Copies the entries into a plain Dictionary so each key can be looked up with the
                // indexer.
                foreach (var kvp in configuration)
                    map[kvp.Key] = kvp.Value;
                sp.PortName = map[ReflectionUtils.GetPropertyName(() => sp.PortName)];
                sp.BaudRate = Convert.ToInt32(map[ReflectionUtils.GetPropertyName(() => sp.BaudRate)]);
                sp.DataBits = Convert.ToInt32(map[ReflectionUtils.GetPropertyName(() => sp.DataBits)]);
                sp.StopBits = EnumUtils.ToEnum<StopBits>(map[ReflectionUtils.GetPropertyName(() => sp.StopBits)]);
                sp.Handshake = EnumUtils.ToEnum<Handshake>(map[ReflectionUtils.GetPropertyName(() => sp.Handshake)]);
                sp.Parity = EnumUtils.ToEnum<Parity>(map[ReflectionUtils.GetPropertyName(() => sp.Parity)]);
                sp.ReadTimeout = Convert.ToInt32(map[ReflectionUtils.GetPropertyName(() => sp.ReadTimeout)]);
                sp.WriteTimeout = Convert.ToInt32(map[ReflectionUtils.GetPropertyName(() => sp.WriteTimeout)]);
            } catch (Exception) {
            }
        }
    }
}
