/*
 * Tests the TvBoxGuard assembly through reflection. G finds the repository root, sets the data
 * folder and a loopback feed address on a free port, then loads the Guard type and calls Init.
 * After that it offers helpers to call private members, read and set fields, run processes and
 * copy stubs/box. The test classes cover startup and the window, texts and preferences, the rule
 * catalog and parser, signed feed updates, scanning and package changes, and discovery on the LAN.
 * Tests change Guard's statics and process-wide variables such as TVBOX_BOX and PATH, so several
 * of them restore state in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// Guard keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

/// <summary>
/// Reaches Guard's private members. Its data folder and feed address are fixed before the type
/// loads, and each box test works on a fresh copy of stubs/box.
/// </summary>
static class G {
    /// <summary>
    /// One lookup that finds private or public, static or instance members, so every helper below
    /// works with a name alone.
    /// </summary>
    const BindingFlags Any=BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static|BindingFlags.Instance;
    /// <summary>
    /// Data is a field initializer, which runs before the static constructor body, so the folder
    /// already exists when XDG_DATA_HOME is pointed at it.
    /// </summary>
    internal static readonly string Root,Data=Temp();internal static readonly int FeedPort;internal static readonly Type T;
    /// <summary>
    /// Climbs from the test binary folder through its parents until one contains stubs/box, so the
    /// tests must run from somewhere beneath the repository.
    /// </summary>
    static G(){Root=AppDomain.CurrentDomain.BaseDirectory;while(!Directory.Exists(Path.Combine(Root,"stubs","box")))Root=Path.GetDirectoryName(Root);
        // Binding port 0 lets the system pick a free port, and the listener stops at once so the
        // feed script can listen there later.
        var l=new TcpListener(IPAddress.Loopback,0);l.Start();FeedPort=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",Data);Environment.SetEnvironmentVariable("TVBOXGUARD_FEED_URL","http://127.0.0.1:"+FeedPort+"/tv-box-guard/rules/current.tzg");
        // Init runs once here, and the update test calls it again to return to the shipped rules.
        T=Assembly.Load("TvBoxGuard").GetType("Guard");Call("Init");}
    internal static string Temp(){string d=Path.Combine(Path.GetTempPath(),"tvbg-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
    /// <summary>
    /// Reflection wraps whatever the invoked method throws in TargetInvocationException, and
    /// rethrowing the inner one lets Assert.Throws see Guard's own exception type and message.
    /// </summary>
    internal static object Call(string name,params object[] a){try{return T.GetMethod(name,Any).Invoke(null,a);}catch(TargetInvocationException e){throw e.InnerException;}}
    /// <summary>
    /// With no object given, it reads a static field of Guard. Otherwise it reads an instance field
    /// of the object's runtime type, such as a window control or a found box.
    /// </summary>
    internal static object Get(string name,object on=null){return (on==null?T:on.GetType()).GetField(name,Any).GetValue(on);}
    internal static void Set(string name,object v){T.GetField(name,Any).SetValue(null,v);}
    internal static string L(string ru){return (string)Call("L",ru);}
    /// <summary>
    /// Only stdout is captured, and it is read to the end before WaitForExit so a full pipe cannot
    /// stall the child.
    /// </summary>
    internal static string Sh(string file,string args){var p=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true});string o=p.StandardOutput.ReadToEnd();p.WaitForExit();return o;}
    /// <summary>A fresh copy of the stand-in box, made the box of adb's USB transport 1.</summary>
    internal static string Box(){string d=Temp();Sh("cp","-r '"+Path.Combine(Root,"stubs","box")+"' '"+d+"'");d=Path.Combine(d,"box");Environment.SetEnvironmentVariable("TVBOX_BOX",d);return d;}
    /// <summary>
    /// Runs cmd through Guard's Shell with a 45000 ms limit and returns the string that Good makes
    /// of the result.
    /// </summary>
    internal static string Shell(string cmd){return (string)Call("Good",Call("Shell",cmd,45000));}
    /// <summary>Selects the USB box as StartScan does: serial, transport and the build fingerprint.</summary>
    internal static List<string> Select(){Call("InstallTools");Set("serial","STANDIN0001");Set("transport","1");Set("fingerprint",Shell("getprop ro.build.fingerprint"));
        // Replacing LogMessage with the list's Add lets each test assert on the exact lines Guard
        // logs.
        var log=new List<string>();Set("LogMessage",(Action<string>)log.Add);return log;}
    /// <summary>
    /// The packages the last scan flagged as changeable.
    /// </summary>
    internal static List<string> Targets{get{return (List<string>)Get("Targets");}}
    internal static IEnumerable<object> Boxes(object list){return ((IEnumerable)list).Cast<object>();}
    /// <summary>
    /// Creates the window through its non-public constructor with false, then shows and pumps it so
    /// layout and handlers run before assertions.
    /// </summary>
    internal static Form Window(){var w=(Form)Activator.CreateInstance(T.GetNestedType("Window",Any),Any,null,new object[]{false},null);w.Show();Pump();return w;}
    /// <summary>
    /// About 200 ms of message processing: 20 rounds of DoEvents, each followed by a 10 ms sleep.
    /// </summary>
    internal static void Pump(){for(int i=0;i<20;i++){Application.DoEvents();System.Threading.Thread.Sleep(10);}}
}

public class Start {
    [Fact] public void SelfTestPrintsAdbVersionAndPasses(){
        // The exe path comes from replacing Tests.dll in this assembly's path, so both must be
        // built into one folder under those names.
        var p=new ProcessStartInfo("mono","'"+typeof(G).Assembly.Location.Replace("Tests.dll","TvBoxGuard.exe")+"' --self-test"){UseShellExecute=false,RedirectStandardOutput=true};
        p.EnvironmentVariables["XDG_DATA_HOME"]=G.Temp();
        using(var x=Process.Start(p)){string o=x.StandardOutput.ReadToEnd();x.WaitForExit();
            Assert.Contains("Android Debug Bridge version",o);Assert.EndsWith("PASS",o.Trim());Assert.Equal(0,x.ExitCode);}}
    [Fact] public void MainWindowShowsBothTabs(){using(Form w=G.Window()){
        Assert.True(w.Visible);Assert.Equal("Проверка",((Button)G.Get("navScan",w)).Text);Assert.Equal("Что ищет сканер",((Button)G.Get("navRules",w)).Text);
        // The scan tab shows at start, and clicking the rules button must bring up the rules tab.
        Assert.True(((Panel)G.Get("scanTab",w)).Visible);((Button)G.Get("navRules",w)).PerformClick();Assert.True(((Panel)G.Get("rulesTab",w)).Visible);}}
}

public class Texts {
    /// <summary>
    /// The pattern catches every L("...") literal in src/Guard.cs, including escaped quotes.
    /// Unescaping makes each literal match the runtime key in the strings table.
    /// </summary>
    [Fact] public void EveryTextPassedToLHasARow(){var rows=(IDictionary)G.Get("strings");
        foreach(Match m in Regex.Matches(File.ReadAllText(Path.Combine(G.Root,"src","Guard.cs")),"L\\(\"((?:[^\"\\\\]|\\\\.)*)\"\\)"))Assert.True(rows.Contains(Regex.Unescape(m.Groups[1].Value)),m.Value);}
    /// <summary>
    /// Index 1 gives English captions. Forcing language back to 0 and reloading must read 1, which
    /// proves the choice was saved. The finally block restores index 0 for later tests.
    /// </summary>
    [Fact] public void LanguageSwitchesCaptionsAndIsKept(){using(Form w=G.Window()){var languages=(ComboBox)G.Get("languages",w);
        try{languages.SelectedIndex=1;G.Pump();Assert.Equal("Find boxes",((Button)G.Get("search",w)).Text);Assert.Equal("Scan",((Button)G.Get("navScan",w)).Text);
            G.Set("language",0);G.Call("LoadStrings");Assert.Equal(1,G.Get("language"));}
        finally{languages.SelectedIndex=0;}Assert.Equal("Найти приставки",((Button)G.Get("search",w)).Text);}}
    /// <summary>
    /// Unchecking night must persist, so reloading resets dark even after it was set to true.
    /// </summary>
    [Fact] public void ThemeIsKeptAndAMalformedFileLeavesDefaults(){string ini=(string)G.Get("prefFile");using(Form w=G.Window()){var night=(CheckBox)G.Get("night",w);
        try{night.Checked=false;G.Pump();G.Set("dark",true);G.Call("LoadStrings");Assert.False((bool)G.Get("dark"));}finally{night.Checked=true;}}
        // A file with an unknown language number and theme word must leave the defaults, dark on
        // and language 0, and the file is deleted afterwards.
        File.WriteAllText(ini,"7\nlight\n");G.Call("LoadStrings");Assert.True((bool)G.Get("dark"));Assert.Equal(0,G.Get("language"));File.Delete(ini);}
}

public class Rules {
    /// <summary>
    /// The catalog holds one row per non-empty line of rules.tsv, and the total label ends with
    /// that count.
    /// </summary>
    [Fact] public void CatalogListsFiltersAndCounts(){using(Form w=G.Window()){var catalog=(ListView)G.Get("catalog",w);var filter=(TextBox)G.Get("filter",w);var total=(Label)G.Get("total",w);
        int rows=File.ReadAllLines(Path.Combine(G.Root,"src","rules.tsv")).Count(l=>l.Length>0);Assert.Equal(rows,catalog.Items.Count);Assert.EndsWith(" "+rows,total.Text);
        // A filter narrows the list to rows whose text contains it, and a filter with no match
        // empties the list and sets the count to zero.
        filter.Text="Android.Vo1d";Assert.InRange(catalog.Items.Count,1,rows-1);Assert.All(catalog.Items.Cast<ListViewItem>(),i=>Assert.Contains("Android.Vo1d",i.Text));
        filter.Text="no such family";Assert.Empty(catalog.Items);Assert.Equal("  Записей: 0",total.Text);}}
    [Fact] public void ParseRulesRefusesTheWholeSet(){
        // Each input breaks the format once: three fields, five fields, an unknown type, a blank
        // family, a good line followed by an empty value, or blank lines only. Any of them must
        // fail the whole parse.
        foreach(string bad in new[]{"domain\ta.com\tfamily","domain\ta.com\tfamily\tsource\textra","url\ta.com\tfamily\tsource","domain\ta.com\t \tsource","domain\ta.com\tfamily\tsource\nip\t\tfamily\tsource","\n\n"})
            Assert.Throws<InvalidDataException>(()=>G.Call("ParseRules",1L,bad));}
}

public class Update {
    /// <summary>
    /// A feed body is the base64 RSA SHA-256 signature of the payload made with the given key, then
    /// a newline, then the payload, whose first line is the revision.
    /// </summary>
    static byte[] Blob(string payload,string key){string f=Path.Combine(G.Temp(),"payload");File.WriteAllText(f,payload);
        return Encoding.UTF8.GetBytes(G.Sh("sh","-c \"openssl dgst -sha256 -sign '"+key+"' '"+f+"' | base64 -w0\"")+"\n"+payload);}
    /// <summary>
    /// The key whose signatures VerifyRules accepts, as the next test's first assertion shows.
    /// </summary>
    static string Key{get{return Path.Combine(G.Root,"stubs","feed-key.pem");}}
    /// <summary>
    /// Serves the shipped rules plus one new domain rule through stubs/feed on FeedPort at a higher
    /// revision.
    /// </summary>
    [Fact] public void UpdateSwapsRulesFromTheSignedFeedOnce(){string feed=Path.Combine(G.Temp(),"rules.tsv"),path=(string)G.Get("FeedPath");
        File.WriteAllText(feed,File.ReadAllText(Path.Combine(G.Root,"src","rules.tsv"))+"domain\tnew-c2.example.org\tTest family\tTest source\n");
        Process.Start(new ProcessStartInfo("bash","'"+Path.Combine(G.Root,"stubs","feed")+"' '"+feed+"' 2026120101 "+G.FeedPort){UseShellExecute=false});
        // Polls ss up to 50 times at 100 ms intervals until the port is listening, so UpdateRules
        // does not start before the script does.
        try{for(int i=0;i<50&&G.Sh("sh","-c \"ss -ltn | grep -c :"+G.FeedPort+"\"").Trim()=="0";i++)System.Threading.Thread.Sleep(100);
            // UpdateRules fetches and checks the set, and UseRules makes it active. The revision,
            // the new "domain|new-c2.example.org" key and the cached file at FeedPath must then
            // all appear.
            object set=G.Call("UpdateRules");G.Call("UseRules",set);
            Assert.Equal(2026120101L,G.Get("rulesRevision"));Assert.True(((IDictionary)G.Get("Rules")).Contains("domain|new-c2.example.org"));Assert.True(File.Exists(path));
            // A second fetch yields the same revision, and CachedRules can read the saved feed
            // back.
            Assert.Equal(2026120101L,G.Get("Revision",G.Call("UpdateRules")));Assert.NotNull(G.Call("CachedRules"));}
        finally{G.Sh("pkill","-f 'TCP-LISTEN:"+G.FeedPort+"'");File.Delete(path);G.Call("Init");}
        // Once the server is killed, the cache deleted and Init rerun, the revision returns to
        // that of the shipped rules.
        Assert.Equal(2026110401L,G.Get("rulesRevision"));}
    /// <summary>
    /// A fresh 2048-bit key fails the signature check, a revision below the shipped 2026110401
    /// fails the revision check, and one byte over 4 MiB exceeds ReadLimited.
    /// </summary>
    [Fact] public void VerifyRulesRefusesOtherKeyOldRevisionAndOversizedFeed(){string rules="domain\ta.example\tfamily\tsource\n",other=Path.Combine(G.Temp(),"other.pem");
        Assert.NotNull(G.Call("VerifyRules",Blob("2026120101\n"+rules,Key)));
        G.Sh("openssl","genrsa -out '"+other+"' 2048");
        Assert.Equal("Invalid database signature",Assert.Throws<InvalidDataException>(()=>G.Call("VerifyRules",Blob("2026120101\n"+rules,other))).Message);
        Assert.Equal("Invalid database revision",Assert.Throws<InvalidDataException>(()=>G.Call("VerifyRules",Blob("2026110400\n"+rules,Key))).Message);
        Assert.Equal("Database too large",Assert.Throws<InvalidDataException>(()=>G.Call("ReadLimited",new MemoryStream(new byte[4*1024*1024+1]))).Message);}
}

public class ScanAndChange {
    /// <summary>
    /// A fresh box copy scans completely, flags only x.cpe, and logs a match for all seven
    /// indicator types plus a summary of 4 packages and 14 hashes.
    /// </summary>
    [Fact] public void ScanMatchesEveryIndicatorType(){G.Box();var log=G.Select();G.Call("Scan");
        Assert.True((bool)G.Get("scanComplete"));Assert.Equal(new[]{"x.cpe"},G.Targets);
        foreach(string type in new[]{"package","sha256","md5","file_path","process","domain","ip"})Assert.Contains(log,l=>l.Contains("] "+type+" "));
        Assert.Contains(log,l=>l.StartsWith("Пакетов: 4; рассчитано хешей: 14;"));}
    /// <summary>
    /// The disable is checked by re-reading the disabled list for user 0, and x.cpe stays in
    /// Targets because it is still installed.
    /// </summary>
    [Fact] public void DisableIsConfirmedFromTheDisabledList(){G.Box();var log=G.Select();G.Call("Scan");G.Call("ChangePackage","x.cpe",true);
        Assert.Contains("package:x.cpe",G.Shell("pm list packages -d --user 0"));Assert.Contains(log,l=>l=="Подтверждено для профиля 0: Отключение x.cpe");Assert.Contains("x.cpe",G.Targets);}
    /// <summary>
    /// The removal is confirmed in the package list, and x.cpe leaves Targets.
    /// </summary>
    [Fact] public void RemoveIsConfirmedAndDropsTheTarget(){G.Box();var log=G.Select();G.Call("Scan");G.Call("ChangePackage","x.cpe",false);
        Assert.DoesNotContain("package:x.cpe",G.Shell("pm list packages --user 0"));Assert.Contains(log,l=>l=="Подтверждено для профиля 0: Удаление x.cpe");Assert.Empty(G.Targets);}
    /// <summary>
    /// Without the box's pm the scan cannot finish, so nothing is flagged and ChangePackage asks
    /// for a scan first.
    /// </summary>
    [Fact] public void ScanWithoutDoneLeavesNothingToChange(){File.Delete(Path.Combine(G.Box(),"system","bin","pm"));G.Select();G.Call("Scan");
        Assert.False((bool)G.Get("scanComplete"));Assert.Empty(G.Targets);
        Assert.Equal(G.L("Сначала проверьте устройство."),Assert.Throws<Exception>(()=>G.Call("ChangePackage","x.cpe",true)).Message);}
    /// <summary>
    /// An unflagged package is refused with the same ask-to-scan message.
    /// </summary>
    [Fact] public void ChangeRefusesUnflaggedPackagesAChangedBuildAndGoneOnes(){string prop=Path.Combine(G.Box(),"system","build.prop"),build=File.ReadAllText(prop);var log=G.Select();G.Call("Scan");
        Assert.Equal(G.L("Сначала проверьте устройство."),Assert.Throws<Exception>(()=>G.Call("ChangePackage","com.example.player",true)).Message);
        // Rewriting build.prop changes the fingerprint that Select recorded, so the change is
        // refused as a reconnect or new build.
        File.WriteAllText(prop,"ro.build.fingerprint=Other/build:11/1:user/release-keys\n");
        Assert.Equal(G.L("Устройство переподключено или сборка изменилась. Повторите сканирование."),Assert.Throws<Exception>(()=>G.Call("ChangePackage","x.cpe",true)).Message);
        // Restoring the file shows that the refused disable left the package untouched.
        // Uninstalling it outside Guard then makes ChangePackage report it gone and drop it from
        // Targets.
        File.WriteAllText(prop,build);Assert.DoesNotContain("x.cpe",G.Shell("pm list packages -d --user 0"));
        G.Shell("pm uninstall --user 0 x.cpe");G.Call("ChangePackage","x.cpe",true);Assert.Contains(log,l=>l=="Пакет уже отсутствует.");Assert.Empty(G.Targets);}
    /// <summary>
    /// A notepad.exe script placed first on PATH writes its first argument to the seen file, and
    /// the test waits up to 5 s for it to hold the report path.
    /// </summary>
    [Fact] public void OpenReportStartsNotepadWithTheReport(){string bin=G.Temp(),seen=Path.Combine(bin,"seen"),report=Path.Combine(G.Temp(),"report.txt");File.WriteAllText(report,"x");
        File.WriteAllText(Path.Combine(bin,"notepad.exe"),"#!/bin/sh\necho \"$1\" > '"+seen+"'\n");G.Sh("chmod","+x '"+Path.Combine(bin,"notepad.exe")+"'");
        string path=Environment.GetEnvironmentVariable("PATH");Environment.SetEnvironmentVariable("PATH",bin+":"+path);
        try{using(Form w=G.Window()){w.GetType().GetField("lastReport",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(w,report);w.GetType().GetMethod("ControlsState",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(w,null);((Button)G.Get("open",w)).PerformClick();
            for(int i=0;i<50&&!File.Exists(seen);i++)System.Threading.Thread.Sleep(100);Assert.Equal(report,File.ReadAllText(seen).Trim());}}
        finally{Environment.SetEnvironmentVariable("PATH",path);}}
}

/// <summary>
/// These reach the port-5555 sweep and the box's network ports: they run only inside stubs/lan,
/// which names the box's address.
/// </summary>
public class Network {
    /// <summary>
    /// Fails with "run inside stubs/lan" when TVBOX_LAN_BOX is unset or empty.
    /// </summary>
    static string BoxIp{get{string ip=Environment.GetEnvironmentVariable("TVBOX_LAN_BOX");Assert.False(string.IsNullOrEmpty(ip),"run inside stubs/lan");return ip;}}
    /// <summary>
    /// Runs adb with these arguments, optional stdin input and a 45000 ms limit.
    /// </summary>
    static object Run(string args,string input=null){return G.Call("Run",args,input,45000,false);}
    /// <summary>
    /// The LAN box must appear exactly three times: as an mdns service, as a pairing service and
    /// through the sweep at port 5555. The USB box must also parse as STANDIN0001 on transport 1.
    /// </summary>
    [Fact] public void FindListsUsbMdnsAndSweptBoxes(){string ip=BoxIp;G.Box();G.Call("InstallTools");
        var states=G.Boxes(G.Call("Discover")).Select(b=>G.Get("State",b)+" "+G.Get("Address",b)).ToList();
        Assert.Contains(states,s=>s.StartsWith("mdns "+ip+":"));Assert.Contains(states,s=>s.StartsWith("pair "+ip+":"));Assert.Contains("network "+ip+":5555",states);Assert.Equal(3,states.Count);
        Assert.Contains(G.Boxes(G.Call("ParseBoxes",G.Call("Devices"))),b=>(string)G.Get("Address",b)=="STANDIN0001"&&(string)G.Get("Id",b)=="1"&&(string)G.Get("State",b)=="device");}
    /// <summary>
    /// Port 5555 answers, so the box is listed as Ready, while 5556 is closed and connect exits
    /// non-zero.
    /// </summary>
    [Fact] public void ConnectListsTheBoxReadyAndRefusesAClosedPort(){string ip=BoxIp;G.Box();G.Call("InstallTools");
        Assert.Equal(0,G.Get("Code",Run("connect "+ip+":5555")));
        Assert.Contains(G.Boxes(G.Call("ParseBoxes",G.Call("Devices"))),b=>(string)G.Get("Address",b)==ip+":5555"&&(bool)b.GetType().GetProperty("Ready",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(b));
        Assert.NotEqual(0,G.Get("Code",Run("connect "+ip+":5556")));}
    [Fact] public void PairAcceptsTheRightCodeOnly(){string ip=BoxIp;G.Call("InstallTools");
        // The pairing address comes from the _adb-tls-pairing._tcp line of mdns services. The
        // right code comes from PAIR_CODE or the default, and a wrong code must fail without any
        // success text.
        string pairing=Regex.Match((string)G.Get("Out",Run("mdns services")),"_adb-tls-pairing._tcp\\s+(\\S+)").Groups[1].Value;Assert.StartsWith(ip+":",pairing);
        Assert.Contains("Successfully paired",(string)G.Get("Out",Run("pair "+pairing,Environment.GetEnvironmentVariable("PAIR_CODE")??"482913")));
        object wrong=Run("pair "+pairing,"000000");Assert.NotEqual(0,G.Get("Code",wrong));Assert.DoesNotContain("Successfully",(string)G.Get("Out",wrong));}
}
