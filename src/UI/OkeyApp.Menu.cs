/*
 * Builds and drives the lobby screens: the main menu, the open-room list, the waiting-room panel
 * and the profile panel. The Build methods create each panel once under root and store it in a
 * field, and most of those panels start hidden. The Show and Refresh methods then fill the panels
 * from the shared settings, createPrivate, myProfile and view state and from the net client. Menu
 * actions run their network calls through Try, which puts busy text in menuStatus and replaces it
 * with a trimmed server error if the call fails. RefreshChips reloads the profile and then updates
 * the chip labels, the daily button and the menu, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Okey17.Net;

namespace Okey17.UI
{
    public partial class OkeyApp : MonoBehaviour
    {
        // ---------------- Ana menü ----------------
        void BuildMainMenu()
        {
            // The menu panel covers the middle 56% of the width and 90% of the height; its stacked
            // children come from the Column layout applied just below.
            var panel = UiKit.PanelBox("Menu", root, UiKit.Panel);
            UiKit.Anchor(panel.rectTransform, 0.22f, 0.05f, 0.78f, 0.95f);
            menuPanel = panel.gameObject;
            Column(panel, 40, 24, 12);

            // Başlık: avatar + ad + çip
            var head = UiKit.Rect("ProfileRow", panel.transform);
            UiKit.HRow(head, 16, TextAnchor.MiddleLeft, false).childForceExpandHeight = false;
            UiKit.Size(head, 0, 96);
            menuAvatarSlot = UiKit.Rect("AvatarSlot", head);
            UiKit.Size(menuAvatarSlot, 88, 88);
            var avatarTap = menuAvatarSlot.gameObject.AddComponent<Image>(); // yedi kez dokununca çip gizli kasayı açar
            // The almost fully transparent Image keeps the slot invisible while still giving the
            // Button a graphic that can receive taps.
            avatarTap.color = new Color(1, 1, 1, 0.001f);
            menuAvatarSlot.gameObject.AddComponent<Button>().onClick.AddListener(OnAvatarTapped);
            var names = UiKit.Rect("Names", head);
            Column(names, 0, 0, 2);
            names.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            menuName = UiKit.Label("Name", names, "", 34, TextAnchor.MiddleLeft);
            UiKit.Bold(menuName);
            UiKit.Size(menuName, 0, 44);
            menuChips = UiKit.Label("Chips", names, "", 26, TextAnchor.MiddleLeft, UiKit.Accent);
            UiKit.Size(menuChips, 0, 34);
            UiKit.Size(UiKit.Button("Settings", head, "Ayarlar", ShowSettings, 24), 140, 64);
            // An empty user id asks the profile view for the logged-in player's own profile, the
            // same call RefreshChips makes.
            UiKit.Size(UiKit.Button("Profile", head, "Profil", () => ShowProfile(""), 24), 130, 64);
            UiKit.Size(UiKit.Button("Logout", head, "Çıkış", OnLogout, 24), 130, 64);

            // Günlük çip
            dailyBtn = UiKit.Primary(UiKit.Button("Daily", panel.transform, "", OnClaimDaily, 26));
            UiKit.Size(dailyBtn, 0, 60);
            // The daily button starts hidden; RefreshDaily shows it only once a loaded profile
            // reports a bonus as available.
            dailyBtn.gameObject.SetActive(false);

            // Masa ayarları
            UiKit.Size(UiKit.Label("SettingsLabel", panel.transform, "Masa ayarları", 22, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.7f)), 0, 28);
            var r1 = Row(panel.transform, 60);
            entryBtn = UiKit.Button("Entry", r1, "", () =>
            {
                // Each tap cycles the entry fee 1000 → 5000 → 10000 → 1000, and any other stored
                // value falls back to 1000. The button label is only updated by the following
                // RefreshMenu call.
                settings.entry = settings.entry == 1000 ? 5000 : settings.entry == 5000 ? 10000 : 1000;
                RefreshMenu();
            }, 26);
            handsBtn = UiKit.Button("Hands", r1, "", () =>
            {
                // Hand count cycles 1 → 3 → 5 → 1, and any unexpected value restarts at 1.
                settings.hands = settings.hands == 1 ? 3 : settings.hands == 3 ? 5 : 1;
                RefreshMenu();
            }, 26);
            var r2 = Row(panel.transform, 60);
            assistedBtn = UiKit.Button("Assisted", r2, "", () =>
            {
                settings.assisted = !settings.assisted;
                // Assisted and hardcore are kept mutually exclusive: turning one on forces the
                // other off. Turning one off leaves the other unchanged.
                if (settings.assisted) settings.hardcore = false;
                RefreshMenu();
            }, 26);
            doublingBtn = UiKit.Button("Doubling", r2, "", () => { settings.doubling = !settings.doubling; RefreshMenu(); }, 26);
            hardcoreBtn = UiKit.Button("Hardcore", r2, "", () =>
            {
                settings.hardcore = !settings.hardcore;
                if (settings.hardcore) settings.assisted = false;
                RefreshMenu();
            }, 26);

            UiKit.Size(UiKit.Label("PlayLabel", panel.transform, "Oyna", 22, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.7f)), 0, 28);
            var r3 = Row(panel.transform, 74);
            quickBtn = UiKit.Primary(UiKit.Button("Quick", r3, "Hızlı Oyna", OnQuickPlay));
            UiKit.Button("Bots", r3, "Botlarla Oyna", OnPlayWithBots);
            var r4 = Row(panel.transform, 74);
            UiKit.Primary(UiKit.Button("Create", r4, "Masa Kur", OnCreateRoom));
            // This only flips the flag that OnCreateRoom later passes to CreateRoomAsync; nothing
            // is sent to the server here.
            privateBtn = UiKit.Button("Private", r4, "", () => { createPrivate = !createPrivate; RefreshMenu(); }, 24);
            UiKit.Button("List", r4, "Açık Masalar", () => ShowRooms());
            var r5 = Row(panel.transform, 70);
            codeField = UiKit.Input("Code", r5, "", "MASA KODU");
            codeField.characterLimit = 5;
            // Every typed character is upper-cased as it is entered, and together with the
            // 5-character limit this matches the length check in OnJoinCode.
            codeField.onValidateInput += (_, __, c) => char.ToUpperInvariant(c);
            UiKit.Button("JoinCode", r5, "Kodla Katıl", OnJoinCode);

            menuStatus = UiKit.Label("Status", panel.transform, "", 24, TextAnchor.UpperCenter, new Color(1, 1, 1, 0.85f));
            UiKit.Size(menuStatus, 0, 60);
        }

        void RefreshMenu(string status = null)
        {
            // A null status keeps whatever menuStatus already shows, so callers can refresh button
            // labels without wiping a pending message.
            if (status != null) menuStatus.text = status;
            UiKit.SetText(entryBtn, $"Giriş: {settings.entry:N0}");
            UiKit.SetText(handsBtn, $"{settings.hands} el");
            UiKit.SetText(assistedBtn, settings.assisted ? "Yardımlı" : "Yardımsız");
            UiKit.SetText(doublingBtn, settings.doubling ? "Katlamalı" : "Katlamasız");
            UiKit.SetText(hardcoreBtn, settings.hardcore ? "Hardcore" : "Normal");
            UiKit.SetText(privateBtn, createPrivate ? "Gizli masa" : "Herkese açık");
            // Matchmaking state counts only while logged in; this decides whether the quick-play
            // button offers to start a search or cancel it.
            var searching = LoggedIn && net.IsMatchmaking;
            UiKit.SetText(quickBtn, searching ? "Aramayı İptal Et" : "Hızlı Oyna");
            if (myProfile != null)
            {
                menuName.text = myProfile.displayName;
                // The slot is cleared before the avatar is rebuilt, so repeated refreshes replace
                // the old avatar instead of stacking a new one on top.
                UiKit.Clear(menuAvatarSlot);
                var av = UiKit.Avatar(menuAvatarSlot, myProfile.avatar, myProfile.displayName, 88);
                UiKit.Anchor(av.rectTransform, 0f, 0f, 1f, 1f);
            }
        }

        async void RefreshChips()
        {
            // When logged out, both chip labels are blanked and no request is made.
            if (!LoggedIn)
            {
                menuChips.text = "";
                chipsText.text = "";
                return;
            }
            try
            {
                // Fetching the profile also replaces myProfile, which RefreshDaily and RefreshMenu
                // read next, so they must run after this assignment.
                myProfile = await net.GetProfileAsync("");
                menuChips.text = $"{myProfile.chips:N0} çip";
                RefreshDaily();
                chipsText.text = $"Çip {myProfile.chips:N0}";
                RefreshMenu();
            }
            catch (Exception e)
            {
                // Because the method is async void, a failed fetch is only logged and the labels
                // keep their previous values.
                Debug.LogWarning(e);
            }
        }

        // --- Gizli kasa: avatara arka arkaya 7 dokunuş ---
        async void OnAvatarTapped()
        {
            // A tap that comes within 0.7 s of the previous one extends the streak; a slower tap
            // restarts it at 1. For example, taps at 0, 0.5 and 1.3 s give counts 1, 2 and 1.
            // Unscaled time keeps this independent of the game's time scale.
            avatarTaps = Time.unscaledTime - lastAvatarTap < 0.7f ? avatarTaps + 1 : 1;
            lastAvatarTap = Time.unscaledTime;
            if (avatarTaps < 7 || !LoggedIn) return;
            // The counter is reset before the await, so taps made while the request is pending
            // start a new streak instead of sending a second request.
            avatarTaps = 0;
            try
            {
                var r = await net.EasterChipsAsync();
                if (r.ok)
                {
                    Toast($"Gizli kasa açıldı! +{r.amount:N0} çip", false);
                    Sfx.Win();
                    RefreshChips();
                }
                else if (r.waitSeconds > 0)
                {
                    // Remaining seconds are rounded up to whole minutes: 61 s shows 2 minutes and
                    // 30 s shows 1.
                    Toast($"Kasa dinleniyor... {Mathf.CeilToInt(r.waitSeconds / 60f)} dakika sonra yine dene.", false);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
            }
        }

        void RefreshDaily()
        {
            var d = myProfile?.daily;
            // The button is visible only when the loaded profile has daily data marked available;
            // a missing profile or missing daily data hides it.
            dailyBtn.gameObject.SetActive(d != null && d.available);
            if (d == null || !d.available) return;
            // The streak suffix appears only from the second consecutive day on, so a streak of 1
            // shows no extra text.
            var streak = d.streak > 1 ? $" ({d.streak}. gün üst üste)" : "";
            UiKit.SetText(dailyBtn, $"Günlük Bonusu Al: +{d.amount:N0} çip{streak}");
        }

        async void OnClaimDaily()
        {
            if (!LoggedIn) return;
            // The button is disabled for the length of the request to prevent a second claim, and
            // the finally block turns it back on whatever the outcome.
            dailyBtn.interactable = false;
            try
            {
                var r = await net.ClaimDailyAsync();
                if (r.ok)
                {
                    var s = r.streak > 1 ? $"{r.streak} gündür üst üste geliyorsun. " : "";
                    Toast($"+{r.amount:N0} çip! {s}Yarın yine gel, bonus büyüsün.", false);
                    Sfx.Win();
                }
                else Toast(Capitalize(r.error), false);
                // Chips are reloaded after both success and a server-side refusal, and
                // RefreshDaily then hides the button if no bonus remains.
                RefreshChips();
            }
            catch (Exception e)
            {
                Toast("Bonus alınamadı: " + e.Message, true);
            }
            finally
            {
                dailyBtn.interactable = true;
            }
        }

        void HideMenus()
        {
            // Hides every menu-level panel so that the Show methods can switch on exactly one.
            loginPanel.SetActive(false);
            menuPanel.SetActive(false);
            roomsPanel.SetActive(false);
            roomPanel.SetActive(false);
            profilePanel.SetActive(false);
        }

        void ShowLogin(string status)
        {
            // Cancels any running flight animations and hides the table and the end-of-hand,
            // end-of-game and emote overlays, so login appears on a clean screen.
            CancelFlights();
            HideMenus();
            table.SetActive(false);
            handEndPanel.SetActive(false);
            gameEndPanel.SetActive(false);
            emotePanel.SetActive(false);
            loginPanel.SetActive(true);
            loginStatus.text = status;
        }

        void ShowMenu(string status)
        {
            CancelFlights();
            HideMenus();
            table.SetActive(false);
            handEndPanel.SetActive(false);
            gameEndPanel.SetActive(false);
            emotePanel.SetActive(false);
            menuPanel.SetActive(true);
            // RefreshMenu updates the status and labels right away, while RefreshChips updates
            // chips and the profile later, once its request returns.
            RefreshMenu(status);
            RefreshChips();
        }

        void ShowLobby(string status)
        {
            // Routes to the menu or the login screen depending on the session state, passing the
            // same status message to either.
            if (LoggedIn) ShowMenu(status);
            else ShowLogin(status);
        }

        async Task Try(Func<Task> action, string busy, string failPrefix)
        {
            // The busy text stays visible after success unless the action or a later refresh
            // overwrites it; on failure it is replaced by the prefix plus the cleaned message.
            menuStatus.text = busy;
            try
            {
                await action();
            }
            catch (Exception e)
            {
                menuStatus.text = failPrefix + ServerMessage(e);
                Debug.LogWarning(e);
            }
        }

        static string ServerMessage(Exception e)
        {
            // Nakama API errors and other exceptions both supply a message. A leading "Error: "
            // prefix of 7 characters is removed.
            var msg = e is Nakama.ApiResponseException api ? api.Message : e.Message;
            if (msg.StartsWith("Error: ")) msg = msg.Substring(7);
            // Sunucu modülünden gelen hata iletisindeki yığın izini ("... at ... index.js ...") kes.
            var at = msg.IndexOf(" at ", StringComparison.Ordinal);
            // The message is cut at the first " at " only when "index.js" appears after it. For
            // example, "not enough chips at run (index.js:40)" becomes "not enough chips". A " at
            // " at position 0 is ignored.
            if (at > 0 && msg.IndexOf("index.js", at, StringComparison.Ordinal) > 0) msg = msg.Substring(0, at);
            return msg;
        }

        async void OnPlayWithBots()
        {
            await Try(() => net.CreateAndJoinAsync(settings, 3, 1, 20), "Masa açılıyor...", "Masa açılamadı: ");
        }

        async void OnQuickPlay()
        {
            // The same button both starts and cancels a search, depending on the net client's
            // current matchmaking state.
            if (net.IsMatchmaking)
            {
                await Try(() => net.CancelMatchmakingAsync(), "Arama iptal ediliyor...", "Hata: ");
                // After cancelling, the menu is refreshed only if no match has started. A null
                // status keeps Try's error text when the client still reports matchmaking.
                if (net != null && !net.InMatch) RefreshMenu(net.IsMatchmaking ? null : "Arama iptal edildi.");
                return;
            }
            await Try(() => net.StartMatchmakingAsync(settings), "Aynı ayarlarla oynamak isteyen 4 oyuncu aranıyor...", "Hata: ");
            // If a match began during the await, the menu is not refreshed, so the screen that
            // entering a match brings up is left alone.
            if (net != null && !net.InMatch) RefreshMenu();
        }

        async void OnCreateRoom()
        {
            await Try(() => net.CreateRoomAsync(settings, createPrivate), "Masa kuruluyor...", "Masa kurulamadı: ");
        }

        async void OnJoinCode()
        {
            // The text is trimmed and upper-cased again before the check, so surrounding spaces do
            // not break the length test.
            var code = codeField.text.Trim().ToUpperInvariant();
            if (code.Length != 5)
            {
                menuStatus.text = "Masa kodu 5 karakterdir.";
                return;
            }
            await Try(async () =>
            {
                // A false result means no open room has this code; the message replaces the busy
                // text that Try set.
                if (!await net.JoinByCodeAsync(code))
                    menuStatus.text = "Bu kodla açık bir masa yok (oyun başlamış ya da kapanmış olabilir).";
            }, "Masa aranıyor...", "Masaya girilemedi: ");
        }

        // ---------------- Rooms ----------------
        void BuildRoomsPanel()
        {
            // The rooms panel is placed over the menu and starts hidden; the Yenile button reloads
            // the list by calling ShowRooms again.
            var panel = UiKit.PanelBox("Rooms", root, new Color(0.04f, 0.10f, 0.17f, 0.97f));
            UiKit.Anchor(panel.rectTransform, 0.18f, 0.08f, 0.82f, 0.92f);
            roomsPanel = panel.gameObject;
            var head = UiKit.Anchor(UiKit.Rect("Head", panel.transform), 0.02f, 0.88f, 0.98f, 0.98f);
            UiKit.HRow(head, 12, TextAnchor.MiddleLeft, false);
            var title = UiKit.Label("Title", head, "Açık Masalar", 36, TextAnchor.MiddleLeft, UiKit.Accent);
            UiKit.Bold(title);
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            UiKit.Size(UiKit.Button("Refresh", head, "Yenile", () => ShowRooms(), 24), 150, 60);
            UiKit.Size(UiKit.Button("Close", head, "Kapat", () => roomsPanel.SetActive(false), 24), 150, 60);
            roomsContent = UiKit.ScrollArea("List", panel.transform, out var scroll);
            UiKit.Anchor(scroll.GetComponent<RectTransform>(), 0.02f, 0.03f, 0.98f, 0.86f);
            roomsPanel.SetActive(false);
        }

        async void ShowRooms()
        {
            roomsPanel.SetActive(true);
            // A placeholder row is shown while the request runs; every exit path clears the list
            // first, so the placeholder never stays next to the results.
            UiKit.Clear(roomsContent);
            UiKit.Size(UiKit.Label("Loading", roomsContent, "Yükleniyor...", 26), 0, 60);
            RoomList list;
            try
            {
                list = await net.ListRoomsAsync();
            }
            catch (Exception e)
            {
                UiKit.Clear(roomsContent);
                UiKit.Size(UiKit.Label("Error", roomsContent, "Masalar alınamadı: " + e.Message, 24), 0, 60);
                return;
            }
            UiKit.Clear(roomsContent);
            // A null or empty matches array shows a hint to create a room, instead of showing an
            // empty scroll area.
            if (list.matches == null || list.matches.Length == 0)
            {
                UiKit.Size(
                    UiKit.Label("Empty", roomsContent, "Şu an oyuncu bekleyen açık masa yok. Masa Kur ile sen aç, kodunu arkadaşlarına ver.", 26),
                    0, 100);
                return;
            }
            foreach (var room in list.matches)
            {
                var row = UiKit.Round(UiKit.Box("Room", roomsContent, new Color(1, 1, 1, 0.07f)), 14);
                UiKit.Size(row, 0, 84);
                var rowLayout = UiKit.HRow(row.rectTransform, 16, TextAnchor.MiddleLeft, false);
                rowLayout.padding = new RectOffset(16, 16, 10, 10);
                // Only the labels that apply are joined; unset doubling and hardcore give null and
                // are filtered out. For example, an assisted room with hardcore on shows "Yardımlı
                // · Hardcore".
                var mode = string.Join(" · ", new[] { room.assisted ? "Yardımlı" : "Yardımsız", room.doubling ? "Katlamalı" : null, room.hardcore ? "Hardcore" : null }.Where(x => x != null));
                var info = UiKit.Label("Info", row.transform,
                    $"<b>{room.owner}</b> masası   {room.players}/4 oyuncu\n<size=20>Giriş {room.entry:N0} · {room.hands} el · {mode}</size>", 26, TextAnchor.MiddleLeft);
                info.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                // The match id is copied into a local variable so that each Join button's lambda
                // joins its own row's room.
                var id = room.matchId;
                UiKit.Size(UiKit.Button("Join", row.transform, "Otur", async () => await Try(() => net.JoinAsync(id), "Masaya oturuluyor...", "Masaya girilemedi: "), 26), 160, 64);
            }
        }

        // ---------------- Masa ----------------
        void BuildRoomPanel()
        {
            var panel = UiKit.PanelBox("Room", root, UiKit.Panel);
            UiKit.Anchor(panel.rectTransform, 0.2f, 0.1f, 0.8f, 0.9f);
            roomPanel = panel.gameObject;
            Column(panel, 40, 30, 16);
            roomTitle = UiKit.Label("Title", panel.transform, "", 40, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Bold(roomTitle);
            UiKit.Size(roomTitle, 0, 60);
            roomInfo = UiKit.Label("Info", panel.transform, "", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.8f));
            UiKit.Size(roomInfo, 0, 64);
            roomSeats = UiKit.Rect("Seats", panel.transform);
            UiKit.HRow(roomSeats, 16, TextAnchor.MiddleCenter, true);
            UiKit.Size(roomSeats, 0, 220);
            var btns = Row(panel.transform, 76);
            UiKit.Button("Copy", btns, "Kodu Kopyala", () =>
            {
                // Copying does nothing when there is no view, no room or an empty code.
                if (string.IsNullOrEmpty(view?.room?.code)) return;
                GUIUtility.systemCopyBuffer = view.room.code;
                Toast("Masa kodu kopyalandı.", false);
            }, 26);
            fillBotsBtn = UiKit.Primary(UiKit.Button("Fill", btns, "Boş Yerlere Bot Koy, Başla", () => net.FillBots(), 26));
            UiKit.Button("Leave", btns, "Masadan Çık", OnLeaveRoom, 26);
            roomPanel.SetActive(false);
        }

        void ShowRoom(PlayerView v)
        {
            CancelFlights();
            HideMenus();
            table.SetActive(false);
            roomPanel.SetActive(true);
            // A room counts as coded whenever it has a code, and room.isPrivate only chooses which
            // explanation text is shown. Ownership compares the owner's seat with the viewer's
            // seat.
            var isPrivate = v.room != null && !string.IsNullOrEmpty(v.room.code);
            var isOwner = v.room != null && v.room.ownerSeat == v.you;
            // The seated count is the number of seats whose username is not empty; it feeds the
            // header text and the fill-bots button.
            var seated = v.seats.Count(s => !string.IsNullOrEmpty(s.username));

            roomTitle.text = isPrivate ? ("Masa kodu: " + v.room.code) : "Oyuncular eşleştiriliyor";
            var cfg = v.config;
            roomInfo.text = (isPrivate
                    ? (v.room.isPrivate ? "Gizli masa: arkadaşların bu kodla katılır.\n" : "Herkese açık masa (listede görünür), kodla da katılınabilir.\n")
                    : "") +
                $"{seated}/4 oyuncu · Giriş {cfg.entry:N0} · {v.hands} el · {(cfg.assisted ? "Yardımlı" : "Yardımsız")}{(cfg.doubling ? " · Katlamalı" : "")}{(cfg.hardcore ? " · Hardcore" : "")}";

            UiKit.Clear(roomSeats);
            for (var i = 0; i < 4; i++)
            {
                // The loop reads indexes 0 to 3, so the view must supply at least four seats.
                var s = v.seats[i];
                var empty = string.IsNullOrEmpty(s.username);
                var card = UiKit.Round(UiKit.Box("Seat" + i, roomSeats, empty ? new Color(1, 1, 1, 0.05f) : new Color(1, 1, 1, 0.12f)), 18);
                var layout = Column(card, 10, 16, 8);
                layout.childAlignment = TextAnchor.UpperCenter;
                layout.childForceExpandWidth = false;
                // Seats are labelled relative to the viewer: adding 4 keeps the remainder
                // non-negative. With you = 2, seat 0 gives (0−2+4)%4 = 2 (karşında) and seat 3
                // gives 1 (sağında).
                var rel = (i - v.you + 4) % 4;
                var position = rel == 0 ? "senin yerin" : rel == 1 ? "sağında" : rel == 2 ? "karşında" : "solunda";
                if (empty)
                {
                    UiKit.Size(UiKit.Label("Empty", card.transform, $"Boş koltuk\n<size=18>{position}</size>", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.55f)), 200, 96);
                    // The loop index is copied because the for variable is shared by all
                    // iterations; without the copy every Sit button would send the final value, 4.
                    var seatNo = i;
                    UiKit.Size(UiKit.Button("Sit", card.transform, "Buraya Otur", () => net.ChangeSeat(seatNo), 22), 180, 52);
                }
                else
                {
                    // Bots are drawn with fixed avatar index 11 rather than their own avatar
                    // value.
                    UiKit.Avatar(card.transform, s.bot ? 11 : s.avatar, s.username, 110);
                    var who = (i == v.you ? " (sen)" : $"\n<size=18>{position}</size>")
                              + (v.room != null && i == v.room.ownerSeat ? "\n<size=18>masayı kuran</size>" : "");
                    UiKit.Size(UiKit.Label("Name", card.transform, s.username + who, 24, TextAnchor.UpperCenter), 220, 70);
                }
            }

            // Only the owner of a coded room sees the fill-bots button, and it is disabled once
            // all four seats are taken.
            fillBotsBtn.gameObject.SetActive(isPrivate && isOwner);
            fillBotsBtn.interactable = seated < 4;
        }

        async void OnLeaveRoom()
        {
            if (net != null)
            {
                try
                {
                    // A failure while leaving is only logged; the local view is still cleared and
                    // the player is returned to the lobby.
                    await net.LeaveMatchAsync();
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e);
                }
            }
            view = null;
            ShowLobby("Masadan çıktın.");
        }

        // ---------------- Profile ----------------
        void BuildProfilePanel()
        {
            var panel = UiKit.PanelBox("Profile", root, new Color(0.04f, 0.10f, 0.17f, 0.98f));
            UiKit.Anchor(panel.rectTransform, 0.25f, 0.04f, 0.75f, 0.96f);
            profilePanel = panel.gameObject;
            // The content rect fills the whole panel, and ShowProfile clears and rebuilds it on
            // each open.
            profileContent = UiKit.Anchor(UiKit.Rect("Content", panel.transform), 0f, 0f, 1f, 1f);
            Column(profileContent, 40, 24, 10);
            profilePanel.SetActive(false);
        }

        async void ShowProfile(string userId)
        {
            if (!LoggedIn) return;
            profilePanel.SetActive(true);
            // Moving the panel to the last sibling draws it above any other panel that is already
            // open.
            profilePanel.transform.SetAsLastSibling();
            UiKit.Clear(profileContent);
            UiKit.Size(UiKit.Label("Loading", profileContent, "Yükleniyor...", 26), 0, 60);
            ProfileView p;
            try
            {
                p = await net.GetProfileAsync(userId);
            }
            catch (Exception e)
            {
                UiKit.Clear(profileContent);
                UiKit.Size(UiKit.Label("Error", profileContent, "Profil alınamadı: " + e.Message, 24), 0, 60);
                // On error, a close button is added, since the view that would normally provide
                // one is not built.
                AddClose();
                return;
            }
            // When the fetched profile is the player's own, it also replaces myProfile, so the
            // menu uses the newer data.
            if (p.self) myProfile = p;
            BuildProfileView(p, p.avatar);
        }

        void AddClose()
        {
            UiKit.Size(UiKit.Button("Close", profileContent, "Kapat", () => profilePanel.SetActive(false), 26), 0, 64);
        }
    }
}
