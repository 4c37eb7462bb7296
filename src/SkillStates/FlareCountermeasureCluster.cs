/*
 * Simulates eight flares as plain position and velocity arrays moved by hand each frame, each with
 * a child visual built at runtime: core sphere, glare, sparks, smoke, trail and point light. Init
 * lays out the fan and builds the visuals, then runs one projectile sweep and one AI diversion at
 * once; Update integrates motion, fades the burn, and every 0.08 seconds repeats the sweep while
 * within ProjectileDeleteDuration and the diversion while within DecoyDuration. Owner and
 * OwnerTeam are read by both sweeps, so they must be set before Init. The object destroys itself
 * after TotalLifetime and frees its core material then.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using OppressorMk2.Assets;
using OppressorMk2.Content;

namespace OppressorMk2.SkillStates
{
    /// <summary>
    /// Eight-flare burning cluster spawned by DeployFlares.
    /// Motion stays ballistic, ignition windows are authored in code, and deception logic lives here.
    /// </summary>
    public sealed class FlareCountermeasureCluster : MonoBehaviour
    {
        /// <summary>
        /// Centres the projectile sweep and is the enemy the diversion looks for; when null the
        /// sweep centres on the cluster itself and diversion does nothing.
        /// </summary>
        public GameObject Owner;
        public CharacterBody OwnerBody;
        /// <summary>
        /// Projectiles and AI on this team are left alone.
        /// </summary>
        public TeamIndex OwnerTeam;

        /// <summary>
        /// Timings are seconds of _age: projectiles are removed until 1.25, AI diverted until 1.65,
        /// flares burn until 2.65, and the object lives to 4.2 so trails and smoke can fade after
        /// the burn ends.
        /// </summary>
        private const float ProjectileDeleteRadius = 16.5f;
        private const float ProjectileDeleteDuration = 1.25f;
        private const float DecoyDuration = 1.65f;
        private const float DecoyRadius = 48f;
        private const float BurnDuration = 2.65f;
        private const float TotalLifetime = 4.2f;
        private const int FlareCount = 8;

        /// <summary>
        /// Parallel arrays indexed by flare; position and velocity are the source of truth and the
        /// visual transforms are copied from them each frame.
        /// </summary>
        private readonly Vector3[] _flarePos = new Vector3[FlareCount];
        private readonly Vector3[] _flareVel = new Vector3[FlareCount];
        private readonly Transform[] _flareVisuals = new Transform[FlareCount];
        private readonly Transform[] _flareCores = new Transform[FlareCount];
        private readonly Light[] _flareLights = new Light[FlareCount];
        private readonly ParticleSystem[] _flareGlarePs = new ParticleSystem[FlareCount];
        private readonly ParticleSystem[] _flareSparkPs = new ParticleSystem[FlareCount];
        private readonly ParticleSystem[] _flareSmokePs = new ParticleSystem[FlareCount];
        private readonly TrailRenderer[] _flareTrails = new TrailRenderer[FlareCount];

        private float _age;
        /// <summary>
        /// Starts at zero, so the first Update sweeps again straight after the sweep done in Init.
        /// </summary>
        private float _sweepTimer;
        private Material _coreMat;

        public void Init(Vector3 origin, Vector3 forwardDir, Vector3 inheritedVel)
        {
            // Forward is flattened so the fan spreads in the horizontal plane; a vertical or zero
            // input falls back to world forward.
            Vector3 flatForward = new Vector3(forwardDir.x, 0f, forwardDir.z);
            if (flatForward.sqrMagnitude < 0.001f) flatForward = Vector3.forward;
            flatForward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, flatForward).normalized;

            // One material serves all eight cores and is kept in _coreMat so OnDestroy can free
            // it.
            Material coreMat = _coreMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorFlareCore",
                color = new Color(1f, 0.99f, 0.88f, 1f)
            };
            // Additive blending (source alpha, one) with no depth write and a late render queue
            // makes the cores glow over whatever is behind them.
            coreMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            coreMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            coreMat.SetInt("_ZWrite", 0);
            coreMat.renderQueue = 3220;

            Material glareMat = OppressorVFX.GetFlareGlareMaterial();
            Material sparkMat = OppressorVFX.GetFlareSparkMaterial();
            Material smokeMat = OppressorVFX.GetJetSmokeRibbonMaterial();
            Material groundSmokeMat = OppressorVFX.GetDustCloudMaterial();

            // Per-column tables: column 0 flies 24° off forward, fastest and steepest; column 3
            // flies 84° off, slowest and flattest.
            float[] yawOffsets = { 24f, 44f, 64f, 84f };
            float[] lateralSpeeds = { 25.5f, 22.8f, 20.2f, 17.8f };
            float[] upwardBias = { 0.36f, 0.31f, 0.27f, 0.23f };

            for (int i = 0; i < FlareCount; i++)
            {
                // Flares 0–3 take sign −1 and 4–7 take +1, giving one flare per column on each
                // side. Flare 5, for instance, is column 1 on the + side: about 44° ± 2.5 of yaw,
                // speed near 22.8 and upward bias near 0.31.
                bool leftSide = i >= 4;
                int column = i % 4;
                float sideSign = leftSide ? 1f : -1f;
                float yaw = yawOffsets[column] + Random.Range(-2.5f, 2.5f);

                Vector3 outwardDir = Quaternion.AngleAxis(sideSign * yaw, Vector3.up) * flatForward;
                // The bias is added after normalizing the flat direction and then renormalized, so
                // it tilts the flare upward rather than setting a height.
                outwardDir = outwardDir.normalized + Vector3.up * (upwardBias[column] + Random.Range(-0.03f, 0.05f));
                outwardDir = outwardDir.normalized;

                // Flares start 0.65 to either side, with each later column 0.06 further back: 0.25
                // ahead for column 0 down to 0.07 for column 3.
                Vector3 spawnPos = origin
                    + right * (sideSign * (0.65f))
                    + flatForward * (0.25f - column * 0.06f);

                _flarePos[i] = spawnPos;
                // The inherited velocity is added unchanged to every flare, so the whole fan
                // drifts with the vehicle.
                _flareVel[i] = outwardDir * (lateralSpeeds[column] + Random.Range(-1.0f, 1.2f))
                             + inheritedVel;

                GameObject visual = new GameObject($"OppressorFlare_{i}");
                // Parenting to the cluster means destroying the cluster removes every flare visual
                // with it.
                visual.transform.SetParent(transform, false);
                visual.transform.position = spawnPos;
                _flareVisuals[i] = visual.transform;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The primitive's collider is removed so the purely visual core takes no part in
                // physics.
                Destroy(core.GetComponent<Collider>());
                core.name = "MagnesiumCore";
                core.transform.SetParent(visual.transform, false);
                core.transform.localScale = Vector3.one * 0.2f;
                MeshRenderer coreRenderer = core.GetComponent<MeshRenderer>();
                if (coreRenderer)
                {
                    coreRenderer.material = coreMat;
                    coreRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    coreRenderer.receiveShadows = false;
                }
                _flareCores[i] = core.transform;

                GameObject glare = new GameObject("FlareGlare");
                glare.transform.SetParent(visual.transform, false);
                ParticleSystem glarePs = glare.AddComponent<ParticleSystem>();
                var glMain = glarePs.main;
                glMain.loop = true;
                glMain.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
                glMain.startSpeed = 0f;
                glMain.startSize = new ParticleSystem.MinMaxCurve(1.45f, 2.25f);
                glMain.startRotation = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);
                glMain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.99f, 0.9f, 0.98f), new Color(1f, 0.84f, 0.45f, 0.9f));
                // Glare simulates in local space so it rides the moving flare, while sparks and
                // smoke use world space and are left behind along the path.
                glMain.simulationSpace = ParticleSystemSimulationSpace.Local;
                glMain.maxParticles = 6;
                var glEmission = glarePs.emission;
                glEmission.rateOverTime = 26f;
                var glShape = glarePs.shape;
                glShape.enabled = false;
                ParticleSystemRenderer glareRenderer = glare.GetComponent<ParticleSystemRenderer>();
                glareRenderer.material = glareMat;
                glareRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                _flareGlarePs[i] = glarePs;

                GameObject sparks = new GameObject("FlareSparks");
                sparks.transform.SetParent(visual.transform, false);
                ParticleSystem sparkPs = sparks.AddComponent<ParticleSystem>();
                var spMain = sparkPs.main;
                spMain.loop = true;
                spMain.startLifetime = new ParticleSystem.MinMaxCurve(0.14f, 0.34f);
                spMain.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 4.2f);
                spMain.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.15f);
                spMain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.98f, 0.82f, 1f), new Color(1f, 0.64f, 0.2f, 0.95f));
                spMain.gravityModifier = 0.35f;
                spMain.simulationSpace = ParticleSystemSimulationSpace.World;
                spMain.maxParticles = 40;
                var spEmission = sparkPs.emission;
                spEmission.rateOverTime = 45f;
                var spShape = sparkPs.shape;
                spShape.shapeType = ParticleSystemShapeType.Sphere;
                spShape.radius = 0.08f;
                var spCol = sparkPs.colorOverLifetime;
                spCol.enabled = true;
                Gradient spGrad = new Gradient();
                spGrad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.65f, 0.22f), 0.55f), new GradientColorKey(new Color(1f, 0.35f, 0.1f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
                spCol.color = spGrad;
                ParticleSystemRenderer sparkRenderer = sparks.GetComponent<ParticleSystemRenderer>();
                sparkRenderer.material = sparkMat;
                sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                sparkRenderer.velocityScale = 0.04f;
                sparkRenderer.lengthScale = 1.5f;
                _flareSparkPs[i] = sparkPs;

                // The trail keeps 1.65 seconds of path and widens from 0.24 to 0.96 toward its
                // tail.
                TrailRenderer trail = visual.AddComponent<TrailRenderer>();
                trail.time = 1.65f;
                trail.startWidth = 0.24f;
                trail.endWidth = 0.96f;
                trail.minVertexDistance = 0.12f;
                trail.material = smokeMat;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.colorGradient = new Gradient
                {
                    colorKeys = new[]
                    {
                        new GradientColorKey(new Color(1f, 0.98f, 0.88f), 0f),
                        new GradientColorKey(new Color(0.95f, 0.93f, 0.88f), 0.14f),
                        new GradientColorKey(new Color(0.84f, 0.84f, 0.84f), 0.5f),
                        new GradientColorKey(new Color(0.66f, 0.67f, 0.7f), 1f)
                    },
                    alphaKeys = new[]
                    {
                        new GradientAlphaKey(0.95f, 0f),
                        new GradientAlphaKey(0.72f, 0.32f),
                        new GradientAlphaKey(0.32f, 0.72f),
                        new GradientAlphaKey(0f, 1f)
                    }
                };
                _flareTrails[i] = trail;

                GameObject smoke = new GameObject("FlareSmokePuffs");
                smoke.transform.SetParent(visual.transform, false);
                ParticleSystem smokePs = smoke.AddComponent<ParticleSystem>();
                var smokeMain = smokePs.main;
                smokeMain.loop = true;
                smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.75f);
                smokeMain.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.95f);
                smokeMain.startSize = new ParticleSystem.MinMaxCurve(0.38f, 0.68f);
                smokeMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                smokeMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.94f, 0.93f, 0.9f, 0.62f), new Color(0.8f, 0.81f, 0.83f, 0.52f));
                smokeMain.gravityModifier = -0.05f;
                smokeMain.simulationSpace = ParticleSystemSimulationSpace.World;
                smokeMain.maxParticles = 48;
                var smokeEmission = smokePs.emission;
                smokeEmission.rateOverTime = 24f;
                var smokeShape = smokePs.shape;
                smokeShape.shapeType = ParticleSystemShapeType.Sphere;
                smokeShape.radius = 0.1f;
                var smokeSize = smokePs.sizeOverLifetime;
                smokeSize.enabled = true;
                // Puffs grow from 0.55 to 2.45 times their start size over their life.
                smokeSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.55f), new Keyframe(0.35f, 1.45f), new Keyframe(1f, 2.45f)));
                var smokeRot = smokePs.rotationOverLifetime;
                smokeRot.enabled = true;
                smokeRot.z = new ParticleSystem.MinMaxCurve(-1.1f, 1.1f);
                var smokeCol = smokePs.colorOverLifetime;
                smokeCol.enabled = true;
                Gradient smokeGrad = new Gradient();
                smokeGrad.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.97f, 0.9f), 0f), new GradientColorKey(new Color(0.84f, 0.85f, 0.86f), 0.35f), new GradientColorKey(new Color(0.72f, 0.74f, 0.77f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.68f, 0.14f), new GradientAlphaKey(0.34f, 0.6f), new GradientAlphaKey(0f, 1f) });
                smokeCol.color = smokeGrad;
                ParticleSystemRenderer smokeRenderer = smoke.GetComponent<ParticleSystemRenderer>();
                smokeRenderer.material = groundSmokeMat;
                smokeRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                _flareSmokePs[i] = smokePs;

                Light light = visual.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.86f, 0.52f);
                light.range = 10.5f;
                light.intensity = 4.6f;
                _flareLights[i] = light;
            }

            // Runs both sweeps at once so protection starts on the spawn frame, before any Update.
            DeleteEnemyProjectiles();
            DivertNearbyEnemyAI();
        }

        /// <summary>The shared core material is not freed with the cores that use it.</summary>
        private void OnDestroy()
        {
            if (_coreMat) Destroy(_coreMat);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            // Returning right after Destroy keeps the rest of the frame from touching the flares.
            if (_age >= TotalLifetime)
            {
                Destroy(gameObject);
                return;
            }
            bool burning = _age < BurnDuration;
            // The mask stays 1 until 0.55 seconds before BurnDuration, then falls linearly: 1 at
            // age 2.1, 0.5 at 2.375, and 0 from 2.65 on.
            float burnMask = burning ? Mathf.Clamp01(1f - Mathf.Max(0f, (_age - (BurnDuration - 0.55f)) / 0.55f)) : 0f;

            for (int i = 0; i < FlareCount; i++)
            {
                // Keep the cluster readable as a burning volley: mild drag, slight gravity droop, no hover.
                _flareVel[i] += Vector3.down * 6.2f * dt;
                _flareVel[i] *= Mathf.Exp(-1.35f * dt);
                _flarePos[i] += _flareVel[i] * dt;

                if (_flareVisuals[i])
                    _flareVisuals[i].position = _flarePos[i];

                // Flicker ranges about 0.36 to 1.24, with a per-flare phase so the flares do not
                // pulse together; the core clamps it to 0.7–1.25 while the light uses it raw.
                float flicker = 0.8f + 0.3f * Mathf.Sin(Time.time * 38f + i * 1.7f) + 0.14f * Mathf.Cos(Time.time * 61f + i * 2.3f);

                if (_flareCores[i])
                {
                    float coreScale = 0.2f * burnMask * Mathf.Clamp(flicker, 0.7f, 1.25f);
                    _flareCores[i].localScale = Vector3.one * coreScale;
                    // Activation changes only when the visible state flips, hiding the core once
                    // the mask drops below 0.01.
                    if (_flareCores[i].gameObject.activeSelf != burnMask > 0.01f)
                        _flareCores[i].gameObject.SetActive(burnMask > 0.01f);
                }

                if (_flareLights[i])
                    _flareLights[i].intensity = Mathf.Max(0f, 4.4f * flicker * burnMask);

                // After the burn, emitters only stop emitting; live particles and the trail stay
                // and fade until the lifetime check destroys the object.
                if (!burning)
                {
                    if (_flareGlarePs[i] && _flareGlarePs[i].isEmitting)
                        _flareGlarePs[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    if (_flareSparkPs[i] && _flareSparkPs[i].isEmitting)
                        _flareSparkPs[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    if (_flareSmokePs[i] && _flareSmokePs[i].isEmitting)
                        _flareSmokePs[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    if (_flareTrails[i])
                        _flareTrails[i].emitting = false;
                }
            }

            // Sweep frequently while the volley is live so incoming projectiles disappear within
            // the same short fuse as the hot flare cluster.
            _sweepTimer -= dt;
            if (_sweepTimer <= 0f)
            {
                // An interval of 0.08 seconds gives about 12.5 sweeps per second.
                _sweepTimer = 0.08f;
                if (_age <= ProjectileDeleteDuration)
                    DeleteEnemyProjectiles();
                if (_age <= DecoyDuration)
                    DivertNearbyEnemyAI();
            }
        }

        /// <summary>
        /// Averages all eight positions, whether or not the flares still burn.
        /// </summary>
        private Vector3 GetFlareCentroid()
        {
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < FlareCount; i++)
                centroid += _flarePos[i];
            return centroid / FlareCount;
        }

        private void DeleteEnemyProjectiles()
        {
            // Two zones: a projectile within 16.5 of the owner or within the fixed squared radius
            // of the flare centroid is removed.
            Vector3 center = Owner ? Owner.transform.position : transform.position;
            Vector3 flareCentroid = GetFlareCentroid();
            IList<ProjectileController> instances = InstanceTracker.GetInstancesList<ProjectileController>();
            bool destroyedAny = false;
            const float radiusSqr = ProjectileDeleteRadius * ProjectileDeleteRadius;
            const float flareRadiusSqr = 220.52248f;

            // Walking from the end keeps indices valid if removing an object shrinks the tracked
            // list during the loop.
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                ProjectileController controller = instances[i];
                // Projectiles without a team filter cannot be matched against the owner's team and
                // are skipped.
                if (!controller || !controller.teamFilter)
                    continue;
                if (controller.teamFilter.teamIndex == OwnerTeam)
                    continue;

                Vector3 pos = controller.transform.position;
                float distOwnerSqr = (pos - center).sqrMagnitude;
                float distFlareSqr = (pos - flareCentroid).sqrMagnitude;
                if (distOwnerSqr > radiusSqr && distFlareSqr > flareRadiusSqr)
                    continue;

                OppressorVFX.SpawnFlareInterceptSpark(pos);
                destroyedAny = true;

                // The server destroys the projectile object; a client only deactivates its local
                // copy.
                if (NetworkServer.active)
                    Destroy(controller.gameObject);
                else
                    controller.gameObject.SetActive(false);
            }

            // One intercept sound per sweep, however many projectiles were removed.
            if (destroyedAny && Owner)
                Util.PlaySound("Play_Oppressor_flare_intercept", Owner);
        }

        private void DivertNearbyEnemyAI()
        {
            // Runs only on the server and only while the owner exists.
            if (!NetworkServer.active || !Owner)
                return;
            Vector3 flareCentroid = GetFlareCentroid();
            const float radiusSqr = DecoyRadius * DecoyRadius;
            IList<BaseAI> instances = InstanceTracker.GetInstancesList<BaseAI>();
            for (int i = 0; i < instances.Count; i++)
            {
                BaseAI ai = instances[i];
                if (!ai || !ai.body)
                    continue;
                if (ai.body.teamComponent && ai.body.teamComponent.teamIndex == OwnerTeam)
                    continue;
                if ((ai.body.corePosition - flareCentroid).sqrMagnitude > radiusSqr)
                    continue;
                // Only AI currently targeting the owner is touched; AI chasing anyone else keeps
                // its target.
                if (ai.currentEnemy == null || ai.currentEnemy.gameObject != Owner)
                    continue;

                // This repeats every sweep until DecoyDuration, so an AI that picks the owner
                // again within 1.65 seconds is turned back toward the flares.
                ai.currentEnemy.Reset();
                ai.enemyAttention = 0.25f;
                if (ai.bodyInputBank)
                    ai.bodyInputBank.aimDirection = (flareCentroid - ai.body.corePosition).normalized;
            }
        }
    }
}
