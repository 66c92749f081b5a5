/*
 * Drives the mod end to end on the in-process host. Start writes optional config JSON into a fresh
 * temp folder, loads the mod's assembly on both sides and joins one player; each test then presses
 * keys, sends actions or ticks time and checks that player's entity, which Player shares between
 * both sides. AssertStanding defines the restored state: no animations, no cad_crawl walk speed
 * modifier, eye height 1.7, collision height 1.85 and no attributes. xUnit makes a new instance
 * per test, so each test gets its own folder, which Dispose deletes.
 */
using System;
using System.IO;
using CrawlAndDive;
using Stubs;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Xunit;

// The mod keeps its channel and settings in statics, as one game process would: the tests run one
// at a time in this one class.
public class JobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "cad-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private Game Start(string configJson = null)
    {
        // Without JSON no file exists, so the server writes the defaults out itself.
        if (configJson != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            File.WriteAllText(Path.Combine(dir, "ModConfig", CADServerConfig.FileName), configJson);
        }

        var game = new Game(dir, typeof(Configs).Assembly);
        game.Client.Join();
        return game;
    }

    private static EntityAgent Seen(Game game) => game.Server.AllOnlinePlayers[0].Entity;

    private static void AssertStanding(EntityAgent e)
    {
        Assert.Empty(e.AnimManager.ActiveAnimationsByAnimCode);
        // Passes when the walkspeed category is absent or lacks the crawl's source.
        Assert.False(e.Stats.TryGetValue("walkspeed", out var mods) && mods.ContainsKey("cad_crawl"));
        Assert.Equal(1.7, e.Properties.EyeHeight, 6);
        Assert.Equal(1.85f, e.Properties.CollisionBoxSize.Y, 6);
        Assert.Empty(e.Attributes);
    }

    [Fact]
    public void LoadsOnBothSides()
    {
        var game = Start();

        Assert.Equal(GlKeys.Z, game.Client.HotKeys["cad-crawl"]);
        Assert.Contains(Networking.Channel, game.Client.Channels.Keys);
        Assert.Contains(Networking.Channel, game.Server.Channels.Keys);
    }

    [Fact]
    public void ServerConfigReachesClient()
    {
        // Each value differs from its default (-0.7, 0.1, 0.3), so the asserts pass only if the
        // file's numbers crossed to the client.
        Start("{ \"CrawlSpeedDelta\": -0.5, \"UpwardImpulse\": 0.25, \"SlideSpeed\": 0.75 }");

        Assert.Equal(-0.5f, Configs.CrawlSpeedDelta);
        Assert.Equal(0.25, Configs.UpwardImpulse);
        Assert.Equal(0.75, Configs.SlideSpeed);
    }

    [Fact]
    public void MissingConfigIsWrittenAndUnreadableOneIsLeft()
    {
        var game = Start();
        var written = File.ReadAllText(Path.Combine(game.Server.DataPath, "ModConfig", CADServerConfig.FileName));
        Assert.Contains("\"SlideSpeed\": 0.3", written);
        Assert.Empty(game.Server.Warnings);

        // Set away from the default first, so the fallback on the bad file shows as 0.3 again.
        // This second game reuses the folder, and its file is overwritten with the bad JSON.
        CADServerConfig.SlideSpeed = 9;
        game = Start("{ not json");
        // The new game has its own server and warning list, so one warning means the one read
        // failure.
        Assert.Single(game.Server.Warnings);
        Assert.Equal(Configs.DefaultSlideSpeed, Configs.SlideSpeed);
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(game.Server.DataPath, "ModConfig", CADServerConfig.FileName)));
    }

    [Fact]
    public void HotkeyTogglesCrawl()
    {
        var game = Start();
        var e = Seen(game);
        // These animations are already running; after the press only Crawl is left.
        e.StartAnimation("walk");
        e.StartAnimation("idle");

        game.Client.PressKey(GlKeys.Z);
        Assert.Equal(new[] { "Crawl" }, e.AnimManager.ActiveAnimationsByAnimCode.Keys);
        Assert.Equal(Configs.DefaultCrawlSpeedDelta, e.Stats["walkspeed"]["cad_crawl"]);
        // Eye height drops from 1.7 to 0.7 and collision height from 1.85 to 0.85.
        Assert.Equal(0.7, e.Properties.EyeHeight, 6);
        Assert.Equal(0.85f, e.Properties.CollisionBoxSize.Y, 6);
        // A player who leaves while crawling must not come back slowed.
        Assert.Empty(e.Stats.Persistent);

        game.Client.PressKey(GlKeys.Z);
        AssertStanding(e);
    }

    [Fact]
    public void CrawlBlocksPressesAndSwallowsOnceAfter()
    {
        var game = Start();
        game.Client.PressKey(GlKeys.Z);

        // While crawling, each press is refused with its own message, and the release goes
        // through.
        foreach (var (action, word) in new[] { (EnumEntityAction.FloorSit, "sit"), (EnumEntityAction.Sprint, "sprint"), (EnumEntityAction.Sneak, "sneak") })
        {
            game.Client.Act(action, true);
            Assert.True(game.Client.LastActionBlocked);
            Assert.Equal($"You can't {word} while crawling.", game.Client.LastError);
            game.Client.Act(action, false);
            Assert.False(game.Client.LastActionBlocked);
        }
        Assert.Equal(EnumEntityActivity.None, Seen(game).CurrentControls);

        // Sit and sprint held as crawl ends: each one's next action is swallowed, once.
        game.Client.Act(EnumEntityAction.FloorSit, true);
        game.Client.Act(EnumEntityAction.Sprint, true);
        game.Client.PressKey(GlKeys.Z);
        // For each action, the release is the swallowed one and the press after it passes.
        foreach (var action in new[] { EnumEntityAction.FloorSit, EnumEntityAction.Sprint })
        {
            game.Client.Act(action, false);
            Assert.True(game.Client.LastActionBlocked);
            game.Client.Act(action, true);
            Assert.False(game.Client.LastActionBlocked);
        }
        // Only these final presses set flags; the earlier ones were blocked during the crawl.
        Assert.Equal(EnumEntityActivity.FloorSitting | EnumEntityActivity.SprintMode, Seen(game).CurrentControls);
    }

    [Fact]
    public void PlayerDimsKeepReductionUntilBothSourcesEnd()
    {
        var e = new Entity { Properties = { EyeHeight = 1.7, CollisionBoxSize = { Y = 1.1f } } };

        PlayerDims.Activate(e, PlayerDims.SourceDive);
        PlayerDims.Activate(e, PlayerDims.SourceCrawl);
        // A repeat by the same source counts once, since one Deactivate below restores everything.
        PlayerDims.Activate(e, PlayerDims.SourceCrawl);
        PlayerDims.Deactivate(e, PlayerDims.SourceDive);
        Assert.Equal(0.7, e.Properties.EyeHeight, 6);
        // From a starting height of 1.1 the reduced height is 0.25, not 1.0 less.
        Assert.Equal(0.25f, e.Properties.CollisionBoxSize.Y);

        PlayerDims.Deactivate(e, PlayerDims.SourceCrawl);
        Assert.Equal(1.7, e.Properties.EyeHeight, 6);
        Assert.Equal(1.1f, e.Properties.CollisionBoxSize.Y);
        Assert.Empty(e.Attributes);
    }

    [Fact]
    public void UnloadWhileCrawlingRestoresAndLetsGo()
    {
        // Crawl ends with sit held, which leaves a swallow pending, and starts again.
        var game = Start();
        game.Client.PressKey(GlKeys.Z);
        game.Client.Act(EnumEntityAction.FloorSit, true);
        game.Client.PressKey(GlKeys.Z);
        game.Client.PressKey(GlKeys.Z);

        game.Dispose();
        AssertStanding(Seen(game));

        // After unload the hotkey starts nothing and the pending swallow is gone, so the release
        // passes.
        game.Client.PressKey(GlKeys.Z);
        game.Client.Act(EnumEntityAction.FloorSit, false);
        Assert.False(game.Client.LastActionBlocked);
        Assert.Empty(Seen(game).AnimManager.ActiveAnimationsByAnimCode);
    }

    [Fact]
    public void SprintHotkeyDivesThenCrawls()
    {
        var game = Start("{ \"UpwardImpulse\": 0.25, \"SlideSpeed\": 0.5 }");
        var e = Seen(game);
        // Facing π/2 gives sin 1 and cos 0: X = 0.5·1 = 0.5, Z = 0.5·0 = 0, and Y = 0 + 0.25.
        e.Pos.Yaw = (float)(Math.PI / 2);
        game.Client.Act(EnumEntityAction.Sprint, true);

        // With sprint held the press starts a dive; the second press doesn't push again, so Y
        // stays 0.25.
        game.Client.PressKey(GlKeys.Z);
        game.Client.PressKey(GlKeys.Z);
        Assert.Equal(new[] { "diving" }, e.AnimManager.ActiveAnimationsByAnimCode.Keys);
        Assert.Equal(0.7, e.Properties.EyeHeight, 6);
        Assert.Equal(0.25, e.Pos.Motion.Y, 6);
        Assert.Equal(0.5, e.Pos.Motion.X, 6);
        Assert.Equal(0, e.Pos.Motion.Z, 6);

        // The dive ends 700 ms after it starts: at 100 ms it is still on, and by 1100 ms the crawl
        // has taken over with the same reduced sizes.
        game.Client.Tick(100);
        Assert.Equal(new[] { "diving" }, e.AnimManager.ActiveAnimationsByAnimCode.Keys);
        game.Client.Tick(1000);
        Assert.Equal(new[] { "Crawl" }, e.AnimManager.ActiveAnimationsByAnimCode.Keys);
        Assert.Equal(0.7, e.Properties.EyeHeight, 6);
        Assert.Equal(0.85f, e.Properties.CollisionBoxSize.Y, 6);
    }

    [Fact]
    public void UnloadDuringDiveRestoresAndCancelsTheEnd()
    {
        var game = Start();
        game.Client.Act(EnumEntityAction.Sprint, true);
        game.Client.PressKey(GlKeys.Z);

        game.Dispose();
        // The dive's end callback was unregistered on unload, so this tick can't start a crawl.
        game.Client.Tick(1000);
        AssertStanding(Seen(game));
    }
}
