/*
 * Builds a complete competition arena at runtime out of Unity primitive cubes, spheres and
 * cylinders, plus text meshes and point lights, stretched along z by the configured track length.
 * Build clears the previous arena and its materials, creates a fresh root under this object, and
 * then calls the section helpers in turn. Every helper places its objects through the shared
 * CreateCube, CreateSphere, CreateCylinder and CreateText methods, which all parent to the root
 * field. CreateMaterial records every material it makes so that the next clear can destroy it. The
 * track runs from the start line at z 0 to the finish at z = trackLength and is 18 units wide,
 * centred on x 0. Sweepers and rollers get a spin component, and sweepers, rollers and slalom
 * pillars are tagged as hazards.
 */
using UnityEngine;

public class GameEnvironmentBuilder : MonoBehaviour
{
    public GameConfig config;
    public bool rebuildOnStart = true;

    /// <summary>
    /// Parent of every generated object. Build assigns it before any helper runs, and the helpers
    /// parent to it, so they can only be used after Build has set it.
    /// </summary>
    Transform root;
    /// <summary>
    /// Holds every material CreateMaterial makes during a build, so that ClearPreviousEnvironment
    /// can destroy them when the arena is rebuilt.
    /// </summary>
    readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();

    void Start()
    {
        if (!rebuildOnStart) return;
        // An inspector-assigned config wins. The manager's config is used only when none was
        // assigned and a GameManager instance exists; otherwise Build sees null and does nothing.
        if (config == null && GameManager.Instance != null) config = GameManager.Instance.config;
        Build();
    }

