// Stand-in for the game's own assets (body prefabs with placeholder models, pod, crosshair, effects, materials,
// shaders), built in code; written from the plugin's calls; not the real game.
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    /// <summary>The stand-in game's assets by address, each built on first request and kept as a prefab.</summary>
    internal static class GameContent
    {
        /// <summary>Layer of a body's movement capsule, outside every mask the plugin queries.</summary>
        private const int BodyLayer = 8;
        private const string CommandoKey = "RoR2/Base/Commando/CommandoBody.prefab";
        private const string StandardShaderKey = "RoR2/Base/Shaders/HGStandard.shader";

        /// <summary>The playable bodies: name, colour, and one gear prop of the kind riders hide.</summary>
        private static readonly (string Name, Color Color, string Prop)[] Riders =
        {
            ("CommandoBody", new Color(0.9f, 0.6f, 0.2f), "PistolGun"),
            ("HuntressBody", new Color(0.8f, 0.2f, 0.3f), "Bow"),
            ("Bandit2Body", new Color(0.5f, 0.3f, 0.6f), "Revolver"),
            ("CaptainBody", new Color(0.8f, 0.7f, 0.5f), "Tazer"),
            ("EngiBody", new Color(0.3f, 0.7f, 0.4f), "ShoulderCannon"),
            ("MageBody", new Color(0.9f, 0.8f, 0.3f), "Jetpack"),
            ("MercBody", new Color(0.2f, 0.8f, 0.9f), "Sword"),
            ("LoaderBody", new Color(0.9f, 0.7f, 0.1f), "Gauntlet"),
            ("FalseSonBody", new Color(0.8f, 0.7f, 0.3f), "Club"),
            ("RailgunnerBody", new Color(0.9f, 0.4f, 0.2f), "Rifle"),
            ("SeekerBody", new Color(0.3f, 0.7f, 0.9f), "Staff"),
            ("DrifterBody", new Color(0.9f, 0.5f, 0.2f), "Bag")
        };

        private static readonly string[] EffectKeys =
        {
            "RoR2/Base/Commando/MuzzleflashFMJ.prefab",
            "RoR2/Base/Commando/TracerCommandoDefault.prefab",
            "RoR2/Base/Commando/HitsparkCommando.prefab",
            "RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab",
            "RoR2/Base/Commando/OmniExplosionVFXCommandoGrenade.prefab",
            "RoR2/Base/Golem/ExplosionGolem.prefab",
            "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
            "RoR2/Base/Common/VFX/OmniExplosionVFXDroneDeath.prefab",
            "RoR2/Base/Captain/CaptainAirstrikeImpact1.prefab",
            "RoR2/Base/Vagrant/VagrantNovaExplosion.prefab",
            "RoR2/Base/Common/VFX/OmniImpactVFX.prefab"
        };

        private static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        private static List<GameObject> _bodies;
        private static Mesh _boxMesh;

        /// <summary>Every body prefab of the game, in roster order.</summary>
        internal static IReadOnlyList<GameObject> Bodies
        {
            get
            {
                if (_bodies == null)
                {
                    _bodies = new List<GameObject>();
                    foreach (var rider in Riders)
                    {
                        _bodies.Add((GameObject)Load(BodyKey(rider.Name)));
                    }
                }
                return _bodies;
            }
        }

        /// <summary>The asset at that address (built once), or null for an unknown key.</summary>
        internal static Object Load(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            if (!_assets.TryGetValue(key, out Object asset))
            {
                asset = Build(key);
                if (!(asset is null))
                {
                    _assets[key] = asset;
                }
            }
            return asset;
        }

        private static string BodyKey(string bodyName)
        {
            return bodyName == "CommandoBody" ? CommandoKey : "RoR2/Base/" + bodyName + "/" + bodyName + ".prefab";
        }

        private static string Stem(string key)
        {
            string file = key.Substring(key.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        private static Object Build(string key)
        {
            if (key.EndsWith(".shader", StringComparison.Ordinal))
            {
                return new Shader { name = Stem(key) };
            }
            foreach (var rider in Riders)
            {
                if (key == BodyKey(rider.Name))
                {
                    return BuildBody(rider.Name, rider.Color, rider.Prop);
                }
            }
            switch (key)
            {
                case "RoR2/Base/SurvivorPod/SurvivorPod.prefab":
                    return NewPrefab("SurvivorPod");
                case "RoR2/Base/Toolbot/SMGCrosshair.prefab":
                    return BuildCrosshair();
                case "RoR2/Base/BeetleGroup/matBeetleGuardSlamDecal.mat":
                    return new Material((Shader)Load(StandardShaderKey)) { name = "matBeetleGuardSlamDecal" };
            }
            return Array.IndexOf(EffectKeys, key) >= 0 ? NewPrefab(Stem(key)) : null;
        }

        private static GameObject NewPrefab(string name, params Type[] components)
        {
            return new GameObject(name, components) { IsPrefab = true };
        }

        /// <summary>A new child at that local position; made under the parent before any component is added, so
        /// nothing wakes inside a prefab.</summary>
        private static Transform Child(Transform parent, string name, Vector3 localPosition, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private static GameObject BuildCrosshair()
        {
            GameObject root = NewPrefab("SMGCrosshair", typeof(RectTransform));
            var positions = new CrosshairController.SpritePosition[4];
            for (int i = 0; i < positions.Length; i++)
            {
                var bracket = new GameObject("Bracket" + i, typeof(RectTransform));
                bracket.transform.SetParent(root.transform, false);
                positions[i].target = (RectTransform)bracket.transform;
            }
            root.AddComponent<CrosshairController>().spriteSpreadPositions = positions;
            return root;
        }

        /// <summary>A body with the stock components (motor, health, input, skills, state machines, death) and a
        /// humanoid model with a hurtbox, a skin, a child locator and the body's prop.</summary>
        private static GameObject BuildBody(string bodyName, Color color, string prop)
        {
            GameObject root = NewPrefab(bodyName);
            root.layer = BodyLayer;
            Transform aimOrigin = Child(root.transform, "AimOrigin", new Vector3(0f, 0.5f, 0f), BodyLayer);
            Transform modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -0.91f, 0f), BodyLayer);
            CharacterModel model = BuildModel(modelBase, "mdl" + bodyName.Replace("Body", ""), color, prop);

            root.AddComponent<CharacterDirection>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            capsule.center = Vector3.zero;
            KinematicCharacterMotor motor = root.AddComponent<KinematicCharacterMotor>();
            motor.SetCapsuleDimensions(0.5f, 1.82f, 0f);
            motor.MaxStepHeight = 0.5f;
            motor.MaxStableSlopeAngle = 55f;
            CharacterMotor characterMotor = root.AddComponent<CharacterMotor>();
            characterMotor.mass = 100f;
            characterMotor.airControl = 0.25f;
            var cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            cameraParams.name = "ccpStandard";
            cameraParams.data = new CharacterCameraParamsData
            {
                minPitch = -70f,
                maxPitch = 70f,
                wallCushion = 0.1f,
                pivotVerticalOffset = 1.1f,
                idealLocalCameraPos = new Vector3(0f, 0f, -10f)
            };
            root.AddComponent<CameraTargetParams>().cameraParams = cameraParams;
            HealthComponent health = root.AddComponent<HealthComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>();
            SkillLocator skills = root.AddComponent<SkillLocator>();
            skills.primary = AddSkill(root, bodyName, "Primary");
            skills.secondary = AddSkill(root, bodyName, "Secondary");
            skills.utility = AddSkill(root, bodyName, "Utility");
            skills.special = AddSkill(root, bodyName, "Special");
            EntityStateMachine bodyMachine = AddMachine(root, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weapon = AddMachine(root, "Weapon", typeof(Idle));
            EntityStateMachine slide = AddMachine(root, "Slide", typeof(Idle));
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(root.AddComponent<NetworkStateMachine>(), new[] { bodyMachine, weapon, slide });
            CharacterDeathBehavior death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon, slide };
            root.AddComponent<Inventory>();
            ModelLocator locator = root.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase;
            locator.modelTransform = model.transform;

            CharacterBody body = root.AddComponent<CharacterBody>();
            body.baseNameToken = bodyName.ToUpperInvariant().Replace("BODY", "_BODY_NAME");
            body.bodyColor = color;
            // Every body here gets the same 110 base and 33 per-level health, so only the token,
            // colour and prop tell the bodies apart. In the game the survivors' health differs;
            // Huntress, for one, starts lower.
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.aimOriginTransform = aimOrigin;
            model.body = body;

            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            Transform hurtTransform = Child(model.transform, "HurtBox", new Vector3(0f, 0.91f, 0f), LayerIndex.entityPrecise.intVal);
            CapsuleCollider hurtCapsule = hurtTransform.gameObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = 0.45f;
            hurtCapsule.height = 1.8f;
            hurtCapsule.isTrigger = true;
            HurtBox hurtBox = hurtTransform.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            return root;
        }

        private static GenericSkill AddSkill(GameObject root, string bodyName, string slot)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + slot;
            def.skillNameToken = def.name.ToUpperInvariant() + "_NAME";
            // Each skill only enters the Idle state on the Weapon machine, so activating a slot
            // here does nothing. The game's skills instead run their own attack states.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.name + "Family";
            // Each family holds this one variant, so a slot offers no choice in the loadout. The
            // game's survivors have alternative skills in at least some slots.
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            GenericSkill skill = root.AddComponent<GenericSkill>();
            skill.skillName = slot;
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(skill, family);
            return skill;
        }

        private static EntityStateMachine AddMachine(GameObject root, string customName, Type stateType)
        {
            EntityStateMachine machine = root.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = new SerializableEntityStateType(stateType);
            machine.mainStateType = new SerializableEntityStateType(stateType);
            return machine;
        }

        /// <summary>A standing humanoid (feet at the origin, facing +z) with the usual bone names, a skinned body
        /// mesh and a prop in the right hand, plus its CharacterModel, ChildLocator and one default skin.</summary>
        private static CharacterModel BuildModel(Transform parent, string name, Color color, string prop)
        {
            Transform model = Child(parent, name, Vector3.zero);
            Transform pelvis = Child(model, "pelvis", new Vector3(0f, 0.95f, 0f));
            Transform stomach = Child(pelvis, "stomach", new Vector3(0f, 0.15f, 0f));
            Transform chest = Child(stomach, "chest", new Vector3(0f, 0.2f, 0f));
            Transform neck = Child(chest, "neck", new Vector3(0f, 0.22f, 0f));
            Transform head = Child(neck, "head", new Vector3(0f, 0.1f, 0f));
            var bones = new List<Transform> { pelvis, stomach, chest, neck, head };
            foreach ((string side, float x) in new[] { ("l", -1f), ("r", 1f) })
            {
                Transform thigh = Child(pelvis, "thigh." + side, new Vector3(0.1f * x, -0.05f, 0f));
                Transform calf = Child(thigh, "calf." + side, new Vector3(0f, -0.42f, 0f));
                Transform foot = Child(calf, "foot." + side, new Vector3(0f, -0.42f, 0.05f));
                Transform upperArm = Child(chest, "upper_arm." + side, new Vector3(0.2f * x, 0.17f, 0f));
                Transform lowerArm = Child(upperArm, "lower_arm." + side, new Vector3(0f, -0.28f, 0f));
                Transform hand = Child(lowerArm, "hand." + side, new Vector3(0f, -0.25f, 0f));
                bones.AddRange(new[] { thigh, calf, foot, upperArm, lowerArm, hand });
            }
            Transform handL = bones[10], handR = bones[16];

            var shader = (Shader)Load(StandardShaderKey);
            Transform meshTransform = Child(model, "BodyMesh", Vector3.zero);
            SkinnedMeshRenderer bodyRenderer = meshTransform.gameObject.AddComponent<SkinnedMeshRenderer>();
            bodyRenderer.sharedMesh = BoxMesh();
            bodyRenderer.bones = bones.ToArray();
            bodyRenderer.rootBone = pelvis;
            bodyRenderer.sharedMaterial = new Material(shader) { name = "mat" + name, color = color };
            Transform propTransform = Child(handR, prop, new Vector3(0f, -0.1f, 0.15f));
            propTransform.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh();
            MeshRenderer propRenderer = propTransform.gameObject.AddComponent<MeshRenderer>();
            propRenderer.sharedMaterial = new Material(shader) { name = "mat" + name + prop, color = Color.white };

            CharacterModel characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.mainSkinnedMeshRenderer = bodyRenderer;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = bodyRenderer, defaultMaterial = bodyRenderer.sharedMaterial },
                new CharacterModel.RendererInfo { renderer = propRenderer, defaultMaterial = propRenderer.sharedMaterial }
            };
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            model.gameObject.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
                new ChildLocator.NameTransformPair { name = "HandL", transform = handL },
                new ChildLocator.NameTransformPair { name = "HandR", transform = handR }
            };
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model.gameObject;
            skin.rendererInfos = characterModel.baseRendererInfos;
            model.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };
            return characterModel;
        }

        /// <summary>One shared 0.3 m box: placeholder geometry with vertices, so renderers count as non-empty.</summary>
        private static Mesh BoxMesh()
        {
            if (_boxMesh)
            {
                return _boxMesh;
            }
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                vertices[i] = new Vector3((i & 1) == 0 ? -0.15f : 0.15f, (i & 2) == 0 ? -0.15f : 0.15f, (i & 4) == 0 ? -0.15f : 0.15f);
            }
            _boxMesh = new Mesh
            {
                name = "BoxPlaceholder",
                vertices = vertices,
                triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }
            };
            _boxMesh.RecalculateNormals();
            return _boxMesh;
        }
    }
}
