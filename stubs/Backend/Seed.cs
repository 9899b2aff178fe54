using System.Collections.Generic;

namespace ElReto.BackendStandIn
{
    /// <summary>
    /// Shapes of seed.json and of the request bodies. Field names are the JSON names, exactly as the
    /// game's DTOs spell them, because Unity's JsonUtility matches by exact name.
    /// </summary>
    public class SeedData
    {
        public List<SeedUser> users = new List<SeedUser>();
        public List<SeedRoom> rooms = new List<SeedRoom>();
    }

    public class SeedUser
    {
        public string username;
        public string email;
        public string password;
        public string avatar;
        public int diamonds;
        public float deposited;
        public int won;
    }

    public class SeedPlayer
    {
        public string username;
        public string ticket;
    }

    public class SeedRoom
    {
        public long roomId;
        public string gameId;
        public string gameName;
        public string category;
        public string status;
        public int minPlayers;
        public int maxPlayers;
        public int entryFee;
        public int teamSize;
        public string startsAt;
        public List<SeedPlayer> players = new List<SeedPlayer>();
        public string matchHost;
        public int matchPort;
        /// <summary>
        /// The match log received from the room's host; kept in memory only.
        /// </summary>
        public List<MatchEvent> events = new List<MatchEvent>();
    }

    public class MatchEvent
    {
        public string username;
        public string @event;
        public int round;
        public string detail;
        public double serverTime;
    }

    /// <summary>
    /// Every request body the API reads, in one shape; each route uses its own fields.
    /// </summary>
    public class RequestBody
    {
        public string username;
        public string password;
        public string address;
        public int port;
        public string ticket;
        public List<MatchEvent> events;
        public string winnerUsername;
    }
}
