/*
 * Runs a two-stage horizontal flip for one tile as a coroutine. It shrinks the tile's panel to
 * zero width, toggles the tile in flippedTiles, plays the soft sound and calls Render, then grows
 * the panel back. Timing uses unscaled time, so the flip still runs when time scale is zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        enum TileArea { Rack, Discard, Meld }

        struct TileSpot
        {
            public Vector3 pos;
            public Vector2 size;
        }

        IEnumerator FlipAnim(int tileId)
        {
            RectTransform FacePanel() { var fv = cardViews.GetValueOrDefault(tileId); return fv != null ? fv.rt : null; }
            var panel = FacePanel();
            float t = 0f;
            while (panel != null && t < FlipHalf)
            {
                panel.localScale = new Vector3(1f - t / FlipHalf, 1f, 1f);
                yield return null;
                panel = FacePanel();
                t += Time.unscaledDeltaTime;
            }
            // Toggles membership: if Remove finds nothing to remove, the tile was not flipped, so
            // it is added.
            if (!flippedTiles.Remove(tileId)) flippedTiles.Add(tileId);
            Sfx.Soft();
            Render();
            // The panel is looked up again after Render, so the second half scales whatever panel
            // cardViews holds for the tile at that point.
            panel = FacePanel();
            t = 0f;
            while (panel != null && t < FlipHalf)
            {
                panel.localScale = new Vector3(t / FlipHalf, 1f, 1f);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            if (panel != null) panel.localScale = Vector3.one;
        }
    }
}
