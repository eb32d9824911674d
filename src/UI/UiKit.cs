using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Okey17.UI
{
    /// <summary>
    /// Arayüz kiti: her ekran kendini bu kurucularla kurar. Renkler burada, sprite'lar
    /// Sfx'in sesleri gibi koddan çiziliyor; resim dosyası yok.
    /// </summary>
    public static class UiKit
    {
        // ----- renkler --------------------------------------------------

        public static readonly Color Accent = new Color32(242, 183, 5, 255); // #F2B705
        public static readonly Color Panel = new Color(0.05f, 0.12f, 0.20f, 0.95f);
        public static readonly Color ButtonColor = new Color(0.16f, 0.30f, 0.42f, 1f);
        public static readonly Color Felt = new Color32(22, 96, 62, 255);
        public static readonly Color Wood = new Color32(150, 98, 52, 255);
        public static readonly Color WoodDark = new Color32(96, 58, 28, 255);
        public static readonly Color MeldFelt = new Color32(16, 78, 50, 255);
        public static readonly Color TagColor = new Color(0.06f, 0.14f, 0.22f, 0.92f);
        /// <summary>
        /// Static fields initialize in the order they are written, so this must stay below Accent;
        /// moved above it, it would copy an unset, fully transparent colour.
        /// </summary>
        public static readonly Color TagActive = Accent;
        public static readonly Color TileEdge = new Color32(196, 182, 150, 255);
        public static readonly Color TileFace = new Color32(250, 246, 234, 255);
        public static readonly Color TileSelected = new Color32(255, 236, 150, 255);
        public static readonly Color GroupValid = new Color32(67, 160, 71, 255);
        public static readonly Color GroupInvalid = new Color32(229, 57, 53, 255);
        public static readonly Color Tray = new Color32(120, 78, 40, 255);
        public static readonly Color TrayLight = new Color32(168, 116, 64, 255);

        // Oyuncu renkleri 0-10, 11 bot.
        static readonly Color[] AvatarColors =
        {
            new Color32(229, 57, 53, 255), new Color32(216, 27, 96, 255), new Color32(142, 36, 170, 255),
            new Color32(94, 53, 177, 255), new Color32(57, 73, 171, 255), new Color32(30, 136, 229, 255),
            new Color32(0, 137, 123, 255), new Color32(67, 160, 71, 255), new Color32(192, 202, 51, 255),
            new Color32(251, 140, 0, 255), new Color32(109, 76, 65, 255), new Color32(96, 125, 139, 255),
        };

        public static Color TileColor(string color)
        {
            // An empty colour is the fake okey. Any other unknown name, including null, falls to
            // gray.
            switch (color)
            {
                case "yellow": return new Color32(230, 145, 0, 255);
                case "red": return new Color32(211, 47, 47, 255);
                case "black": return new Color32(33, 33, 33, 255);
                case "blue": return new Color32(25, 118, 210, 255);
                case "": return new Color32(46, 125, 50, 255);   // sahte okey
                default: return Color.gray;
            }
        }

        public static string ColorName(string color)
        {
            switch (color)
            {
                case "yellow": return "Sarı";
                case "red": return "Kırmızı";
                case "black": return "Siyah";
                case "blue": return "Mavi";
                // Unknown names, and null, come back unchanged.
                default: return color;
            }
        }

        // ----- kurucular ------------------------------------------------

        static Font Font => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static RectTransform Rect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // With false, the new rect keeps its own local position and scale instead of being
            // shifted to keep its world position under the parent.
            rt.SetParent(parent, false);
            return rt;
        }

        public static Image Box(string name, Transform parent, Color color)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        public static Image PanelBox(string name, Transform parent, Color color) =>
            Box(name, parent, color).Round(24f).Shade(8f, 0.45f);

        public static Text Label(string name, Transform parent, string text, int size = 26,
            TextAnchor align = TextAnchor.MiddleLeft, Color? color = null)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.alignment = align;
            t.color = color ?? Color.white;
            // Wraps across the width and grows past the bottom, so long text is never cut off.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Yazılar dokunuşu yutmaz; tıklamayı altındaki düğme alır.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Basılıyken PressScale ile hafifçe küçülür.</summary>
        public static Button Button(string name, Transform parent, string label, Action onClick, int size = 28)
        {
            var img = Box(name, parent, ButtonColor).Round(14f);
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // The lambda lets a null action be passed; the click then does nothing.
            b.onClick.AddListener(() => onClick?.Invoke());
            img.gameObject.AddComponent<PressScale>();
            Anchor(Label("Label", img.transform, label, size, TextAnchor.MiddleCenter).rectTransform, 0, 0, 1, 1);
            return b;
        }

        public static Button Primary(Button b)
        {
            b.GetComponent<Image>().color = Accent;
            // GetComponentInChildren also searches inactive objects when given true. The button
            // object itself has no Text, so this finds the label.
            b.GetComponentInChildren<Text>(true).color = new Color(0.1f, 0.1f, 0.1f);
            return b;
        }

        public static Button Danger(Button b)
        {
            b.GetComponent<Image>().color = new Color32(183, 28, 28, 255);
            return b;
        }

        public static Button Link(string name, Transform parent, string text, Action onClick, int size = 22)
        {
            var b = Button(name, parent, text, onClick, size);
            // Almost fully transparent, so only the accent-coloured text shows, while the image is
            // still the button's click target.
            b.GetComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            b.GetComponentInChildren<Text>(true).color = Accent;
            return b;
        }

        public static InputField Input(string name, Transform parent, string value, string placeholder)
        {
            var box = Box(name, parent, new Color(1, 1, 1, 0.95f)).Round(10f);
            var f = box.gameObject.AddComponent<InputField>();
            f.targetGraphic = box;
            var hint = Label("Placeholder", box.transform, placeholder, 24, TextAnchor.MiddleLeft, new Color(0, 0, 0, 0.4f));
            hint.fontStyle = FontStyle.Italic;
            var text = Label("Text", box.transform, "", 24, TextAnchor.MiddleLeft, new Color(0.1f, 0.1f, 0.1f));
            foreach (var t in new[] { hint, text })
            {
                Anchor(t.rectTransform, 0, 0, 1, 1);
                // Insets placeholder and text by 14 px on each side and 4 px top and bottom inside
                // the box.
                t.rectTransform.offsetMin = new Vector2(14, 4);
                t.rectTransform.offsetMax = new Vector2(-14, -4);
            }
            f.placeholder = hint;
            f.textComponent = text;
            f.text = value;
            return f;
        }

        /// <summary>Dikey kaydırılan liste; içeriği döner, content.parent.parent kaydırma alanıdır.</summary>
        public static RectTransform ScrollArea(string name, Transform parent, out ScrollRect scroll)
        {
            var view = Box(name, parent, new Color(0, 0, 0, 0.15f));
            scroll = view.gameObject.AddComponent<ScrollRect>();
            var viewport = Anchor(Rect("Viewport", view.transform), 0, 0, 1, 1);
            viewport.gameObject.AddComponent<RectMask2D>();
            // The content is anchored to the top edge with a top pivot, so the fitted height grows
            // downward from the top of the viewport.
            var content = Anchor(Rect("Content", viewport), 0, 1, 1, 1);
            content.pivot = new Vector2(0.5f, 1f);
            var col = content.gameObject.AddComponent<VerticalLayoutGroup>();
            col.spacing = 8;
            col.padding = new RectOffset(8, 8, 8, 8);
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            // Clamped stops scrolling past either end of the content.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return content;
        }

        /// <summary>Renkli daire ve adın baş harfi; 0-10 oyuncu renkleri, 11 bot.</summary>
        public static Image Avatar(Transform parent, int index, string name, float size)
        {
            // Any out-of-range index, including a negative one, falls to the first colour or to
            // the last (bot) colour.
            var img = Box("Avatar", parent, AvatarColors[Mathf.Clamp(index, 0, AvatarColors.Length - 1)]);
            img.sprite = Circle;
            img.preserveAspect = true;
            Size(img, size, size);
            var initial = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            // The initial uses half the circle size; a 64 px avatar gets size 32 text.
            var t = Label("Initial", img.transform, initial, Mathf.RoundToInt(size * 0.5f), TextAnchor.MiddleCenter);
            Anchor(t.rectTransform, 0, 0, 1, 1);
            Bold(t);
            return img;
        }

        public static HorizontalLayoutGroup HRow(Transform t, float spacing, TextAnchor align = TextAnchor.MiddleCenter, bool expand = true)
        {
            var row = t.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing;
            row.childAlignment = align;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = expand;
            row.childForceExpandHeight = true;
            return row;
        }

        /// <summary>Yerleşimdeki boyut; 0 verilen kenar yerleşime bırakılır.</summary>
        public static T Size<T>(this T c, float width = 0, float height = 0) where T : Component
        {
            var le = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
            // The cast throws if the component is not on a UI object.
            var rt = (RectTransform)c.transform;
            // Min and preferred are both set so a layout group cannot shrink the element.
            // sizeDelta also sets the size when no layout group drives it.
            if (width > 0) { le.preferredWidth = le.minWidth = width; rt.sizeDelta = new Vector2(width, rt.sizeDelta.y); }
            if (height > 0) { le.preferredHeight = le.minHeight = height; rt.sizeDelta = new Vector2(rt.sizeDelta.x, height); }
            return c;
        }

        public static RectTransform Anchor(this RectTransform rt, float x0, float y0, float x1, float y1)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            // Zero offsets make the rect match its anchors exactly; 0,0,1,1 fills the parent.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        public static Image Round(this Image img, float radius)
        {
            img.sprite = Rounded(radius);
            // Sliced keeps the corners at their drawn radius whatever the image size.
            img.type = Image.Type.Sliced;
            return img;
        }

        public static Image Shade(this Image img, float distance, float alpha)
        {
            var s = img.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0, 0, 0, alpha);
            s.effectDistance = new Vector2(0, -distance);
            return img;
        }

        public static Text Bold(this Text t)
        {
            t.fontStyle = FontStyle.Bold;
            return t;
        }

        public static void SetText(Button b, string text) => b.GetComponentInChildren<Text>(true).text = text;

        public static void Clear(Transform t)
        {
            // Destroy takes effect at the end of the frame. Looping over the children while
            // destroying them works, but childCount is unchanged until then.
            foreach (Transform child in t) UnityEngine.Object.Destroy(child.gameObject);
        }

        // ----- koddan çizilen sprite'lar ---------------------------------

        static Sprite circle, ring, wood18, vignette;
        static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();
        static readonly Dictionary<int, Sprite> faces = new Dictionary<int, Sprite>();

        /// <summary>
        /// Each sprite is drawn on first use and then cached for the rest of the run. A pixel
        /// centre 31.5 px from the middle gets alpha 0.5.
        /// </summary>
        public static Sprite Circle => circle ??= Draw(64, 64, 0, (x, y) => Alpha(Color.white, 31.5f - Dist(x, y, 32, 32)));
        /// <summary>
        /// Opaque only between radius 25.5 and 31.5, giving a ring about 6 px wide.
        /// </summary>
        public static Sprite Ring => ring ??= Draw(64, 64, 0, (x, y) =>
            Alpha(Color.white, Mathf.Min(31.5f - Dist(x, y, 32, 32), Dist(x, y, 32, 32) - 25.5f)));

        /// <summary>18 yarıçaplı köşeleri olan ahşap damarı; rengi Image'ın rengi verir.</summary>
        public static Sprite Wood18 => wood18 ??= Draw(64, 64, 18, (x, y) =>
        {
            // Grain stays between 0.74 and 0.98, so the tint set on the Image always shows
            // slightly darkened.
            float grain = 0.86f + 0.08f * Mathf.Sin(y * 0.9f + Mathf.Sin(x * 0.15f) * 2f) + 0.04f * Mathf.Sin(y * 2.7f);
            return Alpha(new Color(grain, grain, grain), CornerDist(x, y, 64, 64, 18));
        });

        /// <summary>Ortası açık, kenarlara doğru kararan zemin.</summary>
        public static Sprite Vignette => vignette ??= Draw(128, 128, 0, (x, y) =>
        {
            // A corner pixel lies about 89.8 px from the centre, so d is about 1 and v is about
            // 0.55; the centre stays 1.
            float d = Dist(x, y, 64, 64) / 90f;
            float v = 1f - 0.45f * d * d;
            return new Color(v, v, v, 1f);
        });

        public static Sprite TileFaceSprite(float radius)
        {
            // Cached per whole radius, at least 1. A radius of 10 gives a 28 px texture.
            int r = Mathf.Max(1, Mathf.RoundToInt(radius));
            if (faces.TryGetValue(r, out var s)) return s;
            int size = r * 2 + 8;
            return faces[r] = Draw(size, size, r, (x, y) =>
            {
                // Texture row 0 is the bottom, so shade rises from 0.93 at the bottom to nearly 1
                // at the top.
                float shade = 0.93f + 0.07f * y / size;   // üstü biraz daha açık
                return Alpha(new Color(shade, shade, shade), CornerDist(x, y, size, size, r));
            });
        }

        static Sprite Rounded(float radius)
        {
            int r = Mathf.Max(1, Mathf.RoundToInt(radius));
            if (rounded.TryGetValue(r, out var s)) return s;
            // Two corners plus a 4 px middle that slicing stretches; radius 14 gives 32 px.
            int size = r * 2 + 4;
            return rounded[r] = Draw(size, size, r, (x, y) => Alpha(Color.white, CornerDist(x, y, size, size, r)));
        }

        static Sprite Draw(int w, int h, int border, Func<int, int, Color> pixel)
        {
            var tex = new Texture2D(w, h) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, pixel(x, y));
            tex.Apply();
            // FullRect keeps the whole quad, so the border values can slice it; 100 pixels per
            // unit.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        /// <summary>
        /// The half-pixel offset measures from the pixel's centre.
        /// </summary>
        static float Dist(int x, int y, float cx, float cy) =>
            Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));

        /// <summary>How far inside the rounded rectangle the pixel is; negative outside.</summary>
        static float CornerDist(int x, int y, int w, int h, int r)
        {
            // The nearest point of the inner rectangle. Along straight edges the result is r. For
            // w=32 and r=14, pixel (0,0) gives about -5.1, which is transparent.
            float cx = Mathf.Clamp(x + 0.5f, r, w - r), cy = Mathf.Clamp(y + 0.5f, r, h - r);
            return r - Dist(x, y, cx, cy);
        }

        // One pixel of soft edge.
        static Color Alpha(Color c, float inside) => new Color(c.r, c.g, c.b, Mathf.Clamp01(inside + 0.5f));
    }
}
