/*
 * Drives the table's end-of-hand, end-of-game and rack handling. It animates opponents' discards
 * and pick-ups between views, shows the end-of-hand scoreboard and emote bubbles, runs the rematch
 * and leave flows, and keeps the local rack as a fixed array of tile-id slots where -1 marks an
 * empty slot. Each new view is reconciled into that array so tiles stay where the player put them,
 * while sorting and auto-meld results rebuild it wholesale through LayoutChunks. BuildHandEnd
 * fills countUps and the timing fields that UpdateHandEnd reads on every call, so the scoreboard
 * is built before its numbers and footer are updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Okey17.Game;
using Okey17.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Text = UnityEngine.UI.Text;

namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        // ---- Event trail ----------------------------------------------------

        private void AnimateOpponents(PlayerView prev, PlayerView v)
        {
            // newDiscards is rebuilt on every call, so it holds only tiles discarded since the
            // previous view; with no previous view, or one that was not in play, nothing is
            // collected or animated.
            newDiscards.Clear();
            if (prev == null || prev.phase != "playing") return;
            const float backX = 45.1f, backY = 61.6f;
            // Four seats are walked; a pile that grew contributes its new top tile, e.g. growing
            // from 3 to 4 tiles adds after[3].id.
            for (int k = 0; k < 4; k++)
            {
                var before = prev.seats[k].discards;
                var after = v.seats[k].discards;
                if (after.Length > before.Length)
                    newDiscards.Add(after[after.Length - 1].id);
                // Opponent pick-ups fly from the previous seat's discard pile,
                // or from the deck when that pile did not shrink.
                if (k == v.you) continue;
                // Only opponents whose tile count rose picked up a tile; the local seat is
                // skipped.
                if (v.seats[k].tileCount <= prev.seats[k].tileCount) continue;
                var slot = TagSpot(k, new Vector2(backX, backY));
                // The previous seat wraps around, e.g. seat 0 takes from seat 3 and seat 2 from
                // seat 1.
                int disp = (k + 3) % 4; // the seat before them
                var beforeDisp = prev.seats[disp].discards;
                // When that pile shrank and its old top tile's last screen spot is known, the tile
                // flies from there; otherwise a blank tile flies from deckSpot.
                if (v.seats[disp].discards.Length < beforeDisp.Length
                    && lastSpots.TryGetValue(beforeDisp[beforeDisp.Length - 1].id, out var from))
                    Decor(beforeDisp[beforeDisp.Length - 1], from, slot);
                else
                    Decor(null, deckSpot, slot); // it came from the pile
            }
        }

        // ---- Arrange: auto-meld --------------------------------------------

        private void OnArrangement(ArrangementMsg a)
        {
            if (view == null) return;
            // An empty arrangement only shows a toast and leaves the rack as it was.
            if (a.melds.Length == 0)
            {
                Toast("Dizilecek per bulunamadı.", false);
                return;
            }
            // Each meld becomes one chunk of tile ids; the toast names the type as Çift only for
            // "cift", otherwise as Seri.
            PlaceArrangement(a.melds.Select(m => m.tileIds.ToList()).ToList());
            Toast(string.Format("{0} Diz: toplam {1}",
                a.type == "cift" ? "Çift" : "Seri", a.value), false);
            Render();
        }

        // ---- End-of-game panel ---------------------------------------------

        private void OpenHandEndReview()
        {
            // Without a stored hand-end message there is nothing to review; the game-end panel is
            // hidden while the review is shown.
            if (lastHandEnd == null) return;
            gameEndPanel.SetActive(false);
            BuildHandEnd(lastHandEnd, review: true);
        }

        /// <summary>
        /// Undoes OpenHandEndReview by returning to the game-end panel, then refreshes the rematch
        /// status text.
        /// </summary>
        private void CloseHandEndReview()
        {
            handEndReview = false;
            handEndClose.gameObject.SetActive(false);
            handEndPanel.SetActive(false);
            gameEndPanel.SetActive(true);
            UpdateRematch();
        }

        private void OnHandEnd(HandEndMsg h)
        {
            // Kept so OpenHandEndReview can rebuild the same scoreboard later.
            lastHandEnd = h;
            BuildHandEnd(h, review: false);
        }

        private void BuildHandEnd(HandEndMsg h, bool review)
        {
            // In review mode the close button is shown, the footer countdown stays empty and no
            // sound plays.
            handEndReview = review;
            handEndClose.gameObject.SetActive(review);
            UiKit.Clear(handEndContent);
            // Old count-ups are dropped before the rows add new ones; the counting starts 0.3 s
            // after the build.
            countUps.Clear();
            countUpAt = Time.time + 0.3f;
            // pauseSeconds below 1 is treated as 1 s. The hand is the last one when handIndex + 1
            // reaches view.hands, e.g. index 3 of 4 hands.
            handEndUntil = Time.time + Mathf.Max(1, h.pauseSeconds);
            handEndLast = view != null && h.handIndex + 1 >= view.hands;

            var title = UiKit.Label("Title", handEndContent,
                $"{h.handIndex + 1}. el bitti", 40, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Bold(title);
            UiKit.Size(title, 0f, 54f);
            UiKit.Size(UiKit.Label("Finish", handEndContent,
                h.finish == null || h.finish.seat < 0
                    ? "Deste bitti, kimse bitemedi."
                    : SeatName(h.finish.seat) + " bitti" + FinishNote(h.finish),
                28), 0f, 40f);

            // Column headers; the numbers in each row count up every frame.
            var header = UiKit.Rect("Head", handEndContent);
            UiKit.HRow(header, 12f, TextAnchor.MiddleLeft, false);
            UiKit.Size(header, 0f, 30f);
            // A width of 0 marks the last column as flexible so it takes the remaining row width.
            foreach (var col in new[] { ("Oyuncu", 260f), ("Bu el", 140f), ("Toplam", 160f), ("Elinde kalan", 0f) })
            {
                var text = UiKit.Label("H", header, col.Item1, 20, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.6f));
                if (col.Item2 > 0) UiKit.Size(text, col.Item2, 30f);
                else text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            }

            // Rows are ordered by ascending running total; ties go by relative seat, so the local
            // player (relative 0) comes first among equals.
            foreach (int seat in Enumerable.Range(0, 4).OrderBy(x => h.totals[x]).ThenBy(x =>
                         view != null ? RelSeat(x) : x))
            {
                int rel = view != null ? RelSeat(seat) : seat;
                bool won = h.finish != null && h.finish.seat == seat;

                // The finishing player's row gets a gold tint.
                var row = UiKit.Round(UiKit.Box("Row" + seat,
                    handEndContent, won ? new Color(0.95f, 0.72f, 0.02f, 0.25f)
                                        : new Color(1, 1, 1, 0.06f)), 12f);
                UiKit.Size(row, 0f, 74f);
                var cols = UiKit.HRow(row.rectTransform, 12f, TextAnchor.MiddleLeft, false);
                cols.padding = new RectOffset(10, 10, 6, 6);
                cols.childForceExpandHeight = false;
                cols.childAlignment = TextAnchor.MiddleLeft;

                var nameText = UiKit.Label("Name", cols.transform, SeatName(seat) + (rel == 0 ? " (sen)" : ""),
                    26, TextAnchor.MiddleLeft);
                UiKit.Bold(nameText);
                UiKit.Size(nameText, 250f, 60f);
                var handText = UiKit.Label("Hand", cols.transform, "0", 30, TextAnchor.MiddleLeft, UiKit.Accent);
                UiKit.Bold(handText);
                UiKit.Size(handText, 140f, 60f);
                var totalText = UiKit.Label("Total", cols.transform, "", 30, TextAnchor.MiddleLeft);
                UiKit.Size(totalText, 160f, 60f);
                // Each row animates two numbers: the hand score from 0, and the total from its
                // pre-hand value, e.g. total 120 with hand 30 counts from 90 to 120.
                countUps.Add((handText, 0, h.handTotals[seat]));
                countUps.Add((totalText, h.totals[seat] - h.handTotals[seat], h.totals[seat]));

                var tiles = UiKit.Rect("Tiles", cols.transform);
                var tileRow = UiKit.HRow(tiles, 2f, TextAnchor.MiddleLeft, false);
                tileRow.childForceExpandHeight = false;
                tiles.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                UiKit.Size(tiles, 0f, 50f);
                // revealed may be null; tiles are drawn only with a view, since the okey from the
                // view is needed to draw them.
                var shown = h.revealed?.FirstOrDefault(r => r.seat == seat)?.tiles;
                // The tiles left in this player's hand, if revealed.
                if (shown != null && view != null)
                    foreach (var t in shown)
                        TileWidget.Create(tiles, t, view.okey, 34f, 46f).raycastTarget = false;
                else if (won)
                    UiKit.Size(UiKit.Label("Done", tiles, "bitti", 22, TextAnchor.MiddleLeft, UiKit.Accent), 80f, 46f);

                // Score lines and penalties for this seat, penalties grouped by reason.
                var tags = h.lines.Where(l => l.seat == seat)
                    .Select(l => $"{l.note}: {l.amount}")
                    .Concat(h.penalties.Where(p => p.seat == seat).GroupBy(p => p.reason)
                        .Select(g => g.Count() > 1
                            ? $"{g.Key} ×{g.Count()}: {g.Sum(p => p.amount)}"
                            : $"{g.Key}: {g.Sum(p => p.amount)}"))
                    .ToList();
                // Penalties with the same reason merge into one tag with a count and a summed
                // amount, e.g. two of 50 become "reason ×2: 100". The notes line is given 26 px of
                // height per three tags, so 4 tags get 52 px.
                if (tags.Count > 0)
                    UiKit.Size(UiKit.Label("Notes", handEndContent,
                        "      " + string.Join("   ·   ", tags),
                        19, TextAnchor.UpperLeft, new Color(1, 1, 1, 0.75f)), 0f, Mathf.CeilToInt(tags.Count / 3f) * 26);
            }
            // Run once right away so the numbers and footer are set before the panel appears.
            UpdateHandEnd();
            handEndPanel.SetActive(true);
            // Sound plays only for a live hand end: the win sound when the local player finished,
            // otherwise the open sound.
            if (review) return;
            if (view != null && h.finish != null && h.finish.seat == view.you)
                Sfx.Win();
            else Sfx.Open();
        }

        private void UpdateHandEnd()
        {
            // Progress runs over 0.9 s with a cubic ease-out; at ct = 0.5 the ease is 1 - 0.125 =
            // 0.875.
            float ct = Mathf.Clamp01((Time.time - countUpAt) / 0.9f);
            float ease = 1f - Mathf.Pow(1f - ct, 3f);
            foreach (var (target, from, to) in countUps)
                target.text = Mathf.RoundToInt(Mathf.Lerp(from, to, ease)).ToString();
            // Remaining seconds round up. The footer is empty in review or once time runs out, and
            // otherwise announces either the game result or the next hand.
            int left = Mathf.Max(0, Mathf.CeilToInt(handEndUntil - Time.time));
            handEndFooter.text = handEndReview || left == 0 ? ""
                : handEndLast ? $"Oyun sonucu {left} sn içinde"
                : $"Sonraki el {left} sn içinde başlıyor";
        }

        // ---- Emotes ---------------------------------------------------------

        private void OnEmote(EmoteMsg m)
        {
            // Codes outside Emotes.Texts, and emotes arriving before any view, are ignored.
            if (view == null || m.code < 0 || m.code >= Emotes.Texts.Length) return;
            // Bubbles are indexed by relative seat; bubbleAt records when each bubble was last
            // shown.
            int seat = RelSeat(m.seat);
            bubbles[seat].GetComponentInChildren<Text>(true).text = Emotes.Texts[m.code];
            bubbleAt[seat] = Time.time;
        }

        private void UpdateBubbles()
        {
            for (int i = 0; i < 4; i++)
            {
                // A bubble lives 2.8 s: it scales from 0.5 to 1 over the first 0.15 s and fades
                // over the last 0.5 s, e.g. at age 2.55 its alpha is 0.5.
                float age = Time.time - bubbleAt[i];
                bool show = age < 2.8f && view != null;
                var b = bubbles[i];
                // Active state is changed only when it differs from the current one.
                if (b.gameObject.activeSelf != show) b.gameObject.SetActive(show);
                if (!show) continue;
                float scale = age < 0.15f ? Mathf.Lerp(0.5f, 1f, age / 0.15f) : 1f;
                b.rectTransform.localScale = new Vector3(scale, scale, 1f);
                b.GetComponent<CanvasGroup>().alpha = age > 2.3f ? 1f - (age - 2.3f) / 0.5f : 1f;
            }
        }

        private static string FinishNote(FinishView f)
        {
            // With no flags set the note is just "."; with two it reads " (kimse açmadan,
            // çiften).".
            var tags = new List<string>();
            if (f.nobodyOpenedBefore) tags.Add("kimse açmadan");
            if (f.finishedWithPairs) tags.Add("çiften");
            if (f.discardedOkey) tags.Add("okey atarak");
            return tags.Count == 0 ? "." : " (" + string.Join(", ", tags) + ").";
        }

        private void OnGameEnd(GameEndMsg g)
        {
            // Closes the hand-end panel, including a review left open, before showing the final
            // result.
            handEndPanel.SetActive(false);
            handEndReview = false;
            handEndClose.gameObject.SetActive(false);
            var sb = new StringBuilder();
            sb.AppendLine("<b>OYUN BİTTİ</b>\n");
            // Seats are listed by ascending rank; payouts and the fee are formatted with group
            // separators.
            foreach (int i in Enumerable.Range(0, 4).OrderBy(x => g.ranks[x]))
                sb.AppendLine($"{g.ranks[i]}. {SeatName(i)}   puan {g.totals[i]}   ödül {g.payouts[i]:N0}");
            sb.AppendLine($"\nMasa parası: {g.fee:N0}");
            gameEndText.text = sb.ToString();
            gameEndPanel.SetActive(true);
            // Rematch state is reset for each game end so the button can be used again.
            rematchAsked = false;
            rematchBtn.interactable = true;
            rematchStatus.text = "";
            if (view != null && g.ranks[view.you] == 1) Sfx.Win();
            else Sfx.Open();
            RefreshChips();
        }

        private void OnRematch()
        {
            // Without a connection nothing is sent; disabling the button allows one request per
            // game end.
            if (net == null) return;
            rematchAsked = true;
            rematchBtn.interactable = false;
            net.Rematch();
            UpdateRematch();
        }

        private void UpdateRematch()
        {
            // Runs only while the game-end panel is visible and the view carries rematch readiness
            // data.
            if (view == null || view.rematch == null || view.rematch.ready == null || !gameEndPanel.activeSelf) return;
            // Only connected, non-bot seats count as voters.
            var humans = Enumerable.Range(0, 4)
                .Where(i => !view.seats[i].bot && view.seats[i].connected).ToList();
            int yes = humans.Count(i => view.rematch.ready[i]);
            // secondsLeft is as of when the view arrived, so the time since viewReceivedAt is
            // subtracted, e.g. 20 s with 5.4 s elapsed shows ceil(14.6) = 15.
            int left = Mathf.Max(0, Mathf.CeilToInt(view.rematch.secondsLeft - (Time.time - viewReceivedAt)));
            var waiting = humans.Where(i => !view.rematch.ready[i]).Select(SeatName).ToList();
            // The vote tally appears once the local player asked or anyone is ready; at zero the
            // table-closing text shows and the button is disabled.
            rematchStatus.text = left == 0
                ? "Süre doldu, masa kapanıyor."
                : rematchAsked || yes > 0 ? $"Tekrar oynamak isteyen: {yes}/{humans.Count}"
                    + (waiting.Count > 0 ? " · bekleniyor: " + string.Join(", ", waiting) : "")
                    + $" · {left} sn"
                    : $"Aynı masada tekrar oynamak için {left} sn";
            if (left == 0) rematchBtn.interactable = false;
        }

        /// <summary>
        /// As an async void handler it logs any leave failure and still clears the view and shows
        /// the lobby.
        /// </summary>
        private async void OnBackToLobby()
        {
            gameEndPanel.SetActive(false);
            if (net != null)
            {
                try { await net.LeaveMatchAsync(); }
                catch (Exception e) { Debug.LogWarning(e); }
            }
            view = null;
            ShowLobby("Yeni bir masaya oturabilirsin.");
        }

        /// <summary>
        /// Same flow as OnBackToLobby but without touching the game-end panel, and with a message
        /// that a bot now plays the seat.
        /// </summary>
        private async void OnLeave()
        {
            if (net != null)
            {
                try { await net.LeaveMatchAsync(); }
                catch (Exception e) { Debug.LogWarning(e); }
            }
            view = null;
            ShowLobby("Masadan çıktın. Yerine bot oynuyor.");
        }

        // ===================================================================
        // Hand: stable slots
        // ===================================================================

        private void ClearRack()
        {
            // -1 means no tile, no reserved slot, no selection and no last draw.
            for (int i = 0; i < SlotCount; i++) slots[i] = -1;
            pendingSlot = -1;
            selectedTile = -1;
            lastDrawnId = -1;
            flippedTiles.Clear();
            rotatedTiles.Clear();
            excludedTiles.Clear();
            goneSlot.Clear();
            InvalidateTable();
        }

        /// <summary>
        /// Keep placement across messages: tiles already on the rack stay
        /// where the player put them, gone tiles vacate their slot (a re-draw
        /// returns home), and a pending draw lands on the reserved slot or the
        /// nearest free one. Other new tiles go to BestSlotFor; an empty rack
        /// is laid out sorted by colour.
        /// </summary>
        private void SyncRack()
        {
            // The first pass empties slots whose tile left the hand and remembers each vacated
            // index in goneSlot.
            var ids = new HashSet<int>(view.hand.Select(t => t.id));
            for (int i = 0; i < SlotCount; i++)
                if (slots[i] >= 0 && !ids.Contains(slots[i]))
                {
                    goneSlot[slots[i]] = i; // remembered so the tile returns home if it comes back
                    slots[i] = -1;
                }
            // Selection and flip state are dropped for tiles no longer held.
            if (!ids.Contains(selectedTile)) selectedTile = -1;
            flippedTiles.RemoveWhere(id => !ids.Contains(id));

            var placed = new HashSet<int>(slots.Where(x => x >= 0));
            var fresh = view.hand.Where(t => !placed.Contains(t.id)).ToList();
            // With nothing new the layout stays; a fully empty rack, as at a fresh deal, is laid
            // out as colour-sorted chunks.
            if (fresh.Count == 0) return;
            if (placed.Count == 0) { LayoutChunks(ChunkSorted(fresh, true)); return; }

            foreach (var t in fresh)
            {
                // A returning tile goes back to its old slot only while that slot is free and no
                // draw is pending; otherwise it is placed like a new tile.
                if (goneSlot.TryGetValue(t.id, out int m) && slots[m] < 0 && pendingSlot < 0)
                { slots[m] = t.id; goneSlot.Remove(t.id); continue; }
                // The first fresh tile takes the reserved slot, or the empty slot nearest it;
                // later ones use BestSlotFor. With a full rack dest is -1 and the tile stays off
                // the rack.
                int dest = pendingSlot >= 0 && slots[pendingSlot] < 0 ? pendingSlot
                         : pendingSlot >= 0 ? NearestEmpty(pendingSlot)
                         : BestSlotFor(t.id);
                if (dest >= 0) slots[dest] = t.id;
                pendingSlot = -1;
                lastDrawnId = t.id;
            }
        }

        /// <summary>The slot where <paramref name="tileId"/> forms the best
        /// group with its neighbours, runs scoring above pairs; otherwise the
        /// free slot nearest the end of the rack.</summary>
        private int BestSlotFor(int tileId)
        {
            // Only empty slots with an occupied neighbour in the same row are tried; the PerRow
            // checks stop neighbours wrapping across rows.
            var byId = HandById();
            int best = -1, bestScore = 0;
            // Trial placements go into a copy, so slots itself is never changed here.
            var probe = (int[])slots.Clone();
            for (int i = 0; i < SlotCount; i++)
            {
                if (slots[i] >= 0) continue;
                bool left = i % PerRow > 0 && slots[i - 1] >= 0;
                bool right = i % PerRow < PerRow - 1 && slots[i + 1] >= 0;
                if (!left && !right) continue;
                probe[i] = tileId;
                // The group that includes the trial slot is taken from FindGroups on the copy.
                var g = TileLogic.FindGroups(probe, PerRow, byId, view.okey, view.indicator.num)
                    .FirstOrDefault(x => x.slots.Contains(i));
                probe[i] = -1;
                if (g == null || !g.Valid) continue;
                // After opening with seri only non-pair groups count, after cift only pairs.
                if (MyOpened == "seri" && g.kind == "pair") continue;
                if (MyOpened == "cift" && g.kind != "pair") continue;
                // Non-pair groups get a 5-point bonus, so three tiles score 35 and a pair 20; the
                // strict comparison keeps the first slot on ties.
                int score = g.tiles.Count * 10 + (g.kind == "pair" ? 0 : 5);
                if (score > bestScore) { bestScore = score; best = i; }
            }
            // With no scoring slot the tile takes the empty slot nearest the rack's end.
            return best >= 0 ? best : NearestEmpty(SlotCount - 1);
        }

        private int NearestEmpty(int from)
        {
            // Searches outward one step at a time, checking the lower slot first, e.g. from 10
            // with 9 and 11 empty it returns 9; a full rack gives -1.
            for (int d = 0; d < SlotCount; d++)
            {
                if (from - d >= 0 && slots[from - d] < 0) return from - d;
                if (from + d < SlotCount && slots[from + d] < 0) return from + d;
            }
            return -1;
        }

        private void LayoutChunks(List<List<int>> chunks)
        {
            // The array is cleared first, so the chunks alone decide the layout.
            for (int s = 0; s < SlotCount; s++) slots[s] = -1;
            // Gaps between chunks only when everything still fits; chunks
            // that do not fit drop to the free slot nearest the end.
            bool dividers = chunks.Sum(c => c.Count) + chunks.Count - 1 <= SlotCount;
            // Gaps are used only when tiles plus one gap between neighbouring chunks fit, e.g.
            // three chunks of 4 need 12 + 2 = 14 slots.
            int r = 0, i = 0;
            var overflow = new List<int>();
            foreach (var chunk in chunks)
            {
                // A chunk that does not fit the rest of the row wraps to the next row; past the
                // second row, or when longer than a row, it overflows.
                if (i + chunk.Count > PerRow && i > 0) { r++; i = 0; }
                if (r >= 2 || chunk.Count > PerRow) { overflow.AddRange(chunk); continue; }
                foreach (int id in chunk) slots[r * PerRow + i++] = id;
                if (dividers) i++; // a gap before the next chunk
                // A row filled exactly, gap included, wraps so the next chunk starts at column 0.
                if (i >= PerRow) { r++; i = 0; }
            }
            // Overflow tiles fill from the rack's end backwards; with no space left they are not
            // placed.
            foreach (int id in overflow)
            {
                int dest = NearestEmpty(SlotCount - 1);
                if (dest >= 0) slots[dest] = id;
            }
        }

        private void PlaceArrangement(List<List<int>> melds)
        {
            // Meld tiles are claimed first; each row's runs of unclaimed adjacent tiles then
            // become chunks in their current order after the melds.
            var claimed = new HashSet<int>(melds.SelectMany(m => m));
            var chunks = new List<List<int>>(melds);
            // Adjacent tiles outside the melds stay together as one chunk.
            for (int r = 0; r < 2; r++)
            {
                List<int> cur = null;
                for (int i = 0; i < PerRow; i++)
                {
                    int id = slots[r * PerRow + i];
                    if (id < 0 || claimed.Contains(id)) { cur = null; continue; }
                    if (cur == null) { cur = new List<int>(); chunks.Add(cur); }
                    cur.Add(id);
                }
            }
            // Hand tiles in no chunk, such as ones not on the rack, are added singly so the layout
            // covers the whole hand.
            var seen = new HashSet<int>(chunks.SelectMany(x => x));
            foreach (var t in view.hand.Where(t => !seen.Contains(t.id))) chunks.Add(new List<int> { t.id });
            LayoutChunks(chunks);
        }

        private void SortRack(bool byColor)
        {
            if (view == null) return;
            // Rebuilds the rack from a fresh sort, discarding the player's own arrangement, then
            // redraws.
            LayoutChunks(ChunkSorted(view.hand, byColor));
            Render();
        }

        /// <summary>
        /// Sorts the tiles and splits them into chunks: by colour, consecutive
        /// numbers of one colour; by number, equal numbers of distinct colours.
        /// </summary>
        private List<List<int>> ChunkSorted(IEnumerable<TileView> tiles, bool byColor)
        {
            // Tiles extend the last chunk only when both are natural and chain, e.g. by colour red
            // 3, 4, 5, 7 gives [3,4,5] and [7]; by number 5 red, 5 blue, 5 red gives [5r,5b] and
            // [5r].
            var order = TileLogic.Sort(tiles, view.okey, byColor);
            var byId = HandById();
            var chunks = new List<List<int>>();
            foreach (int id in order)
            {
                var nat = TileLogic.Natural(byId[id], view.okey);
                var cur = chunks.Count > 0 ? chunks[chunks.Count - 1] : null;
                bool same = false;
                // Only natural tiles chain.
                if (cur != null && nat != null)
                {
                    var prev = TileLogic.Natural(byId[cur[cur.Count - 1]], view.okey);
                    if (prev != null)
                        same = byColor
                            ? nat.Value.color == prev.Value.color && nat.Value.num == prev.Value.num + 1
                            : nat.Value.num == prev.Value.num
                                && cur.All(x => TileLogic.Natural(byId[x], view.okey)?.color != nat.Value.color);
                }
                if (same) cur.Add(id);
                else chunks.Add(new List<int> { id });
            }
            return chunks;
        }

        private Dictionary<int, TileView> HandById() => view.hand.ToDictionary(t => t.id);

        /// <summary>
        /// The turn flags read the view's phase strings; DrawPhase and PlayPhase split the local
        /// player's turn.
        /// </summary>
        private bool MyTurn => view != null && view.phase == "playing" && view.current == view.you;
        private bool DrawPhase => MyTurn && view.turnPhase == "draw";
        private bool PlayPhase => MyTurn && view.turnPhase == "play";
        /// <summary>
        /// Reads the local seat's opened type, which BestSlotFor compares with "seri" and "cift";
        /// it needs a non-null view.
        /// </summary>
        private string MyOpened => view.seats[view.you].opened;
    }
}
