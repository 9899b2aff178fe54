// Plain stand-in for the game's backend server (the portal API that ElRetoApiClient and the
// dedicated room server call): an ASP.NET Core minimal app that keeps users, sessions, rooms and
// match logs in memory, seeded from seed.json. Nothing is saved; a restart goes back to the seed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ElReto.BackendStandIn
{
    public static class Program
    {
        private const string SessionCookie = "elreto_session";
        private const string MatchKeyHeader = "X-Match-Key";

        /// <summary>
        /// No naming policy, so every JSON name is the member name as written (ok, errores, event...).
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = null,
            IncludeFields = true
        };

        /// <summary>
        /// One lock guards the seed data and the sessions; every handler is short.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SeedUser> Sessions = new Dictionary<string, SeedUser>();
        private static SeedData data;
        private static string matchKey;

        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            // Per-request framework logs are hidden so the [Backend] lines stand out.
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            WebApplication app = builder.Build();

            string seedPath = Path.GetFullPath(app.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            data = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(seedPath), Json);
            string fromEnv = Environment.GetEnvironmentVariable("ELRETO_MATCH_KEY");
            matchKey = string.IsNullOrEmpty(fromEnv) ? "dev-match-key-local" : fromEnv;
            Console.WriteLine($"[Backend] Semilla {seedPath}: {data.users.Count} usuarios, {data.rooms.Count} salas.");

            // Typed as Func so the handler's IResult is written; a bare HttpContext lambda would bind
            // as a RequestDelegate and drop it.
            app.MapPost("/api/login", (Func<HttpContext, Task<IResult>>)Login);
            app.MapGet("/api/session", (Func<HttpContext, IResult>)Session);
            app.MapGet("/api/rooms/{id}", (Func<string, IResult>)GetRoom);
            app.MapPost("/api/rooms/{id}/host", (HttpContext context, string id) => HostCall(context, id, RegisterHost));
            app.MapPost("/api/rooms/{id}/verify", (HttpContext context, string id) => HostCall(context, id, Verify));
            app.MapPost("/api/rooms/{id}/events", (HttpContext context, string id) => HostCall(context, id, Events));
            app.MapPost("/api/rooms/{id}/start", (HttpContext context, string id) => HostCall(context, id, Start));
            app.MapPost("/api/rooms/{id}/finish", (HttpContext context, string id) => HostCall(context, id, Finish));
            app.Run();
        }

        private static async Task<IResult> Login(HttpContext context)
        {
            RequestBody body = await ReadBody(context);
            if (string.IsNullOrWhiteSpace(body.username) || string.IsNullOrEmpty(body.password))
            {
                return Fail(400, "Escribe tu usuario y contrasena.");
            }

            lock (Gate)
            {
                string login = body.username.Trim();
                SeedUser user = data.users.FirstOrDefault(u =>
                    string.Equals(u.username, login, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.email, login, StringComparison.OrdinalIgnoreCase));
                if (user == null || user.password != body.password)
                {
                    return Fail(401, "Usuario o contrasena incorrectos.");
                }

                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                Sessions[token] = user;
                context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
                return Results.Json(new { ok = true, mensaje = $"Bienvenido, {user.username}.", user.username, user.avatar }, Json);
            }
        }

        private static IResult Session(HttpContext context)
        {
            lock (Gate)
            {
                string token = context.Request.Cookies[SessionCookie];
                if (token == null || !Sessions.TryGetValue(token, out SeedUser user))
                {
                    return Fail(401, "No hay sesion activa.");
                }

                return Results.Json(new { ok = true, user.username, user.diamonds, user.deposited, user.won }, Json);
            }
        }

        private static IResult GetRoom(string id)
        {
            lock (Gate)
            {
                SeedRoom room = FindRoom(id);
                if (room == null)
                {
                    return NoRoom(id);
                }

                int count = room.players.Count;
                var view = new
                {
                    room.roomId, room.gameId, room.gameName, room.category, room.status,
                    room.minPlayers, room.maxPlayers, currentPlayers = count, room.entryFee, room.teamSize,
                    estimatedPrizePool = room.entryFee * count, room.startsAt, room.matchHost, room.matchPort,
                    joined = false
                };
                return Results.Json(new { ok = true, room = view, players = room.players.Select(p => p.username).ToArray() }, Json);
            }
        }

        /// <summary>
        /// Runs a host call under the lock once the match key (401) and the room (404) check out.
        /// </summary>
        private static async Task<IResult> HostCall(HttpContext context, string id, Func<SeedRoom, RequestBody, IResult> action)
        {
            RequestBody body = await ReadBody(context);
            lock (Gate)
            {
                if (context.Request.Headers[MatchKeyHeader].ToString() != matchKey)
                {
                    return Fail(401, "Llave de servidor invalida.");
                }

                SeedRoom room = FindRoom(id);
                return room == null ? NoRoom(id) : action(room, body);
            }
        }

        private static IResult RegisterHost(SeedRoom room, RequestBody body)
        {
            if (string.IsNullOrWhiteSpace(body.address))
            {
                return Fail(400, "Falta la direccion del anfitrion.");
            }

            room.matchHost = body.address;
            room.matchPort = body.port;
            return Results.Json(new { ok = true, room.roomId, room.matchHost, room.matchPort }, Json);
        }

        private static IResult Verify(SeedRoom room, RequestBody body)
        {
            if (room.status == "finished")
            {
                return Results.Json(new { ok = true, valid = false, motivo = $"La sala #{room.roomId} ya termino." }, Json);
            }

            SeedPlayer player = room.players.FirstOrDefault(p => body.ticket != null && p.ticket == body.ticket);
            SeedUser user = player == null ? null : FindUser(player.username);
            if (user == null)
            {
                return Results.Json(new { ok = true, valid = false, motivo = $"Ticket no valido para la sala #{room.roomId}." }, Json);
            }

            long playerId = data.users.IndexOf(user) + 1;
            return Results.Json(new { ok = true, valid = true, playerId, user.username, user.avatar, motivo = (string)null }, Json);
        }

        private static IResult Events(SeedRoom room, RequestBody body)
        {
            if (body.events == null)
            {
                return Fail(400, "Falta la lista de eventos.");
            }

            room.events.AddRange(body.events);
            Console.WriteLine($"[Backend] Sala #{room.roomId}: {body.events.Count} eventos guardados ({room.events.Count} en total).");
            return Results.Json(new { ok = true, guardados = body.events.Count }, Json);
        }

        private static IResult Start(SeedRoom room, RequestBody body)
        {
            if (room.status == "finished")
            {
                return Fail(409, $"La sala #{room.roomId} ya fue liquidada.");
            }

            room.status = "running";
            return Results.Json(new { ok = true, room.roomId, room.status }, Json);
        }

        private static IResult Finish(SeedRoom room, RequestBody body)
        {
            if (room.status == "finished")
            {
                return Fail(409, $"La sala #{room.roomId} ya fue liquidada.");
            }

            string name = body.winnerUsername ?? string.Empty;
            SeedUser winner = room.players.Any(p => string.Equals(p.username, name, StringComparison.OrdinalIgnoreCase)) ? FindUser(name) : null;
            if (winner == null)
            {
                return Fail(400, $"{name} no juega en la sala #{room.roomId}.");
            }

            int premio = room.entryFee * room.players.Count;
            winner.diamonds += premio;
            room.status = "finished";
            string mensaje = $"Sala #{room.roomId} liquidada: {premio} diamantes para {winner.username}.";
            Console.WriteLine($"[Backend] {mensaje}");
            return Results.Json(new { ok = true, room.roomId, room.status, winner = winner.username, premio, mensaje }, Json);
        }

        private static SeedRoom FindRoom(string id)
        {
            return long.TryParse(id, out long roomId) ? data.rooms.FirstOrDefault(r => r.roomId == roomId) : null;
        }

        private static SeedUser FindUser(string username)
        {
            return data.users.FirstOrDefault(u => string.Equals(u.username, username, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the body as JSON whatever its content type; an empty or malformed body reads as
        /// an empty one, so the routes only check the fields they need.
        /// </summary>
        private static async Task<RequestBody> ReadBody(HttpContext context)
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<RequestBody>(context.Request.Body, Json) ?? new RequestBody();
            }
            catch (JsonException)
            {
                return new RequestBody();
            }
        }

        private static IResult Fail(int status, string message)
        {
            return Results.Json(new { ok = false, errores = new[] { message } }, Json, statusCode: status);
        }

        private static IResult NoRoom(string id)
        {
            return Fail(404, $"La sala #{id} no existe.");
        }
    }
}
