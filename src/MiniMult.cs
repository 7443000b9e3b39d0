/*
 * Adds a MUL-T secondary skill that throws a smaller copy of the player instead of Blast
 * Canister's drone. Awake binds the config, builds the marker item and a cloned skilldef,
 * registers them as content, and installs the Harmony patches and body hooks. At runtime,
 * AimMiniMult works out a launch arc and hands it to LaunchMiniMult, whose server-side OnEnter
 * calls MiniMultSpawner.Launch. Launch spawns a master copy carrying the marker, health-boost and
 * health-decay items, tracks it per owner, and attaches delayed-launch and expiry components. The
 * marker item is the shared state: IsMiniMult checks it to scale damage, shrink the model and make
 * a copy throw the plain projectile instead of another copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Toolbot = EntityStates.Toolbot;

namespace MiniMult
{
    [BepInPlugin(GUID, Name, Version)]
    public partial class MiniMultPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the content pack identifier.
        /// </summary>
        public const string GUID = "com.vibes.MiniMult";
        public const string Name = "MiniMult";
        public const string Version = "1.1.0";

        /// <summary>
        /// Both tokens are referenced by the cloned skilldef, and their text is filled in by
        /// LanguagePatches.Apply.
        /// </summary>
        public const string NameToken = "TOOLBOT_SECONDARY_MINIMULT_NAME";
        public const string DescriptionToken = "TOOLBOT_SECONDARY_MINIMULT_DESCRIPTION";

        // Blast Canister's skill family.
        private const string SecondaryFamilyKey = "RoR2/Base/Toolbot/ToolbotBodySecondaryFamily.asset";

        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry is read through .Value where it is used (spawn, stat recalculation, tooltip
        /// build), so nothing here caches a value.
        /// </summary>
        internal static ConfigEntry<float> Lifetime;
        internal static ConfigEntry<int> MaxActive;
        internal static ConfigEntry<float> DamagePercent;
        internal static ConfigEntry<int> HealthBoostStacks;
        internal static ConfigEntry<bool> CopyItems;
        internal static ConfigEntry<float> ModelScale;

        /// <summary>
        /// Stays null if Blast Canister can't be found, and the content provider then skips
        /// registering it.
        /// </summary>
        internal static SkillDef MiniMultSkillDef;
        /// <summary>
        /// While this is null, IsMiniMult returns false for every body.
        /// </summary>
        internal static ItemDef MarkerItem;

        private void Awake()
        {
            Log = Logger;

            Lifetime = Config.Bind(
                "Mini MUL-T", "Lifetime", 30f,
                "Seconds each Mini MUL-T lasts. Its health bar drains over this time (like Squid Polyp turrets).");
            MaxActive = Config.Bind(
                "Mini MUL-T", "MaxActive", 3,
                "Most Mini MUL-Ts you can have at once. Launching another replaces your oldest.");
            DamagePercent = Config.Bind(
                "Mini MUL-T", "DamagePercent", 65f,
                "Each Mini MUL-T's damage as a percent of yours (65 = it deals 65% of what you would, items included).");
            HealthBoostStacks = Config.Bind(
                "Mini MUL-T", "HealthBoostStacks", 10,
                "Extra health for each Mini MUL-T, +10% per point (10 = 200% of your health, like Goobo Jr.).");
            CopyItems = Config.Bind(
                "Mini MUL-T", "CopyItems", true,
                "true = each Mini MUL-T copies all your items. false = it has no items.");
            ModelScale = Config.Bind(
                "Mini MUL-T", "ModelScale", 0.65f,
                "Size of a Mini MUL-T's model relative to normal MUL-T (visual only).");

            // Both must run before the content pack provider is registered, because its
            // LoadStaticContentAsync reads the two static fields.
            CreateMarkerItem();
            CreateSkill();

            ContentManager.collectContentPackProviders += add =>
                add(new MiniMultContent());
            CharacterBody.onBodyInventoryChangedGlobal += MiniMultVisuals.OnInventoryChanged;
            // Also hooked on body start so a copy that spawns with the marker already in its
            // inventory gets scaled without waiting for an inventory change.
            CharacterBody.onBodyStartGlobal += MiniMultVisuals.OnInventoryChanged;

            var harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(LanguagePatches));
            harmony.PatchAll(typeof(StatPatches));
            // Covers a language that was loaded before the postfix existed; the LoadStrings
            // postfix handles later loads.
            LanguagePatches.ApplyToLoaded();

            Log.LogInfo("Mini MUL-T loaded.");
        }

        // Clone Blast Canister's skilldef and point it at our entity state.
        private static void CreateSkill()
        {
            // Blocks until the asset is loaded, so the family can be modified synchronously inside
            // Awake.
            var secondaryFamily = Addressables.LoadAssetAsync<SkillFamily>(SecondaryFamilyKey).WaitForCompletion();
            SkillDef template = null;
            if (secondaryFamily)
            {
                foreach (var variant in secondaryFamily.variants)
                {
                    // Blast Canister is identified by its activation state type, not by its name
                    // or position in the list.
                    if (variant.skillDef && variant.skillDef.activationState.stateType == typeof(Toolbot.AimStunDrone))
                    {
                        template = variant.skillDef;
                        break;
                    }
                }
            }

            if (!template)
            {
                Log.LogError("Could not find Blast Canister in MUL-T's secondary skills; Mini MUL-T won't be added.");
                return;
            }

            // Instantiate gives a separate SkillDef object, so changing the clone's fields leaves
            // Blast Canister itself as it was.
            var clone = Instantiate(template);
            clone.name = "ToolbotBodyMiniMult";
            clone.skillName = Name;
            clone.skillNameToken = NameToken;
            clone.skillDescriptionToken = DescriptionToken;
            clone.activationState = new SerializableEntityStateType(typeof(AimMiniMult));
            MiniMultSkillDef = clone;

            // Grows the variants array by one and fills the new last slot, e.g. 2 existing
            // variants become 3 with the clone at index 2.
            int i = secondaryFamily.variants.Length;
            Array.Resize(ref secondaryFamily.variants, i + 1);
            secondaryFamily.variants[i] = new SkillFamily.Variant
            {
                skillDef = clone,
                unlockableName = "",
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(clone.skillNameToken, false, null)
            };
        }

        /// <summary>
        /// Copies, by reflection, the public instance fields that each listed type declares itself.
        /// Because of DeclaredOnly, inherited fields are copied only when their declaring type is
        /// listed too, which is why callers pass a whole chain of base types. Target and template
        /// must both be instances of every listed type.
        /// </summary>
        internal static void CopyTuning(object target, object template, params Type[] declaringTypes)
        {
            foreach (var type in declaringTypes)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, field.GetValue(template));
                }
            }
        }

        /// <summary>
        /// Counts only permanent items. A null body, a body without an inventory, or a null marker
        /// all give false.
        /// </summary>
        internal static bool IsMiniMult(CharacterBody body)
        {
            return body && body.inventory && MarkerItem
                && body.inventory.GetItemCountPermanent(MarkerItem) > 0;
        }
    }

    // ---- Content: register runtime skilldef + entity states ----------------

    internal class MiniMultContent : IContentPackProvider
    {
        /// <summary>
        /// Filled once in LoadStaticContentAsync and copied out in GenerateContentPackAsync.
        /// </summary>
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier => MiniMultPlugin.GUID;

        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            if (MiniMultPlugin.MiniMultSkillDef)
            {
                contentPack.skillDefs.Add(new[] { MiniMultPlugin.MiniMultSkillDef });
            }
            // Unlike the skilldef, the marker is added without a null check.
            contentPack.itemDefs.Add(new[] { MiniMultPlugin.MarkerItem });
            contentPack.entityStateTypes.Add(new[] { typeof(AimMiniMult), typeof(LaunchMiniMult) });
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the prepared pack into the output the content manager supplies.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    // ---- Tooltip -----------------------------------------------------------

    internal static class LanguagePatches
    {
        private static void Apply(Language language)
        {
            if (language == null)
            {
                return;
            }
            // With the defaults this reads 65% damage and 100 + 10 × 10 = 200% health. A negative
            // HealthBoostStacks is clamped to 0, giving 100%, the same clamp Launch applies when
            // it gives the items.
            int damage = Mathf.RoundToInt(MiniMultPlugin.DamagePercent.Value);
            int hp = 100 + 10 * Mathf.Max(0, MiniMultPlugin.HealthBoostStacks.Value);
            string copy = MiniMultPlugin.CopyItems.Value ? "with <style=cIsUtility>all your items</style>, " : "";
            language.SetStringByToken(MiniMultPlugin.NameToken, "Mini MUL-T");
            language.SetStringByToken(
                MiniMultPlugin.DescriptionToken,
                "Launch a <style=cIsUtility>smaller copy of yourself</style> that fights on its own "
                + copy + "with <style=cIsDamage>" + damage + "% damage</style> and <style=cIsHealing>" + hp + "% health</style>. "
                + "Lasts <style=cIsUtility>" + Mathf.RoundToInt(MiniMultPlugin.Lifetime.Value) + "</style> seconds, "
                + "up to <style=cIsUtility>" + MiniMultPlugin.MaxActive.Value + "</style> at once.");
            // Display name for the marker item.
            language.SetStringByToken("ITEM_MINIMULTMARKER_NAME", "Mini MUL-T");
        }

        internal static void ApplyToLoaded()
        {
            // Any exception is swallowed, so a language that is not ready at Awake leaves the text
            // to the LoadStrings postfix.
            try { Apply(Language.currentLanguage); } catch { }
        }

        [HarmonyPatch(typeof(Language), "LoadStrings")]
        [HarmonyPostfix]
        private static void LoadStrings_Postfix(Language __instance)
        {
            Apply(__instance);
        }
    }

    // ---- Scale a Mini MUL-T's damage ---------------------------------------

    internal static class StatPatches
    {
        /// <summary>
        /// Built once as an open-instance delegate around the damage property's setter found
        /// through AccessTools, so the postfix can write the property directly.
        /// </summary>
        private static readonly Action<CharacterBody, float> SetDamage =
            (Action<CharacterBody, float>)Delegate.CreateDelegate(
                typeof(Action<CharacterBody, float>),
                AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.damage)));

        /// <summary>
        /// Runs after RecalculateStats has finished, so the value it scales already includes level
        /// and items. For example, a computed damage of 40 with DamagePercent 65 becomes 26. A
        /// negative percent is clamped to 0.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBody), "RecalculateStats")]
        [HarmonyPostfix]
        private static void RecalculateStats_Postfix(CharacterBody __instance)
        {
            if (!MiniMultPlugin.IsMiniMult(__instance))
            {
                return;
            }
            // Reads the already-computed damage and writes it back scaled down.
            float percent = Mathf.Max(0f, MiniMultPlugin.DamagePercent.Value) / 100f;
            SetDamage(__instance, __instance.damage * percent);
        }
    }

    // ---- Smaller model -----------------------------------------------------

    internal static class MiniMultVisuals
    {
        internal static void OnInventoryChanged(CharacterBody body)
        {
            if (!MiniMultPlugin.IsMiniMult(body) || !body.modelLocator)
            {
                return;
            }
            // The scale is kept between 0.1 and 2, and it is written only when it differs, so
            // repeated inventory changes don't reassign the same value.
            float target = Mathf.Clamp(MiniMultPlugin.ModelScale.Value, 0.1f, 2f);
            if (!Mathf.Approximately(body.modelLocator.desiredModelScale, target))
            {
                body.modelLocator.desiredModelScale = target;
            }
        }
    }

    // ---- Server-side spawning and lifetime ---------------------------------

    internal static class MiniMultSpawner
    {
        // Per owner, oldest first. Stale entries are pruned lazily.
        private static readonly Dictionary<CharacterMaster, List<CharacterMaster>> active
            = new Dictionary<CharacterMaster, List<CharacterMaster>>();

        /// <summary>
        /// Does nothing on clients or before a DirectorCore exists, so only the server spawns
        /// copies.
        /// </summary>
        internal static void Launch(CharacterBody owner, Vector3 position, Vector3 velocity)
        {
            if (!NetworkServer.active || !owner || !DirectorCore.instance)
            {
                return;
            }
            CharacterMaster ownerMaster = owner.master;
            if (!ownerMaster)
            {
                return;
            }

            // Copy BEFORE adding the marker, so the copy round-trip doesn't
            // need to remove our item afterwards.
            MasterCopySpawnCard copy = MasterCopySpawnCard.FromMaster(
                ownerMaster, MiniMultPlugin.CopyItems.Value, false, null);
            // If no spawn card could be made, nothing is spawned or tracked.
            if (!copy)
            {
                return;
            }
            // Items given to the spawn card go into the spawned copy's inventory, which is how the
            // marker reaches the copy.
            copy.GiveItem(MiniMultPlugin.MarkerItem, 1);
            // Each stack adds 10% health, matching the tooltip formula: 10 stacks give 200%.
            copy.GiveItem(RoR2Content.Items.BoostHp, Mathf.Max(0, MiniMultPlugin.HealthBoostStacks.Value));
            // Rounded and kept at least 1, e.g. 30.4 becomes 30 and 0.3 becomes 1.
            int lifetime = Mathf.Max(1, Mathf.RoundToInt(MiniMultPlugin.Lifetime.Value));
            // Drains its health to zero over `lifetime` seconds.
            copy.GiveItem(RoR2Content.Items.HealthDecay, lifetime);

            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Direct,
                position = position
            };
            // The seed is drawn from 1 up to int.MaxValue − 1.
            var request = new DirectorSpawnRequest(copy, placement, new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(1, int.MaxValue)))
            {
                // Puts the copy on the owner's team, lets it spawn even when the team is at its
                // member limit, and records the owner as its summoner.
                teamIndexOverride = ownerMaster.teamIndex,
                ignoreTeamMemberLimit = true,
                summonerBodyObject = owner.gameObject
            };
            // This callback holds the owner, position, velocity and lifetime, and uses them once a
            // spawn succeeds.
            request.onSpawnedServer += result =>
            {
                if (!result.success || !result.spawnedInstance)
                {
                    return;
                }
                CharacterMaster mini = result.spawnedInstance.GetComponent<CharacterMaster>();
                if (!mini)
                {
                    return;
                }
                Track(ownerMaster, mini);

                // Backstop in case the master lingers past the drain.
                var expiry = mini.gameObject.AddComponent<MiniMultExpiry>();
                // Two seconds past the drain, e.g. 32 s for a 30 s lifetime, so the expiry kills
                // it only if the decay didn't.
                expiry.lifetime = lifetime + 2f;

                // Reset its body state, then hand it the launch arc one
                // physics tick later.
                CharacterBody body = mini.GetBody();
                if (body)
                {
                    EntityStateMachine bodyState = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                    if (bodyState)
                    {
                        // Resets the copy's body state machine to its main state before the launch
                        // component takes over.
                        bodyState.SetNextStateToMain();
                    }
                    var launcher = body.gameObject.AddComponent<MiniMultLaunch>();
                    launcher.position = position;
                    launcher.velocity = velocity;
                }
            };
            DirectorCore.instance.TrySpawnObject(request);
            // Object.Destroy is deferred to the end of the frame; after the request, the card has
            // no other use here.
            UnityEngine.Object.Destroy(copy); // the SpawnCard asset was only needed for the request
        }

        /// <summary>
        /// Copies with no master or no body are removed before the new one is appended, so they
        /// don't count toward the cap. With MaxActive 3 and [a, b, c] alive, adding d makes four,
        /// so a is removed and TrueKill is called on it. A MaxActive below 1 acts as 1.
        /// </summary>
        private static void Track(CharacterMaster ownerMaster, CharacterMaster mini)
        {
            if (!active.TryGetValue(ownerMaster, out var list))
            {
                list = new List<CharacterMaster>();
                active[ownerMaster] = list;
            }
            list.RemoveAll(m => !m || !m.GetBody());
            list.Add(mini);

            int max = Mathf.Max(1, MiniMultPlugin.MaxActive.Value);
            while (list.Count > max)
            {
                CharacterMaster oldest = list[0];
                list.RemoveAt(0);
                if (oldest)
                {
                    oldest.TrueKill();
                }
            }

            // Drop tracking for owners who left.
            List<CharacterMaster> dead = null;
            // Dead keys are collected first and removed afterwards, because removing entries from
            // a Dictionary while enumerating it throws.
            foreach (var pair in active)
            {
                if (!pair.Key)
                {
                    (dead ?? (dead = new List<CharacterMaster>())).Add(pair.Key);
                }
            }
            if (dead != null)
            {
                foreach (var key in dead)
                {
                    active.Remove(key);
                }
            }
        }
    }

    internal class MiniMultLaunch : MonoBehaviour
    {
        /// <summary>
        /// Both vectors are set by the spawner right after AddComponent.
        /// </summary>
        public Vector3 position;
        public Vector3 velocity;
        private int framesWaited;

        /// <summary>
        /// On the first FixedUpdate framesWaited goes from 0 to 1 and the method returns. The
        /// second call gets past the check and does the move.
        /// </summary>
        private void FixedUpdate()
        {
            // Wait one physics tick, then move the body to the launch point
            // and hand over the arc.
            if (framesWaited++ < 1)
            {
                return;
            }
            CharacterBody body = GetComponent<CharacterBody>();
            CharacterMotor motor = body ? body.characterMotor : null;
            if (motor)
            {
                // Teleports without interpolation. ForceUnground stops ground snapping for 0.1
                // seconds so the motor velocity set next can lift the body off the ground.
                motor.Motor.SetPosition(position, true);
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = velocity;
            }
            // Only this component is removed, whether or not a motor was found, so the launch is
            // applied at most once.
            Destroy(this);
        }
    }

    internal class MiniMultExpiry : MonoBehaviour
    {
        /// <summary>
        /// The spawner overwrites this default with its own value.
        /// </summary>
        public float lifetime = 30f;
        private float age;

        private void FixedUpdate()
        {
            // Only the server counts; age grows by one fixed time step per physics step.
            if (!NetworkServer.active)
            {
                return;
            }
            age += Time.fixedDeltaTime;
            if (age >= lifetime)
            {
                CharacterMaster master = GetComponent<CharacterMaster>();
                if (master)
                {
                    master.TrueKill();
                }
                // Removing the component after the kill keeps TrueKill from being called again on
                // later steps.
                Destroy(this);
            }
        }
    }

    // ---- Entity states -----------------------------------------------------

    public class AimMiniMult : AimThrowableBase
    {
        /// <summary>
        /// Animator hashes are computed once and shared by all instances.
        /// </summary>
        private static readonly int PrepBombStateHash = Animator.StringToHash("PrepBomb");
        private static readonly int PutAwayGunStateHash = Animator.StringToHash("PutAwayGun");
        private static readonly int PrepBombParamHash = Animator.StringToHash("PrepBomb.playbackRate");

        private LaunchMiniMult launch;

        /// <summary>
        /// Gives this state the same inherited tuning values as a newly constructed AimStunDrone.
        /// </summary>
        public AimMiniMult()
        {
            // Tuning fields copied field-by-field from a fresh AimStunDrone.
            MiniMultPlugin.CopyTuning(this, new Toolbot.AimStunDrone(),
                typeof(AimThrowableBaseAimOnly), typeof(AimThrowableBase));
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(Toolbot.AimStunDrone.enterSoundString, base.gameObject);
            // minimumDuration comes from the tuning copied in the constructor.
            base.PlayAnimation("Gesture, Additive", PrepBombStateHash, PrepBombParamHash, minimumDuration);
            base.PlayAnimation("Stance, Override", PutAwayGunStateHash);
        }

        // A Mini MUL-T itself throws the normal projectile instead of another copy.
        protected override void FireProjectile()
        {
            // On this path launch stays null, so OnExit moves to the plain RecoverAimStunDrone
            // state.
            if (MiniMultPlugin.IsMiniMult(characterBody))
            {
                base.FireProjectile();
                return;
            }

            Ray aimRay = currentTrajectoryInfo.finalRay;
            Vector3 origin = aimRay.origin;
            Vector3 target = currentTrajectoryInfo.hitPoint;
            // Travel time is kept at 0.25 s or more. For example, a target 10 units ahead at the
            // same height, t = 1 and gravity (0, −9.81, 0) give velocity (10, 4.905, 0).
            float time = Mathf.Max(0.25f, currentTrajectoryInfo.travelTime);
            // Ballistic initial velocity that reaches the hit point in `time`.
            Vector3 velocity = (target - origin) / time - 0.5f * Physics.gravity * time;
            // When the arc gives NaN or a speed below 1, the copy is thrown straight along the aim
            // ray at speedOverride, or 10 if that is lower.
            if (float.IsNaN(velocity.x) || velocity.sqrMagnitude < 1f)
            {
                velocity = aimRay.direction * Mathf.Max(10f, currentTrajectoryInfo.speedOverride);
            }

            // Carried into LaunchMiniMult, which sends both to the server.
            launch = new LaunchMiniMult { launchPosition = origin, launchVelocity = velocity };
        }

        // The projectile stuns and counts as a secondary-skill hit.
        protected override void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            // Only the base.FireProjectile path uses this; the copy path fires no projectile.
            base.ModifyProjectile(ref fireProjectileInfo);
            DamageTypeCombo damageType = DamageType.Stun1s;
            damageType.damageSource = DamageSource.Secondary;
            fireProjectileInfo.damageTypeOverride = damageType;
        }

        public override void OnExit()
        {
            // Read before base.OnExit. When the state machine is being destroyed, no next state is
            // set and no sound is played.
            bool mayTransition = !outer.destroying;
            base.OnExit();
            if (!mayTransition)
            {
                return;
            }
            if (isAuthority)
            {
                // Only the authority chooses the next state; the launch state carries its vectors
                // through serialization.
                outer.SetNextState(launch != null ? launch : new Toolbot.RecoverAimStunDrone());
            }
            Util.PlaySound(Toolbot.AimStunDrone.exitSoundString, base.gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Keeps RecoverAimStunDrone's behaviour and adds a server-side spawn when the state starts.
    /// </summary>
    public class LaunchMiniMult : Toolbot.RecoverAimStunDrone
    {
        public Vector3 launchPosition;
        public Vector3 launchVelocity;

        public override void OnEnter()
        {
            base.OnEnter();
            // The vectors come from the aiming state on the authority, or from OnDeserialize where
            // this state was received over the network.
            if (NetworkServer.active && base.characterBody)
            {
                MiniMultSpawner.Launch(base.characterBody, launchPosition, launchVelocity);
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written after the base data, position first, matching the read order in
            // OnDeserialize.
            writer.Write(launchPosition);
            writer.Write(launchVelocity);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            launchPosition = reader.ReadVector3();
            launchVelocity = reader.ReadVector3();
        }
    }
}
