/*
 * Match opcodes as long constants in two numbered blocks: 1 to 15 for game actions such as
 * drawing, laying off and discarding, and 100 upward for state, error and end-of-hand or game
 * codes.
 */
namespace Okey17.Net
{
    /// <summary>Match opcodes.</summary>
    public static class Op
    {
        public const long Draw = 1;
        public const long TakeDiscard = 2;
        public const long ReturnDiscard = 3;
        public const long Open = 4;
        public const long AddMeld = 5;
        public const long LayOff = 6;
        public const long LayOffPair = 7;
        public const long SwapOkey = 8;
        public const long Discard = 9;
        public const long Arrange = 10;
        public const long Emote = 11;
        public const long FillBots = 12;
        public const long Rematch = 13;
        public const long ChangeSeat = 14;
        public const long UndoLayOff = 15;

        /// <summary>
        /// Numbering jumps to 100 here, leaving 16 to 99 unused between the two blocks.
        /// </summary>
        public const long State = 100;
        public const long Error = 101;
        public const long HandEnd = 102;
        public const long GameEnd = 103;
        public const long Arrangement = 104;
        public const long EmoteSeen = 105;
    }
}
