// One test a job at the table and in the rooms, through OkeyApp as the host drives it; other players
// are the client's own OkeyNet. The server deals the player (the starter) R6 R7 R8, S9 S10 S11,
// three 11s and an okey (R10, tile 45).
using System.Collections.Generic;
using System.Linq;
using Okey17.Net;
using Xunit;

namespace Okey17.Tests
{
    /// <summary>
    /// Shares the "game" collection with NetTests, so these never run while that class has
    /// OkeyNet's static hooks swapped.
    /// </summary>
    [Collection("game")]
    public class TableTests
    {
        /// <summary>
        /// Ids of dealt tiles used below: R8, the okey R10, R6 and S9.
        /// </summary>
        const int R8 = 41, Okey = 45, R6 = 37, S9 = 69;
        readonly ServerFixture server;
        public TableTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Signs in as a guest and sits at a table with bots; the caller disposes the game.
        /// </summary>
        Game AtTable()
        {
            var g = new Game(server);
            g.Guest();
            g.PlayWithBots();
            return g;
        }

        /// <summary>Waits until it is the player's turn to draw again.</summary>
        static void MyDraw(Game g) => Assert.True(g.Until(s => s.Contains("Sıra sende: desteden ya da soldan taş çek"), 15), g.Screen);

        static void DiscardAny(Game g)
        {
            // The last rack tile other than the okey, so tests that need the okey later still hold
            // it.
            var tile = g.RackTiles().Last(t => t != "Tile_" + Okey);
            g.Do("click " + tile, "click DiscardMe");
        }

        [Fact]
        public void PlayWithBots_ShowsTheTableAndTheDeal()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Bots");
            // The left seat tag shows a bot once the game is under way.
            g.Expect("Oyun devam ediyor", 5);
            g.Expect("TagLeft [Bot 4]");
            // As the starter the player holds 15 tiles.
            Assert.True(g.Until(_ => g.RackTiles().Length == 15));
            Assert.Contains("Okey: Kırmızı 10", g.Screen);
        }

        [Fact]
        public void QuickPlay_CancelsThenMatchesFourPlayers()
        {
            using var g = new Game(server);
            g.Guest();
            // Quick toggles: the first click starts a search and relabels the button for
            // cancelling, the second cancels it.
            g.Do("click Quick");
            g.Expect("Quick [Aramayı İptal Et]");
            g.Do("click Quick");
            g.Expect("Arama iptal edildi.");
            var others = new[] { server.NewName("Hizli"), server.NewName("Hizli"), server.NewName("Hizli") };
            g.Do("click Quick");
            g.Expect("Quick [Aramayı İptal Et]");
            // Three other players, each with their own OkeyNet, search with default settings and
            // fill the four-player table.
            foreach (var name in others) g.Await(g.Player(name).StartMatchmakingAsync(new TableSettings()));
            foreach (var name in others) g.Expect(name);
            Assert.Equal(4, g.View.seats.Count(s => !s.bot));
        }

        [Fact]
        public void OtherPlayersProfile_OpensFromTheirSeatTag()
        {
            using var g = new Game(server);
            g.Guest();
            var other = g.Player(server.NewName("Rakip"));
            // The other player makes a private room (second argument true) and gets back its code.
            var code = g.Await(other.CreateRoomAsync(new TableSettings(), true));
            g.Do("type Menu/Row/Code " + code, "click JoinCode");
            g.Expect("Masa kodu: " + code);
            // Bots fill the empty seats so the hand starts and the seat tags appear.
            g.Await(other.FillBots());
            g.Expect("TagMe [");
            // Finds which opponent tag carries the other player's name, since the seat they get
            // isn't fixed.
            var tag = new[] { "TagLeft", "TagTop", "TagRight" }.First(t => g.Screen.Contains(t + " [Rakip"));
            g.Do("click " + tag);
            g.Expect("Oyun: 0");
            // Another player's profile shows their game count but offers no save button.
            Assert.DoesNotContain("Save [Kaydet]", g.Screen);
        }

