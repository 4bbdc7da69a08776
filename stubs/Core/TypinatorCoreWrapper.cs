// Stands in for the native core's .NET wrapper: keeps the model and local settings as JSON under the base directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TypinatorWrapper.Shared.Model;
using TypinatorWrapper.Shared.Options;

namespace TypinatorWrapper.Core;

public class TypinatorCoreWrapper : ITypinatorCoreWrapper
{
    private const string ModelFile = "model.json";
    private const string SettingsFile = "local-settings.json";
    private const string HostIdFile = "host-id";

    // {{name}} and input fields {{name?prompt}}
    private static readonly Regex Variable = new(@"\{\{([A-Za-z_][\w.\-]*)(\?[^{}]*)?\}\}");
    // "{{" or a single-brace marker such as {^}, {/cmd}, {clip}, {key:x}, {delay:1}
    private static readonly Regex Lang = new(@"\{\{|\{(?:[\^/]|[A-Za-z]+[:}])");

    private readonly object _lock = new();
    private readonly Dictionary<Guid, TypinatorCoreEvaluationContext> _contexts = new();
    private string? _baseDir;
    private TypinatorModel _model = new();
    private Guid _hostId;
    private DateTime _modelWriteTime;

    public int ApiVersion => 1;
    public bool IsInitialized => _baseDir != null;
    /// <summary>True when model.json was written by someone else since this core read or wrote it.</summary>
    public bool IsModelUpdateAvailable => _baseDir != null && File.GetLastWriteTimeUtc(Path.Combine(_baseDir, ModelFile)) != _modelWriteTime;

    public bool SetLogLevel(SpdlogLogLevelOption logLevelStdout, SpdlogLogLevelOption logLevelFile) => true;

    public bool IsTypinatorBaseDirectory(string localDir) => File.Exists(Path.Combine(localDir, ModelFile));

    public void SetTypinatorBaseDirs(string localDir, bool reset = false)
    {
        if (localDir == null)
        {
            throw new ArgumentNullException(nameof(localDir));
        }

        lock (_lock)
        {
            Directory.CreateDirectory(localDir);
            if (reset)
            {
                File.Delete(Path.Combine(localDir, ModelFile));
                File.Delete(Path.Combine(localDir, SettingsFile));
            }

            _baseDir = localDir;
            var hostFile = Path.Combine(localDir, HostIdFile);
            if (!File.Exists(hostFile) || !Guid.TryParse(File.ReadAllText(hostFile).Trim(), out _hostId))
            {
                _hostId = Guid.NewGuid();
                File.WriteAllText(hostFile, _hostId.ToString());
            }

            _model = ReadModel();
            _model.Hosts ??= new List<TypinatorHost>();
            if (!_model.Hosts.Any(h => h.Id == _hostId))
            {
                // the core knows its own host
                _model.Hosts.Add(new TypinatorHost { Id = _hostId, Name = Environment.MachineName, Location = "local", Timestamp = DateTime.UtcNow });
                WriteModel();
            }
        }
    }

    public void SetTypinatorDemoMode(bool demoModeEnabled) => throw new NotSupportedException();

    public void ShutdownTypinator()
    {
        lock (_lock)
        {
            _baseDir = null;
            _contexts.Clear();
        }
    }

    public Guid GetLocalHostId() => _hostId;

    public DirectoryInfo GetTypinatorCacheDirectory() => Directory.CreateDirectory(Path.Combine(BaseDir, "cache"));

    public string GetTypinatorDiagnosticInfo() => $"base dir {_baseDir}";
    public Guid CreateId() => Guid.NewGuid();
    public Guid CreateIdFromKey(string key) => throw new NotSupportedException();

    public JsonNode? GetLocalSetting(string key)
    {
        lock (_lock)
        {
            return ReadSettings()[key];
        }
    }

    public JsonObject GetAllLocalSettings()
    {
        lock (_lock)
        {
            return ReadSettings();
        }
    }

