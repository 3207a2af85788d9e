/*
 * Reaches game types and members by name through reflection and builds gameplay helpers on that
 * lookup. T, Get and Method resolve a type, a field or property, or an overload once and keep the
 * result in static dictionaries, misses included. Call, Try and Singleton sit on those caches and
 * feed the helpers for host state, prefab catalogs, item grant and removal, skills and routed RPC.
 * ResetCatalog clears the catalog cache and the cached type misses so lookups can be retried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuestForge;

internal static class GameApi {
  /// <summary>
  /// DeclaredOnly limits each lookup to one class, so callers walk BaseType themselves; this also
  /// finds private members declared on base classes.
  /// </summary>
  private const BindingFlags Flags = BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static;
  /// <summary>
  /// A null result is cached too, so a type that failed to resolve stays null until ResetCatalog
  /// removes that entry.
  /// </summary>
  public static Type T(string name){
    Type cached; if(types.TryGetValue(name,out cached)) return cached;
    Type t = AccessTools.TypeByName(name); types[name] = t; return t;
  }
  /// <summary>
  /// A Type argument means a static member read with a null target. At each class level a field
  /// wins over a property, and the nearest class wins. A missing member and a member holding null
  /// both return null.
  /// </summary>
  public static object Get(object obj,string name){
    if(obj == null) return null;
    Type t = obj as Type ?? obj.GetType(); object target = obj is Type ? null : obj;
    var key = (t,name); MemberInfo found;
    if(!members.TryGetValue(key,out found)){
      for(Type c=t;c!=null;c=c.BaseType){
        found = (MemberInfo)c.GetField(name,Flags)??c.GetProperty(name,Flags); if(found!=null)break;}
      members[key]=found;}
    if(found is FieldInfo f) return f.GetValue(target);
    if(found is PropertyInfo p) return p.GetValue(target,null);
    return null;
  }
  /// <summary>
  /// The cache key holds the runtime types of up to four arguments plus the count; calls with more
  /// than four arguments are resolved every time. A null argument contributes a null type to the
  /// key.
  /// </summary>
  public static MethodInfo Method(Type t,string name,params object[] args){
    if(t==null) return null;
    if(args.Length>4) return Resolve(t,name,args);
    var key=(t,name,args.Length>0?args[0]?.GetType():null,args.Length>1?args[1]?.GetType():null,args.Length>2?args[2]?.GetType():null,args.Length>3?args[3]?.GetType():null,args.Length);
    if(!methods.TryGetValue(key,out MethodInfo m)){m=Resolve(t,name,args);methods[key]=m;}return m;
  }
  private static MethodInfo Resolve(Type t,string name,object[] args){
    // Picks the first method in reflection order whose parameter count matches and whose arguments
    // fit: a null argument fails on value-type parameters, and any other argument must be an
    // instance of the parameter type. The first fitting overload is returned, not the most
    // specific one.
    for(;t!=null;t=t.BaseType) foreach(var m in t.GetMethods(Flags)) {if(m.Name!=name||m.ContainsGenericParameters)continue;var p=m.GetParameters();if(p.Length!=args.Length)continue;bool ok=true;for(int i=0;i<p.Length;i++) if(args[i]==null?p[i].ParameterType.IsValueType:!p[i].ParameterType.IsInstanceOfType(args[i])){ok=false;break;} if(ok) return m;}
    return null;
  }
  /// <summary>
  /// Call throws when the target is null or no overload fits; Try returns null for those cases, for
  /// any exception, and for void methods alike.
  /// </summary>
  public static object Call(object obj,string name,params object[] args){ if(obj==null) throw new InvalidOperationException(name+": null target"); Type t=obj as Type??obj.GetType(); var m=Method(t,name,args)??throw new MissingMethodException(name); return m.Invoke(obj is Type ? null : obj,args); }
  public static object Try(object obj,string name,params object[] args){ try{ if(obj==null) return null; Type t=obj as Type??obj.GetType(); var m=Method(t,name,args); return m==null?null:m.Invoke(obj is Type ? null : obj,args); }catch{return null;} }

  /// <summary>
  /// Reads the static field "instance" first and falls back to "m_instance".
  /// </summary>
  public static object Singleton(string type){ return Get(T(type),"instance") ?? Get(T(type),"m_instance"); }
  public static Component Player => Get(T("Player"),"m_localPlayer") as Component;
  /// <summary>
  /// True only when IsServer returns true and IsDedicated returns false; an unreadable result
  /// counts as false.
  /// </summary>
  public static bool IsHost(){ object z=Singleton("ZNet"); return z!=null && Try(z,"IsServer") is bool s && s && Try(z,"IsDedicated") is bool d && !d; }
  /// <summary>
  /// Also requires m_openServer to be false and an empty peer collection, read from GetPeers or
  /// else the m_peers field. Any value that cannot be read as the expected type yields false.
  /// </summary>
  public static bool LocalOnly(){ object z=Singleton("ZNet"); if(z==null||!(Try(z,"IsServer") is bool server&&server))return false; if(!(Try(z,"IsDedicated") is bool d)||d)return false; object open=Get(z,"m_openServer")??Get(T("ZNet"),"m_openServer"); if(!(open is bool openServer)||openServer)return false; var peers=(Try(z,"GetPeers")??Get(z,"m_peers")) as ICollection; return peers!=null&&peers.Count==0; }
  /// <summary>
  /// Prefers GetWorldUID and falls back to the world object's m_uid. A null ZNet singleton flows
  /// through Try and Get as null, so the result is then null.
  /// </summary>
  public static string WorldId(){ object z=Singleton("ZNet"); object w=Try(z,"GetWorld")??Get(z,"m_world")??Get(T("ZNet"),"m_world"); object id=Try(z,"GetWorldUID")??Get(w,"m_uid"); return id==null?null:id.ToString(); }
  public static string PlayerId(){ return Try(Player,"GetPlayerID")?.ToString(); }
  /// <summary>
  /// "Viking (Player)" is an alias for the "Player" scene prefab, or else the game's player prefab,
  /// and is accepted only if it carries a Player component.
  /// </summary>
  public static GameObject Prefab(string name){ object scene=Singleton("ZNetScene"); if(name=="Viking (Player)"){ var viking=Try(scene,"GetPrefab","Player") as GameObject ?? Get(Singleton("Game"),"m_playerPrefab") as GameObject; return viking != null && Has(viking,"Player") ? viking : null; } return Try(scene,"GetPrefab",name) as GameObject; }
  public static GameObject EquipmentPrefab(string name){ return Prefab(name) ?? Try(Singleton("ObjectDB"),"GetItemPrefab",name) as GameObject; }
  /// <summary>
  /// Unity names instances "&lt;name&gt;(Clone)", so "Boar(Clone)" becomes "Boar".
  /// </summary>
  public static string PrefabName(GameObject o){ return o.name.Replace("(Clone)","").Trim(); }
  public static bool Has(GameObject g,string t){ return g!=null && T(t)!=null && g.GetComponent(T(t))!=null; }
  public static void ResetCatalog(){ catalogs.Clear(); foreach(var key in types.Where(x=>x.Value==null).Select(x=>x.Key).ToArray()) types.Remove(key); }

  /// <summary>
  /// "item" selects ItemDrop prefabs, "enemy" selects non-player Characters, and any other kind
  /// selects Traders or non-player Humanoids; "model" also adds the fixed names that resolve
  /// through Prefab. Only m_prefabs is scanned. The list is cached even when empty, for example
  /// before the scene exists, until ResetCatalog runs.
  /// </summary>
  public static List<string> Catalog(string kind){ if(catalogs.TryGetValue(kind,out var cached))return cached; var scene=Singleton("ZNetScene"); var set=new HashSet<string>(); if(Get(scene,"m_prefabs") is IEnumerable all) foreach(var value in all) if(value is GameObject g){ if(kind == "item" ? Has(g,"ItemDrop") : kind == "enemy" ? Has(g,"Character") && !Has(g,"Player") : Has(g,"Trader") || (Has(g,"Humanoid") && !Has(g,"Player"))) set.Add(g.name); } if(kind=="model"){ foreach(var essential in new[]{"Haldor","Hildir","BogWitch","Dverger","Viking (Player)"}) if(Prefab(essential)!=null)set.Add(essential); } return catalogs[kind]=set.OrderBy(x=>x).ToList(); }
  /// <summary>
  /// Uncached; it scans all three scene collections, drops ordinal duplicates, and sorts
  /// case-insensitively.
  /// </summary>
  public static string[] EnemyXpCatalog(){ return ScenePrefabs().Where(g=>Has(g,"Character") && !Has(g,"Player")).Select(g=>g.name).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray(); }
  /// <summary>
  /// Dictionary collections yield their values. The g != null test uses Unity's overloaded
  /// equality, which skips destroyed objects.
  /// </summary>
  public static IEnumerable<GameObject> ScenePrefabs(){ object scene=Singleton("ZNetScene"); foreach(var name in new[]{"m_prefabs","m_nonNetViewPrefabs","m_namedPrefabs"}){ object value=Get(scene,name); IEnumerable all=value is IDictionary dictionary ? dictionary.Values : value as IEnumerable; if(all!=null) foreach(var child in all) if(child is GameObject g && g != null) yield return g; } }

  /// <summary>
  /// Throws through Call when there is no local player.
  /// </summary>
  public static object Inventory=>Call(Player,"GetInventory");
  /// <summary>
  /// Looks in ObjectDB first and falls back to the scene prefab; the result must carry ItemDrop.
  /// </summary>
  private static GameObject RegisteredItemPrefab(string prefab){ var registered=Try(Singleton("ObjectDB"),"GetItemPrefab",prefab) as GameObject; if(!Has(registered,"ItemDrop")) registered=Prefab(prefab); if(!Has(registered,"ItemDrop")) throw new InvalidOperationException("Unknown item: "+prefab); return registered; }
  public static object Item(string prefab)=>Get(RegisteredItemPrefab(prefab).GetComponent(T("ItemDrop")),"m_itemData") ?? throw new InvalidOperationException("Missing item data: "+prefab);
  /// <summary>
  /// The shared m_name is the key that CountItems and RemoveItem expect.
  /// </summary>
  public static string ItemName(string prefab)=>Get(Get(Item(prefab),"m_shared"),"m_name") as string ?? throw new InvalidOperationException("Unknown item name");
  /// <summary>
  /// Tries four CountItems signatures in order and uses the first non-null result; it throws if
  /// none returns an int.
  /// </summary>
  public static int Count(string prefab){ var inv=Inventory; string name=ItemName(prefab); var count=Try(inv,"CountItems",name,-1,false) ?? Try(inv,"CountItems",name,-1) ?? Try(inv,"CountItems",name) ?? Try(inv,"CountItems",name,-1,true); return count is int i?i:throw new MissingMethodException("Inventory.CountItems"); }
  /// <summary>
  /// Works on a clone so the prefab's template data is not changed. When the item uses durability,
  /// it is set to the maximum, read without arguments or else with the clone's quality; a NaN,
  /// infinite or non-positive maximum throws.
  /// </summary>
  private static object GrantItem(object data,GameObject prefab,int stack){ var clone=Call(data,"Clone"); object level=Get(Singleton("Game"),"m_worldLevel") ?? Get(T("Game"),"m_worldLevel"); ItemGrantData.Initialize(data,clone,prefab,stack,level); if(Get(Get(clone,"m_shared"),"m_useDurability") is bool usesDurability && usesDurability){ var max=Try(clone,"GetMaxDurability") ?? Try(clone,"GetMaxDurability",Get(clone,"m_quality")); if(!(max is float m)||float.IsNaN(m)||float.IsInfinity(m)||m<=0)throw new InvalidOperationException("Invalid durability for "+prefab.name); ItemGrantData.SetDurability(clone,m); } return clone; }
  /// <summary>
  /// The per-stack size is m_maxStackSize with a floor of 1. For example, amount 120 with a maximum
  /// of 50 adds stacks of 50, 50 and 20. The first stack reuses the template built for the
  /// CanAddItem check. The method succeeds only if the counted total rose by exactly the amount.
  /// </summary>
  public static bool Give(string prefab,int amount){ if(amount<=0) return false; var inv=Inventory; var registered=RegisteredItemPrefab(prefab); var data=Get(registered.GetComponent(T("ItemDrop")),"m_itemData"); if(data==null) return false; int max=Get(Get(data,"m_shared"),"m_maxStackSize") is int v?Math.Max(1,v):1; var template=GrantItem(data,registered,Math.Min(amount,max)); if(Try(inv,"CanAddItem",template,amount) is not bool ok||!ok) return false; int before=Count(prefab); int remaining=amount; while(remaining>0){ int stack=Math.Min(remaining,max); var item=remaining==amount?template:GrantItem(data,registered,stack); if(Call(inv,"AddItem",item) is not bool added||!added) return false; remaining-=stack; } return Count(prefab)-before==amount; }
  /// <summary>
  /// An entry counts as corrupted when its m_dropPrefab is missing or destroyed. ObjectDB prefabs
  /// become candidates keyed by their shared data object, and the method returns how many entries
  /// were relinked.
  /// </summary>
  public static int RepairMissingItemPrefabs(){ var backing=Get(Inventory,"m_inventory") as IList; if(backing==null)return 0; var corrupted=backing.Cast<object>().Where(x=>x!=null&&Get(x,"m_dropPrefab") as GameObject==null).ToArray(); if(corrupted.Length==0)return 0; var objectDb=Singleton("ObjectDB"); if(Get(objectDb,"m_items") is not IEnumerable items)return 0; var candidates=new List<(object Shared,object Prefab)>(); foreach(var item in items){ var prefab=item as GameObject; if(prefab!=null&&Has(prefab,"ItemDrop")&&Get(Get(prefab.GetComponent(T("ItemDrop")),"m_itemData"),"m_shared") is object shared)candidates.Add((shared,prefab)); } int repaired=0; foreach(var item in corrupted) if(ItemGrantData.Repair(item,candidates,value=>value as GameObject!=null)) repaired++; return repaired; }
  /// <summary>
  /// Probes the RemoveItem overloads in a fixed order before calling one; the last call throws if
  /// none exists. Both the starting count and the exact decrease are checked.
  /// </summary>
  public static void Remove(string prefab,int amount){ var inv=Inventory; string name=ItemName(prefab); int before=Count(prefab); if(before<amount) throw new InvalidOperationException("Missing delivery items"); if(Method(inv.GetType(),"RemoveItem",name,amount,-1,false)!=null) Call(inv,"RemoveItem",name,amount,-1,false); else if(Method(inv.GetType(),"RemoveItem",name,amount)!=null) Call(inv,"RemoveItem",name,amount); else if(Method(inv.GetType(),"RemoveItem",name,amount,-1)!=null) Call(inv,"RemoveItem",name,amount,-1); else Call(inv,"RemoveItem",name,amount,-1,true); if(before-Count(prefab)!=amount) throw new InvalidOperationException("Delivery count mismatch"); }

  /// <summary>
  /// Returns the names of the nested SkillType enum without None and All, or an empty array if the
  /// type is missing.
  /// </summary>
  public static string[] Skills(){ var t=T("Skills+SkillType"); return t==null?Array.Empty<string>():Enum.GetNames(t).Where(x=>x!="None"&&x!="All").ToArray(); }
  private static object PlayerSkills()=>Try(Player,"GetSkills")??Get(Player,"m_skills");
  /// <summary>
  /// The name must be a SkillType name, and a CheatRaiseSkill overload taking (string, float) or
  /// (string, float, bool) must exist.
  /// </summary>
  public static bool CanSkill(string name){ var skills=PlayerSkills(); return skills!=null && Skills().Contains(name) && (Method(skills.GetType(),"CheatRaiseSkill",name,1f,true)!=null || Method(skills.GetType(),"CheatRaiseSkill",name,1f)!=null); }
  /// <summary>
  /// Prefers the three-argument overload, passing true as the last argument; the amount is sent as
  /// a float.
  /// </summary>
  public static void Raise(string name,int amount){ var skills=PlayerSkills(); if(Method(skills.GetType(),"CheatRaiseSkill",name,1f,true)!=null) Call(skills,"CheatRaiseSkill",name,(float)amount,true); else Call(skills,"CheatRaiseSkill",name,(float)amount); }
  /// <summary>
  /// Captures the snapshot at construction, so any failure to support rollback throws before the
  /// inventory is touched.
  /// </summary>
  internal sealed class InventoryUndo { private readonly InventorySnapshot snapshot; public InventoryUndo(){ var inventory=Inventory; snapshot=new InventorySnapshot(inventory,Get(inventory,"m_inventory") as IList); } public void Restore()=>snapshot.Restore(); }
  /// <summary>
  /// Keys: the type name; the type plus member name; the type, name, first four argument types and
  /// argument count; and the catalog kind.
  /// </summary>
  private static readonly Dictionary<string,Type> types=new(); private static readonly Dictionary<(Type,string),MemberInfo> members=new(); private static readonly Dictionary<(Type,string,Type,Type,Type,Type,int),MethodInfo> methods=new(); private static readonly Dictionary<string,List<string>> catalogs=new();
  /// <summary>
  /// Co-op messages travel as one JSON string over the routed RPC; peer 0 means everybody. An owner
  /// of 0 is unknown.
  /// </summary>
  public static object Rpc=>Singleton("ZRoutedRpc");
  /// <summary>
  /// Returns 0 when ZNet or GetUID is unavailable.
  /// </summary>
  public static long PeerId()=>Try(Singleton("ZNet"),"GetUID") is long id?id:0;
  public static void Listen(string name,Action<long,string> handler)=>Call(Rpc,"Register",name,handler);
  /// <summary>
  /// The JSON is wrapped in an object[] so that it fills the trailing object[] parameter when
  /// Resolve matches the overload.
  /// </summary>
  public static void Send(long peer,string name,string json)=>Call(Rpc,"InvokeRoutedRPC",peer,name,new object[]{json});
  /// <summary>
  /// Returns 0 when the component, the ZNetView type or component, its ZDO, or a long owner is
  /// missing.
  /// </summary>
  public static long Owner(Component c)=>c!=null&&T("ZNetView")!=null&&Try(Try(c.GetComponent(T("ZNetView")),"GetZDO"),"GetOwner") is long o?o:0;
}
