/*
 * Holds the serializable message shapes the client and server exchange. Some are views the client
 * receives, such as the full table state, the end of a hand and the end of a game. Others are
 * request bodies for moves and REST calls, and one is the error report that ErrorReporter builds
 * from Unity exceptions and queues for sending. Each type is only public fields under
 * [Serializable], the form Unity's serializer reads and writes, so field names and types make up
 * the wire format and renaming one changes that format.
 */
using System;
using Nakama;
using UnityEngine;

namespace Okey17.Net {
    [Serializable] public class EmoteReq { public int code; }
    [Serializable] public class EmoteMsg { public int seat; public int code; }
    public static class Emotes {
        /// <summary>
        /// Eight fixed phrases; only their order ties a position to a phrase, so inserting or
        /// reordering entries changes which phrase every later index yields.
        /// </summary>
        public static readonly string[] Texts =
        { "Merhaba!", "Bravo!", "Hadi ama!", "Şanslısın!", "Güzel hamle", "Düşünüyorum...", "Ha ha!", "Tebrikler!" };
    }
    [Serializable] public class RevealView { public int seat; public TileView[] tiles; }
    [Serializable] public class TileView { public int id; public string color; public int num; public bool fake; }
    [Serializable] public class SeatView {
        public int seat; public string username; public bool bot; public bool connected;
        public int tileCount; public string opened; public TileView[] discards;
        public int avatar;
        public string userId;
    }
    [Serializable] public class RoomView { public string code; public bool isPrivate; public int ownerSeat; }
    [Serializable] public class RematchView { public bool[] ready; public int secondsLeft; }
    [Serializable] public class TableConfigView {
        /// <summary>
        /// Comma-separated declarations; each bool starts false and each int starts at 0 until set.
        /// </summary>
        public bool assisted, doubling, hardcore;
        public int entry, turnSeconds;
    }
    [Serializable] public class OkeyInfo {
        public string color; public int num; public bool rocket; public int multiplier;
        public int[] jokerIds;
        public int indicatorTwinId;
    }
    [Serializable] public class MeldView {
        public int id; public int owner; public string kind; public TileView[] tiles;
    }
    [Serializable] public class PenaltyView { public int seat; public int amount; public string reason; }
    /// <summary>
    /// One view per receiving client: only this seat's tiles arrive as full TileView entries in
    /// hand, while every SeatView carries just a tileCount plus its public discards and opened
    /// value.
    /// </summary>
    [Serializable] public class PlayerView {
        public int you;
        public int handIndex;
        public int hands;
        public TableConfigView config;
        public string phase;
        public RoomView room;
        public int gameNo;
        public RematchView rematch;
        public int current;
        public string turnPhase;
        public int turnSecondsLeft;
        public TileView indicator;
        public TileView finishTile;
        public OkeyInfo okey;
        public int deckCount;
        public TileView[] hand;
        public SeatView[] seats;
        public MeldView[] melds;
        public int highestOpening;
        public PenaltyView[] penalties;
        public int[] totals;
        public bool canUndo;
        public SheetRow[] sheet;
        public LogEntry[] log;
    }
    [Serializable] public class SheetRow {
        public int hand; public string label; public int seat; public int[] values;
    }
    [Serializable] public class LogEntry { public int n; public int seat; public string text; }

    // Elin ve oyunun sonu ayrı mesajlardır.
    [Serializable] public class EndLine { public int seat; public string kind; public int amount; public string note; }
    [Serializable] public class FinishView { public int seat; public bool nobodyOpenedBefore, finishedWithPairs, discardedOkey; }
    /// <summary>
    /// Gives what a finished hand shows: who finished and how, score lines, penalties, per-hand and
    /// running totals, and the tiles revealed per seat in RevealView entries.
    /// </summary>
    [Serializable] public class HandEndMsg {
        public int handIndex;
        public FinishView finish;
        public EndLine[] lines;
        public PenaltyView[] penalties;
        public int[] handTotals;
        public int[] totals;
        public RevealView[] revealed;
        public int pauseSeconds;
    }
    [Serializable] public class GameEndMsg {
        public int[] totals;
        public int[] ranks;
        public int[] payouts;
        public int fee;
    }
    [Serializable] public class ErrorMsg { public string message; }

