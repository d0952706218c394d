// Stand-in for the outside library CryptoPro.ComTypes (not available here): only the members the sources call.
namespace CryptoPro.ComTypes
{
    /// <summary>
    /// State of an authorized person, the byte AuthPerson.PersonStatus (0 active, 1 on hold).
    /// </summary>
    public enum PersonStatus
    {
        Active = 0,
        Hold = 1,
    }
}
