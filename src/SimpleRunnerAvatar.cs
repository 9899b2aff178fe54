/*
 * Builds a runner character under this GameObject and drives it every frame. The character is
 * either a capsule figure made of Unity primitives with theme accessories, or, when a prefab
 * exists under Resources/Avatars, an instantiated model played through a legacy Animation clip.
 * Awake builds the capsule figure. SetTheme then picks model or capsules, recolors, rebuilds the
 * accessories and re-records each part's base pose in the parts list and the two base
 * dictionaries. Update swings limbs and bobs body and head, or eases the parts toward random
 * scattered poses after Disassemble, and ResetAvatar snaps them back. In model mode the capsule
 * root is hidden, and SetRunning, Disassemble and ResetAvatar only change the clip speed and the
 * model's tilt.
 */
using UnityEngine;

public class SimpleRunnerAvatar : MonoBehaviour
{
    /// <summary>
    /// Read by Build when it first creates accessories; SetTheme overwrites it before doing
    /// anything else.
    /// </summary>
    public RunnerAvatarTheme theme;

    /// <summary>
    /// Applied to body and legs by ApplyColors while accentColor goes to head, arms and hands;
    /// Disassemble mixes it with gray for knocked-out parts, and ConfigureThemeColors replaces both
    /// whenever the capsule figure takes a theme.
    /// </summary>
    public Color primaryColor = new Color(0.1f, 0.55f, 1f);
    public Color accentColor = Color.white;
    /// <summary>
    /// When true, Build disables a Renderer on this same GameObject so only the built figure shows.
    /// </summary>
    public bool hideBaseRenderer = true;
    /// <summary>
    /// Radians of swing phase added per second while running; idle uses 45% of it. With 10 a full
    /// stride repeats every 2π/10 ≈ 0.63 s running and about 1.4 s idle.
    /// </summary>
    public float runSpeed = 10f;
    /// <summary>
    /// Peak limb rotation in degrees about local X while running; idle swing is fixed at 4 degrees.
    /// </summary>
    public float limbSwing = 28f;
    /// <summary>
    /// Upper bound of a scattered part's sideways offset; the lower bound is fixed at 0.28 and the
    /// sign alternates with the part's list index.
    /// </summary>
    public float disassembleSpread = 0.95f;
    /// <summary>
    /// Upper bound of a scattered part's upward offset, with a fixed lower bound of 0.18.
    /// </summary>
    public float disassembleLift = 0.7f;

    // --- Modelo 3D real (cuando existe en Resources/Avatars/<Tema>) ---
    [Header("Modelo 3D real (opcional)")]
    [Tooltip("Si existe un modelo en Resources/Avatars/<Tema>, se usa en lugar de las cápsulas.")]
    public bool useRealModelIfAvailable = true;
    /// <summary>
    /// Uniform local scale given to the instantiated model.
    /// </summary>
    public float modelScale = 1.15f;
    [Tooltip("Velocidad de la animación cuando está quieto. 0 = congelado (ideal para 'luz roja').")]
    public float idleClipSpeed = 0f;
    /// <summary>
    /// Playback speed of the walk clip while SetRunning(true) holds.
    /// </summary>
    public float runClipSpeed = 1.25f;
    /// <summary>
    /// Yaw in degrees kept on the model's local rotation when it is placed, laid down by
    /// Disassemble and stood up by ResetAvatar.
    /// </summary>
    public float modelYRotation = 0f;

    /// <summary>
    /// The model spawned by TrySetupModel as a child of this transform; null while the capsule
    /// figure is in use.
    /// </summary>
    private GameObject modelInstance;
    /// <summary>
    /// Every material FixModelMaterials made for the current model, kept so TeardownModel can
    /// destroy them together with it.
    /// </summary>
    private readonly System.Collections.Generic.List<Material> modelMaterials = new System.Collections.Generic.List<Material>();
    /// <summary>
    /// Legacy Animation component playing the clip under the name "walk"; null until
    /// SetupModelAnimation finds a clip.
    /// </summary>
    private Animation modelLegacyAnim;
    /// <summary>
    /// Length in seconds of the clip added as "walk".
    /// </summary>
    private float modelClipLength;
    /// <summary>
    /// True while the model replaces the capsule figure; Animate and the capsule recoloring in
    /// SetColors do nothing then, and the pose methods only touch the model.
    /// </summary>
    private bool modelMode;
    /// <summary>
    /// Theme of the current model, used by TrySetupModel to skip reloading; starts as -1 cast to
    /// the enum and is set back to it when the capsules take over again.
    /// </summary>
    private RunnerAvatarTheme builtModelTheme = (RunnerAvatarTheme)(-1);

    /// <summary>
    /// Container named "Runner Avatar" holding the capsule parts; Build looks it up by that name
    /// before creating a new one.
    /// </summary>
    private Transform avatarRoot;
    private Transform accessoriesRoot;
    /// <summary>
    /// Arm and leg transforms rotated by Animate; if any of the four is null, Animate does nothing.
    /// </summary>
    private Transform leftArm;
    private Transform rightArm;
    private Transform leftLeg;
    private Transform rightLeg;
    /// <summary>
    /// Hands are children of the arms, so they follow the swing; RegisterAllParts does not list
    /// them, which is why ApplyFinishToAll handles them on their own.
    /// </summary>
    private Transform leftHand;
    private Transform rightHand;
    /// <summary>
    /// Bobbed up and down from bodyBasePosition and headBasePosition, which Build or CacheParts
    /// take from their built positions.
    /// </summary>
    private Transform body;
    private Transform head;
    /// <summary>
    /// Chooses the running or idle amplitudes in Animate; cleared by Disassemble and ResetAvatar.
    /// </summary>
    private bool isRunning;
    /// <summary>
    /// Phase of the swing sine, advanced each frame by Animate.
    /// </summary>
    private float runTimer;
    private Vector3 bodyBasePosition;
    private Vector3 headBasePosition;

    /// <summary>
    /// Metallic and smoothness given to new materials by ApplyMaterial and to existing ones by
    /// ApplyFinish; ConfigureThemeColors sets them per theme.
    /// </summary>
    private float finishMetallic;
    private float finishSmoothness = 0.35f;

    /// <summary>
    /// Parts that can be scattered and restored: direct children of avatarRoot plus the children of
    /// the accessories container, each listed once.
    /// </summary>
    private readonly System.Collections.Generic.List<Transform> parts = new System.Collections.Generic.List<Transform>();
    /// <summary>
    /// Pose each part had when registered, the target of ResetAvatar and the start point of the
    /// scatter.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Transform, Vector3> basePositions = new System.Collections.Generic.Dictionary<Transform, Vector3>();
    private readonly System.Collections.Generic.Dictionary<Transform, Quaternion> baseRotations = new System.Collections.Generic.Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Scatter targets drawn by Disassemble for each part, keyed by transform like the base
    /// dictionaries.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Transform, Vector3> disassembledPositions = new System.Collections.Generic.Dictionary<Transform, Vector3>();
    private readonly System.Collections.Generic.Dictionary<Transform, Quaternion> disassembledRotations = new System.Collections.Generic.Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Set by Disassemble and cleared by ResetAvatar or SetTheme; while set, SetRunning is ignored
    /// and Animate runs the scatter instead.
    /// </summary>
    private bool isDisassembled;
    /// <summary>
    /// Seconds since Disassemble, driving the 0.38 s ease in AnimateDisassembled.
    /// </summary>
    private float disassembleTimer;

    /// <summary>
    /// Builds the capsule figure, or adopts an existing one, as soon as the component wakes, so the
    /// part fields and lists are ready before any SetTheme call.
    /// </summary>
    private void Awake()
    {
        Build();
    }

    /// <summary>
    /// Runs the per-frame pose update for the capsule figure.
    /// </summary>
    private void Update()
    {
        Animate();
    }

    /// <summary>
    /// Stores both colors and recolors the capsule parts at once; in model mode they are only
    /// stored. A later SetTheme that takes the capsule path replaces them with the theme's own
    /// colors.
    /// </summary>
    public void SetColors(Color primary, Color accent)
    {
        primaryColor = primary;
        accentColor = accent;
        if (modelMode)
        {
            return;
        }
        ApplyColors();
    }

