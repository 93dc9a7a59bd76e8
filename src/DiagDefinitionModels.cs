/*
 * Data shapes for a diagnostic rule: a priority, a name, groups of conditions and the result to
 * report.
 */
using System.Collections.Generic;

namespace EasyDiskDiag
{
    public class DiagRule
    {
        public int Priority { get; set; }
        public string Name { get; set; } = "";
        public List<ConditionGroup> ConditionGroups { get; set; } = new List<ConditionGroup>();
        public DiagResult Result { get; set; } = new DiagResult();
    }

    public class ConditionGroup
    {
        public List<RuleCondition> Conditions { get; set; } = new List<RuleCondition>();
    }

    /// <summary>
    /// Title, message and recommendation returned by DiagEngine.Evaluate; each defaults to an empty
    /// string.
    /// </summary>
    public class DiagResult
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string Recommendation { get; set; } = "";
    }
}
