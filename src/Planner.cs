/*
 * Turns a tweak's JSON operations into Setting records, each carrying an id, a target, a registry
 * value kind and a JSON-encoded desired value. Resolve dispatches on each operation's "type":
 * registry-style operations go through Reg, and other system operations go through System, which
 * marks the target with an "@" prefix. Several types read the machine while resolving (registry
 * subkeys, the current GPU preference string, PowerShell-backed lookups), so the same tweak can
 * yield different settings on different computers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace MelmeMex;
public static class Planner {
    public const string UltimateGuid="a2ddae40-1a70-4a13-bc52-27f9eb1f0002";
    public static string Str(JsonElement o,string key)=>o.GetProperty(key).GetString();
    /// <summary>
    /// The id is lower-cased so that path or name spellings differing only by case collapse in the
    /// final DistinctBy. An unknown kind name makes Enum.Parse throw. DWord values go through Int64
    /// and then an int cast, so in an unchecked context 4294967295 becomes -1.
    /// </summary>
    public static Setting Reg(string path,string name,object value,string kind="DWord"){
        var k=global::System.Enum.Parse<RegistryValueKind>(kind);
        if(k==RegistryValueKind.DWord)value=(int)global::System.Convert.ToInt64(value);
        return new("registry|"+path.ToLowerInvariant()+"|"+name.ToLowerInvariant(),path,name,(int)k,Resources.Json(value));
    }
    /// <summary>
    /// The kind is always String, whatever the value's type, and the id is just type|name.
    /// </summary>
    public static Setting System(string type,string name,object value)=>new(type+"|"+name,"@"+type,name,(int)RegistryValueKind.String,Resources.Json(value));
    public static List<Setting> Resolve(TweakDefinition tweak){
        var result=new List<Setting>();
        foreach(var o in tweak.Operations){
            var type=Str(o,"type");
            switch(type){
                case "registry":
                    // Non-string JSON values are read as Int64, so a JSON boolean here throws;
                    // strings pass through and Reg converts them by kind.
                    result.Add(Reg(Str(o,"path"),Str(o,"name"),o.GetProperty("value").ValueKind!=JsonValueKind.String?o.GetProperty("value").GetInt64():o.GetProperty("value").GetString(),Str(o,"kind")));
                    break;
                case "powerSetting":
                    // The id embeds the currently active plan, so the same operation resolves to a
                    // different id under another plan.
                    result.Add(System(type,Power.Active()+"|"+NativePower.GuidFor(Str(o,"path"))+"|"+NativePower.GuidFor(Str(o,"name")),o.GetProperty("value").GetInt32()));
                    break;
                case "ui":
                    result.Add(System(type,Str(o,"name"),NativeUi.Desired(Str(o,"name"),o.GetProperty("value").GetInt32())));
                    break;
                case "powerPlan":
                    var plan=Str(o,"value");
                    // With create set, the given value is ignored and a planExists setting is
                    // listed before the plan setting itself.
                    if(o.TryGetProperty("create",out var create)&&create.GetBoolean()){
                        plan=UltimateGuid;
                        result.Add(System("planExists",plan,true));
                    }
                    result.Add(Catalog.Power(plan));
                    break;
                case "registryChildren":{
                    var parent=Str(o,"path");
                    // The slice drops a six-character hive prefix, e.g. "HKLM:\SYSTEM\X" opens
                    // "SYSTEM\X"; the key is always opened under LocalMachine.
                    using var key=Registry.LocalMachine.OpenSubKey(parent[6..]);
                    if(key==null)throw new global::System.NotSupportedException("No interfaces found.");
                    // One DWord setting per subkey per listed value, so 3 subkeys and 2 values
                    // give 6 settings.
                    foreach(var name in key.GetSubKeyNames())foreach(var v in o.GetProperty("values").EnumerateArray())result.Add(Reg(parent+"\\"+name,Str(v,"name"),v.GetProperty("value").GetInt32()));
                    break;
                }
                case "gpuPreference":{
                    // Built with an empty value only so the store can read the current data.
                    var gpu=Reg("HKCU:\\Software\\Microsoft\\DirectX\\UserGpuPreferences","DirectXUserGlobalSettings","","String");
                    var gpuCurrent=new WindowsStore().Read(gpu);
                    var gpuExisting=gpuCurrent.Exists?global::System.Text.Json.JsonSerializer.Deserialize<string>(gpuCurrent.Data):"";
                    // Existing GpuPreference entries are dropped case-insensitively and the others
                    // kept, e.g. "A=1;GpuPreference=1;" becomes "A=1;GpuPreference=2;", and empty
                    // data becomes "GpuPreference=2;".
                    var gpuKept=gpuExisting.Split(';',global::System.StringSplitOptions.RemoveEmptyEntries).Where(s=>!s.StartsWith("GpuPreference=",global::System.StringComparison.OrdinalIgnoreCase));
                    var gpuValue=string.Join(';',gpuKept.Append("GpuPreference=2"))+";";
                    result.Add(Reg("HKCU:\\Software\\Microsoft\\DirectX\\UserGpuPreferences","DirectXUserGlobalSettings",gpuValue,"String"));
                    break;
                }
                case "netsh":
                    result.Add(System(type,Str(o,"path")+"|"+Str(o,"name"),Str(o,"value")));
                    break;
                case "bcd":
                    result.Add(System(type,Str(o,"path")+"|"+Str(o,"name"),Str(o,"value")));
                    break;
                case "service":
                    var service=Str(o,"name");
                    var exists=Resources.PS("serviceExists",new{name=service});
                    // A service the lookup reports as absent is skipped without error.
                    if(exists.GetBoolean())result.Add(System(type,service,new{start="Disabled",startup=false,state=false}));
                    break;
                case "fsutil":
                    result.Add(System(type,Str(o,"name"),o.GetProperty("value").GetInt32()));
                    break;
                case "fsutilTrim":
                    result.Add(System(type,"",o.GetProperty("value")));
                    break;
                case "hibernate":
                    result.Add(System(type,"",false));
                    break;
                case "pagefile":
                    result.Add(System(type,"",new{auto=false,files=global::System.Array.Empty<object>()}));
                    break;
                // These two types add no setting; the check after the loop exempts them.
                case "settings":
                    break;
                case "dnsFlush":
                    break;
                case "adapterPower":
                case "gpuMsi":
                {
                    var paths=Resources.PS("resolveRegistry",new{kind=type});
                    foreach(var p in paths.EnumerateArray())
                        result.Add(Reg(p.GetString(),type=="gpuMsi"?"MSISupported":"PnPCapabilities",o.GetProperty("value").GetInt32()));
                    break;
                }
                case "adapterBuffer":case "adapterMtu":case "adapterChecksum":
                {
                    // The name is optional and sent as an empty string when absent.
                    var rows=Resources.PS("resolveAdapters",new{type,name=o.TryGetProperty("name",out var name)?name.GetString():"",value=o.GetProperty("value")});
                    foreach(var row in rows.EnumerateArray())result.Add(System(type,Str(row,"name"),row.GetProperty("value")));
                    break;
                }
                default:throw new global::System.NotSupportedException("Unsupported type: "+type);
            }
        }
        // Fails when nothing resolved, for example when every listed service is absent, unless a
        // settings or dnsFlush operation is present.
        if(result.Count==0&&!tweak.Operations.Any(o=>Str(o,"type") is "settings" or "dnsFlush"))throw new global::System.NotSupportedException("No supported devices or services on this computer.");
        // Where ids repeat, only the first setting is kept, preserving list order.
        return result.DistinctBy(s=>s.Id).ToList();
    }
}
