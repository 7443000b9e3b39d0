// Stand-in for the game and its bundled character controller: items, masters and bodies, the director,
// state machines, skills, languages and content loading, only as far as the plug-in calls them, plus
// GameData, the game's own data and its side of spawning MUL-T and using a skill.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Toolbot;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum ItemTier
    {
        Tier1,
        NoTier
    }

    public enum TeamIndex
    {
        Player,
        Monster
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public bool hidden;
        public ItemTier tier;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef BoostHp = new ItemDef { name = "BoostHp" };
            public static readonly ItemDef HealthDecay = new ItemDef { name = "HealthDecay" };
            public static readonly ItemDef Syringe = new ItemDef { name = "Syringe" };
            public static readonly ItemDef Hoof = new ItemDef { name = "Hoof" };
        }
    }

    public class Inventory : MonoBehaviour
    {
        public readonly Dictionary<ItemDef, int> itemStacks = new Dictionary<ItemDef, int>();

        public int GetItemCountPermanent(ItemDef itemDef) => itemStacks.GetValueOrDefault(itemDef);

        /// <summary>
        /// There is no server check here. The game's GiveItem only logs a warning when
        /// NetworkServer.active is false.
        /// </summary>
        public void GiveItem(ItemDef itemDef, int count)
        {
            itemStacks[itemDef] = GetItemCountPermanent(itemDef) + count;
            CharacterBody body = GetComponent<CharacterMaster>().GetBody();
            if (body)
            {
                body.OnInventoryChanged();
            }
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public GameObject bodyInstanceObject;

        public Inventory inventory => GetComponent<Inventory>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public void TrueKill()
        {
            Destroy(bodyInstanceObject);
            Destroy(gameObject);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;

        public CharacterMaster master;
        public float baseDamage = 12f;

        public float damage { get; private set; }
        public Inventory inventory => master ? master.inventory : null;
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        internal void OnInventoryChanged()
        {
            RecalculateStats();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        // Patched by the plug-in, so it must stay a call of its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // Damage is just baseDamage, so items and level never change it here, while the game's
            // RecalculateStats derives it from level, items and buffs.
            damage = baseDamage;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public float desiredModelScale = 1f;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection;

        /// <summary>
        /// The ray starts at the motor's position, where the game's aim ray starts at the input
        /// bank's aim origin.
        /// </summary>
        public Ray GetAimRay() => new Ray(GetComponent<KinematicCharacterMotor>().TransientPosition, aimDirection);
    }

    public class MasterCopySpawnCard : ScriptableObject
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        /// <summary>
        /// copyEquipment and onPreSpawnSetup are ignored. The game copies equipment when asked and
        /// hands the new master to onPreSpawnSetup before it spawns.
        /// </summary>
        public static MasterCopySpawnCard FromMaster(CharacterMaster srcMaster, bool copyItems, bool copyEquipment, Action<CharacterMaster> onPreSpawnSetup)
        {
            MasterCopySpawnCard card = CreateInstance<MasterCopySpawnCard>();
            foreach (var stack in copyItems ? srcMaster.inventory.itemStacks : new Dictionary<ItemDef, int>())
            {
                card.GiveItem(stack.Key, stack.Value);
            }
            return card;
        }

        public void GiveItem(ItemDef itemDef, int count)
        {
            items[itemDef] = items.GetValueOrDefault(itemDef) + count;
        }

        internal CharacterMaster Spawn(Vector3 position, TeamIndex teamIndex)
        {
            // This always spawns MUL-T, whatever the source master was, where the game's card
            // spawns the source master's own prefab.
            CharacterMaster master = GameData.SpawnToolbot(teamIndex, position);
            foreach (var stack in items)
            {
                master.inventory.GiveItem(stack.Key, stack.Value);
            }
            return master;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct
        }

        public PlacementMode placementMode;
        public Vector3 position;
    }

    public class Xoroshiro128Plus
    {
        public Xoroshiro128Plus(ulong seed) { }
    }

    public struct SpawnResult
    {
        public bool success;
        public GameObject spawnedInstance;
    }

    public class DirectorSpawnRequest
    {
        public MasterCopySpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;
        public Action<SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(MasterCopySpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            // This always succeeds and ignores the rng, placement mode, member limit and summoner,
            // and without an override the team falls to Monster. The game's director can fail and
            // then returns null.
            CharacterMaster master = request.spawnCard.Spawn(request.placementRule.position, request.teamIndexOverride ?? TeamIndex.Monster);
            request.onSpawnedServer?.Invoke(new SpawnResult { success = true, spawnedInstance = master.gameObject });
            return master.gameObject;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        /// <summary>
        /// The state stays null until one is queued, where the game's machine enters its initial
        /// state when it starts.
        /// </summary>
        public EntityState state;
        public bool destroying;
        private EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            return gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(machine => machine.customName == customName);
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType));

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                // Cleared first, so that the old state's OnExit may queue the state after.
                EntityState newState = nextState;
                nextState = null;
                state?.OnExit();
                state = newState;
                state.OnEnter();
            }
            state?.FixedUpdate();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
        }
    }

    public enum DamageType : uint
    {
        Generic = 0,
        Stun1s = 1 << 5
    }

    public enum DamageSource
    {
        NoneSpecified,
        Secondary
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public static class Util
    {
        // No sound here.
        public static void PlaySound(string soundString, GameObject gameObject) { }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
            }
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public string name;
        public static Language currentLanguage { get; private set; }

        public static void SetCurrentLanguage(string languageName)
        {
            var language = new Language { name = languageName };
            language.LoadStrings();
            currentLanguage = language;
        }

        /// <summary>
        /// An unknown token comes back unchanged, where the game first falls back to the English
        /// string.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => stringsByToken.GetValueOrDefault(token, token);

        public void SetStringByToken(string token, string localizedString)
        {
            stringsByToken[token] = localizedString;
        }

        // Patched by the plug-in, so it must stay a call of its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            // Only one fixed string is loaded here, while the game reads each language's strings
            // from its files.
            SetStringByToken("TOOLBOT_SECONDARY_NAME", "Blast Canister");
        }
    }

    public static class GameData
    {
        internal static readonly Dictionary<object, UnityEngine.Object> assets = new Dictionary<object, UnityEngine.Object>
        {
            ["RoR2/Base/Toolbot/ToolbotBodySecondaryFamily.asset"] = CreateToolbotSecondaryFamily()
        };

        private static SkillFamily CreateToolbotSecondaryFamily()
        {
            SkillDef blastCanister = ScriptableObject.CreateInstance<SkillDef>();
            blastCanister.name = "BlastCanister";
            blastCanister.skillNameToken = "TOOLBOT_SECONDARY_NAME";
            blastCanister.activationState = new SerializableEntityStateType(typeof(AimStunDrone));
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = blastCanister, viewableNode = new ViewablesCatalog.Node(blastCanister.skillNameToken, false) }
            };
            return family;
        }

        public static CharacterMaster SpawnToolbot(TeamIndex teamIndex, Vector3 position)
        {
            CharacterMaster master = new GameObject("ToolbotMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<Inventory>();
            master.teamIndex = teamIndex;
            GameObject body = master.bodyInstanceObject = new GameObject("ToolbotBody");
            body.AddComponent<CharacterBody>().master = master;
            body.AddComponent<ModelLocator>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<KinematicCharacterMotor>().SetPosition(position);
            body.AddComponent<InputBankTest>();
            foreach (string machineName in new[] { "Body", "Weapon" })
            {
                EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
                machine.customName = machineName;
                machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            return master;
        }

        // The player's side of a throwable skill: its state enters the "Weapon" machine, the player aims,
        // then lets go; a physics step runs each change.
        public static void UseSkill(CharacterBody body, SkillDef skill, Vector3 aimDirection)
        {
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            weapon.SetNextState((EntityState)Activator.CreateInstance(skill.activationState.stateType));
            Physics.Simulate();
            body.inputBank.aimDirection = aimDirection;
            weapon.SetNextStateToMain();
            Physics.Simulate();
            Physics.Simulate();
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public SerializableEntityStateType activationState;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();

        public struct Variant
        {
            public SkillDef skillDef;
            public string unlockableName;
            public ScriptableObject unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public float damage;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public DamageTypeCombo damageType;
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentPackLoadArgs
    {
        public float progress;

        public void ReportProgress(float fraction) => progress = fraction;
    }

    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }

    public class GetContentPackAsyncArgs : ContentPackLoadArgs
    {
        public readonly ContentPack output = new ContentPack();
    }

    public class FinalizeAsyncArgs : ContentPackLoadArgs { }

    public class NamedAssetCollection<T> : List<T>
    {
        public void Add(T[] assets) => AddRange(assets);
    }

    public class ContentPack
    {
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public static class ContentManager
    {
        public static event Action<Action<IContentPackProvider>> collectContentPackProviders;

        public static List<ContentPack> LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            // Each provider runs all three steps before the next provider starts, while the game
            // runs each step for every provider before moving to the next step.
            foreach (IContentPackProvider provider in providers)
            {
                var generate = new GetContentPackAsyncArgs();
                RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                RunToEnd(provider.GenerateContentPackAsync(generate));
                RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(generate.output);
            }
            return packs;
        }

        private static void RunToEnd(IEnumerator step)
        {
            while (step.MoveNext()) { }
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 TransientPosition { get; private set; }
        public float MustUngroundTime { get; private set; }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            TransientPosition = position;
        }

        public void ForceUnground(float time = 0.1f)
        {
            MustUngroundTime = time;
        }
    }
}
