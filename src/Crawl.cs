using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CrawlAndDive
{
    /// <summary>
    /// Client-side crawl state. After crawl ends, swallows one pending sit or sprint action when
    /// Input asks for it.
    /// </summary>
    internal sealed class Crawl
    {
        private readonly ICoreClientAPI capi;
        private readonly Animations animations;
        private bool swallowSit;
        private bool swallowSprint;

        public bool IsActive { get; private set; }

        /// <summary>
        /// Raised after each change with the new state.
        /// </summary>
        public event Action<bool> StateChanged;

        public Crawl(ICoreClientAPI api, Animations animations)
        {
            capi = api;
            this.animations = animations;
            capi.Input.InWorldAction += OnInWorldAction;
        }

        public void Toggle()
        {
            IsActive = !IsActive;

            if (IsActive) animations.StartCrawl();
            else animations.StopCrawl();

            StateChanged?.Invoke(IsActive);
        }

        public void SwallowNextSitOnce() => swallowSit = true;

        public void SwallowNextSprintOnce() => swallowSprint = true;

        private void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handling)
        {
            if (action == EnumEntityAction.FloorSit && swallowSit)
            {
                swallowSit = false;
                handling = EnumHandling.PreventSubsequent;
            }
            else if (action == EnumEntityAction.Sprint && swallowSprint)
            {
                swallowSprint = false;
                handling = EnumHandling.PreventSubsequent;
            }
        }

        public void Dispose()
        {
            capi.Input.InWorldAction -= OnInWorldAction;

            // Ending the crawl tells the server, which restores the player.
            if (IsActive) Toggle();
        }
    }
}
