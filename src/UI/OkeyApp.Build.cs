/*
 * Builds the table screen and its overlays in code under root, then applies each incoming
 * PlayerView to them. BuildTable and BuildTag lay out the top bar, meld area, info column, seat
 * tags, discard slots, rack grid and action buttons, and store references in fields that the
 * rendering code fills in later. BuildOverlays adds the log, speech bubbles, emote panel, hand-end
 * and game-end panels, turn banner and toast, and hides most of them at first. OnState compares
 * the new view with the previous one. If a new hand started, it resets the rack and the animation
 * state; otherwise it animates the opponents' moves. It then plays sounds, syncs the rack, logs
 * and renders. OnState uses table and the result panels, so both build methods must run before the
 * first state arrives.
 */
using System;
using System.Linq;
using Nakama.TinyJson;
using Okey17.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Okey17.UI
{
    /// <summary>
    /// OkeyApp — masa ve katman arayüzü kurulumu, durum işleme.
    /// </summary>
    public partial class OkeyApp
    {
        #region Kurulum

        /// <summary>
        /// Every element is placed with anchors given as fractions of its parent, so the layout
        /// scales with root. The fields assigned here (chipsText, meldContent, modeText, slots,
        /// buttons) are written to later by the render methods.
        /// </summary>
        private void BuildTable()
        {
            // The 0,0,1,1 anchors stretch the table over the whole root. OnState toggles this game
            // object.
            var content = UiKit.Anchor(UiKit.Rect("Table", root), 0, 0, 1, 1);
            table = content.gameObject;

            // Üst şerit
            var topBar = UiKit.Box("TopBar", content, new Color(0, 0, 0, 0.35f));
            UiKit.Anchor(topBar.rectTransform, 0f, 0.94f, 1f, 1f);
            chipsText = UiKit.Label("Chips", topBar.transform, "", 28, TextAnchor.MiddleLeft, UiKit.Accent);
            UiKit.Anchor(chipsText.rectTransform, 0.01f, 0, 0.2f, 1);
            UiKit.Bold(chipsText);
            // The lambda reads emotePanel only when it is clicked, and that panel is created in
            // BuildOverlays, so the button works only after both build methods have run.
            UiKit.Anchor(UiKit.Button("Emote", topBar.transform, "Mesaj",
                () => emotePanel.SetActive(!emotePanel.activeSelf), 24).GetComponent<RectTransform>(),
                0.64f, 0.1f, 0.75f, 0.9f);
            UiKit.Anchor(UiKit.Button("Score", topBar.transform, "Skor", ToggleScore, 24).GetComponent<RectTransform>(),
                0.4f, 0.1f, 0.51f, 0.9f);
            UiKit.Anchor(UiKit.Button("Settings", topBar.transform, "Ayarlar", ShowSettings, 24).GetComponent<RectTransform>(),
                0.52f, 0.1f, 0.63f, 0.9f);
            // RenderLog runs after each toggle, so the panel shows the current lines as soon as it
            // opens.
            logBtn = UiKit.Button("Log", topBar.transform, "Günlük",
                () => { logPanel.SetActive(!logPanel.activeSelf); RenderLog(); }, 24);
            UiKit.Anchor(logBtn.GetComponent<RectTransform>(), 0.76f, 0.1f, 0.87f, 0.9f);
            UiKit.Anchor(UiKit.Button("Leave", topBar.transform, "Masadan Çık", OnLeave, 24).GetComponent<RectTransform>(),
                0.88f, 0.1f, 0.995f, 0.9f);

            // Açılan setler — ahşap çerçeve
            var frame = UiKit.Shade(UiKit.Round(UiKit.Box("MeldFrame", content, UiKit.WoodDark), 30), 6, 0.45f);
            frame.sprite = UiKit.Wood18; frame.type = Image.Type.Sliced;
            UiKit.Anchor(frame.rectTransform, 0.12f, 0.41f, 0.765f, 0.845f);
            // The frame uses the same anchors as the scroll area below, and these ±8 offsets make
            // it stick out 8 pixels on every side, which forms a visible border.
            frame.rectTransform.offsetMin = new Vector2(-8, -8);
            frame.rectTransform.offsetMax = new Vector2(8, 8);
            frame.raycastTarget = false;   // içteki raf tıklamaları bozulmasın
            // The scroll area is created after the frame, so as a later sibling it draws on top of
            // the frame's sliced wood sprite.
            meldContent = UiKit.ScrollArea("Melds", content, out var meldScroll);
            UiKit.Anchor(meldScroll.GetComponent<RectTransform>(), 0.12f, 0.41f, 0.765f, 0.845f);
            meldScroll.GetComponent<Image>().color = UiKit.MeldFelt;
            // This relies on ScrollArea having put a VerticalLayoutGroup on the content, so the
            // meld rows stack with 6 px gaps inside an 8 px padding.
            var meldLayout = meldContent.GetComponent<VerticalLayoutGroup>();
            meldLayout.spacing = 6;
            meldLayout.padding = new RectOffset(8, 8, 8, 8);

            // Orta kolon: mod, gösterge, okey ve deste
            var info = UiKit.Box("InfoColumn", content, new Color(0, 0, 0, 0));
            UiKit.Anchor(info.rectTransform, 0.775f, 0.41f, 0.885f, 0.865f);
            // The column controls its children's width and height. Widths expand to the column,
            // while heights do not expand, so each child keeps the height it is given through
            // UiKit.Size.
            var infoCol = info.gameObject.AddComponent<VerticalLayoutGroup>();
            infoCol.spacing = 8;
            infoCol.childAlignment = TextAnchor.UpperCenter;
            infoCol.childControlWidth = infoCol.childControlHeight = true;
            infoCol.childForceExpandWidth = true;
            infoCol.childForceExpandHeight = false;
            modeText = UiKit.Label("Mode", info.transform, "", 22, TextAnchor.UpperCenter);
            UiKit.Size(modeText, 0, 132);
            UiKit.Size(UiKit.Label("IndLabel", info.transform, "Gösterge", 20, TextAnchor.MiddleCenter), 0, 24);
            // The indicator is wrapped in a row, so the fixed 66×90 slot stays centred instead of
            // being stretched to the column's width. The deck row below works the same way.
            var indRow = UiKit.Rect("IndRow", info.transform);
            UiKit.HRow(indRow, 0, TextAnchor.MiddleCenter, false);
            UiKit.Size(indRow, 0, 96);
            indicatorSlot = UiKit.Rect("Indicator", indRow);
            UiKit.Size(indicatorSlot, 66, 90);
            okeyText = UiKit.Label("Okey", info.transform, "", 20, TextAnchor.UpperCenter, UiKit.Accent);
            UiKit.Size(okeyText, 0, 50);
            var deckRow = UiKit.Rect("DeckRow", info.transform);
            UiKit.HRow(deckRow, 0, TextAnchor.MiddleCenter, false);
            UiKit.Size(deckRow, 0, 100);
            deckSlot = UiKit.Rect("Deck", deckRow);
            UiKit.Size(deckSlot, 70, 96);
            deckCountText = UiKit.Label("DeckCount", info.transform, "", 22, TextAnchor.MiddleCenter);
            UiKit.Size(deckCountText, 0, 28);

            // Oyuncu etiketleri (rel=1 sağ, 2 üst, 3 sol) + ben (0)
            tags[2] = BuildTag(content, "TagTop", 0.5f, 0.91f, 420, 58, false, true);
            tags[3] = BuildTag(content, "TagLeft", 0.057f, 0.665f, 180, 84, true, true);
            tags[1] = BuildTag(content, "TagRight", 0.943f, 0.665f, 180, 84, true, true);
            tags[0] = BuildTag(content, "TagMe", 0.5f, 0.367f, 420, 54, false, false);   // raf üzeri

            // Etikete dokunmak profili açar
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied because C# for-loops share one variable across
                // iterations. Without the copy, every listener would see rel = 4.
                int rel = i;
                var btn = tags[i].bg.gameObject.AddComponent<Button>();
                btn.targetGraphic = tags[i].bg;
                btn.onClick.AddListener(() =>
                {
                    // Clicks are ignored until a state has arrived. The relative index is turned
                    // into an absolute seat: with you = 2 and rel = 3, seat (2+3)%4 = 1 is shown.
                    // An empty seat with no userId opens nothing.
                    if (view == null) return;
                    var s = view.seats[(view.you + rel) % 4];
                    if (!string.IsNullOrEmpty(s.userId)) ShowProfile(s.userId);
                });
            }

            // Rakiplerin ıskarta alanları
            discardSlots[3] = Place(UiKit.Rect("DiscardLeft", content), 0.06f, 0.47f, 84, 114);    // sol
            discardSlots[2] = Place(UiKit.Rect("DiscardTop", content), 0.06f, 0.85f, 84, 114);     // üst
            discardSlots[1] = Place(UiKit.Rect("DiscardRight", content), 0.94f, 0.85f, 84, 114);   // sağ
            // Benim ıskartam — çerçeve hem bırakma hedefi hem buton
            myDiscardFrame = UiKit.Round(UiKit.Box("DiscardMe", content, new Color(1f, 1f, 1f, 0.12f)), 16);
            Place(myDiscardFrame.rectTransform, 0.9f, 0.47f, 120, 150);
            // The same frame takes two inputs. Tiles dragged onto it go to OnDropped as a Discard
            // drop, and taps go to OnDiscardSlotClicked.
            var frameDrop = myDiscardFrame.gameObject.AddComponent<DropTarget>();
            frameDrop.kind = DropKind.Discard;
            frameDrop.dropped = OnDropped;
            var frameBtn = myDiscardFrame.gameObject.AddComponent<Button>();
            frameBtn.targetGraphic = myDiscardFrame;
            frameBtn.onClick.AddListener(OnDiscardSlotClicked);
            // This is a child of the 120×150 frame, so the 84×114 tile slot is centred within the
            // frame.
            discardSlots[0] = UiKit.Rect("MyDiscardTile", myDiscardFrame.transform);
            Place(discardSlots[0], 0.5f, 0.5f, 84, 114);

            // İpucu ve grup yazıları
            hintText = UiKit.Label("Hint", content, "", 24, TextAnchor.MiddleLeft);
            UiKit.Anchor(hintText.rectTransform, 0.13f, 0.338f, 0.385f, 0.398f);
            groupsText = UiKit.Label("Groups", content, "", 24, TextAnchor.MiddleRight, UiKit.Accent);
            UiKit.Anchor(groupsText.rectTransform, 0.615f, 0.338f, 0.87f, 0.398f);

            // Raf — ahşap, ortada ayırıcı çizgi
            var rack = UiKit.Shade(UiKit.Round(UiKit.Box("Rack", content, UiKit.Wood), 18), 6, 0.40f);
            rack.sprite = UiKit.Wood18;
            UiKit.Anchor(rack.rectTransform, 0.13f, 0.005f, 0.87f, 0.335f);
            // The lip covers 0.485–0.515 of the rack's height and draws a divider between the two
            // tile rows.
            var lip = UiKit.Round(UiKit.Box("Lip", rack.transform, UiKit.WoodDark), 3);
            UiKit.Anchor(lip.rectTransform, 0, 0.485f, 1, 0.515f);
            rackGrid = UiKit.Anchor(UiKit.Rect("Slots", rack.transform), 0, 0, 1, 1);
            // With the grid's default horizontal start axis, children fill row by row, so child i
            // lands in row i / PerRow and column i % PerRow. PerRow columns of TileW×TileH cells
            // with 8 px vertical spacing fill the two halves.
            var grid = rackGrid.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(TileW, TileH);
            grid.spacing = new Vector2(2, 8);
            grid.padding = new RectOffset(18, 18, 8, 8);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = PerRow;
            grid.childAlignment = TextAnchor.MiddleCenter;

            var left = UiKit.Anchor(UiKit.Rect("LeftButtons", content), 0.005f, 0.02f, 0.123f, 0.32f);
            var leftBtn = left.gameObject.AddComponent<VerticalLayoutGroup>();
            leftBtn.spacing = 10;
            leftBtn.childControlWidth = leftBtn.childControlHeight = true;
            leftBtn.childForceExpandWidth = leftBtn.childForceExpandHeight = true;
            // The arrange buttons only send the mode string to the server. The rack is reordered
            // when the next state comes back.
            arrangeSeriBtn = UiKit.Button("ArrSeri", left, "Seri Diz", () => net.Arrange("seri"), 22);
            arrangeCiftBtn = UiKit.Button("ArrCift", left, "Çift Diz", () => net.Arrange("cift"), 22);

            var right = UiKit.Anchor(UiKit.Rect("RightButtons", content), 0.877f, 0.02f, 0.995f, 0.32f);
            var rightBtn = right.gameObject.AddComponent<VerticalLayoutGroup>();
            rightBtn.spacing = 10;
            rightBtn.childControlWidth = rightBtn.childControlHeight = true;
            rightBtn.childForceExpandWidth = rightBtn.childForceExpandHeight = true;
            // The open buttons go through OnOpen with the same "seri" and "cift" mode strings that
            // the arrange buttons use.
            openSeriBtn = UiKit.Button("OpenSeri", right, "Seri Aç", () => OnOpen("seri"), 22);
            openCiftBtn = UiKit.Button("OpenCift", right, "Çift Aç", () => OnOpen("cift"), 22);
            addMeldBtn = UiKit.Button("AddMeld", right, "Yere İndir", OnAddMeld, 22);
            // This one button has two jobs. While the current view allows an undo it undoes a
            // lay-off; otherwise, including when no view has arrived yet, it asks to return the
            // taken discard.
            returnBtn = UiKit.Button("Return", right, "Geri Ver", () =>
            {
                if (view != null && view.canUndo) net.UndoLayOff();
                else net.ReturnDiscard();
            }, 22);
        }

        /// <summary>
        /// Returns a SeatTag with a background, name, info and timer labels and a timer ring. The
        /// rack flag adds a wooden strip behind the tag, and the compact flag picks a two-line
        /// layout for the narrow side tags.
        /// </summary>
        private SeatTag BuildTag(Transform parent, string name, float ax, float ay, float w, float h, bool compact, bool rack)
        {
            var t = new SeatTag();
            if (rack)   // oyuncunun rafı
            {
                // The strip is created before the tag background, so it is an earlier sibling and
                // draws underneath the tag.
                var back = UiKit.Shade(UiKit.Round(UiKit.Box(name + "Rack", parent, UiKit.Wood), 8), 4, 0.40f);
                back.sprite = UiKit.Wood18;
                back.raycastTarget = false;   // koltuğa dokunmak profili açar, rafa değil
                Place(back.rectTransform, ax, ay, w + 16, 30);
                // The vertical offset is -(h/2 + 15 - 8). For a side tag with h = 84 that is
                // -(42+15-8) = -49.
                back.rectTransform.anchoredPosition = new Vector2(0, -(h / 2f + 15f - 8f));   // etiketin tam altı (iç boşluk 8)
                var lip = UiKit.Round(UiKit.Box("Lip", back.transform, UiKit.WoodDark), 3);
                UiKit.Anchor(lip.rectTransform, 0.03f, 0.62f, 0.97f, 0.74f);
                lip.raycastTarget = false;
            }
            // The background is the element BuildTable later turns into the profile button, so it
            // needs to stay raycast-enabled.
            t.bg = UiKit.Shade(UiKit.Round(UiKit.Box(name, parent, UiKit.TagColor), 16), 4, 0.35f);
            Place(t.bg.rectTransform, ax, ay, w, h);

            if (compact)   // dar etiket: ad üstte, bilgi altta
            {
                t.name = UiKit.Label("Name", t.bg.transform, "", 22, TextAnchor.MiddleLeft);
                UiKit.Anchor(t.name.rectTransform, 0.07f, 0.50f, 0.76f, 0.97f);
                t.info = UiKit.Label("Info", t.bg.transform, "", 18, TextAnchor.MiddleLeft);
                UiKit.Anchor(t.info.rectTransform, 0.07f, 0.04f, 0.97f, 0.50f);
                // Sayaç sağ üstte
                t.timer = UiKit.Label("Timer", t.bg.transform, "", 26, TextAnchor.MiddleCenter, UiKit.Accent);
                UiKit.Anchor(t.timer.rectTransform, 0.74f, 0.48f, 0.98f, 1f);
            }
            else
            {
                t.name = UiKit.Label("Name", t.bg.transform, "", 24, TextAnchor.MiddleLeft);
                UiKit.Anchor(t.name.rectTransform, 0.03f, 0, 0.5f, 1);
                t.info = UiKit.Label("Info", t.bg.transform, "", 20, TextAnchor.MiddleRight);
                UiKit.Anchor(t.info.rectTransform, 0.45f, 0, 0.82f, 1);
                t.timer = UiKit.Label("Timer", t.bg.transform, "", 26, TextAnchor.MiddleCenter, UiKit.Accent);
                UiKit.Anchor(t.timer.rectTransform, 0.82f, 0, 1, 1);
            }
            UiKit.Bold(t.name);
            // This overrides the size 26 passed to Label, giving 18 for compact tags and 22 for
            // wide ones.
            t.timer.fontSize = compact ? 18 : 22;
            UiKit.Bold(t.timer);

            // The ring sits on the timer label and fills radially from the top, counter-clockwise.
            // It does not take clicks, and it starts disabled, so it is invisible until a
            // countdown enables it.
            t.ring = UiKit.Box("Ring", t.timer.transform, Color.white);
            Place(t.ring.rectTransform, 0.5f, 0.5f, compact ? 38 : 48, compact ? 38 : 48);
            t.ring.sprite = UiKit.Ring;
            t.ring.type = Image.Type.Filled;
            t.ring.fillMethod = Image.FillMethod.Radial360;
            t.ring.fillOrigin = (int)Image.Origin360.Top;
            t.ring.fillClockwise = false;
            t.ring.raycastTarget = false;
            t.ring.enabled = false;
            return t;
        }

        /// <summary>
        /// Overlays are children of root, not of the table, so hiding the table does not hide them.
        /// Creation order sets the draw order, and the SetAsLastSibling calls near the end adjust
        /// it.
        /// </summary>
        private void BuildOverlays()
        {
            // The score panel is built first, so every overlay created after it draws above it.
            BuildScorePanel();

            // Günlük paneli — sağ yarı
            var logBox = UiKit.PanelBox("LogPanel", root, new Color(0.03f, 0.08f, 0.14f, 0.93f));
            UiKit.Anchor(logBox.rectTransform, 0.6f, 0.4f, 0.995f, 0.935f);
            logText = UiKit.Label("Text", logBox.transform, "", 20, TextAnchor.LowerLeft);
            UiKit.Anchor(logText.rectTransform, 0.03f, 0.02f, 0.97f, 0.98f);
            logText.verticalOverflow = VerticalWrapMode.Truncate;
            logPanel = logBox.gameObject;
            logPanel.SetActive(false);

            // Mesaj baloncukları — koltuk başına bir tane
            var bubbleSpots = new[] { new Vector2(0.5f, 0.44f), new Vector2(0.86f, 0.76f), new Vector2(0.5f, 0.81f), new Vector2(0.14f, 0.76f) };
            for (int i = 0; i < 4; i++)
            {
                var bubble = UiKit.Round(UiKit.Box("Bubble" + i, root, new Color(1, 1, 1, 0.96f)), 30);
                Place(bubble.rectTransform, bubbleSpots[i].x, bubbleSpots[i].y, 280, 64);
                var bOut = bubble.gameObject.AddComponent<Outline>();
                bOut.effectColor = new Color(0, 0, 0, 0.35f);
                bOut.effectDistance = new Vector2(2, -2);
                var t = UiKit.Label("Text", bubble.transform, "", 28, TextAnchor.MiddleCenter, new Color(0.12f, 0.12f, 0.12f));
                UiKit.Anchor(t.rectTransform, 0.03f, 0, 0.97f, 1);
                UiKit.Bold(t);
                bubble.raycastTarget = false;
                // Turning off blocksRaycasts on the group also covers the bubble's label, so a
                // visible bubble never swallows clicks on the table beneath it.
                bubble.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
                bubble.gameObject.SetActive(false);
                bubbles[i] = bubble;
            }

            // Mesaj paneli — iki sütunlu buton ızgarası
            var emote = UiKit.PanelBox("EmotePanel", root, new Color(0.03f, 0.08f, 0.14f, 0.95f));
            UiKit.Anchor(emote.rectTransform, 0.52f, 0.6f, 0.76f, 0.935f);
            var emoteGrid = emote.gameObject.AddComponent<GridLayoutGroup>();
            emoteGrid.cellSize = new Vector2(212, 72);
            emoteGrid.spacing = new Vector2(10, 10);
            emoteGrid.padding = new RectOffset(14, 14, 14, 14);
            emoteGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            emoteGrid.constraintCount = 2;
            // There is one button per entry in Emotes.Texts. The captured index is the code sent
            // to the server, and the panel closes before sending, even if net is null.
            for (int i = 0; i < Emotes.Texts.Length; i++)
            {
                int code = i;
                UiKit.Button("Emote" + i, emote.transform, Emotes.Texts[i],
                    () => { emotePanel.SetActive(false); if (net != null) net.Emote(code); }, 24);
            }
            emotePanel = emote.gameObject;
            emotePanel.SetActive(false);

            // Son el tablosu — içerik sütunu ve alt şerit
            var end = UiKit.PanelBox("HandEnd", root, new Color(0.05f, 0.12f, 0.2f, 0.96f));
            UiKit.Anchor(end.rectTransform, 0.1f, 0.08f, 0.9f, 0.92f);
            // The content column starts at 10% of the panel's height, leaving the strip below for
            // the footer label and the close button, which share that space.
            handEndContent = UiKit.Anchor(UiKit.Rect("Content", end.transform), 0.03f, 0.10f, 0.97f, 0.97f);
            var endLayout = handEndContent.gameObject.AddComponent<VerticalLayoutGroup>();
            endLayout.spacing = 6;
            endLayout.childAlignment = TextAnchor.UpperLeft;
            endLayout.childControlWidth = true;
            endLayout.childControlHeight = true;
            endLayout.childForceExpandWidth = true;
            endLayout.childForceExpandHeight = false;
            handEndFooter = UiKit.Label("Footer", end.transform, "", 26, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Anchor(handEndFooter.rectTransform, 0, 0.01f, 1f, 0.09f);
            handEndPanel = end.gameObject;
            handEndClose = UiKit.Primary(UiKit.Button("BackToResult", end.transform, "Oyun Sonucuna Dön", CloseHandEndReview, 24));
            UiKit.Anchor(handEndClose.GetComponent<RectTransform>(), 0.35f, 0.015f, 0.65f, 0.085f);
            // The close button starts hidden. It returns to the game-end panel through
            // CloseHandEndReview, while the game-end panel's "Son Elin Tablosu" button opens the
            // same panel through OpenHandEndReview.
            handEndClose.gameObject.SetActive(false);

            // Oyun bitti
            var game = UiKit.PanelBox("GameEnd", root, new Color(0.05f, 0.12f, 0.2f, 0.96f));
            UiKit.Anchor(game.rectTransform, 0.25f, 0.15f, 0.75f, 0.85f);
            gameEndText = UiKit.Label("Text", game.transform, "", 30, TextAnchor.UpperCenter);
            UiKit.Anchor(gameEndText.rectTransform, 0.05f, 0.42f, 0.95f, 0.95f);
            UiKit.Anchor(UiKit.Button("HandTable", game.transform, "Son Elin Tablosu",
                OpenHandEndReview, 24).GetComponent<RectTransform>(), 0.25f, 0.30f, 0.75f, 0.40f);
            rematchStatus = UiKit.Label("Rematch", game.transform, "", 24, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Anchor(rematchStatus.rectTransform, 0.05f, 0.19f, 0.95f, 0.29f);
            // The rematch status label above the button is updated from the state by UpdateRematch
            // when the phase is "finished".
            rematchBtn = UiKit.Primary(UiKit.Button("Again", game.transform, "Aynı Masada Tekrar Oyna", OnRematch, 26));
            UiKit.Anchor(rematchBtn.GetComponent<RectTransform>(), 0.06f, 0.05f, 0.52f, 0.17f);
            UiKit.Anchor(UiKit.Button("Back", game.transform, "Lobiye Dön", OnBackToLobby, 26).GetComponent<RectTransform>(),
                0.56f, 0.05f, 0.94f, 0.17f);
            gameEndPanel = game.gameObject;

            // Baloncuklar ve mesaj paneli üstte kalsın
            foreach (var b in bubbles) b.transform.SetAsLastSibling();
            emotePanel.transform.SetAsLastSibling();

            // Sıra sende bandı — büyük orta yazı
            turnBanner = UiKit.Label("TurnBanner", root, "Sıra sende!", 76, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Anchor(turnBanner.rectTransform, 0.25f, 0.50f, 0.75f, 0.66f);
            UiKit.Bold(turnBanner);
            var bannerOut = turnBanner.gameObject.AddComponent<Outline>();
            bannerOut.effectColor = new Color(0, 0, 0, 0.7f);
            bannerOut.effectDistance = new Vector2(3, -3);
            // The toast below is the last child of root and draws over everything built here. It
            // stays hidden until shown elsewhere.
            turnBanner.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;   // raf tıklamasını yutmasın
            turnBanner.gameObject.SetActive(false);

            // Uyarı şeridi
            var toast = UiKit.Shade(UiKit.Round(UiKit.Box("Toast", root, new Color(0.6f, 0.1f, 0.1f, 0.92f)), 18), 6, 0.40f);
            UiKit.Anchor(toast.rectTransform, 0.3f, 0.75f, 0.7f, 0.82f);
            toastText = UiKit.Label("Text", toast.transform, "", 26, TextAnchor.MiddleCenter);
            UiKit.Anchor(toastText.rectTransform, 0.02f, 0, 0.98f, 1);
            toast.gameObject.SetActive(false);
        }

        /// <summary>
        /// Durum geldi. Önceki görünümle karşılaştır: yeni bir el varsa raf sıfırlanır,
        /// değilse rakiplerin hamleleri canlandırılır.
        /// </summary>
        private void OnState(PlayerView v)
        {
            // A new hand is detected when there is no previous view, when handIndex or gameNo
            // changed, or when the phase is "waiting". For example, with previous handIndex 2 and
            // new handIndex 3, the rack is reset instead of animated.
            bool newHand = view == null || view.handIndex != v.handIndex || view.gameNo != v.gameNo
                || v.phase == "waiting";
            // The old view is kept before it is overwritten, because AnimateOpponents and
            // PlayStateSounds diff the old view against the new one.
            var prev = view;

            view = v;
            viewReceivedAt = UnityEngine.Time.time;
            // Any fresh state replaces the local pending state: hidden tiles are shown again, -1
            // means no discard is in flight, and the finish request is cleared.
            hiddenTiles.Clear();
            pendingDiscard = -1;       // istek durumu düştü
            pendingFinish = false;

            // In the waiting phase, the room screen takes over and the rest is skipped. The view
            // has still been stored, so the next state compares against it.
            if (v.phase == "waiting")   // oyun arası bekleme — oda ekranı
            {
                ShowRoom(v);
                return;
            }
            HideMenus();
            table.SetActive(true);
            if (v.phase == "playing")   // el oynanıyor — sonuç panellerini kapat
            {
                handEndPanel.SetActive(false);
                gameEndPanel.SetActive(false);
            }
            // Oyun bittiyse rövanş durumunu güncelle
            if (v.phase == "finished") UpdateRematch();

            // A new hand drops all per-hand animation bookkeeping, and dealing is set to true for
            // the rack code that follows.
            if (newHand)
            {
                ClearRack();
                RefreshChips();
                CancelFlights();
                lastSpots.Clear();
                deckDropSpot = null;
                newDiscards.Clear();
                dealing = true;
            }
            else
            {
                // This branch runs only when newHand is false, which implies a previous view
                // existed, so prev is non-null here.
                AnimateOpponents(prev, v);
            }
            // On a new hand, prev is passed as null, so a seat that had opened in the last hand
            // does not trigger the open sound. The turn sound can still fire if the new hand
            // starts on my turn.
            PlayStateSounds(newHand ? null : prev, v);
            // SyncRack runs before Render, so the render draws the rack as it stands after this
            // state.
            SyncRack();
            LogNewLines();
            Render();
        }

        private void PlayStateSounds(PlayerView prev, PlayerView v)
        {
            if (v.phase != "playing") return;
            // The turn sound and the banner time fire only on the switch into my turn. For
            // example, with you = 0, a previous current of 1 and a new current of 0, they fire
            // once, and they do not fire again on later states while current stays 0.
            bool mine = v.current == v.you;
            bool wasMine = prev != null && prev.phase == "playing" && prev.current == prev.you;
            if (mine && !wasMine)
            {
                Sfx.Turn();
                bannerAt = UnityEngine.Time.time;
            }
            // Bir koltuk bu durumda yeni açtıysa açma sesi
            if (prev != null && Enumerable.Range(0, 4).Any(s => prev.seats[s].opened == "" && v.seats[s].opened != ""))
                Sfx.Open();
        }

        #endregion
    }
}
