/*
 * Drives the local runner in a red-light race. While the game manager reports Playing, each Update
 * turns keyboard, gamepad and mobile input into camera-relative movement, then checks for a
 * red-light fault and for the finish. A step is taken only while the light is not red; each step
 * is clamped to the track, pushes nearby AI competitors, turns the body and recomputes progress.
 * Moving during red or touching an ObstacleHazard ends in Eliminate, which notifies the avatar,
 * the listeners and the game manager. ResetPlayer restores the start state.
 */
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class PlayerController : MonoBehaviour
{
    [Header("Referencias")]
    public GameConfig config;
    public RunnerAvatarTheme selectedAvatarTheme;
    public float backLimitOffset;

    [Header("Movimiento")]
    public float rotationSharpness = 16f;
    public float trackHalfWidth = 8.35f;

    [Header("Competencia")]
    public float pushRadius = 1.25f;
    public float pushStrength = 5.4f;

    private CharacterController controller;
    private float progress = 0f;
    private int faults = 0;
    private bool isEliminated = false;
    private bool isMoving = false;
    private bool advanceButtonHeld = false;
    private float mobileLateralInput = 0f;
    /// <summary>
    /// Set when a red-light fault is charged and cleared once the light is not red, so one red
    /// phase yields at most one fault.
    /// </summary>
    private bool redFaultConsumed = false;
    /// <summary>
    /// Captured in Start. It anchors progress, both z track limits and the ResetPlayer position.
    /// </summary>
    private Vector3 startPosition;
    private SimpleRunnerAvatar avatar;

    public event System.Action<float> ProgressChanged;
    public event System.Action<int> FaultsChanged;
    public event System.Action Eliminated;

    void Start()
    {
        controller = GetComponent<CharacterController>();
        startPosition = transform.position;

        if (GameManager.Instance != null)
        {
            // A config on the game manager replaces one assigned in the Inspector.
            config = GameManager.Instance.config;
        }

        // Other colliders on this object are destroyed, so the CharacterController is its only
        // collider.
        RemoveExtraColliders();
        EnsureAvatar();
    }

    void Update()
    {
        if (GameManager.Instance == null)
        {
            return;
        }

        if (config == null)
        {
            return;
        }

        if (GameManager.Instance.CurrentState != GameManager.GameState.Playing)
        {
            return;
        }

        if (isEliminated)
        {
            return;
        }

        // HandleInput must run first because it sets isMoving, which CheckFault reads in the same
        // frame.
        HandleInput();
        CheckFault();
        CheckWin();
    }

    void HandleInput()
    {
        Vector3 inputDirection = GetInputDirection();
        // isMoving reflects held input, not actual motion. It is true during red even though no
        // step is taken, and that is what CheckFault charges.
        isMoving = inputDirection.sqrMagnitude > 0.001f;

        if (isMoving && TrafficLightController.Instance != null && !TrafficLightController.Instance.IsRed())
        {
            Vector3 move = inputDirection * config.playerSpeed * Time.deltaTime;
            controller.Move(move);
            ClampToTrack();
            PushNearbyCompetitors(inputDirection);
            RotateTowards(inputDirection);
            UpdateProgress();
        }

        if (avatar != null)
        {
            // The run animation uses the same condition as the step: input held, and a light
            // present that is not red.
            avatar.SetRunning(isMoving && TrafficLightController.Instance != null && !TrafficLightController.Instance.IsRed());
        }

        // Gravedad simple
        if (!controller.isGrounded)
        {
            controller.Move(Vector3.down * 9.8f * Time.deltaTime);
        }
    }

    Vector3 GetInputDirection()
    {
        Vector2 input = Vector2.zero;

        if (UnityEngine.InputSystem.Keyboard.current != null)
        {
            if (UnityEngine.InputSystem.Keyboard.current.wKey.isPressed ||
                UnityEngine.InputSystem.Keyboard.current.upArrowKey.isPressed ||
                UnityEngine.InputSystem.Keyboard.current.spaceKey.isPressed)
            {
                input.y += 1f;
            }

            if (UnityEngine.InputSystem.Keyboard.current.aKey.isPressed ||
                UnityEngine.InputSystem.Keyboard.current.leftArrowKey.isPressed)
            {
                input.x -= 1f;
            }

            if (UnityEngine.InputSystem.Keyboard.current.dKey.isPressed ||
                UnityEngine.InputSystem.Keyboard.current.rightArrowKey.isPressed)
            {
                input.x += 1f;
            }
        }

        if (UnityEngine.InputSystem.Gamepad.current != null)
        {
            Vector2 stick = UnityEngine.InputSystem.Gamepad.current.leftStick.ReadValue();
            // Negative stick y is dropped, so forward input from every source is zero or positive
            // and no input moves the player backward.
            stick.y = Mathf.Max(0f, stick.y);
            input += stick;
        }

        if (advanceButtonHeld)
        {
            input.y += 1f;
        }

        input.x += mobileLateralInput;
        // Combined sources are capped at length 1; for example, W plus D gives (1, 1), which
        // becomes about (0.71, 0.71).
        input = Vector2.ClampMagnitude(input, 1f);
        if (input.sqrMagnitude < 0.001f)
        {
            return Vector3.zero;
        }

        Transform cameraTransform = Camera.main != null ? Camera.main.transform : null;
        Vector3 forward = cameraTransform != null ? cameraTransform.forward : Vector3.forward;
        Vector3 right = cameraTransform != null ? cameraTransform.right : Vector3.right;

        // Flattening the camera axes keeps a tilted camera from steering into or out of the
        // ground. The final normalize then makes speed independent of input magnitude.
        forward.y = 0f;
        right.y = 0f;
        forward.Normalize();
        right.Normalize();

        return (forward * input.y + right * input.x).normalized;
    }

    void ClampToTrack()
    {
        Vector3 pos = transform.position;
        pos.x = Mathf.Clamp(pos.x, -trackHalfWidth, trackHalfWidth);
        // Z ranges from backLimitOffset behind the start to 2 units past trackLength ahead, so the
        // player can reach 100% progress.
        pos.z = Mathf.Clamp(pos.z, startPosition.z - backLimitOffset, startPosition.z + config.trackLength + 2f);
        transform.position = pos;
    }

    void PushNearbyCompetitors(Vector3 inputDirection)
    {
        AICompetitorController[] competitors = GameManager.Instance != null
            ? GameManager.Instance.Competitors
            : FindObjectsByType<AICompetitorController>(FindObjectsSortMode.None);

        foreach (AICompetitorController competitor in competitors)
        {
            if (competitor == null || competitor.IsEliminated()) continue;

            Vector3 toCompetitor = competitor.transform.position - transform.position;
            toCompetitor.y = 0f;
            float distance = toCompetitor.magnitude;
            // The near-zero check avoids normalizing a zero vector when positions coincide.
            if (distance <= 0.001f || distance > pushRadius) continue;

            // Closer competitors are pushed harder. At 0.5 units with radius 1.25, overlap is 1 -
            // 0.4 = 0.6, and the push is 5.4 × 0.6 = 3.24.
            float overlapFactor = 1f - Mathf.Clamp01(distance / pushRadius);
            Vector3 pushDirection = (toCompetitor.normalized + inputDirection * 0.35f).normalized;
            competitor.ApplyPush(pushDirection, pushStrength * overlapFactor);
        }
    }

    void RotateTowards(Vector3 direction)
    {
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }

        Quaternion targetRotation = Quaternion.LookRotation(direction, Vector3.up);
        // This uses the same exponential easing as the camera. At sharpness 16 and 0.016 s, blend
        // is about 0.23 per frame.
        float blend = 1f - Mathf.Exp(-rotationSharpness * Time.deltaTime);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, blend);
    }

    void CheckFault()
    {
        if (TrafficLightController.Instance == null) return;

        if (!TrafficLightController.Instance.IsRed())
        {
            redFaultConsumed = false;
            return;
        }

        // Standing still through red is never charged; only held input counts.
        if (isMoving && !redFaultConsumed)
        {
            redFaultConsumed = true;
            AddFault();
        }
    }

    /// <summary>
    /// Both fault paths end in Eliminate, so a single fault ends the round for this player.
    /// </summary>
    void AddFault()
    {
        faults++;
        isMoving = false;
        FaultsChanged?.Invoke(faults);
        Debug.Log("Falta. Pierdes la ronda.");
        Eliminate();
    }

    void AddObstacleFault(string obstacleName)
    {
        faults++;
        isMoving = false;
        FaultsChanged?.Invoke(faults);
        Debug.Log("Eliminado por obstaculo: " + obstacleName);
        Eliminate();
    }

    void Eliminate()
    {
        // The flag is set first, so Update and OnControllerColliderHit ignore further input and
        // hits.
        isEliminated = true;
        advanceButtonHeld = false;
        mobileLateralInput = 0f;
        avatar?.Disassemble();
        Eliminated?.Invoke();
        Debug.Log("Jugador eliminado.");

        GameManager.Instance.EliminateLocalPlayer();
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (isEliminated)
        {
            return;
        }

        if (GameManager.Instance == null || GameManager.Instance.CurrentState != GameManager.GameState.Playing)
        {
            return;
        }

        // GetComponentInParent lets a collider on any child of a hazard object count as that
        // hazard.
        ObstacleHazard hazard = hit.collider.GetComponentInParent<ObstacleHazard>();
        if (hazard == null)
        {
            return;
        }

        AddObstacleFault(hazard.hazardName);
    }

    void CheckWin()
    {
        // Progress is capped at 100, so this fires once the player is trackLength ahead of the
        // start.
        if (progress >= 100f)
        {
            GameManager.Instance.EndGame("Jugador Local");
            Debug.Log("Ganaste.");
        }
    }

    void UpdateProgress()
    {
        float distance = transform.position.z - startPosition.z;
        // Progress is measured along world z only. With trackLength 50 and the player 20 units
        // ahead, progress is 40; positions behind the start give 0.
        progress = Mathf.Clamp01(distance / config.trackLength) * 100f;
        ProgressChanged?.Invoke(progress);
    }

    public void SetAdvancePressed(bool isPressed)
    {
        advanceButtonHeld = isPressed;
    }

    public void SetMobileMoveInput(float lateralInput, bool forwardPressed)
    {
        // forwardPressed overwrites the same flag that SetAdvancePressed sets.
        mobileLateralInput = Mathf.Clamp(lateralInput, -1f, 1f);
        advanceButtonHeld = forwardPressed;
    }

    public void ResetPlayer()
    {
        if (controller == null)
        {
            controller = GetComponent<CharacterController>();
        }

        // An enabled CharacterController can override a direct position write, so it is disabled
        // for the teleport and then restored to its prior state.
        bool wasControllerEnabled = controller.enabled;
        controller.enabled = false;
        transform.position = startPosition;
        controller.enabled = wasControllerEnabled;

        progress = 0f;
        faults = 0;
        isEliminated = false;
        isMoving = false;
        advanceButtonHeld = false;
        mobileLateralInput = 0f;
        redFaultConsumed = false;
        ClampToTrack();
        avatar?.ResetAvatar();
        ProgressChanged?.Invoke(progress);
        FaultsChanged?.Invoke(faults);
    }

    void EnsureAvatar()
    {
        // Reuses an existing SimpleRunnerAvatar or adds one. Because SetAvatarTheme also calls
        // this, a theme can be applied before Start.
        avatar = GetComponent<SimpleRunnerAvatar>();
        if (avatar == null)
        {
            avatar = gameObject.AddComponent<SimpleRunnerAvatar>();
        }

        avatar.SetColors(new Color(0.86f, 0.86f, 0.82f), new Color(0.18f, 0.23f, 0.28f));
        avatar.SetTheme(selectedAvatarTheme);
    }

    public void SetAvatarTheme(RunnerAvatarTheme avatarTheme)
    {
        selectedAvatarTheme = avatarTheme;
        EnsureAvatar();
        avatar.SetTheme(selectedAvatarTheme);
    }

    void RemoveExtraColliders()
    {
        Collider[] colliders = GetComponents<Collider>();
        foreach (Collider col in colliders)
        {
            if (col is CharacterController) continue;
            Destroy(col);
        }
    }

    public float GetProgress()
    {
        return progress;
    }

    public int GetFaults()
    {
        return faults;
    }

    public bool IsEliminated()
    {
        return isEliminated;
    }

    public bool IsMoving()
    {
        // An eliminated player is never reported as moving.
        return isMoving && !isEliminated;
    }
}
