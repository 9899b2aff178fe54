/*
 * ScriptableObject asset of tunable values, grouped under the Semaforo, Jugador, Faltas and
 * Partida headers in the Inspector. The CreateAssetMenu attribute lets designers create instances
 * from the editor's Create menu, so each asset can carry its own timings and match limits.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GameConfig", menuName = "ElReto/GameConfig")]
public class GameConfig : ScriptableObject
{
    [Header("Semaforo")]
    public float minGreenTime = 0.8f;
    public float maxGreenTime = 2.5f;
    public float minRedTime = 0.6f;
    public float maxRedTime = 2f;
    public float amberTime = 0.45f;
    public float microDelay = 0.15f;

    [Header("Jugador")]
    public float playerSpeed = 8f;
    public float trackLength = 60f;

    [Header("Faltas")]
    public int maxFaults = 1;

    [Header("Partida")]
    public int minPlayers = 20;
    public int maxPlayers = 50;
    public float countdownDuration = 3f;
    public float roundDuration = 300f;
    public int maxRounds = 3;
    public string prizeText = "Premio: S/18 simulado";
}
