/*
 * Builds and registers a playable survivor for the game. It clones the stock Commando body, strips
 * out its model and skill slots, and rebuilds them around a bike model assembled in code. It then
 * adds a separate lobby display prefab, skill families, one skin per rider profile and the
 * SurvivorDef. Init runs each step once in a fixed order, because later steps read the static
 * BodyPrefab, DisplayPrefab and livery skill family that earlier ones produce.
 * BuildBikeModelHierarchy serves both the body and the lobby builds, which differ only in scale
 * and the lobby flag. The body index and livery slot index need the finished body catalog, so a
 * hook on BodyCatalog.Init fills them in later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using HG.BlendableTypes;
using KinematicCharacterController;
using OppressorMk2.Assets;
using OppressorMk2.Components;
using OppressorMk2.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace OppressorMk2.Content
{
    public static class OppressorSurvivor
    {
        /// <summary>
        /// Set by the build steps inside Init and read by the later steps; all of these stay null
        /// until Init has run.
        /// </summary>
        public static GameObject BodyPrefab { get; private set; }
        public static GameObject DisplayPrefab { get; private set; }
        public static SurvivorDef OppressorSurvivorDef { get; private set; }
        public static SkillDef StickyBombSkillDef { get; private set; }
        public static SkillDef OrbitalCannonSkillDef { get; private set; }
        /// <summary>
        /// Stays BodyIndex.None until the BodyCatalog.Init hook runs after the catalog has been
        /// built.
        /// </summary>
        public static BodyIndex OppressorBodyIndex { get; private set; } = BodyIndex.None;
        /// <summary>
        /// Position of the livery GenericSkill among the body prefab's GenericSkill components. It
        /// is -1 until resolved, and stays -1 if no slot carries the livery family.
        /// </summary>
        public static int LiverySkillSlotIndex { get; private set; } = -1;

        /// <summary>
        /// Uniform scale of the bike pivot in the playable body; the lobby display uses
        /// DisplayModelScale instead. The pivot's height scales with it, e.g. 0.78 × 1.12 ≈ 0.874
        /// units above the model root.
        /// </summary>
        public const float ModelScale = 1.12f;
        public const float DisplayModelScale = 1.05f;
        /// <summary>
        /// Shared by the CapsuleCollider and the KinematicCharacterMotor so both use the same
        /// shape. Half the height, 1.075, is the downward offset given to the model base in
        /// BuildBodyPrefab.
        /// </summary>
        public const float CapsuleHeight = 2.15f;
        public const float CapsuleRadius = 0.82f;

        /// <summary>
        /// Order matters. RegisterSkills reads BodyPrefab and the livery skill family,
        /// RegisterSkins needs both prefabs, and RegisterSurvivor wires both prefabs into the
        /// SurvivorDef. Each call clones new prefabs and adds another catalog hook.
        /// </summary>
        public static void Init()
        {
            RegisterLanguage();
            OppressorLiveries.RegisterLiveryLoadoutSlot();
            BuildBodyPrefab();
            BuildDisplayPrefab();
            RegisterSkills();
            RegisterSkins();
            RegisterSurvivor();
            // Only index resolution waits for the catalog; all prefab and skill work above happens
            // immediately.
            On.RoR2.BodyCatalog.Init += BodyCatalog_Init;
        }

        /// <summary>
        /// Wraps the original coroutine. Yielding orig() lets the catalog finish building before
        /// the body is looked up by the name given to the clone. After that, the livery slot index
        /// is resolved against the same prefab.
        /// </summary>
        private static System.Collections.IEnumerator BodyCatalog_Init(On.RoR2.BodyCatalog.orig_Init orig)
        {
            yield return orig();
            OppressorBodyIndex = BodyCatalog.FindBodyIndex("OppressorMk2Body");
            ResolveLiverySlotIndex();
        }

        /// <summary>
        /// Returns at once if BodyPrefab was never built. Otherwise it scans GenericSkill
        /// components in GetComponents order and keeps the first whose family is the livery family,
        /// so the result depends on the order RegisterSkills adds slots.
        /// </summary>
        private static void ResolveLiverySlotIndex()
        {
            if (!BodyPrefab) return;
            var genericSkills = BodyPrefab.GetComponents<GenericSkill>();
            for (int i = 0; i < genericSkills.Length; i++)
            {
                if (genericSkills[i] && genericSkills[i].skillFamily == OppressorLiveries.LiverySkillFamily)
                {
                    LiverySkillSlotIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Registers every display token that the body, skills, skins and survivor entry refer to.
        /// A token renamed here must also be renamed where it is assigned in the build and register
        /// methods.
        /// </summary>
        private static void RegisterLanguage()
        {
            LanguageAPI.Add("OPPRESSOR_BODY_NAME", "Oppressor Mk II");
            LanguageAPI.Add("OPPRESSOR_BODY_SUBTITLE", "Pegassi Jet Hoverbike");
            LanguageAPI.Add("OPPRESSOR_BODY_DESC", "The Pegassi Oppressor Mk II is a weighty, jet-powered weaponized hoverbike piloted by selectable Risk of Rain 2 survivors.\n\n<color=#45D6FF>Passive (Turbine Routing):</color> High base speed with 2x2 Hover/Jet flight and Lift Fuel. Bonus movement speed compresses lightly into top speed while feeding ~82% into Max Lift Fuel, identical-time ground recharge, and tighter thruster authority. Immune to fall damage; high-speed wall slams deal non-lethal crash damage while Jet-speed rams punt enemies.\n\n<color=#45D6FF>Primary:</color> Agile Gimbaled Nose MG (100% dmg) with wide forward/upward cone that can detonate planted Sticky Bombs.\n\n<color=#45D6FF>Secondary:</color> 10-charge Homing/Dumbfire Missile rack (600% dmg, fires every 0.6s scaling with Attack Speed) with passive GTA lock-on and Pocket I.C.B.M. scaling.\n\n<color=#45D6FF>Utility:</color> Countermeasure Flares delete enemy projectiles, divert enemy targeting, and trigger a long-range supersonic WASD Vector Snap.\n\n<color=#45D6FF>Special:</color> Momentum-inherited Sticky Bombs (2 charges, 3,000% dmg each; Tap R to throw, Hold R or shoot to detonate) or a Sticky-Tracker Orbital Cannon that obliterates a full skybox-to-ground vertical column.");
            LanguageAPI.Add("OPPRESSOR_BODY_OUTRO", "..and so the turbine scream faded over the skyline.");
            LanguageAPI.Add("OPPRESSOR_BODY_LORE", "Imported straight from an orbital Warstock cache into Petrichor V, the Pegassi Oppressor Mk II turns any survivor into an airborne menace.");
            
            LanguageAPI.Add("OPPRESSOR_PASSIVE_NAME", "Turbine Routing");
            LanguageAPI.Add("OPPRESSOR_PASSIVE_DESC", "Toggle Sprint to switch between snappy <style=cIsUtility>Hover Mode</style> and weighty <style=cIsUtility>Jet Mode</style> with <style=cIsUtility>Lift Fuel</style> (recharges on ground). Bonus movement speed compresses lightly into raw speed while scaling <style=cIsUtility>Max Fuel, Regen, and Braking Authority</style>. Immune to fall damage; Jet-speed nose impacts ram enemies (<style=cIsDamage>150%+</style>) while head-on wall slams deal non-lethal crash damage.");
            
            LanguageAPI.Add("OPPRESSOR_PRIMARY_NAME", "Gimbaled Nose MG");
            LanguageAPI.Add("OPPRESSOR_PRIMARY_DESC", "<style=cIsUtility>Agile.</style> Fire rapid twin nose machine gun rounds toward your crosshair for <style=cIsDamage>100% damage</style>. Can shoot and detonate your own <style=cIsDamage>Sticky Bombs</style>.");
            
            LanguageAPI.Add("OPPRESSOR_SECONDARY_NAME", "Homing Missiles");
            LanguageAPI.Add("OPPRESSOR_SECONDARY_DESC", "<style=cIsUtility>Agile.</style> Hold up to <style=cIsUtility>10</style> missiles (regenerates 1 every 4s; fires every 0.6s scaling with Attack Speed). Aiming near an enemy passively acquires a GTA <style=cIsDamage>lock-on</style>. Launches an agile homing missile or dumbfire rocket for <style=cIsDamage>600% damage</style>. Fully scales with <style=cIsDamage>Pocket I.C.B.M.</style>");
            
            LanguageAPI.Add("OPPRESSOR_UTILITY_NAME", "Countermeasure Flares");
            LanguageAPI.Add("OPPRESSOR_UTILITY_DESC", "<style=cIsUtility>Agile.</style> Launch 8 burning magnesium flares (4 left, 4 right) to your front and flanks that <style=cIsUtility>delete nearby enemy projectiles</style> and briefly divert enemy targeting, while executing a long-range supersonic <style=cIsUtility>Vector Snap</style> dodge toward your movement input.");
            
            LanguageAPI.Add("OPPRESSOR_SPECIAL_C4_NAME", "Sticky Bombs");
            LanguageAPI.Add("OPPRESSOR_SPECIAL_C4_DESC", "<style=cIsUtility>Agile.</style> Hold 2 charges (7s recharge). <style=cIsUtility>Tap</style> to hurl momentum-inherited C4 bricks that stick to terrain and enemies (max 5 active). <style=cIsUtility>Hold</style> (or tap at 0 charges, or shoot them) to detonate all active bricks for <style=cIsDamage>3,000% damage</style> each. Lysate Cell adds charges and active cap.");
            
            LanguageAPI.Add("OPPRESSOR_SPECIAL_ORBITAL_NAME", "Orbital Cannon");
            LanguageAPI.Add("OPPRESSOR_SPECIAL_ORBITAL_DESC", "<style=cIsUtility>Agile.</style> Fire a <style=cIsUtility>sticky orbital tracker</style> that attaches to terrain or moving enemies. After a <style=cIsDamage>10.0s</style> satellite charge-up, obliterate a full <style=cIsDamage>skybox-to-ground vertical column</style> for <style=cIsDamage>12,000% damage</style>.");
            
            // Skin name tokens are built from the profile Id in upper case, e.g. an Id of "ace"
            // gives OPPRESSOR_SKIN_ACE_NAME. RegisterSkins builds the same string, so the two
            // formats must stay identical.
            foreach (var profile in OppressorRiderRoster.All)
            {
                LanguageAPI.Add("OPPRESSOR_SKIN_" + profile.Id.ToUpperInvariant() + "_NAME", "Rider: " + profile.DisplayName);
            }
        }

        /// <summary>
        /// Carries the pieces made by BuildBikeModelHierarchy back to the caller. The body build
        /// uses the model root and character model; the display build uses the model root.
        /// </summary>
        private sealed class BikeBuildResult
        {
            public GameObject ModelRoot;
            public Transform BikeVisualPivot;
            public SkinnedMeshRenderer[] PartRenderers;
            public string[] PartTags;
            public Transform[] BoneTransforms;
            public CharacterModel CharacterModel;
            public ChildLocator ChildLocator;
            public OppressorRiderRig RiderRig;
            public OppressorBikeVisuals BikeVisuals;
        }

        /// <summary>
        /// Builds mdlOppressor under modelBase: a scaled pivot holding the asset pack's bone
        /// hierarchy, one skinned renderer per bike part, a ChildLocator of named anchors, a
        /// CharacterModel, and the rider rig and bike visuals. isLobby picks the display scale and
        /// is passed on to both components.
        /// </summary>
        private static BikeBuildResult BuildBikeModelHierarchy(Transform modelBase, bool isLobby)
        {
            float scale = isLobby ? DisplayModelScale : ModelScale;
            GameObject mdlOppressor = new GameObject("mdlOppressor");
            mdlOppressor.transform.SetParent(modelBase, false);
            mdlOppressor.transform.localPosition = Vector3.zero;
            mdlOppressor.transform.localRotation = Quaternion.identity;
            mdlOppressor.transform.localScale = Vector3.one;

            GameObject pivotGo = new GameObject("BikeVisualPivot");
            pivotGo.transform.SetParent(mdlOppressor.transform, false);
            // Raising the pivot by 0.78 × scale keeps the lift proportional to model size: about
            // 0.874 in play and 0.819 in the lobby.
            pivotGo.transform.localPosition = new Vector3(0f, 0.78f * scale, 0f);
            pivotGo.transform.localRotation = Quaternion.identity;
            pivotGo.transform.localScale = Vector3.one * scale;

            var bones = OppressorAssetPack.BikeBones;
            // Bones are created in one pass and parented in a second, so a ParentIndex may point
            // at a bone that appears later in the list.
            Transform[] boneTransforms = new Transform[bones.Count];
            for (int i = 0; i < bones.Count; i++)
            {
                GameObject boneGo = new GameObject(bones[i].Name);
                boneTransforms[i] = boneGo.transform;
            }

            // Linear search by name that returns the first match. An absent name falls back to the
            // pivot, so every anchor below is non-null even if the asset pack lacks that bone.
            Transform FindBone(string name)
            {
                for (int i = 0; i < boneTransforms.Length; i++)
                {
                    if (boneTransforms[i].name == name) return boneTransforms[i];
                }
                return pivotGo.transform;
            }

            for (int i = 0; i < bones.Count; i++)
            {
                int parentIdx = bones[i].ParentIndex;
                // A negative or out-of-range parent index attaches the bone straight to the pivot
                // as a root. Parenting uses worldPositionStays false, so the pose values that
                // follow are taken as local to that parent.
                boneTransforms[i].SetParent(parentIdx >= 0 && parentIdx < boneTransforms.Length ? boneTransforms[parentIdx] : pivotGo.transform, false);
                boneTransforms[i].localPosition = bones[i].LocalPosition;
                boneTransforms[i].localRotation = bones[i].LocalRotation;
                boneTransforms[i].localScale = bones[i].LocalScale;
            }

            var parts = OppressorAssetPack.BikeParts;
            // Default materials come from livery 0 and rider 0's accent colour. The array is read
            // by part index, so materials[i] belongs to parts[i].
            Material[] materials = OppressorAssetPack.CreateBikeMaterialArray(OppressorLiveries.Get(0), OppressorRiderRoster.Get(0).AccentColor);

            SkinnedMeshRenderer[] partRenderers = new SkinnedMeshRenderer[parts.Count];
            string[] partTags = new string[parts.Count];
            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[parts.Count];

            for (int i = 0; i < parts.Count; i++)
            {
                GameObject partGo = new GameObject("BikePart_" + parts[i].MaterialTag);
                partGo.transform.SetParent(pivotGo.transform, false);
                SkinnedMeshRenderer smr = partGo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = parts[i].Mesh;
                // Every part shares the full bone array, so each mesh's bone weights index into
                // the asset pack's bone order. boneTransforms[0] is the root, which requires at
                // least one bone whenever a part exists.
                smr.bones = boneTransforms;
                smr.rootBone = boneTransforms[0];
                smr.updateWhenOffscreen = true;
                smr.sharedMaterial = materials[i];
                partRenderers[i] = smr;
                partTags[i] = parts[i].MaterialTag;
                // Each part also becomes a CharacterModel renderer entry with shadows on and
                // overlays allowed. The skins later copy these entries as their renderer infos.
                rendererInfos[i] = new CharacterModel.RendererInfo
                {
                    renderer = smr,
                    defaultMaterial = materials[i],
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            // Any of these bone names missing from the asset pack silently resolves to the pivot
            // through FindBone.
            Transform seatBone = FindBone("seat_f");
            Transform gripLBone = FindBone("hbgrip_l");
            Transform gripRBone = FindBone("hbgrip_r");
            Transform weaponLBone = FindBone("weapon_1a");
            Transform weaponRBone = FindBone("weapon_1b");
            Transform missileLBone = FindBone("weapon_2a");
            Transform missileRBone = FindBone("weapon_2b");
            Transform flareBone = FindBone("countermeasure");
            Transform chassisBone = FindBone("chassis");

            // The exhaust anchor is parented to the chassis bone so it follows chassis movement.
            // It is offset along the bone's local negative Z.
            GameObject thrustGo = new GameObject("JetTurbineExhaustAnchor");
            thrustGo.transform.SetParent(chassisBone, false);
            thrustGo.transform.localPosition = new Vector3(0f, -0.072f, -1.21f);
            thrustGo.transform.localRotation = Quaternion.identity;
            Transform jetExhaustAnchor = thrustGo.transform;

            ChildLocator childLocator = mdlOppressor.AddComponent<ChildLocator>();
            // transformPairs is non-public, so it is written by reflection. If the field is not
            // found, the locator keeps no names and lookups by these names find nothing.
            FieldInfo transformPairsField = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic);
            transformPairsField?.SetValue(childLocator, new ChildLocator.NameTransformPair[]
            {
                new ChildLocator.NameTransformPair { name = "Opp_MuzzleMG_L", transform = weaponLBone },
                new ChildLocator.NameTransformPair { name = "Opp_MuzzleMG_R", transform = weaponRBone },
                new ChildLocator.NameTransformPair { name = "Opp_MuzzleMissile_L", transform = missileLBone },
                new ChildLocator.NameTransformPair { name = "Opp_MuzzleMissile_R", transform = missileRBone },
                new ChildLocator.NameTransformPair { name = "Opp_Countermeasure", transform = flareBone },
                new ChildLocator.NameTransformPair { name = "Opp_Thrust", transform = jetExhaustAnchor },
                new ChildLocator.NameTransformPair { name = "Opp_Seat", transform = seatBone }
            });

            CharacterModel characterModel = mdlOppressor.AddComponent<CharacterModel>();
            // The first part renderer becomes the main skinned mesh renderer, again through a
            // non-public field. This is skipped when the asset pack has no parts.
            if (partRenderers.Length > 0)
            {
                FieldInfo mainRendererField = typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
                mainRendererField?.SetValue(characterModel, partRenderers[0]);
            }
            characterModel.baseRendererInfos = rendererInfos;
            characterModel.autoPopulateLightInfos = true;

            // The rider rig is added before the visuals because the visuals' Initialize takes the
            // rig. Both receive the same pivot and isLobby flag.
            OppressorRiderRig riderRig = mdlOppressor.AddComponent<OppressorRiderRig>();
            riderRig.InitializeBikeBase(pivotGo.transform, seatBone, gripLBone, gripRBone, partRenderers, partTags, characterModel, childLocator, isLobby);

            OppressorBikeVisuals visuals = mdlOppressor.AddComponent<OppressorBikeVisuals>();
            // Passes null instead of a renderer when there are no parts.
            visuals.Initialize(pivotGo.transform, boneTransforms, partRenderers.Length > 0 ? partRenderers[0] : null, riderRig, jetExhaustAnchor, isLobby);

            return new BikeBuildResult
            {
                ModelRoot = mdlOppressor,
                BikeVisualPivot = pivotGo.transform,
                PartRenderers = partRenderers,
                PartTags = partTags,
                BoneTransforms = boneTransforms,
                CharacterModel = characterModel,
                ChildLocator = childLocator,
                RiderRig = riderRig,
                BikeVisuals = visuals
            };
        }

        /// <summary>
        /// Builds the playable body by cloning the stock Commando body and replacing its model,
        /// stats, crosshair, collision, hurtbox, aim origin, camera, state machines and death
        /// handling. It then registers the body with ContentAddition.
        /// </summary>
        private static void BuildBodyPrefab()
        {
            var commandoPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            BodyPrefab = PrefabAPI.InstantiateClone(commandoPrefab, "OppressorMk2Body");

            var modelLocator = BodyPrefab.GetComponent<ModelLocator>();
            var baseTransform = modelLocator.modelBaseTransform;
            // Children are destroyed from the last index down, because DestroyImmediate removes a
            // child at once and would shift later indices in a forward loop. This clears the whole
            // inherited model.
            for (int i = baseTransform.childCount - 1; i >= 0; i -= 1)
            {
                UnityEngine.Object.DestroyImmediate(baseTransform.GetChild(i).gameObject);
            }

            // −1.075 is half of CapsuleHeight (2.15). It puts the model base at the bottom of the
            // collision capsule, whose center is set to the body origin below.
            baseTransform.localPosition = new Vector3(0f, -1.075f, 0f);
            baseTransform.localRotation = Quaternion.identity;
            baseTransform.localScale = Vector3.one;

            var bikeBuild = BuildBikeModelHierarchy(baseTransform, false);
            modelLocator.modelTransform = bikeBuild.ModelRoot.transform;
            modelLocator.modelBaseTransform = baseTransform;
            modelLocator.dontReleaseModelOnDeath = false;
            modelLocator.autoUpdateModelTransform = true;
            modelLocator.normalizeToFloor = false;
            modelLocator.noCorpse = true;
            bikeBuild.CharacterModel.body = BodyPrefab.GetComponent<CharacterBody>();
            // CharacterDirection is set not to drive from root rotation or direct pitch, and its
            // moveVector starts at zero.
            var directionComp = BodyPrefab.GetComponent<CharacterDirection>();
            if (directionComp)
            {
                directionComp.driveFromRootRotation = false;
                directionComp.shouldDirectPitch = false;
                directionComp.moveVector = Vector3.zero;
            }

            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.name = "OppressorMk2Body";
            body.baseNameToken = "OPPRESSOR_BODY_NAME";
            body.subtitleNameToken = "OPPRESSOR_BODY_SUBTITLE";
            body.portraitIcon = OppressorAssetPack.Textures["icon_survivor"];
            body.bodyColor = new Color(0.22f, 0.78f, 0.96f);
            // Per-level gains are fixed fractions of the base values: 40.5 is 30% of 135 health,
            // 0.2 is 20% of 1.0 regen, and 2.4 is 20% of 12 damage.
            body.baseMaxHealth = 135f;
            body.levelMaxHealth = 40.5f;
            body.baseRegen = 1.0f;
            body.levelRegen = 0.2f;
            body.baseArmor = 0f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1.0f;
            body.baseCrit = 1f;
            // Base speed is 7 × 1.5 = 10.5. The sprint multiplier is about 11/7, so sprinting
            // reaches about 10.5 × 11/7 = 16.5.
            body.baseMoveSpeed = 7.0f * 1.5f;
            body.sprintingSpeedMultiplier = 1.5714285f;
            body.baseAcceleration = 45f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            // Plain assignment replaces every flag inherited from the clone, leaving only
            // IgnoreFallDamage.
            body.bodyFlags = CharacterBody.BodyFlags.IgnoreFallDamage;
            body.preferredPodPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/SurvivorPod/SurvivorPod.prefab").WaitForCompletion();

            var smgCrosshairPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Toolbot/SMGCrosshair.prefab").WaitForCompletion();
            if (smgCrosshairPrefab)
            {
                // The false argument keeps this crosshair clone out of network registration. Only
                // the x and y scale of each spread sprite target are halved, e.g. 1 × 1 becomes
                // 0.5 × 0.5, and z is untouched.
                var customCrosshair = PrefabAPI.InstantiateClone(smgCrosshairPrefab, "OppressorCrosshair", false);
                var crosshairCtrl = customCrosshair.GetComponent<CrosshairController>();
                if (crosshairCtrl && crosshairCtrl.spriteSpreadPositions != null)
                {
                    for (int i = 0; i < crosshairCtrl.spriteSpreadPositions.Length; i++)
                    {
                        RectTransform target = crosshairCtrl.spriteSpreadPositions[i].target;
                        if (target)
                        {
                            Vector3 scale = target.localScale;
                            target.localScale = new Vector3(scale.x * 0.5f, scale.y * 0.5f, scale.z);
                        }
                    }
                }
                // If the prefab fails to load, the body keeps the crosshair inherited from the
                // clone. If the prefab has no controller, the clone is still assigned, just
                // unscaled.
                body.defaultCrosshairPrefab = customCrosshair;
                body.sprintCrosshairPrefabOverride = customCrosshair;
            }
            body.useSprintCrosshair = false;

            // Spread bloom follows an ease-in-out curve from 0 at input 0 to 7.5 at input 1, with
            // a bloom decay time of 0.65.
            body.spreadBloomCurve = AnimationCurve.EaseInOut(0, 0f, 1, 7.5f);
            body.spreadBloomDecayTime = 0.65f;

            var capsule = BodyPrefab.GetComponent<CapsuleCollider>();
            if (capsule)
            {
                capsule.radius = CapsuleRadius;
                capsule.height = CapsuleHeight;
                capsule.center = Vector3.zero;
            }

            var motor = BodyPrefab.GetComponent<KinematicCharacterMotor>();
            if (motor)
            {
                // The motor gets the same radius and height as the collider. Its zero vertical
                // offset matches the collider's zero center.
                motor.SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, 0f);
                motor.MaxStepHeight = 0.75f;
                motor.MaxStableSlopeAngle = 55f;
            }

            var characterMotor = BodyPrefab.GetComponent<CharacterMotor>();
            if (characterMotor)
            {
                // Mass 140 with full air control; step height 0.75 and stable slopes up to 55
                // degrees are set on the kinematic motor above.
                characterMotor.mass = 140f;
                characterMotor.airControl = 1f;
            }

            // The new model has no hurtboxes, so a single trigger capsule on the entityPrecise
            // layer is built here. It sits 1.05 above the model root; with the model base at
            // −1.075, its center lands about 0.025 below the body origin, close to the collision
            // capsule's center.
            var hurtBoxGroup = bikeBuild.ModelRoot.AddComponent<HurtBoxGroup>();
            GameObject mainHurtBoxObj = new GameObject("OppressorMainHurtBox");
            mainHurtBoxObj.transform.SetParent(bikeBuild.ModelRoot.transform, false);
            mainHurtBoxObj.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            mainHurtBoxObj.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = mainHurtBoxObj.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = 0.78f;
            hurtCapsule.height = 1.85f;
            hurtCapsule.isTrigger = true;
            var mainHurtBox = mainHurtBoxObj.AddComponent<HurtBox>();
            mainHurtBox.healthComponent = BodyPrefab.GetComponent<HealthComponent>();
            mainHurtBox.isBullseye = true;
            mainHurtBox.isSniperTarget = true;
            mainHurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            mainHurtBox.hurtBoxGroup = hurtBoxGroup;
            // As the only hurtbox, it is index 0, the main hurtbox and the single bullseye, which
            // is why bullseyeCount is 1.
            mainHurtBox.indexInGroup = 0;
            hurtBoxGroup.hurtBoxes = new HurtBox[] { mainHurtBox };
            hurtBoxGroup.mainHurtBox = mainHurtBox;
            hurtBoxGroup.bullseyeCount = 1;

            GameObject aimOrigin = new GameObject("OppressorAimOrigin");
            aimOrigin.transform.SetParent(BodyPrefab.transform, false);
            // The aim origin hangs off the body root, not the model: 0.52 up and 1.18 forward in
            // the body's local axes.
            aimOrigin.transform.localPosition = new Vector3(0f, 0.52f, 1.18f);
            body.aimOriginTransform = aimOrigin.transform;
            var camParams = BodyPrefab.GetComponent<CameraTargetParams>();
            if (camParams)
            {
                // A new CharacterCameraParams asset is created rather than editing the inherited
                // one. Pitch clamps to ±75 degrees, and the ideal camera position is 10.4 units
                // back and 0.3 up.
                var ccp = ScriptableObject.CreateInstance<CharacterCameraParams>();
                ccp.name = "ccpOppressorMk2";
                ccp.data = new CharacterCameraParamsData
                {
                    minPitch = -75f,
                    maxPitch = 75f,
                    wallCushion = 0.25f,
                    pivotVerticalOffset = 0.68f,
                    idealLocalCameraPos = new Vector3(0f, 0.3f, -10.4f)
                };
                camParams.cameraParams = ccp;
            }
            var stateMachines = BodyPrefab.GetComponents<EntityStateMachine>();
            foreach (var sm in stateMachines)
            {
                // Only the machine named Body gets OppressorMain as its initial and main state;
                // other inherited machines keep their states.
                if (sm.customName == "Body")
                {
                    sm.mainStateType = new SerializableEntityStateType(typeof(OppressorMain));
                    sm.initialStateType = new SerializableEntityStateType(typeof(OppressorMain));
                }
            }

            // The secondary skill names MissilePod as its activation machine. That lets missiles
            // fire without occupying the Weapon machine used by the primary and special skills.
            var missilePodMachine = BodyPrefab.AddComponent<EntityStateMachine>();
            missilePodMachine.customName = "MissilePod";
            missilePodMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            missilePodMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));

            // Machines are re-read after MissilePod is added, so the network state machine's
            // private list, set by reflection, includes it. If the field is not found, the list
            // stays as inherited.
            var allMachines = BodyPrefab.GetComponents<EntityStateMachine>();
            var netStateMachine = BodyPrefab.GetComponent<NetworkStateMachine>();
            if (netStateMachine)
            {
                FieldInfo smsField = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
                smsField?.SetValue(netStateMachine, allMachines);
            }

            var deathBehavior = BodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathState = new SerializableEntityStateType(typeof(OppressorDeathState));

                // Every machine except the death state machine goes into the idle list, MissilePod
                // included. If deathStateMachine is null, every machine ends up in the list.
                var idleMachines = new List<EntityStateMachine>();
                foreach (var m in allMachines)
                {
                    if (m != null && m != deathBehavior.deathStateMachine)
                    {
                        idleMachines.Add(m);
                    }
                }
                deathBehavior.idleStateMachine = idleMachines.ToArray();
            }

            // The flight, lock-on and sticky-bomb components are added last, just before the
            // finished body is registered.
            BodyPrefab.AddComponent<OppressorFlightController>();

            BodyPrefab.AddComponent<OppressorLockOnTracker>();

            BodyPrefab.AddComponent<StickyBombController>();
            ContentAddition.AddBody(BodyPrefab);
        }

        /// <summary>
        /// Builds the lobby model under an empty temporary root. The names ModelBase and
        /// mdlOppressor form the path RegisterSkins uses to find the display model.
        /// </summary>
        private static void BuildDisplayPrefab()
        {
            // Empty root for the lobby display that mirrors the body prefab structure
            GameObject displayInstance = new GameObject("OppressorMk2DisplayTemp");
            Transform modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(displayInstance.transform, false);
            modelBase.localPosition = new Vector3(0f, 0.15f, 0f);
            // The display model is lifted 0.15 and turned 24 degrees about the vertical axis.
            modelBase.localRotation = Quaternion.Euler(0f, 24f, 0f);

            var displayBuild = BuildBikeModelHierarchy(modelBase, true);
            displayBuild.ModelRoot.AddComponent<ModelSkinController>();

            // The unregistered clone becomes DisplayPrefab, and the temporary scene object is then
            // destroyed at once.
            DisplayPrefab = PrefabAPI.InstantiateClone(displayInstance, "OppressorMk2Display", false);
            UnityEngine.Object.DestroyImmediate(displayInstance);
        }

        /// <summary>
        /// Replaces the inherited skill slots. Every GenericSkill on the clone is destroyed, then
        /// the livery slot and the four ability slots are added in that order. That order fixes the
        /// index ResolveLiverySlotIndex later finds.
        /// </summary>
        private static void RegisterSkills()
        {
            var skillLocator = BodyPrefab.GetComponent<SkillLocator>();

            foreach (var existingSkill in BodyPrefab.GetComponents<GenericSkill>())
            {
                UnityEngine.Object.DestroyImmediate(existingSkill);
            }

            skillLocator.passiveSkill.enabled = true;
            skillLocator.passiveSkill.skillNameToken = "OPPRESSOR_PASSIVE_NAME";
            skillLocator.passiveSkill.skillDescriptionToken = "OPPRESSOR_PASSIVE_DESC";
            skillLocator.passiveSkill.icon = OppressorAssetPack.Sprites["icon_passive"];

            // Each activation state class used by the body and its skills is registered as an
            // entity state.
            ContentAddition.AddEntityState<OppressorMain>(out _);
            ContentAddition.AddEntityState<OppressorDeathState>(out _);
            ContentAddition.AddEntityState<NoseMachineGun>(out _);
            ContentAddition.AddEntityState<FireHomingMissile>(out _);
            ContentAddition.AddEntityState<DeployFlares>(out _);
            ContentAddition.AddEntityState<OrbitalCannonSkill>(out _);

            // Rider livery selection slot
            var liverySlotComp = BodyPrefab.AddComponent<GenericSkill>();
            liverySlotComp.skillName = "OPPRESSOR_LIVERY_SLOT_NAME";
            SetSkillFamily(liverySlotComp, OppressorLiveries.LiverySkillFamily);

            SkillDef primaryDef = ScriptableObject.CreateInstance<SkillDef>();
            primaryDef.name = "OppressorPrimaryMG";
            primaryDef.skillName = "OppressorPrimaryMG";
            primaryDef.skillNameToken = "OPPRESSOR_PRIMARY_NAME";
            primaryDef.skillDescriptionToken = "OPPRESSOR_PRIMARY_DESC";
            primaryDef.icon = OppressorAssetPack.Sprites["icon_primary"];
            primaryDef.activationState = new SerializableEntityStateType(typeof(NoseMachineGun));
            primaryDef.activationStateMachineName = "Weapon";
            // A single stock with stockToConsume 0 and no recharge means the primary never spends
            // stock and can fire while held.
            primaryDef.baseMaxStock = 1;
            primaryDef.baseRechargeInterval = 0f;
            primaryDef.beginSkillCooldownOnSkillEnd = false;
            primaryDef.canceledFromSprinting = false;
            primaryDef.cancelSprintingOnActivation = false;
            primaryDef.isCombatSkill = true;
            primaryDef.mustKeyPress = false;
            primaryDef.stockToConsume = 0;
            primaryDef.interruptPriority = InterruptPriority.Any;
            ContentAddition.AddSkillDef(primaryDef);
            skillLocator.primary = CreateSkillSlot(BodyPrefab, "Primary", "OppressorPrimaryFamily", primaryDef);

            SkillDef secondaryDef = ScriptableObject.CreateInstance<SkillDef>();
            secondaryDef.name = "OppressorSecondaryMissiles";
            secondaryDef.skillName = "OppressorSecondaryMissiles";
            secondaryDef.skillNameToken = "OPPRESSOR_SECONDARY_NAME";
            secondaryDef.skillDescriptionToken = "OPPRESSOR_SECONDARY_DESC";
            secondaryDef.icon = OppressorAssetPack.Sprites["icon_secondary"];
            secondaryDef.activationState = new SerializableEntityStateType(typeof(FireHomingMissile));
            // Up to 10 stock, with one restored every 4 seconds, so refilling an empty rack takes
            // 40 seconds.
            secondaryDef.activationStateMachineName = "MissilePod";
            secondaryDef.baseMaxStock = 10;
            secondaryDef.baseRechargeInterval = 4f;
            secondaryDef.rechargeStock = 1;
            secondaryDef.requiredStock = 1;
            secondaryDef.stockToConsume = 1;
            secondaryDef.canceledFromSprinting = false;
            secondaryDef.cancelSprintingOnActivation = false;
            secondaryDef.isCombatSkill = true;
            secondaryDef.mustKeyPress = false;
            secondaryDef.interruptPriority = InterruptPriority.Any;
            ContentAddition.AddSkillDef(secondaryDef);
            skillLocator.secondary = CreateSkillSlot(BodyPrefab, "Secondary", "OppressorSecondaryFamily", secondaryDef);

            SkillDef utilityDef = ScriptableObject.CreateInstance<SkillDef>();
            utilityDef.name = "OppressorUtilityFlares";
            utilityDef.skillName = "OppressorUtilityFlares";
            utilityDef.skillNameToken = "OPPRESSOR_UTILITY_NAME";
            utilityDef.skillDescriptionToken = "OPPRESSOR_UTILITY_DESC";
            utilityDef.icon = OppressorAssetPack.Sprites["icon_utility"];
            utilityDef.activationState = new SerializableEntityStateType(typeof(DeployFlares));
            // Runs on the inherited Slide machine. mustKeyPress requires a fresh press for each
            // use, and the single stock recharges in 6.5 seconds.
            utilityDef.activationStateMachineName = "Slide";
            utilityDef.baseMaxStock = 1;
            utilityDef.baseRechargeInterval = 6.5f;
            utilityDef.rechargeStock = 1;
            utilityDef.requiredStock = 1;
            utilityDef.stockToConsume = 1;
            utilityDef.canceledFromSprinting = false;
            utilityDef.cancelSprintingOnActivation = false;
            utilityDef.isCombatSkill = false;
            utilityDef.mustKeyPress = true;
            utilityDef.interruptPriority = InterruptPriority.PrioritySkill;
            ContentAddition.AddSkillDef(utilityDef);
            skillLocator.utility = CreateSkillSlot(BodyPrefab, "Utility", "OppressorUtilityFamily", utilityDef);

            SkillDef specialC4Def = ScriptableObject.CreateInstance<SkillDef>();
            specialC4Def.name = "OppressorSpecialC4";
            specialC4Def.skillName = "OppressorSpecialC4";
            specialC4Def.skillNameToken = "OPPRESSOR_SPECIAL_C4_NAME";
            specialC4Def.skillDescriptionToken = "OPPRESSOR_SPECIAL_C4_DESC";
            specialC4Def.icon = OppressorAssetPack.Sprites["icon_special_c4"];
            // This def activates only the stock Idle state, with 2 stock and a 7 second recharge
            // per stock. The def is kept in StickyBombSkillDef so other code can compare against
            // it by reference.
            specialC4Def.activationState = new SerializableEntityStateType(typeof(Idle));
            specialC4Def.activationStateMachineName = "Weapon";
            specialC4Def.baseMaxStock = 2;
            specialC4Def.baseRechargeInterval = 7.0f;
            specialC4Def.rechargeStock = 1;
            specialC4Def.requiredStock = 1;
            specialC4Def.stockToConsume = 1;
            specialC4Def.canceledFromSprinting = false;
            specialC4Def.cancelSprintingOnActivation = false;
            specialC4Def.isCombatSkill = true;
            specialC4Def.mustKeyPress = false;
            specialC4Def.interruptPriority = InterruptPriority.PrioritySkill;
            ContentAddition.AddSkillDef(specialC4Def);
            StickyBombSkillDef = specialC4Def;

            SkillDef specialOrbitalDef = ScriptableObject.CreateInstance<SkillDef>();
            specialOrbitalDef.name = "OppressorSpecialOrbital";
            specialOrbitalDef.skillName = "OppressorSpecialOrbital";
            specialOrbitalDef.skillNameToken = "OPPRESSOR_SPECIAL_ORBITAL_NAME";
            specialOrbitalDef.skillDescriptionToken = "OPPRESSOR_SPECIAL_ORBITAL_DESC";
            specialOrbitalDef.icon = OppressorAssetPack.Sprites["icon_special_orbital"];
            specialOrbitalDef.activationState = new SerializableEntityStateType(typeof(OrbitalCannonSkill));
            specialOrbitalDef.activationStateMachineName = "Weapon";
            specialOrbitalDef.baseMaxStock = 1;
            // A single stock on a 35 second recharge, needing a fresh key press; kept in
            // OrbitalCannonSkillDef like the sticky-bomb def.
            specialOrbitalDef.baseRechargeInterval = 35.0f;
            specialOrbitalDef.rechargeStock = 1;
            specialOrbitalDef.requiredStock = 1;
            specialOrbitalDef.stockToConsume = 1;
            specialOrbitalDef.canceledFromSprinting = false;
            specialOrbitalDef.cancelSprintingOnActivation = false;
            specialOrbitalDef.isCombatSkill = true;
            specialOrbitalDef.mustKeyPress = true;
            specialOrbitalDef.interruptPriority = InterruptPriority.PrioritySkill;
            ContentAddition.AddSkillDef(specialOrbitalDef);
            OrbitalCannonSkillDef = specialOrbitalDef;

            // Both special defs share one family, with the sticky-bomb variant listed first.
            skillLocator.special = CreateSkillSlot(BodyPrefab, "Special", "OppressorSpecialFamily", specialC4Def, specialOrbitalDef);
        }

        /// <summary>
        /// Creates one family per slot, with one variant per def in the order given, each carrying
        /// a viewables node named by the def's name token. It registers the family, then attaches
        /// it to a new GenericSkill whose skillName is slotName.
        /// </summary>
        private static GenericSkill CreateSkillSlot(GameObject bodyObj, string slotName, string familyName, params SkillDef[] defs)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            family.variants = new SkillFamily.Variant[defs.Length];
            for (int i = 0; i < defs.Length; i++)
            {
                family.variants[i] = new SkillFamily.Variant
                {
                    skillDef = defs[i],
                    viewableNode = new ViewablesCatalog.Node(defs[i].skillNameToken, false)
                };
            }
            ContentAddition.AddSkillFamily(family);

            GenericSkill gs = bodyObj.AddComponent<GenericSkill>();
            gs.skillName = slotName;
            SetSkillFamily(gs, family);
            return gs;
        }

        /// <summary>
        /// Writes the non-public _skillFamily field by reflection. If the field is not found, the
        /// slot is left without a family and no error is raised.
        /// </summary>
        private static void SetSkillFamily(GenericSkill gs, SkillFamily fam)
        {
            FieldInfo fi = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
            fi?.SetValue(gs, fam);
        }

        /// <summary>
        /// Builds one body skin and one display skin per rider profile, in roster order, so index i
        /// means the same rider on both controllers. The name token matches the format registered
        /// in RegisterLanguage.
        /// </summary>
        private static void RegisterSkins()
        {
            GameObject bodyRoot = BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = bodyRoot.GetComponent<ModelSkinController>() ?? bodyRoot.AddComponent<ModelSkinController>();

            // This path depends on the names set in BuildDisplayPrefab and
            // BuildBikeModelHierarchy. If either is renamed, Find returns null and reading
            // gameObject throws.
            GameObject displayRoot = DisplayPrefab.transform.Find("ModelBase/mdlOppressor").gameObject;
            ModelSkinController displayController = displayRoot.GetComponent<ModelSkinController>() ?? displayRoot.AddComponent<ModelSkinController>();

            List<SkinDef> bodySkins = new List<SkinDef>();
            List<SkinDef> displaySkins = new List<SkinDef>();

            for (int i = 0; i < OppressorRiderRoster.All.Count; i++)
            {
                var profile = OppressorRiderRoster.All[i];
                string nameToken = "OPPRESSOR_SKIN_" + profile.Id.ToUpperInvariant() + "_NAME";

                // The icon is built from four colours: accent, secondary accent, accent blended
                // 35% toward white, and a fixed dark blue-grey.
                Sprite baseIcon = R2API.Skins.CreateSkinIcon(profile.AccentColor, profile.SecondaryAccent, Color.Lerp(profile.AccentColor, Color.white, 0.35f), new Color(0.1f, 0.12f, 0.16f));

                SkinDef skinDef = CreateRiderSkinDef(bodyRoot, "OppressorRiderSkin_" + profile.Id, nameToken, baseIcon);
                bodySkins.Add(skinDef);

                SkinDef displaySkinDef = CreateRiderSkinDef(displayRoot, "OppressorDisplayRiderSkin_" + profile.Id, nameToken, baseIcon);
                displaySkins.Add(displaySkinDef);
            }

            // Assigning these arrays replaces any skins already on either controller.
            controller.skins = bodySkins.ToArray();
            displayController.skins = displaySkins.ToArray();
        }

        /// <summary>
        /// Every rider skin reuses the model's base renderer infos and replaces no meshes, objects,
        /// ghosts or minions, so the SkinDefs differ only in name, token and icon. A root without a
        /// CharacterModel gets an empty renderer list.
        /// </summary>
        private static SkinDef CreateRiderSkinDef(GameObject rootObj, string skinName, string nameToken, Sprite icon)
        {
            CharacterModel charModel = rootObj.GetComponent<CharacterModel>();
            return R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = skinName,
                NameToken = nameToken,
                Icon = icon,
                RootObject = rootObj,
                BaseSkins = Array.Empty<SkinDef>(),
                RendererInfos = charModel && charModel.baseRendererInfos != null ? charModel.baseRendererInfos : Array.Empty<CharacterModel.RendererInfo>(),
                GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
                MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(),
                ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
            });
        }

        /// <summary>
        /// Ties both prefabs and the language tokens into the survivor entry. primaryColor matches
        /// the body's bodyColor, and the escape-failure flavor reuses the outro token.
        /// </summary>
        private static void RegisterSurvivor()
        {
            OppressorSurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            OppressorSurvivorDef.name = "OppressorMk2Survivor";
            OppressorSurvivorDef.cachedName = "OppressorMk2";
            OppressorSurvivorDef.bodyPrefab = BodyPrefab;
            OppressorSurvivorDef.displayPrefab = DisplayPrefab;
            OppressorSurvivorDef.primaryColor = new Color(0.22f, 0.78f, 0.96f);
            OppressorSurvivorDef.displayNameToken = "OPPRESSOR_BODY_NAME";
            OppressorSurvivorDef.descriptionToken = "OPPRESSOR_BODY_DESC";
            OppressorSurvivorDef.outroFlavorToken = "OPPRESSOR_BODY_OUTRO";
            OppressorSurvivorDef.mainEndingEscapeFailureFlavorToken = "OPPRESSOR_BODY_OUTRO";
            OppressorSurvivorDef.desiredSortPosition = 98f;
            ContentAddition.AddSurvivorDef(OppressorSurvivorDef);
        }
    }
}