    // İstekler
    [Serializable] public class MeldReq { public string kind; public int[] tileIds; }
    [Serializable] public class OpenReq { public string type; public MeldReq[] melds; }
    [Serializable] public class LayOffReq { public int meldId; public int[] tileIds; public string side; }
    [Serializable] public class LayOffPairReq { public int targetSeat; public int[] tileIds; }
    [Serializable] public class SwapReq { public int meldId; public int tileId; }
    [Serializable] public class DiscardReq { public int tileId; }
    [Serializable] public class ArrangeReq { public string type; }

    /// <summary>
    /// Reuses MeldReq for its melds, so an arrangement's melds have the same kind-plus-tile-id
    /// shape that OpenReq sends.
    /// </summary>
    [Serializable] public class ArrangementMsg { public string type; public int value; public MeldReq[] melds; }
    [Serializable] public class MatchIdMsg { public string matchId; }

    // ==================================================================
    // REST istek/cevap modelleri
    // ==================================================================

    [Serializable] public class TableSettings {
        public int entry = 1000;
        public bool assisted = true;
        public bool doubling;
        public bool hardcore;
        public int hands = 1;
    }
    /// <summary>
    /// Shares most fields with TableSettings but has no initializers, so each field is 0 or false
    /// unless copied in.
    /// </summary>
    [Serializable] public class CreateMatchReq {
        public int entry; public bool assisted; public bool doubling; public bool hardcore;
        public int hands; public int bots;
        public int botDelaySeconds;
        public int turnSeconds;
        /// <summary>
        /// The @ only escapes the C# keyword; the field's name is still "private".
        /// </summary>
        public bool @private;
    }
    [Serializable] public class CreateMatchRes { public string matchId; public string code; }
    [Serializable] public class JoinCodeReq { public string code; }
    [Serializable] public class UserReq { public string userId; }
    [Serializable] public class UpdateProfileReq { public string displayName; public int avatar; }
    [Serializable] public class OkRes { public bool ok; public string error; }
    [Serializable] public class ServerStatus { public bool maintenance; public string message; }
    [Serializable] public class SeatReq { public int seat; }

    /// <summary>
    /// İstemcinin beklenmeyen hatalarının otomatik raporu; ErrorReporter.Flush() ile gönderilir.
    /// </summary>
    [Serializable] public class ErrorReport {
        /// <summary>
        /// Filled from Unity's exception log callback; together with the first stack line it forms
        /// the key ErrorReporter uses to drop repeats.
        /// </summary>
        public string message;
        public string stack;
        public string platform;
        public string version;
        /// <summary>
        /// Result of the screen callback given to ErrorReporter.Init, or an empty string if Init
        /// was never called or got null.
        /// </summary>
        public string where;
        /// <summary>
        /// Starts at 1. The same object sits in both the seen map and the send queue, so repeats
        /// counted before it is sent go out with it. Repeats after sending only change this object,
        /// and since its key stays in seen it is never queued again.
        /// </summary>
        public int count;
    }

    [Serializable] public class DailyView { public bool available; public int amount; public int streak; }
    [Serializable] public class ClaimDailyRes { public bool ok; public string error; public int amount; public int streak; public long chips; }
    [Serializable] public class DeleteAccountReq { public string confirm; }
    [Serializable] public class ResetRequestReq { public string email; }
    [Serializable] public class ResetConfirmReq { public string email; public string code; public string password; }
    [Serializable] public class StatsView {
        public int games; public int wins; public int top2; public int handsPlayed; public int handsWon;
        /// <summary>
        /// Chip sums are long, unlike the int game counters above.
        /// </summary>
        public long chipsNet; public long bestWin;
    }
    [Serializable] public class ProfileView {
        public string userId; public string username; public string displayName;
        public int avatar; public long chips;
        public StatsView stats;
        public bool hasEmail; public bool self; public DailyView daily;
    }
    [Serializable] public class RoomRow {
        public string matchId; public string code; public string owner;
        public int players; public int entry; public int hands;
        public bool assisted, doubling, hardcore;
    }
    [Serializable] public class RoomList { public RoomRow[] matches; }
    /// <summary>
    /// Besides ok, carries the amount, a wait in seconds and the resulting chip balance as a long.
    /// </summary>
    [Serializable] public class EasterRes { public bool ok; public int amount; public int waitSeconds; public long chips; }
}
