using UnityEngine;
using Unity.Netcode;

/// <summary>
/// DEPRECATED: Reemplazado por <see cref="NetworkTrafficLight"/> (server-authoritative).
/// Se mantiene para que el .meta y las referencias en escena sigan intactos.
/// </summary>
[System.Obsolete("Usar NetworkTrafficLight: el servidor genera la secuencia y la replica a los clientes.")]
public class NetworkTrafficLightState : MonoBehaviour
{
    /// <summary>Compatibilidad: delega al NetworkTrafficLight actual.</summary>
    public TrafficLightController.LightState CurrentLight
    {
        get
        {
            // Kept only so existing scene references still read a value; it forwards to the live
            // network light.
            if (NetworkTrafficLight.Instance != null)
                return NetworkTrafficLight.Instance.ToLegacyLightState();
            // With no spawned light it reports Red, the same as the network variable's initial
            // value.
            return TrafficLightController.LightState.Red;
        }
    }
}
