/*
 * Runs the plugin's lifecycle: Awake binds settings and installs Harmony prefixes on character
 * damage and death, and Update drives each frame. Update loads a session keyed by world, player
 * and, for clients, the remote epoch, then runs the periodic ticks and the menu keys. The damage
 * and death prefixes share the hits, hitOwners and credited dictionaries, keyed by Unity instance
 * id, to credit kills made within 30 seconds of a qualifying hit. The file also builds the
 * floating NPC name markers and the visual-only NPC copies that are cloned from a prefab. Fail or
 * a failed Awake sets blocked, and from then on Update does nothing.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge
{
    [BepInPlugin("se.questforge.local", "QuestForge", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Two timers drive this method: the NPC set and status symbols refresh every 0.8 s, and
        /// screen positions refresh every 0.12 s. Any exception switches markers off for good
        /// through markerFailed.
        /// </summary>
        void TickMarkers()
        {
            // After one failure, the markers stay off and this early return skips all work.
            if (markerFailed) return;
            try
            {
                // When markers are not wanted, every marker and the prompt are cleared so nothing
                // stale stays on screen.
                if (!WantMarkers())
                {
                    ClearMarkers();
                    if (nearbyText != null) nearbyText.text = "";
                    return;
                }
                float now = Time.unscaledTime;
                // The method returns early only when neither timer is due; whichever timer is due
                // runs its block below.
                if (now < nextMarkers && now < nextMarkerPosition) return;
                Vector3 at = GameApi.Player.transform.position;
                Camera camera = ViewCamera();
                if (now >= nextMarkers)
                {
                    nextMarkers = now + 0.8f;
                    // Keeps up to 16 NPCs within 40 units, nearest first. For example, with 20
                    // NPCs in range, only the nearest 16 get markers.
                    Npc[] nearby = world.npcs.Where(n => Vector3.Distance(at, NpcLocation(n)) <= 40f).OrderBy(n => Vector3.Distance(at, NpcLocation(n))).Take(16).ToArray();
                    HashSet<string> ids = new HashSet<string>(nearby.Select(n => n.id));
                    // Keys are copied first, so the loop does not enumerate markers while that
                    // dictionary may be changing.
                    foreach (string id in markers.Keys.ToArray()) if (!ids.Contains(id)) RemoveMarker(id);
                    Progress[] active = player.progress.Where(p => p != null && p.active).ToArray();
                    Dictionary<string, int> countCache = new Dictionary<string, int>();
                    // Quest givers in range who have at least one quest that the local player has
                    // no progress entry for, in any state.
                    HashSet<string> offering = new HashSet<string>(world.quests.Where(q => ids.Contains(q.giver) && !player.progress.Any(p => p.quest == q.id)).Select(q => q.giver));
                    // Memoises GameApi.Count per prefab for this refresh, so several NPCs'
                    // readiness checks share one lookup for each prefab.
                    Func<string, int> count = prefab =>
                    {
                        if (!countCache.TryGetValue(prefab, out int amount)) countCache[prefab] = amount = GameApi.Count(prefab);
                        return amount;
                    };
                    foreach (Npc n in nearby)
                    {
                        // On first sight of an NPC, builds a 280x74 box pivoted at its bottom
                        // centre. The name fills the lower 45% and the status symbol spans 42% to
                        // 100%, so the two overlap slightly. An Outline component is added only if
                        // that type resolves.
                        if (!markers.TryGetValue(n.id, out MarkerView view))
                        {
                            RectTransform rect = Node("NPC marker " + n.id, markerLayer);
                            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                            rect.pivot = new Vector2(0.5f, 0f);
                            rect.anchoredPosition = Vector2.zero;
                            rect.sizeDelta = new Vector2(280f, 74f);
                            RectTransform nameRect = Node("Name", rect);
                            Bounds(nameRect, Vector2.zero, new Vector2(1f, 0.45f), Vector2.zero, Vector2.zero);
                            RectTransform statusRect = Node("Quest status", rect);
                            Bounds(statusRect, new Vector2(0f, 0.42f), Vector2.one, Vector2.zero, Vector2.zero);
                            view = new MarkerView { root = rect, name = TextAt(nameRect, n.name, 21, pale, TextAnchor.MiddleCenter), symbol = TextAt(statusRect, "", 37, new Color(1f, 0.79f, 0.15f), TextAnchor.MiddleCenter), npc = n };
                            Type outline = GameApi.T("UnityEngine.UI.Outline");
                            if (outline != null)
                            {
                                view.name.gameObject.AddComponent(outline);
                                view.symbol.gameObject.AddComponent(outline);
                            }
                            markers[n.id] = view;
                        }
                        // The NPC reference is refreshed on each pass so that Head(view.npc) in
                        // the position pass uses current data.
                        view.npc = n;
                        if (view.name.text != n.name) view.name.text = n.name;
                        // Active quests whose snapshot names this NPC as the turn-in target.
                        Progress[] own = active.Where(p => p.snapshot != null && p.snapshot.turnIn == n.id).ToArray();
                        bool ready = false;
                        foreach (Progress p in own)
                        {
                            // An exception from one quest check is swallowed, so a single bad
                            // quest cannot reach the outer catch and disable every marker.
                            try
                            {
                                if (QuestReady(p, count)) { ready = true; break; }
                            }
                            catch (Exception) { }
                        }
                        string symbol = Rules.Marker(offering.Contains(n.id), own.Length != 0, ready);
                        if (view.symbol.text != symbol) view.symbol.text = symbol;
                        // Gold when a turn-in is ready or a quest is on offer, grey otherwise; for
                        // example, an NPC with only unfinished turn-ins shows grey.
                        Color color = ready || offering.Contains(n.id) ? new Color(1f, 0.79f, 0.15f) : new Color(0.65f, 0.65f, 0.65f);
                        // Only RGB is compared and alpha is ignored; the colour is assigned only
                        // when it actually changes.
                        if (view.symbol.color.r != color.r || view.symbol.color.g != color.g || view.symbol.color.b != color.b) view.symbol.color = color;
                    }
                    // The prompt appears only while no menu is open. With talkKey E it reads like
                    // "[E] Talk to Name | [Shift + E] Edit", and "Trade with" replaces "Talk to"
                    // for merchants.
                    Npc target = tab == "" ? TargetNpc() : null;
                    string prompt = target == null ? "" : "[" + talkKey + "]" + (target.merchantEnabled ? " Trade with " : " Talk to ") + target.name + "    |    [Shift + " + talkKey + "] Edit";
                    if (nearbyText.text != prompt) nearbyText.text = prompt;
                }
                if (Time.unscaledTime >= nextMarkerPosition)
                {
                    nextMarkerPosition = Time.unscaledTime + 0.12f;
                    foreach (MarkerView view in markers.Values)
                    {
                        Vector3 screen = Vector3.zero;
                        // The projected point is used directly as a normalised anchor, so the
                        // marker shows only when no menu is open, projection succeeds, and x and y
                        // lie strictly between 0 and 1.
                        bool visible = tab == "" && Project(camera, Head(view.npc), out screen) && screen.x > 0f && screen.x < 1f && screen.y > 0f && screen.y < 1f;
                        if (view.root.gameObject.activeSelf != visible) view.root.gameObject.SetActive(visible);
                        if (visible)
                        {
                            Vector2 anchor = new Vector2(screen.x, screen.y);
                            // Markers move only when either axis changes by more than 0.0015 of
                            // the canvas. For example, 0.5000 to 0.5010 leaves the marker where it
                            // is.
                            if (Math.Abs(view.root.anchorMin.x - anchor.x) > 0.0015f || Math.Abs(view.root.anchorMin.y - anchor.y) > 0.0015f)
                            {
                                view.root.anchorMin = anchor;
                                view.root.anchorMax = anchor;
                                view.root.anchoredPosition = Vector2.zero;
                            }
                        }
                    }
                }
                // The nearby prompt is hidden whenever a menu tab is open.
                if (nearbyText.gameObject.activeSelf != (tab == "")) nearbyText.gameObject.SetActive(tab == "");
            }
            catch (Exception e)
            {
                // Any failure clears the markers, keeps them disabled for the rest of the plugin's
                // life, and logs a single warning.
                markerFailed = true;
                ClearMarkers();
                Logger.LogWarning("QuestForge NPC markers disabled: " + e);
            }
        }

        /// <summary>
        /// Builds an NPC that only has visuals: a copy of the prefab's transform tree with its
        /// renderers, but no other components. The root is placed at the NPC's position and yaw,
        /// then activated and registered for motion. When no renderer can be copied, the empty root
        /// is still returned, so only the marker shows. On any failure the root is destroyed and
        /// the exception is rethrown.
        /// </summary>
        GameObject CreateVisualOnly(Npc n, GameObject prefab)
        {
            GameObject root = new GameObject("QuestForge NPC " + n.id);
            // The root is kept inactive while it is built so that a half-built hierarchy never
            // appears.
            root.SetActive(false);
            try
            {
                Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
                // Pre-mapping the prefab root makes MapNode stop its upward recursion there. The
                // root copies the prefab's layer and scale, but its position and rotation come
                // from the NPC data.
                map[prefab.transform] = root.transform;
                root.layer = prefab.layer;
                CopyLocal(prefab.transform, root.transform, "localScale");
                // The true argument includes inactive children, so their transforms are cloned as
                // well.
                foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true)) MapNode(child, prefab.transform, root.transform, map);
                int copied = CopyVisualRenderers(prefab, map);
                if (VikingRules.IsViking(n)) ApplyVikingLook(n, prefab, root, map);
                root.transform.position = n.position;
                root.transform.rotation = Quaternion.Euler(0f, n.yaw, 0f);
                if (copied == 0) Logger.LogWarning("QuestForge: no compatible renderers for " + n.name + "; NPC marker only.");
                else Logger.LogInfo("QuestForge visual-only NPC: " + n.name + " renderers=" + copied);
                root.SetActive(true);
                RegisterNpcMotion(n, prefab, root, map);
                return root;
            }
            catch
            {
                // Cleanup runs before the rethrow so that no half-built NPC or its materials
                // outlive the failure.
                ReleaseVikingMaterials(n.id);
                root.SetActive(false);
                Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Copies MeshRenderer and SkinnedMeshRenderer components onto their mapped transforms;
        /// other renderer types are passed over because copy stays null. Types are resolved by name
        /// through GameApi.T. A failing renderer is destroyed, logged at debug level and skipped,
        /// and the loop goes on. Returns how many renderers were copied.
        /// </summary>
        int CopyVisualRenderers(GameObject prefab, Dictionary<Transform, Transform> map)
        {
            Type meshR = GameApi.T("UnityEngine.MeshRenderer"), meshF = GameApi.T("UnityEngine.MeshFilter");
            Type skinR = GameApi.T("UnityEngine.SkinnedMeshRenderer");
            int copied = 0;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !map.TryGetValue(renderer.transform, out Transform destinationTransform)) continue;
                try
                {
                    Component copy = null;
                    if (skinR != null && skinR.IsInstanceOfType(renderer))
                    {
                        object mesh = GameApi.Get(renderer, "sharedMesh");
                        Transform[] bones = GameApi.Get(renderer, "bones") as Transform[];
                        if (mesh == null || bones == null) continue;
                        Transform[] mappedBones = new Transform[bones.Length];
                        bool complete = true;
                        for (int i = 0; i < bones.Length; i++)
                        {
                            // A null bone stays null, but a non-null bone without a mapped clone
                            // skips the whole renderer. For example, if one of 30 bones is
                            // unmapped, the renderer is not bound to a partial skeleton.
                            if (bones[i] != null && !map.TryGetValue(bones[i], out mappedBones[i])) { complete = false; break; }
                        }
                        if (!complete) continue;
                        copy = destinationTransform.gameObject.AddComponent(skinR);
                        try
                        {
                            GameApi.Call(copy, "set_sharedMesh", mesh);
                            // The bone array is wrapped in object[] so it is passed as one
                            // argument rather than spread out as separate arguments.
                            GameApi.Call(copy, "set_bones", new object[] { mappedBones });
                            // The root bone is optional; if it is absent or unmapped, the copy
                            // keeps its default root.
                            if (GameApi.Get(renderer, "rootBone") is Transform root && map.TryGetValue(root, out Transform mappedRoot)) GameApi.Call(copy, "set_rootBone", mappedRoot);
                        }
                        catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
                    }
                    else if (meshR != null && meshF != null && meshR.IsInstanceOfType(renderer))
                    {
                        object mesh = GameApi.Get(renderer.gameObject.GetComponent(meshF), "sharedMesh");
                        if (mesh == null) continue;
                        // Reuses a MeshFilter already on the destination before adding a new one.
                        GameApi.Call(destinationTransform.gameObject.GetComponent(meshF) ?? destinationTransform.gameObject.AddComponent(meshF), "set_sharedMesh", mesh);
                        copy = destinationTransform.gameObject.AddComponent(meshR);
                    }
                    if (copy == null) continue;
                    try
                    {
                        object materials = GameApi.Get(renderer, "sharedMaterials");
                        // Missing materials count as a failure, so the new component is destroyed
                        // and not counted.
                        if (materials == null) throw new InvalidOperationException("No shared materials");
                        GameApi.Call(copy, "set_sharedMaterials", materials);
                        if (GameApi.Get(renderer, "enabled") is bool enabled) GameApi.Try(copy, "set_enabled", enabled);
                        copied++;
                    }
                    catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
                }
                catch (Exception e) { Logger.LogDebug("QuestForge skipped renderer " + renderer.name + ": " + e.Message); }
            }
            return copied;
        }

        /// <summary>
        /// Returns the clone of source, creating the clone's parent chain first. The map memoises
        /// the clones, so each source transform is cloned only once, and the walk upward stops at
        /// any node already mapped, such as the pre-mapped prefab root.
        /// </summary>
        Transform MapNode(Transform source, Transform sourceRoot, Transform root, Dictionary<Transform, Transform> map)
        {
            if (map.TryGetValue(source, out Transform existing)) return existing;
            Transform parent = source.parent == null ? root : MapNode(source.parent, sourceRoot, root, map);
            GameObject go = new GameObject(source.gameObject.name) { layer = source.gameObject.layer };
            // SetParent with false keeps local values; the local position, rotation and scale are
            // then copied from the source.
            Transform t = go.transform; t.SetParent(parent, false); map[source] = t;
            CopyLocal(source, t, "localPosition"); CopyLocal(source, t, "localRotation"); CopyLocal(source, t, "localScale");
            // The source's own active flag is copied, so children that are inactive in the prefab
            // stay inactive.
            go.SetActive(source.gameObject.activeSelf);
            return t;
        }

        /// <summary>
        /// Copies one Transform property by reflection through its setter. A null read throws
        /// MissingMemberException, which aborts the whole CreateVisualOnly build.
        /// </summary>
        static void CopyLocal(Transform source, Transform dest, string property)
        {
            object value = GameApi.Get(source, property);
            if (value == null) throw new MissingMemberException("Transform." + property);
            GameApi.Call(dest, "set_" + property, value);
        }

        /// <summary>
        /// Sets Instance, binds the subsystems and config entries, and loads the keys. It then
        /// patches Character.RPC_Damage(long, HitData) and Character.OnDeath with prefixes, and
        /// Character.Awake with a postfix when that method exists. A failure in any step inside the
        /// try removes all patches and sets blocked, which leaves Update inert.
        /// </summary>
        void Awake()
        {
            Instance = this;
            BindQuestSounds();
            BindNpcMotion();
            BindQuestNotices();
            BindQuestHelper();
            LoadScrollSettings();
            showHud = Config.Bind("Performance", "ShowHud", false, "Enable the optional persistent XP HUD. Off by default for troubleshooting.");
            showMarkers = Config.Bind("Performance", "ShowNpcMarkers", true, "Show NPC names and quest status above nearby NPCs.");
            LoadKeys();
            harmony = new Harmony("se.questforge.local");
            try
            {
                Type character = GameApi.T("Character"), hit = GameApi.T("HitData");
                MethodInfo damage = character == null || hit == null ? null : AccessTools.Method(character, "RPC_Damage", new Type[] { typeof(long), hit });
                MethodInfo death = character == null ? null : AccessTools.Method(character, "OnDeath", Type.EmptyTypes);
                // The damage and death hooks are required, while the Awake postfix below is
                // optional.
                if (damage == null || death == null) throw new MissingMethodException("Character damage/death hooks");
                harmony.Patch(damage, prefix: new HarmonyMethod(typeof(Plugin), "DamagePrefix"));
                harmony.Patch(death, prefix: new HarmonyMethod(typeof(Plugin), "DeathPrefix"));
                MethodInfo awake = AccessTools.Method(character, "Awake", Type.EmptyTypes);
                if (awake != null) harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Plugin), "CharacterAwake"));
                // InstallMenuInputHooks sits inside the try, so its failure also unpatches
                // everything.
                InstallMenuInputHooks();
                Logger.LogInfo("QuestForge hooks loaded. Trusted hosted co-op beta.");
            }
            catch (Exception e) { harmony.UnpatchSelf(); blocked = true; Logger.LogError(e); }
        }

        /// <summary>
        /// Clears hit, owner and credit records for an awakening character, so it never inherits
        /// kill tracking stored under its instance id.
        /// </summary>
        static void CharacterAwake(object __instance)
        {
            if (__instance is Component c && Instance != null) { Instance.credited.Remove(c.GetInstanceID()); Instance.hits.Remove(c.GetInstanceID()); Instance.hitOwners.Remove(c.GetInstanceID()); }
        }
        /// <summary>
        /// Runs before each damage RPC and ignores targets that have a Player component. __args[1]
        /// is the HitData parameter. Offline, it records the time of the hit only when the attacker
        /// is the local player, and any other hit erases the record, so credit needs the last hit
        /// to be the player's. Online, only the target's owner records, along with the attacking
        /// peer.
        /// </summary>
        static void DamagePrefix(object __instance, object[] __args)
        {
            Plugin self = Instance; if (self == null || !self.ReadyToPlay() || !(__instance is Component target) || GameApi.Has(target.gameObject, "Player")) return;
            try
            {
                Component attacker = GameApi.Try(__args[1], "GetAttacker") as Component;
                int targetId = target.GetInstanceID();
                if (self.coopOffline)
                {
                    if (attacker != null && attacker == GameApi.Player) self.hits[targetId] = Time.unscaledTime; else self.hits.Remove(targetId);
                    return;
                }
                if (!self.OwnsCharacter(target)) return;
                // A non-player attacker or an unresolved peer yields 0, which clears the target's
                // records below.
                long peer = attacker != null && GameApi.Has(attacker.gameObject, "Player") ? self.AttackerPeer(attacker) : 0L;
                if (peer != 0)
                {
                    self.hits[targetId] = Time.unscaledTime;
                    self.hitOwners[targetId] = peer;
                }
                else
                {
                    self.hits.Remove(targetId);
                    self.hitOwners.Remove(targetId);
                }
            }
            catch (Exception e) { if (Time.unscaledTime >= self.nextDamageWarning) { self.nextDamageWarning = Time.unscaledTime + 10f; self.Logger.LogWarning(e.Message); } }
        }
        /// <summary>
        /// Credits a kill when the last recorded hit was within 30 seconds and the target has not
        /// already been credited. Offline it credits the local player; online the owning machine
        /// reports the kill to the peer that hit last.
        /// </summary>
        static void DeathPrefix(object __instance)
        {
            Plugin self = Instance; if (self == null || !self.ReadyToPlay() || !(__instance is Component target)) return;
            try
            {
                if (!self.coopOffline && !self.OwnsCharacter(target)) return;
                int id = target.GetInstanceID();
                // For example, a hit at t=100 and a death at t=125 credits the kill, while a death
                // at t=131 does not.
                if (!self.hits.TryGetValue(id, out float time) || Time.unscaledTime - time > 30f || self.credited.ContainsKey(id)) return;
                // The target is marked credited and its hit removed before the tamed check, so a
                // tamed creature's death also uses up the credit.
                self.credited[id] = Time.unscaledTime; self.hits.Remove(id);
                if (GameApi.Try(target, "IsTamed") is bool tamed && tamed) return;
                // The level falls back to 1 and is never below 1.
                string prefab = GameApi.PrefabName(target.gameObject); int level = Math.Max(1, GameApi.Try(target, "GetLevel") is int l ? l : 1);
                if (self.coopOffline)
                {
                    self.CreditLocal(prefab, level);
                }
                else if (self.hitOwners.TryGetValue(id, out long owner))
                {
                    self.ReportKill(target, owner, prefab, level);
                }
                self.hitOwners.Remove(id);
            }
            catch (Exception e) { self.NetworkWarn(e); }
        }
        /// <summary>
        /// Does nothing when already blocked, so it runs only once. The stops run first; then each
        /// cleanup call is guarded on its own, so one throwing call does not skip the rest. status
        /// keeps the error message.
        /// </summary>
        void Fail(Exception e)
        {
            if (blocked) return;
            ClearQuestPins();
            StopGreeting();
            StopQuestSounds();
            blocked = true;
            status = e.Message;
            Logger.LogError(e);
            try { Close(); } catch { }
            try { ClearVisuals(); } catch { }
            try { DisposeUi(); } catch { }
        }
        /// <summary>
        /// Runs the per-frame work. The co-op tick runs even without a local player. The session
        /// check runs when the player object changes or once a second, and every later step needs
        /// ReadyToPlay. Any exception goes to Fail, which blocks the plugin.
        /// </summary>
        void Update()
        {
            if (blocked) return;
            try
            {
                Component local = GameApi.Player;
                float now = Time.unscaledTime;
                TickCoop(local, now);
                if (local == null) return;
                TickGreeting(now);
                if (local != sessionPlayer || now >= nextSessionCheck)
                {
                    nextSessionCheck = now + 1f;
                    // A client without a remote world, or with no reply for 15 seconds, unloads
                    // any session and waits.
                    if (!coopHost && (remoteWorld == null || now - lastReply >= 15f)) { if (session != null) Unload(); return; }
                    string worldId = coopHost ? GameApi.WorldId() : "remote-" + remoteWorldId, playerId = GameApi.PlayerId();
                    if (string.IsNullOrEmpty(worldId) || string.IsNullOrEmpty(playerId) || playerId == "0") { if (session != null) Unload(); return; }
                    // Clients append the remote epoch, so a new epoch forces a reload. For
                    // example, world "remote-7", player "42" and epoch 3 give "remote-7/42/3".
                    string key = worldId + "/" + playerId + (coopHost ? "" : "/" + remoteEpoch);
                    if (key != session || local != sessionPlayer)
                    {
                        Unload();
                        // Safe strips the ids down to folder-name characters. Clients also get a
                        // "remote-" folder for their player file, but their world comes from a
                        // clone of remoteWorld.
                        string folder = Path.Combine(Paths.ConfigPath, "QuestForge", Safe(worldId));
                        worldFile = Path.Combine(folder, "world.json");
                        playerFile = Path.Combine(folder, "player-" + Safe(playerId) + ".json");
                        world = coopHost ? Disk.Load<WorldData>(worldFile) : JsonCodec.Clone(remoteWorld);
                        player = Disk.Load<PlayerData>(playerFile);
                        // Both files must be at schema 1, or loading throws and Fail blocks the
                        // plugin.
                        if (world.schema != 1 || player.schema != 1) throw new InvalidDataException("Unknown save schema");
                        // The single | makes both migrations run even when the first reports a
                        // change. The host saves and publishes the world; a client records the
                        // revision it has applied.
                        if (coopHost) { if (QuestIdentity.AssignMissing(world) | TalkTurnInRules.MigrateWorld(world)) SaveWorld(); PublishWorld(); } else { appliedRevision = remoteRevision; coopWorldDirty = false; }
                        // The non-short-circuit | again makes both player cleanups run before any
                        // save.
                        session = key; sessionPlayer = local; if ((Rules.CancelRetiredProgress(world, player) > 0) | TalkTurnInRules.MigratePlayer(world, player)) SavePlayer();
                        GameApi.ResetCatalog();
                        try
                        {
                            int repaired = GameApi.RepairMissingItemPrefabs();
                            if (repaired > 0) Logger.LogInfo("QuestForge restored missing prefab references on " + repaired + " inventory entries. Re-equip affected gear.");
                        }
                        catch (Exception e) { Logger.LogWarning("QuestForge optional inventory repair: " + e.GetBaseException().Message); }
                        // Cleared caches force a rebuild; nextScan 0 makes the scan run on the
                        // next pass, and the first autosave comes 5 seconds later.
                        greetingCatalog = null; modelIcons.Clear(); itemIcons.Clear(); nextScan = 0f; nextSave = now + 5f;
                        Logger.LogInfo("QuestForge session ready. HUD enabled: " + showHud.Value);
                    }
                }
                if (!ReadyToPlay()) return;
                ApplyRemoteWorld();
                TickEventSounds(now);
                if (now >= nextScan)
                {
                    // Every 2 seconds, visuals sync while no menu is open and there are NPCs to
                    // show or visuals to remove. Hits older than 30 seconds and credits older than
                    // 60 seconds are pruned.
                    nextScan = now + 2f;
                    if (tab == "" && (world.npcs.Count != 0 || visuals.Count != 0)) SyncVisuals(local.transform.position);
                    foreach (int k in hits.Where(x => now - x.Value > 30f).Select(x => x.Key).ToArray()) { hits.Remove(k); hitOwners.Remove(k); }
                    foreach (int k in credited.Where(x => now - x.Value > 60f).Select(x => x.Key).ToArray()) credited.Remove(k);
                }
                TickNpcMotion(now, local.transform.position);
                TickQuestNotices(now);
                TickQuestHelper(now);
                // Player saves are batched to at most one every 5 seconds, and only when something
                // changed.
                if (now >= nextSave) { nextSave = now + 5f; if (playerDirty) SavePlayer(); }
                // Escape closes an open menu, and the frame is recorded in escapeHandledFrame. The
                // else-if chain allows at most one menu key action per frame.
                if (Input.GetKeyDown(KeyCode.Escape) && tab != "")
                {
                    escapeHandledFrame = Time.frameCount;
                    Close();
                }
                else if (Input.GetKeyDown(adminKey) && !TextEntryActive() && CanAdmin() && (tab == "Admin" || (tab == "" && CanInteractNow()))) Toggle("Admin");
                else if (Input.GetKeyDown(journalKey) && !TextEntryActive() && ReadyToPlay() && (tab == "Journal" || (tab == "" && CanInteractNow()))) Toggle("Journal");
                else if (tab == "" && Input.GetKeyDown(talkKey) && ReadyToPlay() && CanInteractNow())
                {
                    Npc target = TargetNpc();
                    if (target != null) { if (ShiftHeld() && CanAdmin()) OpenNpcEditor(target); else OpenTalk(target); }
                }
                // Talk and NPC Editor close when their NPC is gone or more than 4.5 units away.
                if (tab != "" && (tab == "Talk" || tab == "NPC Editor") && !world.npcs.Any(n => n.id == talkId && Vector3.Distance(local.transform.position, NpcLocation(n)) <= 4.5f)) Close();
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Keeps only letters, digits and hyphens, so "My World!" becomes "MyWorld".
        /// </summary>
        static string Safe(string id) { return new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()); }
        /// <summary>
        /// Also false when the player object differs from the one the session was loaded for.
        /// </summary>
        bool ReadyToPlay() => !blocked && world != null && player != null && session != null && sessionPlayer != null && sessionPlayer == GameApi.Player;

        /// <summary>
        /// Lazily yields the local player's progress, then the progress from every other player
        /// file in the world folder. Each enumeration reads those files from disk and cancels
        /// retired progress on the loaded copies without saving them.
        /// </summary>
        IEnumerable<Progress> AllProgress()
        {
            foreach (Progress x in player.progress) yield return x;
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(worldFile), "player-*.json")) if (file != playerFile) { var p = Disk.Load<PlayerData>(file); Rules.CancelRetiredProgress(world, p); foreach (Progress x in p.progress) yield return x; }
        }
        /// <summary>
        /// Only the host may save the world; otherwise this throws. Saving writes the file, then
        /// publishes it.
        /// </summary>
        void SaveWorld() { if (!GameApi.IsHost()) throw new InvalidOperationException("Only the host can edit the world."); Disk.Save(worldFile, world); PublishWorld(); }
        void SavePlayer() { Disk.Save(playerFile, player); playerDirty = false; }
        /// <summary>
        /// Saves dirty player data before the references are dropped, then resets all session state
        /// and the editor drafts.
        /// </summary>
        void Unload()
        {
            ClearQuestPins(); ResetQuestNotices();
            StopGreeting();
            StopQuestSounds();
            modelIcons.Clear(); itemIcons.Clear();
            if (playerDirty && player != null && playerFile != null) SavePlayer();
            Close(); ClearVisuals(); hits.Clear(); hitOwners.Clear();
            credited.Clear();
            session = null; sessionPlayer = null; playerDirty = false; world = null; player = null; npcDraft = new Npc(); questDraft = new Quest();
        }
        /// <summary>
        /// The nested finally blocks make unpatching, UI disposal and clearing Instance happen even
        /// if Unload or Close throws.
        /// </summary>
        void OnDestroy() { try { Unload(); } catch (Exception e) { Logger.LogError(e); } finally { try { Close(); } finally { harmony?.UnpatchSelf(); DisposeUi(); Instance = null; } } }

        /// <summary>
        /// Admin and NPC Editor need admin rights, and asking for the open tab again closes it.
        /// Section state resets only when opening from a closed menu, so switching tabs keeps it. A
        /// UI failure is handled and the method returns before logging.
        /// </summary>
        void Toggle(string value)
        {
            if ((value == "Admin" || value == "NPC Editor") && !CanAdmin()) return;
            if (tab == value) { Close(); return; }
            bool opening = tab == "";
            tab = value; choices = null;
            if (value == "Admin" && opening) { adminPage = "NPCs"; npcSection = "General"; xpSection = "Levels"; ResetQuestSection(); npcDraft = new Npc(); questDraft = new Quest(); deleteNpcId = ""; }
            if (value == "Journal" && opening) { journalSection = "Active"; journalQuestId = ""; journalPage = 0; }
            try
            {
                EnsureUi();
                EnsureEvents();
                if (!canvasRoot.activeSelf) canvasRoot.SetActive(true);
                if (!menuRoot.activeSelf) menuRoot.SetActive(true);
                MarkUiDirty(true);
                BuildMenu();
                // Menu input is acquired only when opening from closed, not when switching tabs.
                if (opening) AcquireMenuInput();
                nextUiRetry = 0f;
                uiFailureLogged = false;
            }
            catch (Exception e)
            {
                HandleUiFailure(e);
                return;
            }
            Logger.LogInfo("QuestForge menu requested: " + value);
        }
    }
}
