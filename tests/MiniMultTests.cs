/*
 * Tests for a plug-in that adds a Mini MUL-T variant to the Toolbot secondary skill family, run
 * one at a time because they share static state. The static constructor loads the plug-in once, as
 * the game does, and keeps the language and console log from that load. The instance constructor
 * runs before each test: it restores the config values the tests change and kills every master
 * still alive. Helpers spawn one Toolbot player, use the skill, step physics and collect the
 * copies. The tests then check registration, tooltip text, launch arc, copied items, the cap,
 * damage, size, expiry, a copy's own throw and the client-to-server launch.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates.Toolbot;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using static MiniMult.MiniMultPlugin;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiniMult.Tests
{
    public class MiniMultTests
    {
        /// <summary>
        /// Aim input for every skill use; the launch test checks the copy's arc against the owner's
        /// resulting aim ray, not against this vector.
        /// </summary>
        private static readonly Vector3 Aim = new Vector3(0f, 1f, 2f);
        /// <summary>
        /// Loaded synchronously through Addressables, this is the family the tests read and
        /// temporarily replace variants on.
        /// </summary>
        private static readonly SkillFamily Family =
            Addressables.LoadAssetAsync<SkillFamily>("RoR2/Base/Toolbot/ToolbotBodySecondaryFamily.asset").WaitForCompletion();
        /// <summary>
        /// Kept so the tooltip test can read the strings written at load, before it switches to
        /// another language.
        /// </summary>
        private static readonly Language StartLanguage;
        private static readonly string LoadLog;

        // As in the game, the plug-in is loaded once for the whole process, here with a language already loaded.
        static MiniMultTests()
        {
            NetworkServer.active = true;
            new GameObject("Director").AddComponent<DirectorCore>();
            Language.SetCurrentLanguage("en");
            StartLanguage = Language.currentLanguage;
            // Holds whatever the plug-in load writes to the console, checked later for the loaded
            // message.
            LoadLog = Capture(() => Chainloader.LoadPlugins(typeof(MiniMultPlugin).Assembly));
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so these resets undo changes made by the
        /// previous test, including a client-mode test turning the server off.
        /// </summary>
        public MiniMultTests()
        {
            NetworkServer.active = true;
            Lifetime.Value = 30f;
            MaxActive.Value = 3;
            DamagePercent.Value = 65f;
            HealthBoostStacks.Value = 10;
            CopyItems.Value = true;
            ModelScale.Value = 0.65f;
            // Killing every master means Copies only sees masters made by the current test.
            foreach (CharacterMaster master in Object.FindObjectsOfType<CharacterMaster>())
            {
                master.TrueKill();
            }
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter around the action and returns everything written to
        /// it.
        /// </summary>
        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            action();
            Console.SetOut(console);
            return output.ToString();
        }

        /// <summary>
        /// Two Syringes on the owner let tests tell copied items apart: a copy holds 2 with
        /// CopyItems on and 0 with it off.
        /// </summary>
        private static CharacterBody Player()
        {
            CharacterMaster player = GameData.SpawnToolbot(TeamIndex.Player, new Vector3(3f, 1f, 0f));
            player.inventory.GiveItem(RoR2Content.Items.Syringe, 2);
            return player.GetBody();
        }

        private static void Simulate(int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                Physics.Simulate();
            }
        }

        /// <summary>
        /// Any master other than the owner's counts as a copy, which holds because each test spawns
        /// one player after the constructor cleared the rest.
        /// </summary>
        private static CharacterMaster[] Copies(CharacterBody owner)
        {
            return Object.FindObjectsOfType<CharacterMaster>().Where(master => master != owner.master).ToArray();
        }

        // One throw of the variant and the two physics steps after it.
        private static CharacterMaster[] Throw(CharacterBody owner)
        {
            GameData.UseSkill(owner, MiniMultSkillDef, Aim);
            Simulate(2);
            return Copies(owner);
        }

        [Fact]
        public void Load_AppendsTheVariantAndLogs()
        {
            // The first variant must still be the stock AimStunDrone one, with the new variant
            // appended after it.
            Assert.Equal(typeof(AimStunDrone), Family.variants[0].skillDef.activationState.stateType);
            SkillFamily.Variant variant = Family.variants.Last();
            Assert.Same(MiniMultSkillDef, variant.skillDef);
            Assert.Equal(typeof(AimMiniMult), variant.skillDef.activationState.stateType);
            Assert.Equal(NameToken, variant.viewableNode.name);
            Assert.Contains("Mini MUL-T loaded.", LoadLog);
        }

        [Fact]
        public void Load_WithoutBlastCanister_LogsAnErrorAndStillRegistersItemAndStates()
        {
            SkillFamily.Variant[] variants = Family.variants;
            SkillDef skill = MiniMultSkillDef;
            // Only the Mini MUL-T variant is left, which is not Blast Canister whatever its position.
            Family.variants = variants.Skip(1).ToArray();
            // Cleared so CreateSkill behaves as on a fresh load.
            MiniMultSkillDef = null;
            try
            {
                // CreateSkill is private and static, so it is reached through reflection.
                MethodInfo createSkill = typeof(MiniMultPlugin).GetMethod("CreateSkill", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Contains("[Error", Capture(() => createSkill.Invoke(null, null)));
                // The family is left as it was, with no variant appended after the error.
                Assert.Single(Family.variants);
                ContentPack pack = ContentManager.LoadContentPacks().Single();
                Assert.Empty(pack.skillDefs);
                Assert.Equal(new[] { MarkerItem }, pack.itemDefs);
                // Even without the skill, both entity state types are still registered.
                Assert.Equal(2, pack.entityStateTypes.Count);
            }
            finally
            {
                // Restored in finally so later tests see the real family and skill even if an
                // assertion failed.
                Family.variants = variants;
                MiniMultSkillDef = skill;
            }
        }

        [Fact]
        public void Content_GivesTheSkillTheMarkerAndBothStates()
        {
            ContentPack pack = ContentManager.LoadContentPacks().Single();
            Assert.Equal(new[] { MiniMultSkillDef }, pack.skillDefs);
            Assert.Equal(new[] { MarkerItem }, pack.itemDefs);
            Assert.Equal(new[] { typeof(AimMiniMult), typeof(LaunchMiniMult) }, pack.entityStateTypes);
        }

        [Fact]
        public void Tooltip_IsWrittenAtLoadAndWhenALanguageLoads()
        {
            Assert.Equal("Mini MUL-T", StartLanguage.GetLocalizedStringByToken(NameToken));
            // The values change before the language switch, so the description must be rebuilt
            // when a language loads, not only at load.
            DamagePercent.Value = 50f;
            HealthBoostStacks.Value = -3;
            CopyItems.Value = false;
            Lifetime.Value = 12f;
            MaxActive.Value = 2;
            Language.SetCurrentLanguage("fr");
            // Worked values: 50 gives "50% damage", 12 gives 12 seconds, 2 gives up to 2, and -3
            // health stacks show as 100% health.
            Assert.Equal("Launch a <style=cIsUtility>smaller copy of yourself</style> that fights on its own with "
                + "<style=cIsDamage>50% damage</style> and <style=cIsHealing>100% health</style>. "
                + "Lasts <style=cIsUtility>12</style> seconds, up to <style=cIsUtility>2</style> at once.",
                Language.currentLanguage.GetLocalizedStringByToken(DescriptionToken));
            Assert.Equal("Mini MUL-T", Language.currentLanguage.GetLocalizedStringByToken(MarkerItem.nameToken));
        }

        [Fact]
        public void Launch_ThrowsACopyOnTheArcOneTickLater()
        {
            CharacterBody owner = Player();
            GameData.UseSkill(owner, MiniMultSkillDef, Aim);
            // The copy already exists right after the skill is used, before any physics step.
            CharacterMaster copy = Copies(owner).Single();
            CharacterMotor motor = copy.GetBody().characterMotor;
            Simulate(1);
            // Still at rest after one step; the launch velocity shows up only after the second
            // step.
            Assert.Equal(0f, motor.velocity.sqrMagnitude);
            Simulate(1);
            Assert.Equal(TeamIndex.Player, copy.teamIndex);
            // Expected counts: 2 Syringes copied from the owner, 1 marker, 10 BoostHp matching
            // HealthBoostStacks, 30 HealthDecay matching a Lifetime of 30.
            Assert.Equal(new[] { 2, 1, 10, 30 }, new[] { RoR2Content.Items.Syringe, MarkerItem, RoR2Content.Items.BoostHp,
                RoR2Content.Items.HealthDecay }.Select(copy.inventory.GetItemCountPermanent));
            Ray aimRay = owner.inputBank.GetAimRay();
            Assert.Equal(aimRay.origin, motor.Motor.TransientPosition);
            Assert.True(motor.Motor.MustUngroundTime > 0f);
            // The arc reaches the aimed point in the travel time.
            var tuning = new AimStunDrone();
            // Travel time is maxDistance / projectileBaseSpeed; landing = origin + v·t + ½·g·t²
            // must fall within a squared distance of 1e-3 of the point maxDistance along the aim
            // ray.
            float time = tuning.maxDistance / tuning.projectileBaseSpeed;
            Vector3 landing = aimRay.origin + motor.velocity * time + 0.5f * Physics.gravity * time * time;
            Assert.True((landing - aimRay.GetPoint(tuning.maxDistance)).sqrMagnitude < 1e-3f);
        }

        [Fact]
        public void Launch_WithoutItems_ShortLifetimeAndNoCap_StillGivesOneCopy()
        {
            CopyItems.Value = false;
            Lifetime.Value = 0.4f;
            // With a 0.4 lifetime and a cap of 0, two throws still leave exactly one copy.
            MaxActive.Value = 0;
            CharacterBody owner = Player();
            Throw(owner);
            CharacterMaster copy = Throw(owner).Single();
            Assert.Equal(0, copy.inventory.GetItemCountPermanent(RoR2Content.Items.Syringe));
            // A 0.4 second lifetime yields one HealthDecay stack, against 30 for a 30 second
            // lifetime.
            Assert.Equal(1, copy.inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay));
        }

        [Fact]
        public void Cap_AnotherLaunchKillsTheOldest()
        {
            MaxActive.Value = 2;
            CharacterBody owner = Player();
            CharacterMaster oldest = Throw(owner).Single();
            Throw(owner);
            // With a cap of 2, the third throw leaves two copies and destroys the first, which
            // Unity's bool conversion then reports as false.
            Assert.Equal(2, Throw(owner).Length);
            Assert.False((bool)oldest);
        }

        [Fact]
        public void Damage_IsThePercentOfTheStatsOnlyForCopies()
        {
            DamagePercent.Value = 50f;
            CharacterBody owner = Player();
            CharacterBody copy = Throw(owner).Single().GetBody();
            // At 50 percent, a copy's damage is half its base damage while the owner's is
            // unchanged.
            Assert.Equal(copy.baseDamage * 0.5f, copy.damage);
            Assert.Equal(owner.baseDamage, owner.damage);
        }

        [Fact]
        public void Size_IsTheClampedScaleOnlyForCopies()
        {
            CharacterBody owner = Player();
            Assert.Equal(0.65f, Throw(owner).Single().GetBody().modelLocator.desiredModelScale);
            ModelScale.Value = 5f;
            // A scale of 5 comes out as 2; the second throw's copy is read at index 1 because the
            // first is still alive.
            Assert.Equal(2f, Throw(owner)[1].GetBody().modelLocator.desiredModelScale);
            Assert.Equal(1f, owner.modelLocator.desiredModelScale);
        }

        [Fact]
        public void Expiry_TheServerKillsACopyTwoSecondsAfterItsLifetime()
        {
            Lifetime.Value = 1f;
            CharacterMaster copy = Throw(Player()).Single();
            // Alive after 140 steps and gone by 160, bracketing the kill at lifetime plus two
            // seconds named by the test.
            Simulate(140);
            Assert.True((bool)copy);
            Simulate(20);
            Assert.False((bool)copy);
        }

        [Fact]
        public void ACopyUsingTheSkill_ThrowsAStunningCanister()
        {
            CharacterBody owner = Player();
            CharacterBody copy = Throw(owner).Single().GetBody();
            // A copy using the same skill throws a canister rather than spawning another copy.
            GameData.UseSkill(copy, MiniMultSkillDef, Aim);
            Simulate(2);
            Assert.Single(Copies(owner));
            Assert.IsType<RecoverAimStunDrone>(EntityStateMachine.FindByCustomName(copy.gameObject, "Weapon").state);
            // The single projectile must carry a one-second stun and count as secondary-skill
            // damage.
            DamageTypeCombo damageType = Assert.Single(Object.FindObjectsOfType<ProjectileDamage>()).damageType;
            Assert.Equal(DamageType.Stun1s, damageType.damageType);
            Assert.Equal(DamageSource.Secondary, damageType.damageSource);
        }

        [Fact]
        public void Multiplayer_AClientSendsTheLaunchAndOnlyTheServerSpawns()
        {
            CharacterBody owner = Player();
            // As a client, using the skill only enters LaunchMiniMult and spawns nothing.
            NetworkServer.active = false;
            GameData.UseSkill(owner, MiniMultSkillDef, Aim);
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(owner.gameObject, "Weapon");
            LaunchMiniMult sent = Assert.IsType<LaunchMiniMult>(weapon.state);
            Assert.Empty(Copies(owner));
            var writer = new NetworkWriter();
            // Round-trips the state through a NetworkWriter and NetworkReader, as a client message
            // would reach the server.
            sent.OnSerialize(writer);
            var received = new LaunchMiniMult();
            received.OnDeserialize(new NetworkReader(writer.ToArray()));
            NetworkServer.active = true;
            weapon.SetNextState(received);
            Simulate(3);
            CharacterMotor motor = Copies(owner).Single().GetBody().characterMotor;
            // The server places the copy with the position and velocity the client computed and
            // sent.
            Assert.Equal(sent.launchPosition, motor.Motor.TransientPosition);
            Assert.Equal(sent.launchVelocity, motor.velocity);
        }
    }
}
