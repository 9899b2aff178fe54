// Stand-in for the Unity player's scenes: engine scenes are not shipped, so each scene here only
// builds the objects the scene would hold, then the player runs the game's load-time methods.
using UnityEngine;

public static class Scenes
{
    /// <summary>
    /// Loads a scene the way the player does: BeforeSceneLoad methods, the scene's objects (their
    /// Awake runs as they are added), then AfterSceneLoad methods.
    /// </summary>
    public static void Load(string sceneName, bool legacyUi)
    {
        PlayerLoop.RunInitializers(typeof(GameManager).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
        PlayerLoop.LoadScene(sceneName, () =>
        {
            if (sceneName == "Semaforo")
            {
                BuildSemaforo(legacyUi);
            }
        });
        PlayerLoop.RunInitializers(typeof(GameManager).Assembly, RuntimeInitializeLoadType.AfterSceneLoad);
    }

    /// <summary>A camera tagged MainCamera, the GameManager, the local player at the start line and the traffic light.</summary>
    private static void BuildSemaforo(bool legacyUi)
    {
        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        cameraObject.transform.position = new Vector3(0f, 4f, -8f);

        GameManager manager = new GameObject("GameManager").AddComponent<GameManager>();
        manager.useLegacyImguiUI = legacyUi;

        GameObject player = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        player.name = "Player";
        player.transform.position = new Vector3(0f, 1f, 0f);
        player.AddComponent<PlayerController>();

        new GameObject("Traffic Light").AddComponent<TrafficLightController>();
    }
}
