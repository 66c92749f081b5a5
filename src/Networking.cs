/*
 * Defines four protobuf packets on one channel, registered with the same message types in the same
 * order on client and server. The client's static Send methods push crawl, dive and purge requests
 * through the static client channel. Server handlers then start or stop the named animation on the
 * sender's entity, add or remove a walk-speed modifier for crawl, and shrink or restore eye height
 * and collision box through PlayerDims. In the other direction, the server sends its config to
 * every online player at startup and to each player as they begin playing, and the client applies
 * it through Configs.ApplyFromServer.
 */
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace CrawlAndDive
{
    /// <summary>
    /// ProtoMember numbers identify fields on the wire, so client and server must use the same
    /// number for each field.
    /// </summary>
    [ProtoContract]
    internal struct ConfigSyncPacket
    {
        [ProtoMember(1)] public float CrawlSpeedDelta;
        [ProtoMember(2)] public double UpwardImpulse;
        [ProtoMember(3)] public double SlideSpeed;
    }

    [ProtoContract]
    internal struct CrawlAnimPacket
    {
        [ProtoMember(1)] public bool Start;
    }

    [ProtoContract]
    internal struct DiveAnimPacket
    {
        [ProtoMember(1)] public bool Start;
    }

    [ProtoContract]
    internal struct PurgeLocomotion
    {
        [ProtoMember(1)] public long EntityId;
    }

    internal sealed class Networking
    {
        public const string Channel = "crawlanddive:anim";

        // Speed stat keys
        private const string SpeedStatKey = "walkspeed";
        private const string SpeedSource = "cad_crawl";

        private ICoreClientAPI capi;
        private ICoreServerAPI sapi;
        /// <summary>
        /// The channels are static so the static Send methods and handlers work without a
        /// Networking instance. Each Init call replaces the stored channel.
        /// </summary>
        private static IClientNetworkChannel cch;
        private static IServerNetworkChannel sch;

        public void InitClient(ICoreClientAPI api)
        {
            capi = api;

            cch = api.Network
                .RegisterChannel(Channel)
                .RegisterMessageType(typeof(CrawlAnimPacket))
                .RegisterMessageType(typeof(DiveAnimPacket))
                .RegisterMessageType(typeof(PurgeLocomotion))
                .RegisterMessageType(typeof(ConfigSyncPacket))
                .SetMessageHandler<ConfigSyncPacket>(OnConfigSyncClient);
        }

        public void InitServer(ICoreServerAPI api)
        {
            sapi = api;

            sch = api.Network
                .RegisterChannel(Channel)
                .RegisterMessageType(typeof(CrawlAnimPacket))
                .RegisterMessageType(typeof(DiveAnimPacket))
                .RegisterMessageType(typeof(PurgeLocomotion))
                .RegisterMessageType(typeof(ConfigSyncPacket))
                .SetMessageHandler<CrawlAnimPacket>(OnCrawlAnimServer)
                .SetMessageHandler<DiveAnimPacket>(OnDiveAnimServer)
                .SetMessageHandler<PurgeLocomotion>(OnPurgeLocomotionServer);

            api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
            // Covers players already online when the server side starts; later joiners are handled
            // by OnPlayerNowPlaying.
            SendConfigToAll();
        }

        private static void OnCrawlAnimServer(IServerPlayer fromPlayer, CrawlAnimPacket msg)
        {
            var e = fromPlayer?.Entity;
            if (e == null) return;

            if (msg.Start)
            {
                // Checking IsAnimationActive makes repeated start or stop packets harmless.
                if (!e.AnimManager.IsAnimationActive("Crawl")) e.StartAnimation("Crawl");
            }
            else
            {
                if (e.AnimManager.IsAnimationActive("Crawl")) e.StopAnimation("Crawl");
            }

            if (e is EntityAgent agent)
            {
                // The modifier is keyed by the cad_crawl source, so Remove takes out only this
                // entry from walkspeed, leaving other sources intact.
                if (msg.Start)
                    agent.Stats.Set(SpeedStatKey, SpeedSource, CADServerConfig.CrawlSpeedDelta, persistent: false);
                else
                    agent.Stats.Remove(SpeedStatKey, SpeedSource);
            }

            // Reduced eye height and collision box
            if (msg.Start) PlayerDims.Activate(e, PlayerDims.SourceCrawl);
            else PlayerDims.Deactivate(e, PlayerDims.SourceCrawl);
        }

        private static void OnDiveAnimServer(IServerPlayer fromPlayer, DiveAnimPacket msg)
        {
            var e = fromPlayer?.Entity;
            if (e == null) return;

            if (msg.Start)
            {
                if (!e.AnimManager.IsAnimationActive("diving")) e.StartAnimation("diving");
            }
            else
            {
                if (e.AnimManager.IsAnimationActive("diving")) e.StopAnimation("diving");
            }

            // Reduced eye height and collision box
            if (msg.Start) PlayerDims.Activate(e, PlayerDims.SourceDive);
            else PlayerDims.Deactivate(e, PlayerDims.SourceDive);
        }

        private static void OnPurgeLocomotionServer(IServerPlayer fromPlayer, PurgeLocomotion msg)
        {
            // Acts on the sending player's own entity. A missing player, entity or animation
            // manager ends the call.
            var am = fromPlayer?.Entity?.AnimManager;
            if (am == null) return;

            string[] exactCodes = { "walk", "sprint", "sneakwalk", "sneakidle", "idle" };
            string[] contains = { "walk", "idle", "look", "sprint", "sneak", "fly", "creative" };

            // Keys are copied to a list first, so the loop never enumerates the dictionary while
            // StopAnimation may be changing it.
            var keys = am.ActiveAnimationsByAnimCode.Keys.ToList();
            foreach (var k in keys)
            {
                var lower = k.ToLowerInvariant();
                // A code is stopped if, in lower case, it equals an exact entry or contains any
                // listed fragment. "SneakWalk" matches through "walk", while "Crawl" and "diving"
                // contain no fragment and keep running.
                bool match =
                    exactCodes.Contains(lower) ||
                    contains.Any(t => lower.Contains(t));

                if (match) am.StopAnimation(k);
            }
        }

        private static void OnConfigSyncClient(ConfigSyncPacket pkt)
        {
            Configs.ApplyFromServer(pkt.CrawlSpeedDelta, pkt.UpwardImpulse, pkt.SlideSpeed);
        }

        private void OnPlayerNowPlaying(IServerPlayer player)
        {
            SendConfigTo(player);
        }

        private static void SendConfigTo(IServerPlayer player)
        {
            var pkt = new ConfigSyncPacket
            {
                CrawlSpeedDelta = CADServerConfig.CrawlSpeedDelta,
                UpwardImpulse = CADServerConfig.UpwardImpulse,
                SlideSpeed = CADServerConfig.SlideSpeed
            };

            // sch stays null until InitServer has run, and nothing is sent before then.
            sch?.SendPacket(pkt, player);
        }

        private void SendConfigToAll()
        {
            var pkt = new ConfigSyncPacket
            {
                CrawlSpeedDelta = CADServerConfig.CrawlSpeedDelta,
                UpwardImpulse = CADServerConfig.UpwardImpulse,
                SlideSpeed = CADServerConfig.SlideSpeed
            };

            // With no world or player list, the loop runs over an empty array. Each online player
            // is cast to IServerPlayer for sending.
            foreach (var p in sapi?.World?.AllOnlinePlayers ?? new IPlayer[0])
            {
                sch?.SendPacket(pkt, (IServerPlayer)p);
            }
        }

        /// <summary>
        /// Each of these is a no-op until InitClient has set the client channel.
        /// </summary>
        public static void SendCrawlStart() => cch?.SendPacket(new CrawlAnimPacket { Start = true });
        public static void SendCrawlStop() => cch?.SendPacket(new CrawlAnimPacket { Start = false });
        public static void SendDiveStart() => cch?.SendPacket(new DiveAnimPacket { Start = true });
        public static void SendDiveStop() => cch?.SendPacket(new DiveAnimPacket { Start = false });
        public static void SendPurgeLocomotion() => cch?.SendPacket(new PurgeLocomotion { EntityId = 0 });
    }

    // Dimension overrides tracked by a bitmask in the entity's synced attributes.
    internal static class PlayerDims
    {
        /// <summary>
        /// One bit per source: crawl alone gives mask 1, dive alone gives 2, and both give 3. While
        /// neither is active, the attribute is absent and read as 0.
        /// </summary>
        public const int SourceCrawl = 1 << 0;
        public const int SourceDive = 1 << 1;

        private const string MaskKey = "crawlanddive:dimMask";
        private const string BaseEyeKey = "crawlanddive:baseEye";
        private const string BaseColKey = "crawlanddive:baseCol";

        private const double EyeDelta = 1.0;
        private const float ColDelta = 1.0f;
        private const float MinColHeight = 0.25f;

        /// <summary>
        /// A source already in the mask returns early. Only the first active source captures the
        /// baseline eye height and collision height, so a dive starting during crawl keeps the
        /// unreduced values.
        /// </summary>
        public static void Activate(Entity entity, int source)
        {
            var attrs = entity.Attributes;
            int mask = attrs.GetInt(MaskKey, 0);

            if ((mask & source) != 0) return;

            if (mask == 0)
            {
                attrs.SetDouble(BaseEyeKey, entity.Properties.EyeHeight);
                attrs.SetFloat(BaseColKey, entity.Properties.CollisionBoxSize.Y);
            }

            mask |= source;
            attrs.SetInt(MaskKey, mask);
            ApplyReduced(entity);
        }

        /// <summary>
        /// An inactive source returns early. When the last source clears, the baselines are
        /// restored and all three attributes removed; otherwise the reduced size is reapplied from
        /// the stored baseline.
        /// </summary>
        public static void Deactivate(Entity entity, int source)
        {
            var attrs = entity.Attributes;
            int mask = attrs.GetInt(MaskKey, 0);

            if ((mask & source) == 0) return;

            mask &= ~source;
            attrs.SetInt(MaskKey, mask);

            if (mask == 0)
            {
                Restore(entity);
            }
            else
            {
                ApplyReduced(entity);
            }
        }

        /// <summary>
        /// Works from the stored baseline, never from current values, so reapplying does not
        /// compound. For example, a baseline eye of 1.7 and collision height of 1.85 give 0.7 and
        /// 0.85. A baseline collision of 1.0 gives max(0.25, 0.0) = 0.25, while eye height has no
        /// lower bound.
        /// </summary>
        private static void ApplyReduced(Entity entity)
        {
            var attrs = entity.Attributes;
            double baseEye = attrs.GetDouble(BaseEyeKey, entity.Properties.EyeHeight);
            float baseCol = attrs.GetFloat(BaseColKey, entity.Properties.CollisionBoxSize.Y);

            entity.Properties.EyeHeight = baseEye - EyeDelta;
            entity.Properties.CollisionBoxSize.Y = System.Math.Max(MinColHeight, baseCol - ColDelta);
        }

        private static void Restore(Entity entity)
        {
            var attrs = entity.Attributes;

            // The HasAttribute guards leave the current values untouched if a baseline is absent.
            if (attrs.HasAttribute(BaseEyeKey))
                entity.Properties.EyeHeight = attrs.GetDouble(BaseEyeKey, entity.Properties.EyeHeight);

            if (attrs.HasAttribute(BaseColKey))
                entity.Properties.CollisionBoxSize.Y = attrs.GetFloat(BaseColKey, entity.Properties.CollisionBoxSize.Y);

            // Removing the keys means the next Activate starts from mask 0 and recaptures the
            // baseline from the properties as they are then.
            attrs.RemoveAttribute(BaseEyeKey);
            attrs.RemoveAttribute(BaseColKey);
            attrs.RemoveAttribute(MaskKey);
        }
    }
}
