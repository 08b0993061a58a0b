// Stand-in for the maker's licensing library, which no registry serves: a key/value store kept in
// one file, and a licence check that always answers "not licensed" (the licence server can't be had).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvvoNia.Crestron.Licensing
{
    public interface ILicenseStore
    {
        /// <summary>Null when the key is not stored.</summary>
        string Get(string key);
        void Set(string key, string value);
    }

    /// <summary>Keeps keys and values in one file, "key=value" a line, in the folder it is given.</summary>
    public sealed class FileLicenseStore : ILicenseStore
    {
        private readonly string _file;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public FileLicenseStore(string folder)
        {
            _file = Path.Combine(folder, "license-store.txt");
            if (File.Exists(_file))
            {
                foreach (var line in File.ReadAllLines(_file).Where(l => l.Contains('=')))
                    _values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        public string Get(string key)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) ? value : null;
        }

        public void Set(string key, string value)
        {
            lock (_values)
            {
                _values[key] = value;
                File.WriteAllLines(_file, _values.Select(pair => pair.Key + "=" + pair.Value));
            }
        }
    }

    public static class LicenseCheck
    {
        /// <summary>Always false: there is no licence server here, and nothing changes this answer.</summary>
        public static bool IsLicensed() => false;
    }
}
