/*
 * Pairs an answer key with the boolean value that the answer is expected to have.
 */
namespace EasyDiskDiag;

public class RuleCondition
{
    public string AnswerKey { get; set; } = "";
    public bool ExpectedValue { get; set; }

    public RuleCondition()
    {
    }

    public RuleCondition(string answerKey, bool expectedValue)
    {
        AnswerKey = answerKey;
        ExpectedValue = expectedValue;
    }
}
