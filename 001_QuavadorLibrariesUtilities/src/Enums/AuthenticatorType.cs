/*
 * Selects among three authenticator kinds; the members take default values 0, 1 and 2.
 */
namespace Quavador.Libraries.Utilities.Enums
{
    public enum AuthenticatorType
    {
        DirectoryEntry,
        LDAPNoLookup,
        LDAPWithLookup
    }
}
