/*
 * Root object of app-settings.json; Applications stays null when the list is absent.
 */
using System.Collections.Generic;

namespace TypinatorExpansion.Expansion;

/// <summary>Content of app-settings.json.</summary>
public class ApplicationExpansionSettings
{
    public List<AppSetting>? Applications { get; set; }
}
