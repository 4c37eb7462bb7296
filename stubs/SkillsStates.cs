// Stand-in for the game's entity states, state machines and skills, written from the plugin's calls; not the real game.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates
{
    /// <summary>Ordered: a state can be interrupted by a skill whose priority is at least the state's minimum.</summary>
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill
    }

    /// <summary>A state type kept on prefabs and skill defs; the machine makes a fresh instance of it.</summary>
    public struct SerializableEntityStateType
    {
        private Type _stateType;

        public SerializableEntityStateType(Type stateType)
        {
            _stateType = stateType;
        }

        public Type stateType => _stateType;

        internal EntityState Instantiate()
        {
            if (_stateType == null || !typeof(EntityState).IsAssignableFrom(_stateType) || _stateType.IsAbstract)
            {
                return null;
            }
            return (EntityState)Activator.CreateInstance(_stateType);
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        protected GameObject gameObject { get; private set; }
        protected Transform transform { get; private set; }
        protected CharacterBody characterBody { get; private set; }
        protected CharacterMotor characterMotor { get; private set; }
        protected CharacterDirection characterDirection { get; private set; }
        protected InputBankTest inputBank { get; private set; }
        protected SkillLocator skillLocator { get; private set; }
        protected TeamComponent teamComponent { get; private set; }
        protected CameraTargetParams cameraTargetParams { get; private set; }
        protected float fixedAge { get; set; }

        /// <summary>Local control: the body's authority, or always when the machine has no body.</summary>
        protected bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;

        /// <summary>Caches the owning body's components; called by the machine before OnEnter.</summary>
        internal void Bind(EntityStateMachine machine)
        {
            outer = machine;
            gameObject = machine.gameObject;
            transform = machine.transform;
            characterBody = machine.GetComponent<CharacterBody>();
            characterMotor = machine.GetComponent<CharacterMotor>();
            characterDirection = machine.GetComponent<CharacterDirection>();
            inputBank = machine.GetComponent<InputBankTest>();
            skillLocator = machine.GetComponent<SkillLocator>();
            teamComponent = machine.GetComponent<TeamComponent>();
            cameraTargetParams = machine.GetComponent<CameraTargetParams>();
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        protected T GetComponent<T>() where T : Component
        {
            return outer ? outer.GetComponent<T>() : null;
        }

        protected Transform GetModelTransform()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        protected Transform FindModelChild(string childName)
        {
            Transform model = GetModelTransform();
            ChildLocator childLocator = model ? model.GetComponent<ChildLocator>() : null;
            return childLocator ? childLocator.FindChild(childName) : null;
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                damageStat = characterBody.damage;
                attackSpeedStat = characterBody.attackSpeed;
            }
        }

        protected Ray GetAimRay()
        {
            return inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        protected bool RollCrit()
        {
            return characterBody && characterBody.RollCrit();
        }

        /// <summary>The stand-in has no camera to kick.</summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
        }
    }

    public class BaseSkillState : BaseState
    {
    }

    public class GenericCharacterMain : BaseState
    {
        /// <summary>The jump step; the stand-in's main state leaves jumping to the body's own code.</summary>
        public virtual void ProcessJump()
        {
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        /// <summary>Set by the death behaviour before OnEnter.</summary>
        protected internal bool isVoidDeath { get; internal set; }
    }

    public class Idle : EntityState
    {
    }
}

namespace RoR2
{
    using EntityStates;

    /// <summary>Runs one state at a time: OnEnter/FixedUpdate/Update/OnExit; changes asked for inside a state's callback happen right after it.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState _nextState;
        private int _busy;

        public EntityState state { get; private set; }

        private void Start()
        {
            if (state == null && _nextState == null)
            {
                SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
            }
        }

        private void FixedUpdate()
        {
            Run(s => s.FixedUpdate());
        }

        private void Update()
        {
            Run(s => s.Update());
        }

        private void Run(Action<EntityState> step)
        {
            if (state != null)
            {
                _busy++;
                try
                {
                    step(state);
                }
                finally
                {
                    _busy--;
                }
            }
            ApplyPending();
        }

        public void SetNextState(EntityState newNextState)
        {
            _nextState = newNextState;
            // In this stub the change is applied here at once unless a state callback is running.
            // The game's machine only stores the next state and switches to it on its next update.
            ApplyPending();
        }

        public void SetNextStateToMain()
        {
            SetNextState(mainStateType.Instantiate() ?? new Idle());
        }

        /// <summary>Changes the state at once (host-facing; the plugin goes through SetNextState).</summary>
        public void SetState(EntityState newState)
        {
            ChangeState(newState);
            ApplyPending();
        }

        /// <summary>True when a skill of this priority may replace the current state.</summary>
        internal bool CanInterrupt(InterruptPriority priority)
        {
            EntityState current = _nextState ?? state;
            if (current == null || current is Idle || current.GetType() == mainStateType.stateType)
            {
                return true;
            }
            return current.GetMinimumInterruptPriority() <= priority;
        }

        internal static EntityStateMachine FindByCustomName(GameObject obj, string name)
        {
            foreach (EntityStateMachine machine in obj.GetComponents<EntityStateMachine>())
            {
                if (machine && machine.customName == name)
                {
                    return machine;
                }
            }
            return null;
        }

        private void ApplyPending()
        {
            while (_busy == 0 && _nextState != null)
            {
                EntityState next = _nextState;
                _nextState = null;
                ChangeState(next);
            }
        }

        private void ChangeState(EntityState newState)
        {
            if (newState == null)
            {
                return;
            }
            _busy++;
            try
            {
                state?.OnExit();
                newState.Bind(this);
                state = newState;
                newState.OnEnter();
            }
            finally
            {
                _busy--;
            }
        }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        private EntityStateMachine[] stateMachines;
    }

    /// <summary>On death puts the death state on its machine and Idle on the others.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine;

        private EntityStateMachine _deathStateMachine;

        /// <summary>The machine set by the host, else the one named "Body".</summary>
        public EntityStateMachine deathStateMachine
        {
            get => _deathStateMachine ? _deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            set => _deathStateMachine = value;
        }

        internal void OnDeath(bool isVoidDeath)
        {
            EntityStateMachine machine = deathStateMachine;
            if (machine)
            {
                EntityState death = deathState.Instantiate() ?? new GenericCharacterDeath();
                if (death is GenericCharacterDeath characterDeath)
                {
                    characterDeath.isVoidDeath = isVoidDeath;
                }
                machine.SetNextState(death);
            }
            if (idleStateMachine == null)
            {
                return;
            }
            foreach (EntityStateMachine idle in idleStateMachine)
            {
                if (idle && idle != machine)
                {
                    idle.SetNextState(new Idle());
                }
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }
    }

    /// <summary>One skill slot: the loadout's variant of its family, with stock that recharges over time.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;

        private SkillFamily _skillFamily;
        private SkillFamily _resolvedFamily;
        private SkillDef _skillDef;
        private int _stock;
        private float _rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;

        public SkillDef skillDef
        {
            get
            {
                Resolve();
                return _skillDef;
            }
        }

        public int stock
        {
            get
            {
                Resolve();
                return _stock;
            }
        }

        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        private void Awake()
        {
            // A spawned copy picks its variant from the loadout again.
            _resolvedFamily = null;
        }

        /// <summary>Picks the variant the local user's loadout holds for this body and slot, and fills the stock.</summary>
        private void Resolve()
        {
            if (ReferenceEquals(_resolvedFamily, _skillFamily) && _skillDef)
            {
                return;
            }
            _resolvedFamily = _skillFamily;
            _skillDef = null;
            SkillFamily.Variant[] variants = _skillFamily ? _skillFamily.variants : null;
            if (variants == null || variants.Length == 0)
            {
                _stock = 0;
                return;
            }
            uint variant = 0;
            Loadout loadout = LocalUserManager.GetFirstLocalUser()?.userProfile?.loadout;
            if (loadout != null)
            {
                string bodyName = gameObject.name;
                if (bodyName.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    bodyName = bodyName.Substring(0, bodyName.Length - "(Clone)".Length);
                }
                BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
                int slot = Array.IndexOf(gameObject.GetComponents<GenericSkill>(), this);
                if (bodyIndex != BodyIndex.None && slot >= 0)
                {
                    variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slot);
                }
            }
            _skillDef = variants[variant < variants.Length ? (int)variant : 0].skillDef;
            _stock = maxStock;
            _rechargeStopwatch = 0f;
        }

        private void FixedUpdate()
        {
            Resolve();
            int max = maxStock;
            if (_stock >= max)
            {
                _rechargeStopwatch = 0f;
                return;
            }
            float interval = _skillDef.baseRechargeInterval;
            _rechargeStopwatch += Time.fixedDeltaTime;
            if (interval <= 0f || _rechargeStopwatch >= interval)
            {
                _rechargeStopwatch = interval > 0f ? _rechargeStopwatch - interval : 0f;
                _stock = Math.Min(max, _stock + Math.Max(1, _skillDef.rechargeStock));
            }
        }

        /// <summary>Starts the activation state on its machine when stock and the machine's current state allow.</summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!def || _stock < def.requiredStock)
            {
                return false;
            }
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (!machine || !machine.CanInterrupt(def.interruptPriority))
            {
                return false;
            }
            EntityState newState = def.activationState.Instantiate();
            if (newState == null)
            {
                return false;
            }
            DeductStock(def.stockToConsume);
            machine.SetNextState(newState);
            return true;
        }

        public void DeductStock(int count)
        {
            Resolve();
            _stock = Math.Max(0, _stock - count);
        }
    }
}

namespace RoR2.Skills
{
    using EntityStates;

    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation;
        public bool isCombatSkill;
        public bool mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
