// Stands in for the native core's .NET wrapper interface (members as the program's decorator forwards them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using TypinatorWrapper.Shared.Model;
using TypinatorWrapper.Shared.Options;

namespace TypinatorWrapper.Core;

public interface ITypinatorCoreWrapper
{
    int ApiVersion { get; }
    bool IsInitialized { get; }
    bool IsModelUpdateAvailable { get; }
    bool SetLogLevel(SpdlogLogLevelOption logLevelStdout, SpdlogLogLevelOption logLevelFile);
    bool IsTypinatorBaseDirectory(string localDir);
    void SetTypinatorBaseDirs(string localDir, bool reset = false);
    void SetTypinatorDemoMode(bool demoModeEnabled);
    void ShutdownTypinator();
    Guid GetLocalHostId();
    DirectoryInfo GetTypinatorCacheDirectory();
    string GetTypinatorDiagnosticInfo();
    Guid CreateId();
    Guid CreateIdFromKey(string key);
    JsonNode? GetLocalSetting(string key);
    JsonObject GetAllLocalSettings();
    bool UpdateLocalSettings(JsonObject settings);
    string UpdateSyncedDirsSettings(JsonObject settings);
    bool DeleteAllLocalSettings();
    JsonArray GetSyncedDirsStatus(bool checkWritable = false);
    bool UpdateTypinatorModel(bool force = false);
    TypinatorModel SaveTypinatorModel(TypinatorModel inputModel);
    TypinatorModel SaveAndSyncTypinatorModel(TypinatorModel inputModel, bool force = false);
    TypinatorModel PatchTypinatorModel(JsonObject patchModel);
    int CountTypinatorSets(bool includeDeleted = false);
    int CountTypinatorSetRules(Guid setId, bool includeDeleted = false, Guid? searchContextId = null);
    IList<TypinatorRule> GetAllTypinatorSetRules(Guid setId, int formIndexInclusive = 0, int toIndexExclusive = 100, bool includeDeleted = false, Guid? searchContextId = null);
    TypinatorRule GetTypinatorRuleDetails(Guid ruleId);
    int CountTypinatorHosts();
    TypinatorHost GetTypinatorHost(Guid hostId);
    IList<TypinatorHost> GetAllTypinatorHosts();
    bool UpdateLocalTypinatorHost(TypinatorHost inputHost);
    int CountTypinatorSubscriptions(bool includeDeleted = false);
    IList<TypinatorSetSubscription> GetAllTypinatorSubscriptions(bool includeDeleted = false);
    TypinatorDataExtension GetTypinatorDataExtension(string key);
    IList<TypinatorDataExtension> GetAllTypinatorDataExtensions();
    TypinatorModel GetModelDataForId(Guid filterId);
    TypinatorModel GetModelDataForIds(Guid[] filterIds);
    Guid[] FindApplicableAbbreviations(string capturedInput, int maxCount = 100, string applicationId = "");
    string GetAbbreviation(Guid ruleId);
    string SaveBlobData(byte[] blobData);
    Guid CreateSearchContext(string searchText, TypinatorSearchOptions options);
    TypinatorModelMetaData GetTypinatorModelMetadata();
    string TypinatorLangToJson(string str);
    bool DeleteAllOutdatedEntries();
    bool BackupLocalTypinatorDatabase(bool force = false);
    bool FlushTypinatorExpansionStats();
    string HandleCommand(string commandJson);
    void ForceTypinatorCrash();
    int GetExpansionDataSize(Guid ruleId);
    TypinatorCoreExpansionData GetExpansionData(Guid ruleId);
    int GetBlobDataSize(string blobSha);
    byte[] GetBlobData(string blobSha);
    int GetBlobDataInto(string blobSha, byte[] buffer);
    TypinatorCoreExpansion FindAndExpandAbbreviation(string capturedInput, string applicationId = "");
    TypinatorCoreExpansion ExpandAbbreviation(string capturedInput, Guid ruleId, string applicationId = "");
    TypinatorCoreExpansion PreviewAbbreviation(string capturedInput, Guid ruleId, string applicationId = "");
    bool ContainsTypinatorLang(string str);
    TypinatorCoreEvaluationContext GetEvaluationContext(Guid evaluationContextId);
    TypinatorCoreEvaluationContext CreateEvaluationContext(string applicationId = "");
    bool SaveContextVariables(Guid evaluationContextId, bool saveStats);
    (string, TypinatorCoreEvaluationContext?)? EvaluateTypinatorLang(string str, string applicationId = "");
    string EvaluateTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext);
    (string, TypinatorCoreEvaluationContext?)? PreviewTypinatorLang(string str, string applicationId = "");
    string PreviewTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext);
}
