/*
 * Hosts the plugin in a bare game world and drives it the way a player would. Boot loads the
 * plugin assembly and builds the fixed scene once. SetLoadout writes the local user's loadout,
 * which ShowLobby and SpawnPlayer read back when they build the display and the body. The spawn,
 * input and camera calls share the static Player, Hud, camera pin and object lists, so Boot must
 * run first and SpawnPlayer must come before anything that reads PlayerBody. Wait advances the
 * game in fixed frames through HostLoop.Step, and Status turns the resulting state into text and
 * empties the sound log it reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace OppressorExample
{
    /// <summary>
    /// The host's part: loads the plugin as the mod loader does, runs the game's start-up and a small
    /// game world, and feeds it the player's input. Public so the tests drive the game the same way.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// Set by Boot. Its Unity truthiness is the guard that lets Boot run only once per process.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }
        /// <summary>
        /// The one player body. SpawnPlayer destroys the previous one before making a new one, and
        /// ClearWorld sets this back to null.
        /// </summary>
        public static GameObject Player { get; private set; }
        /// <summary>
        /// Created by the first SpawnPlayer and kept across respawns; later spawns and the watch
        /// command only change its target body.
        /// </summary>
        public static RoR2.UI.HUD Hud { get; private set; }
        public static GameObject LobbyDisplay { get; private set; }
        /// <summary>
        /// Everything the spawn and wall methods create is kept here so ClearWorld can destroy it
        /// and Status can report it. Entries can be destroyed objects, which readers skip with
        /// Unity's truthiness check, except Projectiles, where Status reports them as gone.
        /// </summary>
        public static readonly List<GameObject> Enemies = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<GameObject> Walls = new List<GameObject>();
        /// <summary>
        /// Created in Boot and reused by every Teleport, which moves its safe position before each
        /// use.
        /// </summary>
        private static MapZone _mapZone;
        private static Camera _camera;
        /// <summary>
        /// When set, Wait puts the camera at this point instead of behind the player; the camera
        /// still looks along the aim.
        /// </summary>
        private static Vector3? _cameraPin;
        /// <summary>
        /// Buttons pressed since the last frame ran. SetButton adds to it on press, and Wait and
        /// SpawnPlayer clear it once a frame has run.
        /// </summary>
        private static readonly HashSet<string> _unseenPresses = new HashSet<string>();

        /// <summary>
        /// Loads the plugin DLL beside this program, calls its Awake through AddComponent, runs the
        /// body catalog's init, makes the local user and lays the world floor. Runs once a process.
        /// </summary>
        public static void Boot()
        {
            // A second call returns at once, so the floor, zone, camera and local user exist only
            // once.
            if (Plugin)
            {
                return;
            }
            // The plugin DLL is expected in the same folder as this program's own assembly.
            var dir = Path.GetDirectoryName(typeof(GameHost).Assembly.Location);
            var assembly = Assembly.LoadFrom(Path.Combine(dir, "OppressorMk2.dll"));
            // Takes the first type that both derives from BaseUnityPlugin and carries BepInPlugin.
            // First throws InvalidOperationException when the DLL has no such type.
            var pluginType = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
            // AddComponent runs the plugin's Awake immediately. Whatever it sets up during Awake
            // therefore exists before the body catalog init on the next line.
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
            BodyCatalog.RunInit();
            // The local user owns the profile whose loadout LoadoutManager reads and writes.
            LocalUserManager.AddUser();

            // A 4000 by 4000 box on the world layer with centre y -0.5 and height 1, so its top
            // face is at y = 0. The default spawn height of 1 therefore starts just above the
            // ground.
            var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
            var box = floor.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(4000f, 1f, 4000f);
            // Used only by Teleport, which sets its safe position before each teleport.
            _mapZone = new GameObject("OutOfBoundsZone").AddComponent<MapZone>();
            var cam = new GameObject("Main Camera");
            _camera = cam.AddComponent<Camera>();
            // The camera rig is given this camera, and SpawnPlayer hands the same rig to the HUD.
            cam.AddComponent<CameraRigController>().sceneCam = _camera;
        }

        public static BodyIndex SurvivorIndex => OppressorSurvivor.OppressorBodyIndex;

        /// <summary>
        /// Read again on every use from the first local user, so it always reflects the current
        /// profile.
        /// </summary>
        private static Loadout.BodyLoadoutManager LoadoutManager =>
            LocalUserManager.GetFirstLocalUser().userProfile.loadout.bodyLoadoutManager;

        /// <summary>Index of the special slot among the body's GenericSkills.</summary>
        public static int SpecialSlotIndex =>
            Array.IndexOf(OppressorSurvivor.BodyPrefab.GetComponents<GenericSkill>(),
                OppressorSurvivor.BodyPrefab.GetComponent<SkillLocator>().special);

        /// <summary>Sets any of the loadout's skin, livery and special; null leaves it.</summary>
        public static void SetLoadout(int? skin, int? livery, int? special)
        {
            // All three values are checked before any is written, so one bad value leaves the
            // whole loadout as it was. For example, if the roster held 4 riders, skin 4 would
            // throw "skin must be 0..3" even when livery and special were valid.
            if (skin.HasValue && (skin < 0 || skin >= OppressorRiderRoster.All.Count))
                throw new ArgumentException($"skin must be 0..{OppressorRiderRoster.All.Count - 1}");
            if (livery.HasValue && (livery < 0 || livery >= OppressorLiveries.All.Count))
                throw new ArgumentException($"livery must be 0..{OppressorLiveries.All.Count - 1}");
            if (special.HasValue && (special < 0 || special > 1))
                throw new ArgumentException("special must be 0 or 1");
            // Each slot is written only when given, so a loadout line that sets only the livery
            // keeps the saved skin and special.
            if (skin.HasValue) LoadoutManager.SetSkinIndex(SurvivorIndex, (uint)skin.Value);
            if (livery.HasValue) LoadoutManager.SetSkillVariant(SurvivorIndex, OppressorSurvivor.LiverySkillSlotIndex, (uint)livery.Value);
            if (special.HasValue) LoadoutManager.SetSkillVariant(SurvivorIndex, SpecialSlotIndex, (uint)special.Value);
        }

        /// <summary>The character select screen: the display prefab with the loadout's skin applied.</summary>
        public static GameObject ShowLobby()
        {
            // Only one lobby display exists at a time. The new one sits at z = -500, away from
            // where the player spawns.
            if (LobbyDisplay) Object.Destroy(LobbyDisplay);
            LobbyDisplay = Object.Instantiate(OppressorSurvivor.OppressorSurvivorDef.displayPrefab);
            LobbyDisplay.transform.position = new Vector3(0f, 0f, -500f);
            // The display starts (and fills untouched loadout slots from the saved choices) before
            // the lobby applies the loadout's skin to it.
            HostLoop.Step();
            // Searches inactive children as well. The skin comes from the same loadout that
            // SetLoadout writes.
            var skins = LobbyDisplay.GetComponentInChildren<ModelSkinController>(true);
            if (skins) skins.ApplySkin((int)LoadoutManager.GetSkinIndex(SurvivorIndex));
            // Runs about a tenth of a second of frames (at least one) so the applied skin has been
            // processed before the caller reads the display.
            Wait(0.1f);
            return LobbyDisplay;
        }

        /// <summary>Spawns the survivor's body from its SurvivorDef with the loadout applied, and its HUD.</summary>
        public static GameObject SpawnPlayer(Vector3 position)
        {
            // Only one player body exists at a time. Enemies spawned earlier keep their AI target
            // on the old, now destroyed, body.
            if (Player) Object.Destroy(Player);
            Player = Object.Instantiate(OppressorSurvivor.OppressorSurvivorDef.bodyPrefab);
            Player.transform.position = position;
            var body = Player.GetComponent<CharacterBody>();
            // Marks the body as locally controlled, since no network session grants authority
            // here.
            body.hasEffectiveAuthority = true;
            body.teamComponent.teamIndex = TeamIndex.Player;
            // The body's skin index and the model's applied skin both come from the loadout, so
            // they agree.
            body.skinIndex = LoadoutManager.GetSkinIndex(SurvivorIndex);
            var model = Player.GetComponent<ModelLocator>().modelTransform;
            // A prefab with no model transform skips skin application instead of failing.
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)body.skinIndex);
            // Wait places the camera from this aim direction, so it starts behind the body looking
            // along +z.
            body.inputBank.aimDirection = Vector3.forward;
            if (!Hud)
            {
                // A bare HUD object; the plugin's own HUD parts are looked for under it by
                // HudLines.
                Hud = new GameObject("HUDSimple").AddComponent<RoR2.UI.HUD>();
                Hud.cameraRigController = _camera.GetComponent<CameraRigController>();
            }
            Hud.targetBodyObject = Player;
            // Presses from before the respawn belonged to the old body's input bank and are
            // dropped.
            _unseenPresses.Clear();
            // One frame runs so the new body has started before the caller sends input or reads
            // status.
            HostLoop.Step();
            return Player;
        }

        /// <summary>An enemy body from the game's stock body, standing there, its AI holding the player.</summary>
        public static GameObject SpawnEnemy(Vector3 position, float health)
        {
            // Loaded synchronously. Only its health, team and AI are changed; the rest of the
            // stock body is kept.
            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            var enemy = Object.Instantiate(prefab);
            // Names count from the current list, so the first enemy after Boot or ClearWorld is
            // Enemy1. The watch command looks enemies up by this name.
            enemy.name = "Enemy" + (Enemies.Count + 1);
            enemy.transform.position = position;
            var body = enemy.GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = TeamIndex.Monster;
            // Base maximum and current health are both set, so the enemy starts at full health of
            // the given value.
            body.baseMaxHealth = health;
            body.healthComponent.health = health;
            // The added AI is pointed at the current player body. Program only calls this once a
            // player exists.
            var ai = enemy.AddComponent<BaseAI>();
            ai.body = body;
            ai.bodyInputBank = body.inputBank;
            ai.currentEnemy.gameObject = Player;
            Enemies.Add(enemy);
            return enemy;
        }

        /// <summary>An enemy projectile hanging at that point.</summary>
        public static GameObject SpawnProjectile(Vector3 position)
        {
            // Only a monster team filter and a ProjectileController are added. Nothing here moves
            // it, so it stays where it was placed until something removes or deactivates it.
            var go = new GameObject("Projectile" + (Projectiles.Count + 1));
            go.transform.position = position;
            go.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            go.AddComponent<ProjectileController>();
            Projectiles.Add(go);
            return go;
        }

        /// <summary>A world box (centre, size).</summary>
        public static GameObject AddWall(Vector3 centre, Vector3 size)
        {
            // Same world layer as the floor, so it blocks the same things the floor does.
            var go = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            Walls.Add(go);
            return go;
        }

        /// <summary>A fresh world for the next test: destroys the player and its missiles, the enemies, projectiles and walls made here, clears the sound log.</summary>
        public static void ClearWorld()
        {
            if (Player) Object.Destroy(Player);
            Player = null;
            // The Where skips entries that are already destroyed.
            foreach (var go in Enemies.Concat(Projectiles).Concat(Walls).Where(g => g)) Object.Destroy(go);
            // Missiles are not tracked in a list, so they are found by type.
            foreach (var missile in Object.FindObjectsOfType<OppressorMissileProjectile>()) Object.Destroy(missile.gameObject);
            Enemies.Clear();
            Projectiles.Clear();
            Walls.Clear();
            // Object.Destroy takes effect at the end of the frame, so one frame runs first.
            // Clearing the log afterwards drops any sounds the teardown caused.
            HostLoop.Step();
            Util.SoundLog.Clear();
        }

        /// <summary>
        /// Null with no player. Callers other than Status assume a player exists; Program checks
        /// this first.
        /// </summary>
        public static CharacterBody PlayerBody => Player ? Player.GetComponent<CharacterBody>() : null;

        /// <summary>Gives the player an item by the name the plugin reads.</summary>
        public static void GiveItem(string name, int count)
        {
            // The name is matched case-insensitively as a public static field, first in the base
            // game's item list and then in the DLC1 list. A lowercase name therefore finds a
            // mixed-case field.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
            var field = typeof(RoR2Content.Items).GetField(name, flags) ?? typeof(DLC1Content.Items).GetField(name, flags);
            if (field == null) throw new ArgumentException("unknown item " + name);
            // The count is passed to the inventory unchanged.
            PlayerBody.inventory.GiveItem((ItemDef)field.GetValue(null), count);
        }

        /// <summary>
        /// Normalised, so only the direction matters: (0, 0, 2) and (0, 0, 1) give the same aim.
        /// </summary>
        public static void SetAim(Vector3 direction) => PlayerBody.inputBank.aimDirection = direction.normalized;

        /// <summary>
        /// Movement lies in the horizontal plane; y is always 0.
        /// </summary>
        public static void SetMove(float x, float z) => PlayerBody.inputBank.moveVector = new Vector3(x, 0f, z);

        /// <summary>Holds or lets go of a button: primary secondary utility special sprint jump.</summary>
        public static void SetButton(string button, bool down)
        {
            // A press let go before any frame ran (a typed tap) is held for one frame so the game sees it.
            if (!down && _unseenPresses.Contains(button)) Wait(Time.fixedDeltaTime);
            // The button names map to skill1 to skill4, then sprint and jump. An unknown name
            // throws after any tap-hold wait above has already run.
            var bank = PlayerBody.inputBank;
            switch (button)
            {
                case "primary": bank.skill1.down = down; break;
                case "secondary": bank.skill2.down = down; break;
                case "utility": bank.skill3.down = down; break;
                case "special": bank.skill4.down = down; break;
                case "sprint": bank.sprint.down = down; break;
                case "jump": bank.jump.down = down; break;
                default: throw new ArgumentException("unknown button " + button);
            }
            // Recorded so a release arriving before any frame runs is delayed by one frame.
            if (down) _unseenPresses.Add(button);
        }

        /// <summary>Holds the camera at a point (still looking along the aim); null follows the player again.</summary>
        public static void PinCamera(Vector3? position) => _cameraPin = position;

        /// <summary>Runs the game that long, keeping the camera behind the player unless pinned.</summary>
        public static void Wait(float seconds)
        {
            // Seconds are rounded to whole fixed steps, with at least one. With a 0.02 s fixed
            // step, 0.1 gives 5 frames and 0.001 still gives 1.
            int frames = Math.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++)
            {
                // Every frame the camera moves 6 units back along the aim and 2 up, looking along
                // the aim. A pin replaces only the position.
                if (Player && _camera)
                {
                    var aim = PlayerBody.inputBank.aimDirection;
                    _camera.transform.position = _cameraPin ?? Player.transform.position - (aim * 6f) + (Vector3.up * 2f);
                    _camera.transform.rotation = Quaternion.LookRotation(aim);
                }
                HostLoop.Step();
            }
            // Every press has now been seen by at least one frame.
            _unseenPresses.Clear();
        }

        /// <summary>The map's out-of-bounds teleport of the player.</summary>
        public static void Teleport(Vector3 position)
        {
            // The zone's safe position is set just before each teleport, so the body lands exactly
            // at the given point.
            _mapZone.safePosition = position;
            _mapZone.TeleportBody(PlayerBody);
        }

        /// <summary>Kills the player's body; false when it is already dead.</summary>
        public static bool Kill(bool voidDeath = false)
        {
            var health = PlayerBody.healthComponent;
            // Returns false for a body that is already dead and does not kill it again.
            if (!health.alive) return false;
            health.Kill(voidDeath);
            return true;
        }

        /// <summary>
        /// Reads an instance field by name from the object's runtime type, whether public or not.
        /// The type argument must match the field's type or the cast throws.
        /// </summary>
        public static T Field<T>(object target, string name)
        {
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(target);
        }

        /// <summary>
        /// V, F and C print with at most two decimals in the invariant culture, dropping trailing
        /// zeros. For example, F(12.3456) gives "12.35" and F(2f) gives "2".
        /// </summary>
        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);

        private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

        private static string C(Color c) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", c.r, c.g, c.b);

        /// <summary>The status block: the player, skills, weapons, enemies, HUD, rider, audio and sounds.</summary>
        public static string Status()
        {
            var sb = new StringBuilder();
            if (Player)
            {
                var body = PlayerBody;
                var motor = body.characterMotor;
                var flight = Player.GetComponent<OppressorFlightController>();
                // Health is shown as combined health over full combined health.
                sb.AppendLine($"player: pos {V(Player.transform.position)} vel {V(motor.velocity)} speed {F(motor.velocity.magnitude)} grounded {motor.isGrounded} health {F(body.healthComponent.combinedHealth)}/{F(body.healthComponent.fullCombinedHealth)} alive {body.healthComponent.alive}");
                sb.AppendLine($"flight: enabled {flight.enabled} fuel {F(flight.CurrentFuel)}/{F(flight.MaxFuel)} mode {(flight.IsJetMode ? "jet" : "hover")} stall {flight.IsFuelStalled} airbrake {flight.IsAirbraking} fuelRate {F(flight.FuelChangeRate)}");
                var skills = body.GetComponent<SkillLocator>();
                sb.AppendLine($"stock: primary {skills.primary.stock} secondary {skills.secondary.stock} utility {skills.utility.stock} special {skills.special.stock} ({skills.special.skillDef.skillNameToken})");
                var tracker = Player.GetComponent<OppressorLockOnTracker>();
                sb.AppendLine($"lock: target {(tracker.CurrentTarget ? tracker.CurrentTarget.healthComponent.gameObject.name : "none")} progress {F(tracker.LockProgress)}");
                var bombs = Player.GetComponent<StickyBombController>();
                sb.AppendLine($"sticky bombs: {bombs.ActiveBrickCount}/{bombs.MaxActiveBricks}");
                // Only bricks owned by this player are listed. Their private _stuck and
                // _stuckParent fields tell whether each is flying or which root object it sticks
                // to.
                foreach (var brick in StickyBombController.GlobalActiveBricks.Where(b => b && b.Owner == Player))
                    sb.AppendLine($"brick: at {V(brick.transform.position)} {(Field<bool>(brick, "_stuck") ? "stuck on " + RootName(Field<Transform>(brick, "_stuckParent")) : "flying")}");
                foreach (var beacon in Object.FindObjectsOfType<OrbitalTrackerBeacon>())
                    sb.AppendLine($"beacon: at {V(beacon.transform.position)} stuck {beacon.IsStuck} remaining {F(beacon.RemainingSeconds)}s");
                foreach (var missile in Object.FindObjectsOfType<OppressorMissileProjectile>())
                    sb.AppendLine($"missile: at {V(missile.transform.position)}");
                var rig = Player.GetComponentInChildren<OppressorRiderRig>(true);
                if (rig) sb.AppendLine(RiderLine(rig));
                // Includes inactive children, so silent or disabled sources are still listed.
                foreach (var source in Player.GetComponentsInChildren<AudioSource>(true))
                    sb.AppendLine($"audio: {(source.clip ? source.clip.name : "none")} playing {source.isPlaying} volume {F(source.volume)} pitch {F(source.pitch)}");
                // Death details appear only while the body is dead.
                if (!body.healthComponent.alive) sb.Append(DeathLines(body, rig));
            }
            foreach (var enemy in Enemies.Where(e => e))
            {
                var health = enemy.GetComponent<HealthComponent>();
                var ai = enemy.GetComponent<BaseAI>();
                sb.AppendLine($"{enemy.name}: at {V(enemy.transform.position)} health {F(health.combinedHealth)}/{F(health.fullCombinedHealth)} alive {health.alive} ai target {(ai && ai.currentEnemy.gameObject ? ai.currentEnemy.gameObject.name : "none")}");
            }
            // Destroyed or inactive projectiles are still listed as gone. A destroyed one falls
            // back to the word "projectile" because its name can no longer be read.
            foreach (var projectile in Projectiles)
                sb.AppendLine($"{(projectile ? projectile.name : "projectile")}: {(projectile && projectile.activeSelf ? "present" : "gone")}");
            if (Hud) sb.Append(HudLines());
            if (LobbyDisplay)
            {
                var rig = LobbyDisplay.GetComponentInChildren<OppressorRiderRig>(true);
                sb.AppendLine("lobby " + (rig ? RiderLine(rig) : "no rider rig") + $" audio sources {LobbyDisplay.GetComponentsInChildren<AudioSource>(true).Length}");
            }
            sb.AppendLine("effects: " + EffectsLine());
            sb.AppendLine("sounds: " + string.Join(", ", Util.SoundLog));
            // Clearing here means each Status shows only the sounds since the previous Status or
            // ClearWorld.
            Util.SoundLog.Clear();
            return sb.ToString();
        }

        /// <summary>
        /// The loose objects the plugin and the effect spawner left in the world (named "Oppressor..." or
        /// cloned), by name and count, so one-shot effects can be seen to go.
        /// </summary>
        private static string EffectsLine()
        {
            // Root objects other than the player, the lobby display and the enemies, named with an
            // "Oppressor" prefix or a "(Clone)" suffix. Walls and spawned projectiles carry other
            // names and are left out. Same names are grouped, so two roots named X(Clone) print as
            // "X(Clone) x2".
            var names = Object.FindObjectsOfType<Transform>()
                .Where(t => !t.parent && t.gameObject != Player && t.gameObject != LobbyDisplay && !Enemies.Contains(t.gameObject)
                    && (t.name.StartsWith("Oppressor") || t.name.EndsWith("(Clone)")))
                .GroupBy(t => t.name).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key).ToList();
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }

        /// <summary>The death: camera pivot and the ragdoll it sits on, and each wreckage with its parts and velocity.</summary>
        private static string DeathLines(CharacterBody body, OppressorRiderRig rig)
        {
            var camera = body.GetComponent<CameraTargetParams>();
            var pivot = camera.cameraPivotTransform;
            // Walks from the camera pivot up to its topmost parent. Detached is true when that
            // root is not the player's own transform.
            var root = pivot;
            while (root && root.parent) root = root.parent;
            string on = root ? $" on {root.name} (detached {root != Player.transform}, ragdoll bodies {root.GetComponentsInChildren<Rigidbody>(true).Length})" : "";
            var sb = new StringBuilder($"death: camera pivot {(pivot ? pivot.name : "none")}{on} raycast to pivot {!camera.dontRaycastToPivot}\n");
            // 0 when there is no rider rig or it has no part renderers.
            int bikeParts = rig && rig.BikePartRenderers != null ? rig.BikePartRenderers.Length : 0;
            // Any root object whose name contains "Wreck" is counted as wreckage.
            var wrecks = Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.name.Contains("Wreck")).ToList();
            if (wrecks.Count == 0) sb.AppendLine("wreckage: none");
            foreach (var wreck in wrecks)
            {
                var rb = wreck.GetComponent<Rigidbody>();
                int parts = wreck.GetComponentsInChildren<MeshFilter>(true).Length;
                sb.AppendLine($"wreckage: {wreck.name} parts {parts} (bike part renderers {bikeParts}) velocity {(rb ? V(rb.velocity) : "none")}");
            }
            return sb.ToString();
        }

        /// <summary>The name of the top object above t (the enemy a brick sticks to, or the floor).</summary>
        private static string RootName(Transform t)
        {
            // Climbs to the topmost parent, so a brick stuck to a child bone of an enemy reports
            // the enemy's root name.
            if (!t) return "nothing";
            while (t.parent) t = t.parent;
            return t.name;
        }

        private static string RiderLine(OppressorRiderRig rig)
        {
            var profile = OppressorRiderRoster.Get(rig.ActiveSkinIndex);
            var livery = OppressorLiveries.Get(rig.ActiveLiveryIndex);
            // The primary colour comes from the first live bike part renderer whose name contains
            // "primary"; with none, it prints "none".
            var primary = rig.BikePartRenderers?.FirstOrDefault(r => r && r.name.Contains("primary"));
            string colour = primary && primary.sharedMaterial ? C(primary.sharedMaterial.color) : "none";
            return $"rider: {profile.DisplayName} (skin {rig.ActiveSkinIndex}) livery {livery.DisplayName} (index {rig.ActiveLiveryIndex}) primary colour {colour} {MountedLine(rig)}";
        }

        /// <summary>The rider model on the seat: its scale, and which of its renderers are shown (with material) or hidden.</summary>
        private static string MountedLine(OppressorRiderRig rig)
        {
            // Reads the rig's private rider instance. Only the x component of its local scale is
            // printed.
            var rider = Field<GameObject>(rig, "_riderInstance");
            if (!rider) return "mounted none";
            var renderers = rider.GetComponentsInChildren<Renderer>(true);
            var shown = renderers.Where(r => r.enabled).Select(r => $"{r.name} ({(r.sharedMaterial ? r.sharedMaterial.name : "none")})");
            var hidden = renderers.Where(r => !r.enabled).Select(r => r.name);
            return $"mounted {rider.name} scale {F(rider.transform.localScale.x)} shown {string.Join(", ", shown)} hidden {string.Join(", ", hidden)}";
        }

        private static string HudLines()
        {
            // The plugin's HUD is read only through its private fields. Chevrons are counted by
            // how many are active.
            var hud = Hud.GetComponentInChildren<OppressorMk2.UI.OppressorHud>(true);
            if (!hud) return "hud: none\n";
            var root = Field<GameObject>(hud, "_root");
            var fill = Field<RectTransform>(hud, "_fuelFillRt");
            var fillImage = Field<UnityEngine.UI.Image>(hud, "_fuelFill");
            var badge = Field<TMPro.TextMeshProUGUI>(hud, "_c4BadgeText");
            var badgeRoot = Field<GameObject>(hud, "_c4BadgeRoot");
            var timer = Field<TMPro.TextMeshProUGUI>(hud, "_orbitalTimerLabel");
            var lockRoot = Field<RectTransform>(hud, "_lockReticleRoot");
            var orbitalRoot = Field<RectTransform>(hud, "_orbitalHudRoot");
            int drain = Field<UnityEngine.UI.Image[]>(hud, "_drainChevrons").Count(i => i && i.gameObject.activeSelf);
            int regen = Field<UnityEngine.UI.Image[]>(hud, "_regenChevrons").Count(i => i && i.gameObject.activeSelf);
            // The fuel fill is reported as the fill rect's right anchor, or 0 when the rect is
            // absent.
            return $"hud: shown {root && root.activeSelf} fuel fill {F(fill ? fill.anchorMax.x : 0f)} colour {(fillImage ? C(fillImage.color) : "none")} drain chevrons {drain} regen chevrons {regen}\n"
                + $"hud: c4 badge {(badgeRoot && badgeRoot.activeSelf ? badge.text : "hidden")} lock reticle {(lockRoot && lockRoot.gameObject.activeSelf ? "shown" : "hidden")} orbital {(orbitalRoot && orbitalRoot.gameObject.activeSelf ? "shown " + timer.text : "hidden")}\n";
        }
    }
}
