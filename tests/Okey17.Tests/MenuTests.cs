// One test a job of the menus, through OkeyApp as the host drives it against the server stand-in.
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nakama;
using Okey17.Net;
using Okey17.UI;
using Xunit;

namespace Okey17.Tests
{
    /// <summary>
    /// Menu flows are checked end to end. Each test boots a fresh Game against the one
    /// ServerFixture shared by the "game" collection, drives it with host commands such as "click
    /// Name" and "type Path text", and then checks the printed screen, the host output, the server
    /// log, PlayerPrefs or private OkeyApp fields read through reflection. Names come from
    /// server.NewName, so accounts made by different tests on the same server do not collide. A
    /// restart is simulated by giving a second Game the first one's prefs file.
    /// </summary>
    [Collection("game")]
    public class MenuTests
    {
        /// <summary>
        /// xUnit hands every test in the collection this same fixture, so server-side accounts and
        /// state persist across tests.
        /// </summary>
        readonly ServerFixture server;
        public MenuTests(ServerFixture server) => this.server = server;

        [Fact]
        public void Start_ShowsTheLoginScreen()
        {
            // Disposing the game at the end of the scope sends the host "quit".
            using var g = new Game(server);
            var s = g.Screen;
            Assert.Contains("17 OKEY", s);
            Assert.Contains("TabLogin [Giriş Yap]", s);
            Assert.Contains("DoLogin [Giriş Yap]", s);
        }

        [Fact]
        public void GuestSignIn_OpensTheMenuWithTheStartingChips()
        {
            using var g = new Game(server);
            var name = g.Guest();
            // 10,000 chips is the balance a new account starts with.
            g.Expect("10,000 çip");
            // Another name on the same device signs in to the same guest account.
            g.Do("click Logout");
            g.Expect("Çıkış yaptın.");
            // The server address is not typed again, and a different name still greets the first
            // name, because the device already owns that guest account.
            g.Do("click TabGuest", $"type GuestFields/Input {server.NewName()}", "click DoGuest");
            g.Expect("Hoş geldin, " + name + "!");
        }

        [Fact]
        public void Register_CreatesTheAccountAndSignsIn()
        {
            using var g = new Game(server);
            var email = g.Register();
            g.Expect("10,000 çip");
            // Register returns the lower-cased email, which must match what the game saved under
            // "email" in PlayerPrefs.
            Assert.Equal(email, UnityEngine.PlayerPrefs.GetString("email"));
        }

        [Fact]
        public void EmailSignIn_RefusesAWrongPasswordThenSignsIn()
        {
            string email;
            // The first game registers and logs out, so the second game, booted with its own fresh
            // prefs file, starts with no session while the account remains on the server.
            using (var first = new Game(server)) { email = first.Register(); first.Do("click Logout"); first.Expect("Çıkış yaptın."); }
            using var g = new Game(server);
            // The password yanlis1234 differs from Register's default gizli1234, so the first
            // DoLogin must be refused.
            g.Do($"type Login/Input {server.Address}", "click TabLogin", $"type LoginFields/Input {email}", "type LoginFields/Input#2 yanlis1234", "click DoLogin");
            g.Expect("E-posta ya da şifre hatalı.");
            g.Do("type LoginFields/Input#2 gizli1234", "click DoLogin");
            g.Expect("Hoş geldin, ");
        }

        [Fact]
        public void SavedSession_SignsInAtTheNextStart()
        {
            string name, prefs;
            // Passing the first game's prefs path makes the second boot find the saved session.
            using (var first = new Game(server)) { name = first.Guest(); prefs = first.Prefs; }
            using var g = new Game(server, prefs);
            g.Expect("Hoş geldin, " + name + "!");
        }

