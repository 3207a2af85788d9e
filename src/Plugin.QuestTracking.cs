/*
 * Handles the plugin's closing of the menu, spawning and removal of NPC models near the player,
 * quest turn-in, minimap quest pins, short progress notices, and quest and level-up sounds. The
 * per-frame Tick methods each keep their own next-run timestamp in unscaled time, so most of their
 * work runs only a few times per second. Claim takes a deep copy of the player and an inventory
 * undo before changing anything, and restores both if a step fails before the save. Sounds first
 * play through a Unity AudioClip; after one failure they switch to a fallback player fed with raw
 * PCM that is cached by name.
 */
namespace QuestForge;
using BepInEx;using BepInEx.Configuration;using HarmonyLib;using Newtonsoft.Json;using System.Text.RegularExpressions;using System;using System.Collections;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;using System.Text;using UnityEngine;using UI=UnityEngine.UI;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Editor and choice state is reset on every call. The menu teardown is skipped when no tab is
    /// open and menu input is not held. The nested finally blocks make sure input is released even
    /// if HideMenu throws, and that the tab is cleared even if the release throws.
    /// </summary>
    void Close()
    {
        ResetRewardChoice();ResetNpcFacing();ResetEnemyXpEditor();choices=null;
        deleteNpcId="";reviewedDeletionIds=null;ResetAssetBrowser();
        if(tab=="" && !menuInputHeld)return;
        try{HideMenu();}
        finally{try{ReleaseMenuInput();}finally{tab="";nextScan=0;InvalidateMarkers();}}
    }

    void OnDisable()
    {
        // Cleanup runs only when this object is the registered Instance.
        if(Instance==this){ClearQuestPins();StopGreeting();StopQuestSounds();Close();}
    }

    /// <summary>
    /// Only NPCs that have a spawned visual and are within 4.5 units count. The closest one is
    /// returned, or null if there is none.
    /// </summary>
    private Npc Nearby()=>world.npcs.Where(n=>visuals.ContainsKey(n.id)&&Vector3.Distance(GameApi.Player.transform.position,NpcLocation(n))<=4.5f)
        .OrderBy(n=>Vector3.Distance(GameApi.Player.transform.position,NpcLocation(n))).FirstOrDefault();
    /// <summary>
    /// Uses the same 4.5 unit range as Nearby, but for one id. Claim relies on this to require that
    /// the turn-in NPC is close.
    /// </summary>
    Npc NearbyById(string id)=>world.npcs.FirstOrDefault(n=>n.id==id&&visuals.ContainsKey(id)&&Vector3.Distance(GameApi.Player.transform.position,NpcLocation(n))<=4.5f);
    /// <summary>
    /// Objects are deactivated before Destroy so they disappear at once rather than at the end of
    /// the frame. Clearing visualFailures lets models that failed earlier be tried again.
    /// </summary>
    void ClearVisuals(){ClearNpcMotion();ClearMarkers();foreach(GameObject g in visuals.Values)if(g!=null){g.SetActive(false);UnityEngine.Object.Destroy(g);}visuals.Clear();npcHeads.Clear();visualFailures.Clear();}
    /// <summary>
    /// Visuals spawn within 80 units but are removed only beyond 100, so NPCs in the 80–100 band
    /// keep their model instead of flickering at the edge.
    /// </summary>
    void SyncVisuals(Vector3 at)
    {
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach(string id in visuals.Keys.ToArray())if(!world.npcs.Any(n=>n.id==id&&Vector3.Distance(at,n.position)<100f)){RemoveNpcMotion(id);GameObject g=visuals[id];if(g!=null){g.SetActive(false);UnityEngine.Object.Destroy(g);}visuals.Remove(id);npcHeads.Remove(id);RemoveMarker(id);}
        // NPCs listed in visualFailures are skipped, so a broken model is not retried on every
        // scan.
        foreach(Npc n in world.npcs.Where(n=>Vector3.Distance(at,n.position)<80))if(!visuals.ContainsKey(n.id)&&!visualFailures.Contains(n.id))
        {
            GameObject prefab=GameApi.Prefab(n.model);
            if(prefab==null){visualFailures.Add(n.id);Logger.LogWarning("QuestForge missing NPC model: "+n.model);}
            else
            {
                try{GameObject visual=CreateVisualOnly(n,prefab);visuals[n.id]=visual;RegisterNpcHead(n,visual);InvalidateMarkers();}
                catch(Exception e)
                {visualFailures.Add(n.id);Logger.LogWarning("QuestForge NPC visual failed (no gameplay prefab spawned): "+n.name+": "+e.Message);}
            }
        }
    }
    /// <summary>
    /// Drops the visual, its marker, head and failure flag, then sets nextScan to 0 so the next
    /// scan respawns the NPC from current data.
    /// </summary>
    void RefreshNpc(string id){RemoveNpcMotion(id);visualFailures.Remove(id);RemoveMarker(id);npcHeads.Remove(id);GameObject v;if(visuals.TryGetValue(id,out v)){if(v!=null){v.SetActive(false);UnityEngine.Object.Destroy(v);}visuals.Remove(id);}nextScan=0;}
    string NpcName(string id)=>world.npcs.FirstOrDefault(n=>n.id==id)?.name ?? "(missing NPC)";
