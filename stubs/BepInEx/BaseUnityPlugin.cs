// Stand-in for BepInEx's plug-in base, plug-in attribute and paths: a MonoBehaviour that gets its
// config file under Paths.ConfigPath and its log source, named after its [BepInPlugin].
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID,string Name,string Version){ this.GUID=GUID; this.Name=Name; this.Version=new Version(Version); }
    public string GUID { get; } public string Name { get; } public Version Version { get; }
  }
  /// <summary>Set by the host before any plug-in loads.</summary>
  public static class Paths { public static string ConfigPath { get; set; } public static string PluginPath { get; set; } }
  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin(){
      var info=GetType().GetCustomAttribute<BepInPlugin>()??throw new InvalidOperationException(GetType()+" has no [BepInPlugin]");
      Logger=new ManualLogSource(info.Name);
      Config=new ConfigFile(Path.Combine(Paths.ConfigPath,info.GUID+".cfg"),true);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Logging {
  /// <summary>Writes each line to the console, or to Listener when the host has hooked one.</summary>
  public class ManualLogSource {
    public static Action<string> Listener;
    public ManualLogSource(string name){ SourceName=name; }
    public string SourceName { get; }
    public void LogInfo(object data)=>Log("Info",data);
    public void LogMessage(object data)=>Log("Message",data);
    public void LogWarning(object data)=>Log("Warning",data);
    public void LogError(object data)=>Log("Error",data);
    public void LogDebug(object data)=>Log("Debug",data);
    void Log(string level,object data){ string line="["+level+": "+SourceName+"] "+data; if(Listener!=null) Listener(line); else Console.WriteLine(line); }
  }
}

namespace HarmonyLib {
  /// <summary>Stand-in for HarmonyX's UnpatchSelf: removes only this instance's patches.</summary>
  public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony)=>harmony.UnpatchAll(harmony.Id); }
}
