// Plays the loader's and the game's part for the plug-in; N (default 4) is how many copies the player throws.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using MiniMult;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

// Exercises the plug-in on the stub engine: after setting the server flag and creating the
// director, it loads the plug-ins, prints what the one content pack holds and three localized
// tokens, then spawns a player MUL-T with three Syringes and two Hoofs. Each throw uses the pack's
// first skill and then runs two more physics steps, and every master other than the player is then
// reported as a copy. Finally it steps physics until the largest HealthDecay count plus three
// seconds has passed and counts the copies still alive.
int throws = args.Length > 0 ? int.Parse(args[0]) : 4;

NetworkServer.active = true;
// AddComponent sends Awake at once, so DirectorCore.instance is set from this line on.
new GameObject("Director").AddComponent<DirectorCore>();

Chainloader.LoadPlugins(typeof(MiniMultPlugin).Assembly);

// Single throws unless exactly one provider was added through
// ContentManager.collectContentPackProviders.
ContentPack content = ContentManager.LoadContentPacks().Single();
Console.WriteLine("Skill defs: " + string.Join(", ", content.skillDefs.Select(skill => skill.name)));
Console.WriteLine("Item defs: " + string.Join(", ", content.itemDefs.Select(item => item.name)));
Console.WriteLine("Entity states: " + string.Join(", ", content.entityStateTypes.Select(type => type.Name)));

Language.SetCurrentLanguage("en");
foreach (string token in new[] { MiniMultPlugin.NameToken, MiniMultPlugin.DescriptionToken, content.itemDefs[0].nameToken })
{
    Console.WriteLine($"{token}: {Language.currentLanguage.GetLocalizedStringByToken(token)}");
}

CharacterMaster player = GameData.SpawnToolbot(TeamIndex.Player, new Vector3(0f, 1f, 0f));
player.inventory.GiveItem(RoR2Content.Items.Syringe, 3);
player.inventory.GiveItem(RoR2Content.Items.Hoof, 2);
CharacterBody body = player.GetBody();
Console.WriteLine($"Player: {Items(player)}; damage {body.damage:0.##}");

for (int i = 0; i < throws; i++)
{
    GameData.UseSkill(body, content.skillDefs[0], new Vector3(0f, 1f, 2f));
    Physics.Simulate();
    Physics.Simulate();
}

CharacterMaster[] copies = UnityEngine.Object.FindObjectsOfType<CharacterMaster>().Where(master => master != player).ToArray();
foreach (CharacterMaster copy in copies)
{
    CharacterBody copyBody = copy.GetBody();
    Console.WriteLine($"Copy on team {copy.teamIndex}: {Items(copy)}; damage {copyBody.damage:0.##} (owner {body.damage:0.##}); "
        + $"scale {copyBody.modelLocator.desiredModelScale:0.##}; position {copyBody.characterMotor.Motor.TransientPosition}, velocity {copyBody.characterMotor.velocity}");
}

// Each copy drains over as many seconds as it has HealthDecay stacks; the server kills it two seconds later.
int lifetime = copies.Select(copy => copy.inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay)).DefaultIfEmpty(0).Max();
// The bound is a float. With a lifetime of 5 the loop runs 8 / 0.02, about 400 steps, and with no
// copies the lifetime is 0 and it runs about 150.
for (int step = 0; step < (lifetime + 3) / Time.fixedDeltaTime; step++)
{
    Physics.Simulate();
}
// Destroy takes masters off the live list at once, so only copies not yet destroyed are counted.
Console.WriteLine($"Copies left after {lifetime + 3} s: {UnityEngine.Object.FindObjectsOfType<CharacterMaster>().Count(master => master != player)}");

static string Items(CharacterMaster master)
{
    return "items " + string.Join(", ", master.inventory.itemStacks.Select(stack => $"{stack.Key.name} x{stack.Value}"));
}
