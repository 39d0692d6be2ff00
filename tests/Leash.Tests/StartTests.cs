/*
 * Starts the game once and checks the boot: settings are written under their sections, Harmony
 * patches are owned by the plugin, and each item prefab is registered with an icon and a recipe
 * that has resources.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Leash.Tests;

public class StartTests
{
    [Fact]
    public void BootBindsSettingsPatchesAndRegistersItems()
    {
        World.Start();
        // [^\[]* keeps the match inside one section, so the key must come before the next section
        // header.
        Assert.Matches(new Regex(@"\[Rope\][^\[]*MaxLength = 12", RegexOptions.Singleline), World.Settings);
        Assert.Matches(new Regex(@"\[Keys\][^\[]*LeashKey = L\b", RegexOptions.Singleline), World.Settings);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        var db = ObjectDB.instance;
        foreach (var name in new[] { "WelvotraLeash", "WelvotraLeashStrap", "WelvotraLeashChain", "WelvotraLasso", "WelvotraBaitSweet", "WelvotraBaitMeat", "WelvotraBaitGrain" })
        {
            var item = db.GetItemPrefab(name);
            Assert.NotNull(item);
            Assert.NotNull(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            Assert.Contains(db.m_recipes, r => r.m_item != null && r.m_item.gameObject == item && r.m_resources.Length > 0);
        }
    }
}
