// Stand-in for the game's bodies, character motion, teams, damage, attacks and effects, written from the
// plugin's calls; not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's NetworkServer.active is read-only and is true only while a server is running; this
    /// stub lets it be assigned and starts it at true.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>The stand-in host is the server; a test sets false to play a client that has authority.</summary>
        public static bool active { get; set; } = true;
    }
}

namespace KinematicCharacterController
{
    /// <summary>Holds the movement capsule and grounding settings that <see cref="RoR2.CharacterMotor"/> uses.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float MaxStepHeight = 0.5f;
        public float MaxStableSlopeAngle = 60f;
        internal float CapsuleRadius = 0.5f;
        internal float CapsuleHeight = 2f;
        internal float CapsuleYOffset;
        internal float UngroundTimer;

        /// <summary>
        /// Only stores the numbers in this stub; the library's motor also resizes its capsule
        /// collider to match them.
        /// </summary>
        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = Mathf.Max(height, radius * 2f);
            CapsuleYOffset = yOffset;
        }

        /// <summary>No ground snap for that long, so a launch is not pulled back down.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            UngroundTimer = Mathf.Max(UngroundTimer, time);
        }
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    public enum TeamIndex
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2
    }

    public struct TeamMask
    {
        private int _bits;

        public bool HasTeam(TeamIndex team) => team >= 0 && (_bits & (1 << (int)team)) != 0;

        /// <summary>Every team except the given one.</summary>
        public static TeamMask GetUnprotectedTeams(TeamIndex team)
        {
            // Only the three teams defined here get a bit, so the mask covers Neutral, Player and
            // Monster; the game's team list has more teams than these.
            var mask = new TeamMask { _bits = (1 << 3) - 1 };
            if (team >= 0)
            {
                mask._bits &= ~(1 << (int)team);
            }
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            None = 0,
            IgnoreFallDamage = 1
        }

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseRegen = 1f;
        public float levelRegen = 0.2f;
        public float baseArmor;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseMoveSpeed = 7f;
        public float sprintingSpeedMultiplier = 1.45f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public int baseJumpCount = 1;
        public BodyFlags bodyFlags;
        public GameObject preferredPodPrefab;
        public GameObject defaultCrosshairPrefab;
        public GameObject sprintCrosshairPrefabOverride;
        public bool useSprintCrosshair;
        public AnimationCurve spreadBloomCurve;
        public float spreadBloomDecayTime = 0.45f;
        public Transform aimOriginTransform;

        /// <summary>Host-facing: 1 unless set.</summary>
        public float level { get; set; } = 1f;
        /// <summary>Host-facing: true on the local player's body.</summary>
        public bool hasEffectiveAuthority { get; set; }
        public bool isSprinting { get; set; }
        public bool isChampion { get; set; }
        /// <summary>Host-facing: the rider skin chosen in the loadout.</summary>
        public uint skinIndex { get; set; }
        public float spreadBloom { get; private set; }

        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1f);
        public float armor => baseArmor;
        public float damage => baseDamage + levelDamage * (level - 1f);
        public float attackSpeed => baseAttackSpeed;
        public float crit => baseCrit;
        public float moveSpeed => baseMoveSpeed * (isSprinting ? sprintingSpeedMultiplier : 1f);

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBoxGroup>(true)?.mainHurtBox;
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Inventory inventory => GetComponent<Inventory>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        /// <summary>The catalog index of the prefab this body came from.</summary>
        public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject.name.Replace("(Clone)", ""));

        public Vector3 corePosition
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                return transform.position + (capsule ? transform.rotation * capsule.center : Vector3.zero);
            }
        }

        public bool RollCrit() => crit > 0f && UnityEngine.Random.Range(0f, 100f) < crit;

        public void AddSpreadBloom(float value) => spreadBloom = Mathf.Clamp01(spreadBloom + value);

        public void SetSpreadBloom(float value, bool canOnlyIncrease = true)
        {
            if (!canOnlyIncrease || value > spreadBloom)
            {
                spreadBloom = Mathf.Clamp01(value);
            }
        }

        /// <summary>The crosshair bloom eases back to none over spreadBloomDecayTime once firing stops.</summary>
        private void FixedUpdate()
        {
            spreadBloom = Mathf.Max(0f, spreadBloom - Time.fixedDeltaTime / Mathf.Max(0.01f, spreadBloomDecayTime));
        }
    }

    [Flags]
    public enum DamageType
    {
        Generic = 0,
        NonLethal = 1,
        BypassArmor = 2
    }

    public enum DamageColorIndex
    {
        Default
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class HealthComponent : MonoBehaviour
    {
        private float _health;
        private bool _healthSet;
        private bool _dead;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        /// <summary>
        /// This stub has no shield or barrier, so combined health is plain health; the game's
        /// health component adds both in.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health;
        public bool alive => health > 0f;
        /// <summary>Host-facing: the last hit taken and the damage it dealt after armor and crit.</summary>
        public DamageInfo lastHit { get; private set; }

        /// <summary>Starts at the body's max health, taken at Start or on first use (so the host can set stats first).</summary>
        public float health
        {
            get
            {
                if (!_healthSet)
                {
                    _health = fullHealth;
                    _healthSet = true;
                }
                return _health;
            }
            set
            {
                _health = value;
                _healthSet = true;
            }
        }

        private void Start() => _ = health;

        /// <summary>
        /// Runs for any caller in this stub; the game's version logs a warning and returns when
        /// there is no active server.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive)
            {
                return;
            }
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);
            float next = Mathf.Max(0f, health - damage);
            if ((damageInfo.damageType & DamageType.NonLethal) != 0)
            {
                next = Mathf.Max(next, Mathf.Min(health, 1f));
            }
            health = next;
            lastHit = damageInfo;
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor && damageInfo.force.sqrMagnitude > 0f)
            {
                motor.velocity += damageInfo.force / Mathf.Max(1f, motor.mass);
            }
            if (health <= 0f)
            {
                Die(false);
            }
        }

        /// <summary>Host-facing: kills the body at once (a void death skips the death blast).</summary>
        public void Kill(bool voidDeath)
        {
            if (!alive)
            {
                return;
            }
            health = 0f;
            Die(voidDeath);
        }

        private void Die(bool voidDeath)
        {
            if (_dead)
            {
                return;
            }
            _dead = true;
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                death.OnDeath(voidDeath);
            }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal,
            SniperTarget,
            Weak,
            Barrier
        }

        internal static readonly List<HurtBox> Live = new List<HurtBox>();

        public HealthComponent healthComponent;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;

        public TeamIndex teamIndex
        {
            get
            {
                TeamComponent team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : TeamIndex.None;
            }
        }

        private void OnEnable() => Live.Add(this);

        private void OnDisable() => Live.Remove(this);

        internal override void OnDetached()
        {
            Live.Remove(this);
            base.OnDetached();
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>A held button; the host sets <see cref="down"/>.</summary>
        public struct ButtonState
        {
            public bool down;
        }

        public ButtonState sprint;
        public ButtonState jump;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        /// <summary>World-space move input; host-facing.</summary>
        public Vector3 moveVector { get; set; }

        private Vector3 _aimDirection;

        /// <summary>Unit aim direction; the body's forward until set.</summary>
        public Vector3 aimDirection
        {
            get => _aimDirection.sqrMagnitude > 0f ? _aimDirection : transform.forward;
            set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : Vector3.zero;
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                if (body && body.aimOriginTransform)
                {
                    return body.aimOriginTransform.position;
                }
                return body ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int channeledAntiGravityGranterCount;
    }

    /// <summary>
    /// Moves its body by velocity each fixed step: gravity unless an anti-gravity granter is set, stops at world
    /// walls, stands on world floors (snapping to them unless ungrounded) and slows on them by ground friction.
    /// </summary>
    public class CharacterMotor : MonoBehaviour
    {
        private const float Gravity = -30f;
        private const float Skin = 0.02f;

        public Vector3 velocity;
        public CharacterGravityParameters gravityParameters;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool isGrounded { get; private set; }

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        private void FixedUpdate()
        {
            KinematicCharacterMotor motor = Motor;
            if (motor && !motor.enabled)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            float radius = motor ? motor.CapsuleRadius : 0.5f;
            float height = motor ? motor.CapsuleHeight : 2f;
            float footOffset = (motor ? motor.CapsuleYOffset : 0f) - height * 0.5f;
            float step = motor ? Mathf.Max(0.05f, motor.MaxStepHeight) : 0.5f;
            float maxSlope = motor ? motor.MaxStableSlopeAngle : 60f;
            bool ungrounded = motor && motor.UngroundTimer > 0f;
            if (ungrounded)
            {
                motor.UngroundTimer -= dt;
            }
            if (gravityParameters.channeledAntiGravityGranterCount <= 0 && gravityParameters.environmentalAntiGravityGranterCount <= 0)
            {
                velocity.y += Gravity * dt;
            }

            Vector3 pos = transform.position;
            pos = MoveHorizontally(pos, new Vector3(velocity.x, 0f, velocity.z) * dt, radius, height, footOffset, step);

            int world = LayerIndex.world.mask;
            float dy = velocity.y * dt;
            float footY = pos.y + footOffset;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (dy > 0f)
            {
                Vector3 top = pos + Vector3.up * (footOffset + height);
                if (Physics.Raycast(top, Vector3.up, out RaycastHit ceiling, dy + Skin, world, QueryTriggerInteraction.Ignore))
                {
                    dy = Mathf.Max(0f, ceiling.distance - Skin);
                    velocity.y = 0f;
                }
                pos.y += dy;
            }
            else
            {
                float snap = wasGrounded && !ungrounded ? 0.3f : Skin;
                // Probing from the capsule's top lifts a body placed with its feet sunk in the floor out of it.
                float lift = Mathf.Max(step, height - Skin);
                Vector3 probe = new Vector3(pos.x, footY + lift, pos.z);
                if (Physics.Raycast(probe, Vector3.down, out RaycastHit ground, lift - dy + snap, world, QueryTriggerInteraction.Ignore)
                    && (!ungrounded || ground.point.y > footY + dy))
                {
                    pos.y = ground.point.y - footOffset;
                    isGrounded = !ungrounded && Vector3.Angle(ground.normal, Vector3.up) <= maxSlope;
                    velocity.y = Mathf.Max(0f, velocity.y);
                }
                else
                {
                    pos.y += dy;
                }
            }
            transform.position = pos;
            if (isGrounded)
            {
                // Ground friction: horizontal speed bleeds off at the body's acceleration.
                CharacterBody body = GetComponent<CharacterBody>();
                Vector3 slide = new Vector3(velocity.x, 0f, velocity.z);
                float speed = slide.magnitude;
                if (speed > 0f)
                {
                    float keep = Mathf.Max(0f, speed - (body ? body.baseAcceleration : 80f) * dt) / speed;
                    velocity.x *= keep;
                    velocity.z *= keep;
                }
            }
        }

        /// <summary>Sweeps spheres along the capsule (above the step height) and slides along what they hit.</summary>
        private Vector3 MoveHorizontally(Vector3 pos, Vector3 delta, float radius, float height, float footOffset, float step)
        {
            int world = LayerIndex.world.mask;
            for (int pass = 0; pass < 2 && delta.sqrMagnitude > 1e-10f; pass++)
            {
                float dist = delta.magnitude;
                Vector3 dir = delta / dist;
                float low = footOffset + radius + step;
                float high = footOffset + height - radius;
                float best = float.MaxValue;
                Vector3 normal = Vector3.zero;
                for (float y = Mathf.Min(low, high); ; y = Mathf.Min(y + radius, high))
                {
                    if (Physics.SphereCast(pos + Vector3.up * y, radius, dir, out RaycastHit hit, dist + Skin, world, QueryTriggerInteraction.Ignore)
                        && hit.distance < best)
                    {
                        best = hit.distance;
                        normal = hit.normal;
                    }
                    if (y >= high)
                    {
                        break;
                    }
                }
                if (best == float.MaxValue)
                {
                    return pos + delta;
                }
                float moved = Mathf.Max(0f, best - Skin);
                pos += dir * moved;
                Vector3 wall = new Vector3(normal.x, 0f, normal.z);
                if (wall.sqrMagnitude < 1e-6f)
                {
                    return pos;
                }
                wall.Normalize();
                float into = Vector3.Dot(velocity, wall);
                if (into < 0f)
                {
                    velocity -= wall * into;
                }
                Vector3 rest = dir * (dist - moved);
                delta = rest - wall * Mathf.Min(0f, Vector3.Dot(rest, wall));
            }
            return pos;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public float yaw;
        public float pitch;
        public Vector3 moveVector;
        public bool driveFromRootRotation;
        public bool shouldDirectPitch;
        /// <summary>Turned to the yaw each frame; the model base when unset.</summary>
        public Transform targetTransform;

        public Vector3 forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        private void Update()
        {
            Transform target = targetTransform;
            if (!target)
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                target = locator ? locator.modelBaseTransform : null;
            }
            if (target)
            {
                target.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool dontReleaseModelOnDeath;
        public bool autoUpdateModelTransform = true;
        public bool normalizeToFloor;
        public bool noCorpse;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
    }

    public struct CharacterCameraParamsData
    {
        public float minPitch;
        public float maxPitch;
        public float wallCushion;
        public float pivotVerticalOffset;
        public Vector3 idealLocalCameraPos;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    /// <summary>The layers the stand-in's colliders use.</summary>
    public struct LayerIndex
    {
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex entityPrecise = new LayerIndex(14);
        public static readonly LayerIndex ragdoll = new LayerIndex(15);

        public readonly int intVal;

        private LayerIndex(int layer)
        {
            intVal = layer;
        }

        public LayerMask mask => 1 << intVal;

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | defaultLayer.mask | entityPrecise.mask;
        }
    }

    public static class Util
    {
        /// <summary>Host-facing: every sound event posted, in order; the host prints and clears it.</summary>
        public static readonly List<string> SoundLog = new List<string>();

        /// <summary>
        /// Plays nothing and returns the log's new length in this stub, where the game returns the
        /// sound engine's playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString))
            {
                return 0;
            }
            SoundLog.Add(soundString);
            return (uint)SoundLog.Count;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }
    }

    public class ItemDef : ScriptableObject
    {
        internal static ItemDef Make(string name)
        {
            ItemDef def = CreateInstance<ItemDef>();
            def.name = name;
            return def;
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef Feather = ItemDef.Make("Feather");
            public static readonly ItemDef JumpBoost = ItemDef.Make("JumpBoost");
            public static readonly ItemDef FallBoots = ItemDef.Make("FallBoots");
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef MoreMissile = ItemDef.Make("MoreMissile");
            public static readonly ItemDef EquipmentMagazineVoid = ItemDef.Make("EquipmentMagazineVoid");
        }
    }

    /// <summary>Item stacks by item name.</summary>
    public class Inventory : MonoBehaviour
    {
        private Dictionary<string, int> _counts;

        /// <summary>Clones get their own table instead of sharing the original's.</summary>
        internal override void OnAttached()
        {
            base.OnAttached();
            _counts = _counts == null
                ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, int>(_counts, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Host-facing.</summary>
        public void GiveItem(string itemName, int count = 1)
        {
            _counts.TryGetValue(itemName, out int have);
            _counts[itemName] = Math.Max(0, have + count);
        }

        /// <summary>Host-facing.</summary>
        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
            {
                GiveItem(itemDef.name, count);
            }
        }

        public int GetItemCountEffective(ItemDef itemDef)
        {
            return itemDef && _counts.TryGetValue(itemDef.name, out int count) ? count : 0;
        }
    }

    public static class InstanceTracker
    {
        private static class Store<T>
        {
            public static readonly List<T> List = new List<T>();
        }

        /// <summary>The live list of enabled instances in the scene.</summary>
        public static List<T> GetInstancesList<T>() => Store<T>.List;

        internal static void Add<T>(T instance)
        {
            if (!Store<T>.List.Contains(instance))
            {
                Store<T>.List.Add(instance);
            }
        }

        internal static void Remove<T>(T instance) => Store<T>.List.Remove(instance);
    }

    /// <summary>On-hit proc hooks. The stand-in has no items that proc, so a hit only runs them in order.</summary>
    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        public static GlobalEventManager instance =>
            _instance ? _instance : _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        /// <summary>Blasts and bullets land a hit the same way: the damage, then the proc hooks.</summary>
        internal static void Hit(HealthComponent victim, DamageInfo damageInfo)
        {
            victim.TakeDamage(damageInfo);
            instance.OnHitEnemy(damageInfo, victim.gameObject);
            instance.OnHitAll(damageInfo, victim.gameObject);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        private const float Lifetime = 3f;

        /// <summary>
        /// The transmit flag is ignored here and in SpawnEffect; in the game it also sends the
        /// effect to clients rather than only spawning it locally.
        /// </summary>
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj)
            {
                return;
            }
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            ChildLocator children = model ? model.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            if (muzzle)
            {
                Spawn(effectPrefab, muzzle.position, muzzle.rotation, 1f);
            }
        }

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab && effectData != null)
            {
                Spawn(effectPrefab, effectData.origin, effectData.rotation, effectData.scale);
            }
        }

        private static void Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float scale)
        {
            GameObject effect = UnityEngine.Object.Instantiate(prefab);
            effect.transform.position = position;
            effect.transform.rotation = rotation;
            effect.transform.localScale = Vector3.one * scale;
            // Every effect is destroyed after this fixed lifetime in the stub; in the game the
            // effect's own components decide when it goes.
            UnityEngine.Object.Destroy(effect, Lifetime);
        }
    }

    /// <summary>Area damage: each enemy health component with a hurtbox in the radius is hit once.</summary>
    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;

        public void Fire()
        {
            var seen = new HashSet<HealthComponent>();
            foreach (Collider col in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = col ? col.GetComponent<HurtBox>() : null;
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                if (!victim || !victim.alive || hurtBox.teamIndex == teamIndex || !seen.Add(victim))
                {
                    continue;
                }
                Vector3 offset = hurtBox.transform.position - position;
                float falloff = Falloff(Mathf.Min(offset.magnitude, radius));
                if (falloff <= 0f)
                {
                    continue;
                }
                Vector3 push = offset.sqrMagnitude > 1e-6f ? offset.normalized : Vector3.up;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    position = hurtBox.transform.position,
                    force = push * (baseForce * falloff) + bonusForce,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex
                };
                GlobalEventManager.Hit(victim, damageInfo);
            }
        }

        private float Falloff(float distance)
        {
            float t = radius > 0f ? distance / radius : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear:
                    return Mathf.Clamp01(1f - t);
                case FalloffModel.SweetSpot:
                    return t <= 0.25f ? 1f : Mathf.Clamp01(1f - (t - 0.25f) / 0.75f);
                default:
                    return 1f;
            }
        }
    }

    /// <summary>Hitscan: each bullet stops at the first hit its filter accepts, damaging it if it is a hurtbox.</summary>
    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet
        }

        public struct BulletHit
        {
            public GameObject entityObject;
            public Collider collider;
            public HurtBox hitHurtBox;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public Vector3 direction;
            public float distance;
        }

        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        /// <summary>Accepts everything but the owner's own colliders and hurtboxes.</summary>
        public static readonly FilterCallback defaultFilterCallback =
            (BulletAttack bulletAttack, ref BulletHit hitInfo) => !bulletAttack.owner || hitInfo.entityObject != bulletAttack.owner;

        private Vector3 _origin;
        private bool _originSet;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float procCoefficient = 1f;
        public float damage = 1f;
        public float force;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public bool isCrit;
        public bool HitEffectNormal = true;
        public float radius;
        public float maxDistance = 200f;
        public bool smartCollision;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
        public FilterCallback filterCallback;

        /// <summary>Where bullets start; the owner's named muzzle when not set.</summary>
        public Vector3 origin
        {
            get => _origin;
            set
            {
                _origin = value;
                _originSet = true;
            }
        }

        public void Fire()
        {
            Vector3 start = _originSet ? _origin : MuzzlePosition();
            Vector3 aim = aimVector.sqrMagnitude > 1e-8f ? aimVector.normalized : Vector3.forward;
            for (int i = 0; i < bulletCount; i++)
            {
                FireSingle(start, Spread(aim));
            }
        }

        private Vector3 MuzzlePosition()
        {
            ModelLocator locator = owner ? owner.GetComponent<ModelLocator>() : null;
            Transform model = locator ? locator.modelTransform : null;
            ChildLocator children = model ? model.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            return muzzle ? muzzle.position : owner ? owner.transform.position : Vector3.zero;
        }

        /// <summary>Tilts the aim by a random angle between the spreads, around a random roll.</summary>
        private Vector3 Spread(Vector3 aim)
        {
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 1e-6f)
            {
                side = Vector3.Cross(aim, Vector3.right);
            }
            side = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim) * side.normalized;
            return Quaternion.AngleAxis(UnityEngine.Random.Range(minSpread, maxSpread), side) * aim;
        }

        private void FireSingle(Vector3 start, Vector3 dir)
        {
            int mask = stopperMask | LayerIndex.entityPrecise.mask;
            var hits = new List<RaycastHit>(Physics.RaycastAll(new Ray(start, dir), maxDistance, mask, QueryTriggerInteraction.Collide));
            if (radius > 0f && Physics.SphereCast(start, radius, dir, out RaycastHit wide, maxDistance, mask, QueryTriggerInteraction.Collide)
                && !hits.Any(h => h.collider == wide.collider))
            {
                hits.Add(wide);
            }
            FilterCallback filter = filterCallback ?? defaultFilterCallback;
            Vector3 end = start + dir * maxDistance;
            foreach (RaycastHit h in hits.OrderBy(h => h.distance))
            {
                // Bodies are hit through their hurtboxes, never through their movement capsules.
                if (!h.collider || (h.collider is CapsuleCollider && h.collider.GetComponent<CharacterBody>()))
                {
                    continue;
                }
                HurtBox hurtBox = h.collider.GetComponent<HurtBox>();
                var hit = new BulletHit
                {
                    entityObject = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : h.collider.gameObject,
                    collider = h.collider,
                    hitHurtBox = hurtBox,
                    point = h.point,
                    surfaceNormal = h.normal,
                    direction = dir,
                    distance = h.distance
                };
                if (!filter(this, ref hit))
                {
                    continue;
                }
                end = hit.point;
                ProcessHit(ref hit);
                break;
            }
            if (tracerEffectPrefab)
            {
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, rotation = Util.QuaternionSafeLookRotation(end - start) }, false);
            }
        }

        private void ProcessHit(ref BulletHit hit)
        {
            if (hitEffectPrefab)
            {
                Quaternion facing = Util.QuaternionSafeLookRotation(HitEffectNormal ? hit.surfaceNormal : -hit.direction);
                EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = hit.point, rotation = facing }, false);
            }
            HealthComponent victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            TeamComponent ownerTeam = owner ? owner.GetComponent<TeamComponent>() : null;
            if (!victim || !victim.alive || (ownerTeam && ownerTeam.teamIndex != TeamIndex.None && hit.hitHurtBox.teamIndex == ownerTeam.teamIndex))
            {
                return;
            }
            float falloff = falloffModel == FalloffModel.DefaultBullet
                ? Mathf.Lerp(1f, 0.5f, (hit.distance - 25f) / 35f)
                : 1f;
            var damageInfo = new DamageInfo
            {
                attacker = owner,
                inflictor = weapon,
                damage = damage * falloff,
                crit = isCrit,
                position = hit.point,
                force = hit.direction * (force * falloff),
                procCoefficient = procCoefficient,
                damageType = damageType,
                damageColorIndex = damageColorIndex
            };
            GlobalEventManager.Hit(victim, damageInfo);
        }
    }

    /// <summary>Finds bullseye hurtboxes of the chosen teams in a cone, in range and in sight.</summary>
    public class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
            Angle
        }

        private readonly List<(HurtBox box, float distance, float angle)> _candidates = new List<(HurtBox, float, float)>();

        public TeamMask teamMaskFilter = TeamMask.GetUnprotectedTeams(TeamIndex.None);
        public bool filterByLoS = true;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public SortMode sortMode = SortMode.Distance;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;

        public void RefreshCandidates()
        {
            _candidates.Clear();
            foreach (HurtBox box in HurtBox.Live)
            {
                if (!box || !box.isBullseye || !box.healthComponent || !box.healthComponent.alive || !teamMaskFilter.HasTeam(box.teamIndex))
                {
                    continue;
                }
                Vector3 offset = box.transform.position - searchOrigin;
                float distance = offset.magnitude;
                float angle = searchDirection.sqrMagnitude > 0f ? Vector3.Angle(searchDirection, offset) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter)
                {
                    continue;
                }
                if (filterByLoS && distance > 0f
                    && Physics.Raycast(searchOrigin, offset / distance, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                _candidates.Add((box, distance, angle));
            }
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            _candidates.RemoveAll(c => c.box.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            IEnumerable<(HurtBox box, float distance, float angle)> sorted = _candidates;
            if (sortMode == SortMode.Distance)
            {
                sorted = sorted.OrderBy(c => c.distance);
            }
            else if (sortMode == SortMode.Angle)
            {
                sorted = sorted.OrderBy(c => c.angle);
            }
            return sorted.Select(c => c.box).ToList();
        }
    }

    /// <summary>The map's out-of-bounds zone: puts a body back on safe ground.</summary>
    public class MapZone : MonoBehaviour
    {
        /// <summary>Host-facing: where bodies are put back; when unset, above the world floor at their x/z.</summary>
        public Vector3? safePosition;

        public void TeleportBody(CharacterBody characterBody)
        {
            On.RoR2.MapZone.InvokeTeleportBody(TeleportBodyOriginal, this, characterBody);
        }

        private static void TeleportBodyOriginal(MapZone self, CharacterBody characterBody)
        {
            if (!characterBody)
            {
                return;
            }
            Vector3 pos = characterBody.transform.position;
            if (self && self.safePosition.HasValue)
            {
                pos = self.safePosition.Value;
            }
            else if (Physics.Raycast(new Vector3(pos.x, 5000f, pos.z), Vector3.down, out RaycastHit floor, 10000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                KinematicCharacterMotor kcm = characterBody.GetComponent<KinematicCharacterMotor>();
                float half = kcm ? kcm.CapsuleHeight * 0.5f - kcm.CapsuleYOffset : 1f;
                pos = floor.point + Vector3.up * (half + 0.1f);
            }
            characterBody.transform.position = pos;
            CharacterMotor motor = characterBody.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
            }
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;
        public Wave wave;
    }

    public class BaseConVar
    {
        private string _value;

        internal BaseConVar(string value)
        {
            _value = value;
        }

        public string GetString() => _value;
    }

    /// <summary>The game console's variables; only the volume ones exist.</summary>
    public class Console
    {
        private readonly Dictionary<string, BaseConVar> _vars = new Dictionary<string, BaseConVar>
        {
            ["volume_master"] = new BaseConVar("100"),
            ["volume_sfx"] = new BaseConVar("100")
        };

        public static Console instance { get; } = new Console();

        public BaseConVar FindConVar(string name) => name != null && _vars.TryGetValue(name, out BaseConVar v) ? v : null;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        private void OnEnable() => InstanceTracker.Add(this);

        private void OnDisable() => InstanceTracker.Remove(this);

        internal override void OnDetached()
        {
            InstanceTracker.Remove(this);
            base.OnDetached();
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;

            public void Reset() => gameObject = null;
        }

        private CharacterBody _body;

        /// <summary>The body it drives: set by the host, else the one on its own object.</summary>
        public CharacterBody body
        {
            get => _body ? _body : GetComponent<CharacterBody>();
            set => _body = value;
        }

        public Target currentEnemy = new Target();
        public float enemyAttention;

        private InputBankTest _bodyInputBank;

        /// <summary>The driven body's input: set by the host, else the body's own.</summary>
        public InputBankTest bodyInputBank
        {
            get => _bodyInputBank ? _bodyInputBank : body ? body.inputBank : null;
            set => _bodyInputBank = value;
        }

        /// <summary>Clones get their own target instead of sharing the original's.</summary>
        internal override void OnAttached()
        {
            base.OnAttached();
            currentEnemy = new Target { gameObject = currentEnemy?.gameObject };
        }

        private void OnEnable() => InstanceTracker.Add(this);

        private void OnDisable() => InstanceTracker.Remove(this);

        internal override void OnDetached()
        {
            InstanceTracker.Remove(this);
            base.OnDetached();
        }
    }
}
