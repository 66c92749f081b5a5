// A stand-in of the game's modding API, not the game: only the members that the mod calls, in the
// namespaces it uses. The host behind them (GameClient, GameServer, Game in Host.cs) runs both
// sides in one process.
using System;
using System.Collections.Generic;
using Stubs;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }
    /// <summary>
    /// Only two handling values here; the game's EnumHandling also has Handled and PreventDefault.
    /// </summary>
    public enum EnumHandling { PassThrough, PreventSubsequent }
    public enum EnumEntityAction { Sprint, Sneak, FloorSit }
    /// <summary>
    /// The game's EnumEntityActivity has many more flags than these three.
    /// </summary>
    [Flags] public enum EnumEntityActivity { None = 0, SprintMode = 1, SneakMode = 2, FloorSitting = 4 }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide side) => true;
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IPlayer { EntityAgent Entity { get; } }

    public class EntityAgent : Entity
    {
        public EnumEntityActivity CurrentControls;
        public EntityStats Stats = new EntityStats();
    }

    /// <summary>Stat modifiers by category, then by source; Persistent names those a save keeps.</summary>
    public class EntityStats : Dictionary<string, Dictionary<string, float>>
    {
        public readonly HashSet<string> Persistent = new HashSet<string>();

        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!TryGetValue(category, out var mods)) this[category] = mods = new Dictionary<string, float>();
            mods[code] = value;
            if (persistent) Persistent.Add(category + "/" + code); else Persistent.Remove(category + "/" + code);
        }

        public void Remove(string category, string code)
        {
            if (TryGetValue(category, out var mods)) mods.Remove(code);
            Persistent.Remove(category + "/" + code);
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public SyncedTreeAttribute Attributes = new SyncedTreeAttribute();
        public EntityProperties Properties = new EntityProperties();
        public AnimationManager AnimManager = new AnimationManager();
        public EntityPos Pos = new EntityPos();

        /// <summary>
        /// Starts any code, even one the entity's properties don't define; in the game, a code with
        /// no matching entry in the entity's animations doesn't start.
        /// </summary>
        public void StartAnimation(string code) => AnimManager.ActiveAnimationsByAnimCode[code] = new AnimationMetaData { Code = code };
        public void StopAnimation(string code) => AnimManager.StopAnimation(code);
    }

    public class AnimationManager
    {
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode = new Dictionary<string, AnimationMetaData>();
        public bool IsAnimationActive(string code) => ActiveAnimationsByAnimCode.ContainsKey(code);
        public void StopAnimation(string code) => ActiveAnimationsByAnimCode.Remove(code);
    }

    public class AnimationMetaData { public string Code; }
    public class EntityProperties { public double EyeHeight; public Vec2f CollisionBoxSize = new Vec2f(); }
    public class Vec2f { public float X, Y; }
    public class EntityPos { public Vec3d Motion = new Vec3d(); public float Yaw; }
    public class Vec3d { public double X, Y, Z; }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>
    /// A plain dictionary: nothing marks a change or sends it, whereas the game's
    /// SyncedTreeAttribute tracks changes to sync them to clients.
    /// </summary>
    public class SyncedTreeAttribute : Dictionary<string, object>
    {
        private T Get<T>(string key, T defaultValue) => TryGetValue(key, out var v) ? (T)v : defaultValue;
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public void SetInt(string key, int value) => this[key] = value;
        public void SetDouble(string key, double value) => this[key] = value;
        public void SetFloat(string key, float value) => this[key] = value;
        public bool HasAttribute(string key) => ContainsKey(key);
        public void RemoveAttribute(string key) => Remove(key);
    }
}

namespace Vintagestory.API.Client
{
    public enum GlKeys { Z }
    public enum HotkeyType { HelpAndOverlays }
    public class KeyCombination { public GlKeys KeyCode; }
    public delegate bool ActionConsumable<T>(T t);
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
    public delegate void NetworkServerMessageHandler<T>(T packet);

    /// <summary>GameClient implements the input, network, event and world parts itself.</summary>
    public interface ICoreClientAPI
    {
        GameClient Input { get; }
        GameClient Network { get; }
        GameClient Event { get; }
        GameClient World { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel RegisterMessageType(Type type);
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }
}

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerPlayer : IPlayer { }

    /// <summary>GameServer implements the network, event, world and logger parts itself.</summary>
    public interface ICoreServerAPI
    {
        GameServer Network { get; }
        GameServer Event { get; }
        GameServer World { get; }
        GameServer Logger { get; }
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType(Type type);
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }
}
