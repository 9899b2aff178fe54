using System;
using UnityEngine;

/// <summary>
/// Competidor simulado del Reto Aritmetico.
/// Su nombre y su figura (precision y tiempos) se derivan de la secuencia de
/// aleatorios que usa ArithmeticGameManager al construir el torneo, asi que la
/// misma seed reproduce los mismos rivales.
/// </summary>
[Serializable]
public class ArithmeticAICompetitor
{
    // Pool ligero de nombres latinos.
    private static readonly string[] NamePool =
    {
        "Lucia", "Mateo", "Valentina", "Diego", "Camila", "Santiago",
        "Sofia", "Nicolas", "Fernanda", "Gabriel", "Renata", "Adrian",
        "Ximena", "Bruno", "Daniela", "Emilio", "Antonella", "Rodrigo",
        "Micaela", "Joaquin", "Ariana", "Sebastian", "Paola", "Ivan"
    };

    public string displayName = "Rival";

    // Figura interna del competidor.
    public float accuracy = 0.8f;
    public float minResponseTime = 1.5f;
    public float maxResponseTime = 6f;
    public float pressurePenalty = 0.1f;

    /// <summary>
    /// Genera nombre y figura a partir de la secuencia de aleatorios compartida.
    /// El nombre lleva el numero del rival (indice + 1) para distinguir repetidos.
    /// </summary>
    public static ArithmeticAICompetitor CreateFromSeed(System.Random rng, int index)
    {
        ArithmeticAICompetitor c = new ArithmeticAICompetitor();
        c.displayName = string.Format("{0} #{1}", NamePool[rng.Next(NamePool.Length)], index + 1);

        // The tiers split as 35% slow, 45% average and 20% efficient.
        double roll = rng.NextDouble();
        if (roll < 0.35)
        {
            // Lento o flojo
            c.accuracy = Lerp(0.55f, 0.72f, rng);
            c.minResponseTime = Lerp(3f, 4.5f, rng);
            c.maxResponseTime = Lerp(7f, 11f, rng);
            c.pressurePenalty = Lerp(0.12f, 0.2f, rng);
        }
        else if (roll < 0.8)
        {
            // Promedio
            c.accuracy = Lerp(0.75f, 0.88f, rng);
            c.minResponseTime = Lerp(2f, 3f, rng);
            c.maxResponseTime = Lerp(5f, 8f, rng);
            c.pressurePenalty = Lerp(0.06f, 0.12f, rng);
        }
        else
        {
            // Eficiente (acertado y rapido)
            c.accuracy = Lerp(0.9f, 0.97f, rng);
            c.minResponseTime = Lerp(1f, 1.8f, rng);
            c.maxResponseTime = Lerp(3f, 4.5f, rng);
            c.pressurePenalty = Lerp(0.02f, 0.06f, rng);
        }

        return c;
    }

    /// <summary>
    /// Resuelve una pregunta: decide si responde, en que tiempo y si acierta.
    /// El tiempo depende de la figura del competidor; la precision se degrada en
    /// las rondas avanzadas y cuando el tiempo disponible es corto.
    /// </summary>
    public QuestionOutcome ResolveQuestion(System.Random rng, int round, float timeLimit)
    {
        // Accuracy is multiplied by 1 in round 1, 0.85 in round 2 and 0.7 in every later round.
        float roundPressure = round == 1 ? 1f : (round == 2 ? 0.85f : 0.7f);
        float effectiveAccuracy = accuracy * roundPressure;

        float meanRange = (minResponseTime + maxResponseTime) * 0.5f;
        // With a 2–6 s range (mean 4) and a 5 s limit, this gives (4 - 3) / 4.001 ≈ 0.25. It is 0
        // whenever the mean is at most 60% of the limit. The 0.001 only guards against a zero
        // range.
        float timePressure = Clamp01((meanRange - timeLimit * 0.6f) / (meanRange + 0.001f));
        float effectiveAccuracyWithPressure = Clamp01(effectiveAccuracy - pressurePenalty * timePressure);

        // Averaging two uniform draws clusters times around the middle of the range instead of
        // spreading them evenly.
        float responseTime = Lerp(minResponseTime, maxResponseTime, (float)((rng.NextDouble() + rng.NextDouble()) * 0.5));

        QuestionOutcome outcome = new QuestionOutcome();
        // A timeout skips the correctness draw, so later rivals sharing this rng get different
        // numbers depending on this outcome.
        if (responseTime >= timeLimit)
        {
            outcome.answered = false;
            // A timeout reports the full limit as its response time.
            outcome.responseTime = timeLimit;
            return outcome;
        }

        outcome.answered = true;
        outcome.responseTime = responseTime;
        outcome.correct = rng.NextDouble() < effectiveAccuracyWithPressure;
        return outcome;
    }

    /// <summary>Resultado de resolver una pregunta: si contesto, cuanto tardo y si acerto.</summary>
    public struct QuestionOutcome
    {
        public bool answered;
        public bool correct;
        public float responseTime;
    }

    private static float Lerp(float a, float b, System.Random rng)
    {
        return a + (b - a) * (float)rng.NextDouble();
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Clamps a value into the range [0, 1].
    /// </summary>
    private static float Clamp01(float value)
    {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
