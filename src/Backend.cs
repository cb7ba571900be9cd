/*
 * Handles every request from the window's UI: Call maps an action name and its JSON arguments to a
 * result object. Read-only actions run directly or on the thread pool. Actions that change Windows
 * go through Mutate, which refuses them in read-only mode and lets only one run at a time through
 * a shared semaphore. Most of those ask for a Yes/No confirmation first, and Confirm aborts them
 * by throwing. Setting changes go through one Engine instance that keeps journals in a backups
 * folder, so a failed apply can be rolled back and later restore requests can undo it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace MelmeMex;


/// <summary>
/// The gate has one slot, so IsBusy is true exactly while a Mutate call holds it. The hardware
/// field caches the first "hardware" result for the life of this instance. The export report writes
/// that field as it stands, so it is null there until "hardware" has been requested once.
/// </summary>
public sealed class Backend(Window window,bool readOnly){private readonly Window window=window;public Action<string>? Progress;private string profilesPath=>Path.Combine(Resources.Root,"profiles.json");private readonly Engine engine=new(new RuntimeStore(),Path.Combine(Resources.Root,"backups"));private readonly SemaphoreSlim gate=new(1); private JsonElement? hardware;[DllImport("ntdll.dll")]private static extern int NtQueryTimerResolution(out uint min,out uint max,out uint current);public bool ReadOnly{get;}=readOnly;public bool ExpertMode{get;private set;}public bool IsBusy=>gate.CurrentCount==0;

/// <summary>
/// The divisor is 2^30, so byte counts become GiB. For example, 17,179,869,184 total bytes minus
/// 8,589,934,592 available gives 8.0 GiB used.
/// </summary>
public object Sample(){var c=Telemetry.Sample();var disk=Telemetry.Disk();return new{c.cpu,c.memory.Load,MemoryUsedGiB=(c.memory.Total-c.memory.Available)/1_073_741_824.0,MemoryTotalGiB=c.memory.Total/1_073_741_824.0,DiskFreeGiB=disk.AvailableFreeSpace/1_073_741_824.0,DiskTotalGiB=disk.TotalSize/1_073_741_824.0};}

/// <summary>
/// History and profile failures are turned into warnings instead of failing the whole call, so the
/// UI still starts with an empty history or profile list.
/// </summary>
public object Initial(){var warnings=new List<string>();object hist=Array.Empty<object>();var profiles=new List<Profile>();try{hist=History();}catch(Exception ex){warnings.Add(ex.Message);}try{profiles=Profiles();}catch(Exception ex){warnings.Add(ex.Message);}return new{Resources.IsAdmin,ReadOnly,ExpertMode,Version="2.1.1",Cpu=Telemetry.CpuName(),Telemetry=Sample(),History=hist,Profiles=profiles,Warnings=warnings};}

/// <summary>
/// Applied counts only the journal's changes not yet marked restored, so a fully restored journal
/// reports 0.
/// </summary>
public object History()=>engine.History().Select(j=>new{j.Id,j.Title,j.Created,j.Status,j.Error,j.TweakIds,Applied=j.Changes.Count(c=>!c.Restored)}).ToArray();

/// <summary>
/// Each call builds a fresh repository on the same profiles.json under Resources.Root, so every
/// read and save goes to the file rather than to a cached list.
/// </summary>
public List<Profile> Profiles()=>new ProfileRepository(profilesPath).Read();
private static List<Profile> ValidateProfiles(List<Profile> values)=>ProfileRepository.Validate(values);
private void SaveProfiles(List<Profile> values)=>new ProfileRepository(profilesPath).Save(values);

/// <summary>
/// Dispatches on the action string; an unknown name throws ArgumentException. For apply, requested
/// ids are resolved and duplicates dropped by tweak Id. An empty selection, or any admin-only tweak
/// without admin rights, stops the call before anything is planned.
/// </summary>
public async Task<object> Call(string action,JsonElement args)=>action switch{
"initial"=>await Task.Run(Initial),"history"=>await Task.Run(History),"sample"=>Sample(),"status"=>await Task.Run(()=>Status(Str(args,"category"))),"apply"=>await Mutate(async()=>{var tweaks=args.GetProperty("ids").EnumerateArray().Select(x=>FullCatalog.Get(x.GetString()!)).DistinctBy(t=>t.Id).ToArray();if(tweaks.Length==0)throw new IOException("No settings selected.");if(tweaks.Any(t=>t.Admin)&&!Resources.IsAdmin)throw new IOException("These settings require administrator access. Use the button in Settings.");
// Plans are built and every setting is read before the confirmation dialog, so planning or read
// errors surface before the user is asked. Plans are then applied one by one, and only non-null
// journals are kept. If any write throws, the kept journals are restored newest first. Restore
// errors are collected rather than stopping the rollback, and they are appended to the rethrown
// message.
Progress?.Invoke("Checking the entire selection before writing…");var plans=await Task.Run(()=>Preflight.Build(tweaks,ExpertMode,Planner.Resolve));engine.History();foreach(var plan in plans)foreach(var setting in plan.Settings)engine.Read(setting);Confirm("Apply "+tweaks.Length+" settings?\n\n"+string.Join("\n",tweaks.Select(t=>t.Name+(t.Risk=="high"?" [HIGH RISK]":""))) +"\n\nPrevious values will be backed up. Settings marked RESTART take effect after restarting Windows. These changes do not guarantee higher FPS.");return await Task.Run(()=>{var journals=new List<Journal>();try{foreach(var selected in plans){var tweak=selected.Tweak;Progress?.Invoke("Writing: "+tweak.Name);var journal=engine.Apply(tweak.Name,selected.Settings,new[]{tweak.Id});if(journal!=null)journals.Add(journal);}return new{History=History(),Message="Saved and verified "+journals.Count+" operations."};}catch(Exception ex){var rollback=new List<string>();foreach(var journal in journals.AsEnumerable().Reverse())try{engine.Restore(journal);}catch(Exception restoreEx){rollback.Add(restoreEx.Message);}throw new IOException(ex.Message+(rollback.Count==0?"\nEarlier changes in this selection have been rolled back.":"\nRollback needs attention: "+string.Join("; ",rollback)));}});}),
"restore"=>await Mutate(async()=>{var j=engine.History().Single(x=>x.Id==Str(args,"id"));Confirm("Restore previous values for: "+j.Title+"?");await Task.Run(()=>engine.Restore(j));return History();}),


"restoreAll"=>await Mutate(async()=>{Confirm("Undo all changes recorded by ZENRIVIO? If a conflict occurs, the operation will stop and show an error.");await Task.Run(()=>{foreach(var j in engine.History().Where(j=>j.Status!="Restored")){Progress?.Invoke("Restoring: "+j.Title);engine.Restore(j);}});return History();}),"power"=>await Mutate(async()=>{var id=Guid.Parse(Str(args,"id")).ToString();if(!Power.Plans().Any(x=>x.Id==id))throw new IOException("Unknown power plan.");Confirm("Change the power plan? Higher performance may increase power consumption and temperature.");await Task.Run<Journal?>(()=>engine.Apply("Power plan",[Catalog.Power(id)],null));return History();}),
"dnsFlush"=>await Mutate(async()=>{Confirm("Clear the DNS cache? Entries will be rebuilt on subsequent connections. This action does not need to be undone.");return await Task.Run(()=>Resources.PS("dnsFlush",null));}),
"restorePoint"=>await Mutate(async()=>{if(!Resources.IsAdmin)throw new IOException("Run as administrator.");Confirm("Create a Windows restore point? System Protection must be enabled.");return await Task.Run(()=>Resources.PS("restorePoint",null));}),
"diagnostics"=>await Task.Run(()=>Resources.PS("diagnostics",null)),"processes"=>await Task.Run(()=>System.Diagnostics.Process.GetProcesses().Select(p=>{using(p)try{return new{p.Id,p.ProcessName,title=p.MainWindowTitle,MemoryMB=p.WorkingSet64/1048576,Start=p.StartTime.ToUniversalTime().Ticks.ToString()};}catch{return null;}}).Where(p=>p!=null&&p.title.Length>0).ToArray()),"latency"=>await MeasureLatency(Str(args,"host")),
"hardware"=>hardware??=await Task.Run(()=>Resources.PS("hardware",null)),
"gpuSnapshot"=>await Gpu.Snapshot(),
"gpuStart"=>await Mutate(async()=>{if(!Resources.IsAdmin)throw new IOException("The hardware module requires administrator access.");Confirm("Start the optional local GPU hardware module? It reads GPU sensors and driver capabilities. Reading does not change clock speeds. If an interrupted previous session is detected, the module will attempt to restore factory settings.");return await Gpu.Start();}),
"gpuApply"=>await Mutate(async()=>{Preflight.RequireExpert(ExpertMode);Confirm("Apply manual GPU settings? Excessive clock speeds can cause errors and loss of unsaved work. If overheating or loss of the application is detected, the supervisor will attempt to restore factory settings.");return await Gpu.Apply(args);}),
"gpuFan"=>await Mutate(async()=>{Preflight.RequireExpert(ExpertMode);Confirm("Set a fixed GPU fan speed? Reset GPU will restore automatic fan control and factory clock speeds.");return await Gpu.Fan(args);}),
"gpuReset"=>await Mutate(async()=>{Confirm("Restore factory GPU clock speeds and automatic fan control?");return await Gpu.Reset();}),

"gpuCurve"=>await Mutate(async()=>{Preflight.RequireExpert(ExpertMode);Confirm("Enable the GPU fan curve? The module adjusts speed approximately every 2 seconds. Reset GPU and ending the session restore factory clock speeds and automatic cooling.");return await Gpu.Curve(args);}),
"plans"=>await Task.Run(()=>new{Active=Power.Active(),Plans=Power.Plans().Select(p=>new{Id=p.Id,Name=p.Name})}),"profiles"=>Profiles(),"expertMode"=>await Mutate(async()=>{bool enabled=args.GetProperty("enabled").GetBoolean();if(enabled)Confirm("Enable advanced mode for this session?\n\nThis unlocks HIGH RISK options and manual GPU changes. Some settings reduce system protection or can cause instability. Each operation still requires a separate confirmation. Advanced mode will be disabled when the application restarts.");ExpertMode=enabled;return ExpertMode;}),
"openBackups"=>((Func<object>)(()=>{Directory.CreateDirectory(engine.DirectoryPath);Process.Start(new ProcessStartInfo("explorer.exe",engine.DirectoryPath){UseShellExecute=true});return true;}))(),"saveProfile"=>((Func<object>)(()=>{var all=Profiles();var p=new Profile{Name=Str(args,"name"),Ids=args.GetProperty("ids").EnumerateArray().Select(x=>x.GetString()!).Distinct().ToArray()};all.RemoveAll(x=>string.Equals(x.Name,p.Name.Trim(),StringComparison.OrdinalIgnoreCase));all.Add(p);SaveProfiles(all);return all;}))(),
"deleteProfile"=>((Func<object>)(()=>{var all=Profiles();all.RemoveAll(x=>x.Name==Str(args,"name"));SaveProfiles(all);return all;}))(),"exportProfiles"=>((Func<object>)(()=>{var d=new SaveFileDialog{Filter="ZENRIVIO profiles (*.json)|*.json",FileName="ZENRIVIO-profile.json"};if(d.ShowDialog(window) is true)File.WriteAllText(d.FileName,Resources.Json(Profiles()));return true;}))(),"importProfiles"=>((Func<object>)(()=>{var d=new OpenFileDialog{Filter="ZENRIVIO profiles (*.json)|*.json"};if(d.ShowDialog(window) is not true)return Profiles();if(new FileInfo(d.FileName).Length>256*1024)throw new IOException("The profile file is too large.");var imported=ValidateProfiles(JsonSerializer.Deserialize<List<Profile>>(File.ReadAllText(d.FileName))??throw new IOException("Invalid file."));var all=Profiles();foreach(var p in imported){all.RemoveAll(x=>string.Equals(x.Name,p.Name.Trim(),StringComparison.OrdinalIgnoreCase));all.Add(p);}SaveProfiles(all);return all;}))(),
"exportReport"=>await((Func<Task<object>>)(async()=>{var d=new SaveFileDialog{Filter="JSON report (*.json)|*.json",FileName="ZENRIVIO-diagnostyka.json"};if(d.ShowDialog(window) is true){var diag=await Task.Run(()=>Resources.PS("diagnostics",null));File.WriteAllText(d.FileName,Resources.Json(new{Exported=DateTime.Now,Dxdiag=hardware,Nvidia=diag,History=History()}));}return true;}))(),"openSettings"=>((Func<object>)(()=>{OpenSettings(Str(args,"uri"));return true;}))(),
"admin"=>((Func<object>)(()=>{if(readOnly)throw new InvalidOperationException("Test mode.");Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--wait-parent "+Environment.ProcessId){UseShellExecute=true,Verb="runas",WorkingDirectory=AppContext.BaseDirectory});window.Close();return true;}))(),
"boostStart"=>await Mutate(async()=>{Confirm("Set Above Normal priority for the selected game? The previous priority will be restored when the session ends or the application closes.");await Task.Run(()=>Boost.Start(args.GetProperty("pid").GetInt32(),long.Parse(args.GetProperty("start").GetString()!)));return Boost.Info();}),
"boostStop"=>await Mutate(async()=>{Boost.Stop();return await Task.FromResult(Boost.Info());}),
"boostStatus"=>Boost.Info(),
_=>throw new ArgumentException("Nieznana akcja.")};

/// <summary>
/// GetProperty throws KeyNotFoundException when the argument is missing, so a malformed request
/// fails here instead of passing null on.
/// </summary>
private static string Str(JsonElement args,string name)=>args.GetProperty(name).GetString()!;
/// <summary>
/// WaitAsync(0) does not wait: a second change that arrives while one is running fails at once
/// instead of queueing. The finally block frees the slot even when the work throws, including on
/// cancellation from Confirm.
/// </summary>
private async Task<object> Mutate(Func<Task<object>> work){if(ReadOnly)throw new InvalidOperationException("Interface testing blocks Windows changes.");if(!await gate.WaitAsync(0))throw new IOException("Another operation is in progress.");try{return await work();}finally{gate.Release();}}
/// <summary>
/// Every caller depends on the throw: any answer other than Yes ends the action before it makes a
/// change.
/// </summary>
private void Confirm(string text)
{
    // No is the default button, so pressing Enter on the dialog cancels.
    if (MessageBox.Show(window,text,"ZENRIVIO — confirm change",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)
        throw new OperationCanceledException("Cancelled.");
}
/// <summary>
/// Tweaks whose operations include a settings or dnsFlush step are reported as "action" because
/// they have no state to compare. Others are "on" only when every resolved setting matches the
/// current Windows value. An exception affects only that tweak's entry, which becomes "unavailable"
/// with the message.
/// </summary>
private object Status(string category)=>FullCatalog.All.Where(t=>t.Category==category).Select(t=>{try{if(t.Operations.Any(o=>Planner.Str(o,"type") is "settings" or "dnsFlush"))return new{Id=t.Id,Value="action",Note="One-time action"};var s=Planner.Resolve(t);return new{Id=t.Id,Value=s.All(engine.Matches)?"on":"off",Note="Windows state read"};}catch(Exception ex){return new{Id=t.Id,Value="unavailable",Note=ex.Message};}}).ToArray();
/// <summary>
/// Only the listed ms-settings pages may be opened. Any other URI throws before Process.Start, so
/// the shell is never handed an arbitrary target.
/// </summary>
private static void OpenSettings(string uri){if(!new[]{"ms-settings:quiethours","ms-settings:display","ms-settings:startupapps","ms-settings:appsfeatures","ms-settings:windowsupdate","ms-settings:gaming-gamemode","ms-settings:windowsdefender"}.Contains(uri))throw new ArgumentException("This settings page is not allowed.");Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});}

/// <summary>
/// Sends a fixed series of ICMP echoes and summarises them, together with the current system timer
/// resolution.
/// </summary>
private async Task<object> MeasureLatency(string host)
{
    // This rejects names over 253 characters, strings that are not a host name or IP, and anything
    // with a slash. A colon is allowed only when the whole string parses as an IP address, so
    // "::1" passes but "host:80" does not.
    if (host.Length>253||Uri.CheckHostName(host)==UriHostNameType.Unknown||host.Contains('/')||(host.Contains(':')&&!IPAddress.TryParse(host,out _)))throw new ArgumentException("Enter a hostname or IP address, without a URL.");
    // Eight probes make each lost reply worth 12.5 percent.
    const int probes=8;var samples=new List<long>();var failures=new List<string>();using var ping=new Ping();
    // Probes are sent one at a time, each with a 1000 ms timeout, and a failure is recorded
    // without ending the loop.
    for(int i=0;i<probes;i++)
    {
        // A non-success reply adds its status name to failures, and a thrown exception adds its
        // message, so the two lists together account for all eight attempts.
        try{var reply=await ping.SendPingAsync(host,1000);if(reply.Status==IPStatus.Success)samples.Add(reply.RoundtripTime);else failures.Add(reply.Status.ToString());}
        catch(Exception ex){failures.Add(ex.Message);}
        // The 100 ms pause spaces the probes apart and lets the progress text update after each
        // one.
        Progress?.Invoke("ICMP probe "+(i+1)+"/"+probes);await Task.Delay(100);
    }
    // Query only.
    int ntStatus=NtQueryTimerResolution(out _,out _,out uint current);
    // If 6 of 8 replies arrive, loss is (8−6)×12.5 = 25. Jitter is the mean absolute difference
    // between consecutive samples, so 10, 14 and 12 ms give (4+2)/2 = 3, and it needs at least two
    // samples. Timer resolution is converted from 100-nanosecond units, so 5000 becomes 0.5 ms,
    // and it is null when the query returns a non-zero status.
    return new{
        host,attempted=probes,answered=samples.Count,lossPercent=(probes-samples.Count)*12.5,
        averageMs=samples.Count>0?(double?)samples.Average():null,
        minMs=samples.Count>0?(long?)samples.Min():null,
        maxMs=samples.Count>0?(long?)samples.Max():null,
        jitterMs=samples.Count>1?(double?)samples.Zip(samples.Skip(1),(a,b)=>Math.Abs(a-b)).Average():null,
        timerResolutionMs=ntStatus==0?(double?)current/10000.0:null,
        samples,failures,
        note="ICMP to the selected host; this does not measure input lag, DPC latency or game-server latency."
    };
}
}
