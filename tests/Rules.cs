/*
 * Tests the parsing and storage rules directly, with no game loaded: species lists, the young map,
 * item costs, stone lines, hex tints and the per-world bond store. Parsers report problems through
 * an out string, and as the cases show, a bad cost or young entry voids the whole list rather than
 * leaving part of it.
 */
using System.Linq;
using TameBond;
using Xunit;

public class Rules
{
    [Theory]
    [InlineData(" Boar, Wolf,,Boar ", "Boar|Wolf")]
    [InlineData(null, "")]
    public void SpeciesList_TrimsAndDropsEmptyAndRepeatedNames(string csv, string names)
    {
        Assert.Equal(names, string.Join("|", SpeciesList.Parse(csv).Names));
    }

    [Fact]
    public void SpeciesList_OfMatchesExactly()
    {
        // Matching is case-sensitive and whole-name: 'wolf' and 'Wolf_cub' miss, and null gives
        // null.
        var list = SpeciesList.Parse("Boar,Wolf");
        Assert.Equal("Wolf", list.Of("Wolf"));
        Assert.Null(list.Of("wolf"));
        Assert.Null(list.Of("Wolf_cub"));
        Assert.Null(list.Of(null));
    }

    [Theory]
    [InlineData("Wolf_cub:Wolf, Boar_piggy : Boar,,Wolf_cub:Hen", null, "Hen", "Boar")]
    [InlineData("Wolf_cub:Wolf,Boar_piggy", "bad young entry 'Boar_piggy', expected YoungPrefab:Species", null, null)]
    [InlineData("Wolf_cub:Wolf,:Boar", "bad young entry ':Boar', expected YoungPrefab:Species", null, null)]
    public void YoungMap_KeepsTheLastPairOrNoneOnAnError(string csv, string error, string cub, string piggy)
    {
        var map = YoungMap.Parse(csv, out var err);
        Assert.Equal(error, err);
        Assert.Equal(cub, map.SpeciesOf("Wolf_cub"));
        Assert.Equal(piggy, map.SpeciesOf("Boar_piggy"));
        Assert.Null(map.SpeciesOf(null));
    }

    [Theory]
    [InlineData(" WolfPelt:2 ,,Silver : 1", null, "WolfPelt:2,Silver:1")]
    [InlineData("", null, "")]
    [InlineData("WolfPelt:2,Silver:0", "bad requirement 'Silver:0', expected Item:Amount", "")]
    [InlineData("WolfPelt:x", "bad requirement 'WolfPelt:x', expected Item:Amount", "")]
    [InlineData(":2", "bad requirement ':2', expected Item:Amount", "")]
    [InlineData("WolfPelt", "bad requirement 'WolfPelt', expected Item:Amount", "")]
    public void Requirements_ParseAWholeListOrNothing(string csv, string error, string cost)
    {
        var list = Requirements.Parse(csv, out var err);
        Assert.Equal(error, err);
        Assert.Equal(cost, string.Join(",", list.Select(r => r.Item + ":" + r.Amount)));
    }

    [Theory]
    [InlineData(" darkwood_wolf | #8FC7FF | WolfPelt:2 ", null, "darkwood_wolf", "#8FC7FF", "WolfPelt:2")]
    [InlineData("darkwood_wolf", null, "darkwood_wolf", "", "")]
    [InlineData(" | red | x", null, "", "red", "")]
    [InlineData("darkwood_wolf | #8FC7FF | WolfPelt:2 | Silver:1", "expected model | tint | cost", "darkwood_wolf", "#8FC7FF", "")]
    [InlineData("darkwood_wolf | red | WolfPelt:2", "bad tint 'red', expected #rrggbb", "darkwood_wolf", "red", "")]
    [InlineData("darkwood_wolf | | WolfPelt:0", "bad requirement 'WolfPelt:0', expected Item:Amount", "darkwood_wolf", "", "")]
    public void StoneSpec_ReadsModelTintAndCost(string line, string error, string model, string tint, string cost)
    {
        var spec = StoneSpec.Parse(line, out var err);
        Assert.Equal(error, err);
        Assert.Equal(model, spec.Model);
        Assert.Equal(tint, spec.Tint);
        Assert.Equal(cost, string.Join(",", spec.Cost.Select(r => r.Item + ":" + r.Amount)));
    }

    [Theory]
    [InlineData("#ff8000", true, 1f, 128 / 255f, 0f)]
    [InlineData("#fff", false, 0f, 0f, 0f)]
    [InlineData("ff80000", false, 0f, 0f, 0f)]
    [InlineData("#gg8000", false, 0f, 0f, 0f)]
    [InlineData(null, false, 0f, 0f, 0f)]
    public void TryParseTint_TakesOnlySevenCharacterHex(string hex, bool ok, float r, float g, float b)
    {
        Assert.Equal(ok, StoneSpec.TryParseTint(hex, out var tr, out var tg, out var tb));
        Assert.Equal((r, g, b), (tr, tg, tb));
    }

    [Fact]
    public void BondStore_KeepsBondsPerWorldOnce()
    {
        // Reading drops empties and repeats, Add returns false for a bond already held and stores
        // the list cleaned, bonds stay within their world, and a null dictionary reads as empty.
        var data = new System.Collections.Generic.Dictionary<string, string> { [BondStore.Key("Midgard")] = ",Boar,,Boar" };
        Assert.Equal(new[] { "Boar" }, BondStore.Read(data, "Midgard"));
        Assert.True(BondStore.Add(data, "Midgard", "Wolf"));
        Assert.False(BondStore.Add(data, "Midgard", "Wolf"));
        Assert.Equal("Boar,Wolf", data["melnelin.TameBond.Midgard"]);
        Assert.False(BondStore.Has(data, "Other", "Wolf"));
        Assert.Empty(BondStore.Read(null, "Midgard"));
    }
}
