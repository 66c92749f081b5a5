using System;
using Vintagestory.API.Server;

namespace CrawlAndDive
{
    /// <summary>
    /// The server's settings, read from the mod's config file; Networking sends them to clients.
    /// </summary>
    internal static class CADServerConfig
    {
        public const string FileName = "crawlanddive.json";

        public static float CrawlSpeedDelta = Configs.DefaultCrawlSpeedDelta;
        public static double UpwardImpulse = Configs.DefaultUpwardImpulse;
        public static double SlideSpeed = Configs.DefaultSlideSpeed;

        /// <summary>
        /// The file's keys; a new one holds the defaults.
        /// </summary>
        public sealed class Values
        {
            public float CrawlSpeedDelta = Configs.DefaultCrawlSpeedDelta;
            public double UpwardImpulse = Configs.DefaultUpwardImpulse;
            public double SlideSpeed = Configs.DefaultSlideSpeed;
        }

        /// <summary>
        /// A missing file gets the defaults written out for the server owner to edit; a file that
        /// can't be read is left as it is and the defaults are used.
        /// </summary>
        public static void LoadOrCreate(ICoreServerAPI api)
        {
            Values values;
            try
            {
                values = api.LoadModConfig<Values>(FileName);
                if (values == null) api.StoreModConfig(values = new Values(), FileName);
            }
            catch (Exception e)
            {
                api.Logger.Warning("Crawl and Dive: can't read {0}, using the defaults: {1}", FileName, e.Message);
                values = new Values();
            }

            CrawlSpeedDelta = values.CrawlSpeedDelta;
            UpwardImpulse = values.UpwardImpulse;
            SlideSpeed = values.SlideSpeed;
        }
    }
}
