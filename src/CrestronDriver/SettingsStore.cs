/*
 * Persists named text values in an ILicenseStore: the value is encoded as UTF-8, then base64, and
 * split into parts of 1000 characters under keys of the form prefix+name+"_0", "_1" and so on. A
 * count key ending in "_n" says how many parts to read. The prefix comes from a hash of the
 * instance id, so instances do not share keys. Read errors and missing parts return null, and
 * write errors are logged and swallowed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EvvoNia.Crestron.Licensing;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>Guarda texto no ILicenseStore em blocos numerados de base64.</summary>
    internal sealed class SettingsStore
    {
        private readonly ILicenseStore _store;
        private readonly string _prefix;
        private readonly Action<string> _log;
        /// <summary>
        /// For example, 2500 characters of base64 are stored as 3 parts of 1000, 1000 and 500
        /// characters.
        /// </summary>
        private const int PartSize = 1000;
        public const int MaxKeyLength = 32;

        public SettingsStore(ILicenseStore store, string instanceId, Action<string> log)
        {
            _store = store;
            // The prefix is "ZC", then 8 hex characters, then "_", which is always 11 characters.
            _prefix = "ZC" + ShortHash(instanceId) + "_";
            _log = log;
        }

        public McSystem LoadSystem() => McSystem.FromJson(Get("system"));
        public void SaveSystem(McSystem system) => Set("system", system?.ToJson());

        private string Get(string name)
        {
            try
            {
                var countText = _store.Get(_prefix + name + "_n");
                // A missing, non-numeric or zero count all read as null, so a cleared value reads
                // back as null.
                if (string.IsNullOrEmpty(countText) || !int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count <= 0)
                    return null;
                var base64 = new StringBuilder();
                for (var index = 0; index < count; index++)
                {
                    var part = _store.Get(_prefix + name + "_" + index.ToString(CultureInfo.InvariantCulture));
                    // A single missing part makes the whole value null rather than a partial one.
                    if (part == null)
                        return null;
                    base64.Append(part);
                }
                // Bad base64 throws here and is caught, so the result is null.
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64.ToString()));
            }
            catch (Exception ex)
            {
                _log?.Invoke("Leitura de '" + name + "' falhou: " + ex.Message);
                return null;
            }
        }

        private void Set(string name, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    // Clearing only writes a count of 0. Old parts stay in the store but are no
                    // longer read.
                    _store.Set(_prefix + name + "_n", "0");
                    return;
                }
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                var parts = (base64.Length + PartSize - 1) / PartSize;
                for (var index = 0; index < parts; index++)
                    _store.Set(_prefix + name + "_" + index.ToString(CultureInfo.InvariantCulture), base64.Substring(index * PartSize, Math.Min(PartSize, base64.Length - index * PartSize)));
                // The count is written after the parts, so it changes only once every part has
                // been written.
                _store.Set(_prefix + name + "_n", parts.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                _log?.Invoke("Gravacao de '" + name + "' falhou: " + ex.Message);
            }
        }

        private static string ShortHash(string id)
        {
            // Takes the first 4 bytes of the SHA-1 hash as 8 lowercase hex characters; a null id
            // is hashed as an empty string.
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id ?? string.Empty)), 0, 4).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Gives the length of the key of the last part for a given count. For example, 3 parts
        /// gives prefix+"system_2", which is 11 + 8 = 19 characters, and a count of 0 measures
        /// index 0.
        /// </summary>
        internal int LongestKey(int parts) => (_prefix + "system_" + Math.Max(parts - 1, 0).ToString(CultureInfo.InvariantCulture)).Length;
    }
}