    public void Build()
    {
        // This return comes before the clear, so a missing config leaves any earlier arena and its
        // materials in place.
        if (config == null) return;

        // Destroy is deferred to the end of the frame, so the old arena still exists while the new
        // one is built. Both share the name "Generated Arena", so every child of that name is
        // cleared.
        ClearPreviousEnvironment();
        root = new GameObject("Generated Arena").transform;
        // Passing false keeps the root at the builder's local origin, so the root's world pose
        // matches the builder's.
        root.SetParent(transform, false);

        float length = config.trackLength;
        float width = 18f;
        // With a trackLength of 60, center is 30, so the floor and side walls below are centred
        // halfway between the start line (z 0) and the finish line (z 60).
        float center = length * 0.5f;

        Material concrete = CreateMaterial("Arena Floor", new Color(0.74f, 0.69f, 0.66f));
        Material wallMat = CreateMaterial("Warm Concrete", new Color(0.54f, 0.50f, 0.47f));
        Material startMat = CreateMaterial("Start Line", new Color(0.15f, 0.18f, 0.22f));
        Material finishMat = CreateMaterial("Finish Zone", new Color(0.88f, 0.10f, 0.08f));
        Material railMat = CreateMaterial("Guard Rail", new Color(0.05f, 0.06f, 0.07f));
        Material figureMat = CreateMaterial("Goal Figure", new Color(0.95f, 0.72f, 0.28f));
        Material figureHeadMat = CreateMaterial("Goal Figure Head", new Color(0.95f, 0.78f, 0.62f));
        Material darkArenaMat = CreateMaterial("Arena Dark", new Color(0.09f, 0.10f, 0.12f));
        Material screenMat = CreateMaterial("Tournament Screen", new Color(0.02f, 0.16f, 0.22f));
        Material redBannerMat = CreateMaterial("Red Banner", new Color(0.78f, 0.04f, 0.05f));
        Material goldBannerMat = CreateMaterial("Gold Banner", new Color(1f, 0.68f, 0.08f));
        Material cyanMat = CreateMaterial("Cyan Light", new Color(0.05f, 0.75f, 1f));
        Material blueCourseMat = CreateMaterial("Course Blue", new Color(0.05f, 0.45f, 0.95f));
        Material yellowCourseMat = CreateMaterial("Course Yellow", new Color(1f, 0.72f, 0.08f));
        Material obstacleRedMat = CreateMaterial("Obstacle Red", new Color(0.84f, 0.08f, 0.06f));
        Material hazardMat = CreateMaterial("Hazard Zone", new Color(1f, 0.18f, 0.06f));
        Material whiteMat = CreateMaterial("Course White", new Color(0.92f, 0.95f, 0.95f));

        // The floor is length + 8 deep around center, so it always spans z -4 to length + 4, which
        // is 64 for length 60. Its top is at y 0 because it is 0.08 thick and centred at -0.04.
        CreateCube("Arena Floor", new Vector3(0f, -0.04f, center), new Vector3(width, 0.08f, length + 8f), concrete);
        // Walls sit 0.35 outside half the width and are 0.70 thick, so their inner faces land
        // exactly on the floor edges at x ±9.
        CreateCube("Left Wall", new Vector3(-width * 0.5f - 0.35f, 1.45f, center), new Vector3(0.70f, 2.90f, length + 10f), wallMat);
        CreateCube("Right Wall", new Vector3(width * 0.5f + 0.35f, 1.45f, center), new Vector3(0.70f, 2.90f, length + 10f), wallMat);
        CreateCube("Back Wall", new Vector3(0, 1.45f, length + 4.5f), new Vector3(width + 1.4f, 2.90f, 0.70f), wallMat);

        // Start and finish markings plus barriers at both ends.
        CreateCube("Start Line", new Vector3(0, 0.02f, 0f), new Vector3(width, 0.05f, 0.35f), startMat);
        CreateStartFence(width, railMat, redBannerMat);
        CreateStartGate(width, startMat, yellowCourseMat, blueCourseMat, whiteMat);
        CreateCube("Finish Line", new Vector3(0, 0.03f, length), new Vector3(width, 0.06f, 0.42f), finishMat);
        CreateCube("Finish Zone", new Vector3(0, 0.01f, length + 2.2f), new Vector3(width, 0.04f, 3.8f), finishMat);
        CreateFinishGate(length, width, startMat, yellowCourseMat, whiteMat);

        // The loop runs i = -2..2 and skips 0, giving four dividers at x ±2.7 and ±5.4 with no
        // line down the centre.
        for (int i = -2; i <= 2; i++)
        {
            if (i == 0) continue;
            CreateCube($"Lane Divider {i}", new Vector3(i * 2.7f, 0.025f, center), new Vector3(0.08f, 0.04f, length), railMat);
        }

        for (int i = 1; i < 6; i++)
        {
            // Splits the track into sixths and marks the five inner boundaries; for length 60 the
            // markers fall at z 10, 20, 30, 40 and 50.
            float z = length * i / 6f;
            CreateCube($"Distance Marker {i}", new Vector3(-width * 0.5f + 0.7f, 0.03f, z), new Vector3(1.2f, 0.04f, 0.12f), railMat);
            CreateCube($"Distance Marker R {i}", new Vector3(width * 0.5f - 0.7f, 0.03f, z), new Vector3(1.2f, 0.04f, 0.12f), railMat);
        }

        CreateCourseMarkings(length, width, blueCourseMat, yellowCourseMat, hazardMat, whiteMat);
        CreateObstacleCourse(length, width, obstacleRedMat, yellowCourseMat, blueCourseMat, hazardMat, darkArenaMat);
        CreatePodium(length);
        CreateCompetitionBackdrop(length, width, darkArenaMat, screenMat, redBannerMat, goldBannerMat, cyanMat, figureMat, figureHeadMat);
        CreateOverheadLight("Key Light", new Vector3(-5f, 9f, 12f), new Color(1f, 0.92f, 0.82f), 1.1f);
        CreateOverheadLight("Goal Light", new Vector3(0, 7f, length + 1f), new Color(1f, 0.82f, 0.72f), 0.8f);
        CreateOverheadLight("Audience Left Light", new Vector3(-11.5f, 7.8f, length * 0.42f), new Color(0.2f, 0.65f, 1f), 0.65f);
        CreateOverheadLight("Audience Right Light", new Vector3(11.5f, 7.8f, length * 0.42f), new Color(1f, 0.25f, 0.18f), 0.6f);
        RenderSettings.ambientLight = new Color(0.44f, 0.49f, 0.56f);

        // Camera.main is null when no camera is tagged MainCamera; the camera settings are then
        // skipped while the arena is still built.
        Camera cam = Camera.main;
        if (cam != null)
        {
            cam.clearFlags = CameraClearFlags.Skybox;
            cam.fieldOfView = 66f;
        }
    }

