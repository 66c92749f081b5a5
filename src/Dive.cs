using System;
using Vintagestory.API.Client;

namespace CrawlAndDive
{
    /// <summary>
    /// Client-side dive: a push up and forward, then a crawl once it lands.
    /// </summary>
    internal sealed class Dive
    {
        private const int DurationMs = 700;

        private readonly ICoreClientAPI capi;
        private readonly Animations animations;
        private readonly Crawl crawl;
        private bool active;
        private long endCallbackId;

        public Dive(ICoreClientAPI api, Animations animations, Crawl crawl)
        {
            capi = api;
            this.animations = animations;
            this.crawl = crawl;
        }

        public void Start()
        {
            if (active || crawl.IsActive) return;

            active = true;
            animations.StartDive();

            var e = capi.World?.Player?.Entity;
            if (e != null)
            {
                // Horizontal motion follows the way the player faces.
                e.Pos.Motion.Y += Configs.UpwardImpulse;
                e.Pos.Motion.X = Configs.SlideSpeed * Math.Sin(e.Pos.Yaw);
                e.Pos.Motion.Z = Configs.SlideSpeed * Math.Cos(e.Pos.Yaw);
            }

            endCallbackId = capi.Event.RegisterCallback(_ => End(), DurationMs);
        }

        /// <summary>
        /// The crawl starts before the dive stops, so the reduced sizes hand over without popping
        /// back up.
        /// </summary>
        private void End()
        {
            endCallbackId = 0;
            if (!crawl.IsActive) crawl.Toggle();
            Stop();
        }

        private void Stop()
        {
            active = false;
            animations.StopDive();
        }

        public void Dispose()
        {
            if (endCallbackId != 0) capi.Event.UnregisterCallback(endCallbackId);
            endCallbackId = 0;

            if (active) Stop();
        }
    }
}
