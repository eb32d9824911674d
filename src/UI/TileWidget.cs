/*
 * Builds a tile as nested UI images and labels. An edge box with a drop shade sits behind an inset
 * face. The face holds the number, OKEY or S text, a dot and, for fake tiles, a badge. Create then
 * calls AddGroupMarks for the optional underline and corner badge. A dim tile is translucent and
 * gets no shade or text shadow. Describe gives a short text name for a tile.
 */
using Okey17.Game;
using Okey17.Net;
using UnityEngine;
using UnityEngine.UI;

namespace Okey17.UI
{
    /// <summary>Taş görünümü: yüz, sayı, nokta, isteğe bağlı alt çizgi ve köşe etiketi.</summary>
    public static class TileWidget
    {
        public static Image Create(Transform parent, TileView t, OkeyInfo okey, float w, float h,
            Color? underline = null, string cornerText = null, bool dim = false, bool islek = false,
            Color? cornerColor = null)
        {
            // The corner radius is 11% of width, clamped to 4–9. For example, w=60 gives 6.6, and
            // w=100 gives 11, clamped to 9. The edge box uses r+1 so it wraps the face.
            float r = Mathf.Clamp(w * 0.11f, 4f, 9f);
            var root = UiKit.Box("Tile_" + t.id, parent,
                dim ? new Color(0.72f, 0.66f, 0.55f, 0.5f) : UiKit.TileEdge).Round(r + 1f);
            if (!dim) root.Shade(Mathf.Max(2f, h * 0.025f), 0.3f);
            root.Size(w, h);

            var face = dim ? new Color(0.85f, 0.83f, 0.78f, 0.55f) : UiKit.TileFace;
            var whole = UiKit.Box("Face", root.transform, face);
            whole.sprite = UiKit.TileFaceSprite(r);
            whole.type = Image.Type.Sliced;
            whole.rectTransform.Anchor(0, 0, 1, 1);
            // The face is raised by at least 3 px, or 7% of height, leaving an edge strip below
            // that reads as thickness. For example, h=80 gives 5.6 px.
            whole.rectTransform.offsetMin = new Vector2(1, Mathf.Max(3f, h * 0.07f));
            whole.rectTransform.offsetMax = new Vector2(-1, 0);

            // When MarkJokers is false, a joker is drawn as an ordinary numbered tile.
            bool isJoker = TileLogic.IsJoker(t, okey) && MarkJokers;
            if (isJoker && !dim)
            {
                whole.color = new Color32(228, 216, 184, 255);
            }

            // Label precedence is joker, then fake, then the tile number.
            var str = isJoker ? "OKEY" : t.fake ? "S" : t.num.ToString();
            var c = t.fake ? UiKit.TileColor("") : UiKit.TileColor(t.color);
            if (dim) c.a = 0.5f;
            // The joker's purple replaces both the tile colour and the dim alpha, using 0.5 when
            // dim.
            if (isJoker) c = new Color(0.48f, 0.12f, 0.64f, dim ? 0.5f : 1f);

            var num = UiKit.Label("Num", whole.transform, str,
                Mathf.RoundToInt(h * (isJoker ? 0.24f : 0.46f)), TextAnchor.MiddleCenter, c);
            num.Bold();
            num.rectTransform.Anchor(0, isJoker ? 0.30f : 0.36f, 1, 0.98f);
            // The text shadow is added only to non-dim tiles at least 60 high.
            if (!dim && h >= 60)
            {
                var shadow = num.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0, 0, 0, 0.22f);
                shadow.effectDistance = new Vector2(1f, -1.5f);
            }

            // An islek tile gets a solid red dot. Otherwise the dot is the text colour at 35% of
            // its alpha.
            var dotColor = islek ? (Color)new Color32(229, 57, 53, 255) : new Color(c.r, c.g, c.b, c.a * 0.35f);
            var dot = UiKit.Box("Dot", whole.transform, dotColor);
            dot.sprite = UiKit.Circle;
            dot.preserveAspect = true;
            dot.rectTransform.Anchor(0.3f, 0.08f, 0.7f, 0.3f);
            if (isJoker)
            {
                // Joker and fake tiles hide the dot unless islek. Then they show it smaller and
                // lower, below their label or badge.
                if (!islek)
                {
                    dot.gameObject.SetActive(false);
                }
                else
                {
                    dot.rectTransform.Anchor(0.38f, 0.04f, 0.62f, 0.2f);
                }
            }
            else if (t.fake)
            {
                var fakeLabel = UiKit.Label("Badge", whole.transform, "sahte",
                    Mathf.Max(11, Mathf.RoundToInt(h * 0.13f)), TextAnchor.MiddleCenter, new Color32(46, 125, 50, 255));
                fakeLabel.Bold();
                fakeLabel.rectTransform.Anchor(0, 0.06f, 1, 0.34f);
                if (!islek)
                {
                    dot.gameObject.SetActive(false);
                }
                else
                {
                    dot.rectTransform.Anchor(0.38f, 0.02f, 0.62f, 0.1f);
                }
            }
            AddGroupMarks(root, underline, cornerText, cornerColor);
            // Raycasts are turned off on every graphic, including the root itself, and then turned
            // back on for the root alone. This way only the tile as a whole receives pointer
            // events.
            foreach (var g in root.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            root.raycastTarget = true;
            return root;
        }

        public static void AddGroupMarks(Image tile, Color? underline, string cornerText, Color? cornerColor)
        {
            if (underline.HasValue)
            {
                var u = UiKit.Box("Underline", tile.transform, underline.Value).Round(4f);
                // The strip is anchored to the bottom edge, and the offsets place it 2 to 7 px
                // below the tile.
                u.rectTransform.Anchor(0.04f, 0f, 0.96f, 0f);
                u.rectTransform.offsetMin = new Vector2(0, -7);
                u.rectTransform.offsetMax = new Vector2(0, -2);
                u.raycastTarget = false;
            }
            if (!string.IsNullOrEmpty(cornerText))
            {
                var badge = UiKit.Box("Value", tile.transform, cornerColor ?? new Color32(27, 94, 32, 240)).Round(13f);
                // Top-left anchoring with a bottom-left pivot puts the 46×26 badge above the
                // tile's top-left corner, shifted 4 px left and 2 px up.
                badge.rectTransform.Anchor(0, 1, 0, 1);
                badge.rectTransform.pivot = new Vector2(0, 0);
                badge.rectTransform.sizeDelta = new Vector2(46, 26);
                badge.rectTransform.anchoredPosition = new Vector2(-4, 2);
                badge.raycastTarget = false;
                var v = UiKit.Label("Text", badge.transform, cornerText, 18, TextAnchor.MiddleCenter, Color.white);
                v.rectTransform.Anchor(0, 0, 1, 1);
                v.Bold();
            }
        }

        public static string Describe(TileView t)
        {
            // A null tile or a negative id gives "-".
            if (t == null || t.id < 0) return "-";
            if (t.fake) return "Sahte okey";
            return UiKit.ColorName(t.color) + " " + t.num;
        }

        /// <summary>Okey taşları mor "OKEY" etiketiyle vurgulanır.</summary>
        public static bool MarkJokers = true;
    }
}