void RefreshCounts(Progress r,Func<string,int> count=null)
{
count=count??(GameApi.Count);
// Only Collect and Deliver counts come from the inventory, capped at the objective amount. For
// example, amount 5 with 8 held stores 5. Other objective types keep their counts.
for(int i=0;i<r.snapshot.objectives.Count;i++){Objective o=r.snapshot.objectives[i];if(o.type=="Collect"||o.type=="Deliver")r.counts[i]=Math.Min(o.amount,count(o.target));}
}
bool QuestReady(Progress r,Func<string,int> count=null)
{
// Counts are refreshed first so Rules.Ready sees the current inventory; the same counter also
// feeds the item check.
count=count??(GameApi.Count);RefreshCounts(r,count);
return Rules.Ready(r)&&Rules.ItemsReady(r.snapshot,GameApi.ItemName,count);
}
bool Claim(Progress r,int rewardIndex=-1)
{
// claimBusy blocks re-entry. Rules.Find must return this same Progress object, so a stale
// reference is rejected.
if(claimBusy||!ReadyToPlay()||player==null||r==null||Rules.Find(player,r.quest)!=r||!r.active||r.snapshot==null)return false;Quest q=r.snapshot;
// The Talk tab must be open on the turn-in NPC, and that NPC must be in range.
if(tab!="Talk"||talkId!=q.turnIn||NearbyById(q.turnIn)==null){status="Speak to the correct NPC.";return false;}
claimBusy=true;
GameApi.InventoryUndo undo=null;PlayerData before=null;bool committed=false;
try
{
if(!QuestReady(r)){status="Quest requirements not met (check your inventory).";return false;}
List<Rules.ItemRequirement> items=Rules.ItemRequirements(q,GameApi.ItemName);
if(q.skillLevels>0&&!GameApi.CanSkill(q.skill)){status="Skill API unavailable.";return false;}
List<RewardItem> rewards=RewardRules.Resolve(q,rewardIndex);
// Each reward prefab is looked up before anything changes, so an exception here leaves nothing to
// undo.
foreach(RewardItem reward in rewards)GameApi.Item(reward.prefab);
// Deep copy of the player, used to roll back if a later step throws.
before=JsonCodec.Clone(player);
// An inventory undo is created only when items will be removed or given.
if(items.Any(x=>x.consume>0)||rewards.Count>0)undo=new GameApi.InventoryUndo();
foreach(Rules.ItemRequirement req in items)if(req.consume>0)GameApi.Remove(req.prefab,req.consume);
// Throwing here sends control to the catch, which restores both the inventory and the player copy.
foreach(RewardItem reward in rewards)if(!GameApi.Give(reward.prefab,reward.amount))throw new InvalidOperationException("Not enough reward space or item API unavailable: "+reward.prefab);
// Points are added as long and clamped. For example, 2147483000 plus 1000 gives 2147483647 instead
// of overflowing.
r.active=false;r.completions++;Rules.Grant(world,player,q.xp);player.points=(int)Math.Min(int.MaxValue,(long)player.points+q.points);
SavePlayer();
// Anything after this point is already saved. A failure in the skill raise is reported but the
// completion is not rolled back.
committed=true;
if(q.skillLevels>0)GameApi.Raise(q.skill,q.skillLevels);
status="Quest completed: "+q.name;Logger.LogInfo(status);InvalidateMarkers();PlayQuestSound(true);
return true;
}
catch(Exception e)
{
if(!committed)
{
// If the restore itself fails, Fail handles it and the turn-in status is not set.
try{undo?.Restore();if(before!=null)player=before;}
catch(Exception restore){Fail(restore);return false;}
status="Turn-in cancelled: "+e.Message;
}
else status="Quest recorded; direct skill reward failed. Contact admin: "+e.Message;
Logger.LogWarning(status);InvalidateMarkers();return false;
}
finally
{
claimBusy=false;
// The level-up notice runs only after a commit, and only when the level rose compared with the
// pre-claim copy.
if(committed&&before!=null&&player!=null&&player.level>before.level)NotifyLevelUp(before.level);
}
}
void BindQuestHelper()=>showQuestHelper=Config.Bind("Interface","QuestHelper",true,"Show temporary map pins for active Talk quest destinations.");
void ClearQuestPins()
{
foreach(QuestPin pin in questPins.Values)
{
// The Component check plus Unity's null comparison skips removal once the minimap object has been
// destroyed.
try{if(questPinMap is Component map&&map!=null&&questPinRemove!=null)questPinRemove.Invoke(questPinMap,new object[]{pin.pin});}
catch(Exception e){Logger.LogDebug("Quest pin cleanup: "+e.Message);}
}
// The cached reflection targets are cleared, so the next tick resolves them again against
// whichever map is current.
questPins.Clear();questPinMap=null;questPinAdd=null;questPinRemove=null;questPinType=null;
nextQuestPinCheck=0;
}
void ResolveQuestPinApi(object map)
{
MethodInfo[] methods=map.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
// Overloads are tried from most parameters to fewest, so the longest matching AddPin wins.
foreach(MethodInfo m in methods.Where(m=>m.Name=="AddPin").OrderByDescending(m=>m.GetParameters().Length))
{
ParameterInfo[] p=m.GetParameters();
// Accepts Vector3, an enum, string, bool, bool, then an optional long and one further parameter of
// any type.
if(p.Length>=5&&p.Length<=7&&p[0].ParameterType==typeof(Vector3)&&p[1].ParameterType.IsEnum&&p[2].ParameterType==typeof(string)&&p[3].ParameterType==typeof(bool)&&p[4].ParameterType==typeof(bool)&&(p.Length<6||p[5].ParameterType==typeof(long)))
{
// A pin can be removed later only if a RemovePin exists that takes AddPin's return type.
MethodInfo remove=methods.FirstOrDefault(x=>x.Name=="RemovePin"&&x.GetParameters().Length==1&&x.GetParameters()[0].ParameterType==m.ReturnType);
if(remove!=null&&m.ReturnType!=typeof(void))
{
string[] icons=Enum.GetNames(p[1].ParameterType);
// Icon3 is preferred and Icon0 is the fallback; if neither exists, the overload is rejected.
string icon=icons.Contains("Icon3")?"Icon3":icons.Contains("Icon0")?"Icon0":null;
if(icon!=null){questPinAdd=m;questPinRemove=remove;questPinType=Enum.Parse(p[1].ParameterType,icon);return;}
}
}
}
// TickQuestHelper catches this and waits 10 seconds before trying again.
throw new MissingMethodException("Compatible temporary Minimap AddPin/RemovePin not found");
}
object AddQuestPin(Vector3 position,string name)
{
ParameterInfo[] parameters=questPinAdd.GetParameters();
object[] args=new object[parameters.Length];
args[0]=position;args[1]=questPinType;args[2]=name;args[3]=false;args[4]=false;
// The sixth argument is always 0. A seventh gets an empty string, a default value type, or null.
if(parameters.Length>=6)args[5]=0L;
if(parameters.Length==7){Type t=parameters[6].ParameterType;args[6]=t==typeof(string)?"":(t.IsValueType?Activator.CreateInstance(t):null);}
return questPinAdd.Invoke(questPinMap,args);
}
void TickQuestHelper(float now)
{
// Runs at most once per second.
if(now<nextQuestPinCheck)return;
nextQuestPinCheck=now+1;
// When the helper is off, there is no player or world, or input is blocked, existing pins are
// removed.
if(showQuestHelper==null||!showQuestHelper.Value||player==null||world==null||blocked)
{if(questPins.Count>0)ClearQuestPins();return;}
try
{
HashSet<string> wanted=QuestHelperRules.Targets(player,r=>QuestReady(r));
if(wanted.Count==0&&questPins.Count==0)return;
object map=GameApi.Singleton("Minimap");
Component mapComponent=map as Component;
if(mapComponent==null)
{if(questPinMap!=null)ClearQuestPins();return;}
// A different minimap instance invalidates the old pins and cached methods. The map is assigned
// after ClearQuestPins because that call nulls it.
if(!ReferenceEquals(map,questPinMap)){ClearQuestPins();questPinMap=map;nextQuestPinCheck=now+1;}
if(questPinAdd==null)ResolveQuestPinApi(map);
// Reading the map's own pin list catches pins it removed itself. If the list cannot be read, pins
// are assumed to still exist.
IList pins=GameApi.Get(map,"m_pins") as IList;
Dictionary<string,Npc> targets=world.npcs.Where(n=>wanted.Contains(n.id)).ToDictionary(n=>n.id,StringComparer.Ordinal);
foreach(string id in questPins.Keys.ToArray())
{
QuestPin marker=questPins[id];bool exists=pins==null||pins.Contains(marker.pin);
// A pin is kept while the NPC is still a target with the same name. Viking NPCs may drift up to 2
// units from their current location; others must match the stored position exactly.
bool current=targets.TryGetValue(id,out Npc npc)&&(VikingRules.IsViking(npc)?Vector3.Distance(marker.position,NpcLocation(npc))<2:marker.position.Equals(npc.position))&&marker.name==npc.name;
if(!current||!exists){if(exists)questPinRemove.Invoke(map,new object[]{marker.pin});questPins.Remove(id);}
}
foreach(Npc npc in targets.Values)
{
if(questPins.ContainsKey(npc.id))continue;
Vector3 position=NpcLocation(npc);
object pin=AddQuestPin(position,"Quest: "+npc.name);
// A null pin is not stored, so it is added again on the next tick.
if(pin!=null)questPins[npc.id]=new QuestPin{pin=pin,position=position,name=npc.name};
}
}
catch(Exception e)
{
// Warnings are limited to one every 30 seconds, and retries are pushed back to 10 seconds.
if(now>=nextQuestPinWarning){nextQuestPinWarning=now+30;Logger.LogWarning("Quest Helper unavailable (quests unaffected): "+e.Message);}
nextQuestPinCheck=now+10;
}
}
void BindQuestNotices()=>showQuestNotices=Config.Bind("Interface","ShowQuestProgressNotices",true,"Show temporary kill and collection progress messages.");
void ResetQuestNotices(){noticeRules.Clear();questNotices.Clear();noticeDisplay="";nextNoticeCheck=0;}
int? NoticeItemCount(string prefab)
{
// Returns null instead of throwing, so a failed count does not break notice tracking.
try{return GameApi.Count(prefab);}
catch(Exception e)
{
if(Time.unscaledTime>=nextNoticeWarning){nextNoticeWarning=Time.unscaledTime+30;Logger.LogWarning("Quest notice item count unavailable: "+e.Message);}
return null;
}
}
void SeedQuestNotice(string id)
{
try
{
// Forgetting and then observing only this quest sets a baseline, so progress already made does not
// show as a new notice.
noticeRules.Forget(id);
if(showQuestNotices.Value&&player!=null)noticeRules.Observe(player,NoticeItemCount,id);
questNotices.RemoveAll(n=>n.quest==id);RefreshNoticeText();
}
catch(Exception e){Logger.LogWarning("Quest notice baseline: "+e.Message);}
}
void TickQuestNotices(float now)
{
if(!showQuestNotices.Value||player==null)
{if(questNotices.Count>0)questNotices.Clear();noticeDisplay="";return;}
if(now<nextNoticeCheck)return;
// Runs every 0.4 seconds. Each advance replaces any notice for the same quest and objective and
// stays for 3.5 seconds.
nextNoticeCheck=now+0.4f;
try
{
bool changed=questNotices.RemoveAll(n=>n.until<=now)>0;
foreach(QuestNoticeRules.Advance a in noticeRules.Observe(player,NoticeItemCount,null))
{
changed=true;
questNotices.RemoveAll(n=>n.quest==a.Quest&&n.index==a.Index);
questNotices.Add(new Notice{quest=a.Quest,index=a.Index,text=QuestNoticeRules.Format(a),until=now+3.5f});
// At most three notices are kept; a fourth drops the oldest at index 0.
if(questNotices.Count>3)questNotices.RemoveAt(0);
}
if(changed)RefreshNoticeText();
}
catch(Exception e){if(now>=nextNoticeWarning){nextNoticeWarning=now+30;Logger.LogWarning("Quest notice update: "+e.Message);}}
}
void RefreshNoticeText()=>noticeDisplay=string.Join("\n",questNotices.Select(n=>n.text).ToArray());
/// <summary>
/// Checking only the last notice is enough, because notices are appended with now+3.5 and now only
/// grows.
/// </summary>
bool WantQuestNotices()=>showQuestNotices!=null&&showQuestNotices.Value&&player!=null&&!blocked&&tab==""&&questNotices.Count>0&&questNotices[questNotices.Count-1].until>Time.unscaledTime;
void CreateQuestNoticeUi(RectTransform root)
{
// Centered at 73% of the root height in a 680 by 104 box, hidden until notices exist.
RectTransform n=Node("Quest Progress Notices",root);Bounds(n,new Vector2(.5F,.73F),new Vector2(.5F,.73F),new Vector2(-340,-52),new Vector2(340,52));
questNoticeText=TextAt(n,"",26,gold,TextAnchor.MiddleCenter);n.gameObject.SetActive(false);
}
void RenderQuestNotices(bool show)
{
if(questNoticeText==null)return;
// The active state and text are written only when they differ, to avoid redundant UI updates.
if(questNoticeText.gameObject.activeSelf!=show)questNoticeText.gameObject.SetActive(show);
if(!show)return;
if(questNoticeText.text!=noticeDisplay)questNoticeText.text=noticeDisplay;
}

