/*
 * Drives the example host through typed console commands, one host process and fresh folder per
 * test, and checks what it printed and the config it left behind. No bond, stone or setting
 * carries from one test to the next, so each test's state is only what its own command string
 * builds. InOrder checks pin down the order of events. Contains and DoesNotContain cover lines
 * whose position does not matter.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Example;

/// <summary>One test a job through the example host, then the rules each job rests on.</summary>
public class Jobs
{
    [Fact]
    public void Load_BindsEverySettingAndKeepsTheFilesValuesClamped()
    {
        // No commands are sent, so loading alone must rewrite the file. Radius = 80 comes back as
        // 50, the top of its 1 to 50 range, while SpawnDistance = 200 is kept as written and
        // settings the file lacked, such as the Wolf stone line, are filled with defaults.
        var (output, config) = Run("", "[Unlock]\nRadius = 80\n[Vegvisir]\nSpawnDistance = 200\n");
        Assert.Contains("[Info:TameBond] bond gate on TeleportCreatures.EffectiveCreaturePolicy.IsAllowed", output);
        Assert.Contains("[Info:TameBond] TameBond 0.1.1 with TeleportCreatures 1.4.2", output);
        // One default marker per bound setting, so adding or removing a setting changes this count
        // of 19.
        Assert.Equal(19, Regex.Matches(config, "# Default value: ").Count);
        Assert.Contains("## Metres around the stone within which a tame counts for the bond.\n# Setting type: Single\n" +
            "# Default value: 10\n# Acceptable value range: From 1 to 50\nRadius = 50\n", config);
        Assert.Contains("SpawnDistance = 200\n", config);
        Assert.Contains("Wolf = darkwood_wolf | #8FC7FF | WolfPelt:20,Silver:5,TrophyWolf:3\n", config);
    }

    [Fact]
    public void LiveSettings_ApplyWhenTheFileIsWrittenAndABadYoungMapIsIgnored()
    {
        // Settings change live through set commands. The Young entry without a colon is reported
        // and dropped, and the cub still stays at the portal even with unlisted species set to
        // Free.
        var (output, _) = Run("set Stones Enabled true\nset Species Young Wolf_cub\nset Species UnlistedSpecies Free\n" +
            "spawn Wolf_cub 3 0\nportal\n");
        InOrder(output, "[Info:TameBond] bond stones enabled",
            "[Error:TameBond] Species.Young ignored: bad young entry 'Wolf_cub', expected YoungPrefab:Species",
            "Wolf cub at (3, 0, 0) stays");
    }

    [Fact]
    public void Stones_AreBuiltNearTheBedAndBondTheirSpecies()
    {
        // Before stones are enabled the hammer lists only the workbench; afterwards it lists all
        // five stones. Building is refused with no bed and again 80 away from it. The first use
        // finds no tame, the second bonds one Wolf and kills it, and the third reports the bond
        // already made. The last set changes the Wolf cost, and the next hammer listing shows the
        // new cost.
        var (output, _) = Run("hammer\nset Stones Enabled true\nhammer\nbuild TameBond_Wolf\nbed 0 0\ngoto 80 0\n" +
            "build TameBond_Wolf\ngoto 5 0\nbuild TameBond_Wolf\nhover\nuse\nspawn Wolf 8 0\nspawn Wolf 12 0\n" +
            "spawn Boar 6 0\nuse\nuse\nhover\nset Stones Wolf darkwood_wolf | #8FC7FF | WolfPelt:2,Silver:1\nhammer\n");
        InOrder(output, "> hammer\npiece_workbench: Workbench, Wood:10\n> set",
            "> hammer\npiece_workbench: Workbench, Wood:10\n" +
            "TameBond_Boar: Boar bond stone, DeerHide:20,Bronze:5,TrophyBoar:3 at piece_workbench\n" +
            "TameBond_Wolf: Wolf bond stone, WolfPelt:20,Silver:5,TrophyWolf:3 at piece_workbench\n" +
            "TameBond_Lox: Lox bond stone, LoxPelt:20,BlackMetal:5,TrophyLox:3 at piece_workbench\n" +
            "TameBond_Asksvin: Asksvin bond stone, ScaleHide:20,FlametalNew:5,TrophyAsksvin:3 at piece_workbench\n" +
            "TameBond_Moose: Moose bond stone, MooseHide:20,Gold:5,TrophyMoose:3 at piece_workbench\n",
            "[Center] A bond stone stands near your bed; claim one first\nnot placed",
            "[Center] Too far from your bed for a bond stone\nnot placed",
            "placed TameBond_Wolf",
            "> hover\nWolf bond stone\n[E] Bond tames in range\nBonding takes the animal's life\n> use\n",
            "[Center] No tame of a bondable kind is near the stone",
            "Wolf at (8, 0, 0) dies\n[Center] Bonded with Wolf; the animal is given to the stone",
            "[Center] Already bonded with Wolf",
            "Bonding takes the animal's life\nBonded here: Wolf\n",
            "TameBond_Wolf: Wolf bond stone, WolfPelt:2,Silver:1 at piece_workbench");
        // A Wolf stone ignores the Boar, and only one Wolf dies for the bond, so the one at 12
        // survives both uses.
        Assert.DoesNotContain("Boar at", output);
        Assert.DoesNotContain("Wolf at (12, 0, 0) dies", output);
    }

    [Fact]
    public void Stones_FromABadLineOrAnUnknownModelAreNotRegistered()
    {
        // A bad tint or cost drops the whole line as ignored, while an unknown model is reported
        // as not registered. The workbench line is followed directly by Asksvin, so Boar, Wolf and
        // Lox are all missing from the hammer.
        var (output, _) = Run("hammer\n", "[Stones]\nEnabled = true\nBoar = piece_beehive | red | DeerHide:1\n" +
            "Wolf = darkwood_wolf | #8FC7FF | WolfPelt:x\nLox = no_such_model | #E0B050 | LoxPelt:1\n");
        Assert.Contains("[Error:TameBond] Stones.Boar ignored: bad tint 'red', expected #rrggbb", output);
        Assert.Contains("[Error:TameBond] Stones.Wolf ignored: bad requirement 'WolfPelt:x', expected Item:Amount", output);
        Assert.Contains("[Error:TameBond] Stones.Lox: no vanilla prefab no_such_model, stone not registered", output);
        InOrder(output, "> hammer\npiece_workbench: Workbench, Wood:10\nTameBond_Asksvin: ", "\nTameBond_Moose: ");
        Assert.DoesNotContain("TameBond_Wolf:", output);
    }

    [Fact]
    public void Stones_PlacementIsRefusedOnlyByItsRules()
    {
        // When stones are disabled only they are refused; the workbench still goes down. At 50
        // from the bed a stone is placed. After BedDistance is set to 0, a stone is placed at 300
        // as well.
        var (output, _) = Run("build TameBond_Wolf\nbuild piece_workbench\nset Stones Enabled true\nbed 0 0\ngoto 50 0\n" +
            "build TameBond_Wolf\nset Stones BedDistance 0\nbed\ngoto 300 0\nbuild TameBond_Wolf\n");
        InOrder(output, "[Center] Bond stones are not in use on this server\nnot placed", "placed piece_workbench",
            "placed TameBond_Wolf", "> goto 300 0\n> build TameBond_Wolf\nplaced TameBond_Wolf");
    }

    [Fact]
    public void Stones_BondWithinTheRadiusSpareWhenToldAndKeepACostWithAnUnknownItemOut()
    {
        // The default Radius is 10, so the Wolf at 16, 11 metres from x = 5, is out of reach, and
        // the one at 14, 9 metres away, is bonded. With Sacrifice off the bond message has no
        // sacrifice clause and nothing dies. A cost naming an unknown item is rejected, so the
        // hammer keeps the default cost.
        var (output, _) = Run("set Stones Enabled true\nset Stones BedDistance 0\ngoto 5 0\nbuild TameBond_Wolf\n" +
            "spawn Wolf 16 0\nuse\nset Stones Sacrifice false\nspawn Wolf 14 0\nuse\nhover\n" +
            "set Stones Wolf darkwood_wolf | #8FC7FF | Nothing:1\nhammer\nset Stones Enabled false\nuse\n");
        InOrder(output, "[Center] No tame of a bondable kind is near the stone",
            "[Center] Bonded with Wolf\n", "> hover\nWolf bond stone\n[E] Bond tames in range\nBonded here: Wolf\n> set",
            "[Error:TameBond] Stones.Wolf ignored: no item Nothing",
            "TameBond_Wolf: Wolf bond stone, WolfPelt:20,Silver:5,TrophyWolf:3",
            "[Center] Bond stones are not in use on this server");
        Assert.DoesNotContain("dies", output);
    }

    [Fact]
    public void Vegvisir_AtTheStartTempleBondsEveryListedKindInRange()
    {
        // Plain use reads the runes, and use alt bonds. One animal per kind dies, so the Boar at 6
        // survives, and the piglet is never bonded. Bonds are kept per world, so in Other the
        // bonded list disappears. Far from the start temple, bonding is refused.
        var (output, _) = Run("hover\nuse\nspawn Boar 3 0\nspawn Boar 6 0\nspawn Lox 4 0\nspawn Boar_piggy 2 0\n" +
            "use alt\nuse alt\nhover\nworld Other\nhover\ngoto 1000 1000\nuse alt\n");
        InOrder(output, "> hover\nVegvisir\n[E] Read the runes\n[Shift + E] Bond tames in range\nBonding takes the animal's life\n> use",
            "[Center] The runes mark Eikthyrnir on your map",
            "Boar at (3, 0, 0) dies\nLox at (4, 0, 0) dies\n[Center] Bonded with Boar, Lox; the animal is given to the stone",
            "[Center] Already bonded with Boar",
            "Bonding takes the animal's life\nBonded here: Boar, Lox\n> world Other",
            "Bonding takes the animal's life\n> goto",
            "[Center] Only the stone at the start temple binds tames");
        Assert.DoesNotContain("Boar at (6, 0, 0) dies", output);
        Assert.DoesNotContain("Piggy at", output);
    }

    [Fact]
    public void Vegvisir_SkipsTheDeadAndTheFarAndFollowsItsSettings()
    {
        // With no world loaded, bonding stops at once. In Other the Boar that died in Midgard is
        // skipped and the one at 12 is out of reach. Disabling the Vegvisir leaves only the runes,
        // and SpawnOnly false lets it bond 1000 away.
        var (output, _) = Run("spawn Boar 3 0\nspawn Boar 12 0\nworld\nuse alt\nworld Midgard\nuse alt\nworld Other\nuse alt\n" +
            "set Vegvisir Sacrifice false\nspawn Boar 5 0\nuse alt\nset Vegvisir Enabled false\nuse alt\nhover\n" +
            "set Vegvisir Enabled true\ngoto 1000 1000\nspawn Lox 1001 1000\nset Vegvisir SpawnOnly false\nuse alt\n");
        InOrder(output, "[Center] Not in a world\n> world Midgard",
            "Boar at (3, 0, 0) dies\n[Center] Bonded with Boar;",
            "> world Other\n> use alt\n[Center] No tame of a bondable kind is near the stone",
            "[Center] Bonded with Boar\n",
            "> use alt\n[Center] The runes mark Eikthyrnir on your map\n> hover\nVegvisir\n[E] Read the runes\n> set",
            "[Center] Bonded with Lox\n");
        Assert.Single(Regex.Matches(output, "dies"));
    }

    [Fact]
    public void PortalGate_LetsTamesFollowOnlyByTheirBonds()
    {
        // Portal results for the three tames are checked under growing settings. With no bonds all
        // stay. After Wolf and Boar are bonded, the Wolf follows. Then the cub follows with
        // YoungTravel, and the Hen follows once unlisted species are Free. In Other only the Hen
        // follows. Listing Hen makes it need a bond too, so all stay.
        var (output, _) = Run("spawn Wolf 3 0\nspawn Wolf_cub 4 0\nspawn Hen 5 0\nspawn Boar 6 0 wild\nportal\n" +
            "spawn Wolf 2 0\nspawn Boar 1 0\nuse alt\nportal\nset Species YoungTravel true\nportal\n" +
            "set Species UnlistedSpecies Free\nportal\nworld Other\nportal\nset Species List Wolf,Hen\nportal\n");
        // The wild Boar at 6 is expected to stay in every block.
        string Portal(string wolf, string cub, string hen) =>
            $"> portal\n[Info:TeleportCreatures] Wolf at (3, 0, 0) {wolf}\n[Info:TeleportCreatures] Wolf cub at (4, 0, 0) {cub}\n" +
            $"[Info:TeleportCreatures] Hen at (5, 0, 0) {hen}\n[Info:TeleportCreatures] Boar at (6, 0, 0) stays\n";
        InOrder(output, Portal("stays", "stays", "stays"), "Bonded with Wolf, Boar",
            Portal("follows", "stays", "stays"), Portal("follows", "follows", "stays"), Portal("follows", "follows", "follows"),
            Portal("stays", "stays", "follows"), Portal("stays", "stays", "stays"));
        Assert.DoesNotContain("Wolf at (2, 0, 0) follows", output);
    }

    [Fact]
    public void PortalGate_WithoutTeleportCreaturesIsNotInstalledAndBondsAreStillRecorded()
    {
        // The host is started without TeleportCreatures, yet bonding at the Vegvisir still records
        // the Wolf.
        var (output, _) = Run("spawn Wolf 2 0\nuse alt\nhover\n", null, "--without-teleportcreatures");
        Assert.Contains("[Warning:TameBond] TeleportCreatures not loaded: bond gate not installed", output);
        Assert.Contains("[Warning:TameBond] TameBond 0.1.1: TeleportCreatures is not loaded, so nothing transports tames; " +
            "bonds are still recorded", output);
        Assert.Contains("Bonded here: Wolf\n", output);
    }
}
