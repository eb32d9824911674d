// The rules the jobs rest on: TileLogic's melds, swaps, işlek tiles, rack groups and lay-off plans.
using System.Collections.Generic;
using System.Linq;
using Okey17.Game;
using Okey17.Net;
using Okey17.UI;
using Xunit;

namespace Okey17.Tests
{
    public class TileLogicTests
    {
        // Okey is red 10 (ids 45, 46); the indicator red 9 has its twin at id 43.
        static readonly OkeyInfo Okey = new OkeyInfo { color = "red", num = 10, jokerIds = new[] { 45, 46 }, indicatorTwinId = 43, multiplier = 5 };
        /// <summary>
        /// Ids start at 200 and rise with each call, so made tiles never share an id with each
        /// other or with 43, 45, 46 or 104.
        /// </summary>
        static int next = 200;
        static TileView T(string color, int num) => new TileView { id = next++, color = color, num = num };
        /// <summary>
        /// Id 45 is one of the okey's joker ids, so this tile plays wild in the checks below.
        /// </summary>
        static readonly TileView Joker = new TileView { id = 45, color = "red", num = 10 };
        /// <summary>
        /// The fake okey is marked only by its flag, with no colour or number.
        /// </summary>
        static readonly TileView Fake = new TileView { id = 104, color = "", fake = true };
        static List<TileView> L(params TileView[] t) => t.ToList();

        [Fact]
        public void Runs_AreOneColourConsecutiveAndNeverWrap()
        {
            // A run sums its numbers, read in either order.
            Assert.Equal(6 + 7 + 8, TileLogic.RunValue(L(T("red", 6), T("red", 7), T("red", 8)), Okey));
            Assert.Equal(6 + 7 + 8, TileLogic.RunValue(L(T("red", 8), T("red", 7), T("red", 6)), Okey));
            // The joker stands for the missing 12: 11 + 12 + 13.
            Assert.Equal(11 + 12 + 13, TileLogic.RunValue(L(T("blue", 11), Joker, T("blue", 13)), Okey));
            // 13 doesn't lead back to 1, and a joker after 13 would have to be 14, so both fail
            // with -1.
            Assert.Equal(-1, TileLogic.RunValue(L(T("blue", 12), T("blue", 13), T("blue", 1)), Okey));
            Assert.Equal(-1, TileLogic.RunValue(L(T("blue", 12), T("blue", 13), Joker), Okey));
            Assert.Equal(-1, TileLogic.RunValue(L(T("blue", 5), T("red", 6), T("blue", 7)), Okey));
            // a fake okey stands for the okey itself
            Assert.Equal(9 + 10 + 11, TileLogic.RunValue(L(T("red", 9), Fake, T("red", 11)), Okey));
        }

        [Fact]
        public void Sets_NeedOneNumberInDistinctColours()
        {
            // A set is worth its number times its size: 3 × 7 = 21, and with the joker as the
            // fourth colour 4 × 7 = 28.
            Assert.Equal(21, TileLogic.SetValue(L(T("red", 7), T("blue", 7), T("yellow", 7)), Okey));
            Assert.Equal(28, TileLogic.SetValue(L(T("red", 7), T("blue", 7), Joker, T("black", 7)), Okey));
            // A repeated colour, a different number, or a fifth tile when only four colours exist
            // each fail.
            Assert.Equal(-1, TileLogic.SetValue(L(T("red", 7), T("red", 7), T("blue", 7)), Okey));
            Assert.Equal(-1, TileLogic.SetValue(L(T("red", 7), T("blue", 8), T("black", 7)), Okey));
            Assert.Equal(-1, TileLogic.SetValue(L(T("red", 7), T("blue", 7), T("black", 7), T("yellow", 7), Joker), Okey));
        }