    public bool UpdateLocalSettings(JsonObject settings)
    {
        lock (_lock)
        {
            var stored = ReadSettings();
            foreach (var entry in settings)
            {
                stored[entry.Key] = entry.Value?.DeepClone();
            }

            File.WriteAllText(Path.Combine(BaseDir, SettingsFile), stored.ToJsonString());
            return true;
        }
    }

    public string UpdateSyncedDirsSettings(JsonObject settings) => throw new NotSupportedException();

    public bool DeleteAllLocalSettings() => throw new NotSupportedException();

    public JsonArray GetSyncedDirsStatus(bool checkWritable = false) => new();

    /// <summary>Re-reads the model file; true when it changed.</summary>
    public bool UpdateTypinatorModel(bool force = false)
    {
        lock (_lock)
        {
            var before = JsonSerializer.Serialize(_model);
            _model = ReadModel();
            return before != JsonSerializer.Serialize(_model);
        }
    }

    public TypinatorModel SaveTypinatorModel(TypinatorModel inputModel) => SaveAndSyncTypinatorModel(inputModel);

    /// <summary>Stores the given sets and hosts (replacing those with the same id) and returns the whole stored model.</summary>
    public TypinatorModel SaveAndSyncTypinatorModel(TypinatorModel inputModel, bool force = false)
    {
        lock (_lock)
        {
            var input = Copy(inputModel);
            var sets = _model.Sets ??= new List<TypinatorSet>();
            foreach (var set in input.Sets ?? new List<TypinatorSet>())
            {
                set.Id ??= Guid.NewGuid();
                foreach (var rule in set.Rules)
                {
                    rule.Id ??= Guid.NewGuid();
                }

                sets.Remove(sets.FirstOrDefault(s => s.Id == set.Id));
                sets.Add(set);
            }

            var hosts = _model.Hosts ??= new List<TypinatorHost>();
            foreach (var host in input.Hosts ?? new List<TypinatorHost>())
            {
                hosts.Remove(hosts.FirstOrDefault(h => h.Id == host.Id));
                hosts.Add(host);
            }

            _model.Timestamp = DateTime.UtcNow;
            WriteModel();
            return Copy(_model);
        }
    }

    public TypinatorModel PatchTypinatorModel(JsonObject patchModel) => throw new NotSupportedException();

    public int CountTypinatorSets(bool includeDeleted = false)
    {
        lock (_lock)
        {
            return (_model.Sets ?? new List<TypinatorSet>()).Count(s => includeDeleted || !s.Deleted);
        }
    }

    public int CountTypinatorSetRules(Guid setId, bool includeDeleted = false, Guid? searchContextId = null) => throw new NotSupportedException();

    public IList<TypinatorRule> GetAllTypinatorSetRules(Guid setId, int formIndexInclusive = 0, int toIndexExclusive = 100, bool includeDeleted = false, Guid? searchContextId = null) => throw new NotSupportedException();

    public TypinatorRule GetTypinatorRuleDetails(Guid ruleId) => throw new NotSupportedException();

    public int CountTypinatorHosts()
    {
        lock (_lock)
        {
            return _model.Hosts?.Count ?? 0;
        }
    }

    public TypinatorHost GetTypinatorHost(Guid hostId) => throw new NotSupportedException();

    public IList<TypinatorHost> GetAllTypinatorHosts()
    {
        lock (_lock)
        {
            return Copy(_model).Hosts ?? new List<TypinatorHost>();
        }
    }

    public bool UpdateLocalTypinatorHost(TypinatorHost inputHost) => throw new NotSupportedException();
    public int CountTypinatorSubscriptions(bool includeDeleted = false) => 0;
    public IList<TypinatorSetSubscription> GetAllTypinatorSubscriptions(bool includeDeleted = false) => new List<TypinatorSetSubscription>();
    public TypinatorDataExtension GetTypinatorDataExtension(string key) => throw new NotSupportedException();
    public IList<TypinatorDataExtension> GetAllTypinatorDataExtensions() => new List<TypinatorDataExtension>();

