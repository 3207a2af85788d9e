/*
 * Builds Viking-style NPCs for the plugin: the editor tabs, the appearance and gear assembled onto
 * a copied player model, and the walking logic run on each motion tick. Edits write straight into
 * the Npc fields. ApplyVikingLook reads those fields to swap the body mesh, recolour a per-NPC
 * material copy and attach equipment copies to mapped joints. Every material copied this way is
 * recorded under the NPC id so ReleaseVikingMaterials can destroy it later. TickVikingMovement
 * picks targets around the NPC's home and checks ground, water and obstacles through game methods
 * looked up by reflection and cached. The same file also drives the paged model and greeting
 * browser.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws one of three tabs chosen through vikingTab; any tab name other than Appearance or
        /// Equipment falls through to Behaviour. Each control's callback writes its value straight
        /// back into the NPC.
        /// </summary>
        private void VikingEditor(Npc d)
        {
            NavTabs(new[]{"Appearance","Equipment","Behaviour"}, vikingTab, v=>vikingTab=v);
            if (vikingTab=="Appearance")
            {
                // Gender is stored as an index: "Female" gives 1 and anything else gives 0.
                // ApplyVikingLook later clamps this index into the game's model array.
                Pick("Body", d.vikingGender==1?"Female":"Male", new[]{"Male","Female"}, v=>d.vikingGender=v=="Female"?1:0);
                VikingPick("Hair", d.vikingHair, v=>d.vikingHair=v);
                VikingPick("Beard", d.vikingBeard, v=>d.vikingBeard=v);
                Pick("Skin colour", d.vikingSkin, new[]{"Default","Light","Medium","Dark"}, v=>d.vikingSkin=v);
                Pick("Hair colour", d.vikingHairColor, new[]{"Default","Blond","Brown","Black","Red","Grey"}, v=>d.vikingHairColor=v);
                // The 75–125 bounds match the clamp in ApplyVikingLook, where 110 becomes a scale
                // factor of 1.1.
                Number("Height / scale %", d.vikingSize, v=>d.vikingSize=v, 75, 125);
            }
            else if (vikingTab=="Equipment")
            {
                VikingPick("Helmet", d.vikingHelmet, v=>d.vikingHelmet=v);
                VikingPick("Chest", d.vikingChest, v=>d.vikingChest=v);
                VikingPick("Legs", d.vikingLegs, v=>d.vikingLegs=v);
                VikingPick("Cape", d.vikingCape, v=>d.vikingCape=v);
                VikingPick("Weapon", d.vikingWeapon, v=>d.vikingWeapon=v);
                VikingPick("Shield", d.vikingShield, v=>d.vikingShield=v);
                Label("Cosmetic equipment only. Some items require unsupported visual bindings and may not render.", false, 58f);
            }
            else
            {
                Pick("Behaviour", d.vikingBehaviour, VikingRules.Behaviours, v=>d.vikingBehaviour=v);
                // The radius control appears only for behaviours that VikingRules reports as
                // moving, because other behaviours never read it.
                if (VikingRules.Moves(d.vikingBehaviour)) Number("Movement radius (m)", d.vikingRadius, v=>d.vikingRadius=v, 2, 12);
                Label("Experimental: walks only on safe ground, pauses during menus, stays near home. Pose modes use compatible game clips when available.", false, 78f);
            }
        }
        /// <summary>
        /// Returns true as soon as any one of the listed appearance, equipment, size, radius or
        /// behaviour fields differs between the two NPCs. Fields not listed here are ignored.
        /// </summary>
        private static bool VikingSettingsChanged(Npc a, Npc b)
        {
            return a.vikingGender!=b.vikingGender || a.vikingSize!=b.vikingSize || a.vikingRadius!=b.vikingRadius ||
                a.vikingHair!=b.vikingHair || a.vikingBeard!=b.vikingBeard || a.vikingSkin!=b.vikingSkin || a.vikingHairColor!=b.vikingHairColor ||
                a.vikingHelmet!=b.vikingHelmet || a.vikingChest!=b.vikingChest || a.vikingLegs!=b.vikingLegs || a.vikingCape!=b.vikingCape || a.vikingWeapon!=b.vikingWeapon || a.vikingShield!=b.vikingShield ||
                a.vikingBehaviour!=b.vikingBehaviour;
        }
        /// <summary>
        /// Prefers the live walking position when a motion entry with a spawned root exists.
        /// Otherwise it returns the saved position.
        /// </summary>
        private Vector3 NpcLocation(Npc n) { NpcMotion m; return npcMotion.TryGetValue(n.id, out m)&&m.root!=null?m.position:n.position; }
        /// <summary>
        /// Resolves the ground, obstacle and layer-mask APIs once and caches the result. Later
        /// calls only re-check the cached members, so a lookup that failed after the zone system
        /// existed is not retried.
        /// </summary>
        private bool MovementApi()
        {
            if (movementApiChecked) return groundHeightMethod!=null && linecastMethod!=null && obstacleMask!=0;
            movementApiChecked = true;
            object zones = GameApi.Singleton("ZoneSystem");
            // No zone system yet, so the checked flag is cleared so that a later call retries the
            // whole lookup.
            if (zones==null) { movementApiChecked=false; return false; }
            // First choice is the bool GetGroundHeight(Vector3, out float) overload. Ground then
            // reads the height from the by-ref slot of the argument array.
            groundHeightMethod = zones.GetType().GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)
                .FirstOrDefault(m=>m.Name=="GetGroundHeight" && m.ReturnType==typeof(bool) && m.GetParameters().Length==2 &&
                    m.GetParameters()[0].ParameterType==typeof(Vector3) && m.GetParameters()[1].ParameterType==typeof(float).MakeByRefType());
            directGround=false;
            if (groundHeightMethod==null)
            {
                // The fallback returns the height directly, and directGround records which calling
                // shape Ground must use.
                groundHeightMethod = zones.GetType().GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)
                    .FirstOrDefault(m=>m.Name=="GetGroundHeight" && m.ReturnType==typeof(float) && m.GetParameters().Length==1 && m.GetParameters()[0].ParameterType==typeof(Vector3));
                directGround = groundHeightMethod!=null;
            }
            Type physics = GameApi.T("UnityEngine.Physics");
            linecastMethod = GameApi.Method(physics, "Linecast", Vector3.zero, Vector3.zero, 0);
            raycastInstead=false;
            // If Linecast cannot be found, Raycast is used instead. raycastInstead switches
            // TickVikingMovement to passing a direction and distance rather than an end point.
            if (linecastMethod==null) { linecastMethod=GameApi.Method(physics,"Raycast",Vector3.zero,Vector3.zero,1f,0); raycastInstead=linecastMethod!=null; }
            // Builds one mask from the named layers. If the result is not an int, obstacleMask
            // keeps its earlier value, and a zero mask leaves walking disabled.
            object mask = GameApi.Try(GameApi.T("UnityEngine.LayerMask"), "GetMask", new object[]{ new string[]{ "Default","static_solid","piece","piece_nonsolid","terrain","vehicle","character","character_net" } });
            if (mask is int) obstacleMask=(int)mask;
            if (groundHeightMethod==null || linecastMethod==null || obstacleMask==0)
                MotionWarn("walk-api", "Viking walking disabled: compatible ground/obstacle checks unavailable.");
            return groundHeightMethod!=null && linecastMethod!=null && obstacleMask!=0;
        }
        /// <summary>
        /// Writes pos.y as the fallback height and returns false whenever the API is missing or the
        /// result is not a finite float. Callers must not trust y on false.
        /// </summary>
        private bool Ground(Vector3 pos, out float y)
        {
            y=pos.y; if(!MovementApi()) return false;
            object zones=GameApi.Singleton("ZoneSystem"); if(zones==null) return false;
            if(directGround)
            {
                object value=groundHeightMethod.Invoke(zones,new object[]{pos});
                if(!(value is float)) return false;
                float h=(float)value; if(float.IsNaN(h)||float.IsInfinity(h)) return false;
                y=h; return true;
            }
            // For the out-parameter overload, reflection writes the found height back into
            // args[1]. That is why the array is kept and read after Invoke.
            object[] args=new object[]{pos,0f}; object found=groundHeightMethod.Invoke(zones,args);
            if(!(found is bool) || !(bool)found || !(args[1] is float)) return false;
            float height=(float)args[1];
            if(float.IsNaN(height)||float.IsInfinity(height)) return false;
            y=height; return true;
        }
        /// <summary>
        /// Does nothing for a null clip or the one already playing, so calling this every tick does
        /// not restart the animation. A real change stops the current motion and resets the phase.
        /// </summary>
        private void SetMotionClip(NpcMotion m, object clip)
        {
            if(clip==null || ReferenceEquals(clip,m.clip)) return;
            StopNpcMotion(m,true); m.clip=clip;
            // Clip length falls back to 1 s when it cannot be read as a float, and is never below
            // 0.05 s.
            object value=GameApi.Get(clip,"length"); m.length=Math.Max(0.05f,value is float?(float)value:1f); m.phase=0f;
        }
        /// <summary>
        /// Advances one walking NPC by one tick. Every failed check clears the target, sets a pause
        /// and switches to the idle clip.
        /// </summary>
        private void TickVikingMovement(NpcMotion m,float now,float delta,Vector3 playerPos)
        {
            if(!m.viking || !VikingRules.Moves(m.behaviour) || m.walkClip==null || m.idleClip==null) return;
            // Walks only in offline co-op while no menu tab is open, the NPC is not turned, time
            // has advanced and the ground and obstacle checks exist; otherwise it stands idle.
            if(!coopOffline || tab!="" || m.turned || delta<=0 || !MovementApi())
            { SetMotionClip(m,m.idleClip); return; }
            Vector3 current=m.position; float radius=m.radius;
            // Follow places the target on the line from home toward the player, 2.5 m short of the
            // player and capped at the radius. With radius 6 and the player 10 m away, the target
            // is 6 m out; with the player 3 m away, it is 0.5 m out. This target is recomputed
            // every tick, so Follow never waits on waitUntil.
            if(m.behaviour=="Follow player")
            { Vector3 away=playerPos-m.home; float distance=(float)Math.Sqrt(away.x*away.x+away.z*away.z); float outward=Math.Min(radius,Math.Max(0,distance-2.5f)); m.target=distance>.01f?m.home+new Vector3(away.x/distance*outward,0,away.z/distance*outward):m.home; m.hasTarget=true; }
            else if(!m.hasTarget)
            {
                // After reaching a target or being blocked, the NPC idles until waitUntil passes.
                if(now<m.waitUntil) { SetMotionClip(m,m.idleClip); return; }
                // Patrol and Guard alternate between home and a point one radius away along the
                // NPC's yaw, with sin on x and cos on z, so yaw 0 points toward +z.
                if(m.behaviour=="Patrol" || m.behaviour=="Guard") { m.patrolSide=!m.patrolSide; double heading=m.yaw*Math.PI/180.0; m.target=m.patrolSide?m.home+new Vector3((float)Math.Sin(heading)*radius,0,(float)Math.Cos(heading)*radius):m.home; }
                else { double angle=random.NextDouble()*Math.PI*2; float distance=radius*(0.4f+0.6f*(float)random.NextDouble()); m.target=m.home+new Vector3((float)Math.Sin(angle)*distance,0,(float)Math.Cos(angle)*distance); }
                m.hasTarget=true;
            }
            Vector3 toward=m.target-current; float remaining=(float)Math.Sqrt(toward.x*toward.x+toward.z*toward.z);
            // Arrival means within 0.35 m horizontally. The NPC then idles for a random 2–5 s
            // before choosing again.
            if(remaining<.35f) { m.hasTarget=false; m.waitUntil=now+2+(float)random.NextDouble()*3; SetMotionClip(m,m.idleClip); return; }
            // Walking speed is 1.35 m/s, and the step is capped at the remaining distance so it
            // never overshoots. At delta 0.02 the step is 0.027 m.
            float step=Math.Min(remaining,delta*1.35f);
            Vector3 next=current+new Vector3(toward.x/remaining*step,0,toward.z/remaining*step);
            // Rejects steps where the ground cannot be read or rises or drops more than 0.35 m. It
            // then waits 4 s before trying a new target.
            float ground; if(!Ground(next,out ground) || Math.Abs(ground-current.y)>.35f) { m.hasTarget=false; m.waitUntil=now+4; SetMotionClip(m,m.idleClip); return; }
            next.y=ground; object zones=GameApi.Singleton("ZoneSystem"); object water=GameApi.Get(zones,"m_waterLevel");
            // Stops when the next ground lies below the water level or less than 0.15 m above it.
            // If the water level cannot be read as a float, this check is skipped.
            if(water is float && ground<(float)water+.15f) { m.hasTarget=false; m.waitUntil=now+4; SetMotionClip(m,m.idleClip); return; }
            // Casts at two heights, 0.35 m and 1 m, so that both low obstacles and waist-high ones
            // block the step.
            foreach(float lift in new[]{.35f,1f})
            {
                Vector3 start=current+new Vector3(0,lift,0), end=next+new Vector3(0,lift,0);
                // The raycast form uses the normalised horizontal direction and looks 0.25 m past
                // the step. The linecast form runs between the two lifted points.
                object[] args=raycastInstead
                    ? new object[]{ start,new Vector3(toward.x/remaining,0,toward.z/remaining),step+.25f,obstacleMask }
                    : new object[]{ start,end,obstacleMask };
                object blocked=linecastMethod.Invoke(null,args);
                if(blocked is bool && (bool)blocked) { m.hasTarget=false; m.waitUntil=now+4; SetMotionClip(m,m.idleClip); return; }
            }
            // Moves the root only once the motion has started without failing. Otherwise the tick
            // ends with the position unchanged.
            SetMotionClip(m,m.walkClip); if(!m.ready) StartNpcMotion(m); if(!m.ready || m.failed) return;
            // The facing uses atan2(x, z), the same convention as the patrol heading, so yaw 0
            // faces +z.
            m.position=next; m.root.transform.position=next; m.root.transform.rotation=Quaternion.Euler(0,(float)(Math.Atan2(toward.x,toward.z)*180.0/Math.PI),0);
        }
        /// <summary>
        /// Destroys every material that PrivateMaterial recorded for this NPC id, then drops the
        /// list. Does nothing if none were recorded.
        /// </summary>
        private void ReleaseVikingMaterials(string id)
        {
            List<Material> owned;
            if(!vikingMaterials.TryGetValue(id,out owned)) return;
            foreach(Material material in owned) if(material!=null) UnityEngine.Object.Destroy(material);
            vikingMaterials.Remove(id);
        }
        /// <summary>
        /// Copies the source material so that recolouring affects only this NPC and not the game's
        /// shared asset. The copy is recorded under the id for release.
        /// </summary>
        private Material PrivateMaterial(string id,Material source)
        {
            Material material=new Material(source); List<Material> owned;
            if(!vikingMaterials.TryGetValue(id,out owned)) vikingMaterials[id]=owned=new List<Material>(); owned.Add(material); return material;
        }
        /// <summary>
        /// Sets the colour only when the material reports the property, so shaders without it are
        /// left untouched.
        /// </summary>
        private void SetMaterialColour(Material m,string property,Color c)
        { if(m!=null) { object has=GameApi.Try(m,"HasProperty",property); if(has is bool && (bool)has) GameApi.Try(m,"SetColor",property,c); } }
        /// <summary>
        /// Names without a case, including "Grey" and "Default", get the mid-grey fallback.
        /// </summary>
        private Color VikingColour(string name)
        {
            switch(name) { case "Light": return new Color(0.93f,0.74f,0.6f); case "Medium": return new Color(0.65f,0.43f,0.27f); case "Dark": return new Color(0.35f,0.22f,0.13f); case "Blond": return new Color(0.83f,0.65f,0.34f); case "Brown": return new Color(0.34f,0.19f,0.09f); case "Black": return new Color(0.08f,0.07f,0.06f); case "Red": return new Color(0.65f,0.23f,0.09f); default: return new Color(0.55f,0.55f,0.55f); }
        }
        /// <summary>
        /// Follows ItemDrop → m_itemData → m_shared → m_armorMaterial on the item prefab. It copies
        /// the main, bump and metallic textures into the body's prefixed slots; with "_Chest" these
        /// are _ChestTex, _ChestBumpMap and _ChestMetal.
        /// </summary>
        private void ArmorTexture(Material body,string item,string prefix)
        {
            if(string.IsNullOrEmpty(item)) return; GameObject prefab=GameApi.EquipmentPrefab(item); if(prefab==null) return;
            object armorMaterial=GameApi.Get(GameApi.Get(GameApi.Get(prefab.GetComponent(GameApi.T("ItemDrop")),"m_itemData"),"m_shared"),"m_armorMaterial");
            Material source=armorMaterial as Material; if(source==null) return;
            // A slot is set only when the item has that texture and the body shader has the
            // matching property.
            foreach(Tuple<string,string> pair in new[]{ Tuple.Create("_MainTex",prefix+"Tex"), Tuple.Create("_BumpMap",prefix+"BumpMap"), Tuple.Create("_MetallicGlossMap",prefix+"Metal") })
            { object texture=GameApi.Try(source,"GetTexture",pair.Item1); object supported=GameApi.Try(body,"HasProperty",pair.Item2); if(texture!=null && supported is bool && (bool)supported) GameApi.Try(body,"SetTexture",pair.Item2,texture); }
        }
        /// <summary>
        /// Tries the named VisEquipment fields in order and returns the copied transform of the
        /// first one present in the map. Returns null when none match.
        /// </summary>
        private Transform VikingJoint(Component vis, Dictionary<Transform,Transform> map, params string[] names)
        {
            foreach(string name in names)
            {
                Transform source=GameApi.Get(vis,name) as Transform; Transform copied;
                if((object)source!=null && map.TryGetValue(source,out copied)) return copied;
            }
            return null;
        }
        /// <summary>
        /// The map pairs each prefab transform with its copy under root. Any missing piece throws,
        /// and the catch warns once per NPC key. Steps already done, such as the mesh or scale,
        /// stay applied.
        /// </summary>
        private void ApplyVikingLook(Npc n, GameObject prefab, GameObject root, Dictionary<Transform,Transform> map)
        {
            try
            {
                Type visType=GameApi.T("VisEquipment"); if(visType==null) throw new MissingMemberException("VisEquipment");
                Component source=prefab.GetComponentsInChildren<Component>(true).FirstOrDefault(c=>c!=null && visType.IsInstanceOfType(c));
                if(source==null) throw new MissingMemberException("Player VisEquipment");
                Renderer body=GameApi.Get(source,"m_bodyModel") as Renderer; Transform copiedBody;
                if((object)body==null || !map.TryGetValue(body.transform,out copiedBody)) throw new MissingMemberException("Player body renderer");
                Component renderer=copiedBody.gameObject.GetComponent(GameApi.T("UnityEngine.SkinnedMeshRenderer")); if(renderer==null) throw new MissingMemberException("Copied player body");
                Array models=GameApi.Get(source,"m_models") as Array; if(models==null || models.Length==0) throw new MissingMemberException("Player model assets");
                // Clamps the gender index into the model array, so gender 1 with a single model
                // uses index 0.
                object selected=models.GetValue(Math.Min(Math.Max(0,n.vikingGender),models.Length-1));
                object mesh=GameApi.Get(selected,"m_mesh"); Material skin=GameApi.Get(selected,"m_baseMaterial") as Material;
                if(mesh!=null) GameApi.Call(renderer,"set_sharedMesh",mesh);
                if(skin!=null)
                {
                    // The base material is copied per NPC before tinting, and the chest and legs
                    // textures are painted onto that copy.
                    Material unique=PrivateMaterial(n.id,skin);
                    if(n.vikingSkin!="Default") SetMaterialColour(unique,"_SkinColor",VikingColour(n.vikingSkin));
                    if(n.vikingHairColor!="Default") SetMaterialColour(unique,"_HairColor",VikingColour(n.vikingHairColor));
                    ArmorTexture(unique,n.vikingChest,"_Chest"); ArmorTexture(unique,n.vikingLegs,"_Legs");
                    GameApi.Call(renderer,"set_sharedMaterials",new object[]{new Material[]{unique}});
                }
                // Scales relative to the root's current scale, with the size clamped to 0.75–1.25.
                // Size 200 therefore gives 1.25 and size 50 gives 0.75.
                Vector3 baseScale=GameApi.Get(root.transform,"localScale") is Vector3?(Vector3)GameApi.Get(root.transform,"localScale"):new Vector3(1,1,1);
                float scale=Math.Max(0.75f,Math.Min(1.25f,n.vikingSize/100f));
                GameApi.Call(root.transform,"set_localScale",new Vector3(baseScale.x*scale,baseScale.y*scale,baseScale.z*scale));
                // When the VisEquipment fields do not map, the code searches the copied hierarchy
                // for the game's attach node by name.
                Transform helmetJoint=VikingJoint(source,map,"m_helmet","m_head")??map.Values.FirstOrDefault(t=>t.name=="Helmet_attach");
                Transform rightHand=VikingJoint(source,map,"m_rightHand")??map.Values.FirstOrDefault(t=>t.name=="RightHand_Attach");
                Transform leftHand=VikingJoint(source,map,"m_leftHand")??map.Values.FirstOrDefault(t=>t.name=="LeftHand_Attach");
                // The back joint has no name fallback, so the cape goes onto the body when it is
                // missing.
                Transform backJoint=VikingJoint(source,map,"m_back","m_leftBack");
                // Hair and beard are attached with tinting only when no helmet is chosen. A helmet
                // replaces both.
                if(string.IsNullOrEmpty(n.vikingHelmet)) { AttachVikingItem(n,n.vikingHair,helmetJoint,map,true,false); AttachVikingItem(n,n.vikingBeard,helmetJoint,map,true,false); }
                else AttachVikingItem(n,n.vikingHelmet,helmetJoint,map,false,false);
                AttachVikingItem(n,n.vikingWeapon,rightHand,map,false,false);
                AttachVikingItem(n,n.vikingShield,leftHand,map,false,false);
                // Chest, legs and cape are attached as armour, meaning they are skinned to the
                // copied body bones.
                AttachVikingItem(n,n.vikingChest,copiedBody,map,false,true);
                AttachVikingItem(n,n.vikingLegs,copiedBody,map,false,true);
                AttachVikingItem(n,n.vikingCape,backJoint??copiedBody,map,false,true);
            }
            catch(Exception ex) { MotionWarn("viking-look:"+n.id,"Viking appearance partly unavailable: "+ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Copies the item's attach subtree under the joint and rebinds its bones to the player
        /// copy. Items without an attach node are skipped silently; on any error the partial copy
        /// is destroyed and a warning is logged.
        /// </summary>
        private void AttachVikingItem(Npc n,string name,Transform joint,Dictionary<Transform,Transform> playerMap,bool tint,bool armor)
        {
            if(string.IsNullOrEmpty(name) || joint==null) return; GameObject copy=null;
            try
            {
                GameObject prefab=GameApi.EquipmentPrefab(name); if(prefab==null) throw new InvalidOperationException("missing item prefab");
                Transform[] templates=prefab.GetComponentsInChildren<Transform>(true);
                // The exact names "attach" or "attach_skin" win over any other node starting with
                // "attach_".
                Transform attach=templates.FirstOrDefault(t=>t.name=="attach" || t.name=="attach_skin") ?? templates.FirstOrDefault(t=>t.name.StartsWith("attach_",StringComparison.Ordinal));
                if(attach==null) return;
                // Armour prefers the attach_skin node. Without it, the item is skipped unless some
                // renderer under the chosen node has a bones array.
                if(armor)
                {
                    Transform body=templates.FirstOrDefault(t=>t.name=="attach_skin");
                    if(body!=null) attach=body;
                    else if(!attach.GetComponentsInChildren<Renderer>(true).Any(r=>GameApi.Get(r,"bones") is Transform[])) return;
                }
                // The copy takes the joint's layer and sits at the joint's origin, since a new
                // object has an identity local transform.
                copy=new GameObject("Viking gear "+name); copy.layer=joint.gameObject.layer; copy.transform.SetParent(joint,false);
                // The map starts by pairing attach with the copy root, and MapNode is given each
                // descendant along with those two roots.
                var map=new Dictionary<Transform,Transform>{{attach,copy.transform}};
                foreach(Transform t in attach.GetComponentsInChildren<Transform>(true)) MapNode(t,attach,copy.transform,map);
                // Only names that occur once in the player copy are kept, so duplicated names
                // never rebind a bone.
                Dictionary<string,Transform> byName=playerMap.Values.GroupBy(t=>t.name).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.First());
                foreach(Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                {
                    Transform[] bones=GameApi.Get(renderer,"bones") as Transform[];
                    // Each item bone whose name matches a unique player bone is redirected to that
                    // bone, so the gear deforms with the copied body.
                    if(bones!=null) foreach(Transform bone in bones) { Transform replacement; if(bone!=null && byName.TryGetValue(bone.name,out replacement)) map[bone]=replacement; }
                }
                CopyVisualRenderers(attach.gameObject,map); copy.SetActive(true);
                // Hair and beard tinting copies every material per NPC, then sets both _HairColor
                // and _Color where the shader supports them.
                if(tint && n.vikingHairColor!="Default")
                    foreach(Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                    {
                        Material[] originals=GameApi.Get(r,"sharedMaterials") as Material[];
                        if(originals!=null)
                        {
                            var unique=originals.Select(m=>m==null?null:PrivateMaterial(n.id,m)).ToArray();
                            foreach(Material m in unique) { SetMaterialColour(m,"_HairColor",VikingColour(n.vikingHairColor)); SetMaterialColour(m,"_Color",VikingColour(n.vikingHairColor)); }
                            GameApi.Call(r,"set_sharedMaterials",new object[]{unique});
                        }
                    }
            }
            catch(Exception ex)
            { if(copy!=null) { copy.SetActive(false); UnityEngine.Object.Destroy(copy); } MotionWarn("viking-gear:"+name,"Viking item skipped: "+name+": "+ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Restores the browser to no kind, the All category and no selection.
        /// </summary>
        void ResetAssetBrowser(){ browserKind=""; browserCategory="All"; browserSelected=""; }
        /// <summary>
        /// Back drops the choice list as well as the browser state, which closes the chooser.
        /// </summary>
        void BrowserBackTab(){ NavTabs(new[]{"Back"}, "", v=>{ choices=null; ResetAssetBrowser(); }); }
        /// <summary>
        /// The greeting browser adds the custom-greeting category to the usual ones. Changing the
        /// category or pressing Filter returns to page 0.
        /// </summary>
        void BuildAssetBrowser()
        {
            bool greetings=browserKind=="greeting";
            NavTabs(greetings?BrowseRules.Categories.Concat(new[]{CustomGreetingRules.Category}).ToArray():BrowseRules.Categories, browserCategory, v=>{ browserCategory=v; choicePage=0; });
            Label(choiceTitle,true,34);
            Field("Search (then click Filter)", search, v=>search=v);
            Btn("Filter", ()=>{ choicePage=0; MarkUiDirty(true); });
            // Greetings keep only greeting-like game sounds; custom greetings always count as one.
            string[] shown=choices.Where(x=>greetings?CustomGreetingRules.Matches(x,browserCategory,search,true):BrowseRules.Matches(x,browserCategory,search,false)).ToArray();
            // Clamps the page to the last one of 12 items. With 25 matches the page range is 0–2;
            // with none it is 0.
            choicePage=Mathf.Clamp(choicePage,0,Math.Max(0,(shown.Length-1)/12));
            // entry is copied per iteration so each button's callback keeps its own item. Greeting
            // rows omit the category suffix.
            foreach(string item in shown.Skip(choicePage*12).Take(12)) { string entry=item; MakeButton(Row("Button",38), CustomGreetingRules.Display(entry)+(greetings?"":" ("+BrowseRules.Category(entry)+")"), ()=>browserSelected=entry, true, entry==browserSelected); }
            if(shown.Length==0) Label("Nothing matches.",false,34);
            Pages(shown.Length,12,choicePage,p=>choicePage=p);
            // Without a selection, no preview or Choose button is drawn.
            if(browserSelected=="") return;
            SectionLine(); string chosen=browserSelected;
            // Greetings get a preview played at the player's position, while models get the icon
            // row instead.
            if(greetings) { Label("Selected: "+CustomGreetingRules.Display(chosen),false,34); Btn("Preview",()=>PlayGreeting(chosen,GameApi.Player.transform.position,true)); }
            else ModelPreview(chosen);
            // Like the plain chooser, the callback is read and the chooser closed before it runs.
            Btn("Choose: "+CustomGreetingRules.Display(chosen), ()=>{ Action<string> cb=onChoice; choices=null; ResetAssetBrowser(); cb(chosen); });
        }
        /// <summary>
        /// The first trophy of the model that has an item icon, cached per model (null too);
        /// without one a "?" stands in.
        /// </summary>
        void ModelPreview(string model)
        {
            // A failed lookup is cached as null, so the trophy search runs once per model.
            Sprite icon; if(!modelIcons.TryGetValue(model,out icon)) modelIcons[model]=icon=BrowseRules.TrophyCandidates(model).Select(ItemIcon).FirstOrDefault(x=>x!=null);
            RectTransform row=Row("Model preview",64), image=Node("Icon",row), text=Node("Text",row);
            Bounds(image,Vector2.zero,new Vector2(0,1),Vector2.zero,new Vector2(64,0)); Bounds(text,Vector2.zero,Vector2.one,new Vector2(72,0),Vector2.zero);
            if(icon!=null) { Image i=ImageAt(image,Color.white); GameApi.Try(i,"set_sprite",icon); GameApi.Try(i,"set_preserveAspect",true); } else TextAt(image,"?",20,gold,TextAnchor.MiddleCenter);
            TextAt(text,model+" ("+BrowseRules.Category(model)+")",20,pale);
        }
        /// <summary>
        /// The browser kind is set after Choose opens the list, and BuildAssetBrowser reads it to
        /// choose model or greeting filtering.
        /// </summary>
        void ModelFields(Npc n)
        {
            Label("Model",true,34); ModelPreview(n.model);
            Btn("Browse models...", ()=>{ Choose("Choose model",GameApi.Catalog("model"),v=>n.model=v); browserKind="model"; });
        }
        void GreetingFields(Npc n)
        {
            Label("Greeting: "+(string.IsNullOrEmpty(n.greetingSound)?"None":CustomGreetingRules.Display(n.greetingSound)),true,34);
            // The list offers the game's sound prefabs followed by the custom greeting names.
            Btn("Browse greetings...", ()=>{ Choose("Choose greeting",GreetingCatalog().Concat(CustomGreetingRules.Names),v=>n.greetingSound=v); browserKind="greeting"; });
            if(string.IsNullOrEmpty(n.greetingSound)) return;
            Btn("Preview greeting", ()=>PlayGreeting(n.greetingSound,GameApi.Player.transform.position,true));
            // Clearing stores an empty string, which hides the preview and clear buttons on the
            // next draw.
            Btn("Clear greeting", ()=>n.greetingSound="");
        }
        /// <summary>
        /// The game's sfx_ sound prefabs from the scene's prefab collections, read once per session.
        /// </summary>
        List<string> GreetingCatalog()=>greetingCatalog??=GameApi.ScenePrefabs().Select(g=>g.name).Where(n=>n.StartsWith("sfx_",StringComparison.OrdinalIgnoreCase)).Distinct().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToList();
    }
}
