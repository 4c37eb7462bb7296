/*
 * Main flight state for the bike. On entry it gives the motor an anti-gravity granter so that
 * flight, not gravity, drives vertical movement. Each fixed tick it toggles sprint on a new press,
 * steps the OppressorFlightController on the authority, and fires skills from held inputs.
 * Secondary fire is gated by the lock-on tracker, the sticky-bomb special is never fired from
 * here, and jumping is ignored.
 */
using EntityStates;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;

namespace OppressorMk2.SkillStates
{
    public sealed class OppressorMain : GenericCharacterMain
    {
        private OppressorFlightController _flight;
        private OppressorLockOnTracker _lockTracker;
        private bool _sprintWasDown;

        public override void OnEnter()
        {
            base.OnEnter();
            _flight = GetComponent<OppressorFlightController>();
            _lockTracker = GetComponent<OppressorLockOnTracker>();

            if (characterMotor)
            {
                // CharacterGravityParameters is a struct, so it is copied, changed and written
                // back; one channeled anti-gravity granter suspends the motor's gravity.
                CharacterGravityParameters gravityParameters = characterMotor.gravityParameters;
                gravityParameters.channeledAntiGravityGranterCount = 1;
                characterMotor.gravityParameters = gravityParameters;
            }
        }

        public override void FixedUpdate()
        {
            // base.FixedUpdate is not called, so fixedAge is advanced here by hand.
            fixedAge += Time.fixedDeltaTime;

            // Sprint toggles on each new press.
            if (isAuthority && inputBank && characterBody)
            {
                bool sprintDown = inputBank.sprint.down;
                // Edge-detected: holding sprint flips isSprinting only once, on the tick the
                // button goes down.
                if (sprintDown && !_sprintWasDown)
                    characterBody.isSprinting = !characterBody.isSprinting;
                _sprintWasDown = sprintDown;
            }

            if (isAuthority && _flight)
            {
                _flight.StepFlight(Time.fixedDeltaTime);
            }
            HandleSkillInputs();
        }

        private void HandleSkillInputs()
        {
            if (!isAuthority || !inputBank || !skillLocator)
            {
                return;
            }

            if (inputBank.skill1.down && skillLocator.primary)
            {
                skillLocator.primary.ExecuteIfReady();
            }

            if (inputBank.skill2.down && skillLocator.secondary)
            {
                // With no tracker the secondary fires freely; with a tracker it waits until
                // CanFireMissileNow is true.
                if (!_lockTracker || _lockTracker.CanFireMissileNow)
                {
                    skillLocator.secondary.ExecuteIfReady();
                }
            }

            if (inputBank.skill3.down && skillLocator.utility)
            {
                skillLocator.utility.ExecuteIfReady();
            }

            // The special is skipped when it is the sticky-bomb skill def, so that variant is
            // never executed by this state.
            if (inputBank.skill4.down && skillLocator.special
                && skillLocator.special.skillDef != Content.OppressorSurvivor.StickyBombSkillDef)
            {
                skillLocator.special.ExecuteIfReady();
            }
        }

        public override void ProcessJump()
        {
            // Intentionally disabled.
        }
    }
}
