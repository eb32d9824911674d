/*
 * Runs the player's rack interaction: dragging single tiles or whole groups, drawing from the deck
 * or the left player's discard pile, dropping onto rack slots, the discard area or table melds,
 * and the tap gestures that select, flip or rotate a tile. A drag builds a ghost on dragLayer in
 * OnDragBegan, OnDragMoved keeps it under the pointer, and OnDragEnded records where it landed,
 * destroys it and re-renders; WatchStuckDrag forces that ending when the pointer is up but no end
 * arrived. OnDropped routes each drop by source and target kind, either rearranging the slots
 * array (tile id per cell, -1 when empty) or calling net. Tiles sent to the server are put in
 * hiddenTiles, which MyHandCount leaves out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Okey17.Net;
using Okey17.Game;

namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        void OnDragBegan(DragItem item, PointerEventData e)
        {
            // Önceki bırakma ardı ardına olunca bir hayaleti silip diğerini yaratabiliyor.
            // Yarım kalmış suruklemeyi önce indir.
            if (ghost != null || groupGhost.Count > 0) OnDragEnded(dragItem, null);

            // Clearing the tap selection here keeps a selected tile from staying selected once it
            // is being dragged.
            dragging = true;
            dragItem = item;
            selectedTile = -1;

            // Only a rack tile whose item reports Held can carry its group, and MovableGroup still
            // returns null for invalid groups and for edge tiles of runs and sets.
            groupDrag = item.source == DragSource.Rack && item.Held ? MovableGroup(item) : null;
            if (groupDrag != null)
            {
                BeginGroupDrag(item);
                // The ghost is placed under the pointer at once; until OnDragMoved runs, it sits
                // at the centre of dragLayer because of its centre anchors.
                OnDragMoved(item, e);
                return;
            }

            RectTransform ghostRt;
            if (item.source == DragSource.Deck)
            {
                // Üzeri kapalı bekletildiği için önyüz açılmadan önce bek çiziliyordu.
                ghostRt = TileBack(dragLayer).rectTransform;
            }
            else
            {
                // Rack drags look the tile up by id; the only other non-deck source is the left
                // player's last discard.
                TileView tile = item.source == DragSource.Rack ? HandById()[item.tileId] : LeftDiscardTile();
                // A rack tile the player flipped is dragged face down, and one they rotated is
                // turned 180 degrees, so the ghost matches what the rack shows.
                ghostRt = (item.source == DragSource.Rack && flippedTiles.Contains(item.tileId) ? FlippedTile(dragLayer, TileW, TileH)
                    : TileWidget.Create(dragLayer, tile, view.okey, TileW, TileH, islek: ShowIslek(tile)))
                    .rectTransform;
                if (item.source == DragSource.Rack && rotatedTiles.Contains(item.tileId)) UpsideDown(ghostRt);
            }
            ghost = ghostRt;
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);  // kart genişliği kaynağa göre değişebiliyordu (küçük/flex)
            ghost.sizeDelta = new Vector2(TileW, TileH);
            // With raycasts off, the drop targets under the ghost still receive the pointer.
            var cg = ghost.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.alpha = 0.92f;

            // The source tile stays faded at 0.35 until OnDragEnded sets its alpha back to 1.
            var itemCg = item.GetComponent<CanvasGroup>();
            if (itemCg == null) itemCg = item.gameObject.AddComponent<CanvasGroup>();
            itemCg.alpha = 0.35f;

            OnDragMoved(item, e);
        }

        void OnDragMoved(DragItem item, PointerEventData e)
        {
            if (ghost == null) return;
            // Converts the screen position into dragLayer's local space; if the conversion fails,
            // the ghost keeps its last position.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(dragLayer,
                e.position, e.pressEventCamera, out Vector2 pos))
                ghost.anchoredPosition = pos;
        }

        void OnDragEnded(DragItem item, PointerEventData e)
        {
            // Both item and e may be null here, because OnDragBegan and WatchStuckDrag call this
            // to finish a drag without a pointer event.
            dragging = false;
            dragItem = null;
            pointerUpSince = -1f;

            if (ghost != null)
            {
                // The landing spot is read before the ghost is destroyed.
                var spot = SpotOf(ghost);
                if (groupDrag != null)
                {
                    // In a group drag each tile's own ghost spot is stored under its id, not the
                    // container's spot.
                    foreach (var (id, rt) in groupGhost) lastSpots[id] = SpotOf(rt);
                }
                else if (item != null && item.source == DragSource.Deck)
                {
                    // A deck drag keeps its spot only when a drop on a rack slot set pendingSlot.
                    if (pendingSlot >= 0) deckDropSpot = spot;
                }
                else if (item != null && item.tileId >= 0) lastSpots[item.tileId] = spot;
                // Destroying the container also removes any group tile ghosts, because they are
                // its children.
                Destroy(ghost.gameObject);
            }
            ghost = null;

            groupDrag = null;
            InvalidateTable();
            groupGhost.Clear();

            var cg = item != null ? item.GetComponent<CanvasGroup>() : null;
            if (cg != null) cg.alpha = 1f;

            // renderPending is reset before the immediate Render.
            renderPending = false;
            Render();
        }

        void WatchStuckDrag()
        {
            // With no ghost of either kind there is nothing to end, so the release timer is reset.
            if (ghost == null && groupGhost.Count == 0) { pointerUpSince = -1f; return; }

            var pointer = UnityEngine.InputSystem.Pointer.current;
            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            // The pointer counts as down if the current mouse or pen is pressed or any touch is
            // pressed.
            bool pointerDown = (pointer != null && pointer.press.isPressed)
                || (touchscreen != null && touchscreen.touches.Any(t => t.press.isPressed));

            // Bıraktığımızı düşün en az ~0.25 sn sonra sürükleme hâlâ hayalette duruyorsa bırak.
            if (dragItem == null || !pointerDown)
            {
                // The first check after release stamps the time, using unscaled time so a paused
                // or slowed timescale does not stall it.
                if (pointerUpSince < 0f) pointerUpSince = Time.unscaledTime;
                // With no dragItem the leftover ghost is ended at once; otherwise only after 0.25
                // s of release, e.g. released at 10.0 and ended on the first check after 10.25.
                if (dragItem == null || Time.unscaledTime - pointerUpSince > 0.25f)
                    OnDragEnded(dragItem, null);
            }
            else pointerUpSince = -1f;
        }

        void OnDropped(DropTarget target, DragItem item)
        {
            if (view == null) return;

            switch (item.source)
            {
                case DragSource.Rack:
                    if (groupDrag != null)
                    {
                        // A group moves only onto a rack slot; any other target just shows the
                        // toast and leaves the rack unchanged.
                        if (target.kind == DropKind.RackSlot) { MoveGroup(target.index); break; }
                        Toast("Per bütün halde sadece ıstakada taşınabilir.", false);
                        break;
                    }
                    else if (target.kind == DropKind.RackSlot) DropInRack(item.slot, target.index, target.dropX);
                    else if (target.kind == DropKind.Discard) DiscardTile(item.tileId);
                    else if (target.kind == DropKind.Meld) DropOnMeld(target.index, item.tileId, item.slot, target.dropX);
                    break;

                case DragSource.Deck:
                    // Dragging from the deck draws only during the draw phase; pendingSlot
                    // remembers which cell the drawn tile is meant for.
                    if (target.kind == DropKind.RackSlot && DrawPhase)
                    {
                        pendingSlot = target.index;
                        net.Draw();
                    }
                    break;

                case DragSource.LeftDiscard:
                    if (target.kind == DropKind.RackSlot && DrawPhase)
                    {
                        pendingSlot = target.index;
                        // The taken discard is hidden straight away, before the server replies.
                        hiddenTiles.Add(item.tileId);
                        net.TakeDiscard();
                    }
                    break;
            }
        }

        void DropInRack(int from, int to, float dropX)
        {
            // Negative or identical slots are ignored.
            if (from < 0 || to < 0 || from == to) return;
            // An occupied target means an insert, after the target when dropX is positive and
            // before it otherwise; an empty target is a plain swap with the empty cell.
            if (slots[to] >= 0) InsertInRack(from, to, dropX > 0f);
            else MoveInRack(from, to);
        }

        /// <summary>
        /// Shifts tiles only within the target's row (rowStart..end, PerRow cells), so a tile never
        /// spills into another row; if the row has no free cell, falls back to swapping with the
        /// target.
        /// </summary>
        void InsertInRack(int from, int target, bool after)
        {
            // E.g. PerRow 15 and target 17 give rowStart 15 and end 29.
            int rowStart = target / PerRow * PerRow;    // yalnızca aynı satırın içinde
            int end = rowStart + PerRow - 1;
            int taken = slots[from];
            // The source cell is emptied first, so it counts as free in the searches below.
            slots[from] = -1;

            int dest = after ? target + 1 : target;
            // If the cell at dest is empty, the tile drops straight in and nothing shifts.
            if (dest <= end && slots[dest] < 0) { slots[dest] = taken; return; }

            // Diğer taşları bitişik tutarak sıra numaralarını hücreye göre değiştirmemiş oluruz.
            if (from >= rowStart && from <= end)
            {
                // When the tile moves right in its own row, the tiles between shift one cell left,
                // e.g. from 16 to dest 19: 17 and 18 move to 16 and 17, and the tile lands in 18.
                if (from < dest)
                {
                    for (int i = from; i < dest - 1; i++) slots[i] = slots[i + 1];
                    slots[dest - 1] = taken;
                }
                else
                {
                    // When it moves left, the tiles from dest up to from shift one cell right,
                    // e.g. from 20 to dest 18: 19 moves to 20, 18 to 19, and the tile lands in 18.
                    for (int i = from; i > dest; i--) slots[i] = slots[i - 1];
                    slots[dest] = taken;
                }
                return;
            }

            // A tile from another row needs a free cell in the target row: first look right of
            // dest and shift that stretch right.
            for (int i = dest; i <= end; i++)
                if (slots[i] < 0)
                {
                    for (int j = i; j > dest; j--) slots[j] = slots[j - 1];
                    slots[dest] = taken;
                    return;
                }
            // Otherwise look left of dest, shift that stretch left, and place the tile just before
            // dest.
            for (int i = dest - 1; i >= rowStart; i--)
                if (slots[i] < 0)
                {
                    for (int j = i; j < dest - 1; j++) slots[j] = slots[j + 1];
                    slots[dest - 1] = taken;
                    return;
                }

            // If the row is full, the tile goes back to its cell and is swapped with the target
            // instead.
            slots[from] = taken;
            MoveInRack(from, target);
        }

        void MoveInRack(int from, int to)
        {
            if (from < 0 || to < 0 || from == to) return;
            (slots[from], slots[to]) = (slots[to], slots[from]);
        }

        TileLogic.RackGroup MovableGroup(DragItem item)
        {
            // Finds the rack group that covers the dragged tile's slot.
            var g = rackGroups.FirstOrDefault(x => x.slots.Contains(item.slot));
            if (g == null || !g.Valid) return null;
            // Any tile of a valid pair moves the pair.
            if (g.kind == "pair") return g;
            if (g.slots.Count < 3) return null;
            int i = g.slots.IndexOf(item.slot);
            // For runs and sets of 3 or more, only an inner tile carries the group; in a 4-tile
            // group, index 0 or 3 returns null, so edge tiles drag alone.
            if (i <= 0 || i >= g.slots.Count - 1) return null;
            return g;
        }

        /// <summary>
        /// Matches rendered rack tiles to the group by tile id, skipping entries without a
        /// RectTransform.
        /// </summary>
        IEnumerable<Tracked> RackTilesOf(TileLogic.RackGroup g) =>
            rendered.Where(r => r.area == TileArea.Rack && r.rt != null && g.tiles.Any(t => t.id == r.t.id));

        void OnTileHeld(DragItem item)
        {
            // A hold during a drag is ignored so the lift is not applied to tiles already faded
            // for dragging.
            if (dragging) return;
            var g = MovableGroup(item);
            if (g == null) return;
            foreach (var r in RackTilesOf(g))
            {
                // The lift of 12 units and the accent tint show which tiles a drag would carry.
                r.rt.anchoredPosition += new Vector2(0f, 12f);
                r.rt.GetComponent<Image>().color = UiKit.Accent;
            }
        }

        void OnTileReleased(DragItem item)
        {
            if (dragging) return;
            // Re-renders the table rather than reverting the lift and tint set in OnTileHeld by
            // hand.
            InvalidateTable();
            Render();
        }

        void BeginGroupDrag(DragItem item)
        {
            var g = groupDrag;
            // groupGrab is the grabbed tile's index in the group and sets the spacing below and
            // the span in MoveGroup.
            groupGrab = g.slots.IndexOf(item.slot);

            // An empty container acts as the ghost, so OnDragMoved moves every tile ghost
            // together.
            ghost = UiKit.Rect("GroupGhost", dragLayer);
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
            ghost.sizeDelta = new Vector2(TileW, TileH);
            groupGhost.Clear();
            for (int i = 0; i < g.tiles.Count; i++)
            {
                var ghostTile = (flippedTiles.Contains(g.tiles[i].id) ? FlippedTile(ghost, TileW, TileH)
                    : TileWidget.Create(ghost, g.tiles[i], view.okey, TileW, TileH, islek: ShowIslek(g.tiles[i]))).rectTransform;
                if (rotatedTiles.Contains(g.tiles[i].id)) UpsideDown(ghostTile);
                ghostTile.anchorMin = ghostTile.anchorMax = new Vector2(0.5f, 0.5f);
                ghostTile.sizeDelta = new Vector2(TileW, TileH);
                // Tiles sit 90 units apart with the grabbed one at 0 under the pointer, e.g.
                // groupGrab 1 in a group of 3 gives -90, 0 and 90.
                ghostTile.anchoredPosition = new Vector2((i - groupGrab) * 90, 0f);
                groupGhost.Add((g.tiles[i].id, ghostTile));
            }
            var cg = ghost.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.alpha = 0.92f;
            // The group's rack tiles are faded the same way a single dragged tile is.
            foreach (var r in RackTilesOf(g)) Group(r.rt).alpha = 0.35f;
        }

        void MoveGroup(int target)
        {
            var from = groupDrag.slots;
            int n = from.Count;
            int row = target / PerRow;
            // Start of the destination span keeps the grabbed tile under the pointer, clamped so
            // all n tiles stay inside one row. E.g. PerRow=15, target=16, groupGrab=2, n=3: 14 is
            // clamped up to 15, so slots 15..17 are used.
            int dest0 = Mathf.Clamp(target - groupGrab, row * PerRow, (row + 1) * PerRow - n);
            var dest = Enumerable.Range(dest0, n).ToList();
            // Tile ids are taken in group slot order, so they keep their order in the new span.
            var moving = from.Select(s => slots[s]).ToList();
            // Tiles already in the destination span that are not part of the group are displaced.
            var pushed = dest.Where(s => slots[s] >= 0 && !from.Contains(s)).Select(s => slots[s]).ToList();
            // Group cells outside the new span are filled with the displaced tiles; there are
            // never fewer of them than displaced tiles, because both counts start from n minus the
            // overlap.
            var freed = from.Where(s => !dest.Contains(s)).ToList();      // sıralı eşleştirme için gereken sıra burada
            foreach (int s in from) slots[s] = -1;
            for (int i = 0; i < n; i++) slots[dest[i]] = moving[i];
            // E.g. group 3..5 moved to 5..7 with 6 occupied and 7 empty: the tile from 6 goes to
            // 3, and 4 stays empty.
            for (int i = 0; i < pushed.Count; i++) slots[freed[i]] = pushed[i];
        }

        int MyHandCount() => view != null && view.hand != null ? view.hand.Count(t => !hiddenTiles.Contains(t.id)) : 0;

        void DiscardTile(int tileId)
        {
            // Outside the play phase a discard only shows a toast that tells apart "draw first"
            // from "not your turn".
            if (!PlayPhase)
            {
                Toast(MyTurn ? "Önce taş çekmelisin." : "Sıra sende değil.", true);
                return;
            }
            // A hand count of 1 still includes the tile being discarded, so this flags a discard
            // of the last tile.
            pendingFinish = MyHandCount() == 1;
            net.Discard(tileId);

            // After the request is sent, the tile is hidden and remembered as pendingDiscard.
            hiddenTiles.Add(tileId);
            pendingDiscard = tileId;
            selectedTile = -1;
            Render();
        }

        void DropOnMeld(int meldId, int tileId, int slot, float dropX = 0.5f)
        {
            if (!PlayPhase)
            {
                Toast("İşlemek için sıranın sende olması ve taş çekmiş olman gerekir.", true);
                return;
            }
            var meld = view.melds.FirstOrDefault(m => m.id == meldId);
            if (meld == null) return;

            // Only a tile still in the hand can be played.
            if (!HandById().TryGetValue(tileId, out var tile)) return;

            // Önce okey değiştirmeyi dene
            int okeyAt = TileLogic.SwapIndex(meld, tile, view.okey, view.indicator.num);
            // An okey swap is tried first; a non-negative index from SwapIndex means the tile can
            // replace the okey in that meld.
            if (okeyAt >= 0)
            {
                net.SwapOkey(meld.id, tile.id);
                hiddenTiles.Add(tile.id);
                return;
            }

            // A pair meld accepts only a whole pair, found by the rack group under the dragged
            // tile's slot, and it is sent with the meld owner.
            if (meld.kind == "pair")
            {
                var pr = rackGroups.FirstOrDefault(g => g.slots.Contains(slot));
                if (pr != null && pr.kind == "pair")
                {
                    net.LayOffPair(meld.owner, pr.tiles.Select(x => x.id).ToArray());
                    foreach (var x in pr.tiles) hiddenTiles.Add(x.id);
                }
                else Toast("Çift açana işlemek için ıstakada yan yana duran bir çifti sürükle.", true);
            }
            else
            {
                // A negative dropX asks the plan for the left-hand side; every id the plan returns
                // is hidden, not just the dropped tile.
                var (side, ids) = TileLogic.LayOffPlan(meld, new List<TileView> { tile }, view.okey, dropX < 0f);
                net.LayOff(meld.id, ids, side);
                foreach (var x in ids) hiddenTiles.Add(x);
            }
        }

        void OnRackTileClicked(DragItem item, PointerEventData e)
        {
            const float window = 0.35f;
            // Taps count up only on the same tile within 0.35 s of the last tap; any other tap
            // starts again at 1.
            clickCount = (lastClickTile == item.tileId && Time.unscaledTime - lastClickAt < window)
                ? clickCount + 1 : 1;
            lastClickTile = item.tileId;
            lastClickAt = Time.unscaledTime;

            // A double tap clears the selection the first tap made and schedules a flip under a
            // new token, so a third tap can cancel it.
            if (clickCount == 2)
            {
                if (selectedTile == item.tileId) { selectedTile = -1; Render(); }
                StartCoroutine(FlipUnlessTripleTap(item.tileId, ++tapToken));
                return;
            }

            // A triple tap cancels the pending flip by bumping tapToken, toggles rotation, and
            // resets the count so a fourth tap starts over.
            if (clickCount >= 3)
            {
                tapToken++;
                clickCount = 0;
                lastClickTile = -1;
                if (!rotatedTiles.Remove(item.tileId)) rotatedTiles.Add(item.tileId);
                Sfx.Soft();
                Render();
                return;
            }

            // A single tap toggles the selection, which OnDiscardSlotClicked and OnMeldClicked
            // then use.
            selectedTile = selectedTile == item.tileId ? -1 : item.tileId;
            Render();
        }

        /// <summary>
        /// A valid group counts as excluded when any of its tiles is in excludedTiles.
        /// </summary>
        bool Excluded(TileLogic.RackGroup g) => g.Valid && g.tiles.Any(t => excludedTiles.Contains(t.id));

        void MakeCornerToggle(Image tile, TileLogic.RackGroup g)
        {
            var mark = tile.transform.Find("Value");
            if (mark == null) return;
            // A nearly transparent hit box over the "Value" child, grown by 12 and 10 units, makes
            // the corner easy to tap for toggling the group.
            var hit = UiKit.Box("Hit", mark, new Color(1f, 1f, 1f, 0.001f));
            UiKit.Anchor(hit.rectTransform, 0f, 0f, 1f, 1f);
            hit.rectTransform.offsetMin = new Vector2(-12f, -10f);
            hit.rectTransform.offsetMax = new Vector2(12f, 12f);
            hit.raycastTarget = true;
            hit.gameObject.AddComponent<Button>().onClick.AddListener(() => ToggleExcluded(g));
        }
        void ToggleExcluded(TileLogic.RackGroup g)
        {
            // An excluded group has all its tiles cleared; otherwise all are added, so a partly
            // marked group becomes fully excluded.
            if (Excluded(g)) foreach (var t in g.tiles) excludedTiles.Remove(t.id);
            else foreach (var t in g.tiles) excludedTiles.Add(t.id);
            Sfx.Tap();
            Render();
        }
        static void UpsideDown(Transform tile)
        {
            // A face-up tile rotates its Face child; a flipped back from FlippedTile rotates its
            // Mark label.
            var rot = tile.Find("Face") ?? tile.Find("Mark");
            if (rot != null) rot.localEulerAngles = new Vector3(0f, 0f, 180f);
        }

        IEnumerator FlipUnlessTripleTap(int tileId, int token)
        {
            // A real-time wait of 0.3 s; the flip runs only if no later tap changed tapToken.
            yield return new WaitForSecondsRealtime(0.3f);
            if (token == tapToken) yield return FlipAnim(tileId);
        }

        /// <summary>
        /// The highlight appears only when the table config is assisted.
        /// </summary>
        bool ShowIslek(TileView t) =>
            view != null && view.config.assisted && TileLogic.IsIslek(t, view.melds, view.okey, view.indicator.num);

        Image FlippedTile(Transform parent, float w, float h)
        {
            var back = TileBack(parent);
            UiKit.Size(back, w, h);
            back.rectTransform.sizeDelta = new Vector2(w, h);
            back.color = new Color32(228, 216, 184, 255);
            var mark = UiKit.Label("Mark", back.transform, "17", Mathf.RoundToInt(h * 0.30f),
                TextAnchor.MiddleCenter, new Color(0.55f, 0.45f, 0.25f, 0.45f));
            UiKit.Anchor(mark.rectTransform, 0f, 0f, 1f, 1f);
            UiKit.Bold(mark);
            // Child graphics stop taking raycasts, so the back acts as one target.
            foreach (var g in back.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            back.raycastTarget = true;
            return back;
        }

        void OnDiscardSlotClicked()
        {
            // With a tile selected, tapping the discard slot discards it; this is the tap-then-tap
            // path.
            if (selectedTile >= 0) DiscardTile(selectedTile);
            else if (PlayPhase) Toast("Atmak için taşı buraya sürükle ya da önce taşa dokunup sonra buraya dokun.", false);
        }

        void OnMeldClicked(int meldId)
        {
            // Seçili taşı bu masa takımına dokunarak işlemek ya da okey vermek. İşlenemezse Toast verir.
            if (selectedTile < 0) return;
            // The slot is found by searching slots for the tile id, and is -1 if the tile is not
            // on the rack.
            DropOnMeld(meldId, selectedTile, Array.IndexOf(slots, selectedTile));
            selectedTile = -1;
            Render();
        }

        TileView LeftDiscardTile()
        {
            // Solumdaki oyuncunun en son attığı taş
            var ds = view.seats[(view.you + 3) % 4].discards;
            return ds.Length > 0 ? ds[ds.Length - 1] : null;
        }

        /// <summary>
        /// Without doubling the target is 51; with it, it is one above the highest opening but
        /// never below 51, e.g. 60 gives 61 and 40 gives 51.
        /// </summary>
        int OpenNeed() => !view.config.doubling ? 51 : Math.Max(51, view.highestOpening + 1);

        List<TileLogic.RackGroup> SeriGroups() =>
            rackGroups.Where(g => (g.kind == "run" || g.kind == "set") && !Excluded(g)).ToList();
        List<TileLogic.RackGroup> PairGroups() =>
            rackGroups.Where(g => g.kind == "pair" && !Excluded(g)).ToList();

        void OnOpen(string type)
        {
            // The "cift" type opens with pairs, and any other type opens with runs and sets;
            // groups the player excluded are left out, and all go in one request.
            var groups = type == "cift" ? PairGroups() : SeriGroups();
            if (groups.Count == 0) { Toast("Istakada yan yana dizilmiş geçerli per yok.", true); return; }
            net.Open(type, groups.Select(TileLogic.ToMeld).ToArray());
        }

        void OnAddMeld()
        {
            // New melds follow the way the player opened, and each group is sent as its own
            // request.
            var groups = MyOpened == "cift" ? PairGroups() : SeriGroups();
            if (groups.Count == 0) { Toast("Istakada indirilecek geçerli per yok.", true); return; }
            foreach (var g in groups) net.AddMeld(TileLogic.ToMeld(g));
        }

        /// <summary>
        /// Adding 4 keeps the result non-negative, e.g. you = 2 and seat 1 give 3.
        /// </summary>
        int RelSeat(int seat) => (seat - view.you + 4) % 4;
        string SeatName(int seat)
        {
            // Out-of-range or missing seats fall back to a 1-based default name.
            if (view == null || view.seats == null || seat < 0 || seat >= view.seats.Length)
                return $"Oyuncu {seat + 1}";
            var s = view.seats[seat];
            return !string.IsNullOrEmpty(s.username) ? s.username : $"Oyuncu {seat + 1}";
        }
        int CurrentScore(int seat)
        {
            // A missing totals entry counts as 0, and every penalty for the seat is added on top.
            int s = view.totals != null && view.totals.Length > seat ? view.totals[seat] : 0;
            if (view.penalties != null) s += view.penalties.Where(p => p.seat == seat).Sum(p => p.amount);
            return s;
        }

        Image TileBack(Transform parent)
        {
            // Builds a rounded, shaded tile back with a dark offset outline; FlippedTile and deck
            // ghosts start from this.
            var img = UiKit.Shade(UiKit.Round(UiKit.Box("Back", parent, new Color32(240, 230, 204, 255)), 9f), 3f, 0.35f);
            var outline = img.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.4f);
            outline.effectDistance = new Vector2(2, -2);
            return img;
        }

    }
}
