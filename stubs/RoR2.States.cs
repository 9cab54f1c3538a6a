// Stand-in for the game's entity states and skills: EntityState/BaseState/BaseSkillState, the state machine,
// SkillDef/SkillFamily/GenericSkill/SkillLocator, the Mage states the mod reads or runs, and the survivor pod.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Death = 7
    }
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public Type stateType { get; set; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }
    /// <summary>A state run by an EntityStateMachine; its components are looked up on the machine's GameObject.</summary>
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => true;
        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
    /// <summary>The state a machine rests in.</summary>
    public partial class Idle : EntityState
    {
    }
    /// <summary>Adds the body's stats (read on enter), aim, crit roll and team.</summary>
    public partial class BaseState : EntityState
    {
        public float damageStat;
        public float attackSpeedStat = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
        }
        /// <summary>The body's InputBankTest aim, else the transform's forward.</summary>
        public Ray GetAimRay()
        {
            var bank = GetComponent<InputBankTest>();
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }
        public bool RollCrit()
        {
            var body = characterBody;
            return body && body.RollCrit();
        }
        public TeamIndex GetTeam()
        {
            var team = GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }
    }
    public partial class BaseSkillState : BaseState
    {
    }
}

namespace EntityStates.Mage
{
    /// <summary>The Mage's hover: shows the model's "JetOn" child while running, hides it on exit.</summary>
    public partial class JetpackOn : BaseState
    {
        public Transform jetOnEffect;
        public override void OnEnter()
        {
            base.OnEnter();
            var locator = modelLocator;
            var model = locator ? locator.modelTransform : null;
            var children = model ? model.GetComponent<ChildLocator>() : null;
            jetOnEffect = children ? children.FindChild("JetOn") : null;
            if (!jetOnEffect) return;
            jetOnEffect.gameObject.SetActive(true);
            foreach (var particles in jetOnEffect.GetComponentsInChildren<ParticleSystem>()) particles.Play();
        }
        public override void OnExit()
        {
            if (jetOnEffect) jetOnEffect.gameObject.SetActive(false);
            base.OnExit();
        }
    }
    /// <summary>Held for its Wwise event names only.</summary>
    public partial class FlyUpState : BaseState
    {
        public static string beginSoundString = "Play_mage_shift_start";
        public static string endSoundString = "Play_mage_shift_stop";
    }
}

namespace EntityStates.Mage.Weapon
{
    /// <summary>Held for its Wwise event name only.</summary>
    public partial class FireFireBolt : BaseState
    {
        public string attackSoundString = "Play_mage_m1_shoot";
    }
    /// <summary>Held for its Wwise event name only.</summary>
    public partial class ChargeNovabomb : BaseState
    {
        public string chargeSoundString = "Play_mage_m2_charge";
    }
}

namespace EntityStates.SurvivorPod
{
    // Marker states of the pod's "Main" machine; the host's pod sequence sets them in order.
    public partial class Descent : EntityState
    {
    }
    public partial class Landed : EntityState
    {
    }
    public partial class PreRelease : EntityState
    {
    }
    public partial class Release : EntityState
    {
    }
}

namespace RoR2
{
    /// <summary>
    /// Runs one state at a time: the initial state is entered in Start; the state's FixedUpdate and Update run
    /// from the machine's; a next state set with SetNextState replaces it before the next tick.
    /// </summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
        public EntityStates.EntityState state { get; private set; }
        private EntityStates.EntityState nextState;
        private void Start()
        {
            if (state != null) return;
            var type = initialStateType.stateType ?? mainStateType.stateType;
            if (type != null) SetState(EntityStateCatalog.InstantiateState(type));
        }
        /// <summary>Exits the running state and enters the new one now.</summary>
        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }
        public void SetNextState(EntityStates.EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }
        public void SetNextStateToMain()
        {
            SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType ?? typeof(EntityStates.Idle)));
        }
        /// <summary>True when the pending (else running) state lets a request of that priority in.</summary>
        public bool CanInterruptState(EntityStates.InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }
    }
    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }
    /// <summary>
    /// A skill slot: fires its SkillDef's state on the named machine, spends stock, and recharges one
    /// rechargeStock per baseRechargeInterval of fixed time (with beginSkillCooldownOnSkillEnd, only once that state ended).
    /// </summary>
    public partial class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public int stock;
        public float cooldownRemaining;
        private SkillDef assigned;
        private EntityStateMachine castMachine;
        private EntityStates.EntityState castState;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef =>
            _skillFamily && _skillFamily.variants != null && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
        // A new SkillDef in the slot (the family was replaced) starts with full stock.
        private SkillDef Current()
        {
            var def = skillDef;
            if (def == assigned) return def;
            assigned = def;
            stock = def ? def.baseMaxStock : 0;
            cooldownRemaining = 0f;
            castMachine = null;
            castState = null;
            return def;
        }
        /// <summary>Enters the skill's state if stock and the machine's running state allow it; true when it did.</summary>
        public bool ExecuteIfReady()
        {
            var def = Current();
            if (!def || stock < def.requiredStock || def.activationState.stateType == null) return false;
            var machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (!machine || !machine.CanInterruptState(def.interruptPriority)) return false;
            var state = EntityStateCatalog.InstantiateState(def.activationState.stateType);
            stock -= def.stockToConsume;
            if (cooldownRemaining <= 0f) cooldownRemaining = def.baseRechargeInterval;
            castMachine = machine;
            castState = state;
            machine.SetState(state);
            return true;
        }
        private void FixedUpdate()
        {
            var def = Current();
            if (!def || stock >= def.baseMaxStock) { cooldownRemaining = 0f; return; }
            if (def.beginSkillCooldownOnSkillEnd && castMachine && castMachine.state == castState) return;
            cooldownRemaining -= Time.fixedDeltaTime;
            if (cooldownRemaining > 0f) return;
            stock = Mathf.Min(def.baseMaxStock, stock + def.rechargeStock);
            cooldownRemaining = stock < def.baseMaxStock ? def.baseRechargeInterval : 0f;
        }
    }
    public partial class SurvivorPodController : MonoBehaviour
    {
        public Transform cameraBone;
    }
    /// <summary>A seat holding one passenger body; ejecting moves it to exitPosition and raises the exit event.</summary>
    public partial class VehicleSeat : MonoBehaviour
    {
        public Transform exitPosition;
        public string exitVehicleContextString;
        public UnityEvent onPassengerExitUnityEvent = new UnityEvent();
        private GameObject passengerBodyObject;
        public void AssignPassenger(GameObject bodyObject)
        {
            passengerBodyObject = bodyObject;
        }
        public void EjectPassenger()
        {
            var body = passengerBodyObject;
            if (!body) return;
            passengerBodyObject = null;
            if (exitPosition)
            {
                var motor = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                if (motor) motor.SetPosition(exitPosition.position, true);
                else body.transform.position = exitPosition.position;
            }
            onPassengerExitUnityEvent.Invoke();
        }
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public EntityStates.InterruptPriority interruptPriority = EntityStates.InterruptPriority.Any;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
    }
    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
    }
}
