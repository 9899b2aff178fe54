/*
 * Declares plain data shapes for a backend's requests and replies: login, wallet balance, games,
 * rooms, tickets, match results and match events. Every class is marked [Serializable] and has
 * only public fields, with no properties or logic, so a field-based serializer can map each field
 * by its exact name. Larger replies nest the smaller shapes, such as arrays of games or rooms, and
 * a single room with its player names.
 */
using System;

namespace ElReto.Backend
{
    /// <summary>
    /// Reply shape with only the ok flag and the errores array of strings; it has none of the
    /// payload fields the other replies carry.
    /// </summary>
    [Serializable]
    public class ApiErrorDto
    {
        public bool ok;
        public string[] errores;
    }

    [Serializable]
    public class LoginRequestDto
    {
        public string username;
        public string password;
    }

    [Serializable]
    public class LoginResponseDto
    {
        public bool ok;
        public string mensaje;
        public string username;
        public string avatar;
    }

    [Serializable]
    public class WalletDto
    {
        public bool ok;
        public string username;
        public int diamonds;
        /// <summary>
        /// deposited is the only fractional amount in the wallet; diamonds and won are whole
        /// numbers.
        /// </summary>
        public float deposited;
        public int won;
    }

    [Serializable]
    public class GameDto
    {
        public string id;
        public string name;
        public string category;
    }

    [Serializable]
    public class GamesDto
    {
        public bool ok;
        public GameDto[] games;
    }

    [Serializable]
    public class RoomDto
    {
        /// <summary>
        /// roomId is a long here, as in every other class that carries a room id.
        /// </summary>
        public long roomId;
        public string gameId;
        public string gameName;
        public string category;
        public string status;
        public int minPlayers;
        public int maxPlayers;
        public int currentPlayers;
        public int entryFee;
        public int teamSize;
        public int estimatedPrizePool;
        /// <summary>
        /// startsAt stays a string; nothing in these classes parses it into a time value.
        /// </summary>
        public string startsAt;
        public string matchHost;
        public int matchPort;
        public bool joined;
    }

    [Serializable]
    public class RoomDetailDto
    {
        public bool ok;
        public RoomDto room;
        /// <summary>
        /// players is an array of names held beside the room, not a field of RoomDto itself.
        /// </summary>
        public string[] players;
    }

    [Serializable]
    public class HostRegisterRequestDto
    {
        public string address;
        public int port;
    }

    [Serializable]
    public class HostRegisterDto
    {
        public bool ok;
        public long roomId;
        public string matchHost;
        public int matchPort;
    }

    [Serializable]
    public class RoomsDto
    {
        public bool ok;
        public RoomDto[] rooms;
    }

    [Serializable]
    public class JoinLeaveDto
    {
        public bool ok;
        public long roomId;
        public string status;
        public int currentPlayers;
        public int estimatedPrizePool;
        public int diamonds;
        public string mensaje;
    }

    [Serializable]
    public class TicketDto
    {
        public bool ok;
        public long roomId;
        public string gameId;
        public string ticket;
        public string username;
    }

    [Serializable]
    public class VerifyRequestDto
    {
        public string ticket;
    }

    [Serializable]
    public class VerifyDto
    {
        public bool ok;
        public bool valid;
        public long playerId;
        public string username;
        public string avatar;
        public string motivo;
    }

    [Serializable]
    public class StartRoomDto
    {
        public bool ok;
        public long roomId;
        public string status;
    }

    [Serializable]
    public class FinishRequestDto
    {
        public string winnerUsername;
    }

    [Serializable]
    public class FinishRoomDto
    {
        public bool ok;
        public long roomId;
        public string status;
        public string winner;
        public int premio;
        public string mensaje;
    }

    [Serializable]
    public class MatchEventItemDto
    {
        public string username;
        /// <summary>
        /// The @ prefix lets the C# keyword event serve as the field name, so the field is named
        /// event without the prefix.
        /// </summary>
        public string @event;
        public int round;
        public string detail;
        /// <summary>
        /// serverTime is a double, while round is a whole number.
        /// </summary>
        public double serverTime;
    }

    [Serializable]
    public class MatchEventsRequestDto
    {
        public MatchEventItemDto[] events;
    }

    [Serializable]
    public class MatchEventsResponseDto
    {
        public bool ok;
        public int guardados;
    }

    [Serializable]
    public class ConnectionPayloadDto
    {
        /// <summary>
        /// Holds the same roomId, ticket and username fields as TicketDto, without its ok and
        /// gameId fields.
        /// </summary>
        public long roomId;
        public string ticket;
        public string username;
    }
}