    /// <summary>
    /// Adds the dressing around the track: grandstands, the finish video wall with its texts, prize
    /// banners, a flag row behind the start, the prize vault and the light rig. The four crowd
    /// materials made here are tracked like all others.
    /// </summary>
    void CreateCompetitionBackdrop(float length, float width, Material darkMat, Material screenMat, Material bannerRedMat, Material bannerGoldMat, Material cyanMat, Material dollMat, Material dollHeadMat)
    {
        Material crowdBlue = CreateMaterial("Crowd Blue", new Color(0.08f, 0.35f, 0.85f));
        Material crowdPink = CreateMaterial("Crowd Pink", new Color(0.85f, 0.12f, 0.55f));
        Material crowdGreen = CreateMaterial("Crowd Green", new Color(0.06f, 0.65f, 0.38f));
        Material crowdWhite = CreateMaterial("Crowd White", new Color(0.86f, 0.86f, 0.80f));

        // The side argument is -1 on the left and +1 on the right, so each stand steps away from
        // the track, starting at x ±13.6.
        CreateGrandstand("Left Grandstand", -width * 0.5f - 4.6f, length, -1f, darkMat, crowdBlue, crowdPink, crowdGreen, crowdWhite);
        CreateGrandstand("Right Grandstand", width * 0.5f + 4.6f, length, 1f, darkMat, crowdBlue, crowdPink, crowdGreen, crowdWhite);

        // Layers step toward the track so that each sits in front of the one behind it. The wall's
        // front face is at length + 4.81 and the glow's at length + 4.74, so texts at length +
        // 4.68 and 4.67 lie ahead of both.
        CreateCube("Finish Video Wall", new Vector3(0f, 5.0f, length + 4.9f), new Vector3(9.8f, 3.4f, 0.18f), screenMat);
        CreateCube("Finish Screen Glow", new Vector3(0f, 5.0f, length + 4.78f), new Vector3(9.25f, 2.85f, 0.08f), cyanMat);
        CreateText("EL RETO", new Vector3(0f, 5.45f, length + 4.68f), 1.1f, Color.white, TextAnchor.MiddleCenter);
        CreateText("PREMIO ACUMULADO", new Vector3(0f, 4.55f, length + 4.67f), 0.36f, new Color(1f, 0.78f, 0.16f), TextAnchor.MiddleCenter);

        CreateCube("Left Prize Banner", new Vector3(-6.3f, 3.35f, length + 4.62f), new Vector3(2.4f, 1.05f, 0.15f), bannerRedMat);
        CreateCube("Right Prize Banner", new Vector3(6.3f, 3.35f, length + 4.62f), new Vector3(2.4f, 1.05f, 0.15f), bannerGoldMat);
        CreateText("TOP 1", new Vector3(-6.3f, 3.34f, length + 4.51f), 0.34f, Color.white, TextAnchor.MiddleCenter);
        CreateText("SALA 20-50", new Vector3(6.3f, 3.34f, length + 4.51f), 0.28f, Color.black, TextAnchor.MiddleCenter);

        for (int i = 0; i < 6; i++)
        {
            // Six poles stand from x -7.5 to 7.5, 3 apart, at z -2.4 behind the start line. The
            // flags alternate red and gold by index parity.
            float x = -7.5f + i * 3f;
            Material flagMat = i % 2 == 0 ? bannerRedMat : bannerGoldMat;
            CreateCube($"Arena Flag Pole {i}", new Vector3(x, 4.1f, -2.4f), new Vector3(0.08f, 3.6f, 0.08f), darkMat);
            // The 0.38 offset is half the flag's 0.76 width, so the flag's near edge lines up with
            // the pole's centre line.
            CreateCube($"Arena Flag {i}", new Vector3(x + 0.38f, 5.45f, -2.4f), new Vector3(0.76f, 0.48f, 0.06f), flagMat);
        }

        CreatePrizeVault(length, dollMat, dollHeadMat, bannerGoldMat);
        CreateLightRig(length, width, darkMat, cyanMat, bannerRedMat);
    }

