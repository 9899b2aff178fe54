/*
 * Checks the arithmetic tournament's pure rules with no scene loaded. Problems must be
 * reproducible from seed, round and question index. Each round's problems must match its operation
 * kind and evaluate to their stated answer. The time limit must shrink per question down to a
 * floor. A rival whose response time exceeds the limit must time out unanswered.
 */
using System;
using System.Data;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules the arithmetic tournament rests on: problems, time limits and rival outcomes.</summary>
public class ArithmeticRuleTests
{
    [Fact]
    public void SameSeedRoundAndIndexGiveTheSameProblem()
    {
        ArithmeticProblem first = ArithmeticProblemGenerator.Generate(1234, 2, 5);
        ArithmeticProblem again = ArithmeticProblemGenerator.Generate(1234, 2, 5);
        ArithmeticProblem other = ArithmeticProblemGenerator.Generate(1234, 2, 6);

        Assert.Equal(first.expression, again.expression);
        Assert.Equal(first.answer, again.answer);
        Assert.Equal(2, first.round);
        Assert.Equal(5, first.questionIndex);
        // Joining expression and answer checks that question 6 differs from question 5 in at least
        // one of the two for the same seed and round.
        Assert.NotEqual(first.expression + first.answer, other.expression + other.answer);
    }

    [Fact]
    public void EveryRoundsProblemsFollowItsKindAndEvaluateAsWritten()
    {
        for (int seed = 0; seed < 300; seed++)
        {
            // The index 1 + seed % 8 cycles through 1..8, so the 300 seeds test every question
            // index of each round many times.
            ArithmeticProblem sumOrSub = ArithmeticProblemGenerator.Generate(seed, 1, 1 + seed % 8);
            Assert.Contains(sumOrSub.kind, new[] { ArithmeticOperationKind.Suma, ArithmeticOperationKind.Resta });
            Assert.True(sumOrSub.answer >= 0, sumOrSub.expression);

            ArithmeticProblem mulOrDiv = ArithmeticProblemGenerator.Generate(seed, 2, 1 + seed % 8);
            Assert.Contains(mulOrDiv.kind, new[] { ArithmeticOperationKind.Multiplicacion, ArithmeticOperationKind.Division });
            if (mulOrDiv.kind == ArithmeticOperationKind.Division)
            {
                // The expression has the form "a / b". A zero remainder proves the division is
                // exact, so an integer answer is possible.
                long[] operands = mulOrDiv.expression.Split(" / ").Select(long.Parse).ToArray();
                Assert.Equal(0, operands[0] % operands[1]);
            }

            ArithmeticProblem combined = ArithmeticProblemGenerator.Generate(seed, 3, 1 + seed % 8);
            Assert.Equal(ArithmeticOperationKind.Combinada, combined.kind);
            Assert.True(combined.answer >= 1, combined.expression);

            // The usual precedence: the product is taken before the addition or subtraction.
            foreach (ArithmeticProblem problem in new[] { sumOrSub, mulOrDiv, combined })
            {
                // DataTable.Compute applies standard precedence and knows only "*", so the
                // generator's " x " is rewritten first. Convert.ToInt64 absorbs whatever numeric
                // type Compute returns.
                object value = new DataTable().Compute(problem.expression.Replace(" x ", " * "), null);
                Assert.Equal(problem.answer, Convert.ToInt64(value));
            }
        }
    }

    [Fact]
    public void TimeLimitShrinksEachQuestionDownToTheRoundsFloor()
    {
        ArithmeticGameConfig config = ScriptableObject.CreateInstance<ArithmeticGameConfig>();

        // With the default config, round 1 starts at 10 s, question 2 gives 9.5 s, and by question
        // 40 the limit sits at the 5 s floor.
        Assert.Equal(10f, ArithmeticGameManager.ComputeTimeLimit(config, 1, 1));
        Assert.Equal(9.5f, ArithmeticGameManager.ComputeTimeLimit(config, 1, 2));
        Assert.Equal(5f, ArithmeticGameManager.ComputeTimeLimit(config, 1, 40));
        // The third argument compares to three decimal places, because 6.2 has no exact float
        // form.
        Assert.Equal(6.2f, ArithmeticGameManager.ComputeTimeLimit(config, 2, 3), 3);
        // Rounds past the configured arrays reuse the last entry.
        Assert.Equal(3f, ArithmeticGameManager.ComputeTimeLimit(config, 7, 30));
    }

    [Fact]
    public void RivalTooSlowForTheLimitTimesOutWithoutAnAnswer()
    {
        // minResponseTime 8 is above the 5 s limit passed below, so every response time drawn from
        // 8..9 is too late, whatever the accuracy.
        ArithmeticAICompetitor slow = new ArithmeticAICompetitor { minResponseTime = 8f, maxResponseTime = 9f, accuracy = 1f };

        ArithmeticAICompetitor.QuestionOutcome outcome = slow.ResolveQuestion(new System.Random(3), 1, 5f);

        Assert.False(outcome.answered);
        Assert.False(outcome.correct);
        // A timed-out rival is reported with the limit itself as its response time.
        Assert.Equal(5f, outcome.responseTime);
    }
}
