/*
 * Builds a playable scene at runtime: a camera, lighting, some simple scenery and a manager object
 * that carries the game and HUD components. Launch is guarded by the manager's static Instance, so
 * repeated calls from AutoLaunch, the launcher component or other scripts build the scenery only
 * once. AutoLaunch runs after a scene loads and calls Launch only when the active scene's name
 * contains "aritmetic" in any letter case. An existing main camera is reused and repositioned. A
 * key light is added only when the scene has no light yet. Materials use the URP Lit shader, or
 * Standard when that is not found.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Asegura que la escena tenga cámara, luz y un manager funcional sin depender
/// de objetos previamente colocados en la escena. Si la escena ya trae una
/// cámara principal, la reutiliza y solo la reconfigura.
/// </summary>
public static class ArithmeticGameBootstrap
{
    /// <summary>
    /// Construye la cámara, luz, entorno y el manager de partida. Se llama
    /// automáticamente al iniciar la escena cuyo nombre contiene "aritmetic",
    /// pero también puede invocarse desde otro script (p. ej. ArithmeticGameLauncher).
    /// Si ya existe un manager, no construye nada y devuelve su GameObject.
    ///
    /// Devuelve el GameObject raíz del escenario.
    /// </summary>
    public static GameObject Launch()
    {
        // Si ya hay un manager, no construyas un segundo escenario.
        if (ArithmeticGameManager.Instance != null)
        {
            // This returns the manager's own object, which is a child of the root, so callers get
            // a different object depending on whether this call built the scene.
            return ArithmeticGameManager.Instance.gameObject;
        }

        GameObject root = new GameObject("Arithmetic Game Root");
        EnsureCamera();
        // EnsureLight must run before BuildEnvironment: the point lights created there would
        // otherwise be found by the light check, and the directional key light would never be
        // added.
        EnsureLight(root.transform);
        BuildEnvironment(root.transform);

        GameObject managerObject = new GameObject("Arithmetic Game Manager");
        managerObject.transform.SetParent(root.transform, false);
        // On an active object, AddComponent runs the manager's Awake at once, which sets Instance,
        // so any later Launch call takes the early return above.
        managerObject.AddComponent<ArithmeticGameManager>();
        managerObject.AddComponent<ArithmeticHUD>();

        Debug.Log("Reto Aritmetico montado por bootstrap.");
        return root;
    }

    // Auto-launch al cargar la escena dedicada.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoLaunch()
    {
        Scene scene = SceneManager.GetActiveScene();
        // Lowercasing with the invariant culture lets names such as "Aritmetica" or
        // "RETO_ARITMETICO" match.
        if (scene.name != null && scene.name.ToLowerInvariant().Contains("aritmetic"))
        {
            Launch();
        }
    }

    private static void EnsureCamera()
    {
        // Camera.main finds an enabled camera tagged MainCamera; a camera with that tag is
        // reconfigured instead of duplicated.
        if (Camera.main != null)
        {
            ConfigureCamera(Camera.main);
            return;
        }

        GameObject cameraObject = new GameObject("Arithmetic Camera");
        // The MainCamera tag lets Camera.main, and so the check above, find this camera on later
        // launches.
        cameraObject.tag = "MainCamera";
        Camera camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        ConfigureCamera(camera);
    }

    private static void ConfigureCamera(Camera camera)
    {
        camera.transform.position = new Vector3(0f, 3.4f, -10f);
        Vector3 target = new Vector3(0f, 1.6f, 4f);
        // The camera sits at (0, 3.4, -10) and looks at (0, 1.6, 4). The direction is (0, -1.8,
        // 14), which gives a downward tilt of about 7.3 degrees toward the stage.
        camera.transform.rotation = Quaternion.LookRotation(target - camera.transform.position, Vector3.up);
        camera.fieldOfView = 46f;
        // A solid-colour clear replaces the skybox with the near-black background colour.
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.01f, 0.015f, 0.03f);
    }

    private static void EnsureLight(Transform parent)
    {
        // Any light already in the scene leaves the scene's lighting untouched.
        if (Object.FindFirstObjectByType<Light>() != null)
        {
            return;
        }

        GameObject lightObject = new GameObject("Arithmetic Key Light");
        lightObject.transform.SetParent(parent, false);
        lightObject.transform.rotation = Quaternion.Euler(52f, -28f, 0f);
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.1f;
        light.color = new Color(0.85f, 0.92f, 1f);
    }

    private static void BuildEnvironment(Transform parent)
    {
        Material dark = CreateRuntimeMaterial(new Color(0.008f, 0.01f, 0.014f));
        Material floorMat = CreateRuntimeMaterial(new Color(0.035f, 0.045f, 0.06f));
        Material cyan = CreateRuntimeMaterial(new Color(0.05f, 0.62f, 1f));
        Material orange = CreateRuntimeMaterial(new Color(1f, 0.72f, 0.1f));

        // The floor is 36 by 26 units centred at z = 4, so it spans x from -18 to 18 and z from -9
        // to 17, under both the camera and the backdrop.
        CreateCube("Arithmetic Floor", parent, new Vector3(0f, -0.1f, 4f), new Vector3(36f, 0.1f, 26f), floorMat);
        CreateCube("Arithmetic Backdrop", parent, new Vector3(0f, 5f, 14f), new Vector3(40f, 12f, 0.5f), dark);
        CreateCube("Arithmetic Light Line", parent, new Vector3(0f, 0.02f, -1.5f), new Vector3(20f, 0.05f, 0.1f), cyan);
        CreateCube("Arithmetic Pillar L", parent, new Vector3(-9f, 2.2f, 10f), new Vector3(0.7f, 4.4f, 0.7f), cyan);
        CreateCube("Arithmetic Pillar R", parent, new Vector3(9f, 2.2f, 10f), new Vector3(0.7f, 4.4f, 0.7f), orange);

        CreatePointLight("Arithmetic Point Key", parent, new Vector3(-6f, 6f, -2f), new Color(0.7f, 0.9f, 1f), 1.6f);
        CreatePointLight("Arithmetic Point Rim", parent, new Vector3(6f, 5f, 8f), new Color(1f, 0.45f, 0.2f), 1f);
    }

    private static void CreateCube(string name, Transform parent, Vector3 position, Vector3 scale, Material material)
    {
        // CreatePrimitive adds a collider to the cube; it is removed below because the scenery is
        // only visual.
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        // The world position is set after parenting, so the given coordinates are world
        // coordinates whatever the parent's transform is.
        go.transform.position = position;
        go.transform.localScale = scale;
        go.GetComponent<Renderer>().material = material;

        Collider collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            // Object.Destroy removes the collider at the end of the frame, not immediately.
            Object.Destroy(collider);
        }
    }

    private static void CreatePointLight(string name, Transform parent, Vector3 position, Color color, float intensity)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 22f;
        light.intensity = intensity;
        light.color = color;
    }

    private static Material CreateRuntimeMaterial(Color color)
    {
        // Shader.Find returns null when the shader is not in the build, so the built-in Standard
        // shader is tried next.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        Material material = new Material(shader);
        material.color = color;
        return material;
    }
}