        [Fact]
        public void CreateRoom_WaitingRoomCopiesCodeChangesSeatAndFillsBots()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Create");
            g.Expect("Masa kodu: ");
            var code = g.View.room.code;
            // Copy puts the room code on the clipboard, which the test reads from the game's
            // output.
            g.Do("click Copy");
            g.ExpectOutput("clipboard: " + code);
            g.Do("click Sit");
            Assert.True(g.Until(_ => g.View.you == 1));
            // Fill seats bots and starts the hand, shown by the player's own tag appearing.
            g.Do("click Fill");
            g.Expect("TagMe [");
        }

        [Fact]
        public void LeaveRoom_WhileWaitingFreesTheSeat()
        {
            using var g = new Game(server);
            var name = g.Guest();
            g.Do("click Create");
            g.Expect("Masa kodu: ");
            g.Do("click Leave");
            g.Expect("Masadan çıktın.");
            g.Do("click List");
            // Waits for the list to finish loading before checking that the player's own room is
            // gone.
            Assert.True(g.Until(s => s.Contains("Refresh [Yenile]") && !s.Contains("Yükleniyor...")));
            Assert.DoesNotContain(name + " masası", g.Screen);
        }

        [Fact]
        public void OpenTables_ListsPublicRoomsAndJoins()
        {
            using var g = new Game(server);
            g.Guest();
            var owner = server.NewName("Sahip");
            g.Await(g.Player(owner).CreateRoomAsync(new TableSettings(), false));
            g.Do("click List");
            // A public room (second argument false) is listed with its owner and one of four seats
            // taken; sitting makes it two.
            g.Expect(owner + " masası   1/4 oyuncu");
            g.Do("click Otur");
            g.Expect("2/4 oyuncu");
        }

        [Fact]
        public void JoinByCode_EntersThePrivateRoom()
        {
            using var g = new Game(server);
            g.Guest();
            var code = g.Await(g.Player(server.NewName("Sahip")).CreateRoomAsync(new TableSettings(), true));
            g.Do("type Code ABC", "click JoinCode");
            // Codes must be 5 characters, so a three-letter code is refused with a message.
            g.Expect("Masa kodu 5 karakterdir.");
            // Lower case is accepted, and the room shows the code as it was created.
            g.Do("type Code " + code.ToLowerInvariant(), "click JoinCode");
            g.Expect("Masa kodu: " + code);
            g.Expect("Gizli masa: arkadaşların bu kodla katılır.");
        }

        [Fact]
        public void DrawTakeAndGiveBack()
        {
            using var g = AtTable();
            // Discarding once lets the turn go round, so the left neighbour has discarded by the
            // time the player draws again.
            DiscardAny(g);
            MyDraw(g);
            // Seat 3 is the player's left; its newest discard is the one that can be taken.
            var left = g.View.seats[3].discards.Last().id;
            g.Do($"click DiscardLeft/Tile_{left}");
            Assert.True(g.Until(_ => g.RackTiles().Contains("Tile_" + left)));
            g.Do($"click Tile_{left}", "click DiscardMe");
            // A tile taken from the left can't simply be discarded: it must be used or given back.
            g.Expect("Yandan aldığın taşı kullanmalı ya da geri vermelisin.");
            // Return gives it back, and the player is asked to draw again.
            g.Do("click Return");
            MyDraw(g);
            Assert.DoesNotContain("Tile_" + left, g.RackTiles());
            var before = g.RackTiles();
            // Dragging the deck's back onto slot 29 draws a tile straight into that slot.
            g.Do("drag Deck/Back Slot_29");
            Assert.True(g.Until(_ => g.RackTiles().Length == before.Length + 1));
            // The new tile is the one rack name not present before; Substring(5) drops the "Tile_"
            // prefix to leave its id.
            Assert.Equal(29, g.SlotOf(int.Parse(g.RackTiles().Except(before).Single().Substring(5))));
        }

        [Fact]
        public void Discard_BySelectAndTapOrByDrag()
        {
            using var g = AtTable();
            // Tapping the discard spot with nothing selected only shows how to discard.
            g.Do("click DiscardMe");
            g.Expect("Atmak için taşı buraya sürükle ya da önce taşa dokunup sonra buraya dokun.");
            var tile = g.RackTiles()[0];
            g.Do("click " + tile, "click DiscardMe");
            Assert.True(g.Until(_ => g.View.seats[0].discards.Any(t => "Tile_" + t.id == tile)));
            MyDraw(g);
            g.Do("click Deck/Back");
            Assert.True(g.Until(_ => g.View.turnPhase == "play"));
            var next = g.RackTiles()[0];
            g.Do($"drag {next} DiscardMe");
            Assert.True(g.Until(_ => g.View.seats[0].discards.Any(t => "Tile_" + t.id == next)));
        }

        [Fact]
        public void RackHandling_MoveInsertSelectFlipRotateGroupDragAndExclude()
        {
            using var g = AtTable();
            // move to an empty slot
            g.Do($"drag Tile_{R8} Slot_29");
            Assert.Equal(29, g.SlotOf(R8));
            // insert after an occupied slot
            int target = g.SlotOf(R6);
            // Dropping onto red 6's occupied slot puts red 8 right after it, at target + 1.
            g.Do($"drag Tile_{R8} Slot_{target} 0.3");
            Assert.Equal(target + 1, g.SlotOf(R8));
            // select raises the tile; a second tap drops it
            g.Do($"click Tile_{S9}");
            Assert.Equal(S9, g.Field<int>("selectedTile"));
            // double tap flips, triple tap turns upside down
            g.Wait(0.5);
            g.Do($"click Tile_{Okey}", $"click Tile_{Okey}");
            g.Wait(0.6);
            Assert.Contains(Okey, g.Field<HashSet<int>>("flippedTiles"));
            // A flipped tile shows no face label, so its name is followed by no bracket text.
            Assert.DoesNotContain($"Tile_{Okey} [", g.Screen);
            g.Do($"click Tile_{S9}", $"click Tile_{S9}", $"click Tile_{S9}");
            Assert.Contains(S9, g.Field<HashSet<int>>("rotatedTiles"));
            // a held middle tile drags its whole run
            int s10 = g.SlotOf(71);
            // Held down, tile 71, the middle of the S9 S10 S11 run, carries the run with it, so a
            // drop on slot 20 puts the three tiles in 19, 20 and 21.
            g.Do($"drag Tile_71 Slot_20 0 hold");
            Assert.Equal(new[] { 19, 20, 21 }, new[] { g.SlotOf(S9), g.SlotOf(71), g.SlotOf(73) });
            // the corner toggle leaves a group out of the opening
            g.Do($"click Tile_{S9}/Value/Hit");
            Assert.Contains(S9, g.Field<HashSet<int>>("excludedTiles"));
            Assert.Contains("Seri 0 · Çift", g.Screen);
        }

        /// <summary>R6 R7 OKEY as a run (R8 kept back), the black run, the 11s left out: 51 to open.</summary>
        static void ReadyToOpen(Game g)
        {
            g.Do("click ArrSeri");
            // All nine tiles are worth 84: 6 + 7 + 8 = 21, 9 + 10 + 11 = 30 and three 11s = 33.
            g.Expect("Seri Diz: toplam 84");
            int r8 = g.SlotOf(R8);
            // R8 is moved away and the okey takes its slot, so the red run becomes R6 R7 with the
            // okey as 8, still 21.
            g.Do($"drag Tile_{R8} Slot_29", $"drag Tile_{Okey} Slot_{r8}");
            // The three 11s are tiles 47, 21 and 98; the one in the lowest slot gets the toggle
            // click.
            var set = new[] { 47, 21, 98 }.OrderBy(g.SlotOf).First();
            g.Do($"click Tile_{set}/Value/Hit");
            // Leaving out the 11s drops the total to 21 + 30 = 51.
            g.Expect("OpenSeri [Seri Aç / 51]");
        }

        [Fact]
        public void OpenAndAddMeld()
        {
            using var g = AtTable();
            ReadyToOpen(g);
            g.Do("click OpenSeri");
            g.Expect("Seri açtı");
            Assert.Equal(2, g.View.melds.Length);
            var set = new[] { 47, 21, 98 }.OrderBy(g.SlotOf).First();
            // Clicking the toggle again brings the 11s back, and AddMeld lays them as a third
            // meld, a set.
            g.Do($"click Tile_{set}/Value/Hit", "click AddMeld");
            Assert.True(g.Until(_ => g.View.melds.Length == 3));
            Assert.Equal("set", g.View.melds[2].kind);
        }

        [Fact]
        public void LayOffSwapTheOkeyAndUndo()
        {
            using var g = AtTable();
            ReadyToOpen(g);
            g.Do("click OpenSeri");
            g.Expect("Seri açtı");
            var red = g.View.melds.First(m => m.tiles.Any(t => t.id == Okey));
            // Laying R8 on the red run gives the okey back to the hand.
            g.Do($"drag Tile_{R8} Meld_{red.id}");
            Assert.True(g.Until(_ => g.View.hand.Any(t => t.id == Okey)));
            var black = g.View.melds.First(m => m.tiles.Any(t => t.id == S9));
            // The okey then makes the black run four tiles long, and the button becomes an undo of
            // that lay-off.
            g.Do($"drag Tile_{Okey} Meld_{black.id} 0.3");
            Assert.True(g.Until(_ => g.View.melds.First(m => m.id == black.id).tiles.Length == 4));
            g.Expect("Return [İşlemeyi / Geri Al]");
            g.Do("click Return");
            // Undo returns the okey to the hand, and no further undo is offered.
            Assert.True(g.Until(_ => g.View.hand.Any(t => t.id == Okey) && !g.View.canUndo));
            g.Do($"drag Tile_0 Meld_{black.id}");
            g.Expect("Bu taş bu pere işlenemez.");
        }

        [Fact]
        public void FinishingDiscard_EndsTheHandWithTheFinisher()
        {
            // Seed 48028: Y9-Y12, three 5s, three 6s, three 2s, the okey (R11, tile 47) and R13 (tile 51).
            using var seeded = ServerFixture.WithSeed(48028);
            using var g = new Game(seeded);
            var name = g.Guest();
            g.PlayWithBots();
            g.Do("click ArrSeri");
            g.Expect("OpenSeri [Seri Aç / 81]");
            g.Do("click OpenSeri");
            g.Expect("Seri açtı");
            var run = g.View.melds.First(m => m.tiles.Length == 4);
            // The okey is laid on the four-tile run, after which the finish spot asks for the last
            // tile.
            g.Do($"drag Tile_47 Meld_{run.id}");
            g.Expect("Bitirmek için son taşı buraya at");
            // Dropping R13 there ends the hand and records it as the finishing tile.
            g.Do("drag Tile_51 FinishSpot");
            g.Expect(name + " bitti.");
            Assert.True(g.Until(_ => g.View.finishTile.id == 51));
        }

        [Fact]
        public void PairLayOff_OntoAPairOpeningAndUndo()
        {
            // Seed 1484: pairs of Y4 (tiles 6, 7), Y10, Y11 and the two fake okeys.
            using var seeded = ServerFixture.WithSeed(1484);
            using var g = new Game(seeded);
            g.Guest();
            g.PlayWithBots();
            g.Do("click ArrCift");
            g.Expect("Çift Diz: toplam 68");
            // Leaving out the Y4 pair lowers the total from 68 to 60, 4 + 4 less.
            g.Do($"click Tile_{new[] { 6, 7 }.OrderBy(g.SlotOf).First()}/Value/Hit");
            g.Expect("OpenCift [Çift Aç / 60]");
            g.Do("click OpenCift");
            g.Expect("Çift açtı");
            // Tile 6 laid on the first pair meld raises the meld count to four and can be undone.
            g.Do($"drag Tile_6 Meld_{g.View.melds[0].id}");
            Assert.True(g.Until(_ => g.View.melds.Length == 4 && g.View.canUndo));
            g.Do("click Return");
            // Return takes that meld away again and puts tile 6 back in the hand.
            Assert.True(g.Until(_ => g.View.melds.Length == 3 && g.View.hand.Any(t => t.id == 6)));
        }

        [Fact]
        public void AutoArrange_LaysOutSeriAndCift()
        {
            using var g = AtTable();
            g.Do("click ArrCift");
            // This deal has no pairs to arrange, so pair arrangement reports none found.
            g.Expect("Dizilecek per bulunamadı.");
            g.Do("click ArrSeri");
            g.Expect("Seri Diz: toplam 84");
            g.Expect("OpenSeri [Seri Aç / 84]");
        }

        [Fact]
        public void Emotes_ShowInTheSpeakersBubble()
        {
            using var g = AtTable();
            g.Do("click Emote", "click Emote1");
            g.Expect("Bravo!");
            // Bubble 0 belongs to the player's own seat and is active while the emote shows.
            Assert.True(g.Field<UnityEngine.UI.Image[]>("bubbles")[0].gameObject.activeSelf);
        }

        [Fact]
        public void ScoreSheetAndLog()
        {
            using var g = AtTable();
            g.Do("click Score");
            g.Expect("Skor Tablosu");
            Assert.Contains("Henüz yazılan bir şey yok.", g.Screen);
            g.Do("click Score/Close", "click Log");
            g.Expect("masaya oturdu");
            g.ExpectOutput("[17 Okey] ---- 1. el başladı ----");
            // A row with no values counts as zeros.
            g.View.sheet = new[] { new SheetRow { hand = 0, label = "açtı", seat = 0 } };
            g.Do("click Score");
            g.Expect("açtı");
        }

        [Fact]
        public void TurnTimerAndBanner()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Bots");
            g.Expect("Sıra sende!", 5);
            // The timer is the second line after the player's own tag, a count between 15 and 20.
            var timer = g.Lines().SkipWhile(l => !l.StartsWith("TagMe [")).Skip(2).First();
            Assert.InRange(int.Parse(timer), 15, 20);
            g.Wait(1.6);
            Assert.DoesNotContain("Sıra sende!", g.Screen);
        }

        /// <summary>Draws and discards until the deck runs out and the one-hand game ends.</summary>
        static void PlayToGameEnd(Game g)
        {
            DiscardAny(g);
            // Each round waits for either the hand's end or the draw prompt, draws from the deck,
            // and discards only when the play phase belongs to the player.
            while (!g.Screen.Contains("1. el bitti"))
            {
                Assert.True(g.Until(s => s.Contains("1. el bitti") || s.Contains("Sıra sende: desteden"), 15), g.Screen);
                if (g.Screen.Contains("1. el bitti")) break;
                g.Do("click Deck/Back");
                Assert.True(g.Until(_ => g.View.turnPhase == "play" || g.Screen.Contains("1. el bitti")), g.Screen + g.Output);
                if (g.View.turnPhase == "play" && g.View.current == g.View.you) DiscardAny(g);
            }
            // The deck ran out with no one finishing, and with a single hand the game ends there.
            g.Expect("Deste bitti, kimse bitemedi.");
            g.Expect("OYUN BİTTİ", 5);
        }

        [Fact]
        public void HandEndGameEndReviewRematchAndLeaveMidGame()
        {
            using var g = AtTable();
            PlayToGameEnd(g);
            Assert.Contains("ödül", g.Screen);
            // HandTable reviews the hand, BackToResult returns to the result, and Again starts
            // game 2 at the same table.
            g.Do("click HandTable");
            g.Expect("BackToResult [Oyun Sonucuna Dön]");
            g.Do("click BackToResult", "click Again");
            g.Expect("Aynı Masada Tekrar Oyna");
            Assert.True(g.Until(_ => g.View.gameNo == 2 && g.View.phase == "playing"));
            g.Do("click Leave");
            g.Expect("Masadan çıktın. Yerine bot oynuyor.");
        }

        [Fact]
        public void GameEnd_BackToLobbyWithThePayout()
        {
            using var g = AtTable();
            PlayToGameEnd(g);
            g.Do("click GameEnd/Back");
            g.Expect("Yeni bir masaya oturabilirsin.");
            Assert.Null(g.View);
        }

        [Fact]
        public void Reconnect_RejoinsTheMatchAfterTheConnectionDrops()
        {
            using var g = AtTable();
            var id = g.View.seats[0].userId;
            // The player's server connection, found by account id while Rooms.Gate is held, is
            // aborted from the server side.
            lock (server.Rooms.Gate) server.Rooms.Connections.First(c => c.Account.Id == id).Abort();
            g.Expect("Bağlantı geri geldi", 15);
            // The seat shows connected again once the client has rejoined.
            Assert.True(g.Until(_ => g.View != null && g.View.seats[0].connected));
        }
    }
}
