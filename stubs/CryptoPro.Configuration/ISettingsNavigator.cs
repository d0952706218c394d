// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// A node of a settings tree that a settings class (over NavigatedSettingsProvider) reads its
    /// values from and writes them to, one value per setting name.
    /// </summary>
    public interface ISettingsNavigator
    {
        /// <summary>
        /// The value stored under <paramref name="name"/> at this node, or null when there is none.
        /// </summary>
        object GetValue(string name);

        /// <summary>
        /// Stores a value under <paramref name="name"/> at this node; null removes it. The change is
        /// kept until <see cref="Commit"/>.
        /// </summary>
        void SetValue(string name, object value);

        /// <summary>
        /// Makes the changes made so far persistent.
        /// </summary>
        void Commit();
    }
}
