/*
 * Exercises the core manager through TestCore, a started core over a temporary base directory. It
 * covers saving and loading the model of sets and rules, rule lookup and stats, resolving and
 * starting expansions, reading local settings and the app settings file, and filling template
 * placeholders. Several tests change static state on ExpansionConfig and ExpansionSettings, such
 * as the expanding flag, the app base path and the app settings. Each of those tests puts the
 * state back in a finally block, because otherwise a later test would start from the changed
 * state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using TypinatorExpansion.CoreLib;
using TypinatorExpansion.Expansion;
using TypinatorWrapper.Core;
using TypinatorWrapper.Shared.Model;
using Xunit;

namespace ExpansionEngine.Tests;

public class CoreLibTests
{
    [Fact]
    public void AppInit_SaveLoadGetRuleAndStats()
    {
        using var core = TestCore.Start();
        // AppInit on the empty base directory: no sets, the core's own host
        Assert.Empty(core.Manager.LoadTypinatorModel().Sets!);
        Assert.Equal(1, core.Manager.GetStats().hosts);

        var rule1 = TestCore.Rule("teh", "the");
        var rule2 = TestCore.Rule("adn", "and");
        var rule3 = TestCore.Rule("sig", "Regards");
        // RulesCount is set to 5 while only two rules are given; the save is expected to recount
        // it from Rules, giving 2.
        var set1 = new TypinatorSet { Id = Guid.NewGuid(), Rules = new[] { rule1, rule2 }.ToList(), RulesCount = 5 };
        var set2 = new TypinatorSet { Id = Guid.NewGuid(), Rules = new[] { rule3 }.ToList(), RulesCount = 1 };

        // The returned model is what was stored: every rule carries the Id of its set, and the
        // hosts list includes this core's own host.
        var saved = core.Manager.SaveTypinatorModel(new TypinatorModel { Sets = new[] { set1, set2 }.ToList() });

        Assert.NotNull(saved);
        var savedSet1 = saved!.Sets!.Single(s => s.Id == set1.Id);
        Assert.Equal(2, savedSet1.RulesCount);
        Assert.All(savedSet1.Rules, r => Assert.Equal(set1.Id, r.SetId));
        // The core's own host is found by HostUuid and is recorded with the location "Windows
        // App".
        Assert.Equal("Windows App", saved.Hosts!.Single(h => h.Id == core.Manager.HostUuid).Location);

        var loaded = core.Manager.LoadTypinatorModel();
        // Set order is not part of the contract, so both sides are sorted by Id before comparing.
        Assert.Equal(new[] { set1.Id, set2.Id }.OrderBy(i => i), loaded.Sets!.Select(s => s.Id).OrderBy(i => i));
        // 3 rules in all: two in set1 plus one in set2.
        Assert.Equal(3, loaded.Sets!.Sum(s => s.Rules.Count));

        var rule = core.Manager.GetRule(rule3.Id!.Value);
        Assert.Equal("sig", rule!.Abbreviation);
        Assert.Equal("Regards", rule.Expansion);
        // An unknown rule id gives null rather than throwing.
        Assert.Null(core.Manager.GetRule(Guid.NewGuid()));

        // After saving there are two available sets, none deleted, and the host count is still the
        // single own host.
        var stats = core.Manager.GetStats();
        Assert.Equal(2, stats.availableSets);
        Assert.Equal(0, stats.deletedSets);
        Assert.Equal(1, stats.hosts);
    }

    [Fact]
    public void ResolveExpansion_MatchesAbbreviationAtEnd_CancelsOnX()
    {
        // The "{X}" in the second rule's text marks any expansion of it as canceled.
        using var core = TestCore.Start(TestCore.Rule("teh", "the"), TestCore.Rule("xc", "never{X}"));
        try
        {
            var result = core.Manager.ResolveExpansion("I wrote teh");
            Assert.NotNull(result);
            Assert.Equal("the", result!.ExpansionDataAsText);
            Assert.False(result.ExpansionCanceled);

            // Input that ends in no abbreviation resolves to null.
            Assert.Null(core.Manager.ResolveExpansion("nothing here"));

            // The {X} rule still resolves, but with ExpansionCanceled set.
            Assert.True(core.Manager.ResolveExpansion("xc")!.ExpansionCanceled);
        }
        finally
        {
            // ResolveExpansion leaves the expanding flag armed.
            ExpansionConfig.IsExpanding = false;
        }
    }

    [Fact]
    public void LoadLocalSettings_PicksUpGlobalWaitAndSyncFolders()
    {
        using var core = TestCore.Start();
        var personal = Directory.CreateDirectory(Path.Combine(core.BaseDir, "personal")).FullName;
        var team = Directory.CreateDirectory(Path.Combine(core.BaseDir, "team")).FullName;
        // A separate wrapper writes the local settings into the same base directory, so the
        // manager only sees them by loading.
        var store = new TypinatorCoreWrapper();
        store.SetTypinatorBaseDirs(core.BaseDir);
        // The team entry carries synced_dir_mode "r" and lands in the read-only list; the personal
        // entry has no mode and lands in the read-write list.
        store.UpdateLocalSettings(new JsonObject
        {
            [CoreLibManager.LS_GLOBALWAIT] = 25,
            [CoreLibManager.LS_PERSONAL_SYNCED_DIRS] = new JsonArray(new JsonObject { ["synced_dir"] = personal }),
            [CoreLibManager.LS_TEAM_SYNCED_DIRS] = new JsonArray(new JsonObject { ["synced_dir"] = team, ["synced_dir_mode"] = "r" }),
        });

        // The first load returns true; loading again with nothing written in between returns
        // false.
        Assert.True(core.Manager.LoadLocalSettings(false));
        Assert.Equal(25, ExpansionSettings.GlobalWait);
        Assert.Equal(new[] { personal }, core.Manager.SyncReadWriteDbsPaths);
        Assert.Equal(new[] { team }, core.Manager.SyncReadOnlyDbsPaths);
        // GetSyncDirectories lists the personal folders before the team folders.
        Assert.Equal(new[] { personal, team }, core.Manager.GetSyncDirectories());

        Assert.False(core.Manager.LoadLocalSettings(false));
    }

    [Fact]
    public void Delay_RunsOffTheInlinePath_AndIsExecuted()
    {
        // Desktop is shared static state, so it is reset before a field or keys from a previous
        // test can leak in.
        Desktop.Reset();
        using var core = TestCore.Start(TestCore.Rule("dl", "a{delay:1}b"), TestCore.Rule("teh", "the"));
        // a first expansion, so that start-up costs are not timed
        Desktop.SetField("teh");
        Assert.True(core.Expand("teh"));
        Desktop.SetField("x dl");
        var watch = Stopwatch.StartNew();

        // DoExpansion must return once the expansion has started, while the {delay:1} part runs
        // later; the return time is therefore taken separately from the time the field reaches "x
        // ab".
        var decision = core.Manager.DoExpansion(new ExpansionRequest("x dl", true));
        var returnedAfter = watch.ElapsedMilliseconds;
        // This polls for up to 5 seconds until the deferred "b" arrives after "a".
        while (Desktop.Field != "x ab" && watch.ElapsedMilliseconds < 5000)
        {
            Desktop.WaitIdle();
            Thread.Sleep(20);
        }

        Assert.True(decision.Started);
        // A return under 1000 ms shows the one-second delay did not run inline, and a total of at
        // least 1000 ms shows it was still waited.
        Assert.True(returnedAfter < 1000, $"DoExpansion waited {returnedAfter} ms");
        Assert.Equal("x ab", Desktop.Field);
        Assert.True(watch.ElapsedMilliseconds >= 1000, $"finished after {watch.ElapsedMilliseconds} ms");
        // Before the core is disposed, this waits up to 8 seconds for the expanding flag to drop.
        while (ExpansionConfig.IsExpanding && watch.ElapsedMilliseconds < 8000)
        {
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void InputField_WithoutInputDialog_CancelsExpansion()
    {
        // "{{name?Name}}" asks for input, and with no input dialog present the expansion resolves
        // as canceled.
        using var core = TestCore.Start(TestCore.Rule("dr", "Dear {{name?Name}}"));
        try
        {
            Assert.True(core.Manager.ResolveExpansion("dr")!.ExpansionCanceled);
        }
        finally
        {
            ExpansionConfig.IsExpanding = false;
        }
    }

    [Fact]
    public void TemplatePlaceholderWithoutValueTakesItsDefault()
    {
        // Only "name" has a value, and "who" has none.
        var values = new System.Collections.Generic.Dictionary<string, string> { ["name"] = "Ann" };

        // "{?name(x)}" gives "Ann" because a value beats the default; "{?who(friend)}" gives
        // "friend"; "{{?who}}" has neither a value nor a default and gives ""; "{{?who(pal)}}"
        // gives "pal", so double braces take defaults too.
        Assert.Equal("Ann, friend, , pal", TemplateReplacer.ReplacePlaceholders("{?name(x)}, {?who(friend)}, {{?who}}, {{?who(pal)}}", values));
    }

    [Fact]
    public void AppInit_LoadsAppSettingsFile_MalformedKeepsDefaults()
    {
        // The default is read from a fresh AppSetting, so the check after the malformed file does
        // not hard-code it.
        var defaultLength = new AppSetting().DirectExpansionLength;
        var dir = Path.Combine(Path.GetTempPath(), "expansion-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var previous = ExpansionConfig.LocalAppBasePath;
        try
        {
            ExpansionConfig.LocalAppBasePath = dir;
            var file = Path.Combine(dir, CoreLibManager.LOCAL_APP_SETTINGS_FILENAME);
            // A "*" entry sets DirectExpansionLength to 7, and AppInit reads this file from
            // LocalAppBasePath and applies it.
            File.WriteAllText(file, "{\"Applications\":[{\"Identifier\":[\"*\"],\"DirectExpansionLength\":7}]}");
            var manager = new AppCoreLibManager();
            Assert.True(manager.AppInit());
            Assert.Equal(7, ExpansionSettings.DirectExpansionLength);
            manager.Dispose();

            // With invalid JSON, AppInit's result is not checked, and the length goes back to the
            // default instead of keeping 7.
            File.WriteAllText(file, "{ not json");
            manager = new AppCoreLibManager();
            manager.AppInit();
            Assert.Equal(defaultLength, ExpansionSettings.DirectExpansionLength);
            manager.Dispose();
        }
        finally
        {
            // An empty string is not valid JSON either, so this puts the default app settings back
            // for later tests.
            ExpansionSettings.LoadAppSettingsFromJson("");
            ExpansionConfig.LocalAppBasePath = previous;
            Directory.Delete(dir, true);
        }
    }
}
