/*
 * Animates NPCs, finds the NPC the player is looking at, and takes over the Use input for talking,
 * reaching game and engine types through reflection. RegisterNpcMotion picks a clip for each NPC
 * and stores it in npcMotion. TickNpcMotion chooses the nearest NPCs and starts a manually timed
 * playable graph for each, or falls back to sampling the clip directly. It poses them with
 * EvaluateNpcMotion and stops the rest. TargetNpc scores NPCs by how near the screen centre they
 * project, and BlockNpcUse uses that target to swallow Use while the talk key is held. An NPC
 * whose animation fails is marked failed and stays static.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace QuestForge;
public partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// Records the NPC's pose and home, then searches the prefab's Animator controllers for the best
 /// clip. map turns a prefab transform into its spawned counterpart, which becomes the anchor that
 /// will be animated. Any failure leaves the entry marked failed instead of throwing.
 /// </summary>
 void RegisterNpcMotion(Npc n,GameObject prefab,GameObject root,Dictionary<Transform,Transform> map){
  npcMotion[n.id]=new NpcMotion{root=root,position=n.position,yaw=n.yaw,enabled=n.animate,face=n.facePlayer,home=n.position,viking=VikingRules.IsViking(n),behaviour=n.vikingBehaviour,radius=VikingRules.Radius(n.vikingRadius)};
  // Resetting the selection time to zero makes the next TickNpcMotion rebuild the nearby list, so
  // the new NPC is considered at once.
  nextMotionSelection=0;if(!n.animate)return;try{var animator=GameApi.T("UnityEngine.Animator");if(animator==null)throw new MissingMemberException("Animator");
   int best=-1;
   // A viking whose behaviour does not move looks for a clip matching that behaviour; every other
   // NPC looks for Idle.
   string wanted=npcMotion[n.id].viking&&!VikingRules.Moves(npcMotion[n.id].behaviour)?npcMotion[n.id].behaviour:"Idle";
   foreach(Component component in prefab.GetComponentsInChildren<Component>(true)){
    if(component==null)continue;if(!animator.IsInstanceOfType(component))continue;
    if(!map.TryGetValue(component.transform,out Transform anchor))continue;
    if(GameApi.Get(GameApi.Get(component,"runtimeAnimatorController"),"animationClips") is not IEnumerable clips)continue;
    foreach(object clip in clips){
     if(clip==null)continue;
     if(GameApi.Get(clip,"length") is not float length)continue;
     // Very short, infinite or NaN lengths are skipped because phase is later taken modulo the
     // length.
     if(length<=.05f||float.IsInfinity(length)||float.IsNaN(length))continue;
     var loop=GameApi.Get(clip,"isLooping") is bool looping&&looping;
     int rank=VikingRules.ClipScore(GameApi.Get(clip,"name") as string,loop,wanted);
     // When no clip matches a non-Idle behaviour, an idle-looking clip still qualifies at a tenth
     // of its idle score, e.g. 45 becomes 4, so it ranks below most real matches.
     if(rank<0&&wanted!="Idle"){int idle=NpcAnimationRules.IdleScore(GameApi.Get(clip,"name") as string,loop);rank=idle<0?-1:idle/10;}
     // best starts at -1, so clips scoring below zero are never chosen, and on equal ranks the
     // first clip found is kept.
     if(rank<=best)continue;
     best=rank;
     npcMotion[n.id].clip=clip;npcMotion[n.id].length=length;npcMotion[n.id].looping=loop;npcMotion[n.id].anchor=anchor;
     npcMotion[n.id].avatar=GameApi.Get(component,"avatar");
    }}
   if(npcMotion[n.id].clip!=null){
    npcMotion[n.id].idleClip=npcMotion[n.id].clip;
    // Moving vikings also need a walk clip, searched only on the Animator that owns the chosen
    // anchor so both clips drive the same bones.
    if(npcMotion[n.id].viking&&VikingRules.Moves(npcMotion[n.id].behaviour)){
     int bestWalk=-1;
     foreach(Component component in prefab.GetComponentsInChildren<Component>(true))
      if(component!=null&&animator.IsInstanceOfType(component)&&map.TryGetValue(component.transform,out Transform anchor)&&anchor==npcMotion[n.id].anchor&&GameApi.Get(GameApi.Get(component,"runtimeAnimatorController"),"animationClips") is IEnumerable clips)
       foreach(object clip in clips){
        if(clip==null||GameApi.Get(clip,"length") is not float length||length<=.05f)continue;
        bool loop=GameApi.Get(clip,"isLooping") is bool looping&&looping;
        int rank=VikingRules.ClipScore(GameApi.Get(clip,"name") as string,loop,"Walk");
        if(rank>bestWalk){bestWalk=rank;npcMotion[n.id].walkClip=clip;}
       }
    }
   }
   if(npcMotion[n.id].clip==null)throw new InvalidOperationException("no accessible idle clip in the model's animation controller");
   if(GameApi.Get(npcMotion[n.id].anchor,"localPosition") is not Vector3 pos||GameApi.Get(npcMotion[n.id].anchor,"localRotation") is not Quaternion rot)
    throw new MissingMemberException("Animation anchor transform");
   // The anchor's local pose is saved so EvaluateNpcMotion can put it back after each sample.
   npcMotion[n.id].anchorPosition=pos;npcMotion[n.id].anchorRotation=rot;
   // A random starting phase inside the clip keeps NPCs that share a clip out of step.
   npcMotion[n.id].phase=(float)random.NextDouble()*npcMotion[n.id].length;
  }catch(Exception e){npcMotion[n.id].failed=true;MotionWarn(n.model,"'"+n.model+"' stays static: "+e.GetBaseException().Message);}}
 /// <summary>
 /// Finds a public static generic method by name and generic arity, closes it over generics and
 /// returns it only if each argument fits its parameter. A null argument fits only a reference-type
 /// parameter. Returns null when none fits.
 /// </summary>
 static MethodInfo MotionGeneric(Type type,string name,Type[] generics,params object[] args){
  if(type==null)return null;
  foreach(var candidate in type.GetMethods(BindingFlags.Public|BindingFlags.Static)){
   if(candidate.Name!=name||!candidate.IsGenericMethodDefinition||candidate.GetGenericArguments().Length!=generics.Length)continue;
   MethodInfo method;try{method=candidate.MakeGenericMethod(generics);}catch{continue;}
   var parameters=method.GetParameters();
   // The argument count must match exactly, so callers use this to tell overloads apart, such as
   // SetSourcePlayable with or without a port.
   if(parameters.Length!=args.Length||!parameters.Select((p,i)=>args[i]==null?!p.ParameterType.IsValueType:p.ParameterType.IsInstanceOfType(args[i])).All(x=>x))continue;
   return method;
  }
  return null;
 }
 /// <summary>
 /// The graph and playable references are cleared and ready dropped even when Destroy throws, so a
 /// broken graph is never used again.
 /// </summary>
 void DestroyMotionGraph(NpcMotion m){if(m.graph!=null){try{m.destroy?.Invoke(m.graph,null);}catch(Exception e){MotionWarn("graph-destroy",e.GetBaseException().Message);}m.graph=null;m.playable=null;}m.ready=false;}
 /// <summary>
 /// keepAnimator lets a caller rebuild the graph without removing the Animator component from the
 /// anchor.
 /// </summary>
 void StopNpcMotion(NpcMotion m,bool keepAnimator=false){
  DestroyMotionGraph(m);
  if(!keepAnimator&&m.animator!=null){GameApi.Try(m.animator,"set_enabled",false);UnityEngine.Object.Destroy(m.animator);m.animator=null;}
  m.sample=null;
 }
 /// <summary>
 /// Resets the selection timer so the nearby list is rebuilt without the removed entry on the next
 /// tick.
 /// </summary>
 void RemoveNpcMotion(string id){ReleaseVikingMaterials(id);if(npcMotion.TryGetValue(id,out var m)){nearbyMotion.Remove(m);StopNpcMotion(m);npcMotion.Remove(id);}nextMotionSelection=0;}
 void ClearNpcMotion(){
  foreach(string id in vikingMaterials.Keys.ToArray())ReleaseVikingMaterials(id);
  // movementApiChecked is reset here together with the caches, so after a clear the movement API
  // is checked again.
  vikingEquipmentCache.Clear();movementApiChecked=false;foreach(var m in npcMotion.Values)StopNpcMotion(m);
  npcMotion.Clear();nearbyMotion.Clear();motionWarnings.Clear();nextMotionSelection=nextMotion=lastMotion=0;
 }
 /// <summary>
 /// Plays the chosen clip through a PlayableGraph, which is evaluated by hand at a given time. If
 /// that cannot be built it samples the clip straight onto the anchor instead. Either way success
 /// sets ready; if both fail the entry is marked failed.
 /// </summary>
 void StartNpcMotion(NpcMotion m){
  if(m.ready||m.failed||m.clip==null||m.anchor==null)return;
  Type playableGraph=null,output=null,extensions=null;
  try{
   var animator=GameApi.T("UnityEngine.Animator");
   if(m.animator==null)m.animator=m.anchor.gameObject.AddComponent(animator);
   if(m.avatar!=null)GameApi.Call(m.animator,"set_avatar",m.avatar);
   // Root motion is turned off so the clip cannot shift the NPC away from its stored position.
   GameApi.Call(m.animator,"set_applyRootMotion",false);
   var fireEvents=GameApi.Method(animator,"set_fireEvents",false);
   if(fireEvents!=null)fireEvents.Invoke(m.animator,new object[]{false});
   else if(GameApi.Get(m.clip,"events") is not Array eventList||eventList.Length!=0)throw new InvalidOperationException("cannot suppress animation events safely");
   playableGraph=GameApi.T("UnityEngine.Playables.PlayableGraph");
   var clipPlayable=GameApi.T("UnityEngine.Animations.AnimationClipPlayable");
   output=GameApi.T("UnityEngine.Animations.AnimationPlayableOutput");
   if(playableGraph==null||clipPlayable==null||output==null)throw new MissingMemberException("Animation Playables");
   m.destroy=GameApi.Method(playableGraph,"Destroy")??throw new MissingMethodException("PlayableGraph.Destroy");
   m.evaluate=GameApi.Method(playableGraph,"Evaluate",0f)??throw new MissingMethodException("PlayableGraph.Evaluate");
   m.graph=GameApi.Call(playableGraph,"Create","QuestForge idle");
   m.playable=GameApi.Call(clipPlayable,"Create",m.graph,m.clip);
   var outputObject=GameApi.Call(output,"Create",m.graph,"NPC idle",m.animator);
   extensions=GameApi.T("UnityEngine.Playables.PlayableOutputExtensions");
   // First tries the overload that takes an output port, passing port 0, then the overload without
   // a port.
   MethodInfo attach=MotionGeneric(extensions,"SetSourcePlayable",new[]{output,clipPlayable},outputObject,m.playable,0);
   if(attach!=null)attach.Invoke(null,new object[]{outputObject,m.playable,0});
   else{attach=MotionGeneric(extensions,"SetSourcePlayable",new[]{output,clipPlayable},outputObject,m.playable);if(attach==null)throw new MissingMethodException("SetSourcePlayable");attach.Invoke(null,new object[]{outputObject,m.playable});}
   var playableExtensions=GameApi.T("UnityEngine.Playables.PlayableExtensions");
   // SetTime is resolved with a double argument because playable time is a double;
   // EvaluateNpcMotion casts the phase to match.
   m.setTime=MotionGeneric(playableExtensions,"SetTime",new[]{clipPlayable},m.playable,0.0)??throw new MissingMethodException("PlayableExtensions.SetTime");
   GameApi.Try(m.playable,"SetApplyFootIK",false);GameApi.Try(m.playable,"SetApplyPlayableIK",false);
   var update=GameApi.T("UnityEngine.Playables.DirectorUpdateMode");
   // Manual update mode stops the graph from advancing on its own, so time moves only when
   // EvaluateNpcMotion sets it and calls Evaluate.
   if(update!=null)GameApi.Call(m.graph,"SetTimeUpdateMode",Enum.Parse(update,"Manual"));
   else throw new MissingMemberException("DirectorUpdateMode.Manual");
   GameApi.Call(m.graph,"Play");
   // Evaluating with zero delta poses the NPC at its starting phase straight away.
   m.ready=true;EvaluateNpcMotion(m,0);
  }catch(Exception e){
   StopNpcMotion(m);
   try{
    // The SampleAnimation fallback is taken only for clips that report humanMotion as false and
    // have no events; otherwise it throws into the failure branch.
    if(GameApi.Get(m.clip,"humanMotion") is not bool human||human)throw new InvalidOperationException("generic clip required for safe sampling");
    if(GameApi.Get(m.clip,"events") is not Array eventList||eventList.Length!=0)throw new InvalidOperationException("cannot verify event-free clip");
    m.sample=GameApi.Method(m.clip.GetType(),"SampleAnimation",m.anchor.gameObject,0f)??throw new MissingMethodException("AnimationClip.SampleAnimation");
    m.ready=true;EvaluateNpcMotion(m,0);
   }catch(Exception fallback){StopNpcMotion(m);m.failed=true;MotionWarn("start:"+(GameApi.Get(m.clip,"name") as string),"idle unavailable: "+e.GetBaseException().Message+"; fallback: "+fallback.GetBaseException().Message);}
  }}
 /// <summary>
 /// Advances the phase by delta, wrapping at the clip length, and samples the clip at that time.
 /// Example: phase 1.9, length 2, delta .15 gives 0.05.
 /// </summary>
 void EvaluateNpcMotion(NpcMotion m,float delta){
  if(!m.ready||m.root==null||m.anchor==null)return;
  m.phase=(m.phase+delta)%m.length;
  // The root rotation is captured before sampling so turning from FaceNpc or movement survives the
  // clip.
  var r=GameApi.Get(m.root.transform,"rotation") is Quaternion current?current:Quaternion.Euler(0,m.yaw,0);
  try{
   if(m.graph!=null){
    m.setTime.Invoke(null,new object[]{m.playable,(double)m.phase});
    m.evaluate.Invoke(m.graph,new object[]{0f});
   }else m.sample.Invoke(m.clip,new object[]{m.anchor.gameObject,m.phase});
  }
  finally{m.root.transform.position=m.position;m.root.transform.rotation=r;if(m.anchor!=m.root.transform){GameApi.Call(m.anchor,"set_localPosition",m.anchorPosition);GameApi.Call(m.anchor,"set_localRotation",m.anchorRotation);}}}
 /// <summary>
 /// Runs at most every .05 s. delta is the time since the last run, clamped to 0 to .15 s, and is 0
 /// on the first run so a long gap cannot jump the clip.
 /// </summary>
 void TickNpcMotion(float now,Vector3 at){
  if(npcMotion.Count==0||now<nextMotion)return;nextMotion=now+.05f;
  float delta=lastMotion==0?0:Math.Min(.15f,Math.Max(0,now-lastMotion));lastMotion=now;
  if(now>=nextMotionSelection){
   nextMotionSelection=now+.8f;nearbyMotion.Clear();
   // Every .8 s the set is rebuilt from enabled, non-failed NPCs within 25 units, nearest first,
   // capped at 12, and left empty when animation is switched off.
   if(animateNpcs.Value)nearbyMotion.AddRange(npcMotion.Values.Where(m=>m.enabled&&!m.failed&&m.root!=null&&Vector3.Distance(at,m.position)<=25).OrderBy(m=>Vector3.Distance(at,m.position)).Take(12));
   // NPCs dropped from the set lose their graph and Animator, which frees them until they come
   // back into range.
   foreach(var m in npcMotion.Values)if(m.ready&&!nearbyMotion.Contains(m))StopNpcMotion(m);}
  foreach(var m in nearbyMotion){if(m.failed||m.root==null)continue;
   // Movement may drop ready, for example to switch clips, so the NPC is started again before it
   // is evaluated in the same tick.
   try{if(!m.ready)StartNpcMotion(m);if(m.ready){TickVikingMovement(m,now,delta,at);if(!m.ready)StartNpcMotion(m);if(m.ready)EvaluateNpcMotion(m,delta);}}
   catch(Exception e){StopNpcMotion(m);m.failed=true;MotionWarn("tick:"+(GameApi.Get(m.clip,"name") as string),"idle disabled after error: "+e.GetBaseException().Message);}}}
 /// <summary>
 /// Turns the root about the vertical axis toward the player and flags it for ResetNpcFacing. A
 /// player within 0.1 units horizontally is ignored. Example: the player straight along +x gives
 /// atan2(1,0) = 90 degrees.
 /// </summary>
 void FaceNpc(Npc n){if(n==null||!n.facePlayer||!npcMotion.TryGetValue(n.id,out var m)||m.root==null)return;var player=GameApi.Player;if(player==null)return;var d=player.transform.position-m.position;if(d.x*d.x+d.z*d.z<.01f)return;float yaw=(float)(Math.Atan2(d.x,d.z)*180/Math.PI);m.root.transform.rotation=Quaternion.Euler(0,yaw,0);m.turned=true;}
 void ResetNpcFacing(){foreach(var m in npcMotion.Values)if(m.turned){if(m.root!=null)m.root.transform.rotation=Quaternion.Euler(0,m.yaw,0);m.turned=false;}}
 /// <summary>
 /// Uses Input.GetKey first; if that gives no bool it asks ZInput.GetKey, and treats anything else
 /// as not held.
 /// </summary>
 bool KeyHeld(KeyCode key){var h=GameApi.Try(typeof(Input),"GetKey",key);if(h is bool hv)return hv;var z=GameApi.Try(GameApi.T("ZInput"),"GetKey",key,true);return z is bool zv&&zv;}
 bool ShiftHeld()=>KeyHeld(KeyCode.LeftShift)||KeyHeld(KeyCode.RightShift);
 /// <summary>
 /// Interaction is refused while the plugin is blocked, any tab is open, or a game panel reports
 /// itself visible, open or focused. Panels whose type cannot be found are skipped.
 /// </summary>
 bool CanInteractNow(){if(player==null||blocked||tab!="")return false;
  foreach(var name in new[]{"Menu","InventoryGui","StoreGui","TextInput","Minimap","Chat","Console"}){var type=GameApi.T(name);if(type==null)continue;var o=GameApi.Singleton(name);
   // The property is read from the singleton when one exists, otherwise statically from the type.
   foreach(var prop in name=="Minimap"?new[]{"IsOpen","IsLarge"}:name=="Chat"?new[]{"HasFocus"}:new[]{"IsVisible"}){var v=GameApi.Try(o??type,prop);if(v is bool bv&&bv)return false;}}
  return true;}
 bool CanAdmin()=>ReadyToPlay()&&GameApi.IsHost();
 /// <summary>
 /// Prefers the GameCamera's m_camera field, then a Camera on the same object, then Camera.main.
 /// </summary>
 Camera ViewCamera(){var raw=GameApi.Singleton("GameCamera") as Component;var fallback=GameApi.Get(typeof(Camera),"main") as Camera;
  if(raw==null)return fallback;
  return (GameApi.Get(raw,"m_camera") as Camera)??raw.GetComponent<Camera>()??fallback;
 }
 /// <summary>
 /// Head height defaults to 2.2 above the NPC. Renderer tops between .5 and 4.5 above the base
 /// count instead, and the highest plus .25 is used. Any error keeps the default.
 /// </summary>
 void RegisterNpcHead(Npc n,GameObject g){Vector3 head=n.position+new Vector3(0,2.2f,0);
  try{var tops=g.GetComponentsInChildren<Renderer>(true).Select(r=>GameApi.Get(r,"bounds")).OfType<Bounds>().Select(b=>b.center.y+b.extents.y).Where(y=>y>n.position.y+.5f&&y<n.position.y+4.5f).ToArray();
   if(tops.Length>0)head=new Vector3(n.position.x,tops.Max()+.25f,n.position.z);}catch{}npcHeads[n.id]=head;}
 /// <summary>
 /// The stored head is kept as an offset from the registered position, so the marker follows the
 /// NPC's current location.
 /// </summary>
 Vector3 Head(Npc n)=>NpcLocation(n)+(npcHeads.TryGetValue(n.id,out var head)?head-n.position:new Vector3(0,2.2f,0));
 /// <summary>
 /// Gives viewport coordinates, 0 to 1 across the screen, and returns true only when the point is
 /// in front of the camera. It tries viewport projection, then screen projection divided by the
 /// screen size. It warns once when both are unavailable.
 /// </summary>
 bool Project(Camera cam,Vector3 position,out Vector3 point){point=Vector3.zero;if(cam==null){if(!projectionWarning){projectionWarning=true;Logger.LogWarning("QuestForge: no camera for NPC markers.");}return false;}
  object viewport=GameApi.Try(cam,"WorldToViewportPoint",position);
  // Retries with the overload taking an eye argument, passing the enum value 2.
  if(viewport is not Vector3){var eye=GameApi.T("UnityEngine.Camera+MonoOrStereoscopicEye");if(eye!=null)viewport=GameApi.Try(cam,"WorldToViewportPoint",position,Enum.ToObject(eye,2));}
  if(viewport is Vector3 v){point=v;return v.z>0;}
  object raw=GameApi.Try(cam,"WorldToScreenPoint",position);
  if(raw is not Vector3){var eye=GameApi.T("UnityEngine.Camera+MonoOrStereoscopicEye");if(eye!=null)raw=GameApi.Try(cam,"WorldToScreenPoint",position,Enum.ToObject(eye,2));}
  if(raw is Vector3 screen&&GameApi.Get(typeof(Screen),"width") is int width&&GameApi.Get(typeof(Screen),"height") is int height&&width>0&&height>0){point=new Vector3(screen.x/width,screen.y/height,screen.z);return screen.z>0;}
  if(!projectionWarning){projectionWarning=true;Logger.LogWarning("QuestForge: camera viewport projection unavailable; using camera direction fallback for interaction.");}
  return false;}
 /// <summary>
 /// Cached per frame, so repeated calls in one frame such as the Use hook cost one search.
 /// </summary>
 Npc TargetNpc(){if(targetFrame==Time.frameCount)return cachedTarget;targetFrame=Time.frameCount;cachedTarget=null;if(player==null||world==null||GameApi.Player==null)return null;
  // .0324 is .18 squared: a candidate must land within .18 viewport units of the centre, after
  // scaling x by 1.5.
  var at=GameApi.Player.transform.position;var cam=ViewCamera();if(cam==null)return null;Npc best=null;float bestScore=.0324f;bool tie=false;
  foreach(var n in world.npcs){if(!visuals.ContainsKey(n.id)||Vector3.Distance(at,NpcLocation(n))>4.5f)continue;
   var d=NpcLocation(n);var centre=new Vector3(d.x,(d.y+Head(n).y)*.5f,d.z);float score;
   // Example: p at (.6,.55) gives dx .15 and dy .05, so the score is .025 and the NPC qualifies.
   if(Project(cam,centre,out Vector3 p)){float dx=(p.x-.5f)*1.5f,dy=p.y-.5f;score=dx*dx+dy*dy;}
   else{if(!projectionWarning)continue;var direction=centre-cam.transform.position;var forward=cam.transform.forward;float length=(float)Math.Sqrt(direction.x*direction.x+direction.y*direction.y+direction.z*direction.z);if(length<.01f)continue;float alignment=(direction.x*forward.x+direction.y*forward.y+direction.z*forward.z)/length;if(alignment<.97f)continue;score=1-alignment;}
   // Two qualifying NPCs within .2 units of each other, or scores within .00005, count as a tie. A
   // tie returns no target unless a clearly better candidate comes later.
   if(score<.0324f){if(best!=null&&Vector3.Distance(NpcLocation(best),NpcLocation(n))<.2f)tie=true;else if(best==null||score<bestScore-.00005f){bestScore=score;best=n;tie=false;}else if(Math.Abs(score-bestScore)<=.00005f)tie=true;}}return cachedTarget=tie?null:best;}
 /// <summary>
 /// Resets merchant, reward and story paging for the new conversation. The NPC is turned only if
 /// Toggle actually left the Talk tab open.
 /// </summary>
 void OpenTalk(Npc n){if(n==null||NearbyById(n.id)==null)return;talkId=n.id;merchantTalkShop=n.merchantEnabled;merchantShopPage=0;merchantShopFilter="";ResetRewardChoice();storyQuestId="";storyPage=0;storyShowList=false;Rules.Event(player,"Talk",n.id);SavePlayer();status="";Toggle("Talk");if(tab=="Talk")FaceNpc(n);PlayGreeting(n.greetingSound,NpcLocation(n),false);InvalidateMarkers();}
 /// <summary>
 /// Admin only; the editor works on a draft from JsonCodec.Clone, with a new quest draft whose
 /// giver and turn-in are this NPC.
 /// </summary>
 void OpenNpcEditor(Npc n){if(!CanAdmin()||n==null||NearbyById(n.id)==null)return;talkId=n.id;npcDraft=JsonCodec.Clone(n);questDraft=new Quest{giver=n.id,turnIn=n.id};npcPage="Details";npcSection="General";ResetQuestSection();npcQuestPage=0;status="";Toggle("NPC Editor");}
 /// <summary>
 /// Patches every ZInput button read that returns bool and takes the button name first. Each failed
 /// patch is logged on its own so the others still go in.
 /// </summary>
 void InstallNpcUseHook(){var input=GameApi.T("ZInput");if(input==null)return;foreach(var method in input.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance|BindingFlags.DeclaredOnly).Where(m=>m.Name=="GetButtonDown"||m.Name=="GetButton"||m.Name=="GetButtonUp")){var parameters=method.GetParameters();if(method.ReturnType!=typeof(bool)||parameters.Length==0||parameters[0].ParameterType!=typeof(string))continue;try{harmony.Patch(method,new HarmonyMethod(typeof(Plugin),"BlockNpcUse"){priority=Priority.First});}catch(Exception e){Logger.LogWarning("QuestForge Use hook: "+e.Message);}}}
 /// <summary>
 /// Harmony prefix: __0 is the button name, and returning true lets the game's method run. Only Use
 /// is affected.
 /// </summary>
 static bool BlockNpcUse(string __0,ref bool __result){var p=Instance;if(p==null||p.blocked||p.player==null||__0!="Use")return true;
  if(MenuOwnsInput)return true;
  // While the talk key is held over a targetable NPC, the press reads as false and the game's
  // method is skipped, so the game does not also act on it.
  if(p.KeyHeld(p.talkKey)&&p.CanInteractNow()&&p.TargetNpc()!=null){__result=false;return false;}return true;}
 /// <summary>
 /// Zero times force markers to refresh, and targetFrame -1 makes the next TargetNpc recompute.
 /// </summary>
 void InvalidateMarkers(){nextMarkers=0;nextMarkerPosition=0;targetFrame=-1;cachedTarget=null;}bool WantMarkers()=>showMarkers.Value&&!markerFailed&&player!=null&&world!=null&&!blocked&&visuals.Count>0;
 /// <summary>
 /// The marker is deactivated before Destroy, which hides it at once even though Unity destroys
 /// objects later in the frame.
 /// </summary>
 void RemoveMarker(string id){if(markers.TryGetValue(id,out var marker)){if(marker.root!=null){marker.root.gameObject.SetActive(false);UnityEngine.Object.Destroy(marker.root.gameObject);}markers.Remove(id);}}
 void ClearMarkers(){foreach(var id in markers.Keys.ToArray())RemoveMarker(id);nextMarkers=0;}
}
