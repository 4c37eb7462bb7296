/*
 * Mounts a rider character model on a bike model and keeps the pair matched to two selections: the
 * game's skin index picks the rider profile, and a livery skill choice picks the bike colours. A
 * global hook on skin application, the owner's own skin event, Start and a throttled poll in
 * Update all feed ApplyRiderAndLivery. That method recolours per-instance bike materials and, when
 * the rider changes, rebuilds the rider by cloning another body's model and stripping its
 * behaviour components, then finishes skinning it in a coroutine that a generation counter can
 * cancel. Bike and rider renderers are merged into the owning CharacterModel's renderer list, and
 * LateUpdate poses the rider with lean, aim and two-bone IK each frame. DetachAndRagdoll ends all
 * of this by turning the rider into a physics ragdoll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.ContentManagement;
using OppressorMk2.Assets;
using OppressorMk2.Content;

namespace OppressorMk2.Components
{
    /// <summary>
    /// The static hook finds this component with GetComponent on the ModelSkinController, so it
    /// only reacts when both sit on the same GameObject. InitializeBikeBase has to run before
    /// Start, because Start builds the bike materials from the renderers stored there.
    /// </summary>
    public sealed class OppressorRiderRig : MonoBehaviour
    {
        /// <summary>
        /// Both private CharacterModel fields are looked up by name once. If a name does not exist
        /// the FieldInfo is null, and RebuildMergedRendererInfos skips that write through its
        /// null-conditional call.
        /// </summary>
        private static readonly FieldInfo HasSkinAppliedField = typeof(CharacterModel).GetField("_hasSkinBeenApplied", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo MaterialsDirtyField = typeof(CharacterModel).GetField("materialsDirty", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Each call adds another subscription to the ApplySkin hook, so calling it twice would run
        /// the handler twice for every skin application.
        /// </summary>
        public static void InitHooks()
        {
            On.RoR2.ModelSkinController.ApplySkin += ModelSkinController_ApplySkin;
        }

        /// <summary>
        /// The original runs first, so the skin has been fully applied before the rig re-applies
        /// its rider and livery on top of it.
        /// </summary>
        private static void ModelSkinController_ApplySkin(On.RoR2.ModelSkinController.orig_ApplySkin orig, ModelSkinController self, int skinIndex)
        {
            orig(self, skinIndex);
            OnSkinApplied(self, skinIndex);
        }

        /// <summary>
        /// This runs for every ModelSkinController in the game. Only a controller that carries an
        /// OppressorRiderRig on the same object leads to any work.
        /// </summary>
        private static void OnSkinApplied(ModelSkinController msc, int skinIndex)
        {
            if (!msc) return;

            var rig = msc.GetComponent<OppressorRiderRig>();
            if (rig)
            {
                // The hook supplies only the skin index, so the livery is read from current state.
                // With force false, nothing is rebuilt unless one of the two indices differs from
                // the active one.
                int liv = rig.ResolveCurrentLiveryIndex();
                rig.ApplyRiderAndLivery(skinIndex, liv, false);
            }
        }

        /// <summary>
        /// -1 means nothing has been applied yet. It never equals a clamped index, so the first
        /// apply counts as a change, and the Resolve methods treat a negative value as 0 on their
        /// last fallback.
        /// </summary>
        public int ActiveSkinIndex { get; private set; } = -1;
        public int ActiveLiveryIndex { get; private set; } = -1;

        public Transform BikeRoot;
        public Transform SeatAnchor;
        public Transform GripLeft;
        public Transform GripRight;
        /// <summary>
        /// BikePartRenderers and BikePartTags are parallel arrays. ApplyLiveryVisuals reads
        /// BikePartTags[i] for every renderer index i, so the tag array must be at least as long as
        /// the renderer array.
        /// </summary>
        public SkinnedMeshRenderer[] BikePartRenderers;
        public string[] BikePartTags;
        /// <summary>
        /// The merged bike-plus-rider renderer list is written into
        /// OwnerCharacterModel.baseRendererInfos. OwnerBody, when it is present, is the first
        /// source the Resolve methods read.
        /// </summary>
        public CharacterModel OwnerCharacterModel;
        public ChildLocator OwnerChildLocator;
        public CharacterBody OwnerBody;

        /// <summary>
        /// The lobby flag changes where indices are read from, turns off aim-driven posing and
        /// item-display updates, and enables the one-time sync of saved settings.
        /// </summary>
        public bool IsLobbyDisplay = false;
        /// <summary>
        /// BankLeanDeg and AimWorldDir are public inputs written from outside and read on every
        /// pose pass. The bank value is scaled and clamped before use.
        /// </summary>
        public float BankLeanDeg = 0f;
        public Vector3 AimWorldDir = Vector3.forward;

        /// <summary>
        /// The cloned rider sits as a child of SeatAnchor. It is replaced on every skin change and
        /// handed off, not destroyed, by DetachAndRagdoll.
        /// </summary>
        private GameObject _riderInstance;
        private OppressorRiderProfile _activeProfile;
        /// <summary>
        /// These are per-instance bike materials, created once and then edited in place for each
        /// livery. _bikeBaseRendererInfos is indexed in step with BikePartRenderers.
        /// </summary>
        private Material[] _bikePartMaterials;
        private CharacterModel.RendererInfo[] _bikeBaseRendererInfos;
        /// <summary>
        /// This stays empty while a rider is loading, so the CharacterModel only lists bike
        /// renderers until the skin coroutine finishes.
        /// </summary>
        private CharacterModel.RendererInfo[] _activeRiderRendererInfos = Array.Empty<CharacterModel.RendererInfo>();

        /// <summary>
        /// Incremented by every rebuild. A running skin coroutine compares its captured value with
        /// this field and stops once they differ.
        /// </summary>
        private int _riderBuildGeneration;
        private Coroutine _skinLoadCoroutine;
        private ModelSkinController _ownMsc;

        /// <summary>
        /// These lists are handed to SkinDef.ApplyAsync and cleared before each load.
        /// </summary>
        private readonly List<AssetReferenceT<Material>> _loadedSkinMaterials = new List<AssetReferenceT<Material>>();
        private readonly List<AssetReferenceT<Mesh>> _loadedSkinMeshes = new List<AssetReferenceT<Mesh>>();

        /// <summary>
        /// Bone references found by name in the current rider instance. Any of them may be null
        /// when the skeleton uses names the search does not know.
        /// </summary>
        private Transform _pelvis, _stomach, _chest, _neck, _head;
        private Transform _thighL, _calfL, _footL, _thighR, _calfR, _footR;
        private Transform _upperArmL, _lowerArmL, _handL, _upperArmR, _lowerArmR, _handR;
        private Vector3 _pelvisRestLocalPos;
        private bool _hasPelvis = false;
        /// <summary>
        /// Holds the rotations bones had when resolved. The pose pass restores them first, so its
        /// rotations start from a fixed base and do not accumulate frame after frame.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _restLocalRot = new Dictionary<Transform, Quaternion>();

        private float _lastPollTime;
        /// <summary>
        /// Set only by DetachAndRagdoll, and it stops both Update and LateUpdate.
        /// </summary>
        private bool _isDead = false;

        /// <summary>
        /// Only stores references. It creates no materials and sets no OwnerBody; Start fills
        /// OwnerBody from the CharacterModel's body when one is linked.
        /// </summary>
        public void InitializeBikeBase(
            Transform bikeRoot,
            Transform seatAnchor,
            Transform gripL,
            Transform gripR,
            SkinnedMeshRenderer[] bikePartRenderers,
            string[] bikePartTags,
            CharacterModel charModel,
            ChildLocator childLocator,
            bool isLobby)
        {
            BikeRoot = bikeRoot;
            SeatAnchor = seatAnchor;
            GripLeft = gripL;
            GripRight = gripR;
            BikePartRenderers = bikePartRenderers;
            BikePartTags = bikePartTags;
            OwnerCharacterModel = charModel;
            OwnerChildLocator = childLocator;
            IsLobbyDisplay = isLobby;
        }

        /// <summary>
        /// Order matters here. The body link and the skin event come first, then materials exist
        /// before any livery is applied. In the lobby the saved selection may overwrite the
        /// resolved indices. The final forced apply always builds a rider.
        /// </summary>
        private void Start()
        {
            if (!OwnerBody && OwnerCharacterModel)
                OwnerBody = OwnerCharacterModel.body;

            _ownMsc = GetComponent<ModelSkinController>();
            if (_ownMsc)
                _ownMsc.onSkinApplied += HandleOwnerSkinApplied;

            EnsureInstanceBikeMaterials();

            int skinIdx = ResolveCurrentSkinIndex();
            int livIdx = ResolveCurrentLiveryIndex();

            if (IsLobbyDisplay)
                TrySyncSavedLoadoutToProfile(ref skinIdx, ref livIdx);

            ApplyRiderAndLivery(skinIdx, livIdx, true);
        }

        private void OnDestroy()
        {
            if (_ownMsc)
                _ownMsc.onSkinApplied -= HandleOwnerSkinApplied;

            if (_skinLoadCoroutine != null)
            {
                StopCoroutine(_skinLoadCoroutine);
                _skinLoadCoroutine = null;
            }
        }

        /// <summary>
        /// The skin index argument is not used. The current livery and the current profile's accent
        /// are re-applied, and the renderer list is merged again on top of whatever the owner's
        /// skin changed.
        /// </summary>
        private void HandleOwnerSkinApplied(int skinIndex)
        {
            ApplyLiveryVisuals(ActiveLiveryIndex, _activeProfile != null ? _activeProfile.AccentColor : Color.white);
            RebuildMergedRendererInfos();
        }

        /// <summary>
        /// Idempotent. It returns at once when one material already exists per renderer, and does
        /// nothing when there are no renderers. The first build uses livery 0 with roster entry 0's
        /// accent colour.
        /// </summary>
        private void EnsureInstanceBikeMaterials()
        {
            if (_bikePartMaterials != null && BikePartRenderers != null && _bikePartMaterials.Length == BikePartRenderers.Length) return;
            if (BikePartRenderers == null || BikePartRenderers.Length == 0) return;

            var def = OppressorLiveries.Get(0);
            var defProfile = OppressorRiderRoster.Get(0);
            _bikePartMaterials = OppressorAssetPack.CreateBikeMaterialArray(def, defProfile.AccentColor);

            // A slot whose renderer is null stays a default entry with no renderer, but it still
            // counts toward the array length that Update compares against.
            _bikeBaseRendererInfos = new CharacterModel.RendererInfo[BikePartRenderers.Length];
            for (int i = 0; i < BikePartRenderers.Length; i++)
            {
                var smr = BikePartRenderers[i];
                if (!smr) continue;

                smr.enabled = true;
                // updateWhenOffscreen makes the skinned bounds follow the posed mesh, so the parts
                // are not culled while the bones move.
                smr.updateWhenOffscreen = true;
                smr.sharedMaterial = _bikePartMaterials[i];

                _bikeBaseRendererInfos[i] = new CharacterModel.RendererInfo
                {
                    renderer = smr,
                    defaultMaterial = _bikePartMaterials[i],
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }
        }

        /// <summary>
        /// Polls every 0.1 seconds of unscaled time, so it keeps working while the game is paused.
        /// A change of index leads to a normal apply. Otherwise it looks for drift made by other
        /// code: the first bike renderer holding a different material, or a CharacterModel list
        /// whose length differs from bike plus rider. With 4 bike parts and 3 rider renderers the
        /// expected count is 7, so a list of 4 triggers a re-apply.
        /// </summary>
        private void Update()
        {
            if (_isDead) return;

            if (Time.unscaledTime - _lastPollTime > 0.1f)
            {
                _lastPollTime = Time.unscaledTime;

                int currentSkin = ResolveCurrentSkinIndex();
                int currentLiv = ResolveCurrentLiveryIndex();

                if (currentSkin != ActiveSkinIndex || currentLiv != ActiveLiveryIndex)
                    ApplyRiderAndLivery(currentSkin, currentLiv, false);
                else
                {
                    int expectedCount = (_bikeBaseRendererInfos?.Length ?? 0) + (_activeRiderRendererInfos?.Length ?? 0);
                    bool badMaterial = BikePartRenderers != null && BikePartRenderers.Length > 0
                                       && _bikePartMaterials != null
                                       && BikePartRenderers[0]
                                       && BikePartRenderers[0].sharedMaterial != _bikePartMaterials[0];
                    bool badCount = OwnerCharacterModel
                                    && (OwnerCharacterModel.baseRendererInfos == null
                                        || OwnerCharacterModel.baseRendererInfos.Length != expectedCount);

                    if (badMaterial || badCount)
                    {
                        ApplyLiveryVisuals(ActiveLiveryIndex, _activeProfile != null ? _activeProfile.AccentColor : Color.white);
                        RebuildMergedRendererInfos();
                    }
                }
            }
        }

        /// <summary>
        /// Runs at most once per session, because the static flag is set before anything is read. A
        /// field is copied from the config into the profile's loadout only while that loadout field
        /// still holds 0 and the saved value is above 0. Results come back through the ref
        /// parameters. An exception leaves them as they were, and no retry happens.
        /// </summary>
        private void TrySyncSavedLoadoutToProfile(ref int skinIdx, ref int livIdx)
        {
            try
            {
                var user = LocalUserManager.GetFirstLocalUser();
                var lo = user?.userProfile?.loadout;
                if (lo == null || (int)OppressorSurvivor.OppressorBodyIndex == -1) return;

                if (!OppressorPlugin.HasSyncedProfileThisSession)
                {
                    OppressorPlugin.HasSyncedProfileThisSession = true;

                    // Saved values are clamped into the current catalogue sizes. A saved rider 9
                    // with 5 roster entries becomes 4.
                    int savedSkin = Mathf.Clamp(OppressorPlugin.LastRiderSkin.Value, 0, OppressorRiderRoster.All.Count - 1);
                    int savedLivery = Mathf.Clamp(OppressorPlugin.LastLiveryIndex.Value, 0, OppressorLiveries.All.Count - 1);

                    bool syncSkin = lo.bodyLoadoutManager.GetSkinIndex(OppressorSurvivor.OppressorBodyIndex) == 0 && savedSkin > 0;
                    // A negative livery slot index means no livery skill slot is known, so only
                    // the skin can be synced.
                    bool syncLivery = OppressorSurvivor.LiverySkillSlotIndex >= 0
                                      && lo.bodyLoadoutManager.GetSkillVariant(OppressorSurvivor.OppressorBodyIndex, OppressorSurvivor.LiverySkillSlotIndex) == 0
                                      && savedLivery > 0;

                    if (syncSkin)
                    {
                        lo.bodyLoadoutManager.SetSkinIndex(OppressorSurvivor.OppressorBodyIndex, (uint)savedSkin);
                        skinIdx = savedSkin;
                    }
                    if (syncLivery)
                    {
                        lo.bodyLoadoutManager.SetSkillVariant(OppressorSurvivor.OppressorBodyIndex, OppressorSurvivor.LiverySkillSlotIndex, (uint)savedLivery);
                        livIdx = savedLivery;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sources are tried in order: the live body's skinIndex; in the lobby, the local user's
        /// loadout and then a ModelSkinController on this object or a parent; finally the last
        /// applied index, with -1 read as 0. Every result is clamped into the rider roster range.
        /// </summary>
        public int ResolveCurrentSkinIndex()
        {
            if (OwnerBody)
                return Mathf.Clamp((int)OwnerBody.skinIndex, 0, OppressorRiderRoster.All.Count - 1);

            if (IsLobbyDisplay)
            {
                try
                {
                    var user = LocalUserManager.GetFirstLocalUser();
                    var lo = user?.userProfile?.loadout;
                    if (lo != null && (int)OppressorSurvivor.OppressorBodyIndex != -1)
                        return Mathf.Clamp((int)lo.bodyLoadoutManager.GetSkinIndex(OppressorSurvivor.OppressorBodyIndex), 0, OppressorRiderRoster.All.Count - 1);
                }
                catch { }

                var msc = GetComponent<ModelSkinController>() ?? GetComponentInParent<ModelSkinController>();
                if (msc && msc.currentSkinIndex >= 0)
                    return Mathf.Clamp(msc.currentSkinIndex, 0, OppressorRiderRoster.All.Count - 1);
            }

            return Mathf.Clamp(ActiveSkinIndex < 0 ? 0 : ActiveSkinIndex, 0, OppressorRiderRoster.All.Count - 1);
        }

        /// <summary>
        /// In game, the first GenericSkill whose definition is a livery skill gives the index. In
        /// the lobby the loadout's skill variant for the livery slot is used. Otherwise the last
        /// applied livery is kept, with -1 read as 0.
        /// </summary>
        public int ResolveCurrentLiveryIndex()
        {
            if (OwnerBody)
            {
                var skills = OwnerBody.GetComponents<GenericSkill>();
                for (int i = 0; i < skills.Length; i++)
                {
                    var skill = skills[i];
                    if (skill && skill.skillDef is OppressorLiverySkillDef liveryDef)
                        return Mathf.Clamp(liveryDef.LiveryIndex, 0, OppressorLiveries.All.Count - 1);
                }
            }

            if (IsLobbyDisplay)
            {
                try
                {
                    var user = LocalUserManager.GetFirstLocalUser();
                    var lo = user?.userProfile?.loadout;
                    if (lo != null && (int)OppressorSurvivor.OppressorBodyIndex != -1 && OppressorSurvivor.LiverySkillSlotIndex >= 0)
                        return Mathf.Clamp((int)lo.bodyLoadoutManager.GetSkillVariant(OppressorSurvivor.OppressorBodyIndex, OppressorSurvivor.LiverySkillSlotIndex), 0, OppressorLiveries.All.Count - 1);
                }
                catch { }
            }

            return Mathf.Clamp(ActiveLiveryIndex < 0 ? 0 : ActiveLiveryIndex, 0, OppressorLiveries.All.Count - 1);
        }

        /// <summary>
        /// Change flags are computed before the Active indices are overwritten, so they compare
        /// against the previous state. With force false and no change, only the profile lookup and
        /// the config write run. A skin change rebuilds the rider, and that rebuild merges
        /// renderers itself; a livery-only change just merges.
        /// </summary>
        public void ApplyRiderAndLivery(int skinIndex, int liveryIndex, bool force)
        {
            skinIndex = Mathf.Clamp(skinIndex, 0, OppressorRiderRoster.All.Count - 1);
            liveryIndex = Mathf.Clamp(liveryIndex, 0, OppressorLiveries.All.Count - 1);

            EnsureInstanceBikeMaterials();

            bool skinChanged = force || skinIndex != ActiveSkinIndex;
            bool liveryChanged = force || liveryIndex != ActiveLiveryIndex;
            ActiveSkinIndex = skinIndex;
            ActiveLiveryIndex = liveryIndex;

            _activeProfile = OppressorRiderRoster.Get(skinIndex);

            // The chosen indices are written to the config only for the lobby display or a body
            // with effective authority. A body controlled elsewhere therefore never changes the
            // local saved choice.
            if (IsLobbyDisplay || (OwnerBody && OwnerBody.hasEffectiveAuthority))
            {
                if (OppressorPlugin.LastRiderSkin != null && OppressorPlugin.LastRiderSkin.Value != skinIndex)
                    OppressorPlugin.LastRiderSkin.Value = skinIndex;
                if (OppressorPlugin.LastLiveryIndex != null && OppressorPlugin.LastLiveryIndex.Value != liveryIndex)
                    OppressorPlugin.LastLiveryIndex.Value = liveryIndex;
            }

            // The livery is repainted on a skin change too, because the rider profile's accent
            // colour is part of the bike materials.
            if (liveryChanged || skinChanged)
                ApplyLiveryVisuals(liveryIndex, _activeProfile.AccentColor);

            if (skinChanged)
                RebuildRiderModel(_activeProfile);
            else if (liveryChanged)
                RebuildMergedRendererInfos();
        }

        /// <summary>
        /// Edits the shared per-instance materials in place and assigns them again. Each renderer
        /// info's default material is refreshed so that CharacterModel falls back to the livery
        /// material. A renderer slot or material that is null is skipped.
        /// </summary>
        public void ApplyLiveryVisuals(int liveryIndex, Color riderAccent)
        {
            EnsureInstanceBikeMaterials();
            if (_bikePartMaterials == null || BikePartRenderers == null || BikePartTags == null) return;

            OppressorLiveryDef def = OppressorLiveries.Get(liveryIndex);

            for (int i = 0; i < BikePartRenderers.Length; i++)
            {
                var smr = BikePartRenderers[i];
                var mat = _bikePartMaterials[i];
                if (smr && mat)
                {
                    OppressorAssetPack.ApplyLiveryToMaterial(mat, BikePartTags[i], def, riderAccent);
                    smr.sharedMaterial = mat;
                    smr.enabled = true;

                    if (_bikeBaseRendererInfos != null && i < _bikeBaseRendererInfos.Length)
                        _bikeBaseRendererInfos[i].defaultMaterial = mat;
                }
            }

            // The thruster tint comes from an OppressorBikeVisuals on this object or a parent, if
            // one exists.
            var visuals = GetComponent<OppressorBikeVisuals>() ?? GetComponentInParent<OppressorBikeVisuals>();
            if (visuals) visuals.SetThrusterTint(def.ThrusterGlowColor);
        }

        /// <summary>
        /// The generation is bumped first, and any running load is stopped, so a skin load still in
        /// progress cannot finish onto the new rider. Each early return still merges, so the
        /// CharacterModel drops the old rider's renderers.
        /// </summary>
        private void RebuildRiderModel(OppressorRiderProfile profile)
        {
            _riderBuildGeneration++;
            int gen = _riderBuildGeneration;

            if (_skinLoadCoroutine != null)
            {
                StopCoroutine(_skinLoadCoroutine);
                _skinLoadCoroutine = null;
            }

            if (_riderInstance)
            {
                // DestroyImmediate removes the old renderers in the same frame, before the merge
                // that follows.
                UnityEngine.Object.DestroyImmediate(_riderInstance);
                _riderInstance = null;
            }

            // Cleared before any early exit, so the merge that follows lists bike renderers only.
            _activeRiderRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            ClearBoneCache();

            // Without a seat anchor no rider is built, and only the bike stays listed.
            if (!SeatAnchor)
            {
                RebuildMergedRendererInfos();
                return;
            }

            GameObject bodyPrefab = ResolveBodyPrefabSafe(profile.BodyName);
            // If the profile's body cannot be found, CommandoBody is used as the rider.
            if (!bodyPrefab) bodyPrefab = ResolveBodyPrefabSafe("CommandoBody");

            if (!bodyPrefab)
            {
                OppressorPlugin.Log.LogWarning($"[OppressorRiderRig] Could not resolve body prefab for {profile.BodyName}.");
                RebuildMergedRendererInfos();
                return;
            }

            var srcModelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // The model transform comes from the prefab's ModelLocator, or else from the first
            // CharacterModel found among its children, including inactive ones.
            Transform srcModelTransform = srcModelLocator ? srcModelLocator.modelTransform : null;
            if (!srcModelTransform)
            {
                var anyCM = bodyPrefab.GetComponentInChildren<CharacterModel>(true);
                if (anyCM) srcModelTransform = anyCM.transform;
            }

            if (!srcModelTransform)
            {
                RebuildMergedRendererInfos();
                return;
            }

            var modelSkins = srcModelTransform.GetComponent<ModelSkinController>();
            // The first entry in the source model's skin list is used as the skin to load. With no
            // skins, the coroutine skips loading and goes straight to collecting renderers.
            SkinDef defaultSkin = modelSkins && modelSkins.skins != null && modelSkins.skins.Length > 0 ? modelSkins.skins[0] : null;

            // Only the model part of the body prefab is cloned, under SeatAnchor; the prefab
            // itself is not modified here.
            _riderInstance = Instantiate(srcModelTransform.gameObject, SeatAnchor);
            _riderInstance.name = "ActiveRider_" + profile.Id;
            _riderInstance.SetActive(true);

            _riderInstance.transform.localPosition = profile.SeatOffset;
            _riderInstance.transform.localRotation = Quaternion.identity;
            // Scale comes from the profile. The offset set here is replaced by AlignPelvisToSeat
            // once the pelvis has been found.
            _riderInstance.transform.localScale = Vector3.one * profile.ModelScale;

            var tempRiderCM = _riderInstance.GetComponent<CharacterModel>();
            // The clone's CharacterModel is disabled but kept, because its renderer list and item
            // display rule set are read after the skin loads.
            if (tempRiderCM) tempRiderCM.enabled = false;

            var riderIdrs = tempRiderCM ? tempRiderCM.itemDisplayRuleSet : null;
            var srcRiderChildLoc = _riderInstance.GetComponent<ChildLocator>();

            // The disabled CharacterModel and the ChildLocator are the only MonoBehaviours the
            // strip keeps, so their references must be taken before it runs.
            StripRiderImmediate(_riderInstance, tempRiderCM, srcRiderChildLoc);

            // Every rider renderer stays hidden until the skin has loaded, and only the renderers
            // collected afterwards are shown again.
            var all = _riderInstance.GetComponentsInChildren<Renderer>(true);
            foreach (var r in all)
                if (r) r.enabled = false;

            ResolveBones(_riderInstance.transform);
            AlignPelvisToSeat(profile);
            RebuildMergedRendererInfos();
            // The bones are posed at once, so the hidden rider already sits on the bike while its
            // skin loads.
            ApplyMotorcyclePose();

            _skinLoadCoroutine = StartCoroutine(LoadRiderSkinCoroutine(
                gen,
                _riderInstance,
                defaultSkin,
                tempRiderCM,
                srcRiderChildLoc,
                riderIdrs,
                profile));
        }

        /// <summary>
        /// Finds the pelvis in the instance's local space and shifts the instance so the pelvis
        /// lands on SeatOffset in height and depth; the sideways offset is left at SeatOffset.x.
        /// Example: pelvis at local (0, 1.0, 0.1) with scale 0.8 gives localPosition = SeatOffset −
        /// (0, 0.8, 0.08).
        /// </summary>
        private void AlignPelvisToSeat(OppressorRiderProfile profile)
        {
            if (!_riderInstance || !_pelvis) return;

            Vector3 pelvisInInstance = _riderInstance.transform.InverseTransformPoint(_pelvis.position);
            _riderInstance.transform.localPosition = profile.SeatOffset - new Vector3(0f, pelvisInInstance.y * profile.ModelScale, pelvisInInstance.z * profile.ModelScale);
        }

        /// <summary>
        /// Drives the skin's async enumerator one step per frame. Before each step it checks that
        /// this load still owns the current rider, then prepares the loaded instance as the visible
        /// rider.
        /// </summary>
        private System.Collections.IEnumerator LoadRiderSkinCoroutine(
            int gen,
            GameObject instance,
            SkinDef defaultSkin,
            CharacterModel tempRiderCM,
            ChildLocator srcRiderChildLoc,
            ItemDisplayRuleSet riderIdrs,
            OppressorRiderProfile profile)
        {
            if (defaultSkin != null && tempRiderCM != null && instance)
            {
                _loadedSkinMaterials.Clear();
                _loadedSkinMeshes.Clear();

                var skinEnum = defaultSkin.ApplyAsync(
                    instance,
                    _loadedSkinMaterials,
                    _loadedSkinMeshes,
                    AsyncReferenceHandleUnloadType.Preload);

                while (skinEnum != null)
                {
                    // A different generation means a newer rebuild has begun. A destroyed or
                    // replaced instance means this load has nothing left to apply to.
                    if (gen != _riderBuildGeneration || !instance || instance != _riderInstance)
                        yield break;

                    bool more;
                    try
                    {
                        // MoveNext is wrapped on its own because C# does not allow yield return
                        // inside a try block that has a catch clause. A failure is logged, and
                        // renderers are still collected from whatever was applied.
                        more = skinEnum.MoveNext();
                    }
                    catch (Exception e)
                    {
                        OppressorPlugin.Log.LogError($"[OppressorRiderRig] SkinDef.ApplyAsync failed for {profile.DisplayName}: {e}");
                        break;
                    }

                    if (!more) break;
                    yield return skinEnum.Current;
                }
            }

            // Checked again because the loop can end through break without passing its own check.
            if (gen != _riderBuildGeneration || !instance || instance != _riderInstance)
                yield break;

            // Runs the physics and effects sweep again on the instance as it stands after the skin
            // has been applied.
            SweepPostSkinNonVisuals(instance);

            // Everything is hidden again; TryCollectValidRiderRenderer turns back on only the
            // renderers it accepts.
            var all = instance.GetComponentsInChildren<Renderer>(true);
            foreach (var r in all)
                if (r) r.enabled = false;

            var merged = new List<CharacterModel.RendererInfo>();
            var mergedSet = new HashSet<Renderer>();

            // The clone's own renderer list is preferred because it carries each renderer's
            // default material, shadow mode and overlay flag.
            if (tempRiderCM && tempRiderCM.baseRendererInfos != null && tempRiderCM.baseRendererInfos.Length > 0)
            {
                foreach (var info in tempRiderCM.baseRendererInfos)
                    TryCollectValidRiderRenderer(info.renderer, info.defaultMaterial, info.defaultShadowCastingMode, info.ignoreOverlays, instance.transform, profile, mergedSet, merged);
            }

            // If no listed renderer passed the checks, every renderer under the instance is tried,
            // using its current material and shadow mode.
            if (merged.Count == 0)
            {
                var fallbackRenderers = instance.GetComponentsInChildren<Renderer>(true);
                foreach (var r in fallbackRenderers)
                    TryCollectValidRiderRenderer(r, r ? r.sharedMaterial : null, r ? r.shadowCastingMode : UnityEngine.Rendering.ShadowCastingMode.On, false, instance.transform, profile, mergedSet, merged);
            }

            // The clone's CharacterModel is removed now that its data has been copied. If
            // destroying it throws, it is left disabled instead.
            if (tempRiderCM)
            {
                try { UnityEngine.Object.DestroyImmediate(tempRiderCM); }
                catch { tempRiderCM.enabled = false; }
            }

            // The pose applied while loading is undone first, so the rest rotations captured again
            // from the skinned instance are the unposed ones.
            foreach (var kv in _restLocalRot)
                if (kv.Key) kv.Key.localRotation = kv.Value;
            // Bones are resolved again after skinning, so the cached references, rest rotations
            // and pelvis rest position all come from the skinned instance.
            ClearBoneCache();
            ResolveBones(instance.transform);
            AlignPelvisToSeat(profile);

            if (OwnerCharacterModel)
            {
                // The rider's item display rule set is copied to the owner only in game, never in
                // the lobby.
                if (riderIdrs != null && !IsLobbyDisplay)
                    OwnerCharacterModel.itemDisplayRuleSet = riderIdrs;

                // Gives the owner's ChildLocator the rider's named transforms, so lookups by those
                // names reach rider bones.
                if (OwnerChildLocator && srcRiderChildLoc)
                    MergeChildLocator(OwnerChildLocator, srcRiderChildLoc);
            }

            _activeRiderRendererInfos = merged.ToArray();
            RebuildMergedRendererInfos();
            ApplyMotorcyclePose();
            // The coroutine reference is cleared last, so OnDestroy and later rebuilds no longer
            // try to stop it.
            _skinLoadCoroutine = null;

            OppressorPlugin.Log.LogInfo($"[OppressorRiderRig] Mounted rider '{profile.DisplayName}' with {_activeRiderRendererInfos.Length} active renderers.");
        }

        /// <summary>
        /// Accepts a renderer only if it is new to the seen set, active in the hierarchy, not a
        /// particle, trail or line renderer, backed by a mesh with vertices, and given a material
        /// with a shader, and if it is not hidden as a prop. A renderer rejected for type, mesh or
        /// inactivity keeps the disabled state the caller gave it.
        /// </summary>
        private static void TryCollectValidRiderRenderer(Renderer r, Material preferredMat, UnityEngine.Rendering.ShadowCastingMode shadowMode, bool ignoreOverlays, Transform riderRoot, OppressorRiderProfile profile, HashSet<Renderer> seen, List<CharacterModel.RendererInfo> outList)
        {
            // HashSet.Add returns false for a renderer already collected, so a renderer listed
            // twice is added once.
            if (!r || !seen.Add(r)) return;
            if (!r.gameObject.activeInHierarchy) return;
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) return;

            if (r is SkinnedMeshRenderer smr)
            {
                if (!smr.sharedMesh || smr.sharedMesh.vertexCount == 0)
                    return;
            }
            else if (r is MeshRenderer)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh || mf.sharedMesh.vertexCount == 0)
                    return;
            }

            // The preferred material from the source list wins; the renderer's own shared material
            // is used only when none was given.
            var targetMat = preferredMat ? preferredMat : r.sharedMaterial;
            if (!targetMat || !targetMat.shader)
            {
                r.enabled = false;
                return;
            }

            if (ShouldHideRiderProp(r, riderRoot, profile))
            {
                r.enabled = false;
                return;
            }

            // Moved to the default layer so the rider renders together with the bike.
            r.gameObject.layer = LayerIndex.defaultLayer.intVal;

            r.sharedMaterial = targetMat;
            r.shadowCastingMode = shadowMode;
            r.enabled = true;

            if (r is SkinnedMeshRenderer smr2) smr2.updateWhenOffscreen = true;

            outList.Add(new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = targetMat,
                defaultShadowCastingMode = shadowMode,
                ignoreOverlays = ignoreOverlays
            });
        }

        /// <summary>
        /// Tries a lookup by prefab name, then by body index, where a negative index means not
        /// found. Any exception is treated as not found and gives null.
        /// </summary>
        private static GameObject ResolveBodyPrefabSafe(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName)) return null;
            try
            {
                var go = BodyCatalog.FindBodyPrefab(bodyName);
                if (go) return go;

                int idx = (int)BodyCatalog.FindBodyIndex(bodyName);
                if (idx >= 0) return BodyCatalog.GetBodyPrefab((BodyIndex)idx);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Leaves only transforms, renderers, the kept CharacterModel and the kept ChildLocator.
        /// Effects, lights and skin controllers go first, then hurt boxes. Joints, rigidbodies,
        /// colliders, lights, particle systems and animators are not MonoBehaviours, so each needs
        /// its own pass.
        /// </summary>
        private static void StripRiderImmediate(GameObject root, CharacterModel keepCM, ChildLocator keepCL)
        {
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particles are cleared as well as stopped, so nothing already emitted stays
                // visible.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
            }

            foreach (var l in root.GetComponentsInChildren<Light>(true))
                if (l) l.enabled = false;

            // The clone's skin controller is removed, so the only skin applied to the rider is the
            // one the coroutine loads.
            foreach (var msc in root.GetComponentsInChildren<ModelSkinController>(true))
                if (msc) UnityEngine.Object.DestroyImmediate(msc);

            foreach (var hb in root.GetComponentsInChildren<HurtBox>(true))
                if (hb) UnityEngine.Object.DestroyImmediate(hb);

            foreach (var hbg in root.GetComponentsInChildren<HurtBoxGroup>(true))
                if (hbg) UnityEngine.Object.DestroyImmediate(hbg);

            // The first pass removes components whose type name starts with "Ak", other than
            // "AkGameObj". The next pass then removes every remaining MonoBehaviour, AkGameObj
            // included.
            foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m && m != keepCM && m != keepCL)
                {
                    string tname = m.GetType().Name;
                    if (tname.StartsWith("Ak") && tname != "AkGameObj")
                    {
                        try { UnityEngine.Object.DestroyImmediate(m); }
                        catch { m.enabled = false; }
                    }
                }
            }

            // A component that cannot be destroyed is disabled instead.
            foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m && m != keepCM && m != keepCL)
                {
                    try { UnityEngine.Object.DestroyImmediate(m); }
                    catch { m.enabled = false; }
                }
            }

            // Joints are removed before rigidbodies because a joint needs a Rigidbody on its
            // object.
            foreach (var j in root.GetComponentsInChildren<Joint>(true))
                if (j) UnityEngine.Object.DestroyImmediate(j);

            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb)
                {
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    UnityEngine.Object.DestroyImmediate(rb);
                }
            }

            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c)
                {
                    c.enabled = false;
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }

            // Animators are removed so that only this rig's pose code writes the bone rotations.
            foreach (var anim in root.GetComponentsInChildren<Animator>(true))
                if (anim) UnityEngine.Object.DestroyImmediate(anim);
        }

        /// <summary>
        /// A narrower sweep for the instance after skinning. It stops particles and lights and
        /// removes hurt boxes, joints, rigidbodies and colliders, but leaves other MonoBehaviours
        /// and animators alone.
        /// </summary>
        private static void SweepPostSkinNonVisuals(GameObject root)
        {
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
            }

            foreach (var l in root.GetComponentsInChildren<Light>(true))
                if (l) l.enabled = false;

            foreach (var hb in root.GetComponentsInChildren<HurtBox>(true))
                if (hb) UnityEngine.Object.DestroyImmediate(hb);

            foreach (var hbg in root.GetComponentsInChildren<HurtBoxGroup>(true))
                if (hbg) UnityEngine.Object.DestroyImmediate(hbg);

            foreach (var j in root.GetComponentsInChildren<Joint>(true))
                if (j) UnityEngine.Object.DestroyImmediate(j);

            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
                if (rb) UnityEngine.Object.DestroyImmediate(rb);

            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c)
                {
                    c.enabled = false;
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        /// <summary>
        /// Returns false at once when the profile lists no substrings; in that case even the weapon
        /// check is skipped. Names are lowercased and the profile id is cut out of them. With id
        /// "gunner", a mesh named "GunnerBody" becomes "body" and no longer matches "gun".
        /// </summary>
        private static bool ShouldHideRiderProp(Renderer r, Transform riderRoot, OppressorRiderProfile profile)
        {
            if (profile.HideChildSubstrings == null || profile.HideChildSubstrings.Length == 0) return false;

            string meshName = r.gameObject.name.ToLowerInvariant();
            // The parent name is left empty when the parent is the rider root itself, so
            // substrings are never matched against the root's name.
            string parentName = (r.transform.parent && r.transform.parent != riderRoot)
                ? r.transform.parent.name.ToLowerInvariant()
                : string.Empty;

            string profileId = !string.IsNullOrEmpty(profile.Id) ? profile.Id.ToLowerInvariant() : string.Empty;
            string cleanMeshName = !string.IsNullOrEmpty(profileId) ? meshName.Replace(profileId, string.Empty) : meshName;
            string cleanParentName = !string.IsNullOrEmpty(profileId) ? parentName.Replace(profileId, string.Empty) : parentName;

            // Skinned meshes with more than 25 bones and more than 500 vertices are checked only
            // against the fixed weapon keywords. The profile's substrings and the parent name are
            // not used for them.
            if (r is SkinnedMeshRenderer smr && smr.bones != null && smr.bones.Length > 25 && smr.sharedMesh && smr.sharedMesh.vertexCount > 500)
            {
                string[] weaponKeywords = { "bow", "gun", "pistol", "rifle", "shotgun", "sword", "club", "mechhand", "mecharm", "sniper", "weapon" };
                foreach (var kw in weaponKeywords)
                {
                    if (cleanMeshName.Contains(kw))
                        return true;
                }
                return false;
            }

            // The profile substrings are matched as stored against the lowercased names, in the
            // mesh name first and then in the parent name.
            foreach (var substr in profile.HideChildSubstrings)
            {
                if (cleanMeshName.Contains(substr))
                    return true;

                if (!string.IsNullOrEmpty(cleanParentName) && cleanParentName.Contains(substr))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the private pair array through reflection. The destination keeps only its entries
        /// whose names start with "Opp_"; then each source entry is added unless that name is
        /// already present, ignoring case. The result replaces the destination's pairs, so its
        /// other entries are dropped. Example: dest {Opp_Seat, Head} and src {head, Chest} give
        /// {Opp_Seat, head, Chest}.
        /// </summary>
        private static void MergeChildLocator(ChildLocator dest, ChildLocator src)
        {
            FieldInfo pairsField = typeof(ChildLocator).GetField("transformPairs", BindingFlags.NonPublic | BindingFlags.Instance);
            if (pairsField == null) return;

            var destPairs = pairsField.GetValue(dest) as ChildLocator.NameTransformPair[];
            var srcPairs = pairsField.GetValue(src) as ChildLocator.NameTransformPair[];
            // Without source pairs the destination is left exactly as it was.
            if (srcPairs == null) return;

            var comboDict = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);

            if (destPairs != null)
                foreach (var p in destPairs)
                    if (!string.IsNullOrEmpty(p.name) && p.transform != null && p.name.StartsWith("Opp_", StringComparison.OrdinalIgnoreCase))
                        comboDict[p.name] = p.transform;

            foreach (var p in srcPairs)
                if (!string.IsNullOrEmpty(p.name) && p.transform != null && !comboDict.ContainsKey(p.name))
                    comboDict[p.name] = p.transform;

            var merged = new ChildLocator.NameTransformPair[comboDict.Count];
            int index = 0;
            // The new array follows the dictionary's enumeration order, not the order of the
            // original pairs.
            foreach (var kv in comboDict)
                merged[index++] = new ChildLocator.NameTransformPair { name = kv.Key, transform = kv.Value };

            pairsField.SetValue(dest, merged);
        }

        /// <summary>
        /// The bike renderers always come first and the rider's after them. This matches the count
        /// Update expects and keeps the bike's slots stable while the rider changes.
        /// </summary>
        private void RebuildMergedRendererInfos()
        {
            if (!OwnerCharacterModel) return;

            EnsureInstanceBikeMaterials();
            var merged = new List<CharacterModel.RendererInfo>();

            if (_bikeBaseRendererInfos != null)
                merged.AddRange(_bikeBaseRendererInfos);

            if (_activeRiderRendererInfos != null && _activeRiderRendererInfos.Length > 0)
                merged.AddRange(_activeRiderRendererInfos);

            OwnerCharacterModel.baseRendererInfos = merged.ToArray();

            // These private flags are set after every merge, so the CharacterModel treats its skin
            // as applied and its materials as needing a refresh.
            HasSkinAppliedField?.SetValue(OwnerCharacterModel, true);
            MaterialsDirtyField?.SetValue(OwnerCharacterModel, true);

            // Item displays are rebuilt against the new renderer list only in game, when the body
            // has an inventory.
            if (OwnerBody && OwnerBody.inventory && !IsLobbyDisplay)
                OwnerCharacterModel.UpdateItemDisplay(OwnerBody.inventory);
        }

        /// <summary>
        /// Clears every bone reference and rest rotation so a rebuild or re-resolve starts from
        /// nothing.
        /// </summary>
        private void ClearBoneCache()
        {
            _pelvis = _stomach = _chest = _neck = _head = null;
            _thighL = _calfL = _footL = null;
            _thighR = _calfR = _footR = null;
            _upperArmL = _lowerArmL = _handL = null;
            _upperArmR = _lowerArmR = _handR = null;
            _restLocalRot.Clear();
            _hasPelvis = false;
        }

        /// <summary>
        /// Each bone list is tried in two passes: first an exact name match for each pattern in
        /// order, then a substring match on the lowercased name. An exact "Hips" therefore beats a
        /// "pelvis_ctrl" that would only match as a substring.
        /// </summary>
        private void ResolveBones(Transform root)
        {
            var all = root.GetComponentsInChildren<Transform>(true);

            Transform Find(string[] patterns)
            {
                foreach (var p in patterns)
                    foreach (var t in all)
                        if (t.name.Equals(p, StringComparison.OrdinalIgnoreCase)) return t;

                foreach (var p in patterns)
                    foreach (var t in all)
                        if (t.name.ToLowerInvariant().Contains(p)) return t;

                return null;
            }

            _pelvis = Find(new[] { "pelvis", "hips", "hip" });
            _stomach = Find(new[] { "stomach", "spine", "spine.001", "spine1", "abdomen" });
            _chest = Find(new[] { "chest", "spine.002", "spine2", "upperchest", "torso" });
            _neck = Find(new[] { "neck" });
            _head = Find(new[] { "head" });

            _thighL = Find(new[] { "thigh.l", "thigh_l", "upperleg.l", "upperleg_l", "l_thigh", "leftthigh" });
            _calfL = Find(new[] { "calf.l", "calf_l", "shin.l", "shin_l", "lowerleg.l", "l_calf", "leftleg" });
            _footL = Find(new[] { "foot.l", "foot_l", "l_foot", "leftfoot" });

            _thighR = Find(new[] { "thigh.r", "thigh_r", "upperleg.r", "upperleg_r", "r_thigh", "rightthigh" });
            _calfR = Find(new[] { "calf.r", "calf_r", "shin.r", "shin_r", "lowerleg.r", "r_calf", "rightleg" });
            _footR = Find(new[] { "foot.r", "foot_r", "r_foot", "rightfoot" });

            _upperArmL = Find(new[] { "upper_arm.l", "upperarm.l", "upper_arm_l", "upperarm_l", "shoulder.l", "arm.l", "l_upperarm" });
            _lowerArmL = Find(new[] { "lower_arm.l", "lowerarm.l", "lower_arm_l", "lowerarm_l", "forearm.l", "forearm_l", "l_forearm" });
            _handL = Find(new[] { "hand.l", "hand_l", "wrist.l", "l_hand", "lefthand" });

            _upperArmR = Find(new[] { "upper_arm.r", "upperarm.r", "upper_arm_r", "upperarm_r", "shoulder.r", "arm.r", "r_upperarm" });
            _lowerArmR = Find(new[] { "lower_arm.r", "lowerarm.r", "lower_arm_r", "lowerarm_r", "forearm.r", "forearm_r", "r_forearm" });
            _handR = Find(new[] { "hand.r", "hand_r", "wrist.r", "r_hand", "righthand" });

            // The containment check avoids overwriting a rest rotation when two slots resolve to
            // the same transform, as can happen when the substring pass finds one spine bone for
            // both stomach and chest.
            foreach (var bone in new[] { _pelvis, _stomach, _chest, _neck, _head, _thighL, _calfL, _footL, _thighR, _calfR, _footR, _upperArmL, _lowerArmL, _handL, _upperArmR, _lowerArmR, _handR })
                if (bone && !_restLocalRot.ContainsKey(bone))
                    _restLocalRot[bone] = bone.localRotation;

            // The pelvis rest position is restored on every pose pass, along with the rest
            // rotations.
            if (_pelvis)
            {
                _pelvisRestLocalPos = _pelvis.localPosition;
                _hasPelvis = true;
            }
        }

        /// <summary>
        /// Posing in LateUpdate re-applies the seat pose after the frame's movement updates, using
        /// the bike's current transform.
        /// </summary>
        private void LateUpdate()
        {
            if (_isDead || !_riderInstance || !BikeRoot) return;
            ApplyMotorcyclePose();
        }

        /// <summary>
        /// Ends the rig's life. It marks the rig dead and disables it, stops any skin load, hides
        /// the bike and clears the owner's renderer list. It then frees the rider with its world
        /// pose kept, builds a ragdoll, launches it and adds smoke. It returns the smoke anchor, or
        /// null when no rider exists.
        /// </summary>
        public Transform DetachAndRagdoll(Vector3 bikeVelocity)
        {
            _isDead = true;
            enabled = false;

            if (_skinLoadCoroutine != null)
            {
                StopCoroutine(_skinLoadCoroutine);
                _skinLoadCoroutine = null;
            }

            if (BikePartRenderers != null)
                foreach (var smr in BikePartRenderers)
                    if (smr) smr.enabled = false;

            if (OwnerCharacterModel)
                OwnerCharacterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();

            // The bike is hidden even when there is no rider to eject.
            if (!_riderInstance) return null;

            var detached = _riderInstance;
            _riderInstance = null;

            detached.name = "OppressorRagdollRider_" + (_activeProfile != null ? _activeProfile.Id : "unknown");
            // Unparenting with worldPositionStays keeps the rider exactly where it was seated.
            detached.transform.SetParent(null, true);

            var allSkins = detached.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var s in allSkins)
                if (s) s.updateWhenOffscreen = true;

            int ragdollLayer = LayerIndex.ragdoll.intVal;
            var rbs = new List<Rigidbody>();
            var cols = new List<Collider>();

            // Pelvis, then stomach, then chest becomes the main body. With none of them found, the
            // whole rider becomes one 65 kg rigidbody with a sphere.
            Transform torsoAnchor = _pelvis ? _pelvis : (_stomach ? _stomach : _chest);
            if (!torsoAnchor)
            {
                detached.layer = ragdollLayer;
                var rb = detached.AddComponent<Rigidbody>();
                rb.mass = 65f;
                rb.drag = 0.08f;
                rb.angularDrag = 0.30f;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rb.interpolation = RigidbodyInterpolation.Interpolate;

                var col = detached.AddComponent<SphereCollider>();
                float lossy = AvgLossyScale(detached.transform);
                // Dividing by the average world scale keeps the world radius at 0.35; with a lossy
                // scale of 0.5 the local radius is 0.7.
                col.radius = 0.35f / lossy;

                rbs.Add(rb);
                cols.Add(col);
                torsoAnchor = detached.transform;
            }
            else
            {
                // Moves every bone the meshes use under the main body's bone, so all of them
                // follow it once it is simulated.
                ConsolidateSkeletonUnderRootBone(detached.transform, torsoAnchor, allSkins);

                // The main body gets no joint, since no parent rigidbody is passed, so it is the
                // free root of the ragdoll.
                var pelvisRb = AddRagdollSphereBone(torsoAnchor, null, 20f, 0.17f, ragdollLayer, rbs, cols,
                                                     lowTwist: 0f, highTwist: 0f, swing1: 0f, swing2: 0f);

                // Head and arms hang from the chest when there is one, else the stomach, else the
                // main body.
                Rigidbody midRb = pelvisRb;
                if (_chest && _chest != torsoAnchor)
                {
                    midRb = AddRagdollSphereBone(_chest, pelvisRb, 18f, 0.18f, ragdollLayer, rbs, cols,
                                                  lowTwist: -25f, highTwist: 25f, swing1: 35f, swing2: 25f);
                }
                else if (_stomach && _stomach != torsoAnchor)
                {
                    midRb = AddRagdollSphereBone(_stomach, pelvisRb, 16f, 0.17f, ragdollLayer, rbs, cols,
                                                  lowTwist: -25f, highTwist: 25f, swing1: 35f, swing2: 25f);
                }

                if (_head && _head != midRb.transform)
                {
                    AddRagdollSphereBone(_head, midRb, 6f, 0.13f, ragdollLayer, rbs, cols,
                                          lowTwist: -35f, highTwist: 35f, swing1: 40f, swing2: 35f);
                }

                // Each lower limb segment is built only when its upper segment was created;
                // AddRagdollLimbBone returns null for a missing bone.
                var thighLRb = AddRagdollLimbBone(_thighL, _calfL, pelvisRb, 8f, 0.09f, 0.40f, ragdollLayer, rbs, cols,
                                                  lowTwist: -30f, highTwist: 30f, swing1: 65f, swing2: 45f);
                if (thighLRb)
                    AddRagdollLimbBone(_calfL, _footL, thighLRb, 5f, 0.075f, 0.38f, ragdollLayer, rbs, cols,
                                        lowTwist: -15f, highTwist: 15f, swing1: 80f, swing2: 15f);

                var thighRRb = AddRagdollLimbBone(_thighR, _calfR, pelvisRb, 8f, 0.09f, 0.40f, ragdollLayer, rbs, cols,
                                                  lowTwist: -30f, highTwist: 30f, swing1: 65f, swing2: 45f);
                if (thighRRb)
                    AddRagdollLimbBone(_calfR, _footR, thighRRb, 5f, 0.075f, 0.38f, ragdollLayer, rbs, cols,
                                        lowTwist: -15f, highTwist: 15f, swing1: 80f, swing2: 15f);

                var armLRb = AddRagdollLimbBone(_upperArmL, _lowerArmL, midRb, 5f, 0.070f, 0.28f, ragdollLayer, rbs, cols,
                                                 lowTwist: -45f, highTwist: 45f, swing1: 85f, swing2: 65f);
                if (armLRb)
                    AddRagdollLimbBone(_lowerArmL, _handL, armLRb, 3.5f, 0.058f, 0.26f, ragdollLayer, rbs, cols,
                                        lowTwist: -25f, highTwist: 25f, swing1: 75f, swing2: 20f);

                var armRRb = AddRagdollLimbBone(_upperArmR, _lowerArmR, midRb, 5f, 0.070f, 0.28f, ragdollLayer, rbs, cols,
                                                 lowTwist: -45f, highTwist: 45f, swing1: 85f, swing2: 65f);
                if (armRRb)
                    AddRagdollLimbBone(_lowerArmR, _handR, armRRb, 3.5f, 0.058f, 0.26f, ragdollLayer, rbs, cols,
                                        lowTwist: -25f, highTwist: 25f, swing1: 75f, swing2: 20f);
            }

            // Every pair of ragdoll colliders ignores each other: 10 colliders make 45 calls.
            for (int i = 0; i < cols.Count; i++)
            {
                for (int j = i + 1; j < cols.Count; j++)
                {
                    if (cols[i] && cols[j])
                        Physics.IgnoreCollision(cols[i], cols[j], true);
                }
            }

            // Bike velocity is capped at 26 and scaled by 0.9, then an upward push of 10.5 and a
            // random push of up to 3.8 are added. The vertical part is raised to at least 7.5.
            // Example: falling at (0, −30, 0) gives −23.4 + 10.5 = −12.9, which is raised to 7.5.
            var inheritedVel = Vector3.ClampMagnitude(bikeVelocity, 26f);
            var horizJitter = UnityEngine.Random.onUnitSphere * 3.8f;
            var initVel = inheritedVel * 0.9f + Vector3.up * 10.5f + horizJitter;
            if (initVel.y < 7.5f) initVel.y = 7.5f;

            // One shared spin plus small per-body noise makes the limbs tumble together rather
            // than each on its own.
            var spin = UnityEngine.Random.onUnitSphere * 6.0f;
            foreach (var rb in rbs)
            {
                if (rb)
                {
                    rb.velocity = initVel + UnityEngine.Random.insideUnitSphere * 0.55f;
                    rb.angularVelocity = spin + UnityEngine.Random.insideUnitSphere * 1.5f;
                }
            }

            // The smoke follows the chest, or the main body when there is no chest. Simulating in
            // world space leaves the puffs behind as the body moves, and the negative gravity
            // modifier makes them rise.
            Transform smokeAnchor = _chest ? _chest : torsoAnchor;
            if (smokeAnchor)
            {
                var smokeGo = new GameObject("RiderEjectSmoke");
                smokeGo.transform.SetParent(smokeAnchor, false);

                var ps = smokeGo.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = false;
                main.duration = 2.4f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.32f, 0.65f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.24f, 0.22f, 0.20f, 0.65f), new Color(0.38f, 0.34f, 0.30f, 0.45f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                var emission = ps.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(18f);

                var pr = smokeGo.GetComponent<ParticleSystemRenderer>();
                pr.material = OppressorVFX.GetDustCloudMaterial();
                pr.renderMode = ParticleSystemRenderMode.Billboard;
            }

            // The ragdoll and its smoke child are destroyed 18 seconds later.
            UnityEngine.Object.Destroy(detached, 18f);
            return smokeAnchor;
        }

        /// <summary>
        /// Walks up from the root bone's parent and remembers the highest ancestor with no skinned
        /// mesh beneath it. Stomach and chest move under the root bone, and the root bone moves
        /// directly under the rider root. The remembered ancestor, now no longer above the root
        /// bone, is hung beneath it. Each mesh bone still outside the root bone's subtree is then
        /// moved in by its highest mesh-free ancestor. World poses are kept throughout.
        /// </summary>
        private void ConsolidateSkeletonUnderRootBone(Transform riderRoot, Transform rootBone, SkinnedMeshRenderer[] smrs)
        {
            Transform strayRoot = null;
            {
                Transform cur = rootBone.parent;
                while (cur && cur != riderRoot)
                {
                    var meshBelow = cur.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (!meshBelow)
                    {
                        strayRoot = cur;
                    }
                    cur = cur.parent;
                }
            }

            if (_stomach && _stomach != rootBone && !_stomach.IsChildOf(rootBone))
                _stomach.SetParent(rootBone, true);

            if (_chest && _chest != rootBone && !_chest.IsChildOf(rootBone))
            {
                // The chest goes under the stomach when the stomach is already inside the root
                // bone's subtree, so the spine order stays intact.
                var chestParent = (_stomach && _stomach.IsChildOf(rootBone)) ? _stomach : rootBone;
                _chest.SetParent(chestParent, true);
            }

            rootBone.SetParent(riderRoot, true);

            if (strayRoot && strayRoot != rootBone && !strayRoot.IsChildOf(rootBone) && !rootBone.IsChildOf(strayRoot))
                strayRoot.SetParent(rootBone, true);

            if (smrs == null) return;
            foreach (var smr in smrs)
            {
                if (!smr) continue;
                var bones = smr.bones;
                if (bones == null) continue;
                foreach (var b in bones)
                {
                    if (!b) continue;
                    if (b == rootBone || b == riderRoot) continue;
                    if (b.IsChildOf(rootBone)) continue;

                    Transform top = b;
                    Transform cur = b.parent;
                    // The climb stops at the rider root, at the root bone, at an ancestor of the
                    // root bone, or at a transform that has a skinned mesh beneath it. Moving that
                    // transform would otherwise carry meshes along.
                    while (cur && cur != riderRoot && cur != rootBone && !rootBone.IsChildOf(cur) && !cur.GetComponentInChildren<SkinnedMeshRenderer>(true))
                    {
                        top = cur;
                        cur = cur.parent;
                    }

                    if (top != rootBone && !top.IsChildOf(rootBone) && !rootBone.IsChildOf(top))
                        top.SetParent(rootBone, true);
                }
            }
        }

        /// <summary>
        /// The average of the absolute scale components, floored at 0.0005 so the divisions that
        /// use it never divide by zero. A scale of (1, 2, 3) gives 2.
        /// </summary>
        private static float AvgLossyScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return Mathf.Max(0.0005f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f);
        }

        /// <summary>
        /// Moves the bone to the ragdoll layer and adds a dynamic Rigidbody, or reuses one already
        /// there, with a sphere sized in world units. A joint is added only when there is a parent
        /// body. Returns null for a missing bone.
        /// </summary>
        private static Rigidbody AddRagdollSphereBone(
            Transform bone,
            Rigidbody parentRb,
            float mass,
            float worldRadius,
            int layer,
            List<Rigidbody> rbs,
            List<Collider> cols,
            float lowTwist, float highTwist, float swing1, float swing2)
        {
            if (!bone) return null;

            bone.gameObject.layer = layer;
            var rb = bone.GetComponent<Rigidbody>() ?? bone.gameObject.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = 0.08f;
            rb.angularDrag = 0.35f;
            rb.useGravity = true;
            rb.isKinematic = false;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            float lossy = AvgLossyScale(bone);
            var col = bone.gameObject.AddComponent<SphereCollider>();
            col.radius = worldRadius / lossy;
            col.center = Vector3.zero;

            if (parentRb)
                ConfigureCharacterJoint(bone.gameObject, parentRb, lowTwist, highTwist, swing1, swing2);

            rbs.Add(rb);
            cols.Add(col);
            return rb;
        }

        /// <summary>
        /// Needs both a bone and a parent body. The capsule points along whichever local axis has
        /// the largest component toward the next bone. Example: (0.02, 0.4, 0.05) gives the Y axis
        /// with center (0.01, 0.2, 0.025). The height is the link length but never less than the
        /// diameter.
        /// </summary>
        private static Rigidbody AddRagdollLimbBone(
            Transform bone,
            Transform nextBone,
            Rigidbody parentRb,
            float mass,
            float worldRadius,
            float fallbackWorldLen,
            int layer,
            List<Rigidbody> rbs,
            List<Collider> cols,
            float lowTwist, float highTwist, float swing1, float swing2)
        {
            if (!bone || !parentRb) return null;

            bone.gameObject.layer = layer;
            var rb = bone.GetComponent<Rigidbody>() ?? bone.gameObject.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = 0.08f;
            rb.angularDrag = 0.35f;
            rb.useGravity = true;
            rb.isKinematic = false;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            float lossy = AvgLossyScale(bone);
            float worldRadOverLossy = worldRadius / lossy;

            var col = bone.gameObject.AddComponent<CapsuleCollider>();
            col.radius = worldRadOverLossy;

            // Without a next bone, or when it sits on the same point, a fallback length in world
            // units is laid along local Y.
            Vector3 toNextLocal = nextBone ? bone.InverseTransformPoint(nextBone.position) : new Vector3(0f, fallbackWorldLen / lossy, 0f);
            float linkLen = toNextLocal.magnitude;
            if (linkLen < 0.001f)
            {
                toNextLocal = new Vector3(0f, fallbackWorldLen / lossy, 0f);
                linkLen = toNextLocal.magnitude;
            }

            float ax = Mathf.Abs(toNextLocal.x), ay = Mathf.Abs(toNextLocal.y), az = Mathf.Abs(toNextLocal.z);
            col.direction = (ax >= ay && ax >= az) ? 0 : (ay >= az ? 1 : 2);
            col.center = toNextLocal * 0.5f;
            col.height = Mathf.Max(col.radius * 2f, linkLen);

            ConfigureCharacterJoint(bone.gameObject, parentRb, lowTwist, highTwist, swing1, swing2);

            rbs.Add(rb);
            cols.Add(col);
            return rb;
        }

        /// <summary>
        /// The joint is anchored at the bone's origin, twists about local X and swings about local
        /// Z, with limits in degrees. Projection pulls a joint that drifts past 0.02 units or 10
        /// degrees back within range. Collision between the two linked bodies is turned off.
        /// </summary>
        private static void ConfigureCharacterJoint(GameObject go, Rigidbody parentRb, float lowTwist, float highTwist, float swing1, float swing2)
        {
            var joint = go.AddComponent<CharacterJoint>();
            joint.connectedBody = parentRb;
            joint.anchor = Vector3.zero;
            joint.axis = Vector3.right;
            joint.swingAxis = Vector3.forward;

            joint.lowTwistLimit = new SoftJointLimit { limit = lowTwist };
            joint.highTwistLimit = new SoftJointLimit { limit = highTwist };
            joint.swing1Limit = new SoftJointLimit { limit = swing1 };
            joint.swing2Limit = new SoftJointLimit { limit = swing2 };

            joint.enablePreprocessing = false;
            joint.enableProjection = true;
            joint.projectionDistance = 0.02f;
            joint.projectionAngle = 10f;
            joint.enableCollision = false;
        }

        /// <summary>
        /// Starts each call by restoring rest rotations and the pelvis rest position, then rotates
        /// bones in world space around the bike's axes. Forward lean is split 55/45 between stomach
        /// and chest, and bank is countered: BankLeanDeg 40 × 0.45 = 18, clamped to 14. Legs are
        /// solved toward mirrored foot targets from the profile, and hands toward the grips.
        /// </summary>
        private void ApplyMotorcyclePose()
        {
            if (!_riderInstance || !BikeRoot || _activeProfile == null) return;

            foreach (var kv in _restLocalRot)
                if (kv.Key) kv.Key.localRotation = kv.Value;

            if (_hasPelvis && _pelvis)
                _pelvis.localPosition = _pelvisRestLocalPos;

            Vector3 bFwd = BikeRoot.forward;
            Vector3 bUp = BikeRoot.up;
            Vector3 bRight = BikeRoot.right;

            float forwardLean = _activeProfile.TorsoForwardLeanDeg;
            float bankTor = Mathf.Clamp(BankLeanDeg * 0.45f, -14f, 14f);
            float hDeg = 0f, vDeg = 0f;

            // Aim only turns the rider in game. Yaw uses atan2 with forward floored at 0.25, so
            // aiming behind does not flip sides. Aiming straight right gives 76°, clamped to 45,
            // so the chest turns 15.75° and the head 29.25°. Pitch is clamped to between −35 and
            // 25.
            if (!IsLobbyDisplay && AimWorldDir.sqrMagnitude > 0.01f)
            {
                Vector3 localDir = BikeRoot.InverseTransformDirection(AimWorldDir.normalized);
                hDeg = Mathf.Clamp(Mathf.Atan2(localDir.x, Mathf.Max(0.25f, localDir.z)) * Mathf.Rad2Deg, -45f, 45f);
                vDeg = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(localDir.y, -0.85f, 0.85f)) * Mathf.Rad2Deg, -35f, 25f);
            }

            if (_stomach)
                _stomach.rotation = Quaternion.AngleAxis(forwardLean * 0.55f, bRight) * Quaternion.AngleAxis(-bankTor * 0.4f, bFwd) * _stomach.rotation;

            if (_chest)
                _chest.rotation = Quaternion.AngleAxis(forwardLean * 0.45f, bRight) * Quaternion.AngleAxis(-bankTor * 0.60f, bFwd) * Quaternion.AngleAxis(hDeg * 0.35f, bUp) * _chest.rotation;

            // The head takes back part of the torso's forward lean, 0.55 of it, on top of its own
            // share of the aim.
            if (_head)
                _head.rotation = Quaternion.AngleAxis(hDeg * 0.65f, bUp) * Quaternion.AngleAxis(vDeg * 0.65f - forwardLean * 0.55f, bRight) * _head.rotation;

            // A leg is solved only when thigh, calf and foot were all found. The pole points set
            // which way the knee bends.
            if (_thighL && _calfL && _footL)
            {
                Vector3 lFoot = BikeRoot.TransformPoint(new Vector3(-_activeProfile.FootSpreadX, _activeProfile.FootHeightY, _activeProfile.FootForwardZ));
                Vector3 lPole = BikeRoot.TransformPoint(new Vector3(-_activeProfile.KneeSpreadX, 0.24f, 0.16f));
                SolveTwoBoneIK(_thighL, _calfL, _footL, lFoot, lPole);
            }

            if (_thighR && _calfR && _footR)
            {
                Vector3 rFoot = BikeRoot.TransformPoint(new Vector3(_activeProfile.FootSpreadX, _activeProfile.FootHeightY, _activeProfile.FootForwardZ));
                Vector3 rPole = BikeRoot.TransformPoint(new Vector3(_activeProfile.KneeSpreadX, 0.24f, 0.16f));
                SolveTwoBoneIK(_thighR, _calfR, _footR, rFoot, rPole);
            }

            if (_upperArmL && _lowerArmL && _handL && GripLeft)
            {
                Vector3 lPole = BikeRoot.TransformPoint(new Vector3(-0.52f, 0.36f, 0.08f));
                SolveTwoBoneIK(_upperArmL, _lowerArmL, _handL, GripLeft.position, lPole);
            }

            if (_upperArmR && _lowerArmR && _handR && GripRight)
            {
                Vector3 rPole = BikeRoot.TransformPoint(new Vector3(0.52f, 0.36f, 0.08f));
                SolveTwoBoneIK(_upperArmR, _lowerArmR, _handR, GripRight.position, rPole);
            }
        }

        /// <summary>
        /// Segment lengths come from the bones' current positions. The target distance is clamped
        /// to between |l1 − l2| + 0.01 and 99.5% of l1 + l2, so the chain is never fully straight.
        /// The law of cosines gives the root angle. Example: l1 = l2 = 0.4 and distance 0.6 give
        /// cosA = 0.75 and sinA ≈ 0.661, so the mid joint sits 0.3 along the target line and 0.265
        /// toward the pole.
        /// </summary>
        private static void SolveTwoBoneIK(Transform rootBone, Transform midBone, Transform tipBone, Vector3 targetPos, Vector3 polePos)
        {
            Vector3 rootPos = rootBone.position;
            Vector3 midPos = midBone.position;
            Vector3 tipPos = tipBone.position;

            float l1 = Vector3.Distance(rootPos, midPos);
            float l2 = Vector3.Distance(midPos, tipPos);
            if (l1 < 0.001f || l2 < 0.001f) return;

            Vector3 targetDir = targetPos - rootPos;
            float targetDist = targetDir.magnitude;
            if (targetDist < 0.001f) return;

            float maxReach = (l1 + l2) * 0.995f;
            float minReach = Mathf.Abs(l1 - l2) + 0.01f;
            float clampedDist = Mathf.Clamp(targetDist, minReach, maxReach);

            Vector3 dirNorm = targetDir / targetDist;
            float cosA = Mathf.Clamp((l1 * l1 + clampedDist * clampedDist - l2 * l2) / (2f * l1 * clampedDist), -1f, 1f);
            float sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));

            Vector3 toPole = polePos - rootPos;
            // The pole direction is made perpendicular to the target line. If the two are
            // parallel, a cross product with world up is used instead, and world right after that.
            Vector3 poleOrtho = toPole - Vector3.Dot(toPole, dirNorm) * dirNorm;
            if (poleOrtho.sqrMagnitude < 1e-5f) poleOrtho = Vector3.Cross(dirNorm, Vector3.up);
            if (poleOrtho.sqrMagnitude < 1e-5f) poleOrtho = Vector3.right;
            poleOrtho.Normalize();

            Vector3 idealMid = rootPos + dirNorm * (l1 * cosA) + poleOrtho * (l1 * sinA);

            // The root is turned first, which moves the mid and tip bones. The mid rotation that
            // follows reads those updated positions and aims the tip at the real target, not the
            // clamped distance.
            Vector3 fromRootMid = (midBone.position - rootBone.position).normalized;
            Vector3 toIdealMid = (idealMid - rootBone.position).normalized;
            if (fromRootMid.sqrMagnitude > 1e-5f && toIdealMid.sqrMagnitude > 1e-5f)
                rootBone.rotation = Quaternion.FromToRotation(fromRootMid, toIdealMid) * rootBone.rotation;

            Vector3 fromMidTip = (tipBone.position - midBone.position).normalized;
            Vector3 toTargetTip = (targetPos - midBone.position).normalized;
            if (fromMidTip.sqrMagnitude > 1e-5f && toTargetTip.sqrMagnitude > 1e-5f)
                midBone.rotation = Quaternion.FromToRotation(fromMidTip, toTargetTip) * midBone.rotation;
        }
    }
}
