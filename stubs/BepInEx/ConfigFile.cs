// Stand-in for BepInEx's configuration: a plain text .cfg file of "[Section]" headers and
// "Key = value" lines with "## description" comments, read on Bind and written on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
  public class ConfigFile {
    readonly Dictionary<(string,string),ConfigEntryBase> entries=new();
    readonly Dictionary<(string,string),string> stored=new();
    public ConfigFile(string path,bool saveOnInit){
      ConfigFilePath=path; string section="";
      if(File.Exists(path)) foreach(var raw in File.ReadAllLines(path)){
        var line=raw.Trim(); if(line.Length==0||line.StartsWith("#")) continue;
        if(line.StartsWith("[")&&line.EndsWith("]")) { section=line.Substring(1,line.Length-2); continue; }
        int eq=line.IndexOf('='); if(eq>0) stored[(section,line.Substring(0,eq).Trim())]=line.Substring(eq+1).Trim();
      }
      if(saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description){
      if(entries.TryGetValue((section,key),out var found)) return (ConfigEntry<T>)found;
      var entry=new ConfigEntry<T>(this,section,key,defaultValue,description);
      if(stored.TryGetValue((section,key),out var text)) entry.Load(text);
      entries[(section,key)]=entry; Save(); return entry;
    }
    /// <summary>Values read from the file but not bound yet are kept.</summary>
    public void Save(){
      var all=stored.Where(x=>!entries.ContainsKey(x.Key)).Select(x=>(x.Key.Item1,x.Key.Item2,(string)null,x.Value))
        .Concat(entries.Values.Select(e=>(e.Section,e.Key,e.Description,e.Text))).OrderBy(x=>x.Item1,StringComparer.Ordinal).ToList();
      var sb=new StringBuilder(); string section=null;
      foreach(var (s,k,d,v) in all){
        if(s!=section){ if(section!=null) sb.AppendLine(); sb.Append('[').Append(s).AppendLine("]"); section=s; }
        sb.AppendLine();
        // Only the description is written above each key; BepInEx's own file also writes a header
        // and "# Setting type" and "# Default value" comment lines.
        if(d!=null) sb.Append("## ").AppendLine(d);
        sb.Append(k).Append(" = ").AppendLine(v);
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
      File.WriteAllText(ConfigFilePath,sb.ToString());
    }
  }
  public abstract class ConfigEntryBase {
    protected ConfigEntryBase(ConfigFile file,string section,string key,string description){ ConfigFile=file; Section=section; Key=key; Description=description; }
    public ConfigFile ConfigFile { get; } public string Section { get; } public string Key { get; } public string Description { get; }
    internal abstract string Text { get; }
    internal abstract void Load(string text);
  }
  public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;
    internal ConfigEntry(ConfigFile file,string section,string key,T defaultValue,string description):base(file,section,key,description){ value=DefaultValue=defaultValue; }
    public T DefaultValue { get; }
    /// <summary>Setting it writes the file.</summary>
    public T Value { get=>value; set { this.value=value; ConfigFile.Save(); } }
    internal override string Text=>value is bool b?(b?"true":"false"):Convert.ToString(value,CultureInfo.InvariantCulture)??"";
    /// <summary>A value that does not parse keeps the default.</summary>
    internal override void Load(string text){
      try { value=typeof(T).IsEnum?(T)Enum.Parse(typeof(T),text,true):(T)Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture); } catch(Exception e) when(e is FormatException||e is ArgumentException||e is InvalidCastException||e is OverflowException) {}
    }
  }
}
