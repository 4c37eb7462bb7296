// Stand-in for the mod API library (prefabs, language, content, sound banks, skins, networked damage), written from the plugin's calls;
// not the real library. Registrations are kept in readable lists for the host.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject g, string nameToSet)
        {
            return InstantiateClone(g, nameToSet, true);
        }

        /// <summary>A deep copy kept out of the scene as a prefab (no Awake), under the given name.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            // The registerNetwork argument is ignored in this stub, so the clone only gets its new
            // name; in R2API, passing true also registers the clone as a network prefab.
            GameObject clone = GameObject.Clone(g, null, true);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static void Add(string key, string value)
        {
            _strings[key] = value;
        }

        /// <summary>Host-facing: the text added for a token, or the token itself when none was.</summary>
        public static string GetString(string token)
        {
            return token != null && _strings.TryGetValue(token, out string text) ? text : token;
        }
    }

    /// <summary>Content registrations; the host reads the lists, and the body catalog takes Bodies in.</summary>
    public static class ContentAddition
    {
        private static readonly List<GameObject> _bodies = new List<GameObject>();
        private static readonly List<SkillDef> _skillDefs = new List<SkillDef>();
        private static readonly List<SkillFamily> _skillFamilies = new List<SkillFamily>();
        private static readonly List<SurvivorDef> _survivorDefs = new List<SurvivorDef>();
        private static readonly List<Type> _entityStates = new List<Type>();

        public static IReadOnlyList<GameObject> Bodies => _bodies;
        public static IReadOnlyList<SkillDef> SkillDefs => _skillDefs;
        public static IReadOnlyList<SkillFamily> SkillFamilies => _skillFamilies;
        public static IReadOnlyList<SurvivorDef> SurvivorDefs => _survivorDefs;
        public static IReadOnlyList<Type> EntityStateTypes => _entityStates;

        public static bool AddBody(GameObject bodyPrefab) => AddOnce(_bodies, bodyPrefab);

        public static bool AddSkillDef(SkillDef skillDef) => AddOnce(_skillDefs, skillDef);

        public static bool AddSkillFamily(SkillFamily skillFamily) => AddOnce(_skillFamilies, skillFamily);

        public static bool AddSurvivorDef(SurvivorDef survivorDef) => AddOnce(_survivorDefs, survivorDef);

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !_entityStates.Contains(typeof(T));
            if (wasAdded)
            {
                _entityStates.Add(typeof(T));
            }
            return new SerializableEntityStateType(typeof(T));
        }

        private static bool AddOnce<T>(List<T> list, T item) where T : UnityEngine.Object
        {
            if (!item || list.Contains(item))
            {
                return false;
            }
            list.Add(item);
            return true;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            private static readonly List<string> _paths = new List<string>();

            /// <summary>Host-facing: the bank files registered so far.</summary>
            public static IReadOnlyList<string> Paths => _paths;

            public static void Add(string path)
            {
                // This stub only records the path; R2API's version loads the bank into the sound
                // engine and returns the bank's id.
                _paths.Add(path);
            }
        }
    }

    public struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        private const int IconSize = 32;

        /// <summary>A square icon split along its diagonals into four triangles, one colour each.</summary>
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            var pixels = new Color[IconSize * IconSize];
            for (int y = 0; y < IconSize; y++)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    int dx = 2 * x + 1 - IconSize, dy = 2 * y + 1 - IconSize;
                    pixels[y * IconSize + x] = Math.Abs(dy) >= Math.Abs(dx) ? (dy > 0 ? top : bottom) : (dx > 0 ? right : left);
                }
            }
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            skin.baseSkins = info.BaseSkins ?? Array.Empty<SkinDef>();
            skin.rendererInfos = info.RendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            skin.gameObjectActivations = info.GameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>();
            skin.meshReplacements = info.MeshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>();
            skin.projectileGhostReplacements = info.ProjectileGhostReplacements ?? Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skin.minionSkinReplacements = info.MinionSkinReplacements ?? Array.Empty<SkinDefParams.MinionSkinReplacement>();
            return skin;
        }
    }
}

namespace R2API.Networking
{
    public static class NetworkingHelpers
    {
        /// <summary>
        /// Lands the damage and the chosen hit events on the target's health as the server does. A client's
        /// request travels to the server; here both run in one process, so it lands at once either way.
        /// </summary>
        public static void DealDamage(this DamageInfo damage, HurtBox target, bool callDamage, bool callHitEnemy, bool callHitWorld)
        {
            HealthComponent victim = target ? target.healthComponent : null;
            if (!victim)
            {
                return;
            }
            if (callDamage)
            {
                victim.TakeDamage(damage);
            }
            if (callHitEnemy)
            {
                GlobalEventManager.instance.OnHitEnemy(damage, victim.gameObject);
            }
            if (callHitWorld)
            {
                GlobalEventManager.instance.OnHitAll(damage, victim.gameObject);
            }
        }
    }
}
