/*
 * Runs a game client behind two loopback TCP relays that forward its connections to a configured
 * server. With the single argument --self-test, it instead checks one relay against a local echo
 * listener. RunGame validates the files and ini settings, opens both Bridge instances, starts the
 * game and blocks until it exits, and the using block then disposes the bridges. Each Bridge opens
 * one outbound socket per accepted connection and pumps bytes both ways, tracking every socket in
 * a shared set so Dispose can close them all. Log appends timestamped lines to patcher.log under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// The closed flag and the clients set are both guarded by locking clients, and once closed is set
/// no socket is ever added again.
/// </summary>
internal sealed class Bridge : IDisposable {
    private readonly TcpListener listener;
    private readonly string host;
    private readonly int port;
    private bool closed;
    private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
    public Bridge(int localPort, string remoteHost, int remotePort){
        host=remoteHost; port=remotePort; listener=new TcpListener(IPAddress.Loopback, localPort);
        // A second launcher cannot bind the same port; the resulting SocketException becomes the
        // IOException below.
        listener.Server.ExclusiveAddressUse=true;
        // Stop releases the bound socket before the exception leaves the constructor, because a
        // caller's using block never receives an object whose constructor threw and so cannot
        // dispose it.
        try{ listener.Start(64); }
        catch(SocketException ex){ listener.Stop(); throw new IOException("Local relay port "+localPort+" unavailable. Close any older launcher or other program using this port. "+ex.Message, ex); }
    }
    /// <summary>
    /// Reports the port actually bound, which is how a bridge created with port 0 is reached.
    /// </summary>
    public int LocalPort { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    /// <summary>
    /// Returns at once; the accept loop runs on the thread pool until Dispose stops the listener.
    /// </summary>
    public void Start(){ Task.Run(AcceptLoop); }
    /// <summary>
    /// Checked under the lock so a socket created after Dispose is closed at once instead of being
    /// added to a set that will never be cleared again.
    /// </summary>
    private bool Track(TcpClient c){ lock(clients){ if(closed){ c.Close(); return false; } clients.Add(c); return true; } }
    /// <summary>
    /// Null is accepted because Handle's finally block can run before remote was assigned.
    /// </summary>
    private void Release(TcpClient c){ if(c==null) return; lock(clients) clients.Remove(c); c.Close(); }
    /// <summary>
    /// Stopping the listener makes the pending accept throw, which ends the loop; during Dispose
    /// that error is expected, so it is only logged while closed is false.
    /// </summary>
    private async Task AcceptLoop(){
        while(true){
            TcpClient c=null;
            // Handle is not awaited, so each connection runs on its own while the loop accepts the
            // next one.
            try{ c=await listener.AcceptTcpClientAsync(); if(!Track(c)) continue; Program.Log("Relay "+port+": local connection accepted"); Handle(c); }
            catch(ObjectDisposedException){ return; }
            catch(SocketException ex){ lock(clients){ if(!closed) Program.Log("Listener: "+ex.Message); return; } }
        }
    }
    /// <summary>
    /// Pumps one direction until the source ends or fails, then half-closes the destination's
    /// sending side so its peer sees end of stream while the other direction keeps draining. For
    /// example, if the game shuts down its sending side, the server receives end of stream, can
    /// still reply, and its own close ends the reverse copy.
    /// </summary>
    private static async Task Copy(TcpClient from, TcpClient to){
        try { await from.GetStream().CopyToAsync(to.GetStream()); }
        catch(IOException){}
        catch(SocketException){}
        catch(ObjectDisposedException){}
        finally { try { to.Client.Shutdown(SocketShutdown.Send); } catch {} }
    }
    /// <summary>
    /// Callers do not await this task, so every exception is caught and logged here rather than
    /// lost.
    /// </summary>
    private async Task Handle(TcpClient c){
        TcpClient remote=null;
        try {
            c.NoDelay=true;
            remote=new TcpClient(AddressFamily.InterNetwork);
            // A false result means Dispose has already run; the finally block still releases the
            // accepted socket.
            if(!Track(remote)) return;
            var connect=remote.ConnectAsync(host,port);
            // The connect attempt is given 10 seconds; on timeout the socket is closed by Release
            // in the finally block.
            var done=await Task.WhenAny(connect,Task.Delay(10000));
            if(done!=connect) throw new IOException("Connection timed out");
            // WhenAny only reports which task finished, so awaiting connect is what rethrows a
            // failed connection.
            await connect; remote.NoDelay=true;
            Program.Log("Relay "+port+": connected to server");
            // Completes only after both directions have ended.
            await Task.WhenAll(Copy(c,remote),Copy(remote,c));
        } catch(Exception ex) { Program.Log("Relay "+port+": "+ex.Message); }
        finally { Release(c); Release(remote); Program.Log("Relay "+port+": connection closed"); }
    }
    /// <summary>
    /// Safe to call twice. Closing tracked sockets makes pending copies throw, and their Handle
    /// finally blocks then find the set already cleared.
    /// </summary>
    public void Dispose(){ lock(clients){ if(closed) return; closed=true; listener.Stop(); foreach(var c in clients) c.Close(); clients.Clear(); } }
}

internal static class Program {
    private static readonly object LogLock=new object();
    /// <summary>
    /// Reread on every access; the trimmed contents of server.txt win, and the fixed address
    /// applies only when the file is absent.
    /// </summary>
    internal static string Server { get { string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"server.txt"); return File.Exists(file) ? File.ReadAllText(file).Trim() : "203.0.113.10"; } }
    internal static void Log(string message){
        lock(LogLock){
            // Write failures are swallowed so that logging can never abort a launch.
            try{ File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"patcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+message+Environment.NewLine); }
            catch {}
        }
    }
    internal static void RunGame(){
        string dir=AppDomain.CurrentDomain.BaseDirectory;
        Log("Launch requested");
        string exe=Path.Combine(dir,"game_.exe");
        if(!File.Exists(exe)) throw new FileNotFoundException("Place this launcher beside game_.exe.");
        foreach(string ini in new[]{"connect.ini","connects.ini"}){
            string p=Path.Combine(dir,ini);
            if(!File.Exists(p) || !File.ReadAllText(p).Contains(Server+",6543")) throw new IOException(ini+" must point to "+Server+":6543.");
        }
        // Checked before any relay port is bound.
        if(Process.GetProcessesByName("game_").Length>0) throw new IOException("Close any running game first.");
        // Both relays stay open until the game exits, then are disposed; local 5712 forwards to
        // 15712 and 10022 to 11022.
        using(Bridge world=new Bridge(5712,Server,15712), zone=new Bridge(10022,Server,11022)){
            world.Start(); zone.Start(); Log("World and Zone relay active");
            var start=new ProcessStartInfo(exe,"EasyFun"){WorkingDirectory=dir,UseShellExecute=false};
            using(var game=Process.Start(start)){ if(game==null)throw new IOException("Game could not start."); Log("Game started PID "+game.Id); game.WaitForExit(); Log("Game exited with code "+game.ExitCode); }
        }
    }
    /// <summary>
    /// Binding port 0 for both the echo listener and the bridge gives free ports, which LocalPort
    /// then reports. The four bytes must come back unchanged; any failure throws, and Main turns it
    /// into exit code 1.
    /// </summary>
    private static int SelfTest(){
        var echo=new TcpListener(IPAddress.Loopback,0); echo.Start();
        try{
            // Reads loop because one read may return fewer than 4 bytes.
            var serverTask=Task.Run(async()=>{ using(var c=await echo.AcceptTcpClientAsync()) { var b=new byte[4]; int off=0; while(off<4){int n=await c.GetStream().ReadAsync(b,off,4-off);if(n==0)throw new IOException("Early EOF");off+=n;} await c.GetStream().WriteAsync(b,0,4);} });
            using(var bridge=new Bridge(0,"127.0.0.1",((IPEndPoint)echo.LocalEndpoint).Port)){
                bridge.Start(); using(var c=new TcpClient()){ c.ReceiveTimeout=5000; c.SendTimeout=5000; c.Connect(IPAddress.Loopback,bridge.LocalPort); byte[] send=new byte[]{5,42,100,255},recv=new byte[4]; var s=c.GetStream(); s.Write(send,0,4); int off=0; while(off<4){int n=s.Read(recv,off,4-off);if(n==0)throw new IOException("Relay EOF");off+=n;} for(int i=0;i<4;i++)if(recv[i]!=send[i])throw new IOException("Relay data mismatch"); }
                // Wait rethrows a fault from the echo task, such as an early end of stream.
                if(!serverTask.Wait(5000)) throw new IOException("Echo did not finish");
            }
            Console.WriteLine("PASS: local TCP relay round trip"); return 0;
        } finally { echo.Stop(); }
    }
    /// <summary>
    /// Only exactly one argument equal to --self-test selects the self-test. Any exception is
    /// logged with its type name, printed to standard error and returns 1.
    /// </summary>
    internal static int Main(string[] args){ try { if(args.Length==1 && args[0]=="--self-test") return SelfTest(); RunGame(); return 0; } catch(Exception ex){ Log("Launch failed: "+ex.GetType().Name+": "+ex.Message);Console.Error.WriteLine(ex.Message); return 1; } }
}