    /// <summary>The set with this id, or the set holding only the rule with this id; no sets when neither exists.</summary>
    public TypinatorModel GetModelDataForId(Guid filterId)
    {
        lock (_lock)
        {
            var result = new TypinatorModel { Timestamp = _model.Timestamp, HostId = _hostId, Sets = new List<TypinatorSet>() };
            foreach (var set in Copy(_model).Sets ?? new List<TypinatorSet>())
            {
                if (set.Id == filterId)
                {
                    result.Sets.Add(set);
                }
                else if (set.Rules.FirstOrDefault(r => r.Id == filterId) is { } rule)
                {
                    set.Rules = new List<TypinatorRule> { rule };
                    result.Sets.Add(set);
                }
            }

            return result;
        }
    }

    public TypinatorModel GetModelDataForIds(Guid[] filterIds) => throw new NotSupportedException();

    public Guid[] FindApplicableAbbreviations(string capturedInput, int maxCount = 100, string applicationId = "") =>
        Matching(capturedInput).Take(maxCount).Select(r => r.Id ?? Guid.Empty).ToArray();

    public string GetAbbreviation(Guid ruleId) => FindRule(ruleId)?.Abbreviation ?? string.Empty;
    public string SaveBlobData(byte[] blobData) => throw new NotSupportedException();
    public Guid CreateSearchContext(string searchText, TypinatorSearchOptions options) => throw new NotSupportedException();

    public TypinatorModelMetaData GetTypinatorModelMetadata()
    {
        lock (_lock)
        {
            return new TypinatorModelMetaData
            {
                Sets = (_model.Sets ?? new List<TypinatorSet>()).Where(s => !s.Deleted)
                    .Select(s => new TypinatorMetaData { Id = s.Id ?? Guid.Empty, Name = s.Name, RulesCount = s.Rules.Count })
                    .ToList()
            };
        }
    }

    public string TypinatorLangToJson(string str) => throw new NotSupportedException();
    public bool DeleteAllOutdatedEntries() => throw new NotSupportedException();
    public bool BackupLocalTypinatorDatabase(bool force = false) => throw new NotSupportedException();
    public bool FlushTypinatorExpansionStats() => true;
    public string HandleCommand(string commandJson) => throw new NotSupportedException();
    public void ForceTypinatorCrash() => throw new NotSupportedException();

    public int GetExpansionDataSize(Guid ruleId) => GetExpansionData(ruleId)?.ExpansionData.Length ?? 0;

    public TypinatorCoreExpansionData GetExpansionData(Guid ruleId)
    {
        var rule = FindRule(ruleId);
        return rule == null
            ? null!
            : new TypinatorCoreExpansionData { ExpansionData = Decode(rule), ExpansionType = rule.ExpansionType ?? "text/plain" };
    }

    public int GetBlobDataSize(string blobSha) => throw new NotSupportedException();
    public byte[] GetBlobData(string blobSha) => throw new NotSupportedException();
    public int GetBlobDataInto(string blobSha, byte[] buffer) => throw new NotSupportedException();

    /// <summary>The rule with the longest abbreviation that ends the captured input, expanded; null when none.</summary>
    public TypinatorCoreExpansion FindAndExpandAbbreviation(string capturedInput, string applicationId = "")
    {
        var rule = Matching(capturedInput).FirstOrDefault();
        return rule == null ? null! : Expand(capturedInput, rule, applicationId);
    }

    public TypinatorCoreExpansion ExpandAbbreviation(string capturedInput, Guid ruleId, string applicationId = "")
    {
        var rule = FindRule(ruleId);
        return rule == null ? null! : Expand(capturedInput, rule, applicationId);
    }

    public TypinatorCoreExpansion PreviewAbbreviation(string capturedInput, Guid ruleId, string applicationId = "") =>
        ExpandAbbreviation(capturedInput, ruleId, applicationId);

    public bool ContainsTypinatorLang(string str) => str != null && Lang.IsMatch(str);

    public TypinatorCoreEvaluationContext GetEvaluationContext(Guid evaluationContextId)
    {
        lock (_lock)
        {
            return _contexts.TryGetValue(evaluationContextId, out var ctx) ? ctx : null!;
        }
    }

