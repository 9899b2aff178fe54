/*
 * Holds the tournament's tunable values as a ScriptableObject asset. The per-round arrays are read
 * through GetFromArray, which clamps the round to the array bounds. For example, round 5 with
 * three entries reads index 2, and round 0 or a negative round reads index 0. A null or empty
 * array falls back to the hardcoded value passed by each getter.
 */
using UnityEngine;

/// <summary>
/// Valores ajustables del Reto Aritmetico. Los valores de partida usan los
/// mismos defaults que GameConfig. Las duraciones que dependen de la ronda
/// usan indice desde 1 (ronda 1 -> indice 0).
/// </summary>
[CreateAssetMenu(fileName = "ArithmeticGameConfig", menuName = "ElReto/ArithmeticGameConfig")]
public class ArithmeticGameConfig : ScriptableObject
{
    [Header("Partida (mismos defaults que GameConfig)")]
    public int minPlayers = 20;
    public int maxPlayers = 50;
    public float countdownDuration = 3f;
    public int maxRounds = 3;

    /// <summary>
    /// With the defaults, eight eliminations raise the pot from 5.00 to 5.00 + 8 × 0.50 = 9.00.
    /// </summary>
    [Header("Pozo acumulado (simulado)")]
    [Tooltip("Pozo inicial visible al arrancar el torneo.")]
    public float basePot = 5.00f;
    [Tooltip("Cuanto crece el pozo por cada jugador eliminado.")]
    public float potPerElimination = 0.50f;
    public string currencySymbol = "S/";

    /// <summary>
    /// The time for question n is max(minTime, baseTime − decrement × (n − 1)). In round 1,
    /// question 11 gets max(5, 10 − 0.5 × 10) = 5 seconds.
    /// </summary>
    [Header("Tiempo por pregunta (indice = ronda - 1)")]
    [Tooltip("Tiempo base de la primera pregunta de cada ronda.")]
    public float[] baseTimePerRound = { 10f, 7f, 5f };
    [Tooltip("Cuanto se acorta el tiempo con cada pregunta dentro de la ronda.")]
    public float[] timeDecrementPerQuestion = { 0.5f, 0.4f, 0.25f };
    [Tooltip("Tiempo minimo por pregunta en cada ronda.")]
    public float[] minTimePerRound = { 5f, 4f, 3f };

    [Header("Balance")]
    [Tooltip("Tope de preguntas por ronda: si se alcanza, gana el mejor vivo por estadisticas.")]
    public int maxQuestionsPerRound = 20;
    [Tooltip("Segundos que se muestra el resultado de cada pregunta antes de la siguiente.")]
    public float questionResultDuration = 2.2f;

    public float GetBaseTime(int round)
    {
        return GetFromArray(baseTimePerRound, round, 10f);
    }

    public float GetTimeDecrement(int round)
    {
        return GetFromArray(timeDecrementPerQuestion, round, 0.5f);
    }

    public float GetMinTime(int round)
    {
        return GetFromArray(minTimePerRound, round, 3f);
    }

    private static float GetFromArray(float[] values, int round, float fallback)
    {
        if (values == null || values.Length == 0)
        {
            return fallback;
        }
        // Clamping keeps any round value inside the array, so rounds beyond the configured entries
        // reuse the last one.
        int index = Mathf.Clamp(round - 1, 0, values.Length - 1);
        return values[index];
    }
}
