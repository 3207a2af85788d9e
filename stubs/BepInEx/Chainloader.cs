// Stand-in for BepInEx's chainloader: loads every DLL of the plugins folder and adds each
// [BepInPlugin] class to a new GameObject, as the mod loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static List<BaseUnityPlugin> Plugins { get; } = new();
    /// <summary>Each start gets its own load context, so a host that starts again in one process
    /// gets fresh plug-in statics; shared assemblies come from the host.</summary>
    public static void Start(){
      Plugins.Clear(); var log=new ManualLogSource("BepInEx"); var context=new AssemblyLoadContext("plugins");
      foreach(var file in Directory.GetFiles(Paths.PluginPath,"*.dll",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.Ordinal)){
        Assembly assembly;
        try { assembly=context.LoadFromAssemblyPath(Path.GetFullPath(file)); } catch(BadImageFormatException) { continue; }
        foreach(var type in assembly.GetTypes().Where(t=>typeof(BaseUnityPlugin).IsAssignableFrom(t)&&!t.IsAbstract&&t.GetCustomAttribute<BepInPlugin>()!=null)){
          var info=type.GetCustomAttribute<BepInPlugin>();
          log.LogInfo("Loading ["+info.Name+" "+info.Version+"]");
          Plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
        }
      }
    }
  }
}