        [Fact]
        public void SignOut_ForgetsTheSession()
        {
            string name, prefs;
            using (var first = new Game(server))
            {
                name = first.Guest();
                first.Do("click Logout");
                first.Expect("Çıkış yaptın.");
                prefs = first.Prefs;
            }
            using var g = new Game(server, prefs);
            // The one-second wait gives the boot time to sign in if a session were still saved, so
            // the negative checks below are meaningful.
            g.Wait(1);
            Assert.DoesNotContain("Hoş geldin", g.Screen);
            Assert.Contains("TabLogin [Giriş Yap]", g.Screen);
            // A socket that fails to close still lets the player out.
            g.Guest(name);
            // The Fake socket's CloseAsync fails, and the fake client hands back the live session
            // of the game's real OkeyNet. The failing OkeyNet is logged in first, so it holds that
            // socket before it replaces OkeyApp's private net field, and Logout must still reach
            // "Çıkış yaptın.".
            var socket = Fake<ISocket>.Make();
            socket.On["CloseAsync"] = _ => Task.FromException(new System.Exception("kapanamadı"));
            var client = Fake<IClient>.Make();
            client.On["AuthenticateDeviceAsync"] = _ => Task.FromResult(g.Field<OkeyNet>("net").Session);
            var failing = new OkeyNet(client.It, _ => socket.It);
            g.Await(failing.LoginAsync("cihaz", "ad"));
            typeof(OkeyApp).GetField("net", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(UnityEngine.Object.FindAnyObjectByType<OkeyApp>(), failing);
            g.Do("click Logout");
            g.Expect("Çıkış yaptın.");
        }

        [Fact]
        public void PasswordReset_MailsACodeAndSignsInWithTheNewPassword()
        {
            using var g = new Game(server);
            var email = g.Register();
            g.Do("click Logout");
            g.Expect("Çıkış yaptın.");
            g.Do("click TabLogin", "click Forgot", $"type ResetFields/Row/Email {email}", "click SendCode");
            g.Expect("6 haneli bir kod gönderildi");
            // The server logs each reset mail as "mail to <email>: <six digits>". The email is
            // escaped because '.' is a regex metacharacter, and group 1 is the code.
            var code = Regex.Match(server.Log, "mail to " + Regex.Escape(email) + ": (\\d{6})").Groups[1].Value;
            // 000000 must be rejected. The second DoReset retypes only the code, so it relies on
            // the new password staying in its field.
            g.Do("type ResetFields/Input 000000", "type ResetFields/Input#2 yenisifre99", "click DoReset");
            g.Expect("Kod hatalı ya da süresi dolmuş.");
            g.Do($"type ResetFields/Input {code}", "click DoReset");
            g.Expect("Hoş geldin, ");
        }

        [Fact]
        public void PrivacyAndTerms_OpenOnTheHttpsHostOnly()
        {
            using var g = new Game(server);
            g.Do("click Privacy", "click Terms");
            // Before an address is typed, both links open on the https host. After the loopback
            // address is typed, Privacy shows a notice instead of opening a URL.
            g.ExpectOutput("open url: https://game-server.example/gizlilik");
            g.ExpectOutput("open url: https://game-server.example/kosullar");
            g.Do($"type Login/Input {server.Address}", "click Privacy");
            g.Expect("Bu sayfa yayın sunucusunda açılır");
        }

        [Fact]
        public void TableSettings_CycleOnTheMenu()
        {
            using var g = new Game(server);
            g.Guest();
            // One click each moves Entry, Hands, Hardcore and Private one step from their
            // defaults, while Assisted is not clicked.
            g.Do("click Entry", "click Hands", "click Hardcore", "click Private");
            g.Expect("Entry [Giriş: 5,000]");
            var s = g.Screen;
            Assert.Contains("Hands [3 el]", s);
            Assert.Contains("Assisted [Yardımsız]", s);
            Assert.Contains("Hardcore [Hardcore]", s);
            Assert.Contains("Private [Gizli masa]", s);
        }

        [Fact]
        public void DailyBonus_CreditsOncePerDay()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Daily");
            g.Expect("+1,000 çip!");
            // 10,000 starting chips plus the 1,000 bonus gives 11,000, and the Daily button must
            // then be gone.
            g.Expect("11,000 çip");
            Assert.DoesNotContain("Daily [", g.Screen);
        }

