/*
 * Lists the placeholder compatibility modes and the error results returned in their place.
 */
namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Placeholder compatibility modes (ntifs.h PHCM_*).
    /// </summary>
    public enum PHCM : sbyte
    {
        /// <summary>
        /// The sbyte base lets these two negative error values be stored.
        /// </summary>
        PHCM_ERROR_NO_TEB = -2,
        PHCM_ERROR_INVALID_PARAMETER = -1,
        PHCM_APPLICATION_DEFAULT = 0,
        PHCM_DISGUISE_PLACEHOLDER = 1,
        PHCM_EXPOSE_PLACEHOLDERS = 2,
        PHCM_DISGUISE_FULL_PLACEHOLDERS = 3,
    }
}
