/*
 * Supports inventory rollback and item-data writes through reflection. InventorySnapshot checks
 * every precondition up front, then records the entry objects and their stack counts so Restore
 * can rebuild the list and fire the inventory's change method. ItemGrantData fills fields on
 * cloned item data and relinks entries whose drop prefab is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuestForge;

/// <summary>
/// The same entry objects are kept rather than copies, so Restore resets only their order and stack
/// counts.
/// </summary>
internal sealed class InventorySnapshot {
  private const BindingFlags Flags = BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
  private readonly object inv; private readonly IList list; private readonly object[] entries;
  private readonly FieldInfo[] stacks; private readonly int[] sizes;
  private readonly MethodInfo changed; private readonly object[] changedArgs;
  /// <summary>
  /// Parameter types must match exactly; the search walks up through the base classes.
  /// </summary>
  private static MethodInfo FindChanged(Type t,Type[] args){
    for(;t!=null;t=t.BaseType){
      var m=t.GetMethod("Changed",Flags,null,args,null);
      if(m!=null) return m;
    }
    return null;
  }
  private static FieldInfo FindStack(Type t){
    for(;t!=null;t=t.BaseType){ var f=t.GetField("m_stack",Flags); if(f!=null)return f; }
    return null;
  }
  public InventorySnapshot(object inventory, IList backingList){
    inv=inventory; list=backingList;
    // Read-only or fixed-size lists cannot be cleared and refilled, so they are rejected before
    // anything is captured.
    if(inv==null||list==null||list.IsReadOnly||list.IsFixedSize) throw new InvalidOperationException("Inventory rollback unavailable (mutable inventory list missing); no items consumed.");
    // Changed(bool, bool) is preferred and called with false, false; otherwise the parameterless
    // overload is used.
    changed=FindChanged(inv.GetType(),new[]{typeof(bool),typeof(bool)});
    if(changed!=null) changedArgs=new object[]{false,false};
    else { changed=FindChanged(inv.GetType(),Type.EmptyTypes); changedArgs=Array.Empty<object>(); }
    if(changed==null) throw new InvalidOperationException("Inventory rollback unavailable (Changed(bool,bool) or Changed() missing); no items consumed.");
    entries=list.Cast<object>().ToArray();
    // Every entry must be non-null and declare m_stack somewhere in its hierarchy.
    stacks=entries.Select(x=>x==null?throw new InvalidOperationException("Null inventory entry; no items consumed."):FindStack(x.GetType())??throw new MissingFieldException("ItemData.m_stack")).ToArray();
    // m_stack must be a writable int field for Restore to write it.
    if(stacks.Any(f=>f.FieldType!=typeof(int)||f.IsInitOnly||f.IsLiteral)) throw new InvalidOperationException("Inventory stack API unavailable; no items consumed.");
    sizes=entries.Select((x,i)=>(int)stacks[i].GetValue(x)).ToArray();
  }
  /// <summary>
  /// Clearing first drops any entries added after the snapshot; the original order is kept.
  /// </summary>
  public void Restore(){ list.Clear(); for(int i=0;i<entries.Length;i++){ stacks[i].SetValue(entries[i],sizes[i]); list.Add(entries[i]); } changed.Invoke(inv,changedArgs); }
}

internal static class ItemGrantData {
  private const BindingFlags Flags = BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
  private static FieldInfo Field(object item,string name){ for(Type t=item?.GetType();t!=null;t=t.BaseType){ var f=t.GetField(name,Flags); if(f!=null) return f; } return null; }
  private static FieldInfo Required(object item,string name)=>Field(item,name)??throw new MissingFieldException(name);
  private static void OptionalBool(object item,string name,bool value){ var f=Field(item,name); if(f!=null&&f.FieldType==typeof(bool)) f.SetValue(item,value); }
  /// <summary>
  /// The template and clone must be different objects so these writes leave the shared template
  /// unchanged. Quality is raised to at least 1. The world level is assigned directly when its type
  /// fits; an int, byte or short is otherwise converted, so 3 into a byte field becomes 3, while
  /// 300 makes Convert.ChangeType throw.
  /// </summary>
  internal static void Initialize(object template,object clone,object prefab,int stack,object worldLevel){
    if(template==null||clone==null||template==clone||prefab==null||stack<1)throw new InvalidOperationException("Invalid item clone.");
    var dropPrefab=Required(clone,"m_dropPrefab"); if(!dropPrefab.FieldType.IsInstanceOfType(prefab))throw new InvalidOperationException("Invalid item prefab type.");
    dropPrefab.SetValue(clone,prefab);
    Required(clone,"m_stack").SetValue(clone,stack);
    var quality=Required(clone,"m_quality"); if(quality.GetValue(clone) is int q&&q<1)quality.SetValue(clone,1);
    OptionalBool(clone,"m_equipped",false); OptionalBool(clone,"m_pickedUp",true);
    var level=Field(clone,"m_worldLevel");
    if(level!=null&&worldLevel!=null){
      if(level.FieldType.IsInstanceOfType(worldLevel))level.SetValue(clone,worldLevel);
      else if((level.FieldType==typeof(int)||level.FieldType==typeof(byte)||level.FieldType==typeof(short))&&(worldLevel is int||worldLevel is byte||worldLevel is short))
        level.SetValue(clone,Convert.ChangeType(worldLevel,level.FieldType));
    }
  }
  internal static void SetDurability(object clone,float durability)=>Required(clone,"m_durability").SetValue(clone,durability);
  /// <summary>
  /// Acts only when the current drop prefab is invalid. The replacement must be unique among valid
  /// candidates sharing the same shared object: the same prefab listed twice is tolerated, but two
  /// different prefabs return false.
  /// </summary>
  internal static bool Repair(object item,IEnumerable<(object Shared,object Prefab)> candidates,Func<object,bool> valid){
    if(item==null)return false; var drop=Field(item,"m_dropPrefab"); var shared=Field(item,"m_shared")?.GetValue(item);
    if(drop==null||shared==null||valid(drop.GetValue(item)))return false; object replacement=null;
    foreach(var candidate in candidates) if(shared==candidate.Shared&&valid(candidate.Prefab)){ if(replacement!=null&&replacement!=candidate.Prefab)return false; replacement=candidate.Prefab; }
    if(replacement==null||!drop.FieldType.IsInstanceOfType(replacement))return false; drop.SetValue(item,replacement); return true;
  }
}