    public TypinatorCoreEvaluationContext CreateEvaluationContext(string applicationId = "")
    {
        var ctx = new TypinatorCoreEvaluationContext { ApplicationId = applicationId };
        lock (_lock)
        {
            _contexts[ctx.Id] = ctx;
        }

        return ctx;
    }

    public bool SaveContextVariables(Guid evaluationContextId, bool saveStats) => GetEvaluationContext(evaluationContextId) != null;

    public (string, TypinatorCoreEvaluationContext?)? EvaluateTypinatorLang(string str, string applicationId = "")
    {
        var ctx = CreateEvaluationContext(applicationId);
        return (EvaluateTypinatorLang(str, ref ctx), ctx);
    }

    /// <summary>Fills in {{name}} and input fields {{name?prompt}} from the context's variables; input fields without a value stay and are counted.</summary>
    public string EvaluateTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext)
    {
        evaluationContext ??= CreateEvaluationContext();
        var vars = evaluationContext.UpdatedVariables;
        var unevaluated = 0;
        var result = Variable.Replace(str ?? string.Empty, m =>
        {
            var name = m.Groups[1].Value;
            if (vars.Variables.TryGetValue(name, out var value) || vars.Predefined.TryGetValue(name, out value))
            {
                return value;
            }

            if (m.Groups[2].Success)
            {
                unevaluated++;
                return m.Value;
            }

            return string.Empty;
        });
        evaluationContext.UnevaluatedInteractiveCount = unevaluated;
        return result;
    }

    public (string, TypinatorCoreEvaluationContext?)? PreviewTypinatorLang(string str, string applicationId = "") => EvaluateTypinatorLang(str, applicationId);

    public string PreviewTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext) => EvaluateTypinatorLang(str, ref evaluationContext);

    private string BaseDir => _baseDir ?? throw new InvalidOperationException("No base directory set");

    private IEnumerable<TypinatorRule> AllRules()
    {
        lock (_lock)
        {
            return (_model.Sets ?? new List<TypinatorSet>()).Where(s => !s.Deleted)
                .SelectMany(s => s.Rules).Where(r => !r.Deleted).ToList();
        }
    }

    private IEnumerable<TypinatorRule> Matching(string capturedInput) =>
        AllRules().Where(r => !string.IsNullOrEmpty(r.Abbreviation) && capturedInput.EndsWith(r.Abbreviation, StringComparison.Ordinal))
            .OrderByDescending(r => r.Abbreviation!.Length);

    private TypinatorRule? FindRule(Guid ruleId) => AllRules().FirstOrDefault(r => r.Id == ruleId);

    private static TypinatorCoreExpansion Expand(string capturedInput, TypinatorRule rule, string applicationId) => new()
    {
        Input = capturedInput,
        Abbreviation = rule.Abbreviation ?? string.Empty,
        ExpansionType = rule.ExpansionType ?? "text/plain",
        ExpansionData = Decode(rule),
        RuleId = rule.Id ?? Guid.Empty,
        ApplicationId = applicationId
    };

    private static byte[] Decode(TypinatorRule rule) =>
        rule.ExpansionEncoding is "base64" or "binary"
            ? Convert.FromBase64String(rule.Expansion ?? string.Empty)
            : Encoding.UTF8.GetBytes(rule.Expansion ?? string.Empty);

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    private TypinatorModel ReadModel()
    {
        var path = Path.Combine(BaseDir, ModelFile);
        _modelWriteTime = File.GetLastWriteTimeUtc(path);
        return File.Exists(path) ? JsonSerializer.Deserialize<TypinatorModel>(File.ReadAllText(path)) ?? new() : new();
    }

    private void WriteModel()
    {
        var path = Path.Combine(BaseDir, ModelFile);
        File.WriteAllText(path, JsonSerializer.Serialize(_model));
        _modelWriteTime = File.GetLastWriteTimeUtc(path);
    }

    /// <summary>Local settings are read from their file on each call, so changes written by others are seen.</summary>
    private JsonObject ReadSettings()
    {
        var path = Path.Combine(BaseDir, SettingsFile);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }
}
