/*
 * Checks the single-player Semaforo rules on a freshly loaded scene for each test. The constructor
 * loads the scene and keeps GameManager.Instance. StartRound confirms the avatar, starts the
 * countdown and waits for Playing. The tests record the light's phase changes and let rounds end
 * by time limit or at the finish. One test places the player beside a roller to check elimination
 * by hazard.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The rules the Semaforo round rests on: the light's cycle, the rivals and the hazards.</summary>
public class SemaforoRuleTests : GameTest
{
    private readonly GameManager manager;

    public SemaforoRuleTests()
    {
        Scenes.Load("Semaforo", false);
        Frames(2);
        manager = GameManager.Instance;
    }

    private void StartRound()
    {
        // The avatar must be confirmed before StartCountdown is called.
        manager.ConfirmAvatarSelection();
        manager.StartCountdown();
        Until(() => manager.CurrentState == GameManager.GameState.Playing);
    }

    [Fact]
    public void Light_CyclesGreenAmberRedWithTheConfigTimesAndStopsOnRed()
    {
        Assert.True(TrafficLightController.Instance.IsRed());
        Seconds(2f);
        Assert.True(TrafficLightController.Instance.IsRed());
        StartRound();

        List<(TrafficLightController.LightState state, float seconds)> phases = new List<(TrafficLightController.LightState, float)>();
        // Each LightChanged event appends the new state with Time.time, so the gap between
        // neighbouring entries is the length of a phase.
        TrafficLightController.Instance.LightChanged += state => phases.Add((state, Time.time));
        Seconds(20f);
        // Index i runs from 1 to Count−2: the first entry has no predecessor to check its order
        // against, and the last has no following entry to measure its length.
        for (int i = 1; i < phases.Count - 1; i++)
        {
            float length = phases[i + 1].seconds - phases[i].seconds;
            // Green follows Red, and any other state is followed by the next enum value. The enum
            // must therefore list Amber right after Green and Red after Amber.
            Assert.Equal(phases[i - 1].state == TrafficLightController.LightState.Red ? TrafficLightController.LightState.Green : phases[i - 1].state + 1, phases[i].state);
            (float min, float max) = phases[i].state switch
            {
                TrafficLightController.LightState.Green => (0.8f, 2.5f),
                TrafficLightController.LightState.Amber => (0.45f, 0.45f),
                _ => (0.6f, 2f)
            };
            // One frame of slack on each side allows for changes that land between frames.
            Assert.InRange(length, min - Frame, max + Frame);
        }

        // After EndGame the light must settle on red and stay there.
        manager.EndGame("Rival 1");
        Seconds(5f);
        Assert.True(TrafficLightController.Instance.IsRed());
    }

    [Fact]
    public void Rivals_RunOnGreenAndAtTheTimeLimitTheLeaderWins()
    {
        manager.config.roundDuration = 4f;
        StartRound();
        Until(() => manager.CurrentState != GameManager.GameState.Playing, 5f);

        // The leader is the non-eliminated competitor with the most progress; the player never
        // pressed a key and stays at 0.
        AICompetitorController leader = manager.Competitors.Where(c => !c.IsEliminated()).OrderByDescending(c => c.GetProgress()).First();
        Assert.True(leader.GetProgress() > 0f);
        Assert.Equal(0f, manager.LocalPlayer.GetProgress());
        Assert.Equal(leader.GetDisplayName(), manager.LastRoundWinner);
    }

    [Fact]
    public void Rival_ReachingTheFinishWinsTheRound()
    {
        // With the course's hazards switched off, the rivals run the whole track.
        foreach (ObstacleHazard hazard in Object.FindObjectsByType<ObstacleHazard>(FindObjectsSortMode.None))
        {
            // Disabling every collider under each hazard keeps rivals from being knocked out on
            // the way.
            foreach (Collider collider in hazard.GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }
        }
        StartRound();
        Until(() => manager.CurrentState != GameManager.GameState.Playing, 120f);

        AICompetitorController winner = manager.Competitors.Single(c => c.GetDisplayName() == manager.LastRoundWinner);
        Assert.Equal(100f, winner.GetProgress());
        // The winner's index in Competitors is the key for its round-win count.
        Assert.Equal(1, manager.GetCompetitorRoundWins(System.Array.IndexOf(manager.Competitors, winner)));
    }

    [Fact]
    public void Hazards_RollerEliminatesThePlayerButTheFloorAndMarkingsDoNot()
    {
        StartRound();
        PlayerController player = manager.LocalPlayer;
        CharacterController body = player.GetComponent<CharacterController>();
        // The CharacterController is switched off while the transform is moved, so it does not put
        // the body back.
        body.enabled = false;
        // Places the player at x = −5.4, two units short of 36% of the track length.
        player.transform.position = new Vector3(-5.4f, 1f, manager.config.trackLength * 0.36f - 2f);
        body.enabled = true;

        // Standing on the floor and the lane markings for a while costs nothing.
        Seconds(1f);
        Assert.False(player.IsEliminated());
        // Runs only on green, so the elimination must come from the roller and not from a fault.
        Until(() =>
        {
            if (TrafficLightController.Instance.IsGreen())
            {
                InputState.Hold(Key.W, 0f);
            }
            return player.IsEliminated();
        });
        Assert.True(Logged("Eliminado por obstaculo: Rodillo 1"));
    }
}
