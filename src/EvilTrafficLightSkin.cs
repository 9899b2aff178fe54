/*
 * Builds a traffic-light figure with a face out of primitive cubes and spheres parented to this
 * object, and recolours it for each light state. Build clears existing children, makes fresh
 * materials and creates the parts, keeping renderers for the three lenses, the two eyes and the
 * mouth. ApplyLight swaps materials on those renderers so only the lens for the current state is
 * lit, while the eyes and mouth glow red or amber to match and keep their plain look on green.
 * ApplyLight calls Build itself when the lenses have not been created yet.
 */
using UnityEngine;

public class EvilTrafficLightSkin : MonoBehaviour
{
    private Renderer redLens;
    private Renderer amberLens;
    private Renderer greenLens;
    private Renderer leftEye;
    private Renderer rightEye;
    private Renderer mouth;
    private Material darkMetal;
    private Material redOn;
    private Material redOff;
    private Material amberOn;
    private Material amberOff;
    private Material greenOn;
    private Material greenOff;
    private Material eyeDim;
    private Material mouthMat;

    /// <summary>
    /// Can run more than once; each call destroys the previous parts and creates new materials.
    /// </summary>
    public void Build()
    {
        Clear();
        CreateMaterials();

        GameObject head = CreateCube("Evil Head", new Vector3(0f, 0.35f, 0f), new Vector3(1.55f, 1.7f, 0.65f), darkMetal);
        head.transform.SetParent(transform, false);

        GameObject hornL = CreateCube("Top Horn L", new Vector3(-0.46f, 1.45f, 0f), new Vector3(0.22f, 0.9f, 0.22f), darkMetal);
        // The horns lean outward, ±28 degrees about z.
        hornL.transform.localRotation = Quaternion.Euler(0f, 0f, -28f);
        GameObject hornR = CreateCube("Top Horn R", new Vector3(0.46f, 1.45f, 0f), new Vector3(0.22f, 0.9f, 0.22f), darkMetal);
        hornR.transform.localRotation = Quaternion.Euler(0f, 0f, 28f);

        // Lenses sit near z -0.38, just in front of the head's front face at -0.325, so they stand
        // out toward -z; after Build only the red lens is lit.
        redLens = CreateSphere("Red Eye Lens", new Vector3(-0.48f, 0.68f, -0.38f), new Vector3(0.36f, 0.36f, 0.18f), redOn).GetComponent<Renderer>();
        amberLens = CreateSphere("Amber Eye Lens", new Vector3(0f, 0.68f, -0.39f), new Vector3(0.34f, 0.34f, 0.18f), amberOff).GetComponent<Renderer>();
        greenLens = CreateSphere("Green Eye Lens", new Vector3(0.48f, 0.68f, -0.38f), new Vector3(0.36f, 0.36f, 0.18f), greenOff).GetComponent<Renderer>();

        leftEye = CreateSphere("Evil Eye L", new Vector3(-0.26f, 1.03f, -0.40f), new Vector3(0.16f, 0.10f, 0.06f), eyeDim).GetComponent<Renderer>();
        rightEye = CreateSphere("Evil Eye R", new Vector3(0.26f, 1.03f, -0.40f), new Vector3(0.16f, 0.10f, 0.06f), eyeDim).GetComponent<Renderer>();
        mouth = CreateCube("Angry Mouth", new Vector3(0f, 0.18f, -0.42f), new Vector3(0.75f, 0.12f, 0.05f), mouthMat).GetComponent<Renderer>();

        GameObject brow1 = CreateCube("Left Brow", new Vector3(-0.27f, 1.18f, -0.43f), new Vector3(0.42f, 0.08f, 0.06f), mouthMat);
        brow1.transform.localRotation = Quaternion.Euler(0f, 0f, -18f);
        GameObject brow2 = CreateCube("Right Brow", new Vector3(0.27f, 1.18f, -0.43f), new Vector3(0.42f, 0.08f, 0.06f), mouthMat);
        brow2.transform.localRotation = Quaternion.Euler(0f, 0f, 18f);

        // Pole and base are not kept as fields because their colour never changes.
        CreateCube("Pole", new Vector3(0f, -1.35f, 0.18f), new Vector3(0.28f, 2.8f, 0.28f), darkMetal);
        CreateCube("Base", new Vector3(0f, -2.86f, 0.18f), new Vector3(1.7f, 0.32f, 1.1f), darkMetal);
        // Uses the unlit red material, so the sign stays dark red in every state.
        CreateCube("Warning Sign", new Vector3(0f, -0.78f, -0.42f), new Vector3(1.25f, 0.28f, 0.06f), redOff);
    }

    public void ApplyLight(TrafficLightController.LightState state)
    {
        // Only the lenses are checked; the eyes and mouth are created in the same Build.
        if (redLens == null || amberLens == null || greenLens == null)
        {
            Build();
        }

        bool red = state == TrafficLightController.LightState.Red;
        bool amber = state == TrafficLightController.LightState.Amber;
        bool green = state == TrafficLightController.LightState.Green;

        redLens.material = red ? redOn : redOff;
        amberLens.material = amber ? amberOn : amberOff;
        greenLens.material = green ? greenOn : greenOff;

        // Red takes precedence over amber; on green the eyes fall back to their dim colour.
        leftEye.material = red ? redOn : amber ? amberOn : eyeDim;
        rightEye.material = red ? redOn : amber ? amberOn : eyeDim;
        mouth.material = red ? redOn : amber ? amberOn : mouthMat;
    }

    private void Clear()
    {
        // Destroy takes effect at the end of the frame, so old parts remain beside the newly built
        // ones until then.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
    }

    private void CreateMaterials()
    {
        darkMetal = CreateMaterial("Evil Dark Metal", new Color(0.04f, 0.045f, 0.055f));
        redOn = CreateMaterial("Evil Red On", new Color(1f, 0.02f, 0.01f));
        redOff = CreateMaterial("Evil Red Off", new Color(0.22f, 0.02f, 0.02f));
        amberOn = CreateMaterial("Evil Amber On", new Color(1f, 0.65f, 0.02f));
        amberOff = CreateMaterial("Evil Amber Off", new Color(0.23f, 0.12f, 0.01f));
        greenOn = CreateMaterial("Evil Green On", new Color(0.05f, 1f, 0.18f));
        greenOff = CreateMaterial("Evil Green Off", new Color(0.02f, 0.18f, 0.04f));
        eyeDim = CreateMaterial("Evil Eye Dim", new Color(0.92f, 0.92f, 0.78f));
        mouthMat = CreateMaterial("Evil Mouth", new Color(0.02f, 0.02f, 0.025f));
    }

    private GameObject CreateCube(string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        // CreatePrimitive also adds a collider to each part.
        part.transform.SetParent(transform, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        part.GetComponent<Renderer>().material = material;
        return part;
    }

    private GameObject CreateSphere(string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        part.name = name;
        part.transform.SetParent(transform, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        part.GetComponent<Renderer>().material = material;
        return part;
    }

    private Material CreateMaterial(string name, Color color)
    {
        // Falls back to the built-in Standard shader when the URP Lit shader is not available.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");

        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        Material material = new Material(shader);
        material.name = name;
        material.color = color;
        return material;
    }
}
