/*
 * Scans an Android TV box over ADB for known indicators and offers to disable or uninstall
 * packages that matched, behind a Windows Forms window. Main calls Init, which loads the UI
 * strings, the display preferences and a rule set (a signed cached feed if valid, else the
 * embedded TSV). The Window finds devices, then StartScan sets serial, transport and fingerprint
 * and calls Scan. Scan streams a shell script's tab-separated output through Follow and Parse into
 * Match, which fills Hits and Targets. ChangePackage acts only on Targets and only after a
 * complete scan. All of this state is static, written on pool threads and read on the UI thread
 * after each await.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Packages, Targets, Hits and the counters build up across Parse and Match calls, so Reset must
/// run before each scan or self-test stage.
/// </summary>
internal class Guard {
    static readonly Assembly App=Assembly.GetExecutingAssembly();
    /// <summary>
    /// Keyed "type|value" and holding four-field rows of type, value, family and source; Match,
    /// Scan and Catalog all read rows by these positions.
    /// </summary>
    static Dictionary<string,List<string[]>> Rules;
    static Regex netPattern;
    /// <summary>
    /// Package names reported by the current scan. Lookups are ordinal, so an owner is only
    /// accepted here with exactly the same case.
    /// </summary>
    static readonly HashSet<string> Packages=new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Packages offered for disable or uninstall. It is kept free of duplicates by the Contains
    /// checks in Match, and it is emptied when a scan is incomplete.
    /// </summary>
    static readonly List<string> Targets=new List<string>();
    /// <summary>
    /// Formatted match messages already reported. Each one is said once, and the count gives the
    /// number of matches in the summaries.
    /// </summary>
    static readonly HashSet<string> Hits=new HashSet<string>();
    /// <summary>
    /// Revision given to the embedded rules. VerifyRules rejects any feed revision below it.
    /// </summary>
    const long BuiltInRevision=2026110401;
    /// <summary>
    /// 4 MiB, enforced by ReadLimited for both the cached file and the download.
    /// </summary>
    const int MaxFeedBytes=4*1024*1024;
    static readonly string FeedUrl=Environment.GetEnvironmentVariable("TVBOXGUARD_FEED_URL")??"https://updates.example/tv-box-guard/rules/current.tzg";
    /// <summary>
    /// Cached signed feed. UpdateRules also creates a ".lock" file next to it.
    /// </summary>
    static readonly string FeedPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TvBoxGuard","current.tzg");
    /// <summary>
    /// Revision of the active Rules. UpdateRules compares downloads against it.
    /// </summary>
    static long rulesRevision=BuiltInRevision;
    sealed class RuleSet{internal long Revision;internal Dictionary<string,List<string[]>> Entries=new Dictionary<string,List<string[]>>(StringComparer.OrdinalIgnoreCase);}
    /// <summary>
    /// Reads an embedded resource as UTF-8 text. A missing resource yields a null stream, and the
    /// StreamReader constructor throws on that.
    /// </summary>
    static string Asset(string name){using(StreamReader r=new StreamReader(App.GetManifestResourceStream(name),Encoding.UTF8))return r.ReadToEnd();}
    static void Init(){LoadStrings();UseRules(CachedRules()??ParseRules(BuiltInRevision,Asset("rules.tsv")));netPattern=new Regex(@"(?<![a-zA-Z0-9_-])(?:[A-Za-z0-9_-]+\.)+[a-zA-Z0-9_-]+(?![a-zA-Z0-9_-])",RegexOptions.CultureInvariant);}
    /// <summary>
    /// Set by StartScan and the self-test. report is non-null only while a scan or package change
    /// is writing to the report file.
    /// </summary>
    static string adb,transport,serial,fingerprint;static StreamWriter report;
    /// <summary>
    /// done means the script printed DONE. scanComplete is set only at the very end of Scan and
    /// gates ChangePackage.
    /// </summary>
    static int packages,hashes,issues;static bool done,scanComplete;
    /// <summary>
    /// language indexes the three columns of a strings row; column 0 is the Russian key itself.
    /// </summary>
    static Action<string> LogMessage;static int language;
    /// <summary>
    /// Written by pool threads (Follow, Stage) and read by the UI timer. Each update replaces the
    /// whole Activity, so the reader never sees a message from one update with counts from another.
    /// </summary>
    static volatile Activity phase;
    sealed class Activity{public string Message;public int Count,Total;}
    /// <summary>
    /// Replaces C0 controls other than tab and LF, DEL, the C1 range, and the bidi embedding,
    /// override and isolate characters with spaces; null becomes "". Device output therefore cannot
    /// reorder or hide text in the log, console or report.
    /// </summary>
    static string Clean(string s){return Regex.Replace(s??"","[\\x00-\\x08\\x0b-\\x1f\\x7f-\\x9f\\u202a-\\u202e\\u2066-\\u2069]"," ");}
    /// <summary>
    /// Each message goes, cleaned, to the GUI log (if attached), the console and the open report.
    /// </summary>
    static void Say(string s){if(LogMessage!=null)LogMessage(Clean(s));s=Clean(s);Console.WriteLine(s);if(report!=null)report.WriteLine(s);}
    static string Ask(string prompt){Console.Write(prompt+" ");string l=Console.ReadLine();if(l==null)throw new EndOfStreamException();return l.Trim();}
    /// <summary>
    /// Allows only a leading letter, then letters, digits and "_" in at least two dot-separated
    /// segments, up to 200 chars. These names are pasted into pm command lines, so "x.cpe;reboot"
    /// is refused.
    /// </summary>
    static bool ValidPkg(string s){return Regex.IsMatch(s,@"\A[A-Za-z][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)+\z") && s.Length<=200;}
    /// <summary>
    /// Unpacks the bundled adb files into a folder per tools version. A file already present is
    /// skipped when its SHA-256 equals the resource's; hashing consumed the resource stream, so
    /// Position is reset before copying. New content goes to a random temp name and then replaces
    /// or moves into place, and the finally removes any leftover temp file. adb is set only after
    /// every file is handled.
    /// </summary>
    static void InstallTools(){string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TvBoxGuard","platform-tools-37.0.1");Directory.CreateDirectory(dir);foreach(string n in new[]{"adb.exe","AdbWinApi.dll","AdbWinUsbApi.dll","libwinpthread-1.dll","NOTICE.txt","CommunityLicense.txt"}){string path=Path.Combine(dir,n);using(Stream src=App.GetManifestResourceStream(n))using(SHA256 sha=SHA256.Create()){if(File.Exists(path)){using(FileStream old=File.OpenRead(path))if(sha.ComputeHash(old).SequenceEqual(sha.ComputeHash(src)))continue;src.Position=0;}string tmp=path+Guid.NewGuid().ToString("N");using(FileStream dst=File.Create(tmp))src.CopyTo(dst);try{if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}}adb=Path.Combine(dir,"adb.exe");}
    sealed class Result{public int Code;public string Out,Err;}
    /// <summary>
    /// Runs adb with its tools folder as working directory. timeout is in ms. stream routes stdout
    /// through Follow so that progress updates while the command runs.
    /// </summary>
    static Result Run(string args,string input=null,int timeout=45000,bool stream=false){
        var p=new ProcessStartInfo(adb,args){UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true,
            StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,
            WorkingDirectory=Path.GetDirectoryName(adb)};
        using(Process x=Process.Start(p)){
            // Both readers start before stdin is written, so a large output cannot fill a pipe and
            // stall the process while the input is still being sent.
            Task<string> oa=stream?Follow(x.StandardOutput):x.StandardOutput.ReadToEndAsync();
            Task<string> ea=x.StandardError.ReadToEndAsync();
            // CRLF becomes LF and a final newline is added, so the device shell never sees a stray
            // "\r" and the last command line is terminated.
            if(input!=null){byte[] b=Encoding.UTF8.GetBytes(input.Replace("\r\n","\n")+"\n");x.StandardInput.BaseStream.Write(b,0,b.Length);}
            // Closing stdin gives the remote shell end-of-input, which lets a script run through
            // "sh" finish.
            x.StandardInput.Close();
            var clock=Stopwatch.StartNew();
            // The timeout is checked only between 15 s waits, so a kill can lag by up to 15 s.
            // With the default 45000, the third check, at about 45 s, kills the process.
            while(!x.WaitForExit(15000)){
                if(clock.ElapsedMilliseconds>=timeout){try{x.Kill();}catch{}throw new Exception(L("Время ожидания ADB истекло. Проверка или действие не подтверждены."));}
                // Reassurance messages are shown only for long runs that have no streamed
                // progress.
                if(timeout>60000&&!stream)Say(L("ADB проверяет файлы, прошло ")+clock.Elapsed.ToString(@"mm\:ss"));
            }
            // Exit alone does not mean the output readers have drained, so they get 5 more seconds
            // before the call fails.
            if(!Task.WaitAll(new[]{oa,ea},5000))throw new Exception(L("ADB не закрыл канал вывода."));
            return new Result{Code=x.ExitCode,Out=oa.Result,Err=ea.Result};
        }
    }
    /// <summary>
    /// Sends cmd as stdin to "sh" on the device chosen by transport id. "-T" disables PTY
    /// allocation, so the output keeps plain line endings.
    /// </summary>
    static Result Shell(string cmd,int timeout=45000){return Run("-t "+transport+" shell -T sh",cmd,timeout);}
    /// <summary>
    /// Fails with cleaned stderr and stdout when the exit code is nonzero; otherwise returns stdout
    /// trimmed.
    /// </summary>
    static string Good(Result r){if(r.Code!=0)throw new Exception("ADB: "+Clean(r.Err+" "+r.Out).Trim());return r.Out.Trim();}
    /// <summary>
    /// Splits on both CR and LF and drops empty entries, so CRLF text yields one line per record.
    /// </summary>
    static IEnumerable<string> Lines(string s){return s.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);}
    /// <summary>
    /// Reports every rule row for a "type|value" key. The key lookup ignores case, but package rows
    /// must also equal the value exactly. owner becomes a Target only when it was listed as a
    /// package in this scan, is a valid name and is not already there; calls with a null owner
    /// never add Targets.
    /// </summary>
    static void Match(string type,string value,string evidence,string owner){
        List<string[]> hits;if(!Rules.TryGetValue(type+"|"+value,out hits))return;
        foreach(var r in hits)if(type=="package"&&r[1]!=value)continue;
        else{string msg="["+r[2]+"] "+type+" "+evidence+" | "+r[3];
            if(Hits.Add(msg)){if(r[2]=="DEMO / XCPE")Say(L("Демонстрационный образец XCPE. Безопасный тестовый пакет без исполняемого кода."));Say(msg);
                if(owner!=null&&Packages.Contains(owner)&&ValidPkg(owner)&&!Targets.Contains(owner))Targets.Add(owner);}}
    }
    /// <summary>
    /// Reads the script's records: "PKG\tname\tpath", "HASH\towner\thex\tpath" (lowercase hex of 32
    /// or 64 chars, which picks md5 or sha256), "FILE\tpath", "ERR\t…" and "DONE". A line with the
    /// wrong field count is ignored. Every ERR is counted, but only the first 12 are printed, each
    /// field passed through L.
    /// </summary>
    static void Parse(string data){foreach(string l in Lines(data)){var f=l.Split('\t');
        if(f[0]=="PKG"&&f.Length==3){packages++;if(ValidPkg(f[1])){Packages.Add(f[1]);Match("package",f[1],f[1]+L(" (имя; требуется оценка)"),f[1]);}}
        else if(f[0]=="HASH"&&f.Length==4&&Regex.IsMatch(f[2],@"\A(?:[0-9a-f]{32}|[0-9a-f]{64})\z")){hashes++;Match(f[2].Length==64?"sha256":"md5",f[2],f[2]+" "+f[3]+" ["+f[1]+"]",f[1]);}
        else if(f[0]=="FILE"&&f.Length==2)Match("file_path",f[1],f[1],null);
        else if(f[0]=="ERR"){issues++;if(issues<=12)Say(L("Пропуск: ")+string.Join(" ",f.Skip(1).Select(L)));}
        else if(l=="DONE")done=true;
    }}
    /// <summary>
    /// Each distinct lowercased token is checked once. IPs match as "ip"; other tokens are tried
    /// with each leading label removed in turn. Traced example: "a.b.example.com" checks
    /// "a.b.example.com", "b.example.com" and "example.com", then stops at "com", which has no dot.
    /// Network hits carry no owner, so they never add Targets.
    /// </summary>
    static void Net(string data,string origin){foreach(string v in netPattern.Matches(data).Cast<Match>().Select(m=>m.Value.ToLowerInvariant()).Distinct()){
        if(IPAddress.TryParse(v,out _))Match("ip",v,v+" ("+origin+L(", контекст)"),null);
        else for(string d=v;d.Contains(".");d=d.Substring(d.IndexOf('.')+1))Match("domain",d,v+" ("+origin+L(", контекст)"),null);
    }}
    static void Reset(){Packages.Clear();Targets.Clear();Hits.Clear();issues=hashes=packages=0;done=scanComplete=false;}
    static string Devices(){return Good(Run("devices -l",null,45000));}
    /// <summary>
    /// Matches a line whose first token is serial, whose state is "device", and whose transport_id
    /// is followed by whitespace or end of line, so id 12 does not match "transport_id:123".
    /// transport goes into the pattern as is; ParseBoxes captures only digits for it.
    /// </summary>
    static bool StillSame(string inventory){return Lines(inventory).Any(l=>l.Split((char[])null,StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()==serial && Regex.IsMatch(l,@"^\S+\s+device\s") && Regex.IsMatch(l,@"\btransport_id:"+transport+@"(?:\s|$)"));}
    /// <summary>
    /// Throws unless the same serial is still attached on the same transport and reports the same
    /// build fingerprint. This keeps results and package actions tied to the device that was
    /// scanned.
    /// </summary>
    static void Verify(){if(!StillSame(Devices())||fingerprint!=Good(Shell("getprop ro.build.fingerprint",45000)))throw new Exception(L("Устройство переподключено или сборка изменилась. Повторите сканирование."));}
    static bool Endpoint(string endpoint){string[] p=endpoint.Split(':');IPAddress ip;int port;return p.Length==2&&Regex.IsMatch(p[0],@"^\d{1,3}(\.\d{1,3}){3}$")&&IPAddress.TryParse(p[0],out ip)&&Regex.IsMatch(p[1],@"^\d{1,5}$")&&int.TryParse(p[1],out port)&&port>0&&port<65536;}
    /// <summary>
    /// A failing command counts as one skipped check; successful output is searched for network
    /// indicators and tagged with name.
    /// </summary>
    static void NetworkScan(string command,string name){Stage(name);Result r=Shell(command,45000);if(r.Code!=0){Say(L("Пропуск: ")+name+" — "+Clean(r.Err).Trim());issues++;return;}Net(r.Out,name);}

    static void Scan(){
        // Verify runs before anything is scanned, so a reconnected or reflashed box aborts the
        // scan instead of producing results for another device.
        Reset();Verify();Say(L("Устройство ")+serial+" | "+fingerprint+L("\nПроверяю APK пользователя 0 (включая системные и split APK), известные пути и доступные временные файлы. На медленных ТВ это занимает несколько минут."));
        // Takes the first row of each file_path key (every row in a list shares type and value).
        // It keeps absolute paths made only of safe characters and single-quotes them for the
        // script's placeholder.
        IEnumerable<string> files=Rules.Values.Select(x=>x[0]).Where(c=>c[0]=="file_path" && Regex.IsMatch(c[1],"\\A/[a-zA-Z0-9_./-]+\\z")).Select(c=>"'"+c[1]+"'").Distinct();
        string script=Asset("Scan.sh").Replace("__IOC_PATHS__",string.Join(" ",files));
        // Up to 30 minutes (1,800,000 ms) with streamed progress, since the script hashes APKs on
        // slow hardware.
        Result r=Run("-t "+transport+" shell -T sh",script,1800000,true);Parse(r.Out);
        // Without DONE, with a nonzero exit or with zero packages, Targets is cleared and
        // scanComplete stays false, so no package action becomes available.
        if(!done||r.Code!=0||packages==0){Say(L("Сканирование пакетов неполное. ")+r.Err);Targets.Clear();return;}
        Stage(L("Проверка процессов"));Result ps=Shell("ps -A -o NAME || ps",45000);
        // Takes the last column and strips any path: "/system/bin/foo" becomes "foo". The plain
        // "ps" fallback also ends each row with the name.
        if(ps.Code==0)foreach(string l in Lines(ps.Out)){string n=l.Split((char[])null,StringSplitOptions.RemoveEmptyEntries).LastOrDefault()??"";n=n.Substring(n.LastIndexOf('/')+1);Match("process",n,n+L(" (имя процесса)"),null);}
        else{issues++;Say(L("Пропуск: список процессов недоступен."));}
        NetworkScan("logcat -d -t 1500",L("последние записи logcat"));
        NetworkScan("ss -ntu || netstat -ntu",L("текущие соединения"));
        NetworkScan("cat /system/etc/hosts",L("файл hosts"));
        // Only a scan that reaches this line enables package changes.
        scanComplete=true;Say(L("Пакетов: ")+packages+L("; рассчитано хешей: ")+hashes+L("; совпадений: ")+Hits.Count+L("; пропущенных проверок: ")+issues+".");
        Say(L("Отсутствие совпадений не гарантирует чистоту. Закрытые каталоги, другие профили, скрытые модули и прошлый DNS-трафик могут быть недоступны."));
    }

    /// <summary>
    /// Requires an exact "package:" line, so "package:x.cpe.fake" does not count as "x.cpe".
    /// </summary>
    static bool Installed(string listing, string pkg){return Lines(listing).Any(l=>l=="package:"+pkg);}
    /// <summary>
    /// Checks the preconditions, verifies the device, confirms the package is present, runs pm,
    /// verifies again, then re-lists to confirm. A disable counts when the package appears in the
    /// disabled list (-d). An uninstall counts when the package is gone and the listing still has
    /// package lines, so empty output is not taken for success.
    /// </summary>
    static void ChangePackage(string pkg,bool disable){
        if(!scanComplete||!Targets.Contains(pkg)||!ValidPkg(pkg))throw new Exception(L("Сначала проверьте устройство."));
        string action=(disable?L("Отключение "):L("Удаление "))+pkg;Verify();
        // The pm filter argument can also list other names that contain pkg; Installed then needs
        // an exact line.
        if(!Installed(Good(Shell("pm list packages --user 0 "+pkg,45000)),pkg)){Say(L("Пакет уже отсутствует."));Targets.Remove(pkg);return;}
        Result r=Shell((disable?"pm disable-user --user 0 ":"pm uninstall --user 0 ")+pkg,45000);
        Say(L("Ответ Android: ")+r.Out.Trim()+" "+r.Err.Trim());Verify();
        string after=Good(Shell("pm list packages "+(disable?"-d ":"")+"--user 0",45000));
        bool changed=disable?Installed(after,pkg):(!Installed(after,pkg)&&Lines(after).Any(l=>l.StartsWith("package:")));
        // A confirmed uninstall drops the package from Targets. A disabled one stays there, and
        // the enable command is printed.
        if(r.Code==0&&changed){Say(L("Подтверждено для профиля 0: ")+action);if(disable)Say(L("Возврат через ADB: pm enable --user 0 ")+pkg);else Targets.Remove(pkg);}
        else Say(L("Результат не подтверждён. Android мог запретить операцию."));
    }

    /// <summary>
    /// Self-test with fixed fixtures. It returns 2 to 6 for the stage that failed, or 0 after
    /// extracting adb and printing "adb version". The Parse and Net expectations depend on the
    /// loaded rules matching the fixture values.
    /// </summary>
    static int Test(){
        Reset();Parse("PKG\tcom.example.clean\t/system/a.apk\nPKG\tx.cpe\t/system/b.apk\nHASH\tcom.example.clean\t3768f470934a111f1c3e3d098eb1392a3cb6f3e298ef5fd2a6309e6a98ee1e18\t/system/a.apk\nFILE\t/system/xbin/vo1d\nERR\tdenied\nDONE");
        if(!done||issues!=1||Targets.Count!=2||!Targets.Contains("x.cpe")||!Targets.Contains("com.example.clean"))return 2;
        // Reset between stages so that Hits and Targets from the package fixtures do not carry
        // over.
        Reset();Net("mqtt.szbboys.com.evil.invalid","fixture");if(Hits.Count!=0)return 3;
        Net("mqtt.szbboys.com:3885","fixture");if(Hits.Count==0||Targets.Count!=0)return 4;
        if(Endpoint("1.2.3.4:1;reboot")||ValidPkg("x.cpe;reboot")||Installed("package:x.cpe.fake","x.cpe")||!Endpoint("192.168.1.2:5555"))return 5;
        // Sets the static serial and transport directly, which is what StillSame compares against.
        serial="abc";transport="12";if(!StillSame("abc device product:box transport_id:12")||StillSame("abc device product:box transport_id:123")||StillSame("def device transport_id:12"))return 6;
        InstallTools();Console.WriteLine(Good(Run("version",null,45000)));Console.WriteLine("PASS");return 0;
    }

    /// <summary>
    /// Ready needs state "device" and a transport id. Entries found by mDNS or by port probing have
    /// no Id, so they become ready only after adb lists them.
    /// </summary>
    sealed class Box{internal string Address,Id,State,Name;internal bool Ready{get{return State=="device"&&!string.IsNullOrEmpty(Id);}}
        public override string ToString(){string status=Ready?L("Готова к проверке"):State=="unauthorized"?L("Подтвердите доступ на ТВ"):State=="offline"?L("Нет связи"):State=="pair"?L("Сопряжение по коду"):State=="network"?L("Открыт порт 5555"):L("Можно подключить");
            return (String.IsNullOrEmpty(Name)?"":Name.Replace('_',' ')+"   •   ")+Address+"   —   "+status;}}
    /// <summary>
    /// Only lines in state device, unauthorized or offline are kept, so adb's header line is
    /// skipped. A missing transport_id or model leaves an empty string.
    /// </summary>
    static List<Box> ParseBoxes(string listing){var list=new List<Box>();foreach(string line in Lines(listing)){
        Match head=Regex.Match(line,@"^(\S+)\s+(device|unauthorized|offline)(?:\s|$)");
        if(!head.Success)continue;
        list.Add(new Box{Address=head.Groups[1].Value,State=head.Groups[2].Value,
            Id=Regex.Match(line,@"\btransport_id:(\d+)").Groups[1].Value,
            Name=Regex.Match(line,@"\bmodel:(\S+)").Groups[1].Value});}return list;}
    /// <summary>
    /// Tests the IPv4 private ranges 10/8, 172.16/12 and 192.168/16 from the first two bytes.
    /// </summary>
    static bool Private(byte[] a){return a[0]==10||(a[0]==192&&a[1]==168)||(a[0]==172&&a[1]>=16&&a[1]<=31);}
    static IEnumerable<string> LocalHosts(){var hosts=new HashSet<string>();foreach(NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces()){if(iface.OperationalStatus!=OperationalStatus.Up||(iface.NetworkInterfaceType!=NetworkInterfaceType.Ethernet&&iface.NetworkInterfaceType!=NetworkInterfaceType.Wireless80211))continue;foreach(UnicastIPAddressInformation a in iface.GetIPProperties().UnicastAddresses){if(a.Address.AddressFamily!=AddressFamily.InterNetwork||a.IPv4Mask==null)continue;byte[] ip=a.Address.GetAddressBytes();if(!Private(ip))continue;int last=a.IPv4Mask.GetAddressBytes()[3];int network=ip[3]&last,end=network+(255-last);for(int h=network+1;h<end;h++)if(h!=ip[3])hosts.Add(ip[0]+"."+ip[1]+"."+ip[2]+"."+h);}}return hosts;}
    /// <summary>
    /// Merges adb's mDNS listing (third column must be an endpoint; pairing services get state
    /// "pair") with a TCP probe of port 5555 on each local host: 300 ms per host, 48 at a time.
    /// </summary>
    static List<Box> Discover(){var found=new ConcurrentBag<Box>();
        Result mdns=Run("mdns services",null,45000);
        foreach(string line in Lines(mdns.Out)){string[] f=Regex.Split(line.Trim(),@"\s+");
            if(f.Length>=3 && Endpoint(f[2]) && (f[1].Contains("_adb-tls-pairing")||f[1].Contains("_adb-tls-connect")||f[1].StartsWith("_adb._tcp",StringComparison.Ordinal)))found.Add(new Box{Address=f[2],Name="ADB Wi-Fi",State=f[1].Contains("pairing")?"pair":"mdns"});}
        IEnumerable<string> hosts=LocalHosts();
        var parallel=new ParallelOptions{MaxDegreeOfParallelism=48};
        Parallel.ForEach(hosts,parallel,host=>{try{using(TcpClient c=new TcpClient()){Task t=c.ConnectAsync(host,5555);if(t.Wait(300)&&c.Connected)found.Add(new Box{Address=host+":5555",State="network"});}}
            catch(AggregateException){}catch(SocketException){}});
        // Non-network entries sort first, and GroupBy keeps the first entry of each address, so an
        // mDNS entry wins over a port-probe entry for the same address.
        return found.OrderBy(b=>b.State=="network"?1:0).ThenBy(b=>b.Address).GroupBy(b=>b.Address).Select(g=>g.First()).ToList();}

    /// <summary>
    /// "--self-test" skips the GUI. Any exception from Init or the window, such as a missing
    /// resource or an invalid embedded rule file, is shown in a box and exits with 1.
    /// </summary>
    [STAThread] static int Main(string[] args){try{Init();
        if(args.Contains("--self-test"))return Test();
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Window());return 0;}
        catch(Exception ex){MessageBox.Show(Clean(ex.Message),"TV Box Guard",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}

    /// <summary>
    /// Keyed by the Russian text, which is also column 0; the value is the full three-column row.
    /// </summary>
    static readonly Dictionary<string,string[]> strings=new Dictionary<string,string[]>();
    static readonly string prefFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TvBoxGuard","display.ini");
    static bool dark=true;
    static readonly Color BaseDark=Color.FromArgb(18,23,30),PanelDark=Color.FromArgb(28,35,45),FieldDark=Color.FromArgb(36,45,57),LineDark=Color.FromArgb(65,79,95),TextDark=Color.FromArgb(229,236,243),MutedDark=Color.FromArgb(163,181,196),Mint=Color.FromArgb(98,222,191);
    /// <summary>
    /// A literal "\n" in ui.tsv becomes a newline, and any row without exactly three tab fields
    /// aborts startup. Preferences apply only for exactly two lines with a language from 0 to 2;
    /// anything other than "light" means dark. IO and access errors leave the defaults.
    /// </summary>
    static void LoadStrings(){foreach(string line in Lines(Asset("ui.tsv"))){string[] c=line.Replace("\\n","\n").Split('\t');if(c.Length!=3)throw new InvalidDataException("ui.tsv");strings[c[0]]=c;}
        try{if(File.Exists(prefFile)){string[] p=File.ReadAllLines(prefFile);int saved;if(p.Length==2&&int.TryParse(p[0],out saved)&&saved>=0&&saved<=2){language=saved;dark=p[1]!="light";}}}catch(IOException){}catch(UnauthorizedAccessException){}}
    static void SaveDisplay(){try{Directory.CreateDirectory(Path.GetDirectoryName(prefFile));File.WriteAllLines(prefFile,new[]{language.ToString(),dark?"dark":"light"});}catch(IOException){}catch(UnauthorizedAccessException){}}
    /// <summary>
    /// Falls back to the Russian text when no row exists for it.
    /// </summary>
    static string L(string ru){string[] v;return strings.TryGetValue(ru,out v)?v[language]:ru;}
    /// <summary>
    /// A fresh Activity has zero counts, so ShowActivity switches the bar to marquee.
    /// </summary>
    static void Stage(string s){phase=new Activity{Message=s};}

    /// <summary>
    /// Collects all output for Parse while publishing progress. "TOTAL\tn" sets the denominator,
    /// and each PKG line raises the count. Traced example: after TOTAL 200, the third PKG shows "3
    /// / 200" with that package name.
    /// </summary>
    static async Task<string> Follow(StreamReader input){
        StringBuilder all=new StringBuilder();string line;int count=0,total=0;
        while((line=await input.ReadLineAsync().ConfigureAwait(false))!=null){all.AppendLine(line);
            string[] f=line.Split('\t');
            if(f.Length==2&&f[0]=="TOTAL")int.TryParse(f[1],out total);
            else if(f.Length==3&&f[0]=="PKG"){phase=new Activity{Count=++count,Total=total,
                Message=L("Пакет")+" "+count+(total>0?" / "+total:"")+"   •   "+Clean(f[1])};}
            else if(line=="STAGE\tFILES")Stage(L("Проверка файлов"));
        }
        return all.ToString();
    }

    /// <summary>
    /// Every non-empty line must have four non-blank tab fields, a known type and at most 8192
    /// chars; one bad line rejects the whole set, as does an empty set. Rows with the same key
    /// accumulate in one list.
    /// </summary>
    static RuleSet ParseRules(long revision,string text){var set=new RuleSet{Revision=revision};
        foreach(string raw in text.Split('\n')){string line=raw.TrimEnd('\r');if(line.Length==0)continue;string[] c=line.Split('\t');
            if(c.Length!=4||line.Length>8192||Array.IndexOf(new[]{"domain","ip","file_path","package","process","md5","sha256"},c[0])<0||Array.Exists(c,String.IsNullOrWhiteSpace))throw new InvalidDataException("Invalid TSV");
            string key=c[0]+"|"+c[1];List<string[]> hits;if(!set.Entries.TryGetValue(key,out hits))set.Entries[key]=hits=new List<string[]>();hits.Add(c);}
        if(set.Entries.Count==0)throw new InvalidDataException("Empty database");return set;
    }
    /// <summary>
    /// The limit is checked before each write, so more than 4 MiB fails as soon as it is read.
    /// </summary>
    static byte[] ReadLimited(Stream stream){using(MemoryStream output=new MemoryStream()){byte[] b=new byte[16384];int r;while((r=stream.Read(b,0,b.Length))>0){if(output.Length+r>MaxFeedBytes)throw new InvalidDataException("Database too large");output.Write(b,0,r);}return output.ToArray();}}
    /// <summary>
    /// Expects a base64 signature line of 1 to 1024 bytes, then the payload. The payload must pass
    /// RSA PKCS#1 v1.5 SHA-256 against the embedded public key, then decode as strict UTF-8. Its
    /// first line must be exactly ten digits (NumberStyles.None rejects signs and spaces), forming
    /// a revision no lower than BuiltInRevision.
    /// </summary>
    static RuleSet VerifyRules(byte[] blob){int separator=Array.IndexOf(blob,(byte)10);if(separator<1||separator>1024)throw new InvalidDataException("Invalid signature header");byte[] sig=Convert.FromBase64String(Encoding.ASCII.GetString(blob,0,separator));byte[] payload=new byte[blob.Length-separator-1];Buffer.BlockCopy(blob,separator+1,payload,0,payload.Length);using(RSA rsa=RSA.Create()){rsa.FromXmlString(Asset("rules-public.xml"));if(!rsa.VerifyData(payload,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Invalid database signature");}string text=new UTF8Encoding(false,true).GetString(payload);int headerEnd=text.IndexOf('\n');long revision;if(headerEnd!=10||!long.TryParse(text.Substring(0,headerEnd),NumberStyles.None,CultureInfo.InvariantCulture,out revision)||revision<BuiltInRevision)throw new InvalidDataException("Invalid database revision");return ParseRules(revision,text.Substring(headerEnd+1));}
    /// <summary>
    /// A missing, unreadable, malformed or badly signed cache yields null so that Init can use the
    /// embedded rules; any other exception propagates.
    /// </summary>
    static RuleSet CachedRules(){try{using(FileStream f=File.OpenRead(FeedPath))return VerifyRules(ReadLimited(f));}catch(Exception ex){if(ex is IOException||ex is UnauthorizedAccessException||ex is InvalidDataException||ex is FormatException||ex is CryptographicException||ex is DecoderFallbackException)return null;throw;}}
    static void UseRules(RuleSet set){Rules=set.Entries;rulesRevision=set.Revision;}
    /// <summary>
    /// Downloads over TLS 1.2 with no redirects, 15 s timeouts and status 200 only, and verifies
    /// before touching disk. The ".lock" file, opened with FileShare.None, makes a second process
    /// fail with an IOException instead of writing concurrently. Under the lock, a cache at least
    /// as new is returned instead; a download no newer than the active rules returns null;
    /// otherwise the cache is replaced through a temp file.
    /// </summary>
    static RuleSet UpdateRules(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;HttpWebRequest request=(HttpWebRequest)WebRequest.Create(FeedUrl);request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;byte[] blob;using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK)throw new IOException(response.StatusCode.ToString());using(Stream stream=response.GetResponseStream())blob=ReadLimited(stream);}RuleSet set=VerifyRules(blob);Directory.CreateDirectory(Path.GetDirectoryName(FeedPath));using(FileStream cross=File.Open(FeedPath+".lock",FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){RuleSet cached=CachedRules();if(cached!=null&&cached.Revision>=set.Revision)return cached;if(set.Revision<=rulesRevision)return null;string tmp=FeedPath+"."+Guid.NewGuid().ToString("N");try{File.WriteAllBytes(tmp,blob);if(File.Exists(FeedPath))File.Replace(tmp,FeedPath,null);else File.Move(tmp,FeedPath);}finally{if(File.Exists(tmp))File.Delete(tmp);}}return set;}
    class Window:Form{
        readonly Color navy=Color.FromArgb(23,48,68),accent=Color.FromArgb(0,105,112);
        readonly Panel scanTab=new Panel{Dock=DockStyle.Fill},rulesTab=new Panel{Dock=DockStyle.Fill};
        readonly ComboBox device=new Picker(),target=new Picker();readonly TextBox address=new TextBox();
        readonly TextBox log=new TextBox(),filter=new TextBox();readonly ListView catalog=new ListView();readonly Label status=new Label(),total=new Label();
        readonly Label deviceHint=new Label();
        readonly Button start=new FlatButton(),search=new FlatButton(),connect=new FlatButton(),pair=new FlatButton();
        readonly Button disable=new FlatButton(),remove=new FlatButton(),open=new FlatButton();
        readonly ProgressBar progress=new ProgressBar();readonly Timer poll=new Timer{Interval=3200};
        /// <summary>
        /// busy is owned by Execute and refreshing by RefreshBoxes. scanned means the last scan of
        /// bound completed. changing blocks closing. rendering suppresses Selection while the
        /// device list is rebuilt.
        /// </summary>
        List<Box> nearby=new List<Box>();bool busy,available,refreshing,scanned,changing,rendering;
        /// <summary>
        /// bound is Key of the scanned device; package actions stay enabled only while the
        /// selection has that same key.
        /// </summary>
        string lastReport,bound;
        /// <summary>
        /// Text of the last rendered device list, used to skip rebuilds that would disturb the
        /// selection on every poll.
        /// </summary>
        string signature;
        readonly ComboBox languages=new Picker();readonly CheckBox night=new CheckBox();readonly Timer tracking=new Timer{Interval=200};
        /// <summary>
        /// Maps controls to their Russian key so that a language change can retranslate them.
        /// </summary>
        readonly Stopwatch scanClock=new Stopwatch();readonly Dictionary<Control,string> captions=new Dictionary<Control,string>();
        readonly Color canvas=BaseDark,surface=FieldDark,ink=TextDark;readonly Button navScan=new FlatButton(),navRules=new FlatButton();
        readonly Panel pageHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
        [DllImport("dwmapi.dll",PreserveSig=true)]static extern int DwmSetWindowAttribute(IntPtr h,int attr,ref int v,int size);
        [DllImport("uxtheme.dll",CharSet=CharSet.Unicode,PreserveSig=true)]static extern int SetWindowTheme(IntPtr h,string theme,string ids);
        static Label Caption(string s){return new Label{Text=s,AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(3,5,5,4)};}
        Label Section(string text){Label l=Caption(text);l.Font=new Font(Font.FontFamily,12,FontStyle.Bold);l.Margin=new Padding(3,9,3,5);return l;}
        static FlowLayoutPanel Row(){return new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Margin=Padding.Empty};}
        static void AddLine(TableLayoutPanel t,Control c,bool stretch=false){int r=t.RowCount++;t.RowStyles.Add(new RowStyle(stretch?SizeType.Percent:SizeType.AutoSize,stretch?100:0));t.Controls.Add(c,0,r);}
        static TableLayoutPanel Page(Panel t){TableLayoutPanel p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=0,Padding=new Padding(18,8,18,10),BackColor=Color.White};p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));t.Controls.Add(p);return p;}
        Panel EditField(TextBox box){Panel p=Inset(box,"field",new Padding(7,4,7,3));p.Dock=DockStyle.None;p.Width=box.Width+14;p.Height=box.PreferredHeight+7;p.Anchor=AnchorStyles.Left;return p;}
        void Btn(Button b,string text,bool primary=false){if(primary)b.Tag="primary";b.Text=text;b.AutoSize=true;b.AutoSizeMode=AutoSizeMode.GrowAndShrink;b.Padding=new Padding(9,3,9,3);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=primary?accent:Color.Silver;b.BackColor=primary?accent:Color.White;b.ForeColor=primary?Color.White:navy;}
        static void List(ComboBox c,int width){c.DropDownStyle=ComboBoxStyle.DropDownList;c.Width=width;c.Anchor=AnchorStyles.Left;}
        public Window() : this(true) {}
        /// <summary>
        /// With discovery set, Selection runs once when shown so that the hint text is filled in.
        /// </summary>
        internal Window(bool discovery) {
            Text=L("TV Box Guard • Проверка Android TV");Font=new Font("Segoe UI",10);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(990,735);MinimumSize=new Size(800,670);StartPosition=FormStartPosition.CenterScreen;
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=0,Margin=Padding.Empty};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Controls.Add(root);
            Label h=new Label{Text=L("TV Box Guard    /    Проверка Android TV"),Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.White,BackColor=navy,Padding=new Padding(14,10,8,10),AutoSize=true,Dock=DockStyle.Fill,Margin=Padding.Empty};AddHeader(root,h);
            AddNavigation(root);

            TableLayoutPanel t=Page(scanTab);
            AddLine(t,Section(L("1. Выберите приставку")));
            FlowLayoutPanel r1=Row();List(device,415);r1.Controls.Add(device);Btn(search,L("Найти приставки"),false);r1.Controls.Add(search);Btn(start,L("Начать проверку"),true);r1.Controls.Add(start);AddLine(t,r1);
            deviceHint.AutoSize=true;deviceHint.MaximumSize=new Size(800,0);deviceHint.ForeColor=accent;deviceHint.Margin=new Padding(4,2,4,9);AddLine(t,deviceHint);
            FlowLayoutPanel r2=Row();r2.Controls.Add(Caption(L("Адрес Wi-Fi")));address.Width=160;address.Anchor=AnchorStyles.Left;r2.Controls.Add(EditField(address));Btn(connect,L("Подключить"),false);r2.Controls.Add(connect);Btn(pair,L("Сопряжение по коду…"),false);r2.Controls.Add(pair);AddLine(t,r2);
            AddLine(t,Caption(L("IP можно ввести без порта (обычно 5555). Для беспроводной отладки укажите порт с экрана ТВ.")));

            AddLine(t,Section(L("2. Результаты проверки")));
            log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Vertical;log.Dock=DockStyle.Fill;log.BackColor=Color.FromArgb(246,249,250);
            log.Text=L("После проверки здесь появятся совпадения, их источники и сведения о пропущенных файлах.");AddLine(t,Inset(log,"logArea",new Padding(12,9,9,9)),true);
            FlowLayoutPanel r3=Row();Btn(open,L("Открыть отчёт"),false);r3.Controls.Add(open);r3.Controls.Add(Caption(L("Полный каталог индикаторов доступен во вкладке «Что ищет сканер».")));AddLine(t,r3);

            AddLine(t,Section(L("3. Действия с обнаруженным пакетом")));
            FlowLayoutPanel r4=Row();List(target,305);r4.Controls.Add(target);Btn(disable,L("Отключить…"),false);Btn(remove,L("Удалить из профиля…"),false);r4.Controls.Add(disable);r4.Controls.Add(remove);AddLine(t,r4);
            TableLayoutPanel statusBar=new TableLayoutPanel{ColumnCount=2,AutoSize=true,Dock=DockStyle.Fill,Padding=new Padding(8,1,8,3)};
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135));
            status.AutoSize=false;status.Height=32;status.AutoEllipsis=true;status.TextAlign=ContentAlignment.MiddleLeft;status.Dock=DockStyle.Fill;statusBar.Controls.Add(status,0,0);
            progress.Dock=DockStyle.Fill;progress.Margin=new Padding(5,8,5,8);progress.Height=14;statusBar.Controls.Add(progress,1,0);
            AddLine(root,statusBar);

            TableLayoutPanel r=Page(rulesTab);FlowLayoutPanel fr=Row();Button refresh=new FlatButton();Btn(refresh,L("Обновить базу"),false);fr.Controls.Add(refresh);Label revision=Caption("v"+Guard.rulesRevision);fr.Controls.Add(revision);AddLine(r,fr);
            // The update runs on a pool thread, and new rules are applied only when newer than the
            // active ones. Scan results are dropped then, since their Targets came from the old
            // rules.
            refresh.Click+=async delegate{await Execute(L("Проверка обновлений…"),async delegate{RuleSet set=await Task.Run(()=>Guard.UpdateRules());if(IsDisposed)return;if(set!=null&&set.Revision>Guard.rulesRevision){Guard.UseRules(set);scanned=false;target.Items.Clear();Catalog();revision.Text="v"+Guard.rulesRevision;}status.Text=L("База актуальна")+" · "+Guard.rulesRevision;});};
            AddLine(r,Caption(L("Совпадение имени или адреса требует проверки. Скрытые и недоступные через ADB файлы могут остаться незамеченными.")));
            FlowLayoutPanel fr2=Row();fr2.Controls.Add(Caption(L("Поиск по семейству, признаку или источнику")));filter.Width=240;fr2.Controls.Add(EditField(filter));fr2.Controls.Add(total);AddLine(r,fr2);
            catalog.View=View.Details;catalog.FullRowSelect=true;catalog.GridLines=false;catalog.BorderStyle=BorderStyle.None;catalog.Dock=DockStyle.Fill;
            catalog.Columns.Add(L("Семейство / кампания"),168);catalog.Columns.Add(L("Тип"),100);catalog.Columns.Add(L("Индикатор"),350);catalog.Columns.Add(L("Источник"),550);
            AddLine(r,catalog,true);filter.TextChanged+=delegate{Catalog();};Catalog();

            // Search first extracts adb. Once adb is ready, the poll timer refreshes the attached
            // list every 3.2 s without discovery.
            search.Click+=async delegate{if(!await PrepareAdb())return;await RefreshBoxes(true);};
            poll.Tick+=async delegate{await RefreshBoxes(false);};
            start.Click+=async delegate{await StartScan();};connect.Click+=async delegate{await Connect(false);};pair.Click+=async delegate{await Connect(true);};disable.Click+=async delegate{await Change(true);};remove.Click+=async delegate{await Change(false);};
            // Selection is not called while code is refilling the list.
            device.SelectedIndexChanged+=delegate{if(!rendering)Selection();};target.SelectedIndexChanged+=delegate{ControlsState();};
            // The report path is quoted so that a path with spaces reaches Notepad as one
            // argument.
            open.Click+=delegate{if(File.Exists(lastReport))Process.Start(new ProcessStartInfo("notepad.exe","\""+lastReport+"\"") { UseShellExecute=false });};
            // Say runs on pool threads, so appends are marshalled to the UI thread. Messages are
            // dropped before the handle exists or after disposal.
            LogMessage=delegate(string msg){if(IsHandleCreated&&!IsDisposed)BeginInvoke((Action)(delegate{log.AppendText(msg.Replace("\n",Environment.NewLine)+Environment.NewLine);}));};
            // Closing is refused while pm is running, so the operation's result is always logged.
            FormClosing+=delegate(object s,FormClosingEventArgs e){if(changing){e.Cancel=true;status.Text=L("Дождитесь ответа Android на операцию.");}};FormClosed+=delegate{poll.Stop();LogMessage=null;};
            if(discovery)Shown+=delegate{Selection();};
            SetupAppearance();ControlsState();
        }
        static string Kind(string k){switch(k){case "ip":return L("IP-адрес");case "domain":return L("Домен");case "package":return L("Пакет");case "process":return L("Процесс");case "file_path":return L("Путь");}return k.ToUpperInvariant();}
        /// <summary>
        /// An empty filter matches every row, since IndexOf("") is 0. Otherwise any of family, kind
        /// label, indicator or source must contain the text, ignoring case.
        /// </summary>
        void Catalog(){catalog.BeginUpdate();catalog.Items.Clear();string q=filter.Text.Trim();
            foreach(string[] c in Rules.Values.SelectMany(x=>x).OrderBy(x=>x[2]).ThenBy(x=>x[0])){string[] row={c[2],Kind(c[0]),c[1],c[3]};if(row.Any(x=>x.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0))catalog.Items.Add(new ListViewItem(row));}
            catalog.EndUpdate();total.Text=L("  Записей: ")+catalog.Items.Count;}
        Box Selected{get{return device.SelectedItem as Box;}}
        /// <summary>
        /// Search, connect and pair need no background work running. Scanning also needs adb and a
        /// ready selection. Package actions also need a completed scan of this same device key and
        /// a chosen target.
        /// </summary>
        void ControlsState(){bool idle=!busy&&!refreshing;bool usable=available&&idle;search.Enabled=connect.Enabled=pair.Enabled=idle;device.Enabled=usable;start.Enabled=usable&&Selected!=null&&Selected.Ready;bool changeable=usable&&scanned&&Selected!=null&&Key(Selected)==bound&&target.SelectedIndex>=0;disable.Enabled=remove.Enabled=changeable;languages.Enabled=!busy;open.Enabled=File.Exists(lastReport);progress.Style=busy||refreshing?ProgressBarStyle.Marquee:ProgressBarStyle.Blocks;}
        static string Key(Box b){return b==null?"":b.Address+"|"+b.Id;}
        /// <summary>
        /// Copies a valid endpoint into the address field and sets the hint by state. Results are
        /// discarded when the selection is not the scanned device or is no longer ready.
        /// </summary>
        void Selection(){Box b=Selected;if(b!=null&&Guard.Endpoint(b.Address))address.Text=b.Address;
            deviceHint.Text=b==null?L("Включите отладку на ТВ. Выберите «Найти приставки» или введите адрес Wi-Fi."):
                b.Ready?L("Приставка готова. Нажмите «Начать проверку»."):
                b.State=="unauthorized"?L("На экране ТВ разрешите отладку с этого компьютера. Статус обновится автоматически."):
                b.State=="pair"?L("На ТВ откройте сопряжение и нажмите «Сопряжение по коду…»."):
                b.State=="offline"?L("Нет связи. Проверьте Wi-Fi или USB и подключите приставку заново."):
                L("Выберите «Подключить» и подтвердите запрос на экране ТВ.");
            if(scanned&&(Key(b)!=bound||!b.Ready)){scanned=false;target.Items.Clear();}ControlsState();}

        /// <summary>
        /// Waits for a background refresh to end, then runs at most one operation; a call made
        /// while busy returns without running fn. Failures become a warning box, and busy is
        /// cleared in every case.
        /// </summary>
        async Task Execute(string message,Func<Task> fn){
            while(refreshing && !IsDisposed)await Task.Delay(50);
            if(busy||IsDisposed)return;
            busy=true;status.Text=message;ControlsState();
            try{await fn();}
            catch(Exception ex){if(!IsDisposed){status.Text=L("Не удалось завершить операцию.");MessageBox.Show(this,Clean(ex.Message),Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
            finally{busy=false;if(!IsDisposed)ControlsState();}}
        /// <summary>
        /// Extracts adb once. Polling starts only after extraction succeeds.
        /// </summary>
        async Task<bool> PrepareAdb(){
            if(!available)await Execute(L("Подготовка встроенного ADB…"),async delegate{await Task.Run(Guard.InstallTools);if(IsDisposed)return;available=true;poll.Start();});
            return available&&!IsDisposed;
        }
        /// <summary>
        /// full also runs discovery. Entries listed by adb replace discovered ones with the same
        /// address. The picker is rebuilt only when the rendered text changed, keeping the old
        /// address, else the first ready box, else the first entry.
        /// </summary>
        async Task RefreshBoxes(bool full){
            if(!available||busy||refreshing||IsDisposed)return;refreshing=true;if(full){status.Text=L("Поиск USB и Wi-Fi в локальной сети…");ControlsState();}
            try{
                if(full)nearby=await Task.Run(()=>Guard.Discover());
                var attached=(await Task.Run(()=>Guard.ParseBoxes(Guard.Devices()))).ToList();
                if(IsDisposed)return;
                var entries=attached.Concat(nearby.Where(b=>!attached.Any(d=>d.Address==b.Address))).ToList();
                string next=String.Join("\n",entries.Select(b=>Key(b)+b.ToString()));
                if(signature!=next){Box old=Selected;signature=next;rendering=true;
                    device.Items.Clear();device.Items.AddRange(entries.Cast<object>().ToArray());
                    Box b=entries.FirstOrDefault(x=>old!=null&&x.Address==old.Address)??entries.FirstOrDefault(x=>x.Ready)??entries.FirstOrDefault();
                    device.SelectedItem=b;rendering=false;Selection();}
                if(full)status.Text=entries.Count==0?L("Приставки не найдены. Можно подключиться по IP."):L("Поиск завершён. Найдено: ")+entries.Count;
            }catch(Exception ex){if(!IsDisposed)status.Text=L("Ошибка поиска: ")+Clean(ex.Message);}
            finally{refreshing=false;if(!IsDisposed)ControlsState();}
        }
        async Task Connect(bool pairing){
            // The default port 5555 is added only for connect; pairing uses the port shown on the
            // TV.
            string addr=address.Text.Trim();if(!addr.Contains(":") && !pairing)addr+=":5555";string code=null;
            if(pairing){using(Form f=new Form{Text=L("Сопряжение по Wi-Fi"),StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(450,175),Font=Font,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
                // The dialog prefills the address, limits the code to six characters, and returns
                // without action unless OK is pressed.
                Label info=Caption(L("На ТВ выберите «Сопряжение с помощью кода»."));info.Location=new Point(12,8);f.Controls.Add(info);Label l1=Caption(L("IP и порт сопряжения"));l1.Location=new Point(12,42);f.Controls.Add(l1);TextBox addressBox=new TextBox{Text=addr,Location=new Point(205,40),Width=215};f.Controls.Add(addressBox);Label l2=Caption(L("Шестизначный код"));l2.Location=new Point(12,80);f.Controls.Add(l2);TextBox codeBox=new TextBox{Location=new Point(205,78),Width=120,MaxLength=6};f.Controls.Add(codeBox);Button ok=new Button{Text=L("Сопрячь"),DialogResult=DialogResult.OK,Location=new Point(205,119),Width=120};f.Controls.Add(ok);f.AcceptButton=ok;PaintTheme(f);if(f.ShowDialog(this)!=DialogResult.OK)return;addr=addressBox.Text.Trim();code=codeBox.Text.Trim();}}
            if(!Endpoint(addr)||(pairing&&!Regex.IsMatch(code,@"^[0-9]{6}$"))){MessageBox.Show(this,L("Введите IPv4 и порт с экрана приставки. Для сопряжения нужен также шестизначный код."),L("Проверьте адрес"));return;}
            if(!await PrepareAdb())return;
            await Execute(L("Подключение к ")+addr+"…",async delegate{
                // For pairing, the code is sent to adb on stdin; for connect, code is null and
                // nothing is written.
                Result r=await Task.Run(()=>Guard.Run((pairing?"pair ":"connect ")+addr,code));
                // Output mentioning "authenticate" means the TV is waiting for approval, so the
                // user is told to confirm on screen.
                string line=Clean(r.Out+" "+r.Err).Trim();status.Text=line.IndexOf("authenticate",StringComparison.OrdinalIgnoreCase)>=0?L("Подтвердите запрос на экране ТВ."):line;
                if(pairing&&line.IndexOf("successfully paired",StringComparison.OrdinalIgnoreCase)>=0){status.Text=L("Сопряжено. Введите порт подключения с главного экрана беспроводной отладки и нажмите «Подключить».");MessageBox.Show(this,status.Text,Text);}});
            await RefreshBoxes(false);
        }
        async Task StartScan(){
            Box b=Selected;if(b==null||!b.Ready)return;
            await Execute(L("Идёт проверка ")+b+"…",async delegate{
                // Binds the static serial and transport to the selected box before any device
                // command runs.
                scanned=false;target.Items.Clear();log.Clear();bound=Key(b);Guard.serial=b.Address;Guard.transport=b.Id;
                string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TvBoxGuard","Reports");Directory.CreateDirectory(dir);
                // Name uses local date and time plus five hex characters so that two scans in one
                // second do not collide.
                lastReport=Path.Combine(dir,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,5)+".txt");
                StartTracking();
                try{
                    // The report is UTF-8 with BOM. report points to it only within this block and
                    // is cleared in finally even if the scan throws.
                    await Task.Run(delegate{using(StreamWriter w=new StreamWriter(lastReport,false,new UTF8Encoding(true))){report=w;try{
                        // An empty fingerprint aborts the scan, because Verify compares later
                        // readings with this value.
                        fingerprint=Guard.Good(Guard.Shell("getprop ro.build.fingerprint",45000));if(String.IsNullOrEmpty(fingerprint))throw new Exception(L("Приставка не сообщила сборку."));Guard.Scan();
                    }finally{report=null;}}});
                }finally{StopTracking();}
                if(IsDisposed)return;
                // scanned copies scanComplete, so an incomplete scan leaves package actions
                // disabled.
                scanned=scanComplete;target.Items.AddRange(Targets.Cast<object>().ToArray());if(target.Items.Count>0)target.SelectedIndex=0;
                status.Text=scanned?L("Проверено пакетов: ")+packages+L("   •   Совпадений: ")+Hits.Count+L("   •   Пропущено проверок: ")+issues:L("Неполная проверка. Подробности в отчёте.");
            });
        }
        void StartTracking(){Stage(L("Получение списка пакетов"));scanClock.Restart();ShowActivity();tracking.Start();}
        /// <summary>
        /// Shows completed packages: at count 3 of 200 the bar value is 2, clamped to the 0..Total
        /// range.
        /// </summary>
        void ShowActivity(){Activity a=phase;if(a==null)return;status.Text=scanClock.Elapsed.ToString(@"mm\:ss")+"   •   "+a.Message;progress.Style=a.Total>0?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;if(a.Total>0){progress.Maximum=a.Total;progress.Value=Math.Min(a.Total,Math.Max(0,a.Count-1));}}
        /// <summary>
        /// The bar fills only when the scan completed; otherwise it returns to 0.
        /// </summary>
        void StopTracking(){tracking.Stop();scanClock.Stop();progress.Style=ProgressBarStyle.Blocks;progress.Value=scanComplete?progress.Maximum:0;}
        async Task Change(bool off){
            // Refuses when the selected device is no longer the scanned one.
            string pkg=target.SelectedItem as string;if(!scanned||pkg==null||Key(Selected)!=bound)return;
            string word=off?L("Отключить"):L("Удалить из профиля");
            // The default button is No, and uninstall mentions that a system APK stays in the
            // firmware.
            if(MessageBox.Show(this,word+" "+pkg+L("?\n\nПриставка: ")+Selected+L("\nПользователь Android: 0\n\n")+(off?L("Приложение перестанет работать. Это может нарушить работу ТВ."):L("Могут быть удалены данные приложения и нарушена работа ТВ. Системный APK останется в прошивке."))
                ,L("Подтверждение действия"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            await Execute(word+" "+pkg+"…",async delegate{
                changing=true;
                try{
                    // The package change appends to the same report as the scan.
                    await Task.Run(delegate{using(StreamWriter w=File.AppendText(lastReport)){report=w;try{Guard.ChangePackage(pkg,off);}finally{report=null;}}});
                    // ChangePackage removes pkg from Targets when it is uninstalled or already
                    // gone, and the picker follows.
                    if(!Targets.Contains(pkg))target.Items.Remove(pkg);
                    status.Text=L("Ответ Android записан в результаты проверки.");
                }finally{changing=false;}});
        }
        void AddHeader(TableLayoutPanel root,Label title){TableLayoutPanel row=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,BackColor=navy,Tag="header",Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330));title.Tag="header";row.Controls.Add(title,0,0);
            FlowLayoutPanel tools=Row();tools.Tag="header";tools.WrapContents=false;tools.Dock=DockStyle.Fill;tools.AutoSizeMode=AutoSizeMode.GrowAndShrink;tools.Padding=new Padding(4,7,7,3);
            Label languageLabel=Caption(L("Язык"));languageLabel.Tag="header";tools.Controls.Add(languageLabel);languages.DropDownStyle=ComboBoxStyle.DropDownList;languages.Width=104;languages.Items.AddRange(new[]{"Русский","English","Українська"});languages.SelectedIndex=language;languages.Anchor=AnchorStyles.Left;tools.Controls.Add(languages);
            night.Anchor=AnchorStyles.Left;night.AutoSize=true;night.Tag="header";night.Text=L("Тёмная тема");night.Checked=dark;tools.Controls.Add(night);
            row.Controls.Add(tools,1,0);AddLine(root,row);}
        /// <summary>
        /// Yields every descendant depth-first, parent before children.
        /// </summary>
        static IEnumerable<Control> Desc(Control c){foreach(Control k in c.Controls){yield return k;foreach(Control x in Desc(k))yield return x;}}
        /// <summary>
        /// In light mode the default painting is used. In dark mode, fill and text colours follow
        /// enabled state, hover and the Tag ("primary", "nav", "current"); the current tab gets a
        /// mint underline.
        /// </summary>
        sealed class FlatButton:Button{protected override void OnPaint(PaintEventArgs e){if(!dark){base.OnPaint(e);return;}bool hover=Enabled&&ClientRectangle.Contains(PointToClient(Cursor.Position));bool primary=Equals(Tag,"primary");bool tab=Equals(Tag,"nav")||Equals(Tag,"current");Color fill=tab?BaseDark:!Enabled?PanelDark:primary?Mint:FieldDark;if(hover)fill=primary?Color.FromArgb(136,239,213):Color.FromArgb(48,60,73);e.Graphics.Clear(fill);if(!tab&&!primary&&Enabled)using(Pen p=new Pen(LineDark))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);if(Equals(Tag,"current"))using(SolidBrush b=new SolidBrush(Mint))e.Graphics.FillRectangle(b,0,Height-3,Width,3);Color fore=!Enabled?Color.FromArgb(135,150,166):primary?BaseDark:Equals(Tag,"current")?Mint:TextDark;TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,fore,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-4,-4),fore,fill);}}
        sealed class Picker:ComboBox{
            public Picker(){DrawMode=DrawMode.OwnerDrawFixed;FlatStyle=FlatStyle.Flat;}
            protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);ItemHeight=Font.Height+6;}
            /// <summary>
            /// Dark mode fills items itself with the selection colour and draws text without
            /// "&amp;" prefixes.
            /// </summary>
            protected override void OnDrawItem(DrawItemEventArgs e){if(e.Index<0)return;
                if(!dark){base.OnDrawItem(e);e.DrawBackground();TextRenderer.DrawText(e.Graphics,GetItemText(Items[e.Index]),Font,e.Bounds,e.ForeColor,TextFormatFlags.VerticalCenter);return;}
                bool selected=(e.State&DrawItemState.Selected)!=0;
                using(SolidBrush b=new SolidBrush(selected?LineDark:FieldDark))e.Graphics.FillRectangle(b,e.Bounds);
                TextRenderer.DrawText(e.Graphics,GetItemText(Items[e.Index]),Font,Rectangle.Inflate(e.Bounds,-5,0),Enabled?TextDark:MutedDark,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);
            }
            /// <summary>
            /// Draws the closed box: background, the selected text clipped before the arrow area, a
            /// border that is mint when focused, and a chevron.
            /// </summary>
            void DrawClosed(Graphics g){Rectangle r=ClientRectangle;if(r.Width<10||r.Height<5)return;g.Clear(Enabled?FieldDark:PanelDark);
                int arrow=Math.Max(24,Font.Height+8);
                TextRenderer.DrawText(g,SelectedItem==null?"":GetItemText(SelectedItem),Font,new Rectangle(7,0,Math.Max(1,Width-arrow-9),Height),Enabled?TextDark:MutedDark,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);
                using(Pen border=new Pen(Focused?Mint:LineDark))g.DrawRectangle(border,0,0,Width-1,Height-1);
                int x=Width-arrow/2,y=Height/2;g.SmoothingMode=SmoothingMode.AntiAlias;using(Pen p=new Pen(Enabled?TextDark:LineDark,1.5f))g.DrawLines(p,new[]{new Point(x-4,y-2),new Point(x,y+2),new Point(x+4,y-2)});}
            /// <summary>
            /// The base handler paints first, then in dark mode the closed box is redrawn over it.
            /// For the two other handled messages, a nonzero WParam is used as the device context
            /// to draw into.
            /// </summary>
            protected override void WndProc(ref Message m){base.WndProc(ref m);if(!dark||IsDisposed)return;
                if(m.Msg==0x0F){using(Graphics g=CreateGraphics())DrawClosed(g);}
                else if((m.Msg==0x0317||m.Msg==0x0318)&&m.WParam!=IntPtr.Zero)using(Graphics g=Graphics.FromHdc(m.WParam))DrawClosed(g);}
        }
        void SetupAppearance(){
            // Reverse-looks up each control's current text in the strings table; only texts that
            // exactly match an entry become retranslatable.
            foreach(Control c in Desc(this))if(c==log||c is Form||c is Button||c is CheckBox||c is TabPage||c is Label){
                string key=strings.FirstOrDefault(p=>p.Value[language]==c.Text).Key;if(key!=null)captions[c]=key;}
            catalog.OwnerDraw=true;
            catalog.DrawColumnHeader+=delegate(object s,DrawListViewColumnHeaderEventArgs e){using(SolidBrush b=new SolidBrush(dark?surface:SystemColors.Control))e.Graphics.FillRectangle(b,e.Bounds);TextRenderer.DrawText(e.Graphics,e.Header.Text,Font,Rectangle.Inflate(e.Bounds,-3,0),dark?ink:navy,TextFormatFlags.VerticalCenter);};
            catalog.DrawItem+=delegate(object s,DrawListViewItemEventArgs e){e.DrawDefault=true;};catalog.DrawSubItem+=delegate(object s,DrawListViewSubItemEventArgs e){e.DrawDefault=true;};
            languages.SelectedIndexChanged+=delegate{
                if(languages.SelectedIndex<0)return;
                // The log placeholder is retranslated only before any report exists, so scan
                // output is never overwritten.
                bool resetLog=lastReport==null;language=languages.SelectedIndex;SaveDisplay();SuspendLayout();
                foreach(KeyValuePair<Control,string> pair in captions)if(pair.Key!=log||resetLog)pair.Key.Text=L(pair.Value);
                int i=0;foreach(string s in new[]{"Семейство / кампания","Тип","Индикатор","Источник"})catalog.Columns[i++].Text=L(s);
                // Items are re-added so that each Box's ToString is read again in the new
                // language.
                Box old=Selected;object[] devices=device.Items.Cast<object>().ToArray();rendering=true;device.BeginUpdate();device.Items.Clear();device.Items.AddRange(devices);device.SelectedItem=old;device.EndUpdate();rendering=false;
                string savedAddress=address.Text;
                // Selection overwrites the address field with the selected endpoint, so the user's
                // typed value is restored afterwards.
                Selection();address.Text=savedAddress;Catalog();navScan.Text=L("   Проверка   ").Trim();navRules.Text=L("   Что ищет сканер   ").Trim();ResumeLayout(true);
                status.Text=scanned?L("Проверено пакетов: ")+packages+L("   •   Совпадений: ")+Hits.Count+L("   •   Пропущено проверок: ")+issues:L("Готово");
            };
            night.CheckedChanged+=delegate{dark=night.Checked;SaveDisplay();PaintTheme(this);};
            tracking.Tick+=delegate{ShowActivity();};FormClosed+=delegate{tracking.Stop();};
            PaintTheme(this);
        }
        void PaintTheme(Form form){
            form.SuspendLayout();
            // Header controls keep white text on navy (or a dark panel). The log and its inset,
            // the text fields and the native controls get their own shades, and native controls
            // also get the matching system theme.
            foreach(Control c in Desc(form)){bool header=Equals(c.Tag,"header");
                bool native=c is TextBox||c is ListView||c is ComboBox;
                c.ForeColor=header?Color.White:dark?ink:navy;
                c.BackColor=header?(dark?PanelDark:navy):
                    dark?(c==log||Equals(c.Tag,"logArea")?PanelDark:native||Equals(c.Tag,"field")?surface:canvas):
                    c==log||Equals(c.Tag,"logArea")||Equals(c.Tag,"field")||c==address||c==filter?Color.FromArgb(241,245,247):Color.White;
                if(c==address||c==filter||c==log)((TextBox)c).BorderStyle=BorderStyle.None;
                Button b=c as Button;if(b!=null){b.FlatStyle=FlatStyle.Flat;b.BackColor=c==start?accent:(dark?surface:Color.White);b.ForeColor=c==start||dark?Color.White:navy;b.FlatAppearance.BorderColor=dark?Color.DimGray:Color.Silver;}
                if(c is ComboBox)((ComboBox)c).FlatStyle=FlatStyle.Flat;if(c==deviceHint)c.ForeColor=dark?Color.FromArgb(122,218,209):accent;
                if(native)SetWindowTheme(c.Handle,dark?"DarkMode_Explorer":"Explorer",null);}
            // Asks the desktop window manager to set a window attribute to 1 in dark mode, 0
            // otherwise. Repainting the tabs reapplies their colours for the current page.
            int use=dark?1:0;DwmSetWindowAttribute(form.Handle,20,ref use,4);form.ResumeLayout(true);if(form==this)ShowPage(Equals(navScan.Tag,"current"));form.Invalidate(true);}
        void AddNavigation(TableLayoutPanel root){FlowLayoutPanel nav=Row();nav.Margin=Padding.Empty;nav.Padding=new Padding(15,0,0,0);nav.Tag="nav";
            // Tab captions are trimmed after translation, so padding spaces in the table do not
            // reach the buttons.
            Btn(navScan,L("   Проверка   ").Trim(),false);Btn(navRules,L("   Что ищет сканер   ").Trim(),false);
            foreach(Button b in new[]{navScan,navRules}){b.Padding=new Padding(15,4,15,5);b.Margin=Padding.Empty;b.FlatAppearance.BorderSize=0;nav.Controls.Add(b);}
            AddLine(root,nav);
            pageHost.Controls.Add(scanTab);pageHost.Controls.Add(rulesTab);AddLine(root,pageHost,true);
            navScan.Click+=delegate{ShowPage(true);};navRules.Click+=delegate{ShowPage(false);};ShowPage(true);
        }
        /// <summary>
        /// The Tag drives FlatButton's dark painting, and BackColor is used for the light theme;
        /// both tabs are invalidated to repaint.
        /// </summary>
        void ShowPage(bool scan){scanTab.Visible=scan;rulesTab.Visible=!scan;navScan.Tag=scan?"current":"nav";navRules.Tag=scan?"nav":"current";navScan.BackColor=scan?(dark?BaseDark:Color.FromArgb(216,239,235)):(dark?BaseDark:Color.White);navRules.BackColor=!scan?(dark?BaseDark:Color.FromArgb(216,239,235)):(dark?BaseDark:Color.White);navScan.Invalidate();navRules.Invalidate();}
        /// <summary>
        /// Wraps a control in a padded panel whose Tag lets PaintTheme colour it like a field or
        /// the log area.
        /// </summary>
        static Panel Inset(Control c,string key,Padding pad){Panel p=new Panel{Dock=DockStyle.Fill,Padding=pad,Tag=key,Margin=new Padding(3)};c.Dock=DockStyle.Fill;c.Margin=Padding.Empty;p.Controls.Add(c);return p;}
    }
}
