/*
 * Runs the networked Semaforo's server-side rules on a dedicated server. The session panel starts
 * that server in the constructor, which xUnit runs again for every test. The tests call server
 * methods on the player state, the elimination service and the traffic light directly, then read
 * the resulting network variables. A last test checks that the runtime prefabs carry fixed,
 * distinct GlobalObjectIdHash values and are registered with the NetworkManager.
 */
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The server-side rules of the networked Semaforo, on a dedicated server started by the panel.</summary>
public class NetworkRuleTests : GameTest
{
    public NetworkRuleTests()
    {
        MultiplayerSessionManager session = new GameObject("Panel").AddComponent<MultiplayerSessionManager>();
        // Each test instance binds its own free local port.
        session.SetConnectionTarget("127.0.0.1", FreePort());
        session.StartDedicatedServer();
        // One frame lets the server finish starting before any test body spawns or reads objects.
        Frames(1);
    }

    [Fact]
    public void PlayerState_FaultsEliminateOnceAndResetsKeepRoundWins()
    {
        GameObject runner = Object.Instantiate(NetworkRuntimePrefabs.RunnerPrefab);
        runner.SetActive(true);
        // The clone is activated and then spawned on the server, so its network variables belong
        // to a live object.
        runner.GetComponent<NetworkObject>().Spawn();
        NetworkPlayerState state = runner.GetComponent<NetworkPlayerState>();

        // The return value reports a new elimination. It is false before the runner is running,
        // true on the call that eliminates, and false again once eliminated. The last case also
        // keeps Faults at 2 and stops running.
        Assert.False(state.ServerAddFault(2));
        state.ServerSetRunning(true);
        Assert.True(state.ServerAddFault(2));
        Assert.True(state.IsEliminated.Value);
        Assert.False(state.IsRunning.Value);
        Assert.False(state.ServerAddFault(2));
        Assert.Equal(2, state.Faults.Value);

        state.ServerSetProgress(-6f);
        // Progress is clamped to 0..100: -6 gives 0 and 130 gives 100.
        Assert.Equal(0f, state.Progress.Value);
        state.ServerSetProgress(130f);
        Assert.Equal(100f, state.Progress.Value);

        state.ServerAddRoundWin();
        state.ServerResetForRound();
        Assert.Equal(0, state.Faults.Value);
        Assert.False(state.IsEliminated.Value);
        // A round reset clears faults and elimination but keeps round wins; only the championship
        // reset clears them.
        Assert.Equal(1, state.RoundWins.Value);
        state.ServerResetChampionship();
        Assert.Equal(0, state.RoundWins.Value);
    }

    [Fact]
    public void EliminationService_RanksByWinsThenProgressAndNamesTheChampion()
    {
        NetworkEliminationService service = NetworkEliminationService.Instance;
        service.ServerRegisterPlayer(1, "ana");
        service.ServerRegisterPlayer(2, "beto");
        service.ServerRegisterPlayer(3, "carla");
        // With no round wins registered there is no champion yet.
        Assert.False(service.ServerTryGetChampion(out _));

        service.ServerRegisterRoundWin(1);
        service.ServerRegisterRoundWin(2);
        service.ServerRegisterRoundWin(2);
        service.ServerRegisterRoundWin(1);
        service.ServerAccumulateProgress(1, 80f);
        service.ServerAccumulateProgress(2, 120f);
        service.ServerAccumulateProgress(2, -5f);
        // beto's total ends at 100: the 120 counts as 100 and the -5 adds nothing.
        service.ServerAccumulateProgress(3, 100f);
        service.ServerRegisterElimination(3, 1, "Movimiento en rojo");

        // ana and beto tie on two wins, and beto's progress of 100 beats ana's 80. carla has no
        // wins and ranks last despite 100 progress.
        Assert.Equal(new ulong[] { 2, 1, 3 }, service.ServerComputeRanking().Select(r => r.ClientId));
        Assert.True(service.ServerTryGetChampion(out NetworkEliminationService.RankingEntry champion));
        Assert.Equal("beto", champion.DisplayName);
        Assert.Equal(100f, champion.ProgressTotal);
        Assert.Single(service.ServerEliminations);
        // An unregistered client id gets the default "Jugador " plus its id.
        Assert.Equal("Jugador 9", service.GetDisplayName(9));

        // A new championship clears wins and eliminations but keeps the names.
        service.ServerResetChampionship();
        Assert.False(service.ServerTryGetChampion(out _));
        Assert.Empty(service.ServerEliminations);
        Assert.Equal("ana", service.GetDisplayName(1));
    }

    [Fact]
    public void TrafficLight_CyclesGreenAmberRedAndStopsOnRed()
    {
        NetworkTrafficLight light = NetworkTrafficLight.Instance;
        // The legacy state component must follow the networked light, showing Green once the cycle
        // starts.
        NetworkTrafficLightState legacy = new GameObject("Legacy Light").AddComponent<NetworkTrafficLightState>();
        Assert.True(light.IsRedPhase);

        light.ServerStartCycle();
        Assert.True(light.IsGreenPhase);
        Assert.True(light.IsCycling.Value);
        Assert.Equal(TrafficLightController.LightState.Green, legacy.CurrentLight);
        // The Until timeouts bound each phase: green ends within 3 s, amber within 1 s and red
        // within 3 s.
        Until(() => !light.IsGreenPhase, 3f);
        Assert.True(light.IsAmberPhase);
        Until(() => !light.IsAmberPhase, 1f);
        Assert.True(light.IsRedPhase);
        Until(() => !light.IsRedPhase, 3f);
        Assert.True(light.IsGreenPhase);
        // TimeInCurrentPhase restarts near zero when a new phase begins.
        Assert.True(light.TimeInCurrentPhase < 0.1);

        light.ServerStopCycle();
        // Four seconds is longer than any single phase, yet after a stop the light must stay red
        // and report not cycling.
        Seconds(4f);
        Assert.True(light.IsRedPhase);
        Assert.False(light.IsCycling.Value);
        // A phase value outside the defined ones maps to the legacy Red state.
        Assert.Equal(TrafficLightController.LightState.Red, NetworkTrafficLight.ToLegacyLightState((NetworkTrafficLight.LightPhase)9));
    }

    [Fact]
    public void RuntimePrefabs_HaveStableDistinctHashes()
    {
        // The hash is a private field of NetworkObject, so it is read by reflection.
        FieldInfo field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic);
        uint[] hashes = new[]
        {
            NetworkRuntimePrefabs.RunnerPrefab,
            NetworkRuntimePrefabs.MatchPrefab,
            NetworkRuntimePrefabs.ArithmeticMatchPrefab,
            NetworkRuntimePrefabs.ArithmeticPlayerPrefab
        }.Select(prefab => (uint)field.GetValue(prefab.GetComponent<NetworkObject>())).ToArray();

        // FNV-1a of the prefab names, the same on every machine.
        Assert.Equal(111540532u, hashes[0]);
        Assert.Equal(281099363u, hashes[1]);
        // Netcode matches prefabs by this hash, so all four must differ.
        Assert.Equal(4, hashes.Distinct().Count());
        // The arithmetic player prefab must be in NetworkConfig.Prefabs so the server can spawn
        // it.
        Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(NetworkRuntimePrefabs.ArithmeticPlayerPrefab));
    }
}
