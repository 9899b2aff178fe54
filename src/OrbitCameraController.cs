/*
 * Orbits the camera around a point above a target, which is the first PlayerController found
 * whenever no target is set. Each LateUpdate applies mouse and gamepad input to yaw, pitch and
 * distance, eases a smoothed focus point toward the target, and then places the camera behind that
 * point along the orbit rotation.
 */
using UnityEngine;

public class OrbitCameraController : MonoBehaviour
{
    [Header("Target")]
    public Transform target;
    public Vector3 targetOffset = new Vector3(0, 1.25f, 0);

    [Header("Orbit")]
    public float distance = 7f;
    public float minDistance = 3f;
    public float maxDistance = 13f;
    public float yaw = 0f;
    public float pitch = 22f;
    public float minPitch = -10f;
    public float maxPitch = 65f;
    public float rotateSensitivity = 0.16f;
    public float zoomSensitivity = 0.02f;
    public float followSharpness = 18f;

    /// <summary>
    /// Start seeds this at the target, so the first frame does not ease in from the world origin.
    /// </summary>
    private Vector3 smoothedTarget;

    private void Start()
    {
        FindTargetIfNeeded();
        if (target != null)
        {
            smoothedTarget = target.position + targetOffset;
        }
    }

    private void LateUpdate()
    {
        FindTargetIfNeeded();
        if (target == null) return;

        HandleOrbitInput();

        Vector3 desiredTarget = target.position + targetOffset;
        // This is frame-rate independent easing. At sharpness 18 and a 0.016 s frame, blend is 1 -
        // e^-0.288 ≈ 0.25, so about a quarter of the remaining gap closes each frame.
        float blend = 1f - Mathf.Exp(-followSharpness * Time.deltaTime);
        smoothedTarget = Vector3.Lerp(smoothedTarget, desiredTarget, blend);

        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        // With pitch 22 and distance 7, the camera sits about 2.6 units up and 6.5 back from the
        // focus, looking down at it.
        Vector3 cameraOffset = rotation * new Vector3(0f, 0f, -distance);
        transform.position = smoothedTarget + cameraOffset;
        transform.rotation = rotation;
    }

    private void HandleOrbitInput()
    {
        if (UnityEngine.InputSystem.Mouse.current != null)
        {
            if (UnityEngine.InputSystem.Mouse.current.rightButton.isPressed)
            {
                Vector2 mouseDelta = UnityEngine.InputSystem.Mouse.current.delta.ReadValue();
                yaw += mouseDelta.x * rotateSensitivity;
                pitch -= mouseDelta.y * rotateSensitivity;
            }

            // A scroll of 120 at sensitivity 0.02 shortens the distance by 2.4, clamped to the min
            // and max.
            float scroll = UnityEngine.InputSystem.Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                distance = Mathf.Clamp(distance - scroll * zoomSensitivity, minDistance, maxDistance);
            }
        }

        if (UnityEngine.InputSystem.Gamepad.current != null)
        {
            Vector2 stick = UnityEngine.InputSystem.Gamepad.current.rightStick.ReadValue();
            // Unlike the per-frame mouse delta, the stick is scaled by deltaTime, so its turn rate
            // does not depend on frame rate.
            yaw += stick.x * 120f * Time.deltaTime;
            pitch -= stick.y * 90f * Time.deltaTime;
        }

        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
    }

    private void FindTargetIfNeeded()
    {
        if (target != null) return;

        PlayerController player = FindFirstObjectByType<PlayerController>();
        if (player != null) target = player.transform;
    }
}
