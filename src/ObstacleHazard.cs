/*
 * Tags a generated obstacle as a hazard and stores its display name.
 */
using UnityEngine;

public class ObstacleHazard : MonoBehaviour
{
    public string hazardName = "Obstaculo";
}
