using System;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Policy on the edition registry value, not the display name — Microsoft
/// says CoreSingleLanguage, CoreCountrySpecific and N need "Core" but not
/// "Home", and translated names do not contain the English word at all.
/// </summary>
public static class WindowsEdition
{
    public static bool IsHome(string editionId)
    {
        ArgumentNullException.ThrowIfNull(editionId);

        return editionId.StartsWith("Core", StringComparison.OrdinalIgnoreCase)
            || editionId.Contains("Home", StringComparison.OrdinalIgnoreCase);
    }
}
