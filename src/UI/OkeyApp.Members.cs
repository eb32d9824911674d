/*
 * Holds the rack constants, the UI components assigned during setup and the per-session state of
 * the partial OkeyApp class. ShowError and ShowTable both end by calling InvalidateTable and then
 * Render, so the table is redrawn from the current state.
 */
using System.Collections.Generic;
using System.Linq;
using Okey17.Game;
using Okey17.Net;
using UnityEngine;
using UnityEngine.UI;

namespace Okey17.UI
{
    /// <summary>
    /// OkeyApp'in kurulumda atanan bileşenleri, durum alanları ve sabitleri.
    /// </summary>
    public partial class OkeyApp
    {
        // ----- sabitler -------------------------------------------------

        const int SlotCount = 30;                 // iki sıra ıstaka
        /// <summary>
        /// Gives 15 slots per row, half of the 30 rack slots.
        /// </summary>
        const int PerRow = SlotCount / 2;
        const float TileW = 88f, TileH = 162f;    // ıstaka hücresi; grup hayaleti 88 + 2 aralıkla kayar
        /// <summary>
        /// Each half of a flip lasts 0.09 s, so a full flip takes 0.18 s.
        /// </summary>
        const float FlipHalf = 0.09f;             // çevirmenin her yarısı, saniye
        /// <summary>
        /// Allowed aspect ratios run from 4:3, about 1.33, up to 2.
        /// </summary>
        const float MinAspect = 4f / 3f, MaxAspect = 2f;

        // ----- bileşenler -----------------------------------------------

        RectTransform root, dragLayer, meldContent, indicatorSlot, deckSlot, rackGrid, handEndContent;
        GameObject table, emotePanel, logPanel, handEndPanel, gameEndPanel;
        Text chipsText, logText, modeText, okeyText, deckCountText, hintText, groupsText;
        Text handEndFooter, gameEndText, rematchStatus, turnBanner, toastText;
        Button logBtn, arrangeSeriBtn, arrangeCiftBtn, openSeriBtn, openCiftBtn, addMeldBtn, returnBtn;
        Button handEndClose, rematchBtn;
        Image myDiscardFrame;

        // ----- durum ----------------------------------------------------

        OkeyNet net;
        PlayerView view;
        float viewReceivedAt, toastUntil, nextConnectionCheck;

        RectTransform ghost;
        bool dragging, renderPending;
        DragItem dragItem;
        TileLogic.RackGroup groupDrag;
        int groupGrab;

        bool pendingFinish, dealing;
        TileSpot deckSpot;
        TileSpot? deckDropSpot;
        string rackKey, meldKey;

        HandEndMsg lastHandEnd;
        bool handEndReview, handEndLast, rematchAsked;
        float countUpAt, handEndUntil;

        int clickCount, tapToken;
        float lastClickAt;

        Rect appliedSafeArea;
        Vector2Int appliedScreen;

        /// <summary>Istakadaki her taşın çizilmiş görünümü, taş kimliğine göre.</summary>
        Dictionary<int, Tracked> cardViews => rendered.Where(r => r.area == TileArea.Rack).ToDictionary(r => r.t.id);

        /// <summary>Sunucu hamleyi reddetti: yerel tahminler geri alınır, sebep gösterilir.</summary>
        void ShowError(string message)
        {
            // Local guesses are dropped here: hidden tiles are shown again, the pending discard is
            // reset to -1 and a pending finish is cancelled.
            hiddenTiles.Clear();
            pendingDiscard = -1;
            pendingFinish = false;
            // The message is shown as a toast with the error flag set.
            Toast(message, true);
            // The prediction state is reset before the table is invalidated and redrawn, so the
            // redraw no longer includes the rejected move.
            InvalidateTable();
            Render();
        }

        /// <summary>Maça girilince masa açılır; çizim ilk durumla gelir.</summary>
        void ShowTable()
        {
            // All menu panels are hidden first so none of them stays open over the table.
            HideMenus();
            table.SetActive(true);
            InvalidateTable();
            Render();
        }
    }
}
