/*
 * Render rebuilds the table UI from the latest PlayerView: mode label, indicator, deck and finish
 * spot, seat tags, the last discard of each seat, hint, group totals and buttons. The meld area
 * and the rack are rebuilt only when their string keys from MeldKey and RackKey change; otherwise
 * their previously tracked tiles are re-added. Each drawn tile is recorded in `rendered` through
 * Track, so CaptureFlights before the redraw and AnimateChanges after it can move tiles between
 * old and new positions. InvalidateTable nulls both keys to force a full rebuild on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Okey17.Game;
using Okey17.Net;

namespace Okey17.UI
{
    public partial class OkeyApp
    {
        /// <summary>
        /// Masa çizimi: sunucudan gelen PlayerView'e göre masadaki her şey
        /// oluşturulur.
        /// </summary>
        void Render()
        {
            // Returns before anything is cleared, so the previous widgets stay on screen until a
            // view exists and the table is visible.
            if (view == null || !table.activeSelf) return;
            if (dragging) { renderPending = true; return; } // sürüklenirken içerik dibinden çizilmez
            CaptureFlights(); // ayrılan taşların nereye uçacağına dair çizim ölmeden önce
            // Track calls below refill this list; the meld and rack entries come either from a
            // fresh rebuild or from the cached lists further down.
            rendered.Clear();
            PlayerView v = view;
            // Assigned before any tile is created in this pass, so every tile widget drawn below
            // sees the same setting.
            TileWidget.MarkJokers = v.config.assisted; // okey işareti yalnız yardımlıda
            Dictionary<int, TileView> byId = HandById();
            // Groups are recomputed on every pass, even when the rack itself is not rebuilt, and
            // RenderRack reads them from rackGroups.
            rackGroups = TileLogic.FindGroups(slots, PerRow, byId, v.okey, v.indicator.num);
            // handIndex is zero-based, so handIndex 0 with hands 5 shows "1/5 El"; the entry fee
            // uses N0 for thousands separators.
            modeText.text = (v.config.assisted ? "Yardımlı" : "Yardımsız") + "\n" +
                "<color=#F2B705><b>" + (v.config.doubling ? "Katlamalı" : "Katlamasız") + "</b></color>" +
                (v.config.hardcore ? "\nHardcore" : "") + "\n" + $"{v.handIndex + 1}/{v.hands} El\nGiriş {v.config.entry:N0}";

            // Gösterge ve okey taşı
            UiKit.Clear(indicatorSlot);
            // A negative id means there is no indicator tile yet, so the slot stays empty.
            if (v.indicator.id >= 0)
                UiKit.Anchor(TileWidget.Create(indicatorSlot, v.indicator, v.okey, 66, 90).rectTransform, 0, 0, 1, 1);
            // A rocket okey shows only its multiplier; otherwise the colour name, number and
            // multiplier are shown.
            okeyText.text = v.okey.rocket
                ? $"ROKET ×{v.okey.multiplier}"
                : $"Okey: {UiKit.ColorName(v.okey.color)} {v.okey.num}\n×{v.okey.multiplier}";

            // Deste — tıklayınca ya da sürükleyince çekilir.
            UiKit.Clear(deckSlot);
            // With an empty deck no back, count or drag handler is created, so there is nothing to
            // draw from.
            if (v.deckCount > 0)
            {
                Image back = TileBack(deckSlot);
                UiKit.Anchor(back.rectTransform, 0, 0, 1, 1);
                Text deckCountLabel = UiKit.Label("Count", back.transform, v.deckCount.ToString(), 30,
                    TextAnchor.MiddleCenter, new Color(0.3f, 0.3f, 0.3f));
                UiKit.Anchor(deckCountLabel.rectTransform, 0, 0, 1, 1);
                UiKit.Bold(deckCountLabel);
                // The back takes the selected tint during the draw phase, as a cue that it can be
                // drawn.
                back.color = DrawPhase
                    ? UiKit.TileSelected : new Color32(240, 230, 204, 255); // krem
                DragItem drag = back.gameObject.AddComponent<DragItem>();
                drag.source = DragSource.Deck;
                // The lambda reads DrawPhase at each drag attempt, so it follows the current phase
                // rather than the value at render time.
                drag.canDrag = _ => DrawPhase;
                drag.began = OnDragBegan; drag.moved = OnDragMoved; drag.ended = OnDragEnded;
                // pendingSlot is reset to -1 before asking the server for a draw.
                drag.clicked = (_, _) => { if (DrawPhase) { pendingSlot = -1; net.Draw(); } };
            }

            // Bitiş atışı — elde tek taş kaldıysa destenin üstünde bırakma alanı belirir.
            bool endDiscard = PlayPhase && MyHandCount() == 1;
            // The finish spot appears only in the play phase with exactly one tile left in hand.
            if (endDiscard)
            {
                Image slot = UiKit.Round(UiKit.Box("FinishSpot", deckSlot,
                    new Color(1f, 0.85f, 0.2f, 0.55f)), 12);
                UiKit.Anchor(slot.rectTransform, 0, 0, 1, 1);
                // Together with the next line this makes the spot 10 units larger than the deck
                // slot on every side.
                slot.rectTransform.offsetMin = new Vector2(-10, -10);
                slot.rectTransform.offsetMax = new Vector2(10, 10);
                // First sibling so it is drawn behind the deck back and the top tile.
                slot.transform.SetAsFirstSibling();
                DropTarget target = slot.gameObject.AddComponent<DropTarget>();
                target.kind = DropKind.Discard;
                target.dropped = OnDropped;
                Button finishButton = slot.gameObject.AddComponent<Button>(); // dokunarak at
                finishButton.targetGraphic = slot;
                finishButton.onClick.AddListener(OnDiscardSlotClicked);
                // Every other graphic in the deck slot stops taking raycasts, so taps and drops
                // land on the finish spot instead of the deck back.
                foreach (Graphic g in deckSlot.GetComponentsInChildren<Graphic>())
                    if (g != slot) g.raycastTarget = false;
            }

            // Yığının üstünde son atılan taş — bitiş atışının kendisi zaten orada belirir.
            TileView deckTop = v.finishTile != null && v.finishTile.id >= 0 ? v.finishTile
                : pendingFinish && pendingDiscard >= 0 && byId.TryGetValue(pendingDiscard, out TileView pt) ? pt : null;
            // The server's finishTile wins; otherwise a locally pending finishing discard is shown
            // so the tile appears here before the server answers.
            if (deckTop != null)
            {
                Image top = TileWidget.Create(deckSlot, deckTop, v.okey, 70, 96);
                UiKit.Anchor(top.rectTransform, 0, 0, 1, 1);
                top.raycastTarget = false;
                // The seat passed is the current player for a server finish tile and our own seat
                // for a pending one.
                Track(top, deckTop, TileArea.Discard, v.finishTile != null && v.finishTile.id >= 0 ? v.current : v.you);
            }
            // The finish prompt takes precedence over the draw prompt.
            deckCountText.text = endDiscard ? "Bitirmek için son taşı buraya at"
                : DrawPhase ? "Çekmek için sürükle" : "Deste";

            // Oyuncu listesi — sol üst
            for (int seat = 0; seat < 4; seat++)
            {
                // seats is indexed by absolute seat while tags is indexed by RelSeat, so our own
                // tag is always tags[0].
                SeatView sv = v.seats[seat];
                SeatTag tag = tags[RelSeat(seat)];
                // A seat is highlighted only while the phase is "playing" and it is the current
                // seat.
                bool turn = v.phase == "playing" && v.current == seat;
                tag.bg.color = turn ? UiKit.TagActive : UiKit.TagColor;
                Color info = turn ? new Color(0.1f, 0.1f, 0.1f) : Color.white;
                tag.name.color = info;
                tag.info.color = info;
                string opened = sv.opened == "seri" ? "Seri açtı" : sv.opened == "cift" ? "Çift açtı" : "";
                string lost = sv.connected ? "" : "Bağlantı yok";
                tag.name.text = SeatName(seat) + (RelSeat(seat) == 0 ? " (sen)" : "");
                // Our own tag never shows the connection notice; other tags join only non-empty
                // parts, e.g. "Puan 40 · Bağlantı yok" for a disconnected seat that has not
                // opened.
                tag.info.text = RelSeat(seat) == 0
                    ? $"Puan {CurrentScore(seat)}  {opened}"
                    : string.Join(" · ", new[] { $"Puan {CurrentScore(seat)}", opened, lost }.Where(x => x != ""));
            }

            for (int seat = 0; seat < 4; seat++)
            {
                int relative = RelSeat(seat);
                RectTransform discardSlot = discardSlots[relative];
                UiKit.Clear(discardSlot);

                // Yalnız son atılan taş gösterilir. Kendi son atışımız sunucu
                // yanıtı gelmeden burada gösterilir.
                TileView[] row = v.seats[seat].discards;
                // Only the newest discard of each seat is drawn.
                TileView last = row.Length > 0 ? row[row.Length - 1] : null;
                // A pending own discard is shown here before the server confirms it, except for a
                // finishing discard, which is drawn on the deck instead.
                if (relative == 0 && pendingDiscard >= 0 && !pendingFinish && byId.TryGetValue(pendingDiscard, out TileView pending))
                    last = pending;
                if (last == null) continue;

                // Tracked with the absolute seat so flights can tell which player the discard
                // belongs to.
                Image tile = TileWidget.Create(discardSlot, last, v.okey, 84, 114);
                UiKit.Anchor(tile.rectTransform, 0, 0, 1, 1);
                Track(tile, last, TileArea.Discard, seat);

                // Yalnız solundaki (son atılan taş) alınabilir
                if (relative == 3)
                {
                    // islekSide is always false in hardcore mode; otherwise it holds when the tile
                    // is islek for the current melds, or when it is a joker while any meld other
                    // than "pair" exists.
                    bool islekSide = !v.config.hardcore && (TileLogic.IsIslek(last, v.melds, v.okey, v.indicator.num)
                        || TileLogic.IsJoker(last, v.okey) && v.melds.Any(m => m.kind != "pair"));
                    // The accent tint marks the tile only when it can actually be taken in this
                    // phase.
                    if (DrawPhase && !islekSide) tile.color = UiKit.Accent; // alınabildiği belli olsun
                    DragItem drag = tile.gameObject.AddComponent<DragItem>();
                    drag.source = DragSource.LeftDiscard;
                    drag.tileId = last.id;
                    // Dragging and clicking use the same rule: draw phase and not islekSide.
                    drag.canDrag = _ => DrawPhase && !islekSide;
                    drag.began = OnDragBegan; drag.moved = OnDragMoved; drag.ended = OnDragEnded;
                    // A click outside the draw phase does nothing; an islek tile gives a toast
                    // instead of a take request.
                    drag.clicked = (_, _) => {
                        if (!DrawPhase) return;
                        if (islekSide) { Toast("İşlek taş yandan alınamaz.", true); return; }
                        pendingSlot = -1; net.TakeDiscard();
                    };
                }
            }

            // Kendi atış alanının çerçevesi atma sırasında sarı olur.
            myDiscardFrame.color = PlayPhase ? new Color(1f, 0.85f, 0.2f, 0.45f) : new Color(1f, 1f, 1f, 0.12f);
            // With no turn the hint names the current player during play and is empty in other
            // phases.
            hintText.text = !MyTurn ? (v.phase == "playing" ? "Sıra: " + SeatName(v.current) : "")
                : DrawPhase ? "Sıra sende: desteden ya da soldan taş çek"
                : "Atmak için taşı sağ alttaki alana sürükle";

            // Açılmamışken seri/çift puanları ve açma eşiği; açıldıktan sonra
            // indirilecek puan gösterilir.
            int runPoints = SeriGroups().Sum(g => g.value);
            int pairPoints = PairGroups().Sum(g => g.value);
            // An empty MyOpened means we have not opened; once opened, only the totals of the kind
            // we opened with are shown.
            if (MyOpened == "")
                groupsText.text = $"Seri {runPoints} · Çift {pairPoints} · Açmak için {OpenNeed()}";
            else
                groupsText.text = MyOpened == "seri"
                    ? (runPoints > 0 ? $"İndirilecek seri: {runPoints}" : "Açtın (seri)")
                    : (pairPoints > 0 ? $"İndirilecek çift: {pairPoints}" : "Açtın (çift)");

            // Değişmemiş alanda taş örgüleri yeniden kurulmaz; önceki izler yeniden eklenir.
            string currentMeldKey = MeldKey(v);
            // RenderMelds adds its tiles to rendered through Track, so after a rebuild the meld
            // entries are filtered out and cached for passes that skip the rebuild.
            if (currentMeldKey != meldKey)
            {
                RenderMelds(v);
                meldKey = currentMeldKey;
                // The cache keeps only Meld entries, which excludes the deck and discard tiles
                // tracked earlier in this pass.
                meldTracked = rendered.Where(r => r.area == TileArea.Meld).ToList();
            }
            else rendered.AddRange(meldTracked);

            string currentRackKey = RackKey(v);
            // Same caching as the melds: a changed key rebuilds the rack and refreshes
            // rackTracked, otherwise the old rack entries are re-added.
            if (currentRackKey != rackKey)
            {
                RenderRack(v, byId);
                rackKey = currentRackKey;
                rackTracked = rendered.Where(r => r.area == TileArea.Rack).ToList();
            }
            else rendered.AddRange(rackTracked);

            // Before opening both open buttons show and the add button hides; after opening it is
            // the reverse.
            bool needOpen = MyOpened == "";
            openSeriBtn.gameObject.SetActive(needOpen);
            openCiftBtn.gameObject.SetActive(needOpen);
            addMeldBtn.gameObject.SetActive(!needOpen);
            UiKit.SetText(openSeriBtn, $"Seri Aç\n{runPoints}");
            UiKit.SetText(openCiftBtn, $"Çift Aç\n{pairPoints}");
            // In assisted mode the button needs at least OpenNeed() points; in unassisted mode it
            // is enabled throughout the play phase whatever the total.
            openSeriBtn.interactable = PlayPhase && (runPoints >= OpenNeed() || !v.config.assisted);
            openCiftBtn.interactable = PlayPhase && (pairPoints >= OpenNeed() || !v.config.assisted);
            // Adding requires points in the kind already opened: runs for "seri", pairs otherwise.
            addMeldBtn.interactable = PlayPhase && (MyOpened == "seri" ? runPoints > 0 : pairPoints > 0);
            returnBtn.interactable = PlayPhase;
            // The label switches to the undo text while v.canUndo is true.
            UiKit.SetText(returnBtn, v.canUndo ? "İşlemeyi\nGeri Al" : "Geri Ver");
            arrangeSeriBtn.gameObject.SetActive(v.config.assisted);
            arrangeCiftBtn.gameObject.SetActive(v.config.assisted);
            AnimateChanges(); // uçuşlar Render'ın sonunda, tüm çizim biterken
        }

        /// <summary>
        /// Çizim anahtarlarını sıfırlar; bir sonraki Render diziler ve ıstakayı
        /// yeniden kurar.
        /// </summary>
        void InvalidateTable() { rackKey = null; meldKey = null; }

        /// <summary>
        /// Builds a string from every input that changes how the rack looks, so equal keys mean the
        /// rack can be reused as drawn.
        /// </summary>
        string RackKey(PlayerView v)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(v.handIndex).Append('|');
            sb.Append(string.Join(",", slots)).Append('|').Append(selectedTile).Append('|');
            // lastDrawnId counts only on our turn, matching RenderRack, which shows the last-drawn
            // glow only then.
            sb.Append(MyTurn ? lastDrawnId : -1).Append('|');
            // The tile sets are sorted so their order does not affect the key, e.g. {5,2} and
            // {2,5} both give "2,5".
            sb.Append(string.Join(",", hiddenTiles.OrderBy(x => x))).Append('|').Append(v.config.assisted);
            sb.Append('|').Append(string.Join(",", flippedTiles.OrderBy(x => x)));
            sb.Append('|').Append(string.Join(",", excludedTiles.OrderBy(x => x)));
            sb.Append('|').Append(string.Join(",", rotatedTiles.OrderBy(x => x)));
            // In assisted mode the meld key is appended, so a change on the table rebuilds the
            // rack as well.
            if (v.config.assisted) sb.Append('|').Append(MeldKey(v)); // işlek işareti masadaki dizilere bağlı
            return sb.ToString();
        }

        /// <summary>
        /// Builds the string that decides whether the meld area must be rebuilt.
        /// </summary>
        string MeldKey(PlayerView v)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The flag equals the addable value in RenderMelds, so the tray colour and outline
            // change whenever it flips.
            sb.Append(v.handIndex).Append('|').Append(PlayPhase && MyOpened != "");
            // Each meld contributes its id and its tile ids in order, so any added or moved tile
            // changes the key.
            foreach (MeldView m in v.melds) sb.Append('|').Append(m.id).Append(':').Append(string.Join(",", m.tiles.Select(t => t.id)));
            // Each seat's opened kind and username are part of the key, which covers the owner
            // card's kind label.
            foreach (SeatView s in v.seats) sb.Append('|').Append(s.opened).Append(s.username);
            return sb.ToString();
        }

        void RenderMelds(PlayerView v)
        {
            // The whole meld area is cleared and rebuilt each time this runs.
            UiKit.Clear(meldContent);
            if (v.melds.Length == 0)
            {
                UiKit.Size(UiKit.Label("Empty", meldContent, "Henüz kimse açmadı.", 24,
                    TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.5f)), 0, 60);
                return;
            }
            bool addable = PlayPhase && MyOpened != "";
            for (int relative = 0; relative < 4; relative++)
            {
                // Rows start with our own seat and continue in relative order; e.g. with you = 2,
                // relative 1 is seat 3 and relative 2 is seat 0.
                int seat = (v.you + relative) % 4;
                List<MeldView> rowMelds = v.melds.Where(m => m.owner == seat).ToList();
                if (rowMelds.Count == 0) continue;
                // The count covers all melds of the seat, so every tile in a row shares one size.
                int tileCount = rowMelds.Sum(m => m.tiles.Length);
                // Tiles shrink as a row fills: for example, 12 tiles get a width of 48 and a
                // height of 65.28.
                float tileW = tileCount <= 10 ? 58 : tileCount <= 16 ? 48 : tileCount <= 22 ? 40 : 34;
                // The height is kept at 1.36 times the width at every size step.
                float tileH = tileW * 1.36f;
                // Satır yüksekliği: taş boyu + dolgu.
                float rowH = tileH + 16;

                Image row = UiKit.Round(UiKit.Box("Row_" + seat, meldContent,
                    relative == 0 ? new Color(1, 1, 1, 0.09f) : new Color(1, 1, 1, 0.04f)), 14);
                // Solda kişi kartı, sağda diziler.
                UiKit.HRow(row.rectTransform, 8, TextAnchor.MiddleLeft).padding = new RectOffset(6, 6, 4, 4);
                // The extra 8 matches the 4 top and 4 bottom padding set above.
                UiKit.Size(row, 0, rowH + 8);
                row.raycastTarget = false;

                // Çift açan oyuncunun satırının tamamı bırakma alanıdır; taş ilk çifte
                // yönlendirilir.
                if (v.seats[seat].opened == "cift")
                {
                    // Raycasts are turned back on so the whole row can take drops and taps.
                    row.raycastTarget = true;
                    DropTarget target = row.gameObject.AddComponent<DropTarget>();
                    target.kind = DropKind.Meld;
                    // rowMelds keeps the order of v.melds, so the drop goes to the first of that
                    // seat's melds in that order.
                    target.index = rowMelds[0].id;
                    target.dropped = OnDropped;
                    // A local copy is captured so the listener keeps this row's id.
                    int firstId = rowMelds[0].id;
                    Button pairButton = row.gameObject.AddComponent<Button>(); // dokunarak ekle
                    pairButton.targetGraphic = row;
                    pairButton.onClick.AddListener(() => OnMeldClicked(firstId));
                }

                // Kişi kartı: avatar, ad, açış türü ve dizilerin puanı.
                string opened = v.seats[seat].opened == "cift" ? "çift" : "seri";
                // The badge total sums MeldValue over all of this seat's melds.
                int points = rowMelds.Sum(m => TileLogic.MeldValue(m.kind, m.tiles, v.okey, v.indicator.num));
                Image owner = UiKit.Round(UiKit.Box("Owner", row.transform, UiKit.TagColor), 12);
                UiKit.Size(owner, 172, rowH - 4);
                owner.raycastTarget = false;
                Image avatarImg = UiKit.Avatar(owner.transform,
                    string.IsNullOrEmpty(v.seats[seat].userId) ? 11 : v.seats[seat].avatar, SeatName(seat), 28);
                avatarImg.rectTransform.anchorMin = avatarImg.rectTransform.anchorMax = new Vector2(0, 1);
                avatarImg.rectTransform.anchoredPosition = new Vector2(22, -22);
                Text ownerName = UiKit.Label("Name", owner.transform, SeatName(seat), 18, TextAnchor.MiddleLeft, null);
                UiKit.Anchor(ownerName.rectTransform, 0.32f, 0.5f, 0.98f, 0.98f);
                UiKit.Bold(ownerName);
                ownerName.horizontalOverflow = HorizontalWrapMode.Overflow; // uzun takma ad satıra bölünmez
                UiKit.Anchor(UiKit.Label("Kind", owner.transform, $"{opened} · {points}", 17, TextAnchor.MiddleLeft, UiKit.Accent).rectTransform,
                    0.08f, 0.04f, 0.98f, 0.46f);
                foreach (MeldView meld in rowMelds)
                {
                    // Trays are lighter when we can add to them, and the branch below also gives
                    // them an accent outline.
                    Image content = UiKit.Shade(UiKit.Round(UiKit.Box("Meld_" + meld.id, row.transform,
                        addable ? UiKit.TrayLight : UiKit.Tray), 10), 3, 0.35f); // taş dizilerinin zemini
                    content.sprite = UiKit.Wood18; content.type = Image.Type.Tiled; // ahşap göz
                    if (addable)
                    {
                        Outline glow = content.gameObject.AddComponent<Outline>();
                        glow.effectColor = new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.9f);
                        glow.effectDistance = new Vector2(2, -2);
                    }
                    HorizontalLayoutGroup layout = UiKit.HRow(content.rectTransform, 2, TextAnchor.MiddleCenter);
                    layout.padding = new RectOffset(5, 5, 5, 9);
                    // Width is tile count times (tileW + 2) plus 10, e.g. 3 tiles at width 58 give
                    // 190.
                    UiKit.Size(content, meld.tiles.Length * (tileW + 2) + 10, rowH);
                    foreach (TileView tile in meld.tiles)
                    {
                        Image image = TileWidget.Create(content.transform, tile, v.okey, tileW, tileH);
                        image.raycastTarget = false; // dizi taşları ızgara sayılmaz
                        Track(image, tile, TileArea.Meld, seat);
                    }
                    // Her dizi ayrı bırakma alanıdır.
                    DropTarget target = content.gameObject.AddComponent<DropTarget>();
                    target.kind = DropKind.Meld;
                    target.index = meld.id;
                    target.dropped = OnDropped;
                    // Copied per iteration so each tray's tap listener sends its own meld id.
                    int meldId = meld.id;
                    Button tap = content.gameObject.AddComponent<Button>(); // dokunarak ekle
                    tap.targetGraphic = content;
                    tap.onClick.AddListener(() => OnMeldClicked(meldId));
                }
            }
        }

        /// <summary>
        /// Rebuilds every rack slot from the slots array, with group colours, badges, toggles and
        /// drag handlers.
        /// </summary>
        void RenderRack(PlayerView v, Dictionary<int, TileView> byId)
        {
            UiKit.Clear(rackGrid);
            Dictionary<int, TileLogic.RackGroup> slotGroup = new Dictionary<int, TileLogic.RackGroup>();
            foreach (TileLogic.RackGroup g in rackGroups)
                foreach (int s in g.slots) slotGroup[s] = g;
            for (int i = 0; i < SlotCount; i++)
            {
                // Every slot gets a drop target, so empty slots can still take tiles.
                Image slot = UiKit.Box("Slot_" + i, rackGrid, new Color(1, 1, 1, 0.001f)); // boş slot
                DropTarget target = slot.gameObject.AddComponent<DropTarget>();
                target.kind = DropKind.RackSlot;
                target.index = i;
                target.dropped = OnDropped;
                int tileId = slots[i];
                // A negative id or an id missing from the hand leaves the slot empty but still
                // droppable.
                if (tileId < 0 || !byId.TryGetValue(tileId, out TileView t)) continue;
                // Grup rengi, puan rozeti ve grubun ilk taşındaki çevirme düğmesi.
                Color? flagColor = null; Color? edgeTint = null; string badge = null;
                TileLogic.RackGroup toggleGroup = null;
                if (slotGroup.TryGetValue(i, out TileLogic.RackGroup g))
                {
                    bool gathering = g.tiles.Count >= 3; // toplanmıyorsa hiçbir şey uyarılmaz
                    // An excluded group is grey whether or not it is valid.
                    bool muted = Excluded(g);
                    if (muted) flagColor = new Color(0.55f, 0.55f, 0.55f);
                    else if (g.Valid) flagColor = g.kind == "pair" ? new Color32(93, 173, 226, 255) : UiKit.GroupValid;
                    else if (gathering) flagColor = UiKit.GroupInvalid;
                    if (g.Valid && g.slots[0] == i) // çevirme düğmesi + puan yalnız grubun 1. taşında
                    {
                        // An excluded group shows "açma" instead of its value, along with a grey
                        // edge tint.
                        badge = muted ? "açma" : g.value.ToString();
                        if (muted) edgeTint = new Color(0.4f, 0.4f, 0.4f, 0.95f);
                        toggleGroup = g;
                    }
                }
                // İşlek taş yalnız yardımlı modda işaretlenir; ters çevrilmiş
                // taşın ön yüzü gösterilmez.
                bool islek = v.config.assisted && TileLogic.IsIslek(t, v.melds, v.okey, v.indicator.num);
                bool flipped = flippedTiles.Contains(tileId);
                // A flipped tile is drawn with its back, and its group marks are added afterwards
                // so colour and badge stay visible.
                Image image = flipped ? FlippedTile(slot.transform, TileW, TileH)
                    : TileWidget.Create(slot.transform, t, v.okey, TileW, TileH, flagColor, badge, false, islek, edgeTint);
                if (flipped) TileWidget.AddGroupMarks(image, flagColor, badge, edgeTint);
                if (toggleGroup != null) MakeCornerToggle(image, toggleGroup);
                // Anchoring slightly above centre leaves room for the lift given to the selected
                // tile.
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.55f);
                image.rectTransform.sizeDelta = new Vector2(TileW, TileH);
                // The selected tile is raised by 14 units.
                image.rectTransform.anchoredPosition = selectedTile == tileId ? new Vector2(0, 14) : Vector2.zero;
                // Rotated tiles are turned upside down after placement.
                if (rotatedTiles.Contains(tileId)) UpsideDown(image.transform);
                Track(image, t, TileArea.Rack, v.you);
                // The glow follows the same MyTurn condition used in RackKey, so it appears and
                // disappears with a rebuild.
                if (tileId == lastDrawnId && MyTurn)
                {
                    Outline glow = image.gameObject.AddComponent<Outline>();
                    glow.effectColor = UiKit.Accent; glow.effectDistance = new Vector2(4, -4);
                    image.color = new Color(UiKit.Accent.r, UiKit.Accent.g, UiKit.Accent.b, 0.9f);
                }
                DragItem drag = image.gameObject.AddComponent<DragItem>();
                drag.source = DragSource.Rack;
                drag.tileId = tileId; drag.slot = i;
                drag.began = OnDragBegan; drag.moved = OnDragMoved; drag.ended = OnDragEnded;
                drag.clicked = OnRackTileClicked;
                drag.held = OnTileHeld; drag.released = OnTileReleased; // basılı tut → ön yüz
            }
        }

        // ---------------------------------------------------------------- izlenen taşlar

        void Track(Image tile, TileView t, TileArea area, int seat) =>
            rendered.Add(new Tracked { rt = tile.rectTransform, t = t, area = area, seat = seat });

        /// <summary>
        /// The position is the world-space centre of the rect, obtained by transforming its local
        /// centre; the size stays in local rect units.
        /// </summary>
        static TileSpot SpotOf(RectTransform rt) =>
            new TileSpot { pos = rt.transform.TransformPoint(rt.rect.center), size = rt.rect.size };

        /// <summary>Taşın uçacağı yer — o oyuncunun etiketi.</summary>
        TileSpot TagSpot(int seat, Vector2 size) =>
            new TileSpot { pos = SpotOf(tags[RelSeat(seat)].bg.rectTransform).pos, size = size };

        /// <summary>
        /// Reuses an existing CanvasGroup or adds one, so repeated calls never stack several groups
        /// on one object.
        /// </summary>
        static CanvasGroup Group(Component c)
        {
            CanvasGroup group = c.GetComponent<CanvasGroup>();
            return group != null ? group : c.gameObject.AddComponent<CanvasGroup>();
        }

    }
}
