/*
 * ASSOCCLASS_SHELL_KEY is 0 and each following member is one higher, up to ASSOCCLASS_PROTOCOL_STR
 * at 11. Inserting a member shifts every later value.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum ASSOCCLASS
    {
        ASSOCCLASS_SHELL_KEY,
        ASSOCCLASS_PROGID_KEY,
        ASSOCCLASS_PROGID_STR,
        ASSOCCLASS_CLSID_KEY,
        ASSOCCLASS_CLSID_STR,
        ASSOCCLASS_APP_KEY,
        ASSOCCLASS_APP_STR,
        ASSOCCLASS_SYSTEM_STR,
        ASSOCCLASS_FOLDER,
        ASSOCCLASS_STAR,
        ASSOCCLASS_FIXED_PROGID_STR,
        ASSOCCLASS_PROTOCOL_STR
    }
}
