// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// A registry-like settings tree: nodes named by backslash-separated paths, each holding typed
    /// values (int, string, string[], byte[], bool). Commit is inherited from ISettingsNavigator.
    /// </summary>
    public interface IConfigEntryNavigator : ISettingsNavigator
    {
        /// <summary>
        /// A navigator rooted at <paramref name="path"/> below this one, in the same tree.
        /// </summary>
        IConfigEntryNavigator CreateNavigator(string path);

        /// <summary>
        /// The value of the entry, or null when the node or the entry is absent.
        /// </summary>
        object GetPropertyValueOrDefault(string nodePath, string entryName);

        /// <summary>
        /// Writes the entry (creating the node); null removes it.
        /// </summary>
        void SetPropertyValue(string nodePath, string entryName, object value);
    }
}
