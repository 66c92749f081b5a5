using Vintagestory.API.Client;

namespace CrawlAndDive
{
    /// <summary>
    /// Client side of the animation packets, shared by Crawl and Dive: plays the code on the local
    /// player and tells the server, which applies it for everyone.
    /// </summary>
    internal sealed class Animations
    {
        private readonly ICoreClientAPI capi;

        public Animations(ICoreClientAPI api)
        {
            capi = api;
        }

        public void StartCrawl()
        {
            Play("Crawl", true);
            Networking.SendCrawlStart();
            Networking.SendPurgeLocomotion();
        }

        public void StopCrawl()
        {
            Play("Crawl", false);
            Networking.SendCrawlStop();
        }

        public void StartDive()
        {
            Play("diving", true);
            Networking.SendDiveStart();
            Networking.SendPurgeLocomotion();
        }

        public void StopDive()
        {
            Play("diving", false);
            Networking.SendDiveStop();
        }

        /// <summary>
        /// With no player entity yet only the packets go out.
        /// </summary>
        private void Play(string code, bool start)
        {
            var e = capi.World?.Player?.Entity;
            if (e == null) return;

            if (start) e.StartAnimation(code);
            else e.StopAnimation(code);
        }
    }
}
