/*
 * Builds the network prefabs in code, lazily and once per process, and registers them with a
 * NetworkManager. They cover the runner, the match services and the arithmetic match. Each
 * template is an inactive GameObject kept across scene loads that receives its components and then
 * a GlobalObjectIdHash. That hash is derived by FNV-1a from a fixed name, so separately running
 * instances compute the same identifier for each prefab. EnsureRegistered is the entry point: it
 * creates missing templates and adds only those not already in the manager's prefab list, so
 * repeated calls are harmless. ResolveConfig returns the scene's config or a lazily created
 * default.
 */
using System;
using System.Reflection;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

/// <summary>
/// Prefabs lazy creados en runtime para Netcode: jugador (NetworkRunner +
/// NetworkObject + NetworkPlayerState), servicio de partida y prefabs de la
/// partida aritmetica. Los prefabs se construyen una sola vez, se marcan
/// inactivos y se registran con hash estable (fijado por reflexion en el
/// NetworkObject interno) para que el spawn dinamico funcione igual en
/// diferentes ordenadores.
/// </summary>
public static class NetworkRuntimePrefabs
{
    /// <summary>
    /// These names seed the stable hashes. Changing one changes that prefab's network identity, so
    /// every connected build must use the same names.
    /// </summary>
    public const string RunnerPrefabName = "ElReto.NetworkRunnerPrefab";
    public const string MatchPrefabName = "ElReto.NetworkMatchPrefab";
    public const string ArithmeticMatchPrefabName = "ElReto.ArithmeticMatchPrefab";
    public const string ArithmeticPlayerPrefabName = "ElReto.ArithmeticPlayerPrefab";

    private static GameObject runnerPrefab;
    private static GameObject matchPrefab;
    private static GameObject arithmeticMatchPrefab;
    private static GameObject arithmeticPlayerPrefab;
    /// <summary>
    /// Created on the first fallback use and then reused by every later call that finds no
    /// GameManager config.
    /// </summary>
    private static GameConfig fallbackConfig;

    public static GameObject RunnerPrefab => runnerPrefab;
    public static GameObject MatchPrefab => matchPrefab;
    public static GameObject ArithmeticMatchPrefab => arithmeticMatchPrefab;
    public static GameObject ArithmeticPlayerPrefab => arithmeticPlayerPrefab;

    /// <summary>GameConfig del GameManager de la escena o, si no existe, una
    /// instancia por defecto. El juego jamas debe fallar por falta de GameManager.</summary>
    public static GameConfig ResolveConfig()
    {
        if (GameManager.Instance != null && GameManager.Instance.config != null)
        {
            return GameManager.Instance.config;
        }
        if (fallbackConfig == null)
        {
            fallbackConfig = ScriptableObject.CreateInstance<GameConfig>();
        }
        return fallbackConfig;
    }

    /// <summary>Registra los prefabs online en el NetworkManager. Idempotente.</summary>
    public static void EnsureRegistered(NetworkManager manager)
    {
        if (manager == null)
        {
            Debug.LogError("NetworkRuntimePrefabs: NetworkManager nulo, no se pueden registrar prefabs.");
            return;
        }

        // Templates must exist before registration. Each Ensure method returns early once its
        // static field is already set.
        EnsureRunnerPrefab();
        EnsureMatchPrefab();
        EnsureArithmeticPrefabs();

        RegisterPrefab(manager, runnerPrefab);
        RegisterPrefab(manager, matchPrefab);
        RegisterPrefab(manager, arithmeticMatchPrefab);
        RegisterPrefab(manager, arithmeticPlayerPrefab);
    }

    private static void RegisterPrefab(NetworkManager manager, GameObject prefab)
    {
        if (prefab == null) return;
        // Skips prefabs already in the list, so a second call adds no duplicates.
        if (manager.NetworkConfig.Prefabs.Contains(prefab)) return;
        manager.AddNetworkPrefab(prefab);
    }

    private static void EnsureRunnerPrefab()
    {
        if (runnerPrefab != null) return;
        // Components are added while the template is inactive, so their Awake methods do not run
        // on the template itself.
        runnerPrefab = CreateInactiveTemplate(RunnerPrefabName);
        runnerPrefab.AddComponent<NetworkObject>();
        runnerPrefab.AddComponent<NetworkPlayerState>();
        runnerPrefab.AddComponent<NetworkRunner>();
        // The hash is applied after the NetworkObject is added, because ApplyStableHash looks that
        // component up with GetComponent.
        ApplyStableHash(runnerPrefab, RunnerPrefabName);
    }

    private static void EnsureMatchPrefab()
    {
        if (matchPrefab != null) return;
        matchPrefab = CreateInactiveTemplate(MatchPrefabName);
        matchPrefab.AddComponent<NetworkObject>();
        matchPrefab.AddComponent<NetworkTrafficLight>();
        matchPrefab.AddComponent<NetworkEliminationService>();
        matchPrefab.AddComponent<NetworkMatchManager>();
        ApplyStableHash(matchPrefab, MatchPrefabName);
    }

    private static void EnsureArithmeticPrefabs()
    {
        if (arithmeticMatchPrefab == null)
        {
            arithmeticMatchPrefab = CreateInactiveTemplate(ArithmeticMatchPrefabName);
            arithmeticMatchPrefab.AddComponent<NetworkObject>();
            arithmeticMatchPrefab.AddComponent<ArithmeticNetworkMatch>();
            ApplyStableHash(arithmeticMatchPrefab, ArithmeticMatchPrefabName);
        }
        if (arithmeticPlayerPrefab == null)
        {
            arithmeticPlayerPrefab = CreateInactiveTemplate(ArithmeticPlayerPrefabName);
            arithmeticPlayerPrefab.AddComponent<NetworkObject>();
            arithmeticPlayerPrefab.AddComponent<ArithmeticNetworkPlayer>();
            ApplyStableHash(arithmeticPlayerPrefab, ArithmeticPlayerPrefabName);
        }
    }

    private static GameObject CreateInactiveTemplate(string templateName)
    {
        GameObject go = new GameObject(templateName);
        // Deactivated before any component is added. DontDestroyOnLoad keeps the cached static
        // reference valid after scene changes.
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    private static void ApplyStableHash(GameObject prefab, string seedName)
    {
        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
        uint hash = StableHash32(seedName);

        // GlobalObjectIdHash is a non-public instance field, so it is reached by reflection. If
        // the field is not found, the error is logged and the prefab keeps its default hash.
        FieldInfo hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (hashField == null)
        {
            Debug.LogError("NetworkRuntimePrefabs: no se encontro el campo interno GlobalObjectIdHash. " +
                           "Cambio de version de Netcode? El spawn dinamico de prefabs runtime no funcionara.");
            return;
        }
        hashField.SetValue(networkObject, hash);
    }

    /// <summary>Hash FNV-1a estable (no depende de String.GetHashCode, que varia
    /// entre ejecuciones) para que todas las instancias coincidan.</summary>
    private static uint StableHash32(string text)
    {
        unchecked
        {
            // Uses the FNV-1a 32-bit offset basis and prime. Each char is XORed in before
            // multiplying, and unchecked lets the multiplication wrap modulo 2^32.
            uint hash = 2166136261u;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            // A result of zero is replaced by 1, so a zero hash is never assigned.
            return hash == 0u ? 1u : hash;
        }
    }
}
