/*
 * Turns this object each frame, either spinning at speed degrees per second about a local axis or
 * swinging back and forth from its starting rotation by up to sweepAngle degrees.
 */
using UnityEngine;

public class DynamicObstacle : MonoBehaviour
{
    public enum MotionMode
    {
        Spin,
        Sweep
    }

    public MotionMode mode = MotionMode.Spin;
    public Vector3 axis = Vector3.up;
    public float speed = 80f;
    public float sweepAngle = 42f;

    private Quaternion startRotation;

    private void Start()
    {
        startRotation = transform.localRotation;

        if (axis.sqrMagnitude < 0.001f)
        {
            axis = Vector3.up;
        }
    }

    private void Update()
    {
        if (mode == MotionMode.Spin)
        {
            transform.Rotate(axis.normalized, speed * Time.deltaTime, Space.Self);
            return;
        }

        // Swing rate is speed × 0.02 radians per second; the default 80 gives 1.6, a full cycle of
        // about 3.9 seconds.
        float angle = Mathf.Sin(Time.time * speed * 0.02f) * sweepAngle;
        transform.localRotation = startRotation * Quaternion.AngleAxis(angle, axis.normalized);
    }
}
