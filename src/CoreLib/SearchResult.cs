/*
 * Pairs a rule list, empty rather than null by default, with a separately set rule total.
 */
using System.Collections.Generic;
using TypinatorWrapper.Shared.Model;

namespace TypinatorExpansion.CoreLib
{
    public class SearchResult
    {
        public List<TypinatorRule> Rules { get; set; } = new List<TypinatorRule>();
        public int TotalRules { get; set ; }
    }
}
