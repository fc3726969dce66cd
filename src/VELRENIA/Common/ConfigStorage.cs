/*
 * Wraps an INI file as a section/key string store: the indexer reads through Get and writes
 * through Set, which saves the whole file at once. Get and Set share one lock. Reload rereads the
 * file from disk and ignores any error, leaving the last loaded values in place.
 */
using PeanutButter.INI;

namespace VELRENIA.Common
{
    public class ConfigStorage : IConfigStorage
    {
        private readonly INIFile _file;

        private readonly object _lock = new object();
        public string this[string section, string key]
        {
            get => Get(section, key);
            set => Set(section, key, value);
        }

        public ConfigStorage(string filePath)
        {
            _file = new INIFile(filePath);
            // Unlike Reload, a failure to read the file here is not caught, so it reaches the
            // caller.
            _file.Reload();
        }

        public void Reload()
        {
            try
            {
                _file.Reload();
            }
            catch { }
        }

        private string Get(string section, string key)
        {
            lock (_lock)
            {
                return _file[section][key];
            }
        }

        private void Set(string section, string key, string value)
        {
            lock (_lock)
            {
                _file[section][key] = value;
                _file.Persist();
            }
        }
    }
}
