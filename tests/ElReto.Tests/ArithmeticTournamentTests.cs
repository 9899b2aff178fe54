/*
 * Drives the Reto Aritmetico tournament end to end through the loaded "Aritmetica" scene. The
 * first test plays as the user would, with simulated key presses, on-screen buttons and frame
 * advances. It follows the manager from Waiting through Countdown, Question and RoundResult to
 * Finished and back to a new tournament. The second test calls the manager's methods directly and
 * forces wipeouts to check how round winners and the champion are chosen. Both read state through
 * the ArithmeticGameManager.Instance singleton.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The Reto Aritmetico tournament, through the "Aritmetica" scene the Player loads.</summary>
public class ArithmeticTournamentTests : GameTest
{
    /// <summary>
    /// The singleton is read on every access, so after a scene load it points at the manager that
    /// scene created.
    /// </summary>
    private static ArithmeticGameManager Manager => ArithmeticGameManager.Instance;

    private static void TypeKeys(string answer)
    {
        // Example: "-4" presses Minus, then Numpad4. "7" presses Digit7, because odd digits go
        // through the number row and even ones through the numpad.
        foreach (char c in answer)
        {
            // Number row and numpad feed the same answer.
            InputState.Press(c == '-' ? Key.Minus : (char.IsDigit(c) && c % 2 == 0 ? Key.Numpad0 + (c - '0') : (c == '0' ? Key.Digit0 : Key.Digit1 + (c - '1'))));
            // One frame per key, so each press is read before the next one is made.
            Frames(1);
        }
    }

    [Fact]
    public void Tournament_AnswersByKeysAndNumpad_EliminationsRoundsAndChampion()
    {
        Scenes.Load("Aritmetica", false);
        Frames(2);
        ArithmeticGameManager manager = Manager;
        Assert.NotNull(Camera.main);
        // The field size is drawn per tournament, so only its range 20..50 is checked.
        Assert.InRange(manager.TotalPlayers, 20, 50);
        // Launch, called while the scene's manager already exists, must return an object under
        // that same root rather than a separate tournament.
        Assert.Same(manager.gameObject.transform.root.gameObject, ArithmeticGameBootstrap.Launch().transform.root.gameObject);

        InputState.Press(Key.Enter);
        // Enter while Waiting must start the countdown within a single frame.
        Frames(1);
        Assert.Equal(ArithmeticGameManager.GameState.Countdown, manager.CurrentState);
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Question);
        // GUI.LastFrame holds what was drawn on the last frame, so the current expression must be
        // on screen.
        Assert.Contains(GUI.LastFrame, e => e.Text == manager.CurrentProblem.expression);

        // An empty answer is not sent; a typed right answer survives.
        InputState.Press(Key.Enter);
        Frames(1);
        // Enter on an empty buffer leaves the player unanswered and still able to answer.
        Assert.False(manager.LocalHasAnswered);
        string answer = manager.CurrentProblem.answer.ToString();
        TypeKeys("7-");
        InputState.Press(Key.Backspace);
        Frames(1);
        // The buffer is "-" here, so Minus puts the sign in front: "7" then "-" gives "-7", and
        // Backspace drops the 7.
        Assert.Equal("-", manager.LocalAnswerBuffer);
        TypeKeys("-" + answer);
        // The leading "-" typed on a buffer of "-" removes the sign again. Round 1 answers are
        // never negative, so the buffer ends as the bare answer.
        Assert.Equal(answer, manager.LocalAnswerBuffer);
        InputState.Press(Key.Enter);
        Frames(1);
        Assert.True(manager.LocalAnsweredCorrect);

        // The next question answered wrong on the on-screen numpad eliminates and grows the pot.
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Question && !manager.LocalHasAnswered
            || manager.CurrentState == ArithmeticGameManager.GameState.RoundResult, 30f);
        if (manager.CurrentState == ArithmeticGameManager.GameState.Question)
        {
            // answer + 1 is always wrong. Each digit is pressed through the on-screen button with
            // that label, e.g. 12 + 1 presses "1" then "3".
            foreach (char c in (manager.CurrentProblem.answer + 1).ToString())
            {
                PressGui(c.ToString());
            }
            float pot = manager.Pot;
            PressGui("RESPONDER");
            Assert.False(manager.LocalIsAlive);
            // Each elimination adds 0.5 to the pot; compared to three decimals.
            Assert.Equal(pot + 0.5f, manager.Pot, 3);
            Assert.Contains("Tu - respuesta incorrecta", manager.EliminationFeed);
        }

        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.RoundResult, 300f);
        Assert.Contains(GUI.LastFrame, e => e.Text == "Ganador de la ronda: " + manager.LastRoundWinner);
        PressGui("SIGUIENTE RONDA");
        // Starting a new round revives everyone, the local player included, so the alive count
        // returns to the full field.
        Assert.Equal(2, manager.CurrentRound);
        Assert.True(manager.LocalIsAlive);
        Assert.Equal(manager.TotalPlayers, manager.AliveCount);

        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.RoundResult, 600f);
        // Here Enter on the round result stands in for the SIGUIENTE RONDA button. The tournament
        // must still reach Finished and show the champion.
        InputState.Press(Key.Enter);
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Finished, 600f);
        Assert.Contains(GUI.LastFrame, e => e.Text == "CAMPEON: " + manager.ChampionName);
        // Only the count is compared, so the champion needs the most round wins, with ties
        // allowed.
        Assert.Equal(manager.Participants.Max(p => p.roundWins), manager.Participants.First(p => p.displayName == manager.ChampionName).roundWins);

        PressGui("NUEVO TORNEO");
        Assert.Equal(ArithmeticGameManager.GameState.Waiting, manager.CurrentState);
        Assert.Equal(1, manager.CurrentRound);
        // A new tournament resets the round to 1 and the pot to its starting 5.
        Assert.Equal(5f, manager.Pot);
    }

    /// <summary>Everyone alive falls on the current question; the given participant has the best statistics.</summary>
    private static void WipeOutWith(ArithmeticGameManager.Participant best, float bestTime)
    {
        // Only those still alive get the statistics, so anyone already out keeps theirs and cannot
        // win the wipeout.
        foreach (ArithmeticGameManager.Participant p in Manager.Participants.Where(p => p.alive))
        {
            p.correctAnswers = 40;
            p.totalResponseTime = p == best ? bestTime : 99f;
        }
        // The list is copied first, so eliminating participants during the loop cannot disturb the
        // enumeration. Participants already out are passed again.
        foreach (ArithmeticGameManager.Participant p in Manager.Participants.ToList())
        {
            Manager.EliminateParticipant(p, "prueba");
        }
        // Once nobody is alive the round must end. After the final round the manager goes straight
        // to Finished.
        Until(() => Manager.CurrentState == ArithmeticGameManager.GameState.RoundResult
            || Manager.CurrentState == ArithmeticGameManager.GameState.Finished, 10f);
    }

    [Fact]
    public void Wipeout_GoesToTheFastestOfThoseWhoFell_AndTheChampionHasTheMostRoundWins()
    {
        Scenes.Load("Aritmetica", false);
        Frames(2);
        ArithmeticGameManager manager = Manager;
        manager.StartCountdown();
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Question);

        // Someone out on the first question, however good, is not in the wipeout of the second.
        ArithmeticGameManager.Participant early = manager.Participants[1];
        manager.EliminateParticipant(early, "prueba");
        // The 99 correct answers are set after this participant fell on question 1, so they must
        // not count in the question 2 wipeout.
        early.correctAnswers = 99;
        foreach (char digit in manager.CurrentProblem.answer.ToString())
        {
            // Round 1 answers are never negative, so every character is a digit, and digit - '0'
            // gives its value, e.g. '7' gives 7.
            manager.AppendDigit(digit - '0');
        }
        manager.SubmitLocalAnswer();
        Until(() => manager.QuestionNumber == 2 && manager.CurrentState == ArithmeticGameManager.GameState.Question);
        // This snapshot is taken once and reused in later rounds. That works because each new
        // round revives the same participants.
        ArithmeticGameManager.Participant[] alive = manager.Participants.Where(p => p.alive).ToArray();
        WipeOutWith(alive[1], 7f);
        // Everyone fell with 40 correct answers, so the lowest total response time, 7 s against 99
        // s, decides the round.
        Assert.Equal(alive[1].displayName, manager.LastRoundWinner);

        manager.StartNextRound();
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Question);
        WipeOutWith(alive[1], 8f);
        manager.StartNextRound();
        Until(() => manager.CurrentState == ArithmeticGameManager.GameState.Question);
        // The last round's winner has the best statistics, but fewer round wins.
        WipeOutWith(alive[0], 1f);

        // Three wipeouts end the tournament, so it has three rounds here.
        Assert.Equal(ArithmeticGameManager.GameState.Finished, manager.CurrentState);
        Assert.Equal(alive[0].displayName, manager.LastRoundWinner);
        Assert.Equal(alive[1].displayName, manager.ChampionName);
    }
}