    /// <summary>
    /// Switches the look to newTheme. A model found in Resources wins; otherwise any model is
    /// dropped, the capsule root is shown again, and the capsule figure gets theme colors, finish,
    /// accessories and fresh base poses.
    /// </summary>
    public void SetTheme(RunnerAvatarTheme newTheme)
    {
        theme = newTheme;
        if (avatarRoot == null)
        {
            // Makes sure avatarRoot exists before anything tries to parent accessories to it.
            Build();
        }

        // A knocked-out avatar is put back together first, so its scattered pieces are never
        // taken as the new theme's base poses.
        if (isDisassembled)
        {
            ResetAvatar();
        }

        // On success the model replaces the capsules and nothing below runs, so the hidden capsule
        // parts keep whatever theme they had.
        if (TrySetupModel(newTheme))
        {
            isDisassembled = false;
            return;
        }

        // Leaving model mode: the model and its materials are destroyed, the capsule root is shown
        // again, and the theme marker is cleared so a later model for the same theme is loaded
        // anew.
        if (modelMode)
        {
            TeardownModel();
            if (avatarRoot != null) avatarRoot.gameObject.SetActive(true);
            modelMode = false;
            builtModelTheme = (RunnerAvatarTheme)(-1);
        }

        isDisassembled = false;
        // The order matters: colors and finish are set first because accessories read primaryColor
        // and ApplyMaterial reads the finish values, and parts are registered only after the
        // accessories exist so their poses become base poses.
        ConfigureThemeColors(newTheme);
        RebuildAccessories(newTheme);
        RegisterAllParts();
        // Puts the parts on their new base poses and recolors body, limbs, head and hands with the
        // colors just chosen.
        ResetAvatar();
        // Body, limbs and head were made with earlier finish values, so every registered part and
        // both hands get the current metallic and smoothness.
        ApplyFinishToAll();
    }

    public void SetRunning(bool running)
    {
        // A knocked-out avatar stays down until ResetAvatar or SetTheme clears the state.
        if (isDisassembled)
        {
            return;
        }
        isRunning = running;
        // Modelo real: corriendo usa runClipSpeed; quieto, idleClipSpeed.
        if (modelMode && modelLegacyAnim != null && modelLegacyAnim["walk"] != null)
        {
            modelLegacyAnim["walk"].speed = running ? runClipSpeed : idleClipSpeed;
        }
    }

    /// <summary>
    /// Knocks the avatar apart. Capsule parts get a random target pose and a grayed color here; the
    /// movement itself happens over the next frames in AnimateDisassembled.
    /// </summary>
    public void Disassemble()
    {
        // Calling again while knocked out keeps the first scatter instead of drawing new targets.
        if (isDisassembled)
        {
            return;
        }

        isDisassembled = true;
        isRunning = false;

        if (modelMode)
        {
            // Modelo real: se congela la animación y se acuesta (simulación de "desarmarse" de forma simple y segura)
            if (modelLegacyAnim != null && modelLegacyAnim["walk"] != null)
            {
                modelLegacyAnim["walk"].speed = 0f;
            }
            if (modelInstance != null)
            {
                modelInstance.transform.localRotation = Quaternion.Euler(85f, modelYRotation, 0f);
            }
            return;
        }

        // Restarting the timer makes AnimateDisassembled ease from the base poses; the old targets
        // are dropped so only parts drawn now can move.
        disassembleTimer = 0f;
        disassembledPositions.Clear();
        disassembledRotations.Clear();

        for (int i = 0; i < parts.Count; i++)
        {
            Transform part = parts[i];
            if (part == null)
            {
                continue;
            }

            // A part missing from the base dictionaries falls back to its current pose here, but
            // AnimateDisassembled still skips it because it needs all four entries.
            Vector3 basePosition = basePositions.TryGetValue(part, out Vector3 position) ? position : part.localPosition;
            Quaternion baseRotation = baseRotations.TryGetValue(part, out Quaternion rotation) ? rotation : part.localRotation;
            // Parts alternate sides by list index: even indices fly toward negative X, odd ones
            // toward positive X.
            float side = i % 2 == 0 ? -1f : 1f;
            // With the defaults the X magnitude lies between 0.28 and 0.95, the lift between 0.18
            // and 0.7, and Z between -0.45 and 0.55, all in the part's parent space.
            Vector3 offset = new Vector3(
                side * Random.Range(0.28f, disassembleSpread),
                Random.Range(0.18f, disassembleLift),
                Random.Range(-0.45f, 0.55f)
            );

            disassembledPositions[part] = basePosition + offset;
            // The random spin is applied on top of the base rotation, up to 65, 120 and 90 degrees
            // about X, Y and Z.
            disassembledRotations[part] = baseRotation * Quaternion.Euler(
                Random.Range(-65f, 65f),
                Random.Range(-120f, 120f),
                Random.Range(-90f, 90f)
            );
            // Lerp toward gray by 0.55: with primary (0.1, 0.55, 1) the result is about (0.32,
            // 0.52, 0.73). Every registered part, feet and accessories included, gets this one
            // color.
            SetPartColor(part, Color.Lerp(primaryColor, Color.gray, 0.55f));
        }
    }

    /// <summary>
    /// Puts the avatar back on its feet and idle. For the model that means upright with the idle
    /// clip speed; for capsules every registered part is snapped to its stored base pose.
    /// </summary>
    public void ResetAvatar()
    {
        isDisassembled = false;
        isRunning = false;
        disassembleTimer = 0f;

        if (modelMode)
        {
            if (modelInstance != null)
            {
                modelInstance.transform.localRotation = Quaternion.Euler(0f, modelYRotation, 0f);
            }
            if (modelLegacyAnim != null && modelLegacyAnim["walk"] != null)
            {
                modelLegacyAnim["walk"].speed = idleClipSpeed;
            }
            return;
        }

        foreach (Transform part in parts)
        {
            if (part == null)
            {
                continue;
            }

            // Parts without a stored pose are left where they are.
            if (basePositions.TryGetValue(part, out Vector3 position))
            {
                part.localPosition = position;
            }

            if (baseRotations.TryGetValue(part, out Quaternion rotation))
            {
                part.localRotation = rotation;
            }
        }

        // Only body, legs, head, arms and hands are recolored here; other parts keep the color
        // they currently have.
        ApplyColors();
    }

    /// <summary>
    /// Creates the capsule figure under a "Runner Avatar" child, or adopts one with that name if it
    /// already exists, then records every part's base pose.
    /// </summary>
    private void Build()
    {
        if (hideBaseRenderer)
        {
            Renderer ownRenderer = GetComponent<Renderer>();
            if (ownRenderer != null)
            {
                ownRenderer.enabled = false;
            }
        }

        // An existing root is reused rather than built twice; its parts are found by the same
        // names used below, so those names and CacheParts must stay in sync.
        Transform existingRoot = transform.Find("Runner Avatar");
        if (existingRoot != null)
        {
            avatarRoot = existingRoot;
            CacheParts();
            RegisterAllParts();
            return;
        }

        avatarRoot = new GameObject("Runner Avatar").transform;
        // Parented without keeping world position, so the figure sits at this object's origin with
        // its parts placed in its local space.
        avatarRoot.SetParent(transform, false);
        avatarRoot.localPosition = Vector3.zero;
        avatarRoot.localRotation = Quaternion.identity;

        // Positions are in avatarRoot's space, with the feet near y 0 and the head near 1.86; each
        // CreatePart call already registers its part.
        body = CreatePart("Body", PrimitiveType.Capsule, new Vector3(0f, 1.16f, 0f), new Vector3(0.42f, 0.58f, 0.34f), primaryColor);
        head = CreatePart("Head", PrimitiveType.Sphere, new Vector3(0f, 1.86f, 0f), new Vector3(0.46f, 0.46f, 0.46f), accentColor);
        leftArm = CreatePart("Left Arm", PrimitiveType.Capsule, new Vector3(-0.42f, 1.2f, 0f), new Vector3(0.12f, 0.34f, 0.12f), accentColor);
        rightArm = CreatePart("Right Arm", PrimitiveType.Capsule, new Vector3(0.42f, 1.2f, 0f), new Vector3(0.12f, 0.34f, 0.12f), accentColor);
        // Hands start white; ApplyColors later paints them with accentColor.
        leftHand = CreateHand("Left Hand", leftArm, Color.white);
        rightHand = CreateHand("Right Hand", rightArm, Color.white);
        leftLeg = CreatePart("Left Leg", PrimitiveType.Capsule, new Vector3(-0.17f, 0.5f, 0f), new Vector3(0.13f, 0.38f, 0.13f), primaryColor);
        rightLeg = CreatePart("Right Leg", PrimitiveType.Capsule, new Vector3(0.17f, 0.5f, 0f), new Vector3(0.13f, 0.38f, 0.13f), primaryColor);
        // The feet are not kept in fields, so ApplyColors never recolors them; they are still
        // registered and scattered like any other part.
        CreatePart("Left Foot", PrimitiveType.Sphere, new Vector3(-0.18f, 0.12f, 0.12f), new Vector3(0.27f, 0.16f, 0.36f), Color.black);
        CreatePart("Right Foot", PrimitiveType.Sphere, new Vector3(0.18f, 0.12f, 0.12f), new Vector3(0.27f, 0.16f, 0.36f), Color.black);

        // Saved before any animation runs, so the bob in Animate is added to the built height.
        bodyBasePosition = body.localPosition;
        headBasePosition = head.localPosition;
        // Uses whatever primaryColor and finish values hold now, since ConfigureThemeColors has
        // not run for this theme yet.
        RebuildAccessories(theme);
        // Re-registers from the hierarchy, replacing the entries CreatePart and CreateAccessory
        // added with the same poses.
        RegisterAllParts();
    }