    void CreateStartFence(float width, Material fenceMat, Material warningMat)
    {
        float z = -8.4f;
        CreateCube("Start Fence Lower Rail", new Vector3(0, 0.78f, z), new Vector3(width + 0.6f, 0.18f, 0.18f), fenceMat);
        CreateCube("Start Fence Upper Rail", new Vector3(0, 1.58f, z), new Vector3(width + 0.6f, 0.18f, 0.18f), fenceMat);
        CreateCube("Start Fence Warning Strip", new Vector3(0, 1.95f, z + 0.02f), new Vector3(width - 1.2f, 0.26f, 0.08f), warningMat);
        // Nine posts are spaced width/8 apart; for width 18 that puts one every 2.25 from x -9 to
        // 9.
        for (int i = 0; i <= 8; i++)
        {
            float x = -width * 0.5f + i * (width / 8f);
            CreateCube($"Start Fence Post {i}", new Vector3(x, 1.05f, z), new Vector3(0.18f, 2.1f, 0.18f), fenceMat);
        }
    }

    void CreateStartGate(float width, Material darkMat, Material yellowMat, Material blueMat, Material whiteMat)
    {
        // The gate stands 3.35 past the start line, with its columns at ±0.42 × width (±7.56 for
        // width 18).
        float z = 3.35f;
        CreateCube("Start Gate Left Column", new Vector3(-width * 0.42f, 2.05f, z), new Vector3(0.72f, 4.1f, 0.72f), yellowMat);
        CreateCube("Start Gate Right Column", new Vector3(width * 0.42f, 2.05f, z), new Vector3(0.72f, 4.1f, 0.72f), yellowMat);
        // The beam is 0.88 × width = 15.84 wide and reaches ±7.92, exactly the outer face of each
        // 0.72-wide column (7.56 + 0.36).
        CreateCube("Start Gate Beam", new Vector3(0, 4.05f, z), new Vector3(width * 0.88f, 0.56f, 0.48f), darkMat);
        CreateCube("Start Gate Blue Trim L", new Vector3(-width * 0.42f, 1.25f, z - 0.02f), new Vector3(0.8f, 0.18f, 0.76f), blueMat);
        CreateCube("Start Gate Blue Trim R", new Vector3(width * 0.42f, 1.25f, z - 0.02f), new Vector3(0.8f, 0.18f, 0.76f), blueMat);
        // The beam's front face is at z - 0.24, so the text at z - 0.28 and the chevrons at z -
        // 0.30 sit just in front of it.
        CreateText("START", new Vector3(0f, 4.04f, z - 0.28f), 0.34f, whiteMat.color, TextAnchor.MiddleCenter);
        CreateCube("Start Chevron L1", new Vector3(-3.2f, 4.04f, z - 0.30f), new Vector3(0.72f, 0.14f, 0.06f), yellowMat);
        CreateCube("Start Chevron L2", new Vector3(-2.45f, 4.04f, z - 0.30f), new Vector3(0.72f, 0.14f, 0.06f), yellowMat);
        CreateCube("Start Chevron R1", new Vector3(2.45f, 4.04f, z - 0.30f), new Vector3(0.72f, 0.14f, 0.06f), yellowMat);
        CreateCube("Start Chevron R2", new Vector3(3.2f, 4.04f, z - 0.30f), new Vector3(0.72f, 0.14f, 0.06f), yellowMat);
    }

    void CreateFinishGate(float length, float width, Material darkMat, Material yellowMat, Material whiteMat)
    {
        // The finish gate stands 0.8 beyond the finish line. Its 0.45-deep beam has its front face
        // at zG - 0.225, so the text at zG - 0.27 shows in front.
        float zG = length + 0.8f;
        CreateCube("Finish Gate Left Column", new Vector3(-width * 0.42f, 1.75f, zG), new Vector3(0.6f, 3.5f, 0.6f), yellowMat);
        CreateCube("Finish Gate Right Column", new Vector3(width * 0.42f, 1.75f, zG), new Vector3(0.6f, 3.5f, 0.6f), yellowMat);
        CreateCube("Finish Gate Beam", new Vector3(0, 3.25f, zG), new Vector3(width * 0.88f, 0.62f, 0.45f), darkMat);
        CreateText("FINISH", new Vector3(0, 3.25f, zG - 0.27f), 0.54f, whiteMat.color, TextAnchor.MiddleCenter);
        // Nine tiles are each width × 0.8 / 8 wide (1.8 for width 18), centred from -7.2 to 7.2,
        // so they meet edge to edge over x -8.1 to 8.1. They alternate starting with white.
        for (int i = 0; i < 9; i++)
        {
            Material m = i % 2 == 0 ? whiteMat : darkMat;
            CreateCube($"Finish Checker {i}", new Vector3(-width * 0.4f + i * (width * 0.8f / 8f), 0.08f, length - 0.4f), new Vector3(width * 0.8f / 8f, 0.06f, 0.38f), m);
        }
    }

