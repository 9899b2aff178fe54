using UnityEngine;

/// <summary>
/// Punto de entrada del juego. Crea la cámara, la luz, el escenario y el manager
/// en tiempo de ejecución, para que baste con añadir este componente a cualquier
/// objeto vacío de la escena.
/// </summary>
public class ArithmeticGameLauncher : MonoBehaviour
{
    /// <summary>
    /// Start runs after every Awake, so a manager placed in the scene is detected and no duplicate
    /// is built.
    /// </summary>
    private void Start()
    {
        ArithmeticGameBootstrap.Launch();
    }
}