    /// <summary>
    /// Creates one primitive under avatarRoot with its own material and registers its current pose
    /// as its base pose.
    /// </summary>
    private Transform CreatePart(string partName, PrimitiveType primitive, Vector3 localPosition, Vector3 localScale, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(primitive);
        part.name = partName;
        part.transform.SetParent(avatarRoot, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        // Primitives come with a collider; removing it keeps the figure's parts out of physics.
        StripCollider(part);
        ApplyMaterial(part.GetComponent<Renderer>(), color, Color.black);
        RegisterPart(part.transform);
        return part.transform;
    }

    /// <summary>
    /// Creates a sphere as a child of the arm so it swings with it; returns null when the arm is
    /// missing.
    /// </summary>
    private Transform CreateHand(string partName, Transform arm, Color color)
    {
        if (arm == null)
        {
            return null;
        }

        GameObject hand = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        hand.name = partName;
        hand.transform.SetParent(arm, false);
        // In the arm's local space, where Unity's capsule spans y -1 to 1, -1.05 puts the hand
        // just past the arm's lower end; with the arm's 0.34 Y scale that is about 0.36 below the
        // arm's center.
        hand.transform.localPosition = new Vector3(0f, -1.05f, 0f);

        Vector3 armScale = arm.localScale;
        // Dividing by the arm's scale undoes it, so the hand ends up a round 0.17 in avatarRoot's
        // space: against the arm's (0.12, 0.34, 0.12) the local scale is about (1.42, 0.5, 1.42).
        // The 0.0001 floor keeps a zero arm scale from dividing by zero.
        hand.transform.localScale = new Vector3(
            0.17f / Mathf.Max(armScale.x, 0.0001f),
            0.17f / Mathf.Max(armScale.y, 0.0001f),
            0.17f / Mathf.Max(armScale.z, 0.0001f)
        );

        // Hands are not registered as parts; RegisterAllParts only walks avatarRoot's direct
        // children and the accessories.
        StripCollider(hand);
        ApplyMaterial(hand.GetComponent<Renderer>(), color, Color.black);
        return hand.transform;
    }

    /// <summary>
    /// Overload without a glow: black emission stays under ApplyMaterial's threshold, so no
    /// emission is enabled.
    /// </summary>
    private Transform CreateAccessory(
        string partName,
        PrimitiveType primitive,
        Vector3 localPosition,
        Vector3 localScale,
        Color color)
    {
        return CreateAccessory(partName, primitive, localPosition, localScale, color, Color.black);
    }

    /// <summary>
    /// Creates one primitive under the accessories container, creating that container first if
    /// needed, and registers it as a part.
    /// </summary>
    private Transform CreateAccessory(
        string partName,
        PrimitiveType primitive,
        Vector3 localPosition,
        Vector3 localScale,
        Color color,
        Color emission)
    {
        EnsureAccessoriesRoot();
        GameObject part = GameObject.CreatePrimitive(primitive);
        part.name = partName;
        part.transform.SetParent(accessoriesRoot, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        StripCollider(part);
        ApplyMaterial(part.GetComponent<Renderer>(), color, emission);
        RegisterPart(part.transform);
        return part.transform;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the collider still exists for the rest of
    /// the current frame.
    /// </summary>
    private void StripCollider(GameObject go)
    {
        Collider col = go.GetComponent<Collider>();
        if (col != null)
        {
            Destroy(col);
        }
    }

    /// <summary>
    /// Gives the renderer a new material of the default shader carrying the color, the current
    /// finish values and, when the emission color is not black, a glow. The color is written both
    /// as the main color and as _BaseColor so it shows under either the Standard or the URP Lit
    /// shader.
    /// </summary>
    private void ApplyMaterial(Renderer renderer, Color color, Color emission)
    {
        if (renderer == null)
        {
            return;
        }

        Material material = new Material(GetDefaultShader());
        material.color = color;
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        // _Smoothness is the URP name and _Glossiness the Standard name for the same setting;
        // whichever the shader has gets the value.
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", finishMetallic);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", finishSmoothness);
        }
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", finishSmoothness);
        }

        // Any emission channel above 0.001 turns emission on; black, the default, leaves it off.
        if (emission.maxColorComponent > 0.001f)
        {
            material.EnableKeyword("_EMISSION");
            // RealtimeEmissive lets the glow contribute to realtime global illumination.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", emission);
            }
        }

