/*
 * Runs the client's sign-in side: it builds the menu panels and a login panel whose four stacked
 * form bodies (login, register, guest, password reset) are switched by SetLoginTab. Each sign-in
 * path funnels through LoginWith, which calls CreateNet to build a fresh client from the address
 * typed into hostField, wires its events, logs in, stores the tokens in PlayerPrefs and opens the
 * menu through AfterLogin. StartAutoLogin reuses the stored tokens at startup, and OnLogout clears
 * them. The shared net field is set to null by every failure path and by logout, and the
 * Disconnected handler checks that to ignore closes it caused itself. Password reset and the
 * policy pages work before any session exists, so they reach the server over plain HTTP through
 * PublicRpc instead.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nakama;
using Okey17.Game;
using Okey17.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using static Okey17.Game.TileLogic;

namespace Okey17.UI
{
    /// <summary>
    /// Whole client runs in Türkçe.
    /// Menu screens, game screen and the immediate-mode drag.
    /// </summary>
    public partial class OkeyApp : MonoBehaviour
    {
        /// <summary>
        /// CreateNet picks one of these two server keys by scheme: an https address gets the
        /// production key, any other address gets the development one.
        /// </summary>
        const string DevServerKey = "defaultkey";
        const string ProdServerKey = "YOUR_SERVER_KEY";

        // Where a fresh install connects. Production must use https.
        const string DefaultHost = "https://game-server.example";
        /// <summary>
        /// Port used by ParseServer when the address has neither an https scheme nor an explicit
        /// port.
        /// </summary>
        const int DevPort = 7350;

        // ----- menu screens ---------------------------------------------

        GameObject loginPanel, loginFields, registerFields, guestFields, resetFields;
        /// <summary>
        /// hostField is read on every connect, public RPC and site-page call, so BuildLogin must
        /// run before any of those.
        /// </summary>
        InputField hostField, emailField, passwordField, regUserField, regEmailField, regPasswordField, guestNameField;
        InputField resetEmailField, resetCodeField, resetPasswordField;
        Text loginStatus;
        Button loginTabBtn, registerTabBtn, guestTabBtn;

        GameObject menuPanel;
        RectTransform menuAvatarSlot;
        Text menuName, menuChips, menuStatus;
        InputField codeField;
        Button entryBtn, handsBtn, assistedBtn, doublingBtn, hardcoreBtn, quickBtn, privateBtn, dailyBtn;
        bool createPrivate;
        /// <summary>
        /// Set by AfterLogin after each successful sign-in and cleared by OnLogout.
        /// </summary>
        ProfileView myProfile;

        GameObject roomsPanel, profilePanel, roomPanel;
        RectTransform roomsContent, profileContent, roomSeats;
        Text roomTitle, roomInfo;
        Button fillBotsBtn;

        int avatarTaps;
        float lastAvatarTap;

        GameObject scorePanel;
        RectTransform scoreHead, scoreRows, scoreFoot;
        ScrollRect scoreScroll;
        string scoreKey;

        // share of the width the Yapan column takes
        const float ScoreLabelW = 0.32f;

        GameObject settingsPanel;
        RectTransform settingsContent;

        /// <summary>
        /// True only when a client exists and it holds a session; failed sign-ins and logout set
        /// net to null, which makes this false.
        /// </summary>
        bool LoggedIn => net != null && net.Session != null;

        /// <summary>
        /// BuildLogin finishes by calling SetLoginTab, which touches the tab buttons, the form
        /// bodies and loginStatus, so all of those are created inside BuildLogin before that call.
        /// </summary>
        void BuildMenus()
        {
            BuildLogin();
            BuildMainMenu();
            BuildRoomsPanel();
            BuildRoomPanel();
            BuildProfilePanel();
            BuildSettingsPanel();
        }

        // Stacks children top to bottom at full width.
        static VerticalLayoutGroup Column(Component c, int padX = 40, int padY = 30, float spacing = 14f)
        {
            // Widths are stretched to the column, while heights come from each child's own layout
            // size instead of being spread to fill, which is what lets the UiKit.Size heights
            // below take effect.
            var col = c.gameObject.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(padX, padX, padY, padY);
            col.spacing = spacing;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            return col;
        }

        /// <summary>
        /// A fixed-height horizontal strip; its height is the only size set here, and its width
        /// comes from the parent layout.
        /// </summary>
        static RectTransform Row(Transform parent, float height, float spacing = 12f)
        {
            var r = UiKit.Rect("Row", parent);
            UiKit.HRow(r, spacing);
            UiKit.Size(r, height: height);
            return r;
        }

        // Label above its field.
        static InputField Field(Transform parent, string label, string value, string placeholder, InputField.ContentType type = InputField.ContentType.Standard)
        {
            // Adds two children to the parent, a 28-high label and then a 58-high input, so inside
            // a Column they stack in that order.
            UiKit.Size(UiKit.Label("Label", parent, label, 22, TextAnchor.MiddleLeft), height: 28);
            var f = UiKit.Input("Input", parent, value, placeholder);
            f.contentType = type;
            UiKit.Size(f, height: 58);
            return f;
        }

        void BuildLogin()
        {
            // The panel spans the middle 40% of the width (0.30 to 0.70) and almost the full
            // height.
            var panel = UiKit.PanelBox("Login", root, UiKit.Panel);
            UiKit.Anchor(panel.rectTransform, 0.30f, 0.04f, 0.70f, 0.96f);
            loginPanel = panel.gameObject;
            Column(panel, 40, 24, 10f);

            var title = UiKit.Label("Title", panel.transform, "17 OKEY", 52, TextAnchor.MiddleCenter, UiKit.Accent);
            UiKit.Bold(title);
            UiKit.Size(title, height: 64);

            // Prefilled with the last address saved by CreateNet, or the default host on a fresh
            // install.
            hostField = Field(panel.transform, "Sunucu adresi", StartHost(), "https://sunucu.com ya da 127.0.0.1");

            var tabs = Row(panel.transform, 58, 8f);
            loginTabBtn = UiKit.Button("TabLogin", tabs, "Giriş Yap", () => SetLoginTab(0), 24);
            registerTabBtn = UiKit.Button("TabRegister", tabs, "Kayıt Ol", () => SetLoginTab(1), 24);
            guestTabBtn = UiKit.Button("TabGuest", tabs, "Misafir", () => SetLoginTab(2), 24);

            // Four form bodies on top of each other - only one is active at a time.
            var fields = UiKit.Rect("LoginFields", panel.transform);
            // Each body is its own Column so its children stack. SetLoginTab turns the bodies on
            // and off, and the status label and links stay below whichever one is showing.
            Column(fields, 0, 4, 8f);
            loginFields = fields.gameObject;
            emailField = Field(fields, "E-posta", PlayerPrefs.GetString("email", ""), "ornek@posta.com", InputField.ContentType.EmailAddress);
            passwordField = Field(fields, "Şifre", "", "en az 8 karakter", InputField.ContentType.Password);
            UiKit.Size(UiKit.Primary(UiKit.Button("DoLogin", fields, "Giriş Yap", OnEmailLogin)), height: 70);
            // Copies the typed e-mail into the reset form so the user does not retype it, then
            // opens the reset view, tab 3.
            UiKit.Size(UiKit.Link("Forgot", fields, "Şifremi unuttum", () => { resetEmailField.text = emailField.text; SetLoginTab(3); }, 22), height: 40);

            var register = UiKit.Rect("RegisterFields", panel.transform);
            Column(register, 0, 4, 8f);
            registerFields = register.gameObject;
            regUserField = Field(register, "Kullanıcı adı", "", "3-16 harf/rakam, boşluksuz");
            regEmailField = Field(register, "E-posta", "", "ornek@posta.com", InputField.ContentType.EmailAddress);
            regPasswordField = Field(register, "Şifre", "", "en az 8 karakter", InputField.ContentType.Password);
            // No checkbox: the register button itself is the consent.
            UiKit.Size(UiKit.Label("Consent", register,
                "Hesap oluşturarak Kullanım Koşulları'nı kabul etmiş ve Gizlilik Politikası'nı okumuş olursun.",
                19, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.7f)), height: 48);
            UiKit.Size(UiKit.Primary(UiKit.Button("DoRegister", register, "Hesap Oluştur", OnRegister)), height: 70);

            var guest = UiKit.Rect("GuestFields", panel.transform);
            Column(guest, 0, 4, 8f);
            guestFields = guest.gameObject;
            // Random.Range with int bounds excludes the upper one, so a first-time guest name ends
            // in a number from 100 to 998.
            guestNameField = Field(guest, "Oyuncu adı", PlayerPrefs.GetString("name", "Oyuncu" + Random.Range(100, 999)), "adın");
            UiKit.Size(UiKit.Label("Note", guest, "Misafir hesabı bu cihaza bağlıdır. Profilden e-posta ekleyerek kalıcı yapabilirsin.", 20, TextAnchor.MiddleLeft, new Color(1, 1, 1, 0.7f)), height: 56);
            UiKit.Size(UiKit.Primary(UiKit.Button("DoGuest", guest, "Misafir Olarak Oyna", OnGuestLogin)), height: 70);

            var reset = UiKit.Rect("ResetFields", panel.transform);
            Column(reset, 0, 4, 8f);
            resetFields = reset.gameObject;
            // The reset e-mail input and its send button share one row, so this input is built
            // directly with UiKit.Input instead of Field.
            var sendRow = Row(reset, 58, 10f);
            resetEmailField = UiKit.Input("Email", sendRow, "", "e-posta");
            resetEmailField.contentType = InputField.ContentType.EmailAddress;
            UiKit.Size(UiKit.Button("SendCode", sendRow, "Kod Gönder", OnResetRequest, 24), 200, 58);
            resetCodeField = Field(reset, "E-postana gelen 6 haneli kod", "", "123456", InputField.ContentType.IntegerNumber);
            // Matches the exact six-character check in OnResetConfirm.
            resetCodeField.characterLimit = 6;
            resetPasswordField = Field(reset, "Yeni şifre", "", "en az 8 karakter", InputField.ContentType.Password);
            UiKit.Size(UiKit.Primary(UiKit.Button("DoReset", reset, "Şifreyi Değiştir ve Gir", OnResetConfirm, 28)), height: 66);
            UiKit.Size(UiKit.Link("Back", reset, "Girişe dön", () => SetLoginTab(0), 22), height: 40);

            loginStatus = UiKit.Label("Status", panel.transform, "", 22, TextAnchor.UpperCenter, new Color(1, 1, 1, 0.85f));
            UiKit.Size(loginStatus, height: 52);

            var links = Row(panel.transform, 36, 4);
            UiKit.Link("Privacy", links, "Gizlilik Politikası", () => OpenSitePage("gizlilik"), 20);
            UiKit.Link("Terms", links, "Kullanım Koşulları", () => OpenSitePage("kosullar"), 20);
            // SetLoginTab never stores 3, and the clamp also pulls any other stored value into the
            // three real tabs; for example a stored 5 opens tab 2, the guest form.
            SetLoginTab(Mathf.Clamp(PlayerPrefs.GetInt("loginTab", 0), 0, 2));
        }

        /// <summary>
        /// Tabs are 0 login, 1 register, 2 guest, 3 reset. Each call also clears the status line,
        /// so a message from one form does not carry over to another.
        /// </summary>
        void SetLoginTab(int tab)
        {
            loginFields.SetActive(tab == 0);
            registerFields.SetActive(tab == 1);
            guestFields.SetActive(tab == 2);
            resetFields.SetActive(tab == 3);

            var on = UiKit.Accent;
            var off = UiKit.ButtonColor;
            // The reset view has no tab button of its own, so it lights the login tab it was
            // opened from.
            loginTabBtn.GetComponent<Image>().color = tab == 0 || tab == 3 ? on : off;
            registerTabBtn.GetComponent<Image>().color = tab == 1 ? on : off;
            guestTabBtn.GetComponent<Image>().color = tab == 2 ? on : off;
            // The reset view is not a login page, so it should not become the next tab either.
            if (tab <= 2) PlayerPrefs.SetInt("loginTab", tab);
            loginStatus.text = "";
        }

        // The policy and terms pages are served from the same host as the game server.
        void OpenSitePage(string page)
        {
            // Reuses the game server address, so the page URL follows whatever is typed in
            // hostField, saved or not.
            var (proto, host, port) = ParseServer(hostField.text);
            if (proto != "https")
            {
                // The site is only served over https; opening http would 404 or warn.
                Toast("Bu sayfa yayın sunucusunda açılır (sunucu adresi https:// ile başlamalı).", false);
                return;
            }
            Application.OpenURL($"https://{host}{(port == 443 ? "" : ":" + port)}/{page}");
        }

        // One call to a public RPC over plain HTTP.
        //
        // These two must work before anyone is logged in, so they cannot go through the
        // Nakama session. Everything else still uses Nakama.
        async Task<OkRes> PublicRpc(string id, object body)
        {
            // Uses the typed address rather than a client from CreateNet, so it works with no net
            // object at all.
            var (proto, host, port) = ParseServer(hostField.text);
            // unwrap sends the payload without Nakama's own envelope, and the http key
            // is the public one - the account stays out of it.
            var key = proto == "https" ? "YOUR_HTTP_KEY" : "defaulthttpkey";
            var url = $"{proto}://{host}:{port}/v2/rpc/{id}?http_key={key}&unwrap";

            using (var req = new UnityWebRequest(url, "POST"))
            {
                // JsonUtility serializes only public fields of serializable types, so request
                // bodies must be such classes (ResetRequestReq, ResetConfirmReq).
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 15;

                // Turns Unity's completed callback into a Task so the caller can await it; the
                // using block keeps the request alive until the await finishes.
                var done = new TaskCompletionSource<bool>();
                req.SendWebRequest().completed += _ => done.SetResult(true);
                await done.Task;

                // A response code above zero means the server answered with an error status; zero
                // means no answer arrived (network failure or the 15-second timeout).
                if (req.result != UnityWebRequest.Result.Success)
                    throw new System.Exception(req.responseCode > 0 ? $"sunucu hatası ({req.responseCode})" : "sunucuya ulaşılamadı");
                // The unwrap flag makes the RPC's own JSON the whole body, so it parses straight
                // into OkRes with its ok and error fields.
                return JsonUtility.FromJson<OkRes>(req.downloadHandler.text);
            }
        }

        // Step 1: ask for a code. The response is the same whether or not the address
        // is registered, so the screen cannot tell you something someone else typed.
        async void OnResetRequest()
        {
            // The only e-mail check here is the presence of '@'; anything more is left to the
            // server.
            var email = resetEmailField.text.Trim();
            if (!email.Contains("@")) { loginStatus.text = "Geçerli bir e-posta yaz."; return; }

            loginStatus.text = "Kod gönderiliyor...";
            try
            {
                var res = await PublicRpc("password_reset_request", new ResetRequestReq { email = email });
                // The success text is shown whenever ok is true, because the server's reply does
                // not reveal whether the address exists.
                loginStatus.text = res.ok
                    ? "Bu e-posta kayıtlıysa 6 haneli bir kod gönderildi (15 dakika geçerli). Gelen kutunu ve gereksiz klasörünü kontrol et."
                    : Capitalize(res.error);
            }
            catch (System.Exception e)
            {
                // Exceptions thrown by PublicRpc for transport or HTTP errors end up here.
                loginStatus.text = "Kod gönderilemedi: " + e.Message;
            }
        }

        // Step 2: code plus new password.
        async void OnResetConfirm()
        {
            var email = resetEmailField.text.Trim();
            var code = resetCodeField.text.Trim();
            var pass = resetPasswordField.text;
            // Code and address are checked first, then the password length, so only the first
            // problem is reported.
            if (!email.Contains("@") || code.Length != 6) { loginStatus.text = "E-posta ve 6 haneli kodu yaz."; return; }
            if (pass.Length < 8) { loginStatus.text = "Yeni şifre en az 8 karakter olmalı."; return; }

            loginStatus.text = "Şifre değiştiriliyor...";
            try
            {
                var res = await PublicRpc("password_reset_confirm",
                    new ResetConfirmReq { email = email, code = code, password = pass });
                if (!res.ok) { loginStatus.text = Capitalize(res.error); return; }

                // The password changed, so sign in with the new one right away.
                resetCodeField.text = "";
                resetPasswordField.text = "";
                emailField.text = email;
                PlayerPrefs.SetString("email", email);
                // LoginWith creates a fresh client from hostField and catches its own errors, so
                // the catch below sees only PublicRpc failures.
                await LoginWith(() => net.LoginEmailAsync(email, pass), "Şifren değişti, giriş yapılıyor...");
            }
            catch (System.Exception e)
            {
                loginStatus.text = "Şifre değiştirilemedi: " + e.Message;
            }
        }

        // The server you play on. Defaults to the deployed gateway.
        static string StartHost() => PlayerPrefs.GetString("host", DefaultHost);

        // Accepts https://host, host:port or plain host.
        // Without a scheme it is http on Nakama's port; https defaults to 443.
        static (string proto, string host, int port) ParseServer(string s)
        {
            s = s.Trim().TrimEnd('/');
            string proto = "http";
            int port = DevPort;

            if (s.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                proto = "https";
                port = 443;
                s = s.Substring(8);
            }
            else if (s.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(7);
            }

            // The port is split at the last colon only if something precedes it and the rest is a
            // whole number; for "host:abc" nothing is split and the port stays at its default.
            int colon = s.LastIndexOf(':');
            if (colon > 0 && int.TryParse(s.Substring(colon + 1), out int p))
            {
                port = p;
                s = s.Substring(0, colon);
            }
            return (proto, s, port);
        }

        bool CreateNet()
        {
            // The address is saved before any connection attempt, so it is remembered even when
            // the login that follows fails.
            var host = hostField.text.Trim();
            if (host == "") { loginStatus.text = "Sunucu adresi gerekli."; return false; }
            PlayerPrefs.SetString("host", host);

            var (proto, h, port) = ParseServer(host);
            // The scheme from ParseServer sets both the transport and which server key is sent.
            var client = new Client(proto, h, port, proto == "https" ? ProdServerKey : DevServerKey, UnityWebRequestAdapter.Instance);
            // A new OkeyNet replaces the previous one on every call, and the handlers below are
            // attached to that new instance only.
            net = new OkeyNet(client, c => c.NewSocket());

            net.StateReceived += OnState;
            net.ErrorReceived += ShowError;
            net.HandEnded += OnHandEnd;
            net.GameEnded += OnGameEnd;
            net.ArrangementReceived += OnArrangement;
            net.EmoteReceived += OnEmote;
            // Clears any local drag state before the table view is rebuilt for a rejoined match.
            net.MatchJoined += () =>
            {
                // A rejoin rebuilds the whole view, which is mid-drag locally, so let that go first.
                dragging = false;
                if (ghost != null) ghost.gameObject.SetActive(false);
                ShowTable();
                Toast("Oyun devam ediyor");
            };
            // OnLogout sets net to null before closing the old client, so the close it triggers
            // returns here without a message.
            net.Disconnected += reason =>
            {
                // Signing out or deleting the account drops net before closing; that close is no loss.
                if (net == null) return;
                // These two reasons send the player back to the menu with an explanation instead
                // of the reconnecting notice.
                if (reason == "kicked" || reason == "replaced")
                {
                    ShowMenu(reason == "kicked" ? "Oyundan ayrıldın." : "Hesabın başka bir cihazdan açıldı.");
                    return;
                }
                Toast("Bağlantı koptu, yeniden bağlanılıyor...", false);
                loginStatus.text = "Bağlantı koptu, yeniden bağlanılıyor...";
            };
            // n is shown as-is next to the reconnect message.
            net.Reconnecting += n => loginStatus.text = "Yeniden bağlanılıyor... (" + n + ")";
            net.Reconnected += ok => { if (ok) Toast("Bağlantı geri geldi"); };
            net.NetworkError += e => Debug.LogWarning(e);
            return true;
        }

        // Shared by every sign-in path: connect, log in, keep the session, open the menu.
        async Task LoginWith(System.Func<Task> login, string busyText)
        {
            // If the address is empty CreateNet has already written the status line, so this
            // returns without logging in.
            if (!CreateNet()) return;
            loginStatus.text = busyText;
            SetLoginInteractable(false);
            try
            {
                await login();
                // Tokens are stored before AfterLogin, so they are kept even if the profile fetch
                // that follows fails.
                SaveSession();
                await AfterLogin();
            }
            catch (System.Exception e)
            {
                // Any failure drops the client, leaving LoggedIn false until the next attempt
                // builds a new one.
                net = null;
                loginStatus.text = AuthError(e);
                Debug.LogWarning(e);
            }
            finally { SetLoginInteractable(true); }
        }

        void SetLoginInteractable(bool on)
        {
            // Inactive children are included, so buttons in the hidden form bodies are also
            // toggled.
            foreach (var b in loginPanel.GetComponentsInChildren<Button>(true))
                b.interactable = on;
        }

        async void OnEmailLogin()
        {
            var email = emailField.text.Trim();
            if (email == "" || passwordField.text == "") { loginStatus.text = "E-posta ve şifre gerekli."; return; }
            PlayerPrefs.SetString("email", email);
            await LoginWith(() => net.LoginEmailAsync(email, passwordField.text), "Giriş yapılıyor...");
            // LoginWith does not throw, so the password field is cleared after every attempt,
            // whether it succeeded or not.
            passwordField.text = "";
        }

        async void OnRegister()
        {
            var user = regUserField.text.Trim();
            var email = regEmailField.text.Trim();
            var err = CheckUsername(user);
            // Each check runs only while no earlier one has failed, so the first problem found is
            // the one shown.
            if (err == null) err = email.Contains("@") ? null : "Geçerli bir e-posta yaz.";
            if (err == null) err = regPasswordField.text.Length >= 8 ? null : "Şifre en az 8 karakter olmalı.";
            if (err != null) { loginStatus.text = err; return; }
            PlayerPrefs.SetString("email", email);
            // The register path passes the username and true along with the e-mail and password.
            await LoginWith(() => net.LoginEmailAsync(email, regPasswordField.text, user, true), "Hesap oluşturuluyor...");
            regPasswordField.text = "";
        }

        async void OnGuestLogin()
        {
            var name = guestNameField.text.Trim();
            var err = CheckUsername(name);
            if (err != null) { loginStatus.text = err; return; }
            PlayerPrefs.SetString("name", name);

            // Stable per device only: the username is chosen here and nobody is logged in
            // as it, so it cannot be trusted as an id and risks 409 on a clash.
            var device = PlayerPrefs.GetString("device", "");
            // The generated id is stored once and reused on every later guest login from this
            // install.
            if (device == "") { device = System.Guid.NewGuid().ToString(); PlayerPrefs.SetString("device", device); }
            // The name is only asked for when the account is first made; a later name leaves it as is.
            await LoginWith(() => net.LoginAsync(device, name), "Bağlanıyor...");
        }

        static string CheckUsername(string n)
        {
            // Length counts characters, and each Turkish letter in the allowed set is one
            // character; "ab" fails on length and "ali veli" fails on the space.
            if (n.Length < 3 || n.Length > 16) return "Ad 3-16 karakter olmalı.";
            if (!System.Text.RegularExpressions.Regex.IsMatch(n, @"^[A-Za-z0-9_ÇĞİÖŞÜçğıöşü]+$"))
                return "Adda sadece harf, rakam ve _ olabilir (boşluk yok).";
            return null;
        }

        static string AuthError(System.Exception e)
        {
            // Only API responses get a status-specific message; any other exception, such as a
            // failed connection, falls through to the generic unreachable-server text.
            if (e is ApiResponseException ex)
            {
                // Nakama says validation or conflict messages in English no matter what
                // language this client is in.
                var m = (ex.Message ?? "").ToLowerInvariant();
                switch (ex.StatusCode)
                {
                    case 401: return "E-posta ya da şifre hatalı.";
                    case 404: return "Bu e-postayla bir hesap yok. Önce kayıt ol.";
                    case 409: return "Bu kullanıcı adı ya da e-posta zaten kullanılıyor.";
                    case 400:
                        // The message is checked for password, then email, then username, so a
                        // message naming several fields gets the first match.
                        if (m.Contains("password")) return "Şifre en az 8 karakter olmalı.";
                        if (m.Contains("email")) return "Geçerli bir e-posta yaz.";
                        if (m.Contains("username")) return "Bu kullanıcı adı kullanılamıyor.";
                        return "Bilgiler geçersiz: " + ex.Message;
                    default: return $"Sunucu hatası ({ex.StatusCode}): {ex.Message}";
                }
            }
            return "Sunucuya bağlanılamadı. Adresi ve sunucunun açık olduğunu kontrol et.";
        }

        void SaveSession()
        {
            // A missing refresh token is stored as an empty string, which is also what
            // StartAutoLogin reads back when the key is absent.
            PlayerPrefs.SetString("authToken", net.Session.AuthToken);
            PlayerPrefs.SetString("refreshToken", net.Session.RefreshToken ?? "");
            PlayerPrefs.Save();
        }

        // Only when the server rejects the session - never because a request
        // failed for some other reason, or the user would be signed out for nothing.
        static void ForgetSession()
        {
            PlayerPrefs.DeleteKey("authToken");
            PlayerPrefs.DeleteKey("refreshToken");
            PlayerPrefs.Save();
        }

        // Session auto-login
        async void StartAutoLogin()
        {
            // With no stored token the login screen opens with an empty status and no connection
            // is made; if CreateNet fails, its own status message stays.
            var token = PlayerPrefs.GetString("authToken", "");
            ShowLogin(token == "" ? "" : "Giriş yapılıyor...");
            if (token == "" || !CreateNet()) return;

            SetLoginInteractable(false);
            try
            {
                // Uses the stored auth and refresh tokens, and on success saves them again in case
                // the restore replaced them.
                await net.RestoreAsync(token, PlayerPrefs.GetString("refreshToken", ""));
                SaveSession();
                await AfterLogin();
            }
            catch (System.Exception e)
            {
                net = null;
                // Only a rejected session is grounds to forget it. A timeout or a wrong
                // address says nothing about whether the token is good.
                if (e is ApiResponseException ex && (ex.StatusCode == 401 || ex.StatusCode == 404))
                {
                    ForgetSession();
                    loginStatus.text = "Oturumun süresi dolmuş, tekrar giriş yap.";
                }
                else
                {
                    loginStatus.text = AuthError(e);
                }
                Debug.LogWarning(e);
            }
            finally { SetLoginInteractable(true); }
        }

        async Task AfterLogin()
        {
            // The profile fetched with an empty id becomes myProfile, and its display name goes
            // into the menu greeting.
            myProfile = await net.GetProfileAsync("");
            ShowMenu("Hoş geldin, " + myProfile.displayName + "!");
        }

        async void OnLogout()
        {
            // Tokens are forgotten first so a restart cannot restore the session, and net is set
            // to null before closing so the Disconnected handler ignores that close.
            ForgetSession();
            var n = net;
            net = null;
            view = null;
            myProfile = null;
            // A failed close is only logged, so the login screen still opens.
            if (n != null) { try { await n.LogoutAsync(); } catch (System.Exception e) { Debug.LogWarning(e); } }
            ShowLogin("Çıkış yaptın.");
        }
    }
}
