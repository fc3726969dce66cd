/*
 * Config values keyed by section and key that can be read, written and reloaded.
 */
namespace VELRENIA.Common
{
    public interface IConfigStorage
    {
        string this[string section, string key] { get; set; }
        void Reload();
    }
}
