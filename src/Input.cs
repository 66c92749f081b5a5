/*
 * Registers the Z hotkey and routes it. When the player's current controls include sprint mode, a
 * press starts a dive; otherwise it toggles crawl. While crawl is active, presses of floor sit,
 * sprint and sneak are blocked with an in-game error, and a flag records that the key is still
 * held until its release arrives. When crawl reports it has ended, any flag still set for sit or
 * sprint is handed to crawl through its SwallowNext…Once calls, and every flag is cleared. Dispose
 * unhooks the handlers and disposes dive before crawl.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CrawlAndDive
{
    internal sealed class Input
    {
        private ICoreClientAPI capi;
        private Animations animations;
        private Crawl crawl;
        private Dive dive;
        /// <summary>
        /// Set only at the end of Init; Dispose unhooks the hotkey and input event only when this
        /// is true.
        /// </summary>
        private bool registered;

        // Prevent crouch/sprint "sticky" handler state after locking crawl.
        private bool suppressSitUntilUp;
        private bool suppressSprintUntilUp;

        // Also swallow Sneak while crawling to stop internal sneak state latching.
        private bool suppressSneakUntilUp;

        public void Init(ICoreClientAPI api)
        {
            capi = api;
            animations = new Animations(api);

            crawl = new Crawl(api, animations);
            // Dive receives the crawl instance, so crawl has to be built first.
            dive = new Dive(api, animations, crawl);

            capi.Input.RegisterHotKey(
                "cad-crawl",
                "Crawl / Dive",
                GlKeys.Z,
                HotkeyType.HelpAndOverlays,
                mouseButton: false,
                altPressed: false,
                ctrlPressed: false
            );

            capi.Input.SetHotKeyHandler("cad-crawl", OnCrawlHotkey);
            capi.Input.InWorldAction += OnInWorldAction;

            // Lets the suppression flags be settled at the moment crawl turns off, instead of
            // waiting for the next input event.
            crawl.StateChanged += OnCrawlStateChanged;

            registered = true;
        }

        private void OnCrawlStateChanged(bool active)
        {
            // Only the transition to inactive is handled. A sit or sprint key still held when
            // crawl ends is passed on to crawl before all three flags are reset.
            if (!active)
            {
                if (suppressSitUntilUp)
                    crawl.SwallowNextSitOnce();

                if (suppressSprintUntilUp)
                    crawl.SwallowNextSprintOnce();

                suppressSitUntilUp = false;
                suppressSprintUntilUp = false;
                suppressSneakUntilUp = false;
            }
        }

        private void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handling)
        {
            // A null crawl, as after Dispose, counts as not crawling.
            var active = crawl?.IsActive ?? false;

            if (active)
            {
                // SIT
                if (action == EnumEntityAction.FloorSit)
                {
                    if (on)
                    {
                        suppressSitUntilUp = true;
                        capi.TriggerIngameError(this, "cad_crawl_sit", "You can't sit while crawling.");
                        // PreventSubsequent keeps later handlers from acting on this press.
                        handling = EnumHandling.PreventSubsequent;
                    }
                    else
                    {
                        // Release clears the flag, so a later crawl end will not swallow a sit
                        // that is no longer held.
                        suppressSitUntilUp = false;
                    }
                    return;
                }

                // SPRINT
                if (action == EnumEntityAction.Sprint)
                {
                    if (on)
                    {
                        suppressSprintUntilUp = true;
                        capi.TriggerIngameError(this, "cad_crawl_sprint", "You can't sprint while crawling.");
                        handling = EnumHandling.PreventSubsequent;
                    }
                    else
                    {
                        suppressSprintUntilUp = false;
                    }
                    return;
                }

                // SNEAK
                if (action == EnumEntityAction.Sneak)
                {
                    if (on)
                    {
                        suppressSneakUntilUp = true;
                        capi.TriggerIngameError(this, "cad_crawl_sneak", "You can't sneak while crawling.");
                        handling = EnumHandling.PreventSubsequent;
                    }
                    else
                    {
                        suppressSneakUntilUp = false;
                    }
                    return;
                }
            }

            // Ensure suppression still clears on key release, even if active just ended.
            if (!on)
            {
                // Releases arrive here only when crawl is not active. For example, sprint is
                // pressed while crawling and sets the flag, crawl then ends, and the later release
                // clears the flag here.
                if (action == EnumEntityAction.FloorSit) suppressSitUntilUp = false;
                if (action == EnumEntityAction.Sprint) suppressSprintUntilUp = false;
                if (action == EnumEntityAction.Sneak) suppressSneakUntilUp = false;
            }
        }

        private bool OnCrawlHotkey(KeyCombination e)
        {
            var player = capi.World?.Player?.Entity as EntityAgent;
            // Bitwise test of the sprint-mode activity flag. A missing world, missing player or
            // non-agent entity counts as not sprinting, so the hotkey falls back to toggling
            // crawl.
            bool sprint = player != null && ((player.CurrentControls & EnumEntityActivity.SprintMode) != 0);

            if (sprint)
            {
                dive.Start();
            }
            else
            {
                crawl.Toggle();
            }

            // Returning true marks the hotkey as handled.
            return true;
        }

        public void Dispose()
        {
            if (registered && capi != null)
            {
                capi.Input.SetHotKeyHandler("cad-crawl", null);
                capi.Input.InWorldAction -= OnInWorldAction;
                suppressSneakUntilUp = false;
            }

            if (crawl != null) crawl.StateChanged -= OnCrawlStateChanged;

            suppressSitUntilUp = false;
            suppressSprintUntilUp = false;

            // Dive holds a reference to crawl, so it is disposed first.
            dive?.Dispose();
            dive = null;

            crawl?.Dispose();
            crawl = null;

            // With the references nulled and registered false, a second Dispose skips the unhook
            // block and the null-conditional disposals.
            animations = null;
            capi = null;
            registered = false;
        }
    }
}
