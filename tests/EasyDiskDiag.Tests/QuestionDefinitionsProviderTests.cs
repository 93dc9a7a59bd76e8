/*
 * Checks the question graph that QuestionDefinitionsProvider.Create builds. Every link must lead
 * to another question or to one of four screens. Every question except Q_LOGICAL_DAMAGE must be
 * reached by some forward link. Each question must be keyed by its own Id and have an answer key.
 */
using System.Linq;
using EasyDiskDiag.Definitions;
using EasyDiskDiag.Models;
using Xunit;

namespace EasyDiskDiag.Tests;

public class QuestionDefinitionsProviderTests
{
    [Fact]
    public void Create_LinksEveryQuestionToAQuestionOrAScreen()
    {
        var questions = QuestionDefinitionsProvider.Create();
        var targets = questions.Keys.Concat(new[] { "CONSENT", "RESULT", "SMART_SCAN", "MOUNT" }).ToHashSet();
        var forward = questions.Values
            .SelectMany(x => new[] { x.YesNextId, x.NoNextId }.Concat(x.Options.Select(o => o.NextId)))
            .ToHashSet();
        // Forward links here are YesNextId, NoNextId and option NextId; a question reached only
        // through BackId or MountNextId fails this check.
        Assert.All(questions.Keys.Where(x => x != "Q_LOGICAL_DAMAGE"), x => Assert.Contains(x, forward));

        foreach (var (key, question) in questions)
        {
            Assert.Equal(key, question.Id);
            Assert.False(string.IsNullOrEmpty(question.AnswerKey), key);

            var links = new[] { question.BackId, question.YesNextId, question.NoNextId, question.MountNextId }
                .Concat(question.Options.SelectMany(x => new[] { x.NextId, x.MountNextId }))
                .OfType<string>();
            Assert.All(links, x => Assert.Contains(x, targets));

            // An option that leads to MOUNT must also say where to go after it.
            Assert.All(question.Options.Where(x => x.NextId == "MOUNT"), x => Assert.False(string.IsNullOrEmpty(x.MountNextId), x.Id));

            if (question.SelectionMode == QuestionSelectionMode.SingleSelect)
            {
                Assert.NotEmpty(question.Options);
                Assert.Equal(question.Options.Count, question.Options.Select(x => x.Id).Distinct().Count());
            }
            else
            {
                Assert.NotNull(question.YesNextId);
                Assert.NotNull(question.NoNextId);
            }
        }
    }
}