    void CreateCourseMarkings(float length, float width, Material blueMat, Material yellowMat, Material hazardMat, Material whiteMat)
    {
        // Eight tiles sit at z = 6 + 6.2i, from 6 to 49.4, regardless of length. The x position
        // cycles by i % 3 while the colour alternates by i % 2, so each position-colour pair
        // recurs every six tiles.
        for (int i = 0; i < 8; i++)
        {
            float z = 6f + i * 6.2f;
            Material alternating = i % 2 == 0 ? blueMat : yellowMat;
            float x = i % 3 == 0 ? -3.2f : (i % 3 == 1 ? 0f : 3.2f);
            CreateCube($"Color Boost Tile {i}", new Vector3(x, 0.045f, z), new Vector3(2.25f, 0.055f, 2.6f), alternating);
            CreateArrow($"Arrow {i}", new Vector3(x, 0.085f, z), whiteMat);
        }
        // Both hazard strips scale with length, at 42% and 72%, and span width - 2, leaving 1 unit
        // clear at each wall.
        CreateCube("Hazard Zone One", new Vector3(0, 0.055f, length * 0.42f), new Vector3(width - 2f, 0.052f, 2.2f), hazardMat);
        CreateCube("Hazard Zone Two", new Vector3(0, 0.055f, length * 0.72f), new Vector3(width - 2f, 0.052f, 2.4f), hazardMat);
    }

    void CreateArrow(string name, Vector3 position, Material material)
    {
        // Builds three flat bars: a shaft set 0.18 back and two head bars 0.22 to either side, set
        // 0.36 ahead, so the arrow's head is on the +z side.
        CreateCube(name + " Shaft", position + new Vector3(0, 0f, -0.18f), new Vector3(0.28f, 0.04f, 1.0f), material);
        CreateCube(name + " Head L", position + new Vector3(-0.22f, 0f, 0.36f), new Vector3(0.22f, 0.04f, 0.56f), material);
        CreateCube(name + " Head R", position + new Vector3(0.22f, 0f, 0.36f), new Vector3(0.22f, 0.04f, 0.56f), material);
    }

    void CreateObstacleCourse(float length, float width, Material redMat, Material yellowMat, Material blueMat, Material hazardMat, Material darkMat)
    {
        // Obstacles are placed at fractions of length (0.22, 0.36, 0.55, 0.67, 0.82), and the two
        // sweepers get speeds of opposite sign.
        CreateRotatingSweeper("Sweeper One", new Vector3(0, 0.58f, length * 0.22f), 7.2f, redMat, yellowMat, 70f);
        CreateRotatingSweeper("Sweeper Two", new Vector3(0, 0.58f, length * 0.55f), 7.8f, redMat, yellowMat, -85f);
        CreateRollingZone(length * 0.36f, width, redMat, blueMat, darkMat);
        CreateJumpPads(length * 0.67f, width, yellowMat, blueMat, hazardMat);
        CreatePillarSlalom(length * 0.82f, redMat, yellowMat);
    }

