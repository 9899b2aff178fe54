/*
 * Runs a single scene traffic light that, while running, cycles green → amber → red with durations
 * taken from `GameConfig`. Each change raises `LightChanged` and is forwarded to an
 * `EvilTrafficLightSkin`. `Start` takes its config from `GameManager`, or a default instance,
 * places the object at the finish line, builds the skin and starts on red. `StartLight` launches
 * the cycle coroutine once, and `StopLight` stops it and forces red.
 */
using UnityEngine;

public class TrafficLightController : MonoBehaviour
{
    public enum LightState { Green, Amber, Red }

    /// <summary>
    /// Starts as Red, so `IsRed` is true even before `Start` runs.
    /// </summary>
    public LightState CurrentLight { get; private set; } = LightState.Red;
    public static TrafficLightController Instance { get; private set; }
    public event System.Action<LightState> LightChanged;

    [Header("Referencias visuales")]
    public Renderer lightRenderer;
    [Header("Meta")]
    public bool autoPlaceAtFinishLine = true;
    public Vector3 finishLineOffset = new Vector3(0f, 2.4f, 2f);
    public Vector3 visibleScale = new Vector3(2.4f, 3.6f, 2.4f);

    private GameConfig config;
    private bool isRunning;
    private EvilTrafficLightSkin evilSkin;

    void Awake()
    {
        // A second instance destroys its own GameObject and keeps the existing singleton.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    void Start()
    {
        // Without a `GameManager`, a fresh `GameConfig` supplies default values.
        config = GameManager.Instance != null ? GameManager.Instance.config : ScriptableObject.CreateInstance<GameConfig>();

        PositionAtFinishLine();
        EnsureEvilSkin();
        SetLight(LightState.Red);
    }

    public void StartLight()
    {
        // Prevents a second coroutine from running in parallel.
        if (isRunning) return;
        // Covers `StartLight` being called before `Start` has set `config`.
        if (config == null) config = ScriptableObject.CreateInstance<GameConfig>();
        isRunning = true;
        StartCoroutine(LightCycle());
    }

    public void StopLight()
    {
        isRunning = false;
        // Stops every coroutine on this behaviour, which here means only `LightCycle`.
        StopAllCoroutines();
        SetLight(LightState.Red);
    }

    private System.Collections.IEnumerator LightCycle()
    {
        // `isRunning` is checked only at the top of each cycle; `StopLight` ends the coroutine
        // directly instead of waiting for it.
        while (isRunning)
        {
            SetLight(LightState.Green);
            // A float `Random.Range` includes both bounds, so a minimum of 2 and a maximum of 5
            // give 2–5 s.
            float greenDuration = Random.Range(config.minGreenTime, config.maxGreenTime);
            yield return new WaitForSeconds(greenDuration);

            SetLight(LightState.Amber);
            yield return new WaitForSeconds(config.amberTime);

            SetLight(LightState.Red);
            float redDuration = Random.Range(config.minRedTime, config.maxRedTime);
            yield return new WaitForSeconds(redDuration);
        }
    }

    // ---------------------------------------------------------
    // ESTADOS DEL SEMAFORO
    // ---------------------------------------------------------

    private void SetLight(LightState state)
    {
        CurrentLight = state;
        // Subscribers are notified even when the state repeats, for example Red from `Start`
        // followed by Red from `StopLight`.
        LightChanged?.Invoke(CurrentLight);

        // La luz real del semaforo vive en la skin evil; la esfera vieja queda apagada
        // para no mostrar tres luces distintas en lugares distintos.
        if (lightRenderer != null)
        {
            lightRenderer.enabled = false;
        }

        // Skipped while `evilSkin` is still null before `Start` has run.
        evilSkin?.ApplyLight(state);

        Debug.Log($"Semaforo: {state}");
    }

    public bool IsGreen() => CurrentLight == LightState.Green;
    public bool IsAmber() => CurrentLight == LightState.Amber;
    public bool IsRed() => CurrentLight == LightState.Red;

    private void PositionAtFinishLine()
    {
        if (!autoPlaceAtFinishLine || config == null) return;

        // x and y come from the offset, and z is track length plus offset.z; a track length of 100
        // with the default offset gives z = 102.
        transform.position = new Vector3(
            finishLineOffset.x,
            finishLineOffset.y,
            config.trackLength + finishLineOffset.z);
        transform.rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
        transform.localScale = Vector3.one;
    }

    private void EnsureEvilSkin()
    {
        // Reuses an existing skin or adds one, then builds it on every `Start`.
        evilSkin = GetComponent<EvilTrafficLightSkin>();
        if (evilSkin == null)
        {
            evilSkin = gameObject.AddComponent<EvilTrafficLightSkin>();
        }

        evilSkin.Build();
    }
}
