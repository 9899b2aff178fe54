/*
 * When the binary is launched with -server, a static hook that runs after the first scene loads
 * creates a persistent object whose runner reads the room id, public IP, port and optional backend
 * URL from the command line. The runner then fetches the room from the backend, stores its game id
 * and match size in ServerRoomGate, starts the scene's session manager as a dedicated server, and
 * registers the host. A missing argument or any failed step logs an error and quits with exit code
 * 1. Both API calls take callbacks, so the coroutine checks a shared done flag once per frame
 * until the callback sets it.
 */
using System.Collections;
using ElReto.Backend;
using UnityEngine;

// Modo host DEDICADO: el binario se lanza con -server, arranca el Netcode como
// servidor dedicado (sin jugador anfitrión), se registra como anfitrión en el
// backend y espera a los jugadores en la IP y el puerto recibidos.
public static class DedicatedServerBootstrap
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoStart()
    {
        // Without -server nothing is created, and the normal client flow runs.
        if (!HasArg("-server")) return;

        GameObject go = new GameObject("Dedicated Server Bootstrap");
        // Kept across scene loads so the runner's coroutine is not destroyed midway.
        Object.DontDestroyOnLoad(go);
        go.AddComponent<DedicatedServerRunner>();
    }

    // Argumentos de lanzamiento:
    //   -server -roomId 123 -publicIp 203.0.113.10 -port 7777 [-backendUrl <url>]
    public static bool HasArg(string name)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // The match ignores case, so "-Server" also counts.
            if (string.Equals(args[i], name, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static string GetArg(string name, string fallback = null)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        // The loop stops one short of the end so that args[i + 1] exists; a flag given as the last
        // argument returns the fallback.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, System.StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return fallback;
    }
}

public class DedicatedServerRunner : MonoBehaviour
{
    IEnumerator Start()
    {
        // Espera un frame para que esté cargado el MultiplayerSessionManager de la escena.
        yield return null;

        string roomArg = DedicatedServerBootstrap.GetArg("-roomId", "0");
        // Non-numeric text becomes 0, which the check below treats as missing.
        long roomId = long.TryParse(roomArg, out long rid) ? rid : 0;

        string publicIp = DedicatedServerBootstrap.GetArg("-publicIp", "");
        string portArg = DedicatedServerBootstrap.GetArg("-port", "7777");
        // Port text that is not a number falls back to 7777.
        int port = int.TryParse(portArg, out int p) ? p : 7777;

        string backendArg = DedicatedServerBootstrap.GetArg("-backendUrl", null);
        if (!string.IsNullOrEmpty(backendArg))
        {
            // This is set before the first API call, so both requests go to this URL.
            BackendConfig.SetBaseUrl(backendArg);
        }

        if (roomId <= 0 || string.IsNullOrEmpty(publicIp))
        {
            Debug.LogError("[Servidor] Faltan argumentos: -roomId N -publicIp X.X.X.X. Cerrando.");
            Application.Quit(1);
            yield break;
        }

        Debug.Log($"[Servidor] Arrancando para la sala #{roomId} en {publicIp}:{port} (backend {BackendConfig.BaseUrl}).");

        ElRetoApiClient api = ElRetoApiClient.EnsureExists();

        bool done = false;
        RoomDetailDto detail = null;
        string error = null;
        api.GetRoomDetail(roomId, (RoomDetailDto d, string e) =>
        {
            detail = d;
            error = e;
            done = true;
        });

        while (!done) yield return null;

        if (error != null || detail == null || detail.room == null)
        {
            Debug.LogError($"[Servidor] No se pudo leer la sala #{roomId}: {error}. Cerrando.");
            Application.Quit(1);
            yield break;
        }

        ServerRoomGate.RoomId = roomId;
        ServerRoomGate.GameId = detail.room.gameId;
        // Forces a minimum of 2: a minPlayers of 0 or 1 gives 2, and 4 stays 4.
        ServerRoomGate.MatchSize = Mathf.Max(2, detail.room.minPlayers);

        MultiplayerSessionManager session = Object.FindFirstObjectByType<MultiplayerSessionManager>();
        if (session == null)
        {
            Debug.LogError("[Servidor] No hay MultiplayerSessionManager en la escena. Cerrando.");
            Application.Quit(1);
            yield break;
        }

        session.SetConnectionTarget(publicIp, port);
        session.StartDedicatedServer();

        // Cleared again so the loop below waits for the registration callback and not the earlier
        // room-detail one.
        done = false;
        api.RegisterHost(roomId, publicIp, port, (HostRegisterDto r, string e) =>
        {
            error = e;
            done = true;
        }, true);

        while (!done) yield return null;

        if (error != null)
        {
            Debug.LogError($"[Servidor] No se pudo registrar como anfitrion: {error}. Cerrando.");
            Application.Quit(1);
            yield break;
        }

        Debug.Log($"[Servidor] LISTO: sala #{roomId} ({ServerRoomGate.GameId}) esperando {ServerRoomGate.MatchSize} jugadores en {publicIp}:{port}.");
    }
}
