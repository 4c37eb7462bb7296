// Stand-in for the game's catalogs, character models, skins and the engine's addressable asset loading, written from
// the plugin's calls; not the real game or engine.
using System;
using System.Collections;
using System.Collections.Generic;
using R2API;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    /// <summary>Body prefabs by index: the game's bodies plus those added through ContentAddition, sorted by name.</summary>
    public static class BodyCatalog
    {
        private static readonly List<GameObject> _bodyPrefabs = new List<GameObject>();

        public static IEnumerator Init()
        {
            return On.RoR2.BodyCatalog.InvokeInit(InitOriginal);
        }

        /// <summary>Host-facing: runs Init to completion, finishing each yielded IEnumerator before resuming its parent.</summary>
        public static void RunInit()
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(Init());
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }
        }

        private static IEnumerator InitOriginal()
        {
            _bodyPrefabs.Clear();
            foreach (GameObject body in GameContent.Bodies)
            {
                _bodyPrefabs.Add(body);
            }
            foreach (GameObject body in ContentAddition.Bodies)
            {
                if (body && !_bodyPrefabs.Contains(body))
                {
                    _bodyPrefabs.Add(body);
                }
            }
            _bodyPrefabs.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            yield break;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < _bodyPrefabs.Count; i++)
            {
                if (_bodyPrefabs[i] && _bodyPrefabs[i].name == bodyName)
                {
                    return (BodyIndex)i;
                }
            }
            return BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return GetBodyPrefab(FindBodyIndex(bodyName));
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < _bodyPrefabs.Count && _bodyPrefabs[i] ? _bodyPrefabs[i] : null;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
    }

    /// <summary>The renderers a model manages, with the materials they fall back to when refreshed.</summary>
    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos;

        internal SkinnedMeshRenderer mainSkinnedMeshRenderer;
        internal bool _hasSkinBeenApplied;
        internal bool materialsDirty;
        internal Inventory itemDisplayInventory;

        public void UpdateItemDisplay(Inventory inventory)
        {
            itemDisplayInventory = inventory;
        }

        private void LateUpdate()
        {
            if (!materialsDirty)
            {
                return;
            }
            materialsDirty = false;
            foreach (RendererInfo info in baseRendererInfos ?? Array.Empty<RendererInfo>())
            {
                if (info.renderer && info.defaultMaterial)
                {
                    info.renderer.sharedMaterial = info.defaultMaterial;
                    info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
                }
            }
        }

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    /// <summary>Named transforms of a model, registered through the non-public transformPairs.</summary>
    public class ChildLocator : MonoBehaviour
    {
        internal NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int FindChildIndex(string childName)
        {
            for (int i = 0; transformPairs != null && i < transformPairs.Length; i++)
            {
                if (transformPairs[i].name == childName)
                {
                    return i;
                }
            }
            return -1;
        }

        public Transform FindChild(string childName)
        {
            int i = FindChildIndex(childName);
            return i >= 0 && transformPairs[i].transform ? transformPairs[i].transform : null;
        }

        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;

        public event Action<int> onSkinApplied;

        public void ApplySkin(int skinIndex)
        {
            On.RoR2.ModelSkinController.InvokeApplySkin(ApplySkinOriginal, this, skinIndex);
        }

        private static void ApplySkinOriginal(ModelSkinController self, int skinIndex)
        {
            if (!self || self.skins == null || skinIndex < 0 || skinIndex >= self.skins.Length || !self.skins[skinIndex])
            {
                return;
            }
            self.currentSkinIndex = skinIndex;
            self.skins[skinIndex].Apply(self.gameObject, null, null);
            self.onSkinApplied?.Invoke(skinIndex);
        }
    }

    /// <summary>A look for a model: materials per renderer, object activations and mesh swaps, found on the target
    /// model by their path under rootObject.</summary>
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public SkinDefParams.GameObjectActivation[] gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
        public SkinDefParams.MeshReplacement[] meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
        public SkinDefParams.ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
        public SkinDefParams.MinionSkinReplacement[] minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();

        /// <summary>Yields once (the stand-in's "load"), then applies the skin to the model.</summary>
        public IEnumerator ApplyAsync(GameObject model, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType)
        {
            yield return null;
            if (model)
            {
                Apply(model, loadedMaterials, loadedMeshes);
            }
        }

        internal void Apply(GameObject model, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes)
        {
            foreach (SkinDef baseSkin in baseSkins ?? Array.Empty<SkinDef>())
            {
                if (baseSkin && baseSkin != this)
                {
                    baseSkin.Apply(model, loadedMaterials, loadedMeshes);
                }
            }
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (CharacterModel.RendererInfo info in rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
            {
                Renderer target = Counterpart(model, info.renderer ? info.renderer.transform : null)?.GetComponent<Renderer>();
                if (!target)
                {
                    continue;
                }
                if (info.defaultMaterial)
                {
                    target.sharedMaterial = info.defaultMaterial;
                    loadedMaterials?.Add(new AssetReferenceT<Material>(info.defaultMaterial));
                }
                target.shadowCastingMode = info.defaultShadowCastingMode;
                CharacterModel.RendererInfo copy = info;
                copy.renderer = target;
                infos.Add(copy);
            }
            foreach (SkinDefParams.GameObjectActivation activation in gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
            {
                Counterpart(model, activation.gameObject ? activation.gameObject.transform : null)?.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (SkinDefParams.MeshReplacement replacement in meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
            {
                Transform t = Counterpart(model, replacement.renderer ? replacement.renderer.transform : null);
                if (!t)
                {
                    continue;
                }
                if (t.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer smr)
                {
                    smr.sharedMesh = replacement.mesh;
                }
                else if (t.GetComponent<MeshFilter>() is MeshFilter filter)
                {
                    filter.sharedMesh = replacement.mesh;
                }
                if (replacement.mesh)
                {
                    loadedMeshes?.Add(new AssetReferenceT<Mesh>(replacement.mesh));
                }
            }
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel && infos.Count > 0)
            {
                characterModel.baseRendererInfos = infos.ToArray();
                characterModel._hasSkinBeenApplied = true;
                characterModel.materialsDirty = true;
            }
        }

        /// <summary>The transform at the same path under model as source has under rootObject (by name when source is
        /// outside rootObject); null when there is none.</summary>
        private Transform Counterpart(GameObject model, Transform source)
        {
            if (!source)
            {
                return null;
            }
            Transform root = rootObject ? rootObject.transform : null;
            if (root && source.IsChildOf(root))
            {
                string path = null;
                for (Transform t = source; t != root; t = t.parent)
                {
                    path = path == null ? t.name : t.name + "/" + path;
                }
                Transform found = path == null ? model.transform : model.transform.Find(path);
                return found ? found : null;
            }
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == source.name)
                {
                    return t;
                }
            }
            return null;
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
        }
    }
}

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType
    {
        Preload
    }
}

namespace UnityEngine.AddressableAssets
{
    using RoR2;
    using UnityEngine.ResourceManagement.AsyncOperations;

    /// <summary>Loads the stand-in game's assets by key; unknown keys give null.</summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            // The handle is complete as soon as it is made, and a key that is not a known string
            // just gives a null Result here. Addressables loads in the background and reports a
            // failed operation for a key it cannot find.
            return new AsyncOperationHandle<T>(GameContent.Load(key as string) is T asset ? asset : default);
        }
    }

    public class AssetReferenceT<T> where T : Object
    {
        internal readonly T asset;

        /// <summary>
        /// Here the reference wraps the asset object itself. In Addressables, an AssetReferenceT is
        /// built from an asset GUID string and refers to the asset by that GUID.
        /// </summary>
        internal AssetReferenceT(T asset)
        {
            this.asset = asset;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }

        internal AsyncOperationHandle(T result)
        {
            Result = result;
        }

        public T WaitForCompletion()
        {
            // Returns at once because Result was set on creation. In Addressables, this call
            // blocks until the load has finished.
            return Result;
        }
    }
}