        [Fact]
        public void Pairs_MatchExactlyOrTakeOneJokerOrTheIndicatorTwin()
        {
            Assert.Equal(10, TileLogic.PairValue(L(T("red", 5), T("red", 5)), Okey, 9));
            // The joker takes its partner's number, 5 + 5.
            Assert.Equal(10, TileLogic.PairValue(L(Joker, T("blue", 5)), Okey, 9));
            // The twin, id 43, pairs with an unrelated blue 2 and counts twice 9.
            Assert.Equal(18, TileLogic.PairValue(L(new TileView { id = 43, color = "red", num = 9 }, T("blue", 2)), Okey, 9));
            // Two jokers, or one number in two colours, make no pair.
            Assert.Equal(-1, TileLogic.PairValue(L(Joker, new TileView { id = 46, color = "red", num = 10 }), Okey, 9));
            Assert.Equal(-1, TileLogic.PairValue(L(T("red", 5), T("blue", 5)), Okey, 9));
        }

        [Fact]
        public void Swaps_TakeTheOkeyOnlyWhereTheTileFits()
        {
            var run = new MeldView { kind = "run", tiles = new[] { T("red", 6), T("red", 7), Joker } };
            // The joker at index 2 stands for red 8, so only red 8 can take its place.
            Assert.Equal(2, TileLogic.SwapIndex(run, T("red", 8), Okey, 9));
            Assert.Equal(-1, TileLogic.SwapIndex(run, T("red", 9), Okey, 9));
            Assert.Equal(-1, TileLogic.SwapIndex(run, Joker, Okey, 9));
            var set3 = new MeldView { kind = "set", tiles = new[] { T("red", 7), T("blue", 7), Joker } };
            // A three-tile set keeps its joker even for a fitting black 7; a four-tile set gives
            // it up at its index.
            Assert.Equal(-1, TileLogic.SwapIndex(set3, T("black", 7), Okey, 9));
            var set4 = new MeldView { kind = "set", tiles = new[] { T("red", 7), T("blue", 7), Joker, T("yellow", 7) } };
            Assert.Equal(2, TileLogic.SwapIndex(set4, T("black", 7), Okey, 9));
        }

        [Fact]
        public void Islek_ExtendsRunsGrowsSetsAndPairsTakeTheTwin()
        {
            var melds = new[]
            {
                new MeldView { kind = "run", tiles = new[] { T("blue", 3), T("blue", 4), T("blue", 5) } },
                new MeldView { kind = "set", tiles = new[] { T("red", 7), T("blue", 7), T("yellow", 7) } },
                new MeldView { kind = "pair", tiles = new[] { T("red", 2), T("red", 2) } },
            };
            // Blue 2 and 6 extend the 3-4-5 run at either end, black 7 adds the missing colour to
            // the set and the twin joins the pair.
            Assert.True(TileLogic.IsIslek(T("blue", 2), melds, Okey, 9));
            Assert.True(TileLogic.IsIslek(T("blue", 6), melds, Okey, 9));
            Assert.True(TileLogic.IsIslek(T("black", 7), melds, Okey, 9));
            Assert.True(TileLogic.IsIslek(new TileView { id = 43, color = "red", num = 9 }, melds, Okey, 9));
            // Blue 8 leaves a gap after 5, red 7 repeats a colour in the set, and null melds allow
            // nothing.
            Assert.False(TileLogic.IsIslek(T("blue", 8), melds, Okey, 9));
            Assert.False(TileLogic.IsIslek(T("red", 7), melds, Okey, 9));
            Assert.False(TileLogic.IsIslek(T("blue", 6), null, Okey, 9));
        }

