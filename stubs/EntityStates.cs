// Stand-in for the game's entity states: the base state, the throwable aim states and MUL-T's Blast
// Canister states that the plug-in derives from or copies. No animation or sound plays here.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        protected GameObject gameObject => outer.gameObject;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        // The one local player owns every body it runs states on.
        protected bool isAuthority => true;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        protected void PlayAnimation(string layerName, int animationStateHash) { }
        protected void PlayAnimation(string layerName, int animationStateHash, int playbackRateParam, float duration) { }
    }

    public class Idle : EntityState { }

    public class AimThrowableBaseAimOnly : EntityState
    {
        public float maxDistance;
        public float projectileBaseSpeed;
        public float baseMinimumDuration;
        protected float minimumDuration;
        protected TrajectoryInfo currentTrajectoryInfo;

        public override void OnEnter()
        {
            minimumDuration = baseMinimumDuration;
        }

        // No world to hit here, so the throw lands where the aim ray reaches maxDistance.
        protected void UpdateTrajectoryInfo()
        {
            Ray aimRay = characterBody.inputBank.GetAimRay();
            currentTrajectoryInfo = new TrajectoryInfo
            {
                finalRay = aimRay,
                hitPoint = aimRay.GetPoint(maxDistance),
                travelTime = maxDistance / projectileBaseSpeed,
                speedOverride = projectileBaseSpeed
            };
        }

        public struct TrajectoryInfo
        {
            public Ray finalRay;
            public Vector3 hitPoint;
            public float travelTime;
            public float speedOverride;
        }
    }

    public class AimThrowableBase : AimThrowableBaseAimOnly
    {
        public float damageCoefficient;

        protected virtual void FireProjectile()
        {
            // Nothing is launched here: a bare object only records the damage and damage type,
            // where the game fires the projectile prefab along the trajectory.
            var info = new FireProjectileInfo { damage = characterBody.damage * damageCoefficient };
            ModifyProjectile(ref info);
            ProjectileDamage projectile = new GameObject("Projectile").AddComponent<ProjectileDamage>();
            projectile.damage = info.damage;
            projectile.damageType = info.damageTypeOverride ?? default;
        }

        protected virtual void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo) { }

        /// <summary>
        /// With no FixedUpdate, this aim state ends only when something outside queues the next
        /// state. The game's aim state leaves by itself once the skill button is released after the
        /// minimum duration.
        /// </summary>
        public override void OnExit()
        {
            if (isAuthority && !outer.destroying)
            {
                UpdateTrajectoryInfo();
                FireProjectile();
            }
        }
    }
}

namespace EntityStates.Toolbot
{
    public class AimStunDrone : AimThrowableBase
    {
        public static string enterSoundString = "Play_toolbot_canister_aim";
        public static string exitSoundString = "Play_toolbot_canister_throw";

        // The tuning the game's state configuration gives a new Blast Canister aim.
        public AimStunDrone()
        {
            maxDistance = 60f;
            projectileBaseSpeed = 40f;
            baseMinimumDuration = 0.2f;
            damageCoefficient = 2f;
        }
    }

    public class RecoverAimStunDrone : EntityState { }
}
