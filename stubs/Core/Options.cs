// Stands in for the native core wrapper's option types (TypinatorWrapper.Shared.Options).
namespace TypinatorWrapper.Shared.Options;

public enum SpdlogLogLevelOption
{
    spdlog_level_trace,
    spdlog_level_debug,
    spdlog_level_info,
    spdlog_level_warn,
    spdlog_level_err,
    spdlog_level_critical,
    spdlog_level_off
}

public class TypinatorSearchOptions
{
    public bool IncludeDeleted { get; set; }
}
