/*
 * Drives a computer-controlled racer down the track while the shared traffic light is green, and
 * knocks it out if it slips on a red light or touches a hazard. Start stores the spawn point and
 * the game config, removes colliders other than the CharacterController, and paints an avatar.
 * Update checks game state, light state and a reaction delay before each move, then runs forward
 * while steering back toward the spawn lane. Progress is distance from the spawn z as a share of
 * track length, from 0 to 100, and reaching 100 ends the game under this racer's name.
 */
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class AICompetitorController : MonoBehaviour
{
    public GameConfig config;
    public RunnerAvatarTheme avatarTheme;
    public string competitorName = "Rival";
    public float speedMultiplier = 0.85f;
    public float reactionDelay = 0.18f;
    public Color color = Color.cyan;
    public float trackHalfWidth = 8.35f;
    /// <summary>
    /// Distance the racer may be pushed behind its spawn z; at the default of zero it cannot fall
    /// behind the start line.
    /// </summary>
    public float backLimitOffset;
    /// <summary>
    /// Top sideways speed when steering back to the lane, since the lane offset is clamped to ±1
    /// before being multiplied by this.
    /// </summary>
    public float laneRecovery = 2.4f;

    private CharacterController controller;
    private Vector3 startPosition;
    private float laneCenterX;
    private float laneNoiseOffset;
    private float progress;
    private float nextMoveTime;
    private bool eliminated;
    /// <summary>
    /// Starts true so the first green applies the reaction delay and an opening red never triggers
    /// the elimination roll.
    /// </summary>
    private bool wasRed = true;
    private SimpleRunnerAvatar avatar;

    private void Start()
    {
        controller = GetComponent<CharacterController>();
        startPosition = transform.position;
        laneCenterX = startPosition.x;
        // Random phase for the lane wobble so several racers do not weave in step.
        laneNoiseOffset = Random.Range(0f, 20f);

        if (config == null && GameManager.Instance != null)
        {
            config = GameManager.Instance.config;
        }

        RemoveExtraColliders();
        EnsureAvatar();
        Paint();
    }

    private void Update()
    {
        if (GameManager.Instance == null || config == null)
        {
            return;
        }

        if (GameManager.Instance.CurrentState != GameManager.GameState.Playing)
        {
            return;
        }

        if (eliminated)
        {
            return;
        }

        if (TrafficLightController.Instance == null)
        {
            return;
        }

        if (TrafficLightController.Instance.IsRed())
        {
            avatar?.SetRunning(false);

            // The roll happens only on the first red frame after a green one; the default delay of
            // 0.18 gives a 0.288 chance, and a delay of 0.625 or more makes elimination certain.
            if (!wasRed && Random.value < Mathf.Clamp01(reactionDelay * 1.6f))
            {
                Eliminate();
                return;
            }

            wasRed = true;
            return;
        }

        if (wasRed)
        {
            wasRed = false;
            // First green frame after a red: movement waits until the reaction delay has passed.
            nextMoveTime = Time.time + reactionDelay;
        }

        if (Time.time < nextMoveTime)
        {
            return;
        }

        // Target x is the spawn x plus a sine wobble of ±0.2; e.g. standing 0.5 right of the
        // target gives -0.5 × 2.4 = -1.2 units per second leftward.
        float lanePressure = Mathf.Clamp(laneCenterX + Mathf.Sin((Time.time * 1.7f) + laneNoiseOffset) * 0.2f - transform.position.x, -1f, 1f) * laneRecovery;
        Vector3 forwardMove = Vector3.forward * config.playerSpeed * speedMultiplier;
        Vector3 lateralMove = Vector3.right * lanePressure;
        Vector3 move = (forwardMove + lateralMove) * Time.deltaTime;

        // CharacterController.Move resolves collisions, which is what raises
        // OnControllerColliderHit for hazards.
        controller.Move(move);

        ClampToTrack();

        // Yaws the body slightly toward the steering direction; the forward part dominates because
        // lanePressure is scaled by 0.3.
        Vector3 heading = new Vector3(lanePressure * 0.3f, 0f, config.playerSpeed * speedMultiplier).normalized;
        transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        avatar?.SetRunning(true);
        UpdateProgress();

        // Progress hits 100 once the racer is at least trackLength past its spawn z.
        if (progress >= 100f)
        {
            GameManager.Instance.EndGame(competitorName);
        }
    }

    public void ResetCompetitor()
    {
        if (controller == null)
        {
            controller = GetComponent<CharacterController>();
        }

        // The controller is disabled while teleporting so it cannot override the new transform
        // position; its earlier enabled state is then restored.
        bool controllerEnabled = controller.enabled;
        controller.enabled = false;
        transform.position = startPosition;
        controller.enabled = controllerEnabled;

        progress = 0f;
        eliminated = false;
        nextMoveTime = 0f;
        wasRed = true;
        laneCenterX = startPosition.x;
        avatar?.SetRunning(false);
        avatar?.ResetAvatar();
        Paint();
    }

    public float GetProgress()
    {
        return progress;
    }

    public bool IsEliminated()
    {
        return eliminated;
    }

    public string GetDisplayName()
    {
        return competitorName;
    }

    /// <summary>
    /// Horizontal shove from outside code; strength is in units per second and scaled by deltaTime,
    /// so it is meant to be applied each frame, and a vertical or near-zero direction does nothing.
    /// </summary>
    public void ApplyPush(Vector3 direction, float strength)
    {
        if (controller == null)
        {
            controller = GetComponent<CharacterController>();
        }

        if (eliminated || controller == null)
        {
            return;
        }

        direction.y = 0f;

        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }

        controller.Move(direction.normalized * strength * Time.deltaTime);
        ClampToTrack();
        UpdateProgress();
    }

    private void Eliminate()
    {
        eliminated = true;
        avatar?.SetRunning(false);
        avatar?.SetColors(Color.gray, new Color(0.28f, 0.28f, 0.28f));
        avatar?.Disassemble();
    }

    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (eliminated)
        {
            return;
        }

        if (GameManager.Instance == null || GameManager.Instance.CurrentState != GameManager.GameState.Playing)
        {
            return;
        }

        // Searches parents too, so touching any child collider of a hazard counts.
        ObstacleHazard hazard = hit.collider.GetComponentInParent<ObstacleHazard>();

        if (hazard == null)
        {
            return;
        }

        Eliminate();
    }

    private void UpdateProgress()
    {
        float moved = transform.position.z - startPosition.z;
        // Clamp01 keeps progress between 0 and 100 even when the racer is behind the start or past
        // the finish.
        progress = Mathf.Clamp01(moved / config.trackLength) * 100f;
    }

    private void Paint()
    {
        EnsureAvatar();

        // Only the ColoredCollectable theme uses this racer's own colour; other themes supply
        // their own look.
        if (avatarTheme == RunnerAvatarTheme.ColoredCollectable)
        {
            avatar.SetColors(color, Color.white);
            return;
        }

        avatar.SetTheme(avatarTheme);
    }

    private void ClampToTrack()
    {
        Vector3 position = transform.position;
        position.x = Mathf.Clamp(position.x, -trackHalfWidth, trackHalfWidth);
        // Allows z up to 2 units past the finish line and backLimitOffset behind the start.
        position.z = Mathf.Clamp(position.z, startPosition.z - backLimitOffset, startPosition.z + config.trackLength + 2f);
        transform.position = position;
    }

    private void EnsureAvatar()
    {
        avatar = GetComponent<SimpleRunnerAvatar>();

        if (avatar == null)
        {
            avatar = gameObject.AddComponent<SimpleRunnerAvatar>();
        }
    }

    private void RemoveExtraColliders()
    {
        // Every collider except the CharacterController is destroyed, so collisions come from the
        // controller alone.
        Collider[] colliders = GetComponents<Collider>();

        foreach (Collider col in colliders)
        {
            if (col is CharacterController)
            {
                continue;
            }

            Destroy(col);
        }
    }
}
