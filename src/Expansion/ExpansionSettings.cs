using System;
using System.Collections.Generic;
using System.Linq;
using TypinatorExpansion.Interaction;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Expansion
{
    public static class ExpansionSettings
    {
        private static Log log = new Log();
        
        public static int GlobalWait { get; set; } = 0;

        // Use UpdateAppSetting to write
        public static AppSetting AppSetting { get; set; } = new AppSetting(); // Default, may be overriden depending on window
        
        /// <summary>
        /// Sum of the global wait, the per-app wait and, for pastes with images, the extra bitmap
        /// wait; e.g. 10 + 50 + 200 = 260 with bitmap, 60 without.
        /// </summary>
        public static int GlobalWaitAfterPasteReady(bool bitmap /* if pasted text contains images, set to true */) => GlobalWait + AppSetting.WaitAfterPasteReady + (bitmap ? AppSetting.WaitAfterPasteBitmapReady : 0);
        
        /// <summary>
        /// Unlike most waits here, the before-paste and minimum waits do not add GlobalWait.
        /// </summary>
        public static int GlobalWaitBeforePasteReady => AppSetting.WaitBeforePasteReady;
        
        public static int MinWaitBeforePaste => AppSetting.MinWaitBeforePaste;

        /// <summary>
        /// Deletion and cursor waits add GlobalWait to the per-app value; the plain
        /// WaitBeforeDeletion and WaitAfterDeletion properties below return the per-app value
        /// alone.
        /// </summary>
        public static int GlobalWaitBeforeDeletion => GlobalWait + AppSetting.WaitBeforeDeletion;
        
        public static int GlobalWaitAfterDeletion => GlobalWait + AppSetting.WaitAfterDeletion;

        public static int GlobalWaitBeforeCursorPositioning => GlobalWait + AppSetting.WaitBeforeCursorPositioning;

        public static int ReplayKeyDelayMs => AppSetting.ReplayKeyDelayMs;

        public static string ActiveProcessName
        {
            get => _activeProcessName;
            set
            {
                // Null becomes an empty string so RecomputeActiveAppKind can call Equals without a
                // null check.
                _activeProcessName = value ?? "";
                // The cached kind and Office flag must be refreshed on every set, or the Is*
                // predicates would report the previous app.
                RecomputeActiveAppKind();
            }
        }

        public static int WaitBetweenKeyEvents => AppSetting.WaitBetweenKeyEvents;
        
        public static int WaitBetweenPasteKeyEvents => AppSetting.WaitBetweenPasteKeyEvents;
        
        public static ExpansionHandler.TextJumpLevels JumpLevel => AppSetting.JumpLevel;

        public static int SkipCharJumpsLimit => AppSetting.SkipCharJumpsLimit;

        public static bool DeleteViaBackspace => AppSetting.DeleteViaBackspace;

        public static string PasteKeys => AppSetting.PasteKeys;

        public static bool PasteViaMessage => AppSetting.PasteViaMessage;

        public static int WaitBeforeClipboardRestore => AppSetting.WaitBeforeClipboardRestore;

        public static int DirectExpansionLength => AppSetting.DirectExpansionLength;
        
        public static int WaitBeforeDeletion => AppSetting.WaitBeforeDeletion;

        public static int WaitAfterDeletion => AppSetting.WaitAfterDeletion;

        public static bool PasteOnReturn => AppSetting.PasteOnReturn;

        public static bool PasteOnTab => AppSetting.PasteOnTab;

        public static bool RtfSupport => AppSetting.RtfSupport;
        public static bool HtmlSupport => AppSetting.HtmlSupport;
        public static bool ImageSupport => AppSetting.ImageSupport;
        
        public static bool PasteSupport => AppSetting.PasteSupport;
        public static bool UseLazyClipboardProvider => AppSetting.UseLazyClipboardProvider;
        public static bool UseCtrlLeftOnReturn => AppSetting.UseCtrlLeftOnReturn;
        public static bool ReplayBlockedKeys => AppSetting.ReplayBlockedKeys;

        public static bool DisableGraphemeCount => AppSetting.DisableGraphemeCount;

        /// <summary>True when the foreground window belongs to a Chromium-based app.</summary>
        public static bool ActiveWindowIsChromium { get; private set; }

        // Exposed for the config UI: sidebar list & "add from process list".
        public static Dictionary<string, AppSetting> AppSettings => _appSettings;
        /// <summary>
        /// Returns a copy of the keys, so callers may iterate while the dictionary is replaced.
        /// </summary>
        public static List<string> AppSettingKeys => _appSettings.Keys.ToList();

        /// <summary>
        /// Replaces all per-app settings from JSON. Null or malformed content yields an empty map
        /// that still receives the "*" default.
        /// </summary>
        public static void LoadAppSettingsFromJson(string appSettingsJson)
        {
            ApplicationExpansionSettings? deserialized = TypinatorWrapper.Core.Utils.JsonUtils.Deserialize<ApplicationExpansionSettings>(appSettingsJson);
            Dictionary<string, AppSetting> loaded = new Dictionary<string, AppSetting>();
            // Index each per-process setting under every identifier it lists. The reserved "*"
            // identifier is created on demand below if no setting claims it.
            deserialized?.Applications?.ForEach(item =>
            {
                // Entries without identifiers cannot be looked up and are skipped.
                if (item?.Identifier == null) return;
                foreach (string key in item.Identifier)
                {
                    // If two settings list the same identifier, the later one in the list wins.
                    if (!string.IsNullOrWhiteSpace(key)) loaded[key] = item;
                }
            });
            // Publish atomically: a reader sees either the old or the new dictionary, never
            // a half-built one (the keyboard hook thread reads this concurrently).
            lock (AppSettingsWriteLock)
            {
                _appSettings = loaded;
            }
            // EnsureDefaultAppSetting resets AppSetting to "*", so the active app is re-resolved
            // afterwards to restore its own setting.
            EnsureDefaultAppSetting();
            // With no active process yet, the "*" default set just above stays in effect.
            if (!string.IsNullOrEmpty(ActiveProcessName)) UpdateActiveAppSettings();
        }

        // Guarantees the "*" catch-all setting exists and is the AppSetting instance stored
        // under key "*". Always go through this method to (re)create/repair the default.
        private static void EnsureDefaultAppSetting()
        {
            AppSetting? defaultSetting;
            lock (AppSettingsWriteLock)
            {
                Dictionary<string, AppSetting> current = _appSettings;
                // An existing "*" entry is reused; only a missing one is created, by publishing a
                // copy rather than mutating the shared map.
                if (!current.TryGetValue("*", out defaultSetting))
                {
                    defaultSetting = new AppSetting();
                    Dictionary<string, AppSetting> updated = new Dictionary<string, AppSetting>(current);
                    updated["*"] = defaultSetting;
                    _appSettings = updated;
                }
            }
            // This always switches the active setting to the default, even when another app was
            // matched before.
            AppSetting = defaultSetting;
            ActiveAppSettingKey = "*";
        }

        public static void UpdateActiveProcess(string activeProcessName, bool isChromiumWindow = false)
        {
            // The Chromium flag must be set before resolving, because the Chromium fallback reads
            // it.
            ActiveWindowIsChromium = isChromiumWindow;
            ActiveProcessName = activeProcessName;
            UpdateActiveAppSettings();
        }

        /// <summary>
        /// Resolution order: exact case-sensitive key, then case-insensitive identifier alias, then
        /// the first setting flagged for Chromium (Chromium windows only), then "*".
        /// </summary>
        private static void UpdateActiveAppSettings()
        {
            // One snapshot is read so that every pass below sees the same dictionary even if it is
            // replaced concurrently.
            var settings = _appSettings;
            if (settings.Count == 0)
            {
                EnsureDefaultAppSetting();
                settings = _appSettings;
            }
            bool matched = false;

            foreach (KeyValuePair<string, AppSetting> setting in settings)
            {
                if (setting.Key.Equals(ActiveProcessName, StringComparison.Ordinal))
                {
                    // Direct hit – the dictionary key is the exe name
                    AppSetting = setting.Value;
                    ActiveAppSettingKey = setting.Key;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                // Aliases listed in Identifier[]
                foreach (KeyValuePair<string, AppSetting> setting in settings)
                {
                    // Several keys can map to the same setting, so the key recorded is whichever
                    // the enumeration reaches first.
                    foreach (string identifier in setting.Value.Identifier)
                    {
                        if (identifier.Equals(ActiveProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            ActiveAppSettingKey = setting.Key;
                            AppSetting = setting.Value;
                            matched = true;
                            break;
                        }
                    }
                    if (matched) break;
                }
            }

            // Chromium fallback: if nothing matched and the foreground window is a
            // Chromium host, apply any setting that opted into UseForChromiumApps
            // before falling through to "*".
            if (!matched && ActiveWindowIsChromium)
            {
                foreach (KeyValuePair<string, AppSetting> setting in settings)
                {
                    // If several settings opt in, the first in dictionary enumeration order is
                    // used.
                    if (!setting.Value.UseForChromiumApps) continue;
                    AppSetting = setting.Value;
                    ActiveAppSettingKey = setting.Key;
                    matched = true;
                    break;
                }
            }

            // Last resort – the "*" catch-all sitting in the dictionary.
            if (!matched)
            {
                if (settings.TryGetValue("*", out var defaultSetting))
                {
                    ActiveAppSettingKey = "*";
                    AppSetting = defaultSetting;
                }
                else
                {
                    // Repair a dictionary that somehow lost its default entry.
                    EnsureDefaultAppSetting();
                }
            }
        }
        
        public static string ActiveAppSettingKey { get; set; } = "*";

        /// <summary>
        /// Volatile so readers on other threads see each newly published dictionary. Published
        /// dictionaries are not mutated afterwards.
        /// </summary>
        private static volatile Dictionary<string, AppSetting> _appSettings = new Dictionary<string, AppSetting>();

        // Serializes the (clone -> mutate -> publish) sequence used to update the settings
        // dictionary from the UI thread, so concurrent updates cannot lose each other.
        // Readers never take this lock: they read the volatile _appSettings snapshot.
        private static readonly object AppSettingsWriteLock = new object();

        /// <summary>Process names of known Microsoft Office (Word/Excel/Outlook/PowerPoint/OneNote/Access/Teams) apps.</summary>
        private static readonly HashSet<string> OfficeApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WINWORD", "OUTLOOK", "MS-OUTLOOK", "POWERPNT", "POWERPOINT",
            "ONENOTE", "EXCEL", "ACCESS", "TEAMS", "MS-TEAMS",
            "MSPUB", "LYNC", "WINPROJ", "VISIO", "MS-PROJECT", "ONEDRIVE", "MS-ONEDRIVE",
        };

        private static bool _isOfficeApp;

        // The Is* predicates are read on every trigger to choose between Word/PowerPoint/Outlook
        // code paths. ActiveProcessName changes rarely, so the kind is computed once on set and
        // the predicates become flag reads.
        public enum ActiveAppKind
        {
            Other,
            Winword,
            Outlook,
            Powerpoint,
            Excel,
            OneNote,
            Access,
            Teams,
        }

        private static ActiveAppKind _activeAppKind = ActiveAppKind.Other;

        private static string _activeProcessName = "";

        private static void RecomputeActiveAppKind()
        {
            string name = _activeProcessName;
            // The Office check uses the wider set, so apps such as VISIO are Office but have kind
            // Other.
            _isOfficeApp = OfficeApps.Contains(name);
            if (name.Equals("WINWORD", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Winword;
            }
            else if (name.Equals("OUTLOOK", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("MS-OUTLOOK", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Outlook;
            }
            else if (name.Equals("POWERPNT", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("POWERPOINT", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Powerpoint;
            }
            else if (name.Equals("EXCEL", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Excel;
            }
            else if (name.Equals("ONENOTE", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.OneNote;
            }
            else if (name.Equals("ACCESS", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Access;
            }
            else if (name.Equals("TEAMS", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("MSTEAMS", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("MS-TEAMS", StringComparison.OrdinalIgnoreCase))
            {
                _activeAppKind = ActiveAppKind.Teams;
            }
            else
            {
                _activeAppKind = ActiveAppKind.Other;
            }
        }

        public static bool IsOtherApp => _activeAppKind == ActiveAppKind.Other;
        public static bool IsPowerpoint => _activeAppKind == ActiveAppKind.Powerpoint;
        public static bool IsWinword => _activeAppKind == ActiveAppKind.Winword;
        public static bool IsOutlook => _activeAppKind == ActiveAppKind.Outlook;
        public static bool IsExcel => _activeAppKind == ActiveAppKind.Excel;
        public static bool IsOneNote => _activeAppKind == ActiveAppKind.OneNote;
        public static bool IsAccess => _activeAppKind == ActiveAppKind.Access;
        public static bool IsTeams => _activeAppKind == ActiveAppKind.Teams;

        public static bool IsOfficeApp => _isOfficeApp;

        public static void UpdateAppSetting(AppSetting edited)
        {
            lock (AppSettingsWriteLock)
            {
                // Build a fresh mapping (clone) rather than mutating _appSettings, which the
                // keyboard hook thread reads concurrently. Every Identifier of the edited setting
                // now points at that setting, while untouched settings keep their old entries.
                Dictionary<string, AppSetting> updated = new Dictionary<string, AppSetting>(_appSettings);
                // Identifiers dropped from the edited setting keep their old entries; only listed
                // identifiers are overwritten.
                foreach (string identifier in edited.Identifier)
                {
                    if (!string.IsNullOrWhiteSpace(identifier)) updated[identifier] = edited;
                }
                _appSettings = updated;
            }
            // Keep the default "*" entry and the AppSetting field consistent with the newly
            // published dictionary, then re-resolve so the editor reflects the new values.
            EnsureDefaultAppSetting();
            // Re-resolving after the default reset makes the active app pick up the edited setting
            // if it applies.
            UpdateActiveAppSettings();
        }

        public static string FormatPlainText(string text)
        {
            // PowerPoint text frames use carriage return instead of line feed
            if (IsPowerpoint) text = text.Replace("\r\n", "\r").Replace("\n", "\r");
            return text;
        }
    }
}
