/*
 * Checks the dedicated room server two ways. One runs as a Player process started with -server
 * arguments. The other runs in this process through ServerRoomGate and MultiplayerSessionManager.
 * Both talk to the backend from StartBackend. Its room API shows the registered host and the room
 * status, and its output counts the events the gate posts. The second test follows a room from
 * ticket checks at connection, through the match, to the prize settlement and the winner's wallet
 * balance.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The dedicated room server and its gate, against the backend stand-in.</summary>
public class RoomServerTests : GameTest
{
    [Fact]
    public void DedicatedServer_ReadsTheRoomStartsAndRegistersTheHost()
    {
        string url = StartBackend();
        int port = FreePort();
        StringWriter server = new StringWriter();
        // Both -ROOMID 2 and -roomId 9 are passed, and the ready line expects sala #2. The backend
        // URL carries a trailing slash.
        StartPlayer($"Semaforo -server -ROOMID 2 -roomId 9 -publicIp 127.0.0.1 -port {port} -backendUrl {url}/ -matchKey dev-match-key-local", server);

        WaitForOutput(server, $"[Servidor] LISTO: sala #2 (aritmetica) esperando 2 jugadores en 127.0.0.1:{port}.");
        // Registering as host writes the public IP and the port into the room record.
        string room = Get(url + "/api/rooms/2");
        Assert.Contains("\"matchHost\":\"127.0.0.1\"", room);
        Assert.Contains($"\"matchPort\":{port}", room);

        StringWriter missing = new StringWriter();
        // Without a room id the server prints the missing-arguments message and exits with code 1.
        Process noRoom = StartPlayer($"Semaforo -server -publicIp 127.0.0.1 -port {port} -backendUrl {url}", missing);
        Assert.Equal(1, ExitCode(noRoom));
        Assert.True(Printed(missing, "[Servidor] Faltan argumentos"));

        StringWriter wrongKey = new StringWriter();
        // A wrong match key makes the backend refuse the host registration, and the process exits
        // with code 1.
        Process refused = StartPlayer($"Semaforo -server -roomId 1 -publicIp 127.0.0.1 -port {FreePort()} -backendUrl {url} -matchKey otra", wrongKey);
        Assert.Equal(1, ExitCode(refused));
        Assert.True(Printed(wrongKey, "[Servidor] No se pudo registrar como anfitrion: Llave de servidor invalida."));
    }

    [Fact]
    public async Task RoomGate_VerifiesTicketsLogsEventsAndSettlesTheRoom()
    {
        StringWriter backend = new StringWriter();
        string url = StartBackend(backend);
        // The gate sends this key to the backend, and RoomId and MatchSize must be set before the
        // scene loads.
        System.Environment.SetEnvironmentVariable("ELRETO_MATCH_KEY", "dev-match-key-local");
        ServerRoomGate.RoomId = 1;
        ServerRoomGate.MatchSize = 2;
        Scenes.Load("Semaforo", false);
        Frames(2);
        GameManager.Instance.config.trackLength = 3f;
        GameManager.Instance.config.countdownDuration = 1f;
        int port = FreePort();
        MultiplayerSessionManager session = Object.FindFirstObjectByType<MultiplayerSessionManager>();
        // The session listens on the free port as a dedicated server with no local runner.
        session.SetConnectionTarget("127.0.0.1", port);
        session.StartDedicatedServer();
        Frames(1);
        NetworkMatchManager match = NetworkMatchManager.Instance;
        match.resultDisplayTime = 0.5f;
        Assert.Equal(2, match.MinPlayersRequired.Value);

        // ana runs all the time: on a 3-unit track she is over the line within the first green.
        StartPlayer("Semaforo", new StringWriter(), "ticket 1 T-1-ANA", $"type 1 {port}", "click CLIENT", "hold W 600");
        Until(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 1, 60f, realTime: true);
        // The runner's display name is the account behind its ticket.
        Assert.Equal("ana", NetworkRunner.All.Single().State.DisplayName.Value.ToString());

        StringWriter stranger = new StringWriter();
        StartPlayer("Semaforo", stranger, "ticket 1 T-1-FALSO", $"type 1 {port}", "click CLIENT");
        // A ticket that is not valid for room 1 is refused. The server logs it, the client prints
        // the reason, and one client stays connected.
        Until(() => Logged("rechazada: Ticket no valido para la sala #1."), 60f, realTime: true);
        Until(() => Printed(stranger, "Conexion rechazada: Ticket no valido para la sala #1."), 30f, realTime: true);
        Assert.Single(NetworkManager.Singleton.ConnectedClientsIds);

        StartPlayer("Semaforo", new StringWriter(), "ticket 1 T-1-BETO", $"type 1 {port}", "click CLIENT");
        // The second valid ticket reaches MatchSize 2, so the match leaves the lobby without a
        // forced start.
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing, 60f, realTime: true);
        Assert.Equal(new[] { "ana", "beto" }, NetworkRunner.All.Select(r => r.State.DisplayName.Value.ToString()));
        Until(() => Get(url + "/api/rooms/1").Contains("\"status\":\"running\""), 10f, realTime: true);

        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Finished, 60f, realTime: true);
        Assert.Equal("ana", match.ChampionName.Value.ToString());
        // Settlement is logged once the champion is decided, and the room status then reads
        // finished.
        Until(() => Logged("[Gate] Sala #1 liquidada: 20 diamantes para ana."), 10f, realTime: true);
        Assert.Contains("\"status\":\"finished\"", Get(url + "/api/rooms/1"));
        // The log holds ana's and beto's connections, a round_win for each of ana's three rounds and the champion.
        Until(() => Printed(backend, "(6 en total)"), 30f, realTime: true);

        // The prize reached ana's wallet.
        using (HttpClient portal = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
        {
            // Logs in as the winner with a cookie container, so /api/session answers for that
            // account. The expected balance is 120 diamonds.
            await portal.PostAsync(url + "/api/login", new StringContent("{\"username\":\"ana\",\"password\":\"ana123\"}", Encoding.UTF8, "application/json"));
            Assert.Contains("\"diamonds\":120", await portal.GetStringAsync(url + "/api/session"));
        }
    }
}
