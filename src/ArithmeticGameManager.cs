/*
 * Runs the tournament as a singleton state machine: Waiting, then Countdown, then Question, then
 * QuestionResult, which leads to the next Question, to RoundResult or to Finished. Update advances
 * the timer of the current state and then reads the keyboard, where Enter starts the game, moves
 * to the next round or resets. When a question starts, every living AI rival's outcome is computed
 * in advance from a Random seeded by the match seed, round and question. Each outcome is then
 * revealed once the elapsed time passes that rival's scheduled time. The local player types into a
 * buffer and submits an answer. Wrong answers and timeouts eliminate a participant and grow the
 * pot. Round and champion winners are chosen from round wins, correct answers and total response
 * time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reto Aritmetico: te rifas el pozo resolviendo operaciones mentales bajo la
/// presion del tiempo. Cada pregunta descarta a quien responde mal o se queda sin
/// tiempo; el ultimo en pie (o el mejor por estadisticas si no queda nadie o se
/// alcanza el tope de preguntas) gana la ronda. El torneo escala a lo largo de
/// varias rondas y el campeon es quien mas rondas gana.
/// </summary>
public class ArithmeticGameManager : MonoBehaviour
{
    public enum GameState
    {
        Waiting,
        Countdown,
        Question,
        QuestionResult,
        RoundResult,
        Finished
    }

    [Serializable]
    public class Participant
    {
        public string displayName;
        public bool isLocal;
        public int roundWins;
        public int correctAnswers;
        public float totalResponseTime;
        /// <summary>
        /// This is null for the local participant; only AI rivals are given a competitor.
        /// </summary>
        public ArithmeticAICompetitor ai;

        // Estado volatil dentro de una pregunta (no se serializa)
        [NonSerialized] public bool resolvedThisQuestion;
        [NonSerialized] public bool answeredCorrectThisQuestion;
        [NonSerialized] public bool scheduledTimeout;
        /// <summary>
        /// These are filled in by StartQuestion from the AI's outcome and read by TickQuestion and
        /// ResolveAIParticipant.
        /// </summary>
        [NonSerialized] public bool scheduledCorrect;
        [NonSerialized] public float scheduledTime;

        /// <summary>
        /// Everyone is revived at the start of each round, so this only tracks survival within one
        /// round.
        /// </summary>
        public bool alive = true;

        // Ronda y pregunta en las que esta participante fue eliminada
        // (atadas a CurrentRound/QuestionNumber del manager).
        [NonSerialized] public int eliminatedInRound = -1;
        [NonSerialized] public int eliminatedInQuestion = -1;
    }

    [Header("Configuracion")]
    public ArithmeticGameConfig config;

    public static ArithmeticGameManager Instance { get; private set; }

    public GameState CurrentState { get; private set; } = GameState.Waiting;
    public int CurrentRound { get; private set; } = 1;
    public int QuestionNumber { get; private set; } = 1;
    public ArithmeticProblem CurrentProblem { get; private set; }
    public float QuestionTimeLimit { get; private set; }
    /// <summary>
    /// This counts down from QuestionTimeLimit during a question and is clamped to 0 when time runs
    /// out.
    /// </summary>
    public float QuestionTimeRemaining => questionTimer;
    public float CountdownRemaining => countdownTimer;
    public float Pot { get; private set; }
    public int MatchSeed { get; private set; }
    public string LastRoundWinner { get; private set; } = string.Empty;
    public string ChampionName { get; private set; } = string.Empty;
    public string LocalAnswerBuffer => answerBuffer;
    /// <summary>
    /// These three properties return false until BuildTournament has created the local participant.
    /// </summary>
    public bool LocalHasAnswered => localParticipant != null && localParticipant.resolvedThisQuestion;
    public bool LocalAnsweredCorrect => localParticipant != null && localParticipant.answeredCorrectThisQuestion;
    public bool LocalIsAlive => localParticipant != null && localParticipant.alive;
    /// <summary>
    /// This is reset at each StartQuestion and counts eliminations by wrong answer and by timeout
    /// alike.
    /// </summary>
    public int EliminatedThisQuestion { get; private set; }
    public IReadOnlyList<Participant> Participants => participants;
    public IReadOnlyList<string> EliminationFeed => eliminationFeed;
    public int TotalPlayers => participants.Count;
    /// <summary>
    /// This is recomputed by a linear scan on every read.
    /// </summary>
    public int AliveCount
    {
        get
        {
            int alive = 0;
            for (int i = 0; i < participants.Count; i++)
            {
                if (participants[i].alive) alive++;
            }
            return alive;
        }
    }

    private readonly List<Participant> participants = new List<Participant>();
    private readonly List<string> eliminationFeed = new List<string>();
    private Participant localParticipant;
    private string answerBuffer = string.Empty;

    private float countdownTimer;
    private float questionTimer;
    private float questionResultTimer;

    private const string LocalPlayerName = "Tu";
    private const int MaxFeedEntries = 8;
    /// <summary>
    /// The limit counts digits only, since ToggleSign can add a leading "-" beyond it; nine digits
    /// always fit in a long.
    /// </summary>
    private const int MaxAnswerLength = 9;

    public event Action<GameState> StateChanged;
    public event Action<string> TournamentEnded;

    private void Awake()
    {
        // A second manager destroys its whole GameObject, not just the component, and keeps the
        // first Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (config == null)
        {
            config = ScriptableObject.CreateInstance<ArithmeticGameConfig>();
            Debug.LogWarning("ArithmeticGameManager sin ArithmeticGameConfig asignado. Se usa configuracion por defecto.");
        }
    }

    private void Start()
    {
        // This runs in Start, after Awake has ensured that config is not null.
        BuildTournament();
    }

    private void Update()
    {
        // Waiting, RoundResult and Finished have no timer; they change only through keyboard input
        // or public calls.
        switch (CurrentState)
        {
            case GameState.Countdown:
                countdownTimer -= Time.deltaTime;
                if (countdownTimer <= 0f)
                {
                    StartQuestion();
                }
                break;

            case GameState.Question:
                TickQuestion(Time.deltaTime);
                break;

            case GameState.QuestionResult:
                questionResultTimer -= Time.deltaTime;
                if (questionResultTimer <= 0f)
                {
                    AdvanceAfterQuestion();
                }
                break;
        }

        // The keyboard is read after the timers, so keys act on any state that was reached this
        // same frame.
        HandleKeyboard();
    }

    /// <summary>
    /// Construye un torneo nuevo a partir de la seed (o de una nueva si no se
    /// indica): reinicia pozo, ronda y pregunta, crea al jugador local y los
    /// rivales simulados, y deja el torneo esperando.
    /// </summary>
    public void BuildTournament(int? seedOverride = null)
    {
        MatchSeed = seedOverride ?? Environment.TickCount;
        System.Random rng = new System.Random(MatchSeed);
        participants.Clear();
        eliminationFeed.Clear();

        Pot = config.basePot;
        CurrentRound = 1;
        QuestionNumber = 1;
        LastRoundWinner = string.Empty;
        ChampionName = string.Empty;
        EliminatedThisQuestion = 0;
        answerBuffer = string.Empty;

        localParticipant = new Participant { displayName = LocalPlayerName, isLocal = true };
        participants.Add(localParticipant);

        // Inscritos totales (local incluido) entre minPlayers y maxPlayers.
        int playerCount = Mathf.Clamp(rng.Next(config.minPlayers, config.maxPlayers + 1), 2, config.maxPlayers);
        // The player count comes from rng.Next(min, max + 1), whose upper bound is exclusive, so
        // it falls in [20, 50] with the defaults and is then clamped to [2, maxPlayers]. The local
        // player counts as one, so a roll of 30 creates 29 rivals. The same seed consumes the
        // Random in the same order and rebuilds the same field.
        for (int i = 0; i < playerCount - 1; i++)
        {
            ArithmeticAICompetitor competitor = ArithmeticAICompetitor.CreateFromSeed(rng, i);

            Participant participant = new Participant { displayName = competitor.displayName, ai = competitor };
            participants.Add(participant);
        }

        // SetState does nothing when the state is already Waiting, as it is on the first build, so
        // StateChanged fires only when resetting from another state.
        SetState(GameState.Waiting);
        Debug.Log("Reto Aritmetico: torneo creado con " + playerCount + " inscritos. Seed " + MatchSeed + ".");
    }

    public void StartCountdown()
    {
        // Calls in any other state are ignored, so repeated Enter presses cannot restart the
        // countdown.
        if (CurrentState != GameState.Waiting) return;
        countdownTimer = config.countdownDuration;
        SetState(GameState.Countdown);
        Debug.Log("Ronda " + CurrentRound + " preparando.");
    }

    public void StartNextRound()
    {
        // Solo avanza desde el resultado de ronda; el torneo terminado se
        // reinicia aparte con ResetTournament().
        if (CurrentState != GameState.RoundResult) return;

        CurrentRound++;
        QuestionNumber = 1;
        // The feed and the alive flags reset each round, while Pot, roundWins, correctAnswers and
        // totalResponseTime carry over.
        eliminationFeed.Clear();

        foreach (Participant p in participants)
        {
            p.alive = true;
            ResetQuestionFlags(p);
        }

        countdownTimer = config.countdownDuration;
        SetState(GameState.Countdown);
    }

    /// <summary>Reconstruye el torneo con una seed nueva y lo deja esperando.</summary>
    public void ResetTournament()
    {
        BuildTournament();
        Debug.Log("Reto Aritmetico reiniciado.");
    }

    private void StartQuestion()
    {
        QuestionTimeLimit = ComputeTimeLimit(config, CurrentRound, QuestionNumber);
        // The timer starts at the full limit, and TickQuestion derives the elapsed time from the
        // difference.
        questionTimer = QuestionTimeLimit;
        CurrentProblem = ArithmeticProblemGenerator.Generate(MatchSeed, CurrentRound, QuestionNumber);
        EliminatedThisQuestion = 0;
        answerBuffer = string.Empty;

        // The AI outcomes use their own Random, seeded from MatchSeed mixed with a constant, the
        // round and the question, so the same seed schedules the same outcomes.
        System.Random rng = new System.Random(ArithmeticProblemGenerator.CombineSeed(MatchSeed ^ 0x2F6E2B1, CurrentRound, QuestionNumber));
        foreach (Participant p in participants)
        {
            // The flags are cleared for every participant, dead or local included, before the skip
            // below.
            ResetQuestionFlags(p);
            if (!p.alive || p.isLocal) continue;

            // One Random is shared and consumed in list order, so each rival's outcome depends on
            // how many living rivals come before it.
            ArithmeticAICompetitor.QuestionOutcome outcome = p.ai.ResolveQuestion(rng, CurrentRound, QuestionTimeLimit);
            // A rival scheduled to time out is never resolved by TickQuestion; EndQuestion
            // eliminates it instead.
            p.scheduledTimeout = !outcome.answered;
            p.scheduledCorrect = outcome.correct;
            p.scheduledTime = outcome.responseTime;
        }

        SetState(GameState.Question);
    }

    private void TickQuestion(float deltaTime)
    {
        questionTimer -= deltaTime;
        float elapsed = QuestionTimeLimit - questionTimer;

        foreach (Participant p in participants)
        {
            if (!p.alive || p.isLocal || p.resolvedThisQuestion) continue;
            // An answered AI always has scheduledTime below the limit. For example, with a limit
            // of 7 and a scheduled time of 3.2, the rival resolves on the first frame where the
            // elapsed time is at least 3.2.
            if (!p.scheduledTimeout && elapsed >= p.scheduledTime)
            {
                ResolveAIParticipant(p);
            }
        }

        // Timeout is checked before the early-finish test, so the question ends exactly once per
        // frame.
        if (questionTimer <= 0f)
        {
            questionTimer = 0f;
            EndQuestion();
            return;
        }

        // Si todos los vivos ya respondieron, la pregunta termina antes de tiempo.
        if (AllAliveResolved())
        {
            // A living rival scheduled to time out never resolves early, so in that case the
            // question always runs its full time.
            EndQuestion();
        }
    }

    private void ResolveAIParticipant(Participant p)
    {
        p.resolvedThisQuestion = true;
        // The scheduled time, not the frame when it was revealed, is added; this total breaks ties
        // between players with equal correct answers.
        p.totalResponseTime += p.scheduledTime;
        if (p.scheduledCorrect)
        {
            p.correctAnswers++;
            p.answeredCorrectThisQuestion = true;
        }
        else
        {
            EliminateParticipant(p, "respuesta incorrecta");
        }
    }

    private void EndQuestion()
    {
        foreach (Participant p in participants)
        {
            // Anyone still alive and unresolved, whether an AI that timed out or a local player
            // who never submitted, is charged the full limit and eliminated.
            if (!p.alive || p.resolvedThisQuestion) continue;
            p.resolvedThisQuestion = true;
            p.totalResponseTime += QuestionTimeLimit;
            EliminateParticipant(p, "tiempo agotado");
        }

        questionResultTimer = config.questionResultDuration;
        SetState(GameState.QuestionResult);
    }

    private void AdvanceAfterQuestion()
    {
        int alive = AliveCount;

        // The order of checks matters: a single survivor wins outright, a wipeout falls back to
        // stats, and the question cap applies only with two or more alive. For example, at
        // question 20 with 3 alive, the best of those 3 by stats wins.
        if (alive == 1)
        {
            FinishRound(FirstAlive());
            return;
        }

        if (alive == 0)
        {
            FinishRound(SelectWipeoutWinner());
            return;
        }

        if (QuestionNumber >= config.maxQuestionsPerRound)
        {
            FinishRound(SelectBestParticipant(onlyAlive: true));
            return;
        }

        QuestionNumber++;
        // The next question starts at once, without a countdown.
        StartQuestion();
    }

    private void FinishRound(Participant winner)
    {
        // A null winner shows "Sin ganador" and no round win is awarded.
        LastRoundWinner = winner != null ? winner.displayName : "Sin ganador";
        if (winner != null)
        {
            winner.roundWins++;
        }

        // On the last round the tournament goes straight to Finished, and TournamentEnded fires
        // after StateChanged.
        if (CurrentRound >= config.maxRounds)
        {
            ChampionName = SelectChampion();
            SetState(GameState.Finished);
            TournamentEnded?.Invoke(ChampionName);
            Debug.Log("Reto Aritmetico terminado. Campeon: " + ChampionName + ". Pozo: " + GetPotText());
            return;
        }

        SetState(GameState.RoundResult);
        Debug.Log("Ronda " + CurrentRound + " terminada. Ganador: " + LastRoundWinner);
    }

    /// <summary>
    /// Resultado de una pregunta: pura función, sin generar un problema nuevo,
    /// para poder testearla por separado.
    /// </summary>
    public static bool IsAnswerCorrect(in ArithmeticProblem problem, long answer)
    {
        // The in modifier passes the struct by read-only reference, without copying it.
        return answer == problem.answer;
    }

    /// <summary>
    /// Tiempo asignado a una pregunta en una ronda y numero dados, acortandose
    /// segun la dificultad de la ronda y el avance de la pregunta dentro de ella.
    /// </summary>
    public static float ComputeTimeLimit(ArithmeticGameConfig config, int round, int questionNumber)
    {
        float baseTime = config.GetBaseTime(round);
        float reduction = config.GetTimeDecrement(round) * (questionNumber - 1);
        // In round 2, question 5 gets max(4, 7 − 0.4 × 4) = 5.4 seconds, while question 9 computes
        // 7 − 3.2 = 3.8 and is raised to the minimum of 4.
        return Mathf.Max(config.GetMinTime(round), baseTime - reduction);
    }

    public void EliminateParticipant(Participant p, string reason)
    {
        // An already eliminated participant is ignored, so a second call cannot grow the pot or
        // the feed again.
        if (p == null || !p.alive) return;

        p.alive = false;
        p.answeredCorrectThisQuestion = false;
        // The round and question recorded here let SelectWipeoutWinner find who fell in the final
        // question.
        p.eliminatedInRound = CurrentRound;
        p.eliminatedInQuestion = QuestionNumber;
        Pot += config.potPerElimination;
        EliminatedThisQuestion++;
        PushFeed(p.displayName + " - " + reason);
    }

    private Participant FirstAlive()
    {
        foreach (Participant p in participants)
        {
            // The local player is added first, so it comes first in list order.
            if (p.alive) return p;
        }
        return null;
    }

    /// <summary>Si todos cayeron en la misma pregunta, gana el mejor por estadisticas entre los que cayeron en ella.</summary>
    private Participant SelectWipeoutWinner()
    {
        Participant winner = null;
        foreach (Participant p in participants)
        {
            // Only participants who fell in this exact round and question are candidates. For
            // example, if three fell in question 4, the best of those three by stats wins.
            if (p.eliminatedInRound != CurrentRound || p.eliminatedInQuestion != QuestionNumber)
            {
                continue;
            }
            if (IsBetterByStats(p, winner))
            {
                winner = p;
            }
        }
        // When nobody matches, the best participant overall is chosen, ignoring who is alive.
        return winner ?? SelectBestParticipant(onlyAlive: false);
    }

    private Participant SelectBestParticipant(bool onlyAlive)
    {
        Participant best = null;
        foreach (Participant p in participants)
        {
            if (onlyAlive && !p.alive) continue;
            if (IsBetterByStats(p, best))
            {
                best = p;
            }
        }
        return best;
    }

    /// <summary>Campeon del torneo: mas rondas ganadas, con desempate por estadisticas.</summary>
    private string SelectChampion()
    {
        Participant best = null;
        foreach (Participant p in participants)
        {
            // The comparisons are strict, so on a full tie the participant earlier in the list,
            // the local player first, keeps the lead.
            if (best == null
                || p.roundWins > best.roundWins
                || (p.roundWins == best.roundWins && IsBetterByStats(p, best)))
            {
                best = p;
            }
        }
        return best != null ? best.displayName : "Sin campeon";
    }

    private static bool IsBetterByStats(Participant candidate, Participant current)
    {
        if (current == null) return true;
        if (candidate.correctAnswers != current.correctAnswers)
        {
            return candidate.correctAnswers > current.correctAnswers;
        }
        // With equal correct answers, the lower total time wins. When both values are equal this
        // returns false, and the current participant stays.
        return candidate.totalResponseTime < current.totalResponseTime;
    }

    // --- Entrada del usuario (teclado) -------------------------------------

    /// <summary>Anade un digito al buffer de respuesta (0-9).</summary>
    public void AppendDigit(int digit)
    {
        if (!CanTypeAnswer()) return;
        if (answerBuffer.Length >= MaxAnswerLength) return;
        // A lone "0" is replaced, so typing 0 then 5 gives "5" instead of "05".
        if (answerBuffer == "0")
        {
            answerBuffer = string.Empty;
        }
        answerBuffer += ((char)('0' + Mathf.Clamp(digit, 0, 9))).ToString();
    }

    public void EraseLastDigit()
    {
        if (!CanTypeAnswer()) return;
        if (answerBuffer.Length == 0) return;
        answerBuffer = answerBuffer.Substring(0, answerBuffer.Length - 1);
    }

    /// <summary>Alterna el signo menos del inicio del buffer.</summary>
    public void ToggleSign()
    {
        if (!CanTypeAnswer()) return;
        // "12" becomes "-12" and back. An empty buffer becomes "-", which fails to parse, so
        // submitting it does nothing.
        answerBuffer = answerBuffer.StartsWith("-")
            ? answerBuffer.Substring(1)
            : "-" + answerBuffer;
    }

    public void SubmitLocalAnswer()
    {
        if (!CanTypeAnswer()) return;

        long answer;
        // An unparseable buffer, such as an empty one, is ignored without resolving the question,
        // so the player can keep typing.
        if (!long.TryParse(answerBuffer, out answer)) return;

        // The response time is the elapsed time, which the local participant's stats add just like
        // the AI's.
        float responseTime = QuestionTimeLimit - questionTimer;
        localParticipant.resolvedThisQuestion = true;
        localParticipant.totalResponseTime += responseTime;

        if (IsAnswerCorrect(CurrentProblem, answer))
        {
            localParticipant.correctAnswers++;
            localParticipant.answeredCorrectThisQuestion = true;
        }
        else
        {
            EliminateParticipant(localParticipant, "respuesta incorrecta");
        }
    }

    private bool CanTypeAnswer()
    {
        return CurrentState == GameState.Question && localParticipant != null && localParticipant.alive && !localParticipant.resolvedThisQuestion;
    }

    private void HandleKeyboard()
    {
        Keyboard keyboard = Keyboard.current;
        // Without a keyboard device no input is read, but the public methods still work.
        if (keyboard == null) return;

        bool enterPressed = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;

        switch (CurrentState)
        {
            case GameState.Waiting:
                if (enterPressed) StartCountdown();
                break;

            case GameState.RoundResult:
                if (enterPressed) StartNextRound();
                break;

            case GameState.Finished:
                // In Finished, R resets the tournament as well as Enter.
                if (enterPressed || keyboard.rKey.wasPressedThisFrame)
                {
                    ResetTournament();
                }
                break;

            case GameState.Question:
                if (!CanTypeAnswer()) break;
                for (int i = 0; i <= 9; i++)
                {
                    // En el grupo principal del teclado los digitos se numeran en orden 1, 2..9, 0 (no 0..9).
                    Key key = i == 0 ? Key.Digit0 : Key.Digit1 + (i - 1);
                    // The numpad keys are taken as consecutive values from Numpad0 in the Key
                    // enum.
                    if (keyboard[key].wasPressedThisFrame || keyboard[Key.Numpad0 + i].wasPressedThisFrame)
                    {
                        AppendDigit(i);
                    }
                }
                if (keyboard.backspaceKey.wasPressedThisFrame) EraseLastDigit();
                if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame) ToggleSign();
                // Submit is checked last, so digits pressed in the same frame are included in the
                // answer.
                if (enterPressed) SubmitLocalAnswer();
                break;
        }
    }

    /// <summary>Texto del pozo acumulado con un decimal, por ejemplo "S/7.5".</summary>
    public string GetPotText()
    {
        // The "0.0" format uses the current culture's decimal separator. For example, a pot of 7.5
        // shows as "S/7.5".
        return config.currencySymbol + Pot.ToString("0.0");
    }

    public int GetMaxRounds()
    {
        // This falls back to 3 rounds, the asset's default, when config is null.
        return config != null ? config.maxRounds : 3;
    }

    private bool AllAliveResolved()
    {
        foreach (Participant p in participants)
        {
            // Dead participants are ignored, so the question ends once every survivor has
            // resolved.
            if (p.alive && !p.resolvedThisQuestion) return false;
        }
        return true;
    }

    private static void ResetQuestionFlags(Participant p)
    {
        p.resolvedThisQuestion = false;
        p.answeredCorrectThisQuestion = false;
        p.scheduledTimeout = false;
        p.scheduledCorrect = false;
        p.scheduledTime = 0f;
    }

    private void PushFeed(string message)
    {
        // The newest entry goes first, and once the feed holds more than 8 entries the oldest is
        // dropped.
        eliminationFeed.Insert(0, message);
        if (eliminationFeed.Count > MaxFeedEntries)
        {
            eliminationFeed.RemoveAt(eliminationFeed.Count - 1);
        }
    }

    private void SetState(GameState state)
    {
        // Repeating the current state is a no-op, and no StateChanged event fires.
        if (CurrentState == state) return;
        CurrentState = state;
        StateChanged?.Invoke(CurrentState);
    }
}