    void CreateRotatingSweeper(string name, Vector3 center, float armLength, Material redMat, Material yellowMat, float speed)
    {
        // The empty parent is the pivot. It sits at center and carries the motion and hazard
        // components, while the visible parts become its children.
        GameObject parent = new GameObject(name);
        parent.transform.SetParent(root, false);
        parent.transform.position = center;

        GameObject centerCap = CreateCylinder(name + " Center", center + Vector3.up * 0.45f, new Vector3(0.7f, 0.9f, 0.7f), redMat);
        // The helpers parent to root and set world positions. Reparenting with true keeps those
        // positions, so the parts follow the pivot.
        centerCap.transform.SetParent(parent.transform, true);
        GameObject arm = CreateCube(name + " Arm", center + new Vector3(0, 0.42f, 0f), new Vector3(armLength, 0.22f, 0.32f), redMat);
        arm.transform.SetParent(parent.transform, true);
        GameObject leftCap = CreateCube(name + " Left Cap", center + new Vector3(-armLength * 0.5f, 0.42f, 0f), new Vector3(0.48f, 0.48f, 0.48f), yellowMat);
        leftCap.transform.SetParent(parent.transform, true);
        GameObject rightCap = CreateCube(name + " Right Cap", center + new Vector3(armLength * 0.5f, 0.42f, 0f), new Vector3(0.48f, 0.48f, 0.48f), yellowMat);
        rightCap.transform.SetParent(parent.transform, true);

        DynamicObstacle motion = parent.AddComponent<DynamicObstacle>();
        motion.mode = DynamicObstacle.MotionMode.Spin;
        motion.axis = Vector3.up;
        motion.speed = speed;

        ObstacleHazard hazard = parent.AddComponent<ObstacleHazard>();
        hazard.hazardName = name;
    }

    void CreateRollingZone(float z, float width, Material redMat, Material blueMat, Material darkMat)
    {
        for (int i = 0; i < 4; i++)
        {
            // Rollers sit at x -5.4, -1.8, 1.8 and 5.4; odd ones sit 1.8 further along z, giving
            // two staggered rows.
            float x = -5.4f + i * 3.6f;
            GameObject roller = CreateCylinder($"Rolling Cylinder {i}", new Vector3(x, 0.72f, z + (i % 2) * 1.8f), new Vector3(0.70f, 1.3f, 0.70f), redMat);
            // A 90-degree turn about z lays each cylinder on its side, with its long axis along x.
            roller.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            DynamicObstacle motion = roller.AddComponent<DynamicObstacle>();
            motion.mode = DynamicObstacle.MotionMode.Spin;
            motion.axis = Vector3.up;
            motion.speed = i % 2 == 0 ? 125f : -125f;
            ObstacleHazard hazard = roller.AddComponent<ObstacleHazard>();
            hazard.hazardName = $"Rodillo {i + 1}";
        }
        // Rails and pad are centred at z + 0.9, midway between the two roller rows, and are long
        // enough to cover both.
        CreateCube("Rolling Zone Side Rail L", new Vector3(-width * 0.38f, 0.16f, z + 0.9f), new Vector3(0.18f, 0.32f, 5.2f), darkMat);
        CreateCube("Rolling Zone Side Rail R", new Vector3(width * 0.38f, 0.16f, z + 0.9f), new Vector3(0.18f, 0.32f, 5.2f), darkMat);
        CreateCube("Rolling Zone Blue Pad", new Vector3(0f, 0.045f, z + 0.9f), new Vector3(width - 3.2f, 0.05f, 5.0f), blueMat);
    }

    void CreateJumpPads(float z, float width, Material yellowMat, Material blueMat, Material hazardMat)
    {
        for (int i = 0; i < 5; i++)
        {
            // Five pads run from x -6 to 6, 3 apart. Each arrow takes the other of the two colours
            // so it contrasts with its pad.
            float x = -6.0f + i * 3.0f;
            Material mat = i % 2 == 0 ? yellowMat : blueMat;
            CreateCube($"Jump Pad {i}", new Vector3(x, 0.14f, z), new Vector3(2.0f, 0.28f, 2.2f), mat);
            CreateArrow($"Jump Pad Arrow {i}", new Vector3(x, 0.31f, z), mat == yellowMat ? blueMat : yellowMat);
        }
        // Pads end at z + 1.1, so this strip covers z + 2.0 to 2.6, leaving a 0.9 gap after the
        // pads.
        CreateCube("Jump Pad Danger Gap", new Vector3(0f, 0.06f, z + 2.3f), new Vector3(width - 2.5f, 0.06f, 0.6f), hazardMat);
    }

