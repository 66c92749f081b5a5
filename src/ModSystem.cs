/*
 * Runs on both sides. The client builds networking before input. The server loads its config
 * before networking, because InitServer immediately sends the config values to players already
 * online. Dispose releases input, while networking is only dereferenced.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CrawlAndDive
{
    internal sealed class ModSystem : Vintagestory.API.Common.ModSystem
    {
        private Input input;
        private Networking net;

        public override bool ShouldLoad(EnumAppSide side) => true;

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);

            net = new Networking();
            net.InitClient(api);

            input = new Input();
            input.Init(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);

            CADServerConfig.LoadOrCreate(api);

            net = new Networking();
            net.InitServer(api);
        }

        public override void Dispose()
        {
            input?.Dispose();
            input = null;

            net = null;

            base.Dispose();
        }
    }
}
