/*
 * Numbers the name formats passed to GetUserNameEx; each value must equal its native
 * EXTENDED_NAME_FORMAT constant.
 */
namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Name formats of GetUserNameEx (EXTENDED_NAME_FORMAT).
    /// </summary>
    public enum NameFormat
    {
        NameUnknown = 0,
        NameFullyQualifiedDN = 1,
        NameSamCompatible = 2,
        NameDisplay = 3,
        /// <summary>
        /// Jumps from 3 to 6 because the values are the native ones, not a running count.
        /// </summary>
        NameUniqueId = 6,
        NameCanonical = 7,
        NameUserPrincipal = 8,
        NameCanonicalEx = 9,
        NameServicePrincipal = 10,
        NameDnsDomain = 12,
        NameGivenName = 13,
        NameSurname = 14,
    }
}