    void CreatePillarSlalom(float z, Material redMat, Material yellowMat)
    {
        for (int i = 0; i < 7; i++)
        {
            // Seven pillars run from x -6.6 to 6.6, 2.2 apart. Odd ones are shifted 1.7 along z to
            // form a zig-zag, and hazard names are numbered from 1.
            float x = -6.6f + i * 2.2f;
            GameObject pillar = CreateCylinder($"Slalom Pillar {i}", new Vector3(x, 0.85f, z + (i % 2) * 1.7f), new Vector3(0.6f, 1.7f, 0.6f), redMat);
            ObstacleHazard hazard = pillar.AddComponent<ObstacleHazard>();
            hazard.hazardName = $"Pilar {i + 1}";
            CreateSphere($"Slalom Cap {i}", pillar.transform.position + Vector3.up * 0.98f, new Vector3(0.72f, 0.28f, 0.72f), yellowMat);
        }
    }

    void CreateGrandstand(string name, float x, float length, float side, Material standMat, Material crowdBlue, Material crowdPink, Material crowdGreen, Material crowdWhite)
    {
        Material[] crowdMats = { crowdBlue, crowdPink, crowdGreen, crowdWhite };
        for (int tier = 0; tier < 4; tier++)
        {
            // Each step moves 0.65 outward by side and 0.42 up, and runs length + 2 along the
            // track centred at its middle.
            CreateCube($"{name} Step {tier}", new Vector3(x + side * tier * 0.65f, 0.45f + tier * 0.42f, length * 0.5f), new Vector3(3.8f, 0.32f, length + 2.0f), standMat);
        }

        // Row positions are fixed, not scaled by length. (tier + row) % 2 adds 1.05 to every other
        // figure, and 4 tiers × 6 rows give 24 figures per stand.
        float[] rows = { 8f, 17f, 26f, 35f, 44f, 53f };
        for (int tier = 0; tier < 4; tier++)
        {
            for (int row = 0; row < rows.Length; row++)
            {
                float z = rows[row] + (tier + row) % 2 * 1.05f;
                float px = x + side * (0.25f + tier * 0.62f);
                // For example, tier 1, row 2 on the left stand gives z = 27.05, x = -14.47 and
                // colour index (1 + 2) % 4 = 3, which is white.
                Material m = crowdMats[(tier + row) % crowdMats.Length];
                CreateSphere($"{name} Crowd Head {tier}-{row}", new Vector3(px, 1.20f + tier * 0.42f, z), new Vector3(0.32f, 0.32f, 0.32f), m);
                CreateCube($"{name} Crowd Body {tier}-{row}", new Vector3(px, 0.86f + tier * 0.42f, z), new Vector3(0.32f, 0.42f, 0.22f), m);
            }
        }
    }

    void CreatePrizeVault(float length, Material baseMat, Material headMat, Material goldMat)
    {
        // The vault stands beside the podium at x 4.9, inside the finish zone.
        float z = length + 2.9f;
        CreateCube("Prize Glass Base", new Vector3(4.9f, 0.62f, z), new Vector3(1.6f, 1.24f, 1.2f), baseMat);
        CreateSphere("Prize Orb", new Vector3(4.9f, 1.58f, z), new Vector3(0.65f, 0.65f, 0.65f), goldMat);
        CreateCube("Prize Spotlight Plinth", new Vector3(4.9f, 0.1f, z), new Vector3(2.1f, 0.2f, 1.6f), headMat);
    }

    void CreateLightRig(float length, float width, Material darkMat, Material cyanMat, Material redMat)
    {
        // The rig sits at 48% of length. Its towers at x ±10.4 rise to 7.35, so the 21.6-wide
        // truss at 7.25 spans past both.
        float z = length * 0.48f;
        CreateCube("Left Light Tower", new Vector3(-width * 0.5f - 1.4f, 4.2f, z), new Vector3(0.20f, 6.3f, 0.2f), darkMat);
        CreateCube("Right Light Tower", new Vector3(width * 0.5f + 1.4f, 4.2f, z), new Vector3(0.20f, 6.3f, 0.2f), darkMat);
        CreateCube("Overhead Truss", new Vector3(0f, 7.25f, z), new Vector3(width + 3.6f, 0.2f, 0.2f), darkMat);
        for (int i = 0; i < 5; i++)
        {
            float x = -6f + i * 3f;
            Material m = i % 2 == 0 ? cyanMat : redMat;
            CreateCube($"Stage Light {i}", new Vector3(x, 6.88f, z + 0.22f), new Vector3(0.56f, 0.34f, 0.44f), m);
        }
    }