        [Fact]
        public void Groups_AreRunsOfAdjacentTilesWithinOneRow()
        {
            var a = T("red", 6); var b = T("red", 7); var c = T("red", 8); var d = T("blue", 4); var e = T("black", 4); var f = T("red", 1);
            var byId = new[] { a, b, c, d, e, f }.ToDictionary(t => t.id);
            // row 0: a b c _ d e, row 1: f; d e is kept though invalid, a lone f is dropped, and e f never join across rows
            var slots = new[] { a.id, b.id, c.id, -1, d.id, e.id, f.id, -1, -1, -1, -1, -1 };
            // The second argument is the row length, so slot 6 starts row 1.
            var groups = TileLogic.FindGroups(slots, 6, byId, Okey, 9);
            Assert.Equal(2, groups.Count);
            // The red run is worth 6 + 7 + 8 = 21.
            Assert.Equal(("run", 21), (groups[0].kind, groups[0].value));
            Assert.Equal(new List<int> { 4, 5 }, groups[1].slots);
            Assert.False(groups[1].Valid);
            Assert.Equal(new MeldReq { kind = "run", tileIds = new[] { a.id, b.id, c.id } }.tileIds, TileLogic.ToMeld(groups[0]).tileIds);
        }

        static (string, string) Plan((string side, int[] ids) p) => (p.side, string.Join(",", p.ids));

        [Fact]
        public void LayOffPlans_PickTheSideAndFillGapsWithJokers()
        {
            var run = new MeldView { kind = "run", tiles = new[] { T("blue", 5), T("blue", 6), T("blue", 7) } };
            var b9 = T("blue", 9);
            // Blue 9 can't follow 7 directly, so the joker goes first as blue 8.
            Assert.Equal(("end", $"{Joker.id},{b9.id}"), Plan(TileLogic.LayOffPlan(run, L(b9, Joker), Okey)));
            var b3 = T("blue", 3);
            // On the start the joker is blue 4, so blue 3 comes before it.
            Assert.Equal(("start", $"{b3.id},{Joker.id}"), Plan(TileLogic.LayOffPlan(run, L(Joker, b3), Okey)));
            Assert.Equal("start", TileLogic.LayOffPlan(run, L(Joker), Okey, preferStart: true).side);
            // A lone joker goes on the end unless preferStart is set.
            Assert.Equal("end", TileLogic.LayOffPlan(run, L(Joker), Okey).side);
            var high = new MeldView { kind = "run", tiles = new[] { T("blue", 11), T("blue", 12), T("blue", 13) } };
            // Nothing follows 13, so the joker has to go on the start.
            Assert.Equal("start", TileLogic.LayOffPlan(high, L(Joker), Okey).side);
            var set = new MeldView { kind = "set", tiles = new[] { T("red", 7), T("blue", 7), T("yellow", 7) } };
            // A set takes it on the end whatever preferStart says.
            Assert.Equal("end", TileLogic.LayOffPlan(set, L(Joker), Okey, preferStart: true).side);
        }

        [Fact]
        public void BuildMeld_MakesPairsSetsAndOrderedRuns()
        {
            var r5 = T("red", 5); var b5 = T("blue", 5); var r7 = T("red", 7);
            Assert.Equal("pair", TileLogic.BuildMeld(L(r5, b5), Okey, false).kind);
            Assert.Equal("set", TileLogic.BuildMeld(L(r5, b5, Joker), Okey, false).kind);
            var run = TileLogic.BuildMeld(L(r7, Joker, r5), Okey, false);
            // The run comes back sorted by number, the joker in the 6 position between 5 and 7.
            Assert.Equal(("run", $"{r5.id},{Joker.id},{r7.id}"), Plan((run.kind, run.tileIds)));
            // With the last argument true these three mismatched tiles come back as a pair.
            Assert.Equal("pair", TileLogic.BuildMeld(L(r5, b5, r7), Okey, true).kind);
        }

        [Fact]
        public void Describe_NamesATileInTurkish()
        {
            // Both a null tile and id -1 read as a dash.
            Assert.Equal("-", TileWidget.Describe(null));
            Assert.Equal("-", TileWidget.Describe(new TileView { id = -1 }));
            Assert.Equal("Sahte okey", TileWidget.Describe(Fake));
            Assert.Equal("Kırmızı 5", TileWidget.Describe(new TileView { id = 1, color = "red", num = 5 }));
        }
    }
}