void BindQuestSounds()
{
BindLevelEffect();
questSoundsEnabled=Config.Bind("Audio","QuestEventSounds",true,"Play quest acceptance and completion notifications. Event sounds overlap; Windows fallback uses system volume if Unity audio APIs are stripped.");
levelUpSoundEnabled=Config.Bind("Audio","LevelUpSound",true,"Play a local sound when your character gains a QuestForge level.");
}
string QuestSoundPath(string name)
{
string location=typeof(Plugin).Assembly.Location;
// If the assembly location is empty, the path falls back to a QuestForge folder under the plugin
// path.
string dir=string.IsNullOrEmpty(location)?Path.Combine(Paths.PluginPath,"QuestForge"):Path.GetDirectoryName(location);
return Path.Combine(dir,"sounds",name+".wav");
}
byte[] ReadSoundPcm(string path)
{
byte[] d=File.ReadAllBytes(path);
// Accepts only a plain 44-byte header: PCM format 1, stereo, 44100 Hz, 16-bit, fmt size 16, with
// the data chunk straight after it. Files over 4,000,000 bytes are refused.
if(d.Length<44||d.Length>4000000||Encoding.ASCII.GetString(d,0,4)!="RIFF"||Encoding.ASCII.GetString(d,8,8)!="WAVEfmt "||BitConverter.ToInt32(d,16)!=16||BitConverter.ToInt16(d,20)!=1||BitConverter.ToInt16(d,22)!=2||BitConverter.ToInt32(d,24)!=44100||BitConverter.ToInt16(d,34)!=16||Encoding.ASCII.GetString(d,36,4)!="data")throw new InvalidDataException("Invalid QuestForge PCM wave file.");
// The data size must be a whole number of 4-byte stereo frames and must exactly fill the rest of
// the file.
int n=BitConverter.ToInt32(d,40);if(n<=0||n%4!=0||n!=d.Length-44)throw new InvalidDataException("Invalid quest sound sample count.");
byte[] pcm=new byte[n];Buffer.BlockCopy(d,44,pcm,0,n);return pcm;
}
AudioClip LoadQuestClip(string name,string path)
{
AudioClip cached;if(questClips.TryGetValue(name,out cached)&&cached!=null)return cached;
// 176400 bytes give 88200 floats and 44100 frames, one second.
byte[] pcm=ReadSoundPcm(path);int byteCount=pcm.Length;float[] values=new float[byteCount/2];
// Little-endian 16-bit samples become floats in [-1, 1). For example, -32768 becomes -1.
for(int i=0;i<values.Length;i++)values[i]=BitConverter.ToInt16(pcm,i*2)/32768F;
// The five-argument Create is tried first, then the seven-argument overload with null callbacks.
AudioClip clip=GameApi.Try(typeof(AudioClip),"Create",name,byteCount/4,2,44100,false) as AudioClip;
if(clip==null)clip=GameApi.Try(typeof(AudioClip),"Create",name,byteCount/4,2,44100,false,null,null) as AudioClip;
if(clip==null)throw new MissingMethodException("AudioClip.Create");
try
{
var ok=GameApi.Call(clip,"SetData",values,0);
// SetData must return a bool true; anything else counts as failure.
if(!(ok is bool)||!(bool)ok)throw new InvalidOperationException("AudioClip.SetData failed");
questClips[name]=clip;return clip;
}
catch{UnityEngine.Object.Destroy(clip);throw;}
}
void PlayQuestSound(bool completed)=>PlayEventSound(completed?"quest-complete":"quest-accepted");
void NotifyLevelUp(int previousLevel)
{
if(player==null||player.level<=previousLevel)return;
// A failed level effect is only logged; the sound still plays.
try{TriggerLevelEffect(previousLevel,player.level);}catch(Exception e){Logger.LogWarning("QuestForge level effect: "+e.Message);}
PlayEventSound("level-up");
}
/// <summary>
/// level-up has its own switch; every other name uses the quest sounds switch.
/// </summary>
bool EventSoundEnabled(string name)=>name=="level-up"?(levelUpSoundEnabled!=null&&levelUpSoundEnabled.Value):(questSoundsEnabled!=null&&questSoundsEnabled.Value);
void PlayEventSound(string name)
{
try
{
// Plays only when the session player is the current game player and input is not blocked.
if(!EventSoundEnabled(name)||player==null||sessionPlayer==null||sessionPlayer!=GameApi.Player||blocked||!ReadyToPlay())return;
string path=QuestSoundPath(name);if(!File.Exists(path))throw new FileNotFoundException("Missing quest sound",path);
// After one Unity failure, this path is skipped while unityQuestAudioFailed stays set.
if(!unityQuestAudioFailed)
{
try
{
AudioClip clip=LoadQuestClip(name,path);
if(questAudioSource==null)
{questAudioObject=new GameObject("QuestForge event audio");questAudioSource=questAudioObject.AddComponent<AudioSource>();GameApi.Try(questAudioSource,"set_playOnAwake",false);GameApi.Try(questAudioSource,"set_loop",false);GameApi.Try(questAudioSource,"set_spatialBlend",0F);}
GameApi.Call(questAudioSource,"PlayOneShot",clip,.8F);
return;
}
catch(Exception e)
{
unityQuestAudioFailed=true;
Logger.LogWarning("QuestForge Unity event audio unavailable; using parallel Windows fallback: "+e.Message);
}
}
byte[] pcm;
if(!eventPcm.TryGetValue(name,out pcm))
{
pcm=ReadSoundPcm(path);
eventPcm[name]=pcm;
}
parallelEventAudio.Play(pcm,Time.unscaledTime);
}
catch(Exception e)
{
// Only the first sound failure is logged.
if(!questSoundWarning){questSoundWarning=true;Logger.LogWarning("QuestForge event sound unavailable (quest state unaffected): "+e.Message);}
}
}
void TickEventSounds(float now)
{
// Cleanup runs every 0.25 seconds, and only while fallback sounds are playing.
if(parallelEventAudio.Count==0||now<nextAudioCleanup)return;
nextAudioCleanup=now+0.25f;
try{parallelEventAudio.Tick(now);}
catch(Exception e){if(!questSoundWarning){questSoundWarning=true;Logger.LogWarning("QuestForge event audio cleanup: "+e.Message);}}
}
void ClearUnityQuestAudio()
{
try
{
if(questAudioSource!=null)GameApi.Try(questAudioSource,"Stop");
if(questAudioObject!=null){questAudioObject.SetActive(false);UnityEngine.Object.Destroy(questAudioObject);}
foreach(AudioClip clip in questClips.Values)if(clip!=null)UnityEngine.Object.Destroy(clip);
}catch(Exception e){Logger.LogWarning("QuestForge audio cleanup: "+e.Message);}
finally{questAudioSource=null;questAudioObject=null;questClips.Clear();}
}
void StopQuestSounds()
{
ResetLevelEffect();
ClearUnityQuestAudio();
try{parallelEventAudio.Stop();}
catch(Exception e){Logger.LogWarning("QuestForge fallback audio cleanup: "+e.Message);}
// Clearing the PCM cache makes the next playback read the files again.
eventPcm.Clear();nextAudioCleanup=0;
}
/// <summary>
/// An index of -1 means no reward has been chosen.
/// </summary>
void ResetRewardChoice(){rewardChoiceQuest="";rewardChoice=-1;}
}
