// Stand-in for the game's creature and player prefabs: plain bodies with the parts the game gives them.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds creature prefabs from the Kinds table in two passes. The first pass gives each kind a
/// body with its Character or Humanoid, its AI, taming, drops, and a ragdoll object used as its
/// death effect, and records the body by name. The second pass adds Procreation and Growup links
/// only after all bodies exist, so a kind can name one that appears later in the table. Foods,
/// drops and the lox saddle are matched by GameObject name among all loaded ItemDrops, and the
/// first one found for each name wins. A missing food is skipped, and a missing drop keeps its name
/// with a null prefab. PlayerPrefab builds a player body with hand bones.
/// </summary>
public static class WorldCreatures
{
    private sealed class Kind
    {
        public string name, token;
        public float hp, radius, height, walk = 1.6f, speed = 4f, run = 7f, scale = 1f, tameTime = 1800f;
        public bool humanoid, animal, aggressive, tameable;
        public string[] foods = new string[0];
        public string[] drops = new string[0];
        public string offspring, grows;
    }

    private static readonly Kind[] Kinds =
    {
        new Kind { name = "Boar", token = "$enemy_boar", hp = 20, radius = 0.5f, height = 1f, humanoid = true, aggressive = true, tameable = true,
                   foods = new[] { "Raspberry", "Blueberries", "Carrot", "Turnip", "Mushroom", "Onion" }, drops = new[] { "RawMeat", "LeatherScraps" }, offspring = "Boar_piggy" },
        new Kind { name = "Boar_piggy", token = "$enemy_boarpiggy", hp = 4, radius = 0.5f, height = 1f, scale = 0.5f, humanoid = true, tameable = true, tameTime = 900f,
                   foods = new[] { "Raspberry", "Blueberries", "Carrot", "Turnip", "Mushroom", "Onion" }, grows = "Boar" },
        new Kind { name = "Wolf", token = "$enemy_wolf", hp = 80, radius = 0.5f, height = 1.2f, run = 9f, humanoid = true, aggressive = true, tameable = true,
                   foods = new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "HareMeat", "ChickenMeat", "FishRaw" },
                   drops = new[] { "WolfPelt", "WolfFang", "WolfMeat" }, offspring = "Wolf_cub" },
        new Kind { name = "Wolf_cub", token = "$enemy_wolfcub", hp = 16, radius = 0.5f, height = 1.2f, scale = 0.5f, humanoid = true, tameable = true, tameTime = 900f,
                   foods = new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "HareMeat", "ChickenMeat", "FishRaw" }, grows = "Wolf" },
        new Kind { name = "Lox", token = "$enemy_lox", hp = 1000, radius = 1.5f, height = 3f, speed = 3f, run = 6f, humanoid = true, tameable = true, tameTime = 3000f,
                   foods = new[] { "Cloudberry", "Barley", "Flax" }, drops = new[] { "LoxMeat", "LoxPelt" }, offspring = "Lox_Calf" },
        new Kind { name = "Lox_Calf", token = "$enemy_loxcalf", hp = 200, radius = 1.5f, height = 3f, scale = 0.5f, humanoid = true, tameable = true, tameTime = 1500f,
                   foods = new[] { "Cloudberry", "Barley", "Flax" }, grows = "Lox" },
        new Kind { name = "Hen", token = "$enemy_hen", hp = 10, radius = 0.25f, height = 0.6f, speed = 2f, run = 4f, tameable = true, tameTime = 600f,
                   foods = new[] { "Barley", "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds" }, drops = new[] { "Feathers", "ChickenMeat" }, offspring = "Chicken" },
        new Kind { name = "Chicken", token = "$enemy_chicken", hp = 2, radius = 0.25f, height = 0.6f, scale = 0.6f, speed = 2f, run = 4f, tameable = true, tameTime = 300f,
                   foods = new[] { "Barley", "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds" }, grows = "Hen" },
        new Kind { name = "Asksvin", token = "$enemy_asksvin", hp = 150, radius = 0.8f, height = 1.8f, run = 9f, humanoid = true, aggressive = true, tameable = true,
                   foods = new[] { "Vineberry", "Fiddleheadfern", "MushroomBlue" }, drops = new[] { "AsksvinHide", "AsksvinMeat" } },
        new Kind { name = "Deer", token = "$enemy_deer", hp = 10, radius = 0.5f, height = 1.5f, run = 9f, animal = true, drops = new[] { "DeerHide", "DeerMeat" } },
        new Kind { name = "Hare", token = "$enemy_hare", hp = 10, radius = 0.3f, height = 0.5f, run = 8f, animal = true, drops = new[] { "HareMeat", "ScaleHide" } },
        new Kind { name = "Neck", token = "$enemy_neck", hp = 10, radius = 0.4f, height = 0.8f, humanoid = true, aggressive = true, drops = new[] { "NeckTail" } },
        new Kind { name = "Bjorn", token = "$enemy_bjorn", hp = 800, radius = 1f, height = 2f, humanoid = true, aggressive = true, drops = new[] { "BjornHide", "BjornMeat" } },
        new Kind { name = "Unbjorn", token = "$enemy_unbjorn", hp = 800, radius = 1f, height = 2f, humanoid = true, aggressive = true, drops = new[] { "BjornHide", "BjornMeat" } },
        new Kind { name = "Seal", token = "$enemy_seal", hp = 150, radius = 0.7f, height = 0.8f, speed = 2f, run = 4f, animal = true, drops = new[] { "SealMeat" } },
    };

    // The creatures, under the (inactive) holder. Item prefabs (foods, the lox saddle) must exist by
    // now: they are looked up among all ItemDrops, so build the items first.
    public static List<GameObject> Prefabs(Transform holder)
    {
        var items = new Dictionary<string, ItemDrop>();
        foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
            if (drop != null && !items.ContainsKey(drop.gameObject.name)) items[drop.gameObject.name] = drop;

        var made = new Dictionary<string, GameObject>();
        var list = new List<GameObject>();
        foreach (Kind k in Kinds)
        {
            GameObject go = Body(holder, k.name, k.radius, k.height);
            go.transform.localScale = Vector3.one * k.scale;
            Character c = k.humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
            c.m_name = k.token;
            c.m_health = k.hp;
            c.m_walkSpeed = k.walk;
            c.m_speed = k.speed;
            c.m_runSpeed = k.run;
            c.m_body = go.GetComponent<Rigidbody>();
            if (k.humanoid) ((Humanoid)c).m_unarmedDamage = Mathf.Max(2f, k.hp / 8f);
            if (k.animal) go.AddComponent<AnimalAI>();
            else
            {
                MonsterAI ai = go.AddComponent<MonsterAI>();
                ai.m_aggressive = k.aggressive;
                foreach (string f in k.foods) if (items.TryGetValue(f, out ItemDrop food)) ai.m_consumeItems.Add(food);
            }
            if (k.tameable)
            {
                Tameable t = go.AddComponent<Tameable>();
                t.m_tamingTime = k.tameTime;
                t.m_fedDuration = 600f;
                t.m_commandable = true;
                if (k.name == "Lox")
                {
                    GameObject seat = new GameObject("saddle");
                    seat.transform.SetParent(go.transform, false);
                    seat.transform.localPosition = new Vector3(0f, k.height * 0.9f, 0f);
                    seat.SetActive(false);
                    t.m_saddle = seat.AddComponent<Sadle>();
                    t.m_saddle.m_maxStamina = 200f;
                    if (items.TryGetValue("SaddleLox", out ItemDrop saddle)) t.m_saddleItem = saddle;
                }
            }
            if (k.drops.Length > 0)
            {
                CharacterDrop drop = go.AddComponent<CharacterDrop>();
                foreach (string d in k.drops)
                    drop.m_drops.Add(new CharacterDrop.Drop { m_prefabName = d, m_prefab = items.TryGetValue(d, out ItemDrop it) ? it.gameObject : null, m_amountMin = 1, m_amountMax = 2 });
            }
            GameObject body = new GameObject(k.name + "_ragdoll");
            body.transform.SetParent(holder, false);
            body.transform.localScale = go.transform.localScale;
            body.AddComponent<ZNetView>();
            body.AddComponent<Ragdoll>();
            c.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
            made[k.name] = go;
            list.Add(go);
            list.Add(body);
        }
        foreach (Kind k in Kinds)
        {
            GameObject go = made[k.name];
            if (k.offspring != null && made.TryGetValue(k.offspring, out GameObject young))
            {
                Procreation p = go.AddComponent<Procreation>();
                p.m_offspring = young;
            }
            if (k.grows != null && made.TryGetValue(k.grows, out GameObject adult))
            {
                Growup g = go.AddComponent<Growup>();
                g.m_grownPrefab = adult;
                g.m_growTime = 300f;
                g.m_inheritTame = true;
            }
        }
        return list;
    }

    public static GameObject PlayerPrefab(Transform holder)
    {
        GameObject go = Body(holder, "Player", 0.4f, 1.8f);
        go.AddComponent<Skills>();
        Player p = go.AddComponent<Player>();
        p.m_name = "Player";
        p.m_health = 100f;
        p.m_walkSpeed = 1.6f;
        p.m_speed = 4f;
        p.m_runSpeed = 7f;
        p.m_body = go.GetComponent<Rigidbody>();
        go.AddComponent<PlayerController>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_leftHand = Bone(go.transform, "LeftHand", new Vector3(-0.35f, 1.1f, 0.2f));
        vis.m_rightHand = Bone(go.transform, "RightHand", new Vector3(0.35f, 1.1f, 0.2f));
        return go;
    }

    // A body: network view, rigidbody and capsule on the character layer, with neck and head bones.
    private static GameObject Body(Transform holder, string name, float radius, float height)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        // Its look: one renderer with a plain white material, tinted by whatever paints it.
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = Mathf.Max(height, radius * 2f);
        capsule.center = new Vector3(0f, capsule.height * 0.5f, 0f);
        capsule.direction = 1;
        Transform neck = Bone(go.transform, "Neck", new Vector3(0f, height * 0.8f, radius * 0.6f));
        Bone(neck, "Head", new Vector3(0f, height * 0.1f, radius * 0.4f));
        return go;
    }

    private static Transform Bone(Transform parent, string name, Vector3 at)
    {
        GameObject bone = new GameObject(name);
        bone.transform.SetParent(parent, false);
        bone.transform.localPosition = at;
        return bone.transform;
    }
}
