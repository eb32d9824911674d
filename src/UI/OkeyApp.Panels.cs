/*
 * Builds the app's panels in code and bootstraps the app at startup. The panels are the profile
 * (stats, avatar colour, saving, email linking, account deletion), the score table, and the
 * settings and how-to screens. Boot creates one OkeyApp after the scene loads if none exists.
 * Awake then sets the invariant culture, binds OkeyNet's JSON and delay hooks to Unity, makes sure
 * an EventSystem exists, and builds the canvas, menus, table and overlays before starting
 * auto-login. The profile and settings screens are redrawn by clearing their content container and
 * rebuilding every child. The score table keeps a key of its last data in scoreKey and skips
 * rebuilding while that key is unchanged.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Okey17.Net;

namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        /// <summary>
        /// Uppercases the first character and appends a period, so "name taken" becomes "Name
        /// taken."; null or empty input comes back as is, with no period added.
        /// </summary>
        static string Capitalize(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1) + ".";

        /// <summary>
        /// Rebuilds the whole profile view from p; chosenAvatar is both the highlighted colour and
        /// the index Save sends, and the avatar buttons change it by calling this method again with
        /// a new index.
        /// </summary>
        void BuildProfileView(ProfileView p, int chosenAvatar)
        {
            // Rounded percentage suffix: pct(3, 8) gives " (%38)" because 37.5 rounds to 38; with
            // zero samples it returns an empty string instead of dividing by zero.
            string pct(int r, int s) => s > 0 ? $" (%{Mathf.RoundToInt(100f * r / s)})" : "";
            // Adds a plus sign only above zero, since negatives already carry a minus; 1500 gives
            // "+1,500" under the invariant culture set in Awake.
            string signed(long n) => (n > 0 ? "+" : "") + n.ToString("N0");

            // The method runs again on every avatar click and after saves, so the old children
            // must be removed or the rows would stack up.
            UiKit.Clear(profileContent);

            // Avatar + başlık (her zaman görünür).
            var head = UiKit.Rect("Head", profileContent);
            UiKit.HRow(head, 20f).childForceExpandHeight = false;
            UiKit.Size(head, 0f, 120f);
            UiKit.Avatar(head, chosenAvatar, p.displayName, 110f);
            UiKit.Label("Name", head, $"<b>{p.displayName}</b>\n<size=22>@{p.username} · {p.chips:N0} çip</size>")
                .gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // A missing stats object falls back to a fresh StatsView, so the summary still renders
            // rather than failing on null.
            var s = p.stats ?? new StatsView();
            UiKit.Size(
                UiKit.Label("Stats", profileContent,
                    $"Oyun: {s.games}    Birincilik: {s.wins}{pct(s.wins, s.games)}    İlk iki: {s.top2}{pct(s.top2, s.games)}\n" +
                    $"Oynanan el: {s.handsPlayed}    Bitirilen el: {s.handsWon}{pct(s.handsWon, s.handsPlayed)}\n" +
                    $"Net kazanç: {signed(s.chipsNet)} çip    En iyi oyun: {signed(s.bestWin)}", 24),
                0f, 100f);

            // Editing controls appear only on the player's own profile; other profiles get just
            // the header, the stats and the close button.
            if (p.self)
            {
                var name = Field(profileContent, "Görünen ad", p.displayName, "3-16 karakter");
                UiKit.Size(UiKit.Label("AvatarLabel", profileContent, "Avatar rengi", 22), 0f, 28f);

                var avatars = UiKit.Rect("Avatars", profileContent);
                UiKit.HRow(avatars, 8f);
                UiKit.Size(avatars, 0f, 64f);
                // Eleven colour choices, indices 0 to 10; only the one equal to chosenAvatar gets
                // the white outline ring.
                for (int i = 0; i < 11; i++)
                {
                    // Copies the loop index so each click handler captures its own colour instead
                    // of the final value of i.
                    int color = i;
                    var image = UiKit.Avatar(avatars, i, name.text, 56f);
                    if (i == chosenAvatar)
                    {
                        var ring = image.gameObject.AddComponent<Outline>();
                        ring.effectColor = Color.white;
                        ring.effectDistance = new Vector2(4f, -4f);
                    }
                    var button = image.gameObject.AddComponent<Button>();
                    button.targetGraphic = image;
                    button.onClick.AddListener(() =>
                    {
                        // The typed name is written back into p before rebuilding; otherwise the
                        // new name field would be refilled with the old displayName.
                        p.displayName = name.text;
                        BuildProfileView(p, color);
                    });
                }

                // Sends the trimmed name and the avatar index this view was built with; a refusal
                // shows the server error and leaves the form as it is, while success reloads the
                // profile and the chip display.
                UiKit.Size(UiKit.Button("Save", profileContent, "Kaydet", async () =>
                {
                    try
                    {
                        var res = await net.UpdateProfileAsync(name.text.Trim(), chosenAvatar);
                        if (!res.ok)
                        {
                            Toast(Capitalize(res.error), true);
                            return;
                        }
                        Toast("Profil kaydedildi.", false);
                        ShowProfile("");
                        RefreshChips();
                    }
                    catch (Exception e) { Toast("Kaydedilemedi: " + e.Message, true); }
                }, 28), 0f, 64f);

                // Misafirler e-posta+şifre bağlayabilir (yalnız hiç e-postası yoksa).
                if (!p.hasEmail)
                {
                    UiKit.Size(UiKit.Label("LinkLabel", profileContent,
                        "Misafir hesabını kalıcı yap: e-posta ve şifre ekle, başka cihazdan da gir.", 21, color: UiKit.Accent), 0f, 32f);
                    var linkRow = Row(profileContent, 58f, 10f);
                    var email = UiKit.Input("Email", linkRow, "", "e-posta");
                    email.contentType = InputField.ContentType.EmailAddress;
                    var pass = UiKit.Input("Pass", linkRow, "", "şifre (8+)");
                    pass.contentType = InputField.ContentType.Password;
                    UiKit.Size(UiKit.Button("Link", linkRow, "E-posta Ekle", async () =>
                    {
                        // Quick client check before any request: the address must contain an '@'
                        // and the password needs at least 8 characters, matching the field hint.
                        if (!email.text.Contains("@") || pass.text.Length < 8)
                        {
                            Toast("Geçerli e-posta ve en az 8 karakterlik şifre gir.", true);
                            return;
                        }
                        try
                        {
                            await net.LinkEmailAsync(email.text.Trim(), pass.text);
                            // The trimmed email is stored under "email" only after the link call
                            // returns without throwing.
                            PlayerPrefs.SetString("email", email.text.Trim());
                            Toast("E-posta eklendi. Artık e-posta ve şifrenle de girebilirsin.", false);
                            ShowProfile("");
                        }
                        catch (Exception e) { Toast(AuthError(e), true); }
                    }, 22), 200f, 58f);
                }

                // Hesap silme — Google Play politikası gereği uygulama içinden ulaşılabilir olmalı.
                UiKit.Size(UiKit.Danger(UiKit.Button("Delete", profileContent, "Hesabımı Sil", ShowDeleteConfirm, 22)), 0f, 52f);
            }
            AddClose();
        }

        // İki adımlı onay: kazara dokunuşta hesap gitmesin diye kutuya SİL yazdırılır.
        void ShowDeleteConfirm()
        {
            // Deletion is refused when there is no connection object or a match is in progress.
            if (net == null || net.InMatch)
            {
                Toast("Hesabını silmek için önce masadan çık.", true);
                return;
            }
            UiKit.Clear(profileContent);
            var title = UiKit.Label("Title", profileContent, "Hesabı kalıcı olarak sil", 34, color: new Color32(255, 138, 128, 255));
            UiKit.Bold(title);
            UiKit.Size(title, 0f, 50f);
            UiKit.Size(UiKit.Label("Warn", profileContent,
                "Hesabın, çiplerin, istatistiklerin ve profil bilgilerin sunucudan tamamen silinir. Bu işlem geri alınamaz; aynı e-postayla yeniden kayıt olursan sıfırdan başlarsın.", 24, TextAnchor.UpperLeft), 0f, 110f);
            var confirm = Field(profileContent, "Onaylamak için SİL yaz", "", "SİL");
            UiKit.Size(UiKit.Danger(UiKit.Button("DoDelete", profileContent, "Hesabı Kalıcı Olarak Sil", async () =>
            {
                // Invariant upper-casing turns "sil" into "SIL", but a Turkish dotted "İ" stays as
                // it is, so it is mapped to I; both "sil" and "SİL" then compare equal to "SIL".
                if (confirm.text.Trim().ToUpperInvariant().Replace('İ', 'I') != "SIL")
                {
                    Toast("Onaylamak için kutuya SİL yaz.", true);
                    return;
                }
                // net is taken out of the field while the request runs and put back on any failure
                // or refusal; after success it stays null, so the deleted session is not reused.
                var n = net;
                net = null;
                try
                {
                    var res = await n.DeleteAccountAsync();
                    if (!res.ok)
                    {
                        net = n;
                        Toast(Capitalize(res.error), true);
                        return;
                    }
                    // On success the session, the table view and the cached profile are dropped
                    // and the panel is hidden before the login screen appears.
                    ForgetSession();
                    view = null;
                    myProfile = null;
                    profilePanel.SetActive(false);
                    ShowLogin("Hesabın ve tüm verilerin silindi.");
                }
                catch (Exception e)
                {
                    net = n;
                    Toast("Hesap silinemedi: " + e.Message, true);
                }
            }, 26)), 0f, 64f);
            // Cancel replaces this confirmation content with the normal profile again.
            UiKit.Size(UiKit.Button("Cancel", profileContent, "Vazgeç", () => ShowProfile(""), 26), 0f, 60f);
        }

        /// <summary>
        /// Creates the score panel once and leaves it hidden. The header, scroll rows and footer
        /// are separate containers, so RenderScore can clear and refill each one on its own.
        /// </summary>
        void BuildScorePanel()
        {
            var image = UiKit.PanelBox("Score", root, new Color(0.04f, 0.10f, 0.17f, 0.97f));
            UiKit.Anchor(image.rectTransform, 0.22f, 0.10f, 0.78f, 0.92f);
            scorePanel = image.gameObject;
            var title = UiKit.Label("Title", image.transform, "Skor Tablosu", 30, color: UiKit.Accent);
            UiKit.Bold(title);
            UiKit.Anchor(title.rectTransform, 0.04f, 0.90f, 0.70f, 0.98f);
            UiKit.Anchor(UiKit.Button("Close", image.transform, "Kapat", () =>
            {
                scorePanel.SetActive(false);
            }, 22).GetComponent<RectTransform>(), 0.78f, 0.905f, 0.97f, 0.975f);

            scoreHead = UiKit.Anchor(UiKit.Rect("Head", image.transform), 0.03f, 0.82f, 0.97f, 0.89f);
            scoreRows = UiKit.ScrollArea("Rows", image.transform, out scoreScroll);
            // The rows container's grandparent is the object anchored inside the panel, while the
            // rows themselves are left to the vertical layout.
            UiKit.Anchor(scoreRows.parent.parent.GetComponent<RectTransform>(), 0.03f, 0.13f, 0.97f, 0.815f);
            var layout = scoreRows.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 2f;
            layout.padding = new RectOffset(0, 0, 4, 4);
            scoreFoot = UiKit.Anchor(UiKit.Rect("Foot", image.transform), 0.03f, 0.03f, 0.97f, 0.12f);
            scorePanel.SetActive(false);
        }

        /// <summary>
        /// Clearing scoreKey forces RenderScore to redraw even if the data is unchanged; when the
        /// panel is being hidden, RenderScore returns at once.
        /// </summary>
        void ToggleScore()
        {
            scorePanel.SetActive(!scorePanel.activeSelf);
            scoreKey = null;
            RenderScore();
            if (scorePanel.activeSelf) // Açılışta en son eldeki satıra in.
                scoreScroll.verticalNormalizedPosition = 0f;
        }

        // Tablo koltuk sırasıyla: ben ilk kolon.
        int[] ScoreSeats() => Enumerable.Range(0, 4).Select(i => (view.you + i) % 4).ToArray();

        /// <summary>
        /// Redraws only when the panel is visible, a view with seats exists, and the data key
        /// differs from the one last drawn.
        /// </summary>
        void RenderScore()
        {
            if (scorePanel == null || !scorePanel.activeSelf || view == null || view.seats == null) return;
            var rows = view.sheet ?? new SheetRow[0];
            var key = rows.Length + "|" + string.Join(",", rows.Select(r => r.label + string.Join(".", r.values ?? new int[0])))
                + "|" + string.Join(",", view.seats.Select(s => s.username));
            if (key == scoreKey) return;
            scoreKey = key;
            // Read before rebuilding, so the table jumps to the newest row only if the user was
            // already near the bottom (a normalised position below 0.02).
            bool atBottom = scoreScroll.verticalNormalizedPosition < 0.02f;
            var seats = ScoreSeats();

            UiKit.Clear(scoreHead);
            // Column c holds seat (you + c) % 4, so with you = 2 the columns are seats 2, 3, 0, 1,
            // and column 0, the local player, is accent-coloured.
            for (int c = 0; c < 4; c++)
            {
                var cell = UiKit.Label("N" + c, scoreHead, $"{c + 1}. {SeatName(seats[c])}", 20, TextAnchor.MiddleCenter, c == 0 ? UiKit.Accent : Color.white);
                UiKit.Bold(cell);
                cell.horizontalOverflow = HorizontalWrapMode.Wrap;
                cell.verticalOverflow = VerticalWrapMode.Truncate;
                UiKit.Anchor(cell.rectTransform, ColX(c), 0, ColX(c + 1), 1);
            }

            UiKit.Clear(scoreRows);
            // A divider row is added whenever row.hand differs from the previous row; starting at
            // -1 makes the first row always open one, and hands are shown one-based.
            int hand = -1;
            foreach (var row in rows)
            {
                if (row.hand != hand) // El değişince kalın ayraç satırı.
                {
                    hand = row.hand;
                    var div = ScoreRow(scoreRows, 34, new Color(1, 1, 1, 0.08f));
                    var dl = UiKit.Label("Hand", div, (hand + 1) + ". El", 20, color: UiKit.Accent);
                    UiKit.Bold(dl);
                    UiKit.Anchor(dl.rectTransform, 0.02f, 0, 1, 1);
                }
                // A negative row.seat marks the end-of-hand remaining-tiles row, which gets a
                // faint background and fills all four columns; a non-negative seat fills only that
                // seat's column.
                var r = ScoreRow(scoreRows, 36, row.seat < 0 ? new Color(1, 1, 1, 0.05f) : new Color(0, 0, 0, 0));
                UiKit.Anchor(UiKit.Label("L", r, row.seat < 0 ? "el sonu (kalan taşlar)" : row.label, 18, color: new Color(1, 1, 1, 0.7f)).rectTransform, 0.02f, 0, ScoreLabelW, 1);
                for (int c = 0; c < 4; c++)
                {
                    int seat = seats[c];
                    if (row.seat >= 0 && row.seat != seat) continue;
                    // Values are indexed by absolute seat, not by column; a null or too-short
                    // array shows 0, and negative values take the GroupValid colour.
                    int v = row.values != null && seat < row.values.Length ? row.values[seat] : 0;
                    UiKit.Anchor(UiKit.Label("V" + c, r, v.ToString(), 22, TextAnchor.MiddleCenter, v < 0 ? UiKit.GroupValid : Color.white).rectTransform, ColX(c), 0, ColX(c + 1), 1);
                }
            }
            // With no rows at all, a single placeholder line fills the scroll area.
            if (rows.Length == 0)
            {
                var empty = ScoreRow(scoreRows, 40, new Color(0, 0, 0, 0));
                UiKit.Anchor(UiKit.Label("Empty", empty, "Henüz yazılan bir şey yok.", 20, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.6f)).rectTransform, 0f, 0, 1, 1);
            }

            UiKit.Clear(scoreFoot);
            UiKit.Anchor(UiKit.Box("Line", scoreFoot, new Color(1, 1, 1, 0.5f)).rectTransform, 0f, 0.94f, 1f, 1f);
            var t = UiKit.Label("T", scoreFoot, "Toplam", 22, color: Color.white);
            UiKit.Bold(t);
            UiKit.Anchor(t.rectTransform, 0.02f, 0, ScoreLabelW, 0.9f);
            for (int c = 0; c < 4; c++)
            {
                int seat = seats[c];
                // Each total adds that seat's value from every row, whatever row.seat is, and
                // counts a null, empty or too-short array as 0.
                int total = rows.Sum(r => r.values is { Length: > 0 } vs && seat < vs.Length ? vs[seat] : 0);
                var cell = UiKit.Label("S" + c, scoreFoot, total.ToString(), 26, TextAnchor.MiddleCenter, c == 0 ? UiKit.Accent : Color.white);
                UiKit.Bold(cell);
                UiKit.Anchor(cell.rectTransform, ColX(c), 0, ColX(c + 1), 0.9f);
            }
            // Forces the layout to update so the new content height is known before the scroll is
            // set back to the bottom; otherwise the position would apply to the old height.
            Canvas.ForceUpdateCanvases();
            if (atBottom) scoreScroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// The label column takes the left ScoreLabelW of the width, and the rest splits into four
        /// equal columns; if ScoreLabelW were 0.2, column 1 would span 0.4 to 0.6.
        /// </summary>
        static float ColX(int c) => ScoreLabelW + (1f - ScoreLabelW) * c / 4f;

        /// <summary>
        /// Gives a row a fixed height in the vertical layout by setting both the minimum and
        /// preferred height to h; its background does not take pointer events.
        /// </summary>
        static RectTransform ScoreRow(Transform parent, float h, Color bg)
        {
            var box = UiKit.Box("Row", parent, bg);
            box.raycastTarget = false;
            var size = box.gameObject.AddComponent<LayoutElement>();
            size.preferredHeight = size.minHeight = h;
            return box.rectTransform;
        }

        // Titreşim açık/kapalı.
        public static bool VibrateEnabled
        {
            // Defaults to on (1) when the key was never written; the setter saves at once so the
            // choice persists.
            get => PlayerPrefs.GetInt("vibrate", 1) == 1;
            set { PlayerPrefs.SetInt("vibrate", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // --- Ayarlar paneli -------------------------------------------------

        void BuildSettingsPanel()
        {
            // Built once and hidden; ShowSettings and ShowHowTo both clear and fill the same
            // settingsContent.
            var image = UiKit.PanelBox("Settings", root, new Color(0.04f, 0.10f, 0.17f, 1f));
            UiKit.Anchor(image.rectTransform, 0.20f, 0.04f, 0.80f, 0.96f);
            settingsPanel = image.gameObject;
            settingsContent = UiKit.Anchor(UiKit.Rect("Content", image.transform), 0f, 0f, 1f, 1f);
            Column(settingsContent, 40, 24, 12f);
            settingsPanel.SetActive(false);
        }

        /// <summary>
        /// Each button changes a setting and then calls this method again, which rebuilds the
        /// content so the labels show the new state; SetAsLastSibling draws the panel above the
        /// other root children.
        /// </summary>
        void ShowSettings()
        {
            settingsPanel.SetActive(true);
            settingsPanel.transform.SetAsLastSibling();
            UiKit.Clear(settingsContent);
            var title = UiKit.Label("Title", settingsContent, "Ayarlar", 36, TextAnchor.MiddleCenter);
            UiKit.Bold(title);
            UiKit.Size(title, 0f, 56f);

            UiKit.Size(UiKit.Label("SoundLabel", settingsContent, "Ses", 22, color: new Color(1, 1, 1, 0.7f)), 0f, 28f);
            var soundRow = Row(settingsContent, 64f, 12f);
            UiKit.Button("Sound", soundRow, Sfx.Enabled ? "Ses: Açık" : "Ses: Kapalı", () =>
            {
                Sfx.Enabled = !Sfx.Enabled;
                Sfx.Tap();
                ShowSettings();
            }, 26);
            UiKit.Button("Volume", soundRow, "Seviye: " + VolumeName(Sfx.Volume), () =>
            {
                // Cycles through three levels: below 0.4 goes to 0.6, below 0.8 goes to 1, and
                // anything else goes back to 0.3, so each value lands in its own VolumeName band.
                Sfx.Volume = Sfx.Volume < 0.4f ? 0.6f : Sfx.Volume < 0.8f ? 1f : 0.3f;
                Sfx.Tap();
                ShowSettings();
            }, 26);

            UiKit.Size(UiKit.Label("HelpLabel", settingsContent, "Yardım", 22, color: new Color(1, 1, 1, 0.7f)), 0f, 28f);
            var helpRow = Row(settingsContent, 64f, 12f);
            UiKit.Primary(UiKit.Button("HowTo", helpRow, "Nasıl Oynanır?", ShowHowTo, 26));

            // A flexible spacer takes the spare height and pushes Close to the bottom of the
            // column.
            UiKit.Rect("Spacer", settingsContent).gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            UiKit.Size(UiKit.Button("Close", settingsContent, "Kapat", () => settingsPanel.SetActive(false), 26), 0f, 64f);
        }

        static string VolumeName(float v) => v < 0.4f ? "Düşük" : v < 0.8f ? "Orta" : "Yüksek";

        void ShowHowTo()
        {
            settingsPanel.SetActive(true);
            settingsPanel.transform.SetAsLastSibling();
            UiKit.Clear(settingsContent);
            var title = UiKit.Label("Title", settingsContent, "Nasıl Oynanır?", 36, TextAnchor.MiddleCenter);
            UiKit.Bold(title);
            UiKit.Size(title, 0f, 56f);

            var rules = UiKit.ScrollArea("Rules", settingsContent, out var scroll);
            // The scroll view takes the leftover height, so the Back and Close row stays visible
            // below it.
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            scroll.scrollSensitivity = 30f;
            foreach (var (head, body) in HowToSections)
            {
                var h = UiKit.Label("Head", rules, head, 26, color: UiKit.Accent);
                UiKit.Bold(h);
                // Overflow lets each heading and body grow to fit its text instead of being cut
                // off at its rect.
                h.verticalOverflow = VerticalWrapMode.Overflow;
                var b = UiKit.Label("Body", rules, body, 22, TextAnchor.UpperLeft, new Color(1, 1, 1, 0.92f));
                b.verticalOverflow = VerticalWrapMode.Overflow;
                b.lineSpacing = 1.1f;
            }
            var row = Row(settingsContent, 64f, 12f);
            UiKit.Button("Back", row, "Ayarlar", ShowSettings, 26);
            UiKit.Button("Close", row, "Kapat", () => settingsPanel.SetActive(false), 26);
        }

        /// <summary>
        /// Runs after the first scene loads and adds the app object only when none exists, so a
        /// scene that already holds an OkeyApp does not get a second one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindAnyObjectByType<OkeyApp>() == null)
                new GameObject("17 Okey").AddComponent<OkeyApp>();
        }

        void Awake()
        {
            // Sets the invariant culture for new threads and the current one, so number formatting
            // such as "N0" does not depend on the device locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // Binds OkeyNet's serialisation and delay hooks to Unity before any network call is
            // made; Delay turns milliseconds into seconds for WaitForSecondsAsync.
            OkeyNet.Deserialize = (json, type) => JsonUtility.FromJson(json, type);
            OkeyNet.Serialize = obj => JsonUtility.ToJson(obj);
            OkeyNet.Delay = async ms => await Awaitable.WaitForSecondsAsync(ms / 1000f);
            DontDestroyOnLoad(gameObject);
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            EnsureEventSystem();
            Sfx.Init(gameObject);
            // A web build whose URL contains sessiz=1 starts with sound muted.
            if (!string.IsNullOrEmpty(Application.absoluteURL) && Application.absoluteURL.Contains("sessiz=1"))
                Sfx.Muted = true;
            // The error reporter gets a callback that reports "masa" while the table is active and
            // "menü" otherwise.
            Net.ErrorReporter.Init(() => table != null && table.activeSelf ? "masa" : "menü");
            BuildCanvas();
            BuildMenus();
            BuildTable();
            BuildOverlays();
            // The drag layer is created after the other root children, so it sits above the panels
            // built before it.
            dragLayer = UiKit.Anchor(UiKit.Rect("DragLayer", root), 0f, 0f, 1f, 1f);
            StartAutoLogin();
        }

        static void EnsureEventSystem()
        {
            // Returns at once if any EventSystem already exists; otherwise it creates one with the
            // Input System UI module that survives scene loads.
            if (FindAnyObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem", typeof(EventSystem));
            go.AddComponent<InputSystemUIInputModule>();
            DontDestroyOnLoad(go);
        }

        void BuildCanvas()
        {
            // The canvas scales from a 1920x1080 reference, weighting width and height equally.
            var canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            canvasGo.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var bg = UiKit.Box("Background", canvasGo.transform, UiKit.Felt);
            bg.sprite = UiKit.Vignette;
            UiKit.Anchor(bg.rectTransform, 0, 0, 1, 1);
            root = UiKit.Anchor(UiKit.Rect("Root", canvasGo.transform), 0, 0, 1, 1);
        }

        /// <summary>
        /// Anchors both corners to the single point (ax, ay) and centres a fixed w by h rect there;
        /// (0.5, 0.5, 200, 80) gives a 200 by 80 box in the middle of its parent.
        /// </summary>
        static RectTransform Place(RectTransform rt, float ax, float ay, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(ax, ay);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = Vector2.zero;
            return rt;
        }
    }
}
