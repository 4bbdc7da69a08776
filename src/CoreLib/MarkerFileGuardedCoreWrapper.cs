/*
 * Wraps another ITypinatorCoreWrapper behind the same interface, so callers can hold this object
 * wherever the inner one was expected. Each member calls the same-named member on the inner
 * instance with the arguments it received and returns that result unchanged; nothing is validated,
 * altered or cached here. Calls through Guard run the inner call synchronously on the caller's
 * thread, so results and exceptions reach the caller as if the inner member had been called
 * directly. The wrapper keeps no state beyond the inner reference and forwards calls in the order
 * they arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TypinatorExpansion.Logging;
using TypinatorWrapper.Core;
using TypinatorWrapper.Shared.Model;
using TypinatorWrapper.Shared.Options;

namespace TypinatorExpansion.CoreLib;

/// <summary>
/// Forwards every <see cref="ITypinatorCoreWrapper"/> member to the wrapper passed in.
/// Most calls go through <c>Guard</c> with the name of the operation; the expansion, blob and
/// evaluation calls are forwarded directly.
/// </summary>
public sealed class MarkerFileGuardedCoreWrapper : ITypinatorCoreWrapper
{
    /// <summary>
    /// Assigned once in the constructor and never replaced, so every member reaches the same inner
    /// instance.
    /// </summary>
    private readonly ITypinatorCoreWrapper inner;

    /// <summary>
    /// Stores inner as given; a null argument is not rejected here and would surface as a
    /// NullReferenceException on the first forwarded member.
    /// </summary>
    public MarkerFileGuardedCoreWrapper(ITypinatorCoreWrapper inner)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Invokes call exactly once and returns its value; with no try block, an exception from the
    /// inner member passes straight out to the caller. Each caller allocates a closure over this
    /// and its arguments on every call.
    /// </summary>
    private static T Guard<T>(string op, Func<T> call)
    {
        // Transparent pass-through; kept off the hot expansion-resolution path's overhead.
        return call();
    }

    /// <summary>
    /// Void counterpart for members that return nothing; it runs call once and has no value to hand
    /// back.
    /// </summary>
    private static void Guard(string op, Action call)
    {
        call();
    }

    /// <summary>
    /// The three properties here read inner directly rather than through Guard, so each access is a
    /// single property read on the inner instance.
    /// </summary>
    public int ApiVersion => inner.ApiVersion;

    public bool IsInitialized => inner.IsInitialized;
    public bool IsModelUpdateAvailable => inner.IsModelUpdateAvailable;
    /// <summary>
    /// Both log levels are passed through as given, and the inner call's bool result is returned
    /// unchanged.
    /// </summary>
    public bool SetLogLevel(SpdlogLogLevelOption logLevelStdout, SpdlogLogLevelOption logLevelFile) => Guard("SetLogLevel", () => inner.SetLogLevel(logLevelStdout, logLevelFile));
    public bool IsTypinatorBaseDirectory(string localDir) => Guard("IsTypinatorBaseDirectory", () => inner.IsTypinatorBaseDirectory(localDir));
    /// <summary>
    /// Unlike its neighbours, this label is an interpolated string, so it is formatted on every
    /// call; for localDir "C:\data" and reset false it reads SetTypinatorBaseDirs('C:\data',
    /// False).
    /// </summary>
    public void SetTypinatorBaseDirs(string localDir, bool reset = false) => Guard($"SetTypinatorBaseDirs('{localDir}', {reset})", () => inner.SetTypinatorBaseDirs(localDir, reset));
    public void SetTypinatorDemoMode(bool demoModeEnabled) => Guard("SetTypinatorDemoMode", () => inner.SetTypinatorDemoMode(demoModeEnabled));
    /// <summary>
    /// No state of this wrapper is reset; later calls still go to the same inner instance.
    /// </summary>
    public void ShutdownTypinator() => Guard("ShutdownTypinator", () => inner.ShutdownTypinator());


    public Guid GetLocalHostId() => Guard("GetLocalHostId", () => inner.GetLocalHostId());
    public DirectoryInfo GetTypinatorCacheDirectory() => Guard("GetTypinatorCacheDirectory", () => inner.GetTypinatorCacheDirectory());
    public string GetTypinatorDiagnosticInfo() => Guard("GetTypinatorDiagnosticInfo", () => inner.GetTypinatorDiagnosticInfo());
    public Guid CreateId() => Guard("CreateId", () => inner.CreateId());
    public Guid CreateIdFromKey(string key) => Guard("CreateIdFromKey", () => inner.CreateIdFromKey(key));
    /// <summary>
    /// A null result from inner is returned as null, matching the nullable JsonNode return type.
    /// </summary>
    public JsonNode? GetLocalSetting(string key) => Guard("GetLocalSetting", () => inner.GetLocalSetting(key));
    public JsonObject GetAllLocalSettings() => Guard("GetAllLocalSettings", () => inner.GetAllLocalSettings());
    public bool UpdateLocalSettings(JsonObject settings) => Guard("UpdateLocalSettings", () => inner.UpdateLocalSettings(settings));
    public string UpdateSyncedDirsSettings(JsonObject settings) => Guard("UpdateSyncedDirsSettings", () => inner.UpdateSyncedDirsSettings(settings));
    public bool DeleteAllLocalSettings() => Guard("DeleteAllLocalSettings", () => inner.DeleteAllLocalSettings());
    /// <summary>
    /// Among the non-expansion members, this one bypasses Guard and hands checkWritable straight to
    /// inner.
    /// </summary>
    public JsonArray GetSyncedDirsStatus(bool checkWritable = false) => inner.GetSyncedDirsStatus(checkWritable);
    public bool UpdateTypinatorModel(bool force = false) => Guard("UpdateTypinatorModel", () => inner.UpdateTypinatorModel(force));
    public TypinatorModel SaveTypinatorModel(TypinatorModel inputModel) => Guard("SaveTypinatorModel", () => inner.SaveTypinatorModel(inputModel));
    public TypinatorModel SaveAndSyncTypinatorModel(TypinatorModel inputModel, bool force = false) => Guard("SaveAndSyncTypinatorModel", () => inner.SaveAndSyncTypinatorModel(inputModel, force));
    public TypinatorModel PatchTypinatorModel(JsonObject patchModel) => Guard("PatchTypinatorModel", () => inner.PatchTypinatorModel(patchModel));
    public int CountTypinatorSets(bool includeDeleted = false) => Guard("CountTypinatorSets", () => inner.CountTypinatorSets(includeDeleted));
    public int CountTypinatorSetRules(Guid setId, bool includeDeleted = false, Guid? searchContextId = null) => Guard("CountTypinatorSetRules", () => inner.CountTypinatorSetRules(setId, includeDeleted, searchContextId));
    /// <summary>
    /// The paging bounds, including their defaults of 0 and 100, and the optional search context
    /// are forwarded unchanged; none of them is checked here.
    /// </summary>
    public IList<TypinatorRule> GetAllTypinatorSetRules(Guid setId, int formIndexInclusive = 0, int toIndexExclusive = 100, bool includeDeleted = false, Guid? searchContextId = null) => Guard("GetAllTypinatorSetRules", () => inner.GetAllTypinatorSetRules(setId, formIndexInclusive, toIndexExclusive, includeDeleted, searchContextId));
    public TypinatorRule GetTypinatorRuleDetails(Guid ruleId) => Guard("GetTypinatorRuleDetails", () => inner.GetTypinatorRuleDetails(ruleId));
    public int CountTypinatorHosts() => Guard("CountTypinatorHosts", () => inner.CountTypinatorHosts());
    public TypinatorHost GetTypinatorHost(Guid hostId) => Guard("GetTypinatorHost", () => inner.GetTypinatorHost(hostId));
    public IList<TypinatorHost> GetAllTypinatorHosts() => Guard("GetAllTypinatorHosts", () => inner.GetAllTypinatorHosts());
    public bool UpdateLocalTypinatorHost(TypinatorHost inputHost) => Guard("UpdateLocalTypinatorHost", () => inner.UpdateLocalTypinatorHost(inputHost));
    public int CountTypinatorSubscriptions(bool includeDeleted = false) => Guard("CountTypinatorSubscriptions", () => inner.CountTypinatorSubscriptions(includeDeleted));
    public IList<TypinatorSetSubscription> GetAllTypinatorSubscriptions(bool includeDeleted = false) => Guard("GetAllTypinatorSubscriptions", () => inner.GetAllTypinatorSubscriptions(includeDeleted));
    public TypinatorDataExtension GetTypinatorDataExtension(string key) => Guard("GetTypinatorDataExtension", () => inner.GetTypinatorDataExtension(key));
    public IList<TypinatorDataExtension> GetAllTypinatorDataExtensions() => Guard("GetAllTypinatorDataExtensions", () => inner.GetAllTypinatorDataExtensions());
    public TypinatorModel GetModelDataForId(Guid filterId) => Guard("GetModelDataForId", () => inner.GetModelDataForId(filterId));
    /// <summary>
    /// The same array reference is handed to inner; this wrapper makes no copy of it.
    /// </summary>
    public TypinatorModel GetModelDataForIds(Guid[] filterIds) => Guard("GetModelDataForIds", () => inner.GetModelDataForIds(filterIds));
    /// <summary>
    /// maxCount, default 100, and applicationId are passed through exactly as received.
    /// </summary>
    public Guid[] FindApplicableAbbreviations(string capturedInput, int maxCount = 100, string applicationId = "") => Guard("FindApplicableAbbreviations", () => inner.FindApplicableAbbreviations(capturedInput, maxCount, applicationId));
    public string GetAbbreviation(Guid ruleId) => Guard("GetAbbreviation", () => inner.GetAbbreviation(ruleId));
    /// <summary>
    /// The caller's byte array is passed by reference, and the returned string comes straight from
    /// inner.
    /// </summary>
    public string SaveBlobData(byte[] blobData) => Guard("SaveBlobData", () => inner.SaveBlobData(blobData));
    public Guid CreateSearchContext(string searchText, TypinatorSearchOptions options) => Guard("CreateSearchContext", () => inner.CreateSearchContext(searchText, options));
    public TypinatorModelMetaData GetTypinatorModelMetadata() => Guard("GetTypinatorModelMetadata", () => inner.GetTypinatorModelMetadata());
    public string TypinatorLangToJson(string str) => Guard("TypinatorLangToJson", () => inner.TypinatorLangToJson(str));
    public bool DeleteAllOutdatedEntries() => Guard("DeleteAllOutdatedEntries", () => inner.DeleteAllOutdatedEntries());
    public bool BackupLocalTypinatorDatabase(bool force = false) => Guard("BackupLocalTypinatorDatabase", () => inner.BackupLocalTypinatorDatabase(force));
    public bool FlushTypinatorExpansionStats() => Guard("FlushTypinatorExpansionStats", () => inner.FlushTypinatorExpansionStats());
    public string HandleCommand(string commandJson) => Guard("HandleCommand", () => inner.HandleCommand(commandJson));
    /// <summary>
    /// Goes through Guard like the members above it; nothing in this class catches what the inner
    /// call throws.
    /// </summary>
    public void ForceTypinatorCrash() => Guard("ForceTypinatorCrash", () => inner.ForceTypinatorCrash());

    /// <summary>
    /// The expansion-data and blob reads below skip Guard and call inner in a single expression, so
    /// they avoid the per-call closure that Guard callers allocate.
    /// </summary>
    public int GetExpansionDataSize(Guid ruleId) => inner.GetExpansionDataSize(ruleId);
    public TypinatorCoreExpansionData GetExpansionData(Guid ruleId) => inner.GetExpansionData(ruleId);

    public int GetBlobDataSize(string blobSha) => inner.GetBlobDataSize(blobSha);
    public byte[] GetBlobData(string blobSha) => inner.GetBlobData(blobSha);
    /// <summary>
    /// Arrays are reference types, so whatever inner writes into buffer is visible to the caller;
    /// the int result is returned as is.
    /// </summary>
    public int GetBlobDataInto(string blobSha, byte[] buffer) => inner.GetBlobDataInto(blobSha, buffer);

    /// <summary>
    /// The three expansion calls forward capturedInput, the rule id where present and applicationId
    /// unchanged, returning the inner TypinatorCoreExpansion as is.
    /// </summary>
    public TypinatorCoreExpansion FindAndExpandAbbreviation(string capturedInput, string applicationId = "") => inner.FindAndExpandAbbreviation(capturedInput, applicationId);
    public TypinatorCoreExpansion ExpandAbbreviation(string capturedInput, Guid ruleId, string applicationId = "") => inner.ExpandAbbreviation(capturedInput, ruleId, applicationId);
    public TypinatorCoreExpansion PreviewAbbreviation(string capturedInput, Guid ruleId, string applicationId = "") => inner.PreviewAbbreviation(capturedInput, ruleId, applicationId);
    public bool ContainsTypinatorLang(string str) => inner.ContainsTypinatorLang(str);
    /// <summary>
    /// Evaluation-context lookup and creation return the inner context object directly.
    /// </summary>
    public TypinatorCoreEvaluationContext GetEvaluationContext(Guid evaluationContextId) => inner.GetEvaluationContext(evaluationContextId);
    public TypinatorCoreEvaluationContext CreateEvaluationContext(string applicationId = "") => inner.CreateEvaluationContext(applicationId);
    /// <summary>
    /// Both the context id and the saveStats flag reach inner unchanged, and its bool result is
    /// returned.
    /// </summary>
    public bool SaveContextVariables(Guid evaluationContextId, bool saveStats) => inner.SaveContextVariables(evaluationContextId, saveStats);
    /// <summary>
    /// The nullable tuple from inner is returned as is, so a null result stays null for the caller.
    /// </summary>
    public (string, TypinatorCoreEvaluationContext?)? EvaluateTypinatorLang(string str, string applicationId = "") => inner.EvaluateTypinatorLang(str, applicationId);
    /// <summary>
    /// The context is forwarded by ref, so if the inner call replaces or updates it, the caller's
    /// variable sees that.
    /// </summary>
    public string EvaluateTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext) => inner.EvaluateTypinatorLang(str, ref evaluationContext);

    /// <summary>
    /// The preview pair mirrors the evaluate pair above: one overload returns a nullable tuple, the
    /// other threads the context through by ref.
    /// </summary>
    public (string, TypinatorCoreEvaluationContext?)? PreviewTypinatorLang(string str, string applicationId = "") => inner.PreviewTypinatorLang(str, applicationId);
    public string PreviewTypinatorLang(string str, ref TypinatorCoreEvaluationContext evaluationContext) => inner.PreviewTypinatorLang(str, ref evaluationContext);
}