        // Assigning renderer.material gives this renderer its own material, which later
        // SetPartColor and ApplyFinish calls edit.
        renderer.material = material;
    }

    /// <summary>
    /// Finds or creates the "Accessories" child of avatarRoot and caches it. Needs avatarRoot to be
    /// set, which Build or SetTheme ensure before any accessory is made.
    /// </summary>
    private void EnsureAccessoriesRoot()
    {
        if (accessoriesRoot != null)
        {
            return;
        }

        Transform existing = avatarRoot.Find("Accessories");
        accessoriesRoot = existing != null ? existing : new GameObject("Accessories").transform;
        // Reparenting and zeroing the local pose also normalizes a container that already existed.
        accessoriesRoot.SetParent(avatarRoot, false);
        accessoriesRoot.localPosition = Vector3.zero;
        accessoriesRoot.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Replaces every accessory with the set for the given theme: first the face, then the theme's
    /// extras. Themes without a case, such as Runner, get only the face.
    /// </summary>
    private void RebuildAccessories(RunnerAvatarTheme avatarTheme)
    {
        EnsureAccessoriesRoot();
        // The children are removed from the end so the indices stay valid. Destroy is deferred
        // until the end of the frame, so the old children are still enumerable then. Each one's
        // own material goes with it.
        for (int i = accessoriesRoot.childCount - 1; i >= 0; i--)
        {
            Renderer accessoryRenderer = accessoriesRoot.GetChild(i).GetComponent<Renderer>();
            if (accessoryRenderer != null)
            {
                Destroy(accessoryRenderer.sharedMaterial);
            }
            Destroy(accessoriesRoot.GetChild(i).gameObject);
        }

        // El rostro (ojos/luces) se agrega salvo en los temas con cara propia.
        CreateFace(avatarTheme);

        // Shared colors for the cases below; accessories that need a theme-specific color pass it
        // inline.
        Color darkCloth = new Color(0.03f, 0.035f, 0.04f);
        Color wood = new Color(0.42f, 0.22f, 0.08f);
        Color gold = new Color(1f, 0.68f, 0.08f);
        Color red = new Color(0.82f, 0.06f, 0.04f);
        Color isoBlue = new Color(0.05f, 0.42f, 0.95f);

        switch (avatarTheme)
        {
            case RunnerAvatarTheme.Ninja:
                CreateAccessory("Ninja Headband", PrimitiveType.Cube, new Vector3(0f, 1.97f, 0.04f), new Vector3(0.62f, 0.09f, 0.52f), red);
                CreateAccessory("Ninja Tail", PrimitiveType.Cube, new Vector3(0.36f, 1.98f, -0.2f), new Vector3(0.42f, 0.08f, 0.08f), red);
                break;
            case RunnerAvatarTheme.Knight:
                CreateAccessory("Knight Helmet", PrimitiveType.Sphere, new Vector3(0f, 1.9f, 0f), new Vector3(0.54f, 0.48f, 0.54f), new Color(0.55f, 0.58f, 0.6f));
                CreateAccessory("Knight Plume", PrimitiveType.Cube, new Vector3(0f, 2.24f, 0f), new Vector3(0.14f, 0.38f, 0.16f), red);
                CreateAccessory("Knight Chest", PrimitiveType.Cube, new Vector3(0f, 1.29f, 0.2f), new Vector3(0.46f, 0.38f, 0.08f), gold);
                break;
            case RunnerAvatarTheme.Pirate:
                CreateAccessory("Pirate Hat", PrimitiveType.Cube, new Vector3(0f, 2.1f, 0f), new Vector3(0.72f, 0.18f, 0.48f), darkCloth);
                CreateAccessory("Pirate Brim", PrimitiveType.Cube, new Vector3(0f, 2.02f, 0.04f), new Vector3(0.96f, 0.08f, 0.56f), darkCloth);
                CreateAccessory("Pirate Beard", PrimitiveType.Cube, new Vector3(0f, 1.69f, 0.24f), new Vector3(0.36f, 0.2f, 0.05f), wood);
                break;
            case RunnerAvatarTheme.Astronaut:
                CreateAccessory("Astronaut Helmet", PrimitiveType.Sphere, new Vector3(0f, 1.89f, 0f), new Vector3(0.68f, 0.62f, 0.68f), Color.white);
                CreateAccessory("Astronaut Visor", PrimitiveType.Cube, new Vector3(0f, 1.88f, 0.34f), new Vector3(0.44f, 0.24f, 0.06f), new Color(0.02f, 0.15f, 0.24f), new Color(0.05f, 0.35f, 0.5f));
                CreateAccessory("Oxygen Pack", PrimitiveType.Cube, new Vector3(0f, 1.28f, -0.28f), new Vector3(0.44f, 0.58f, 0.18f), new Color(0.7f, 0.72f, 0.72f));
                break;
            case RunnerAvatarTheme.Cowboy:
                CreateAccessory("Cowboy Hat", PrimitiveType.Cube, new Vector3(0f, 2.12f, 0f), new Vector3(0.56f, 0.18f, 0.42f), wood);
                CreateAccessory("Cowboy Brim", PrimitiveType.Cube, new Vector3(0f, 2.02f, 0f), new Vector3(0.96f, 0.08f, 0.68f), wood);
                CreateAccessory("Cowboy Scarf", PrimitiveType.Cube, new Vector3(0f, 1.48f, 0.24f), new Vector3(0.42f, 0.12f, 0.06f), red);
                break;
            case RunnerAvatarTheme.Samurai:
                CreateAccessory("Samurai Helmet", PrimitiveType.Cube, new Vector3(0f, 2.08f, 0f), new Vector3(0.66f, 0.22f, 0.52f), red);
                CreateAccessory("Left Horn", PrimitiveType.Cube, new Vector3(-0.38f, 2.25f, 0f), new Vector3(0.1f, 0.42f, 0.1f), gold);
                CreateAccessory("Right Horn", PrimitiveType.Cube, new Vector3(0.38f, 2.25f, 0f), new Vector3(0.1f, 0.42f, 0.1f), gold);
                break;
            case RunnerAvatarTheme.Mummy:
                // Five wraps stacked 0.28 apart at y 0.72, 1.00, 1.28, 1.56 and 1.84.
                for (int i = 0; i < 5; i++)
                {
                    CreateAccessory($"Mummy Wrap {i}", PrimitiveType.Cube, new Vector3(0f, 0.72f + i * 0.28f, 0.25f), new Vector3(0.66f, 0.07f, 0.05f), new Color(0.82f, 0.79f, 0.68f));
                }
                break;
            case RunnerAvatarTheme.Skeleton:
                CreateAccessory("Rib Cage", PrimitiveType.Cube, new Vector3(0f, 1.27f, 0.24f), new Vector3(0.54f, 0.48f, 0.05f), Color.white);
                CreateAccessory("Skull Teeth", PrimitiveType.Cube, new Vector3(0f, 1.68f, 0.25f), new Vector3(0.3f, 0.06f, 0.05f), Color.white);
                break;
            case RunnerAvatarTheme.Panda:
                CreateAccessory("Left Panda Ear", PrimitiveType.Sphere, new Vector3(-0.26f, 2.17f, 0f), new Vector3(0.22f, 0.22f, 0.22f), darkCloth);
                CreateAccessory("Right Panda Ear", PrimitiveType.Sphere, new Vector3(0.26f, 2.17f, 0f), new Vector3(0.22f, 0.22f, 0.22f), darkCloth);
                CreateAccessory("Panda Belly", PrimitiveType.Sphere, new Vector3(0f, 1.11f, 0.22f), new Vector3(0.46f, 0.54f, 0.12f), Color.white);
                break;
            case RunnerAvatarTheme.Bear:
                CreateAccessory("Left Bear Ear", PrimitiveType.Sphere, new Vector3(-0.24f, 2.16f, 0f), new Vector3(0.24f, 0.24f, 0.24f), new Color(0.42f, 0.26f, 0.13f));
                CreateAccessory("Right Bear Ear", PrimitiveType.Sphere, new Vector3(0.24f, 2.16f, 0f), new Vector3(0.24f, 0.24f, 0.24f), new Color(0.42f, 0.26f, 0.13f));
                CreateAccessory("Bear Snout", PrimitiveType.Sphere, new Vector3(0f, 1.78f, 0.26f), new Vector3(0.24f, 0.18f, 0.16f), new Color(0.78f, 0.62f, 0.42f));
                CreateAccessory("Bear Belly", PrimitiveType.Sphere, new Vector3(0f, 1.11f, 0.22f), new Vector3(0.42f, 0.5f, 0.12f), new Color(0.78f, 0.62f, 0.42f));
                break;
            case RunnerAvatarTheme.Fox:
            case RunnerAvatarTheme.Cat:
                // Fox and Cat share the shapes and differ only in this fur color.
                Color furAccent = avatarTheme == RunnerAvatarTheme.Fox ? new Color(1f, 0.42f, 0.06f) : new Color(1f, 0.62f, 0.18f);
                CreateAccessory("Left Ear", PrimitiveType.Cube, new Vector3(-0.23f, 2.16f, 0f), new Vector3(0.18f, 0.34f, 0.12f), furAccent);
                CreateAccessory("Right Ear", PrimitiveType.Cube, new Vector3(0.23f, 2.16f, 0f), new Vector3(0.18f, 0.34f, 0.12f), furAccent);
                CreateAccessory("Tail", PrimitiveType.Cube, new Vector3(0f, 0.92f, -0.38f), new Vector3(0.22f, 0.22f, 0.64f), furAccent);
                break;
            case RunnerAvatarTheme.Penguin:
                CreateAccessory("Penguin Belly", PrimitiveType.Sphere, new Vector3(0f, 1.14f, 0.23f), new Vector3(0.46f, 0.62f, 0.12f), Color.white);
                CreateAccessory("Penguin Beak", PrimitiveType.Cube, new Vector3(0f, 1.83f, 0.33f), new Vector3(0.24f, 0.12f, 0.14f), new Color(1f, 0.55f, 0.02f));
                break;
            case RunnerAvatarTheme.Dino:
                // Four spikes up the back at y 1.25, 1.49, 1.73 and 1.97.
                for (int i = 0; i < 4; i++)
                {
                    CreateAccessory($"Dino Spike {i}", PrimitiveType.Cube, new Vector3(0f, 1.25f + i * 0.24f, -0.28f), new Vector3(0.16f, 0.24f, 0.12f), gold);
                }
                // The tail reads primaryColor at the moment it is built, so it matches the body
                // only when theme colors were set first.
                CreateAccessory("Dino Tail", PrimitiveType.Cube, new Vector3(0f, 0.78f, -0.42f), new Vector3(0.24f, 0.22f, 0.68f), primaryColor);
                break;
            case RunnerAvatarTheme.Chicken:
                CreateAccessory("Chicken Comb", PrimitiveType.Cube, new Vector3(0f, 2.2f, 0f), new Vector3(0.2f, 0.3f, 0.14f), red);
                CreateAccessory("Chicken Beak", PrimitiveType.Cube, new Vector3(0f, 1.83f, 0.32f), new Vector3(0.24f, 0.12f, 0.12f), gold);
                break;
            case RunnerAvatarTheme.Bunny:
                CreateAccessory("Left Bunny Ear", PrimitiveType.Cube, new Vector3(-0.18f, 2.27f, 0f), new Vector3(0.16f, 0.62f, 0.12f), Color.white);
                CreateAccessory("Right Bunny Ear", PrimitiveType.Cube, new Vector3(0.18f, 2.27f, 0f), new Vector3(0.16f, 0.62f, 0.12f), Color.white);
                CreateAccessory("Bunny Belly", PrimitiveType.Sphere, new Vector3(0f, 1.1f, 0.22f), new Vector3(0.38f, 0.48f, 0.12f), new Color(1f, 0.58f, 0.72f));
                break;
            case RunnerAvatarTheme.Football:
                CreateAccessory("Football Helmet", PrimitiveType.Sphere, new Vector3(0f, 1.9f, 0f), new Vector3(0.58f, 0.52f, 0.58f), isoBlue);
                CreateAccessory("Football Number", PrimitiveType.Cube, new Vector3(0f, 1.3f, 0.24f), new Vector3(0.28f, 0.32f, 0.05f), Color.white);
                break;
            case RunnerAvatarTheme.Soccer:
                CreateAccessory("Soccer Shirt Stripe", PrimitiveType.Cube, new Vector3(0f, 1.3f, 0.24f), new Vector3(0.12f, 0.72f, 0.05f), gold);
                break;
            case RunnerAvatarTheme.Basketball:
                CreateAccessory("Basket Headband", PrimitiveType.Cube, new Vector3(0f, 1.98f, 0.04f), new Vector3(0.62f, 0.08f, 0.52f), Color.white);
                CreateAccessory("Basket Number", PrimitiveType.Cube, new Vector3(0f, 1.3f, 0.24f), new Vector3(0.24f, 0.32f, 0.05f), red);
                break;
            case RunnerAvatarTheme.Banana:
                CreateAccessory("Banana Top", PrimitiveType.Cube, new Vector3(0f, 2.25f, 0f), new Vector3(0.18f, 0.28f, 0.18f), wood);
                CreateAccessory("Banana Peel", PrimitiveType.Cube, new Vector3(0f, 1.48f, -0.24f), new Vector3(0.42f, 1.2f, 0.12f), gold);
                break;
            case RunnerAvatarTheme.Fries:
                for (int i = 0; i < 4; i++)
                {
                    CreateAccessory($"Fry {i}", PrimitiveType.Cube, new Vector3(-0.24f + i * 0.16f, 2.25f, 0f), new Vector3(0.1f, 0.62f, 0.1f), gold);
                }
                break;
            case RunnerAvatarTheme.Burger:
                CreateAccessory("Burger Top", PrimitiveType.Sphere, new Vector3(0f, 2.08f, 0f), new Vector3(0.7f, 0.28f, 0.58f), new Color(0.82f, 0.47f, 0.16f));
                CreateAccessory("Burger Cheese", PrimitiveType.Cube, new Vector3(0f, 1.98f, 0f), new Vector3(0.76f, 0.08f, 0.5f), gold);
                break;
            case RunnerAvatarTheme.Cactus:
                // Like the dino tail, the cactus arms take primaryColor as it is when they are
                // built.
                CreateAccessory("Left Cactus Arm", PrimitiveType.Cube, new Vector3(-0.5f, 1.35f, 0f), new Vector3(0.18f, 0.48f, 0.18f), primaryColor);
                CreateAccessory("Right Cactus Arm", PrimitiveType.Cube, new Vector3(0.5f, 1.35f, 0f), new Vector3(0.18f, 0.48f, 0.18f), primaryColor);
                CreateAccessory("Cactus Flower", PrimitiveType.Sphere, new Vector3(-0.1f, 2.15f, 0f), new Vector3(0.16f, 0.16f, 0.16f), new Color(1f, 0.12f, 0.42f));
                break;
            case RunnerAvatarTheme.Wizard:
                CreateAccessory("Wizard Hat", PrimitiveType.Cube, new Vector3(0f, 2.2f, 0f), new Vector3(0.46f, 0.7f, 0.46f), new Color(0.48f, 0.12f, 0.82f));
                CreateAccessory("Wizard Belt", PrimitiveType.Cube, new Vector3(0f, 1.1f, 0.24f), new Vector3(0.62f, 0.1f, 0.05f), gold);
                break;
            case RunnerAvatarTheme.Alien:
                // Alien has a custom face, so CreateFace adds no eyes; these two dark spheres are
                // its only eyes.
                CreateAccessory("Alien Eye L", PrimitiveType.Sphere, new Vector3(-0.14f, 1.9f, 0.26f), new Vector3(0.12f, 0.18f, 0.06f), darkCloth);
                CreateAccessory("Alien Eye R", PrimitiveType.Sphere, new Vector3(0.14f, 1.9f, 0.26f), new Vector3(0.12f, 0.18f, 0.06f), darkCloth);
                break;
            case RunnerAvatarTheme.Robot:
                CreateAccessory("Robot Antenna", PrimitiveType.Cube, new Vector3(0f, 2.24f, 0f), new Vector3(0.05f, 0.32f, 0.05f), new Color(0.7f, 0.72f, 0.75f));
                // Passing the same color as emission makes the tip glow.
                CreateAccessory("Robot Antenna Tip", PrimitiveType.Sphere, new Vector3(0f, 2.44f, 0f), new Vector3(0.12f, 0.12f, 0.12f), new Color(1f, 0.2f, 0.15f), new Color(1f, 0.2f, 0.15f));
                CreateAccessory("Robot Ear L", PrimitiveType.Cube, new Vector3(-0.27f, 1.86f, 0f), new Vector3(0.08f, 0.16f, 0.16f), new Color(0.5f, 0.52f, 0.55f));
                CreateAccessory("Robot Ear R", PrimitiveType.Cube, new Vector3(0.27f, 1.86f, 0f), new Vector3(0.08f, 0.16f, 0.16f), new Color(0.5f, 0.52f, 0.55f));
                CreateAccessory("Robot Chest", PrimitiveType.Cube, new Vector3(0f, 1.28f, 0.22f), new Vector3(0.32f, 0.26f, 0.05f), new Color(0.2f, 0.85f, 0.95f), new Color(0.1f, 0.55f, 0.65f));
                break;
            case RunnerAvatarTheme.Gold:
                CreateAccessory("Gold Shine", PrimitiveType.Cube, new Vector3(0.24f, 2.05f, 0.26f), new Vector3(0.08f, 0.24f, 0.04f), Color.white, new Color(0.6f, 0.5f, 0.2f));
                break;
            case RunnerAvatarTheme.Ice:
                CreateAccessory("Ice Crown", PrimitiveType.Cube, new Vector3(0f, 2.17f, 0f), new Vector3(0.56f, 0.18f, 0.36f), new Color(0.72f, 0.95f, 1f), new Color(0.3f, 0.5f, 0.6f));
                break;
            case RunnerAvatarTheme.Neon:
                CreateAccessory("Neon Ring", PrimitiveType.Cube, new Vector3(0f, 1.98f, 0f), new Vector3(0.72f, 0.08f, 0.58f), new Color(0.98f, 0.12f, 1f), new Color(0.98f, 0.12f, 1f));
                CreateAccessory("Neon Chest", PrimitiveType.Cube, new Vector3(0f, 1.28f, 0.24f), new Vector3(0.5f, 0.08f, 0.05f), new Color(0.05f, 0.95f, 1f), new Color(0.05f, 0.95f, 1f));
                break;
        }
    }

    /// <summary>
    /// Adds eyes in one of two styles, chosen by HasGlowEyes.
    /// </summary>
    private void CreateFace(RunnerAvatarTheme avatarTheme)
    {
        // Los temas que traen cara propia (Astronauta/Football/Knight/Alien) no reciben ojos.
        if (HasCustomFace(avatarTheme))
        {
            return;
        }

        if (HasGlowEyes(avatarTheme))
        {
            Color eyeColor = GlowEyeColor(avatarTheme);
            // Glow style: a dark band across the face with two spheres whose color is also their
            // emission color.
            CreateAccessory("Visor", PrimitiveType.Cube, new Vector3(0f, 1.87f, 0.235f), new Vector3(0.40f, 0.17f, 0.05f), new Color(0.04f, 0.05f, 0.07f));
            CreateAccessory("Eye Glow L", PrimitiveType.Sphere, new Vector3(-0.12f, 1.89f, 0.27f), new Vector3(0.11f, 0.12f, 0.06f), eyeColor, eyeColor);
            CreateAccessory("Eye Glow R", PrimitiveType.Sphere, new Vector3(0.12f, 1.89f, 0.27f), new Vector3(0.11f, 0.12f, 0.06f), eyeColor, eyeColor);
        }
        else
        {
            Color eyeWhite = new Color(0.98f, 0.98f, 1f);
            Color eyePupil = new Color(0.06f, 0.05f, 0.08f);
            // Plain style: white spheres with smaller dark pupils set further forward, z 0.275
            // against 0.20, so the pupils show in front.
            CreateAccessory("Eye White L", PrimitiveType.Sphere, new Vector3(-0.115f, 1.92f, 0.20f), new Vector3(0.16f, 0.19f, 0.12f), eyeWhite);
            CreateAccessory("Eye White R", PrimitiveType.Sphere, new Vector3(0.115f, 1.92f, 0.20f), new Vector3(0.16f, 0.19f, 0.12f), eyeWhite);
            CreateAccessory("Pupil L", PrimitiveType.Sphere, new Vector3(-0.115f, 1.91f, 0.275f), new Vector3(0.08f, 0.10f, 0.06f), eyePupil);
            CreateAccessory("Pupil R", PrimitiveType.Sphere, new Vector3(0.115f, 1.91f, 0.275f), new Vector3(0.08f, 0.10f, 0.06f), eyePupil);
        }
    }

    // Temas que traen su propia cara: no se les dibuja ojos.
    private bool HasCustomFace(RunnerAvatarTheme avatarTheme)
    {
        return avatarTheme == RunnerAvatarTheme.Astronaut
            || avatarTheme == RunnerAvatarTheme.Football
            || avatarTheme == RunnerAvatarTheme.Knight
            || avatarTheme == RunnerAvatarTheme.Alien;
    }

    /// <summary>
    /// Themes whose eyes are drawn glowing; all others except the custom-face ones get white eyes
    /// with pupils.
    /// </summary>
    private bool HasGlowEyes(RunnerAvatarTheme avatarTheme)
    {
        return avatarTheme == RunnerAvatarTheme.Runner
            || avatarTheme == RunnerAvatarTheme.Robot
            || avatarTheme == RunnerAvatarTheme.Neon
            || avatarTheme == RunnerAvatarTheme.Skeleton
            || avatarTheme == RunnerAvatarTheme.Ice
            || avatarTheme == RunnerAvatarTheme.Gold;
    }

    /// <summary>
    /// Glow color per theme; Runner and Robot take the default.
    /// </summary>
    private Color GlowEyeColor(RunnerAvatarTheme avatarTheme)
    {
        switch (avatarTheme)
        {
            case RunnerAvatarTheme.Neon:
                return new Color(0.20f, 1.00f, 1.00f);
            case RunnerAvatarTheme.Skeleton:
                return new Color(1.00f, 0.25f, 0.12f);
            case RunnerAvatarTheme.Gold:
                return new Color(1.00f, 0.85f, 0.35f);
            case RunnerAvatarTheme.Ice:
                return new Color(0.75f, 0.95f, 1.00f);
            default:
                return new Color(0.25f, 0.95f, 1.00f);
        }
    }

    /// <summary>
    /// Sets primaryColor, accentColor and the material finish for a theme, overwriting colors given
    /// earlier by SetColors or the Inspector. Themes without a case, Runner among them, fall to the
    /// default pair.
    /// </summary>
    private void ConfigureThemeColors(RunnerAvatarTheme avatarTheme)
    {
        // Metálicos que se ven brillantes (el Lit normal por defecto es mate).
        finishMetallic = 0f;
        // Finish is reset to matte before the switch so a metallic theme's values do not carry
        // into the next theme.
        finishSmoothness = 0.35f;

        switch (avatarTheme)
        {
            case RunnerAvatarTheme.Ninja:
                primaryColor = new Color(0.05f, 0.06f, 0.07f);
                accentColor = new Color(0.96f, 0.68f, 0.42f);
                break;
            case RunnerAvatarTheme.Knight:
                primaryColor = new Color(0.42f, 0.45f, 0.48f);
                accentColor = new Color(0.82f, 0.65f, 0.26f);
                finishMetallic = 0.60f;
                finishSmoothness = 0.55f;
                break;
            case RunnerAvatarTheme.Pirate:
                primaryColor = new Color(0.56f, 0.28f, 0.12f);
                accentColor = new Color(0.96f, 0.7f, 0.42f);
                break;
            case RunnerAvatarTheme.Astronaut:
                primaryColor = Color.white;
                accentColor = new Color(0.72f, 0.78f, 0.82f);
                break;
            case RunnerAvatarTheme.Cowboy:
                primaryColor = new Color(0.75f, 0.42f, 0.13f);
                accentColor = new Color(0.96f, 0.68f, 0.42f);
                break;
            case RunnerAvatarTheme.Samurai:
                primaryColor = new Color(0.64f, 0.08f, 0.06f);
                accentColor = new Color(0.18f, 0.08f, 0.05f);
                break;
            case RunnerAvatarTheme.Mummy:
                primaryColor = new Color(0.78f, 0.74f, 0.62f);
                accentColor = new Color(0.88f, 0.84f, 0.72f);
                break;
            case RunnerAvatarTheme.Skeleton:
                primaryColor = new Color(0.05f, 0.05f, 0.05f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Panda:
                primaryColor = Color.black;
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Bear:
                primaryColor = new Color(0.5f, 0.32f, 0.16f);
                accentColor = new Color(0.7f, 0.5f, 0.3f);
                break;
            case RunnerAvatarTheme.Fox:
                primaryColor = new Color(1.0f, 0.42f, 0.06f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Penguin:
                primaryColor = new Color(0.08f, 0.1f, 0.12f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Dino:
                primaryColor = new Color(0.18f, 0.78f, 0.16f);
                accentColor = new Color(0.8f, 0.94f, 0.22f);
                break;
            case RunnerAvatarTheme.Chicken:
                primaryColor = Color.white;
                accentColor = new Color(1.0f, 0.72f, 0.12f);
                break;
            case RunnerAvatarTheme.Cat:
                primaryColor = new Color(1.0f, 0.62f, 0.18f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Bunny:
                primaryColor = Color.white;
                accentColor = new Color(1.0f, 0.62f, 0.76f);
                break;
            case RunnerAvatarTheme.Football:
                primaryColor = new Color(0.05f, 0.28f, 0.86f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Soccer:
                primaryColor = new Color(0.98f, 0.85f, 0.08f);
                accentColor = new Color(0.12f, 0.56f, 0.16f);
                break;
            case RunnerAvatarTheme.Basketball:
                primaryColor = new Color(0.72f, 0.08f, 0.06f);
                accentColor = Color.white;
                break;
            case RunnerAvatarTheme.Banana:
            // Banana and Fries share one color pair.
            case RunnerAvatarTheme.Fries:
                primaryColor = new Color(1.0f, 0.82f, 0.08f);
                accentColor = new Color(0.24f, 0.17f, 0.08f);
                break;
            case RunnerAvatarTheme.Burger:
                primaryColor = new Color(0.58f, 0.28f, 0.1f);
                accentColor = new Color(0.96f, 0.76f, 0.34f);
                break;
            case RunnerAvatarTheme.Cactus:
                primaryColor = new Color(0.15f, 0.62f, 0.24f);
                accentColor = new Color(0.85f, 1.0f, 0.44f);
                break;
            case RunnerAvatarTheme.Wizard:
                primaryColor = new Color(0.45f, 0.1f, 0.78f);
                accentColor = new Color(1.0f, 0.78f, 0.18f);
                break;
            case RunnerAvatarTheme.Alien:
                primaryColor = new Color(0.22f, 0.82f, 0.16f);
                accentColor = new Color(0.14f, 0.42f, 0.1f);
                break;
            case RunnerAvatarTheme.Robot:
                primaryColor = new Color(0.62f, 0.66f, 0.7f);
                accentColor = new Color(0.8f, 0.82f, 0.85f);
                finishMetallic = 0.85f;
                finishSmoothness = 0.6f;
                break;
            case RunnerAvatarTheme.Gold:
                primaryColor = new Color(1f, 0.68f, 0.08f);
                accentColor = new Color(1f, 0.9f, 0.44f);
                finishMetallic = 0.95f;
                finishSmoothness = 0.85f;
                break;
            case RunnerAvatarTheme.Ice:
                primaryColor = new Color(0.4f, 0.86f, 1f);
                accentColor = new Color(0.82f, 0.96f, 1f);
                finishMetallic = 0.1f;
                finishSmoothness = 0.92f;
                break;
            case RunnerAvatarTheme.Neon:
                primaryColor = new Color(0.03f, 0.04f, 0.08f);
                accentColor = new Color(0.05f, 0.95f, 1f);
                finishMetallic = 0.2f;
                finishSmoothness = 0.7f;
                break;
            default:
                primaryColor = new Color(0.86f, 0.86f, 0.82f);
                accentColor = new Color(0.18f, 0.23f, 0.28f);
                break;
        }
    }

    /// <summary>
    /// Adds a part once and records its current local pose as its base; null and duplicates are
    /// ignored, so an earlier base pose is not overwritten here.
    /// </summary>
    private void RegisterPart(Transform part)
    {
        if (part == null || parts.Contains(part))
        {
            return;
        }

        parts.Add(part);
        basePositions[part] = part.localPosition;
        baseRotations[part] = part.localRotation;
    }

    /// <summary>
    /// Rebuilds the part list from the hierarchy: direct children of avatarRoot, except that the
    /// accessories container is replaced by its own children. Hands, being grandchildren under the
    /// arms, are not included.
    /// </summary>
    private void RegisterAllParts()
    {
        parts.Clear();
        basePositions.Clear();
        baseRotations.Clear();

        if (avatarRoot == null)
        {
            return;
        }

        foreach (Transform child in avatarRoot)
        {
            // The name check also catches a container whose field has not been cached yet, such as
            // one in an adopted figure.
            if (child == accessoriesRoot || child.name == "Accessories")
            {
                foreach (Transform accessory in child)
                {
                    RegisterPart(accessory);
                }
                continue;
            }

            RegisterPart(child);
        }
    }

    /// <summary>
    /// Returns the URP Lit shader, falling back to Standard and then to Sprites/Default when the
    /// project lacks them.
    /// </summary>
    private Shader GetDefaultShader()
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }
        return shader;
    }

    /// <summary>
    /// Restores the part fields of an adopted figure by looking up the names Build gives its parts;
    /// a missing name leaves that field null.
    /// </summary>
    private void CacheParts()
    {
        body = avatarRoot.Find("Body");
        head = avatarRoot.Find("Head");
        leftArm = avatarRoot.Find("Left Arm");
        rightArm = avatarRoot.Find("Right Arm");
        leftLeg = avatarRoot.Find("Left Leg");
        rightLeg = avatarRoot.Find("Right Leg");
        leftHand = leftArm != null ? leftArm.Find("Left Hand") : null;
        rightHand = rightArm != null ? rightArm.Find("Right Hand") : null;

        if (body != null) bodyBasePosition = body.localPosition;
        if (head != null) headBasePosition = head.localPosition;
    }

    /// <summary>
    /// Paints body and legs with primaryColor and head, arms and hands with accentColor; feet and
    /// accessories are left alone.
    /// </summary>
    private void ApplyColors()
    {
        SetPartColor(body, primaryColor);
        SetPartColor(leftLeg, primaryColor);
        SetPartColor(rightLeg, primaryColor);
        SetPartColor(head, accentColor);
        SetPartColor(leftArm, accentColor);
        SetPartColor(rightArm, accentColor);
        SetPartColor(leftHand, accentColor);
        SetPartColor(rightHand, accentColor);
    }

    /// <summary>
    /// Sets a part's color on its renderer's material, both as main color and as _BaseColor; a null
    /// part or one without a renderer is skipped.
    /// </summary>
    private void SetPartColor(Transform part, Color color)
    {
        if (part == null)
        {
            return;
        }

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.material.color = color;
            if (renderer.material.HasProperty("_BaseColor"))
            {
                renderer.material.SetColor("_BaseColor", color);
            }
        }
    }

    /// <summary>
    /// Covers every registered part plus the two hands, which are not in the list.
    /// </summary>
    private void ApplyFinishToAll()
    {
        for (int i = 0; i < parts.Count; i++)
        {
            ApplyFinish(parts[i]);
        }
        ApplyFinish(leftHand);
        ApplyFinish(rightHand);
    }

    /// <summary>
    /// Writes the current finish values into a part's material, setting only the properties its
    /// shader has.
    /// </summary>
    private void ApplyFinish(Transform part)
    {
        if (part == null)
        {
            return;
        }
        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer == null)
        {
            return;
        }
        Material material = renderer.material;
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", finishMetallic);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", finishSmoothness);
        }
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", finishSmoothness);
        }
    }

    /// <summary>
    /// Per-frame pose for the capsule figure: limb swing and bob, or the scatter after Disassemble.
    /// </summary>
    private void Animate()
    {
        if (modelMode)
        {
            return;   // las piernas las anima el clip legacy del modelo real
        }
        if (leftArm == null || rightArm == null || leftLeg == null || rightLeg == null)
        {
            return;
        }

        if (isDisassembled)
        {
            AnimateDisassembled();
            return;
        }

        // Idle keeps ticking at 45% of runSpeed: with runSpeed 10 the phase advances 10 rad/s
        // running and 4.5 rad/s idle.
        float speed = isRunning ? runSpeed : runSpeed * 0.45f;
        runTimer += Time.deltaTime * speed;

        // Running swings up to ±limbSwing degrees, 28 by default; idle sways only ±4.
        float swing = isRunning ? Mathf.Sin(runTimer) * limbSwing : Mathf.Sin(runTimer) * 4f;
        // Running bob uses |sin|, so the body only rises, peaking at 0.045 twice per swing cycle;
        // idle bob is a plain sine of ±0.015 around the base height.
        float bob = isRunning ? Mathf.Abs(Mathf.Sin(runTimer)) * 0.045f : Mathf.Sin(runTimer) * 0.015f;

        // Arms and legs mirror each other, and each arm moves opposite its same-side leg; the
        // rotations are absolute and replace any base rotation of the limb.
        leftArm.localRotation = Quaternion.Euler(swing, 0f, 0f);
        rightArm.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        leftLeg.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        rightLeg.localRotation = Quaternion.Euler(swing, 0f, 0f);

        if (body != null)
        {
            body.localPosition = bodyBasePosition + Vector3.up * bob;
        }
        if (head != null)
        {
            head.localPosition = headBasePosition + Vector3.up * bob;
        }
    }

    /// <summary>
    /// Loads and shows a model for the theme from Resources, returning false when models are turned
    /// off or no prefab exists. A model already built for the same theme is kept as it is.
    /// </summary>
    private bool TrySetupModel(RunnerAvatarTheme avatarTheme)
    {
        if (!useRealModelIfAvailable)
        {
            return false;
        }

        if (modelMode && builtModelTheme == avatarTheme && modelInstance != null)
        {
            return true;
        }

        // The "<Theme>_Walk" prefab is preferred over "<Theme>"; the path that worked is passed on
        // so the clip is searched there first.
        string preferred = "Avatars/" + avatarTheme.ToString() + "_Walk";
        GameObject prefab = Resources.Load<GameObject>(preferred);
        string resourcePath;
        if (prefab != null)
        {
            resourcePath = preferred;
        }
        else
        {
            prefab = Resources.Load<GameObject>("Avatars/" + avatarTheme.ToString());
            resourcePath = "Avatars/" + avatarTheme.ToString();
        }

        if (prefab == null)
        {
            return false;
        }

        // The previous model and its materials go before the new one is made; the capsule figure
        // is hidden but kept for a later switch back.
        TeardownModel();

        if (avatarRoot != null)
        {
            avatarRoot.gameObject.SetActive(false);
        }

        // Parented to this transform, beside avatarRoot rather than inside it, so hiding the
        // capsules does not hide the model.
        modelInstance = Instantiate(prefab, transform);
        modelInstance.name = "Model Avatar";
        modelInstance.transform.localPosition = Vector3.zero;
        modelInstance.transform.localRotation = Quaternion.Euler(0f, modelYRotation, 0f);
        modelInstance.transform.localScale = Vector3.one * modelScale;

        // Materials are replaced before the animation is set up, and modelMode is set last, once
        // the instance is complete.
        FixModelMaterials(modelInstance, avatarTheme);
        SetupModelAnimation(avatarTheme, resourcePath);

        modelMode = true;
        builtModelTheme = avatarTheme;
        return true;
    }

    /// <summary>
    /// Plays the theme's walk clip through a legacy Animation component on the model root, trying
    /// the loaded path first and then the "_Walk" and plain theme paths. Without any clip the model
    /// stays in its imported pose.
    /// </summary>
    private void SetupModelAnimation(RunnerAvatarTheme avatarTheme, string clipResource)
    {
        Animator animator = modelInstance.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            animator.enabled = false;   // no usamos el Animator (evita el error del Humanoid legacy)
        }

        AnimationClip clip = FindClipInResource(clipResource);
        if (clip == null)
        {
            clip = FindClipInResource("Avatars/" + avatarTheme.ToString() + "_Walk");
        }
        if (clip == null)
        {
            clip = FindClipInResource("Avatars/" + avatarTheme.ToString());
        }

        if (clip == null)
        {
            Debug.LogWarning($"[Avatar] No encontré clip de animación para '{avatarTheme}'. Se queda en pose base.");
            return;
        }

        modelClipLength = clip.length;

        try
        {
            // The legacy Animation component only plays clips flagged legacy, so the flag is set
            // before the clip is added.
            clip.legacy = true;

            modelLegacyAnim = modelInstance.GetComponent<Animation>();
            if (modelLegacyAnim == null)
            {
                modelLegacyAnim = modelInstance.AddComponent<Animation>();
            }
            // Added under the name "walk", which SetRunning, Disassemble and ResetAvatar use to
            // reach its state.
            modelLegacyAnim.AddClip(clip, "walk");
            modelLegacyAnim.wrapMode = WrapMode.Loop;
            modelLegacyAnim.Play("walk");

            // idle al arrancar; SetRunning y ResetAvatar ajustan la velocidad
            if (modelLegacyAnim["walk"] != null)
            {
                modelLegacyAnim["walk"].speed = idleClipSpeed;
            }
        }
        catch (System.Exception ex)
        {
            // Any exception is logged instead of stopping the theme switch.
            Debug.LogError("[Avatar] No pude reproducir la animación legacy: " + ex);
        }
    }

    /// <summary>
    /// Returns the first animation clip among the assets loaded at the path, skipping clips whose
    /// names start with "__preview"; null when there is none.
    /// </summary>
    private AnimationClip FindClipInResource(string resourcePath)
    {
        Object[] objects = Resources.LoadAll(resourcePath);
        if (objects == null)
        {
            return null;
        }

        foreach (Object obj in objects)
        {
            AnimationClip clip = obj as AnimationClip;
            if (clip != null && !clip.name.StartsWith("__preview"))
            {
                return clip;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces every material slot of every renderer in the model, inactive ones included, with a
    /// new lit material carrying one base texture. The texture comes from "&lt;Theme&gt;_BaseColor"
    /// in Resources, or else from the first imported material with a _BaseMap or main texture.
    /// </summary>
    private void FixModelMaterials(GameObject root, RunnerAvatarTheme avatarTheme)
    {
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        if (lit == null)
        {
            lit = Shader.Find("Standard");
        }
        if (lit == null)
        {
            // Without either lit shader the imported materials are left as they are.
            return;
        }

        Texture baseTex = Resources.Load<Texture2D>("Avatars/" + avatarTheme.ToString() + "_BaseColor");

        if (baseTex == null)
        {
            Renderer[] modelRenderers = root.GetComponentsInChildren<Renderer>(true);
            for (int m = 0; m < modelRenderers.Length; m++)
            {
                Material src = modelRenderers[m].sharedMaterial;
                if (src == null)
                {
                    continue;
                }

                // Renderers are searched in order and the first texture found ends the search;
                // _BaseMap is checked before mainTexture on each.
                if (src.HasProperty("_BaseMap") && src.GetTexture("_BaseMap") != null)
                {
                    baseTex = src.GetTexture("_BaseMap");
                    break;
                }
                if (src.mainTexture != null)
                {
                    baseTex = src.mainTexture;
                    break;
                }
            }
        }

        if (baseTex == null)
        {
            Debug.LogWarning($"[Avatar] No encontré textura base 'Avatars/{avatarTheme}_BaseColor'. El modelo se verá blanco.");
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            Material[] oldMats = renderer.sharedMaterials;
            Material[] newMats = new Material[oldMats.Length];
            for (int i = 0; i < oldMats.Length; i++)
            {
                // Material totalmente NUEVO y limpio, sin copiar propiedades del original.
                Material mat = new Material(lit);
                if (baseTex != null)
                {
                    if (mat.HasProperty("_BaseMap"))
                    {
                        mat.SetTexture("_BaseMap", baseTex);
                    }
                    // Set as both _BaseMap and mainTexture so either shader shows it; every slot
                    // gets the same texture.
                    mat.mainTexture = baseTex;
                }

                newMats[i] = mat;
                // Tracked so TeardownModel can destroy these materials with the model.
                modelMaterials.Add(mat);
            }

            // sharedMaterials is assigned as a whole array, since editing entries of the array it
            // returns would not change the renderer.
            renderer.sharedMaterials = newMats;
        }
    }

    /// <summary>
    /// Destroys the current model and the materials made for it and clears the references;
    /// modelMode and the capsule root's visibility are left to the caller.
    /// </summary>
    private void TeardownModel()
    {
        if (modelInstance != null)
        {
            Destroy(modelInstance);
        }
        // The materials FixModelMaterials made for this model go with it.
        foreach (Material material in modelMaterials)
        {
            Destroy(material);
        }
        modelMaterials.Clear();
        modelInstance = null;
        modelLegacyAnim = null;
    }

    /// <summary>
    /// Eases every part from its base pose to its scatter target over 0.38 s.
    /// </summary>
    private void AnimateDisassembled()
    {
        disassembleTimer += Time.deltaTime;
        float progress = Mathf.Clamp01(disassembleTimer / 0.38f);
        // Ease-out: at 0.19 s linear progress is 0.5 and eased 0.75, so the parts cover most of
        // the way early and settle on the target once 0.38 s have passed.
        progress = 1f - (1f - progress) * (1f - progress);

        foreach (Transform part in parts)
        {
            if (part == null)
            {
                continue;
            }

            // A part moves only when all four poses exist, so parts registered after the scatter
            // was drawn stay put.
            if (!basePositions.TryGetValue(part, out Vector3 basePosition) ||
                !baseRotations.TryGetValue(part, out Quaternion baseRotation) ||
                !disassembledPositions.TryGetValue(part, out Vector3 disassembledPosition) ||
                !disassembledRotations.TryGetValue(part, out Quaternion disassembledRotation))
            {
                continue;
            }

            // Interpolating from the base pose rather than the current one means a mid-swing limb
            // starts its flight from its rest pose.
            part.localPosition = Vector3.Lerp(basePosition, disassembledPosition, progress);
            part.localRotation = Quaternion.Slerp(baseRotation, disassembledRotation, progress);
        }
    }
}
