namespace CrawlAndDive
{
    /// <summary>
    /// The client's copy of the server's settings, which hold the defaults until the server's
    /// packet arrives. The defaults stand here for both sides.
    /// </summary>
    internal static class Configs
    {
        // Crawl at 30% of walking speed, a small hop, a slide about sprint speed.
        public const float DefaultCrawlSpeedDelta = -0.7f;
        public const double DefaultUpwardImpulse = 0.1;
        public const double DefaultSlideSpeed = 0.3;

        public static float CrawlSpeedDelta = DefaultCrawlSpeedDelta;
        public static double UpwardImpulse = DefaultUpwardImpulse;
        public static double SlideSpeed = DefaultSlideSpeed;

        public static void ApplyFromServer(float crawlSpeedDelta, double upwardImpulse, double slideSpeed)
        {
            CrawlSpeedDelta = crawlSpeedDelta;
            UpwardImpulse = upwardImpulse;
            SlideSpeed = slideSpeed;
        }
    }
}