    void CreatePodium(float length)
    {
        Material podiumMat = CreateMaterial("Competition Podium", new Color(0.18f, 0.18f, 0.20f));
        Material markerMat = CreateMaterial("Gold Marker", new Color(1f, 0.74f, 0.12f));
        float z = length + 2.8f;
        // Each block's centre height is half its height, so all three stand on y 0. The trophy's
        // bottom at 1.005 clears the centre block's top at 0.9.
        CreateCube("Winner Podium Center", new Vector3(0, 0.45f, z), new Vector3(2.6f, 0.9f, 1.5f), podiumMat);
        CreateCube("Winner Podium Left", new Vector3(-2.8f, 0.32f, z), new Vector3(2.2f, 0.64f, 1.35f), podiumMat);
        CreateCube("Winner Podium Right", new Vector3(2.8f, 0.24f, z), new Vector3(2.2f, 0.48f, 1.35f), podiumMat);
        CreateCube("Finish Trophy", new Vector3(0, 1.28f, z), new Vector3(0.55f, 0.55f, 0.55f), markerMat);
    }

    void ClearPreviousEnvironment()
    {
        // Destroy only takes effect at the end of the frame, so removing children while
        // enumerating this transform leaves the loop intact.
        foreach (Transform previous in transform)
        {
            if (previous.name == "Generated Arena") Destroy(previous.gameObject);
        }
        // The materials of the old arena go with it.
        foreach (Material material in materials) Destroy(material);
        materials.Clear();
    }

    GameObject CreateCube(string name, Vector3 position, Vector3 scale, Material material)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // Because of this order, position is a world coordinate, while localScale is relative to
        // root and so to the builder's scale.
        go.transform.SetParent(root, false);
        go.transform.position = position;
        go.transform.localScale = scale;
        ApplyMaterial(go, material);
        return go;
    }

    GameObject CreateSphere(string name, Vector3 position, Vector3 scale, Material material)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        go.transform.SetParent(root, false);
        go.transform.position = position;
        go.transform.localScale = scale;
        ApplyMaterial(go, material);
        return go;
    }

    GameObject CreateCylinder(string name, Vector3 position, Vector3 scale, Material material)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        go.transform.SetParent(root, false);
        go.transform.position = position;
        go.transform.localScale = scale;
        ApplyMaterial(go, material);
        return go;
    }

    GameObject CreateText(string text, Vector3 position, float size, Color color, TextAnchor anchor)
    {
        GameObject go = new GameObject("Text " + text);
        go.transform.SetParent(root, false);
        go.transform.position = position;
        // An identity world rotation makes every label face the same way whatever the builder's
        // rotation.
        go.transform.rotation = Quaternion.identity;
        TextMesh mesh = go.AddComponent<TextMesh>();
        mesh.text = text;
        mesh.anchor = anchor;
        mesh.alignment = TextAlignment.Center;
        mesh.fontSize = 64;
        mesh.characterSize = size;
        mesh.color = color;
        Renderer renderer = go.GetComponent<Renderer>();
        if (renderer != null) renderer.sortingOrder = 10;
        return go;
    }

    void CreateOverheadLight(string name, Vector3 position, Color color, float intensity)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.transform.position = position;
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 24f;
        light.intensity = intensity;
        light.color = color;
    }

    Material CreateMaterial(string name, Color color)
    {
        // Tries the Universal Render Pipeline lit shader first, falling back to the built-in
        // Standard shader when it is not found.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Standard");
        Material mat = new Material(shader);
        mat.name = name;
        mat.color = color;
        // Registering the material here is what lets ClearPreviousEnvironment destroy it on the
        // next build.
        materials.Add(mat);
        return mat;
    }

    void ApplyMaterial(GameObject go, Material material)
    {
        // Objects without a renderer are left unchanged rather than failing.
        Renderer renderer = go.GetComponent<Renderer>();
        if (renderer != null) renderer.material = material;
    }
}