        [Fact]
        public void HiddenChest_OpensOnSevenTapsThenRests()
        {
            using var g = new Game(server);
            g.Guest();
            for (int i = 0; i < 7; i++) g.Do("click AvatarSlot");
            g.Expect("Gizli kasa açıldı! +5,000 çip");
            // Seven taps pay 5,000, so the balance is 15,000. Seven more taps get only the
            // 60-minute resting message.
            g.Expect("15,000 çip");
            for (int i = 0; i < 7; i++) g.Do("click AvatarSlot");
            g.Expect("Kasa dinleniyor... 60 dakika sonra yine dene.");
        }

        [Fact]
        public void OwnProfile_SavesNameAndAvatar()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Profile");
            g.Expect("Avatar rengi");
            g.Do("type Content/Input a", "click Save");
            // The one-letter name "a" is below the 3-16 range and must be refused.
            g.Expect("Ad 3-16 karakter olmalı.");
            var name = server.NewName("Yeniad");
            g.Do("click Avatars/Avatar#4", "type Content/Input " + name, "click Save");
            g.Expect("Profil kaydedildi.");
            g.Do("click Profile/Content/Close");
            g.Expect("\n" + name + "\n");
            // The fourth Avatar object is stored as avatar index 3.
            Assert.Equal(3, g.Field<Okey17.Net.ProfileView>("myProfile").avatar);
        }

        [Fact]
        public void LinkEmail_MakesTheGuestAccountPermanent()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Profile");
            g.Expect("Misafir hesabını kalıcı yap");
            g.Do($"type Email {server.NewName("misafir")}@posta.com", "type Pass gizli1234", "click Link");
            g.Expect("E-posta eklendi.");
            Assert.True(g.Until(s => !s.Contains("Misafir hesabını kalıcı yap")));
        }

        [Fact]
        public void DeleteAccount_NeedsSilThenSignsOut()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Profile");
            g.Expect("Delete [Hesabımı Sil]");
            g.Do("click Delete", "type Content/Input hayir", "click DoDelete");
            g.Expect("Onaylamak için kutuya SİL yaz.");
            // Lowercase "sil" is accepted, although the refusal message asks for SİL.
            g.Do("type Content/Input sil", "click DoDelete");
            g.Expect("Hesabın ve tüm verilerin silindi.");
        }

        [Fact]
        public void Settings_ToggleSoundVolumeAndShowHowToPlay()
        {
            using var g = new Game(server);
            g.Guest();
            g.Do("click Settings", "click Sound", "click Volume");
            g.Expect("Sound [Ses: Kapalı]");
            Assert.Contains("Volume [Seviye: Yüksek]", g.Screen);
            g.Do("click HowTo");
            g.Expect("Nasıl Oynanır?");
            Assert.Contains("Göstergenin aynı renkte bir üstü okeydir", g.Screen);
        }

        [Fact]
        public void Sounds_PlayUnlessSoundIsOff()
        {
            using var g = new Game(server);
            g.Guest();
            // Sound is turned off and then on again, and that click plays clack0. The next click
            // turns it off, and from then on the Volume click must add no "sound:" line after the
            // recorded output length.
            g.Do("click Settings", "click Sound");
            g.Do("click Sound");
            g.ExpectOutput("sound: clack0");
            g.Do("click Sound");
            var after = g.Output.Length;
            g.Do("click Volume");
            Assert.DoesNotContain("sound:", g.Output.Substring(after));
        }

        [Fact]
        public void ErrorReports_ReachTheServer()
        {
            using var g = new Game(server);
            var name = g.Guest();
            NetTests.ResetReporter();
            // The throwing callback is posted to the test thread's current synchronization
            // context, so it runs during frame pumping inside Until. The server log must then name
            // this player and the exception within eight seconds.
            System.Threading.SynchronizationContext.Current.Post(_ => throw new System.InvalidOperationException("deneme hatası"), null);
            Assert.True(g.Until(_ => server.Log.Contains($"error report from {name}: InvalidOperationException: deneme hatası"), 8), server.Log);
        }
    }
}
