using System;
using System.IO;
using TypinatorExpansion.Expansion;
using TypinatorWrapper.Core;

namespace TypinatorExpansion.CoreLib;

/// <summary>The program's CoreLibManager: the core wrapper behind the marker file guard, per-app settings from app-settings.json.</summary>
public class AppCoreLibManager : CoreLibManager
{
    public AppCoreLibManager() : base(new MarkerFileGuardedCoreWrapper(new TypinatorCoreWrapper()))
    {
    }

    /// <summary>Reads app-settings.json from the app base path; a missing or unreadable file leaves the defaults.</summary>
    protected override void LoadLocalAppSettings()
    {
        try
        {
            var path = Path.Combine(ExpansionConfig.LocalAppBasePath, LOCAL_APP_SETTINGS_FILENAME);
            if (File.Exists(path))
            {
                ExpansionSettings.LoadAppSettingsFromJson(File.ReadAllText(path));
            }
        }
        catch (Exception e)
        {
            log.Warn("Could not load app settings", e);
        }
    }
}
