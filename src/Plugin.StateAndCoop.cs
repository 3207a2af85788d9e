/*
 * Holds the plugin's shared state and keeps co-op quest data and kill credit in step between
 * peers. On each TickCoop a connected client, one that is neither host nor offline, sends a world
 * request to peer 0 at most every two seconds. The request carries its nonce. The host answers
 * with the JSON, epoch and revision that PublishWorld last stored. ReceiveWorld keeps a copy only
 * when the epoch changed or the revision rose, and ApplyRemoteWorld swaps it in later, once no
 * menu tab is open. Kills are credited to the character's owner: either on the spot, or through a
 * QuestForge_Kill message that the owner checks for duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Browser state starts on the "All" category with nothing selected.
        /// </summary>
        private string browserKind = "", browserCategory = "All", browserSelected = "";
        private readonly Dictionary<string,Sprite> modelIcons = new Dictionary<string,Sprite>(StringComparer.Ordinal);
        // Network protocol/state and request timing
        private sealed class StateMessage { public string nonce, epoch, revision, worldId, json; }
        /// <summary>
        /// A kill report carries the killer as a long, the same key type that hitOwners maps hit
        /// ids to.
        /// </summary>
        private sealed class KillMessage { public string epoch, id, prefab; public int stars; public long killer; }
        /// <summary>
        /// Empty strings stand for co-op values not yet known.
        /// </summary>
        private string coopNonce="", hostEpoch="", hostRevision="", hostJson="", remoteEpoch="", remoteRevision="", remoteWorldId="", appliedRevision="";
        /// <summary>
        /// Set to the receive time of every reply whose nonce matches, so before the first reply
        /// the time elapsed since it reads as very large.
        /// </summary>
        private float lastReply=-1000f;
        /// <summary>
        /// Peer id to the time its last world request was answered. AnswerWorld uses it to ignore a
        /// peer asking again within one second, and TickCoop clears it on each new connection.
        /// </summary>
        private readonly Dictionary<long,float> requestTimes = new Dictionary<long,float>();
        /// <summary>
        /// Kill id to the time it was accepted. ReceiveKill prunes entries older than 60 seconds
        /// before checking, so a repeated id is rejected for about a minute and is then forgotten.
        /// </summary>
        private readonly Dictionary<string,float> killSeen = new Dictionary<string,float>();
        private readonly Dictionary<int,long> hitOwners = new Dictionary<int,long>();
        // XP browser, filters and unsaved catalog edits
        private string enemyXpCategory = "All", enemyXpQuery = "", enemyXpFilter = "";
        private readonly Dictionary<string,string> enemyXpEdits = new Dictionary<string,string>(StringComparer.Ordinal);
        private int enemyXpPage; private bool enemyXpCustomOnly;
        private readonly Dictionary<string,Sprite> itemIcons = new Dictionary<string,Sprite>(StringComparer.Ordinal);
        private float levelEffectStart=-100f;
        /// <summary>
        /// Starts at -1, which no Unity frame count reaches.
        /// </summary>
        private int escapeHandledFrame=-1;
        private string merchantShopFilter="";
        private readonly Dictionary<string,NpcMotion> npcMotion = new Dictionary<string,NpcMotion>();
        /// <summary>
        /// Per-NPC animation and movement state. Animation objects are held as object and reached
        /// through stored MethodInfo values, so this class names no animation type directly.
        /// </summary>
        private sealed class NpcMotion {
            public GameObject root;
            public Transform anchor;
            public UnityEngine.Component animator;
            public object clip;
            public System.Reflection.MethodInfo setTime, evaluate, destroy, sample;
            public object avatar;
            public object graph;
            public object playable;
            /// <summary>
            /// length and phase are floats kept per NPC, so each NPC carries its own clip length
            /// and offset.
            /// </summary>
            public float length, phase;
            public bool looping;
            public bool failed, ready, enabled, face;
            public bool turned;
            public float yaw;
            public bool viking;
            public Vector3 position, anchorPosition, home, target;
            public bool hasTarget, patrolSide;
            public string behaviour;
            public float radius;
            public float waitUntil;
            public object idleClip, walkClip;
            public Quaternion anchorRotation;
        }
        private readonly HashSet<string> motionWarnings = new HashSet<string>();
        /// <summary>
        /// One shared instance is reused, because several System.Random objects created close
        /// together can share a time-based seed and give the same sequence.
        /// </summary>
        private readonly System.Random random = new System.Random();
        private readonly List<NpcMotion> nearbyMotion = new List<NpcMotion>();
        private sealed class MarkerView { public RectTransform root; public Text name, symbol; public Npc npc; }
        private readonly Dictionary<string,MarkerView> markers = new Dictionary<string,MarkerView>();
        private int targetFrame=-1;
        private readonly Dictionary<string,Vector3> npcHeads = new Dictionary<string,Vector3>();
        private string status="";
        private readonly Dictionary<string,GameObject> visuals = new Dictionary<string,GameObject>();
        /// <summary>
        /// hits and credited are both keyed by int, so one int key can look up an entry in each.
        /// </summary>
        private readonly Dictionary<int,float> hits=new Dictionary<int,float>(), credited=new Dictionary<int,float>();
        private string tab="", talkId="";
        private readonly HashSet<string> visualFailures=new HashSet<string>();
        /// <summary>
        /// Ordinal keys, so ids differing only in case stay separate pins.
        /// </summary>
        private readonly Dictionary<string,QuestPin> questPins = new Dictionary<string,QuestPin>(StringComparer.Ordinal);
        private sealed class QuestPin { internal object pin; internal Vector3 position; internal string name; }

        private readonly QuestNoticeRules noticeRules=new QuestNoticeRules();
        private readonly List<Notice> questNotices = new List<Notice>();
        private string noticeDisplay="";
        private sealed class Notice { internal string quest,text; internal int index; internal float until; }
        private readonly Dictionary<string,AudioClip> questClips = new Dictionary<string,AudioClip>();
        private readonly ParallelWindowsAudio parallelEventAudio = new ParallelWindowsAudio();
        private readonly Dictionary<string,byte[]> eventPcm = new Dictionary<string,byte[]>();
        private string rewardChoiceQuest="";
        /// <summary>
        /// -1 is no valid list index, so it marks that no reward has been chosen yet.
        /// </summary>
        private int rewardChoice=-1;
        private string adminPage="NPCs", search="";
        private string npcPage="Details", npcFilter="", questFilter="";
        private Npc npcDraft=new Npc();
        private Quest questDraft=new Quest();
        private string npcSection="General", questSection="General";
        private string journalSection="Active", xpSection="Levels";
        /// <summary>
        /// uiDirty and resetScroll start true.
        /// </summary>
        private bool uiDirty=true; private bool resetScroll=true; private string loggedTab="";
        /// <summary>
        /// Unity colour channels run 0 to 1; ink is almost fully opaque at alpha .99.
        /// </summary>
        private readonly Color gold=new Color(.92f,.75f,.39f), pale=new Color(.94f,.91f,.84f), ink=new Color(.105f,.08f,.055f,.99f), buttonColor=new Color(.25f,.19f,.12f,1), bronze=new Color(.48f,.33f,.17f,1), darkWood=new Color(.16f,.115f,.075f,1), parchment=new Color(.86f,.77f,.6f,1), parchmentInk=new Color(.18f,.12f,.075f,1);
        string deleteNpcId="", deleteQuestId=""; string storyQuestId="", journalQuestId="";
        private readonly Dictionary<string,string[]> vikingEquipmentCache=new Dictionary<string,string[]>();
        private string vikingTab="Appearance";
        private readonly Dictionary<string,List<Material>> vikingMaterials=new Dictionary<string,List<Material>>();
        // Core and session
        internal static Plugin Instance;
        private Harmony harmony;
        private WorldData world;
        private PlayerData player;
        private bool blocked, playerDirty, claimBusy;
        private Component sessionPlayer;
        private string session, worldFile, playerFile;
        private float nextScan, nextSave, nextSessionCheck;
        // Co-op
        private bool coopHost, coopOffline, coopWorldDirty;
        private WorldData remoteWorld;
        private float nextDamageWarning;
        // Menu shell, scrolling and keys
        private GameObject canvasRoot, menuRoot, hudRoot, fallbackEventSystem;
        private RectTransform menuFrame, navigation, scrollArea, content, footerUp, footerDown, footerSave, bar, markerLayer, scrollbarTrack;
        private ScrollRect menuScroll;
        private Image pageBackground;
        private Text panelTitle, panelSubtitle, footerSaveText, hudText, nearbyText, questNoticeText;
        private Font uiFont;
        private float rowY, navY, nextUiRetry, nextHud;
        private bool uiFailureLogged, hudUiFailed, menuInputHeld;
        private Action footerAction;
        private KeyCode talkKey=KeyCode.E, adminKey, journalKey;
        private ConfigEntry<float> scrollSpeed;
        private List<string> choices;
        private string choiceTitle="";
        private int choicePage;
        private Action<string> onChoice;
        private int directoryPage, questDirectoryPage, npcQuestPage, objectiveIndex, journalPage, storyPage, rewardPage, merchantEditPage, merchantShopPage;
        private bool storyShowList;
        private HashSet<string> reviewedDeletionIds;
        // Greetings and NPC motion
        private float nextGreeting, greetingUntil;
        private GameObject greetingObject;
        private bool greetingIsPreview;
        private List<string> greetingCatalog;
        private ConfigEntry<bool> animateNpcs;
        private float nextMotionSelection, nextMotion, lastMotion;
        private bool movementApiChecked, directGround, raycastInstead;
        private MethodInfo groundHeightMethod, linecastMethod;
        private int obstacleMask;
        // Quest helper, notices, sounds, level effect, markers and merchants
        private ConfigEntry<bool> showQuestHelper, showQuestNotices, showHud, showMarkers, showLevelEffect, questSoundsEnabled, levelUpSoundEnabled;
        private object questPinMap, questPinType;
        private MethodInfo questPinAdd, questPinRemove;
        private float nextQuestPinCheck, nextQuestPinWarning, nextNoticeCheck, nextNoticeWarning, nextAudioCleanup, nextLevelEffectFrame, nextMarkers, nextMarkerPosition, merchantNextBuy;
        private bool questSoundWarning, unityQuestAudioFailed, levelEffectFailed, markerFailed, projectionWarning, merchantTalkShop, merchantBuying, merchantTradingFailed, itemIconFailureLogged;
        private AudioSource questAudioSource;
        private GameObject questAudioObject;
        private int effectFrom, effectTo;
        /// <summary>
        /// Longer than the 0.8 s fade-out that ends it.
        /// </summary>
        private const float LevelEffectDuration=3f;
        private RectTransform levelEffectRoot, levelTitleRect, levelSubtitleRect;
        private Text levelTitle, levelSubtitle;
        private Image[] levelRays;
        private Npc cachedTarget;
        private Type jotunnGui;
        private MethodInfo jotunnBlockInput;
        /// <summary>
        /// Unscaled time before which TickCoop sends no further world request. Resetting it to 0 on
        /// a new connection lets the first request go out on that same tick.
        /// </summary>
        private float nextWorldRequest;
        /// <summary>
        /// The last Rpc object seen. It is compared by reference, so any different object counts as
        /// a new connection and re-registers the three listeners.
        /// </summary>
        private object coopRpc;
        /// <summary>
        /// The host and offline flags are refreshed on every call, before the null check, so they
        /// stay current even while there is no Rpc. Polling runs only for a client. For example, a
        /// request at now=10 sets the next one for 12, and a tick at 11.5 returns early.
        /// </summary>
        void TickCoop(Component local, float now)
        {
            coopHost = GameApi.IsHost(); coopOffline = GameApi.LocalOnly();
            object rpc = GameApi.Rpc;
            if (rpc == null) return;
            if (rpc != coopRpc)
            {
                // A new connection gets a new nonce, so answers meant for an earlier one are dropped.
                coopRpc = rpc; coopNonce = Guid.NewGuid().ToString("N"); remoteWorld = null; remoteEpoch = remoteRevision = ""; requestTimes.Clear(); nextWorldRequest = 0f;
                GameApi.Listen("QuestForge_WorldRequest", AnswerWorld); GameApi.Listen("QuestForge_World", ReceiveWorld); GameApi.Listen("QuestForge_Kill", ReceiveKill);
            }
            if (coopHost || coopOffline || now < nextWorldRequest) return;
            nextWorldRequest = now + 2f;
            GameApi.Send(0L, "QuestForge_WorldRequest", JsonConvert.SerializeObject(new StateMessage { nonce = coopNonce }));
        }
        /// <summary>
        /// Replies only while hosting and only after PublishWorld has filled hostJson. It echoes
        /// the requester's own nonce so that ReceiveWorld on that peer can match the answer. For
        /// example, requests from one peer at 5.0 and 5.6 give one reply, and a further request at
        /// 6.1 is answered. Only answered requests update the timestamp. Malformed JSON throws into
        /// the catch and is reported through NetworkWarn.
        /// </summary>
        void AnswerWorld(long peer, string json)
        {
            try
            {
                float now = Time.unscaledTime;
                if (!coopHost || hostJson == "" || (requestTimes.TryGetValue(peer, out float last) && now - last < 1f)) return;
                requestTimes[peer] = now;
                GameApi.Send(peer, "QuestForge_World", JsonConvert.SerializeObject(new StateMessage { nonce = JsonConvert.DeserializeObject<StateMessage>(json).nonce, epoch = hostEpoch, revision = hostRevision, worldId = GameApi.WorldId(), json = hostJson }));
            }
            catch (Exception e) { NetworkWarn(e); }
        }
        /// <summary>
        /// A reply with a foreign nonce is dropped, which covers replies to a request from an
        /// earlier connection. With epoch A at revision 3 held: A/3 is ignored, A/4 replaces it,
        /// and B/1 replaces it because a new epoch resets the comparison. A null or empty world
        /// payload throws and leaves the held copy unchanged.
        /// </summary>
        void ReceiveWorld(long peer, string json)
        {
            try
            {
                StateMessage m = JsonConvert.DeserializeObject<StateMessage>(json);
                if (coopHost || m == null || m.nonce != coopNonce) return;
                if (m.epoch != remoteEpoch || Revision(m.revision) > Revision(remoteRevision))
                {
                    remoteWorld = JsonConvert.DeserializeObject<WorldData>(m.json, JsonCodec.Settings) ?? throw new InvalidOperationException("Empty remote world");
                    remoteEpoch = m.epoch; remoteRevision = m.revision; remoteWorldId = m.worldId; coopWorldDirty = true;
                }
                // The time is updated for every matching reply, including ones that were not
                // newer.
                lastReply = Time.unscaledTime;
            }
            catch (Exception e) { NetworkWarn(e); }
        }
        /// <summary>
        /// Accepts a kill only when its killer field equals this peer's id, its epoch matches
        /// CurrentEpoch, play is ready, and its id is not already in killSeen. A star count of 0 or
        /// below is credited as 1.
        /// </summary>
        void ReceiveKill(long peer, string json)
        {
            try
            {
                KillMessage m = JsonConvert.DeserializeObject<KillMessage>(json);
                float now = Time.unscaledTime;
                // Pruning runs before the null check, so even a message that is rejected or
                // malformed still expires old entries.
                foreach (string k in killSeen.Where(x => now - x.Value > 60f).Select(x => x.Key).ToArray()) killSeen.Remove(k);
                if (m == null || !ReadyToPlay() || m.killer != GameApi.PeerId() || m.epoch != CurrentEpoch || killSeen.ContainsKey(m.id)) return;
                killSeen[m.id] = now;
                CreditLocal(m.prefab, Math.Max(1, m.stars));
            }
            catch (Exception e) { NetworkWarn(e); }
        }
        /// <summary>
        /// A host compares kills against its own epoch and a client against the last epoch it
        /// accepted. Until a client has received a world this is the empty string.
        /// </summary>
        string CurrentEpoch => coopHost ? hostEpoch : remoteEpoch;
        /// <summary>
        /// Text that does not parse counts as 0. For example, "12" gives 12, while "" or "x" gives
        /// 0, so any numbered revision beats an unset one.
        /// </summary>
        static long Revision(string value) => long.TryParse(value, out long n) ? n : 0;
        /// <summary>
        /// Must run before AnswerWorld can reply, because it fills hostJson. The revision counts up
        /// from the previous value: "" becomes "1", then "2".
        /// </summary>
        void PublishWorld()
        {
            // Loading a session opens a new epoch; each publish within it is a new revision.
            if (session == null) hostEpoch = Guid.NewGuid().ToString("N");
            // The world is serialized at publish time, so later edits to world reach clients only
            // after the next publish.
            hostRevision = (Revision(hostRevision) + 1).ToString(); hostJson = JsonConvert.SerializeObject(world, JsonCodec.Settings);
        }
        /// <summary>
        /// Works on a clone, so the stored remoteWorld stays intact if it must be applied again.
        /// Only NPCs whose serialized form differs get RefreshNpc, which avoids rebuilding
        /// unchanged ones. After the swap, progress on retired quests is cancelled, and the player
        /// is saved only if something was cancelled.
        /// </summary>
        void ApplyRemoteWorld()
        {
            // A newer world waits until the open menu closes.
            if (coopHost || !coopWorldDirty || tab != "" || remoteWorld == null) return;
            WorldData next = JsonCodec.Clone(remoteWorld);
            // The ids come from both worlds, so added and removed NPCs are also refreshed. A
            // missing NPC serializes as null and so differs from the other side.
            foreach (string id in world.npcs.Concat(next.npcs).Select(n => n.id).Distinct().ToArray()) if (NpcJson(world, id) != NpcJson(next, id)) RefreshNpc(id);
            world = next; appliedRevision = remoteRevision; coopWorldDirty = false; InvalidateMarkers();
            if (Rules.CancelRetiredProgress(world, player) > 0) SavePlayer();
        }
        static string NpcJson(WorldData w, string id) => JsonConvert.SerializeObject(w.npcs.FirstOrDefault(n => n.id == id), JsonCodec.Settings);
        /// <summary>
        /// An owner of 0 never counts as owned, even if the local peer id is also 0.
        /// </summary>
        bool OwnsCharacter(Component character) { long owner = GameApi.Owner(character); return owner != 0 && owner == GameApi.PeerId(); }
        long AttackerPeer(Component attacker) => GameApi.Owner(attacker);
        /// <summary>
        /// XP is the prefab's rule value, or defaultXp when no rule matches, times the level. The
        /// multiplication is done in long and capped at int.MaxValue. For example, 40 XP at level 3
        /// grants 120. The kill event is recorded before the grant, and a level-up notice receives
        /// the level from before the grant.
        /// </summary>
        void CreditLocal(string prefab, int level)
        {
            int before = player.level;
            XpRule rule = world.rules.FirstOrDefault(r => r.prefab == prefab);
            Rules.Event(player, "Kill", prefab);
            Rules.Grant(world, player, (int)Math.Min(int.MaxValue, (long)(rule?.xp ?? world.defaultXp) * level));
            playerDirty = true;
            if (player.level > before) NotifyLevelUp(before);
        }
        /// <summary>
        /// When this peer owns the creature, credit is immediate and no message is sent. Otherwise
        /// the owner receives the kill, and killer is set to that owner so its ReceiveKill check
        /// passes.
        /// </summary>
        void ReportKill(Component target, long owner, string prefab, int level)
        {
            long self = GameApi.PeerId();
            if (owner == self) { CreditLocal(prefab, level); return; }
            // The id names the reporting peer and the creature, so a repeated report is credited once.
            GameApi.Send(owner, "QuestForge_Kill", JsonConvert.SerializeObject(new KillMessage { epoch = CurrentEpoch, id = self + "/" + target.GetInstanceID(), prefab = prefab, stars = level, killer = owner }));
        }
        /// <summary>
        /// Shows at most one co-op warning every ten seconds. Exceptions in between are dropped
        /// without logging.
        /// </summary>
        void NetworkWarn(Exception e) { if (Time.unscaledTime >= nextDamageWarning) { nextDamageWarning = Time.unscaledTime + 10f; Logger.LogWarning("QuestForge co-op: " + e.Message); } }
    }
}
