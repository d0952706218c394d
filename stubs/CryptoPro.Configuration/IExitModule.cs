// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    public interface IExitModule
    {
        string Description { get; }
        ExitModuleEvents Initialize(IConfigEntryNavigator navigator);
        void Notify(IServerExit server, ExitModuleEvents exitEvent);
    }
}
