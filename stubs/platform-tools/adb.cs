// Stand-in for adb.exe of Android SDK Platform-Tools: answers the commands TV Box Guard calls. The
// box attached over USB is the folder named by TVBOX_BOX, run under bubblewrap; boxes on the
// network (stubs/lan) are reached over TCP, and the addresses connected stay in connected.txt
// beside this program, as adb's server keeps them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

static class Adb {
    const string Serial="STANDIN0001",Props="product:standin_tv model:Stand_in_TV device:standin";
    static readonly string Box=Environment.GetEnvironmentVariable("TVBOX_BOX"),Saved=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"connected.txt");
    static List<string> Connected(){return File.Exists(Saved)?File.ReadAllLines(Saved).Where(l=>l.Length>0).ToList():new List<string>();}
    static int Main(string[] a){string cmd=string.Join(" ",a);
        if(cmd=="version"){Console.WriteLine("Android Debug Bridge version 1.0.41\nVersion 37.0.1-stand-in\nInstalled as "+typeof(Adb).Assembly.Location);return 0;}
        if(cmd=="devices -l"){Console.WriteLine("List of devices attached");if(Directory.Exists(Box))Console.WriteLine(Serial+"\tdevice usb:1-1 "+Props+" transport_id:1");
            List<string> c=Connected();for(int i=0;i<c.Count;i++)Console.WriteLine(c[i]+"\tdevice "+Props+" transport_id:"+(i+2));Console.WriteLine();return 0;}
        if(cmd=="mdns services"){Console.WriteLine("List of discovered mdns services");foreach(string l in Browse())Console.WriteLine(l);return 0;}
        if(a.Length==2&&a[0]=="connect"){string reply=Ask(a[1],null);
            if(reply!="device"){Console.WriteLine("failed to connect to '"+a[1]+"': Connection refused");return 1;}
            List<string> c=Connected();if(c.Contains(a[1])){Console.WriteLine("already connected to "+a[1]);return 0;}
            File.AppendAllText(Saved,a[1]+"\n");Console.WriteLine("connected to "+a[1]);return 0;}
        if(a.Length==2&&a[0]=="pair"){Console.Write("Enter pairing code: ");string reply=Ask(a[1],(Console.In.ReadLine()??"").Trim());
            if(reply=="ok"){Console.WriteLine("Successfully paired to "+a[1]+" [guid=adb-"+Serial+"-standin]");return 0;}
            Console.WriteLine("Failed: Wrong password or connection was dropped.");return 1;}
        if(a.Length==5&&a[0]=="-t"&&a[2]=="shell"&&a[3]=="-T"&&a[4]=="sh"){int id;
            if(!int.TryParse(a[1],out id)||!(id==1&&Directory.Exists(Box)||id>=2&&id-2<Connected().Count&&Directory.Exists(Box))){Console.Error.WriteLine("adb: error: no device with transport id '"+a[1]+"'");return 1;}
            return Shell(Console.In.ReadToEnd());}
        Console.Error.WriteLine("adb: unknown command "+cmd);return 1;}
    /// <summary>
    /// The script runs with the box's own /system and /data over this machine's /usr, so the box's
    /// pm, getprop, logcat, ps and ss come first on PATH, as on Android.
    /// </summary>
    static int Shell(string script){string root=Path.GetFullPath(Box);
        var p=new ProcessStartInfo("bwrap","--die-with-parent --ro-bind /usr /usr --symlink usr/bin /bin --symlink usr/lib /lib --symlink usr/lib64 /lib64 --ro-bind '"+root+"/system' /system --bind '"+root+"/data' /data --proc /proc --dev /dev --tmpfs /tmp --chdir / --clearenv --setenv PATH /system/bin:/system/xbin:/usr/bin:/bin sh"){UseShellExecute=false,RedirectStandardInput=true};
        using(Process x=Process.Start(p)){byte[] b=new UTF8Encoding(false).GetBytes(script);x.StandardInput.BaseStream.Write(b,0,b.Length);x.StandardInput.Close();x.WaitForExit();return x.ExitCode;}}
    /// <summary>
    /// One line to the box's port and its one-line answer: the banner of a connect port, or the
    /// verdict of a pairing port on the code sent.
    /// </summary>
    static string Ask(string address,string send){int colon=address.LastIndexOf(':'),port;IPAddress ip;
        if(colon<1||!IPAddress.TryParse(address.Substring(0,colon),out ip)||!int.TryParse(address.Substring(colon+1),out port))return null;
        try{using(var c=new TcpClient()){if(!c.ConnectAsync(ip,port).Wait(3000))return null;c.ReceiveTimeout=3000;var s=c.GetStream();
            if(send!=null){byte[] b=Encoding.ASCII.GetBytes(send+"\n");s.Write(b,0,b.Length);}
            return new StreamReader(s,Encoding.ASCII).ReadLine()?.Trim();}}catch(Exception){return null;}}
    /// <summary>
    /// Asks each private IPv4 network this computer is on for adb services with one broadcast to
    /// port 5353, and lists the "name type address:port" lines the boxes answer within a second.
    /// </summary>
    static IEnumerable<string> Browse(){var lines=new List<string>();
        foreach(var u in NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses)){
            if(u.Address.AddressFamily!=AddressFamily.InterNetwork||u.IPv4Mask==null||IPAddress.IsLoopback(u.Address))continue;
            byte[] ip=u.Address.GetAddressBytes(),mask=u.IPv4Mask.GetAddressBytes();for(int i=0;i<4;i++)ip[i]|=(byte)~mask[i];
            using(var udp=new UdpClient(new IPEndPoint(u.Address,0)){EnableBroadcast=true}){byte[] q=Encoding.ASCII.GetBytes("_adb._tcp.local\n");udp.Send(q,q.Length,new IPEndPoint(new IPAddress(ip),5353));
                var clock=Stopwatch.StartNew();while(clock.ElapsedMilliseconds<1000){var r=udp.ReceiveAsync();if(!r.Wait(1000-(int)Math.Min(999,clock.ElapsedMilliseconds)))break;
                    lines.AddRange(Encoding.ASCII.GetString(r.Result.Buffer).Split('\n').Where(l=>l.Trim().Length>0));}}}
        return lines.Distinct();}
}
