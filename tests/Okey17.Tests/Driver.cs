// Test helpers: the server stand-in started on a free loopback port for the test run, and the game
// booted by the host program on the test's thread and driven with the host's typed commands.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Okey17.UI;
using OkeyHost;
using OkeyServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Okey17.Tests
{
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Address;
        public readonly Rooms Rooms;
        readonly WebApplication app;
        readonly StringWriter log = new StringWriter();
        int names;

        // Seed 33 deals the starter (the player's seat) runs worth 84 and an okey.
        public ServerFixture() : this(33) { }

        /// <summary>A server of its own whose shuffle deals what a test needs.</summary>
        public static ServerFixture WithSeed(int seed) => new ServerFixture(seed);

        ServerFixture(int seed)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            (app, Rooms) = Server.Build(new Settings { Url = "http://" + Address, Seed = seed, BotDelayMs = 0, PauseSeconds = 1 }, Print);
            // Off the game's main thread, whose context only frames pump.
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        }

        void Print(string line) { lock (log) log.WriteLine(line); }
        public string Log { get { lock (log) return log.ToString(); } }
        public string NewName(string prefix = "Oyuncu") => prefix + Interlocked.Increment(ref names);
        public void Dispose() => Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>The game as the host runs it; commands are the host's own.</summary>
    public sealed class Game : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        public readonly Host Host;
        public readonly ServerFixture Server;
        public readonly string Prefs;

        public Game(ServerFixture server, string prefs = null)
        {
            Server = server;
            Prefs = prefs ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".prefs");
            Host = new Host(output);
            Host.Boot(prefs: Prefs);
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public string Screen => Host.Show();
        public void Do(params string[] commands) { foreach (var c in commands) Host.Exec(c); }
        public void Wait(double seconds) => Host.Wait(seconds);

        public bool Until(Func<string, bool> seen, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (seen(Screen)) return true;
                Host.Wait(0.1);
            }
            return seen(Screen);
        }

        public void Expect(string text, double seconds = 10) =>
            Assert.True(Until(s => s.Contains(text), seconds), $"'{text}' not on screen:\n{Screen}\n--- output:\n{Output}");

        public void ExpectOutput(string text, double seconds = 10) =>
            Assert.True(Until(_ => Output.Contains(text), seconds), $"'{text}' not in output:\n{Output}");

        public string Guest(string name = null)
        {
            name ??= Server.NewName();
            Do($"type Login/Input {Server.Address}", "click TabGuest", $"type GuestFields/Input {name}", "click DoGuest");
            Expect("Hoş geldin, " + name + "!");
            return name;
        }

        public string Register(string name = null, string password = "gizli1234")
        {
            name ??= Server.NewName("Uye");
            Do($"type Login/Input {Server.Address}", "click TabRegister", $"type RegisterFields/Input {name}",
                $"type RegisterFields/Input#2 {name.ToLowerInvariant()}@posta.com", $"type RegisterFields/Input#3 {password}", "click DoRegister");
            Expect("Hoş geldin, " + name + "!");
            return name.ToLowerInvariant() + "@posta.com";
        }

        /// <summary>Table with three bots; the player is the starter.</summary>
        public void PlayWithBots()
        {
            Do("click Bots");
            Expect("TagMe [");
            Assert.True(Until(_ => RackTiles().Length == 15));
        }

        /// <summary>The rack's tiles by object name (Tile_id), in slot order.</summary>
        public string[] RackTiles() => Field<int[]>("slots").Where(id => id >= 0).Select(id => "Tile_" + id).ToArray();

        public string[] Lines() => Screen.Split('\n');

        /// <summary>A private field of the running OkeyApp, for what the screen does not print.</summary>
        public T Field<T>(string name)
        {
            var app = UnityEngine.Object.FindAnyObjectByType<OkeyApp>();
            return (T)typeof(OkeyApp).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).GetValue(app);
        }

        /// <summary>Runs frames until the task, whose awaits resume on the game's main thread, is done.</summary>
        public T Await<T>(System.Threading.Tasks.Task<T> task) { Await((System.Threading.Tasks.Task)task); return task.Result; }

        public void Await(System.Threading.Tasks.Task task)
        {
            Assert.True(Until(_ => task.IsCompleted, 15), "task did not finish");
            task.GetAwaiter().GetResult();
        }

        /// <summary>Another player, signed in through the client's own OkeyNet as the game makes it.</summary>
        public Okey17.Net.OkeyNet Player(string name)
        {
            var parts = Server.Address.Split(':');
            var client = new Nakama.Client("http", parts[0], int.Parse(parts[1]), "defaultkey", Nakama.UnityWebRequestAdapter.Instance);
            var net = new Okey17.Net.OkeyNet(client, c => Nakama.ClientExtensions.NewSocket(c));
            Await(net.LoginAsync(Guid.NewGuid() + ":" + name, name));
            return net;
        }

        public int SlotOf(int tileId) => Array.IndexOf(Field<int[]>("slots"), tileId);
        public Okey17.Net.PlayerView View => Field<Okey17.Net.PlayerView>("view");

        public void Dispose() => Host.Exec("quit");
    }
}
