/*
 * Rewrites string table entries in a module file. Each string whose ID is a key in the replacement
 * table gets the new value; IDS_FILENAME is the only key and maps to location. The result tells
 * whether Commit wrote anything.
 */
using System.Linq;

namespace ValviVan.Core.Utilities
{
    static class ResourceUtilities
    {
        internal static bool PatchResources(string filePath, string location)
        {
            var replaceStrings = new System.Collections.Generic.Dictionary<IDS, string>
            {
                [IDS.IDS_FILENAME] = location
            };

            using (var resFile = new ResourceFile(filePath))
            {
                foreach (var resource in resFile.Resources)
                {
                    var stringResource = resource as StringResource;
                    if (stringResource != null)
                    {
                        // Iterates a copy so the loop is not affected if SetValue changes Strings.
                        foreach (var pair in stringResource.Strings.ToArray())
                        {
                            string replaceWith;
                            if (replaceStrings.TryGetValue((IDS)pair.Key, out replaceWith))
                            {
                                stringResource.SetValue(pair.Key, replaceWith);
                            }
                        }
                    }
                }

                return resFile.Commit();
            }
        }
    }
}
