// A stand-in of the game, not the game: a server and a client in one process, paired so that the
// mod's packets cross between them, with the little that the game's part does (loading mods,
// joining a player, keys, actions and time). The example and the tests both start the mod with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Stubs
{
    /// <summary>Loads a mod assembly's ModSystems on both sides, as the game does.</summary>
    public sealed class Game : IDisposable
    {
        public readonly GameServer Server;
        public readonly GameClient Client;
        private readonly List<ModSystem> mods = new List<ModSystem>();

        public Game(string dataPath, Assembly modAssembly)
        {
            Server = new GameServer(dataPath);
            Client = new GameClient(Server);
            var types = modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).ToList();
            // Every server-side system starts before any client-side one, in the order GetTypes
            // gives, with none of the game's sorting by each system's execute order.
            types.ForEach(t => Start(t, EnumAppSide.Server));
            types.ForEach(t => Start(t, EnumAppSide.Client));
        }

        private void Start(Type type, EnumAppSide side)
        {
            var mod = (ModSystem)Activator.CreateInstance(type);
            if (!mod.ShouldLoad(side)) return;
            mods.Add(mod);
            if (side == EnumAppSide.Server) mod.StartServerSide(Server);
            else mod.StartClientSide(Client);
        }

        /// <summary>The client's mods go first, then the server's.</summary>
        public void Dispose()
        {
            for (int i = mods.Count - 1; i >= 0; i--) mods[i].Dispose();
            mods.Clear();
        }
    }

    public sealed class Player : IServerPlayer
    {
        public readonly GameClient Client;
        public Player(GameClient client) => Client = client;

        /// <summary>One entity for both sides, as the game's sync would keep it.</summary>
        public EntityAgent Entity { get; } = new EntityAgent
        {
            Properties = { EyeHeight = 1.7, CollisionBoxSize = { X = 0.6f, Y = 1.85f } }
        };
    }

    /// <summary>
    /// A channel's message types get their wire ids from the order registered, so both sides must
    /// register the same types in the same order.
    /// </summary>
    public abstract class Channel
    {
        protected readonly List<Type> Types = new List<Type>();
        private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new Dictionary<Type, Action<IServerPlayer, object>>();

        protected void Register(Type type) => Types.Add(type);
        protected void Handle<T>(Action<IServerPlayer, T> handler) => handlers[typeof(T)] = (p, m) => handler(p, (T)m);

        protected void Send<T>(Channel to, IServerPlayer from, T message)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            // Delivery happens inside the sending call, so the receiver's handler has run before
            // SendPacket returns; the game sends over its network and handles the packet later.
            to.Receive(from, Types.IndexOf(typeof(T)), stream.ToArray());
        }

        private void Receive(IServerPlayer from, int id, byte[] data)
        {
            var type = Types[id];
            var message = Serializer.NonGeneric.Deserialize(type, new MemoryStream(data));
            if (handlers.TryGetValue(type, out var handler)) handler(from, message);
        }
    }

    public sealed class ServerChannel : Channel, IServerNetworkChannel
    {
        private readonly string name;
        public ServerChannel(string name) => this.name = name;

        public IServerNetworkChannel RegisterMessageType(Type type) { Register(type); return this; }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { Handle<T>((p, m) => handler(p, m)); return this; }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            foreach (Player p in players) Send(p.Client.Channels[name], p, message);
        }
    }

    public sealed class ClientChannel : Channel, IClientNetworkChannel
    {
        private readonly string name;
        private readonly GameClient client;
        public ClientChannel(string name, GameClient client) { this.name = name; this.client = client; }

        public IClientNetworkChannel RegisterMessageType(Type type) { Register(type); return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handle<T>((_, m) => handler(m)); return this; }
        public void SendPacket<T>(T message) => Send(client.Server.Channels[name], client.World.Player, message);
    }

    public sealed class GameServer : ICoreServerAPI
    {
        public readonly string DataPath;
        public readonly Dictionary<string, ServerChannel> Channels = new Dictionary<string, ServerChannel>();
        public readonly List<string> Warnings = new List<string>();
        public IPlayer[] AllOnlinePlayers { get; private set; } = new IPlayer[0];
        public event PlayerDelegate PlayerNowPlaying;

        public GameServer(string dataPath) => DataPath = dataPath;
        public GameServer Network => this;
        public GameServer Event => this;
        public GameServer World => this;
        public GameServer Logger => this;

        public ServerChannel RegisterChannel(string name) => Channels[name] = new ServerChannel(name);

        public void Warning(string format, params object[] args)
        {
            Warnings.Add(string.Format(format, args));
            Console.WriteLine("[Warning] " + Warnings.Last());
        }

        private string ConfigPath(string filename) => Path.Combine(DataPath, "ModConfig", filename);

        /// <summary>A missing file gives the type's default; bad JSON throws.</summary>
        public T LoadModConfig<T>(string filename) =>
            File.Exists(ConfigPath(filename)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigPath(filename))) : default;

        public void StoreModConfig<T>(T config, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
            File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public void Join(Player player)
        {
            AllOnlinePlayers = AllOnlinePlayers.Append(player).ToArray();
            PlayerNowPlaying?.Invoke(player);
        }
    }

    public sealed class GameClient : ICoreClientAPI
    {
        public readonly GameServer Server;
        public readonly Dictionary<string, ClientChannel> Channels = new Dictionary<string, ClientChannel>();
        public readonly Dictionary<string, GlKeys> HotKeys = new Dictionary<string, GlKeys>();
        private readonly Dictionary<string, ActionConsumable<KeyCombination>> hotKeyHandlers = new Dictionary<string, ActionConsumable<KeyCombination>>();
        private readonly Dictionary<long, (long due, long since, Action<float> callback)> callbacks = new Dictionary<long, (long, long, Action<float>)>();
        private long now, lastCallbackId;

        public Player Player { get; private set; }
        public bool LastActionBlocked { get; private set; }
        public string LastError { get; private set; }
        public event OnEntityAction InWorldAction;

        public GameClient(GameServer server) => Server = server;
        public GameClient Input => this;
        public GameClient Network => this;
        public GameClient Event => this;
        public GameClient World => this;

        public ClientChannel RegisterChannel(string name) => Channels[name] = new ClientChannel(name, this);

        /// <summary>
        /// Only the key is kept: the name, type, mouse and modifier flags are ignored, so Z alone
        /// fires the handler and the player can't rebind it.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool mouseButton = false, bool altPressed = false, bool ctrlPressed = false) =>
            HotKeys[hotkeyCode] = key;

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => hotKeyHandlers[hotkeyCode] = handler;

        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            LastError = text;
            Console.WriteLine($"[In-game error] {errorCode}: {text}");
        }

        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay)
        {
            // Time moves only through Tick, not a clock as in the game, so a callback runs at the
            // first Tick that reaches its due time. Registered at 0 for 700 ms, Tick(100) runs
            // nothing and Tick(1000) runs it at 1100, passing 1.1 seconds since registration.
            callbacks[++lastCallbackId] = (now + millisecondDelay, now, onTimePassed);
            return lastCallbackId;
        }

        public void UnregisterCallback(long listenerId) => callbacks.Remove(listenerId);

        public void Join() => Server.Join(Player = new Player(this));

        public void PressKey(GlKeys key)
        {
            foreach (var code in HotKeys.Where(h => h.Value == key).Select(h => h.Key).ToList())
                if (hotKeyHandlers.TryGetValue(code, out var handler) && handler != null) handler(new KeyCombination { KeyCode = key });
        }

        /// <summary>The control reaches the player only when no handler prevents it.</summary>
        public void Act(EnumEntityAction action, bool on)
        {
            var handling = EnumHandling.PassThrough;
            InWorldAction?.Invoke(action, on, ref handling);
            LastActionBlocked = handling == EnumHandling.PreventSubsequent;
            if (LastActionBlocked || Player == null) return;

            var flag = action == EnumEntityAction.Sprint ? EnumEntityActivity.SprintMode
                : action == EnumEntityAction.Sneak ? EnumEntityActivity.SneakMode : EnumEntityActivity.FloorSitting;
            if (on) Player.Entity.CurrentControls |= flag;
            else Player.Entity.CurrentControls &= ~flag;
        }

        /// <summary>Runs the callbacks that fall due, earliest first.</summary>
        public void Tick(int milliseconds)
        {
            now += milliseconds;
            while (callbacks.Where(c => c.Value.due <= now).OrderBy(c => c.Value.due).FirstOrDefault() is var c && c.Value.callback != null)
            {
                callbacks.Remove(c.Key);
                c.Value.callback((now - c.Value.since) / 1000f);
            }
        }
    }
}
