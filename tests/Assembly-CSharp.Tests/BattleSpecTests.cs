/*
 * Checks that BattleSpec's fluent builder serializes to JSON with a units array. Add records an
 * enemy by id, legend level and position. AddCustom records a named unit with its own stats and
 * sprite list. A spec made with the plain constructor still accepts Add.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

public class BattleSpecTests
{
    [Fact]
    public void AddAndAddCustom_ToJson_GivesTheUnits()
    {
        string json = BattleSpec.New()
            .Add("E_WOLF", 2, 1.5f, -1f)
            .AddCustom("Boss", 900, 40, 12, 7, new List<string> { "boss_0", "boss_1" })
            .ToJson();

        // The cast expects a units array at the JSON root; its entries keep the order of the
        // builder calls, and each kind leaves the other kind's identifying field null.
        var units = (JArray)JObject.Parse(json)["units"];
        Assert.Equal(2, units.Count);
        Assert.Equal("E_WOLF", (string)units[0]["enemyId"]);
        Assert.Equal(2, (int)units[0]["legendLevel"]);
        Assert.Equal(1.5f, (float)units[0]["x"]);
        Assert.Equal(-1f, (float)units[0]["y"]);
        Assert.Null((string)units[0]["name"]);
        Assert.Null((string)units[1]["enemyId"]);
        Assert.Equal("Boss", (string)units[1]["name"]);
        Assert.Equal(900, (int)units[1]["hpMax"]);
        Assert.Equal(40, (int)units[1]["atk"]);
        Assert.Equal(12, (int)units[1]["def"]);
        Assert.Equal(7, (int)units[1]["speed"]);
        Assert.Equal(new[] { "boss_0", "boss_1" }, units[1]["sprites"].ToObject<string[]>());

        // Built without New(): the unit list is made on the first Add.
        var bare = new BattleSpec().Add("E_RAT");
        Assert.Equal("E_RAT", Assert.Single(bare.units).enemyId);
    }
}
