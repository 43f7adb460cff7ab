/*
 * Brings a game client folder up to a signed release. Apply fetches a manifest and its RSA
 * signature from a folder or an HTTPS endpoint, and Parse verifies and validates them. Apply then
 * hashes each listed file under the client root, downloads missing or changed ones into a
 * temporary folder under the `.ehpatch` state folder, and swaps them in. Every path passes through
 * Allowed, or through SafePath, which also applies Allowed. If any step throws, installed files
 * are rolled back and the recorded version is left unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal sealed class PatchEngine {
    static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$");
    /// <summary>
    /// Whitelist of asset top-level folders and file extensions; `data/db` ini files are admitted
    /// separately in Allowed.
    /// </summary>
    static readonly Regex Asset = new Regex(@"^(bgm|char|CutScene|data/scene|decorate|effect|emblem|house|item|map|monster|Movies|ride|sound|themes|UI|UIData)/.+\.(dds|tga|png|jpg|jpeg|bmp|nif|kf|kfm|ogg|wav|mp3|mp4|bik|xml|layout|imageset|scheme|font|ttf|ini|txt|lua|scene|dat|bin)$", RegexOptions.IgnoreCase);
    static bool Allowed(string p) {
        // Rejects characters outside a small set, `.` or `..` segments, and backup, temp, log,
        // settings and capture folders anywhere in the path.
        if (!Regex.IsMatch(p,"^[a-zA-Z0-9_./ ()-]+$") || Regex.IsMatch(p,@"(^|/)(backup[^/]*|temp|usersetting|screencapture|logs?|\.\.?)(/|$)|\.bak|\.original|\.backup|\.before|~",RegexOptions.IgnoreCase)) return false;
        if (Regex.IsMatch(p,@"(^|[/ _-])(copy|copie)([ .(_/-]|$)",RegexOptions.IgnoreCase)) return false;
        // Splitting on `/` yields an empty segment for a leading, doubled or trailing slash, so
        // all three are refused, along with Windows device names such as `NUL` or `com1.txt`.
        foreach (string c in p.Split('/')) if (c.Length==0 || c.EndsWith(".") || c.EndsWith(" ") || Regex.IsMatch(c,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase)) return false;
        return Regex.IsMatch(p,@"^data/db/[ct]_[^/]+\.ini$",RegexOptions.IgnoreCase) || Asset.IsMatch(p);
    }
    static string SafePath(string root, string rel) {
        if (!Allowed(rel)) throw new IOException("Invalid patch path: "+rel);
        // Trimming lets `root + separator` below match whether or not the caller passed a trailing
        // separator.
        root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full=Path.GetFullPath(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)));
        // The separator in the prefix check stops a sibling such as `client2` from passing as
        // being inside `client`.
        if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Path outside client.");
        // Refuse symbolic links/reparse points on existing parents
        for(string p=full;p!=null && !p.Equals(root,StringComparison.OrdinalIgnoreCase);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked path refused: "+p);
        return full;
    }
    /// <summary>
    /// Lowercase hex without dashes, the only form HashPattern accepts, so manifest hashes compare
    /// directly.
    /// </summary>
    public static string Hash(string path) { using(var s=File.OpenRead(path))using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
    static string PublicKey(){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-public-key.xml"))using(var r=new StreamReader(s))return r.ReadToEnd();}
    public sealed class Entry{public string Hash,Path;public long Size;}
    public sealed class Release{public long Version;public string Notes;public List<Entry> Entries=new List<Entry>();}
    /// <summary>
    /// The signature is checked over the raw bytes before any decoding, against a public key
    /// embedded in the assembly.
    /// </summary>
    static Release Parse(byte[] raw,string signature) {
        using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicKey());if(!rsa.VerifyData(raw,"SHA256",Convert.FromBase64String(signature.Trim())))throw new IOException("Patch signature is invalid.");}
        // The strict UTF-8 decoder throws on invalid bytes, and blank lines are dropped before
        // counting.
        var r=new Release(); var lines=new UTF8Encoding(false,true).GetString(raw).Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries); if(lines.Length==0 || lines.Length>200001)throw new IOException("Manifest size invalid.");
        // The header is `EH1`, a positive version and base64 notes, separated by tabs.
        var parts=lines[0].TrimEnd('\r').Split('\t'); if(parts.Length!=3 || parts[0]!="EH1" || !long.TryParse(parts[1],out r.Version)||r.Version<=0)throw new IOException("Bad manifest.");
        r.Notes=Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
        var known=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(string line in lines.Skip(1)){var f=line.TrimEnd('\r').Split('\t');long sz;
            // Each entry is `F`, hash, size and path. A second entry whose path differs only in
            // case fails `known.Add`.
            if(f.Length!=4 || f[0]!="F" || !HashPattern.IsMatch(f[1]) || !long.TryParse(f[2],out sz) || sz<0 || sz>8589934592L || !Allowed(f[3]) || !known.Add(f[3])) throw new IOException("Invalid manifest entry.");
            r.Entries.Add(new Entry{Hash=f[1],Size=sz,Path=f[3]});
        }
        return r;
    }
    static Stream Fetch(string endpoint,string rel,bool local) {
        if(local) return File.OpenRead(Path.Combine(endpoint,rel.Replace('/',Path.DirectorySeparatorChar)));
        // Adding a trailing slash keeps the endpoint's last segment, so `manifest.tsv` resolves
        // beneath it rather than replacing it.
        var uri=new Uri(new Uri(endpoint.TrimEnd('/')+"/"),rel);if(uri.Scheme!="https")throw new IOException("HTTPS required.");
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        // With redirects off, a 3xx status reaches the non-OK check and throws.
        var req=(HttpWebRequest)WebRequest.Create(uri);req.AllowAutoRedirect=false;req.Timeout=20000;req.ReadWriteTimeout=30000;req.UserAgent="ValmeZoLauncher/2";
        var resp=(HttpWebResponse)req.GetResponse();if(resp.StatusCode!=HttpStatusCode.OK){resp.Close();throw new IOException("Patch HTTP error.");}
        return resp.GetResponseStream();
    }
    /// <summary>
    /// Reads 16 KB chunks and throws as soon as the running total would exceed `max`.
    /// </summary>
    static byte[] ReadSmall(string endpoint,string rel,bool local,int max){using(var s=Fetch(endpoint,rel,local))using(var m=new MemoryStream()){byte[] b=new byte[16384];int n;while((n=s.Read(b,0,b.Length))>0){if(m.Length+n>max)throw new IOException("Manifest too large.");m.Write(b,0,n);}return m.ToArray();}}
    public static Release Apply(string root,string endpoint,bool local,Action<string,int> progress) {
        byte[] manifest=ReadSmall(endpoint,"manifest.tsv",local,32*1024*1024); string sig=Encoding.UTF8.GetString(ReadSmall(endpoint,"manifest.sig",local,8192));
        var r=Parse(manifest,sig); string state=Path.Combine(root,".ehpatch"); if(Directory.Exists(state)&&(File.GetAttributes(state)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked patch state refused."); Directory.CreateDirectory(state);
        // An unreadable version file counts as 0. An equal version is accepted and simply rescans.
        string verFile=Path.Combine(state,"version.txt"); long installed=0; if(File.Exists(verFile))long.TryParse(File.ReadAllText(verFile),out installed); if(r.Version<installed)throw new IOException("Older release refused. Publish a newer rollback release instead.");
        var required=new List<Entry>(); int checkedCount=0;
        // The size check runs first, so files of the wrong length are never hashed. With 4
        // entries, the second reports 2*30/4 = 15%.
        foreach(Entry e in r.Entries){string p=SafePath(root,e.Path); if(!File.Exists(p)||new FileInfo(p).Length!=e.Size||Hash(p)!=e.Hash)required.Add(e); progress("Checking "+e.Path,r.Entries.Count==0?30:(++checkedCount)*30/r.Entries.Count);}
        string temp=Path.Combine(state,Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        var installedTemps=new List<Tuple<string,string>>();
        long total=required.Sum(e=>e.Size), done=0;
        // Temp files are named by hash, so entries sharing content download once. Progress runs
        // 30–90%: with total 100 MB, done 40 and 10 downloaded, it is 30+60*50/100 = 60.
        try { foreach(Entry e in required){ string p=Path.Combine(temp,e.Hash); if(!File.Exists(p)){var start=DateTime.UtcNow;using(Stream s=Fetch(endpoint,"files/"+e.Hash,local),o=File.Create(p)){byte[] b=new byte[65536];long downloaded=0;int n;while((n=s.Read(b,0,b.Length))>0){downloaded+=n;if(downloaded>e.Size)throw new IOException("Oversized download.");o.Write(b,0,n);double mbps=downloaded/Math.Max(.25,(DateTime.UtcNow-start).TotalSeconds)/1048576.0;progress("Downloading "+e.Path+"  "+mbps.ToString("0.0")+" MB/s",30+(int)(60.0*(done+downloaded)/Math.Max(1,total)));}if(downloaded!=e.Size)throw new IOException("Incomplete download.");} if(Hash(p)!=e.Hash)throw new IOException("Hash mismatch: "+e.Path);}done+=e.Size;}
            // The hash file is copied, not moved, because Replace/Move consume `staged` and later
            // entries may need the same hash. Replaced originals are kept in `temp` for rollback.
            foreach(Entry e in required){ string dst=SafePath(root,e.Path); Directory.CreateDirectory(Path.GetDirectoryName(dst)); string staged=Path.Combine(temp,Guid.NewGuid().ToString("N")+".new"); File.Copy(Path.Combine(temp,e.Hash),staged); string backup=null; if(File.Exists(dst)){backup=Path.Combine(temp,Guid.NewGuid().ToString("N")+".old");File.Replace(staged,dst,backup);}else File.Move(staged,dst); installedTemps.Add(Tuple.Create(dst,backup)); progress("Installing "+e.Path,95); }
            // The version is written only after every file is in place, so a failure makes the
            // next run recheck everything.
            File.WriteAllText(verFile,r.Version.ToString());
        } catch { foreach(var undo in installedTemps.AsEnumerable().Reverse())try{if(undo.Item2!=null)File.Copy(undo.Item2,undo.Item1,true);else File.Delete(undo.Item1);}catch{} try{Directory.Delete(temp,true);}catch{} throw; }
        // On failure the catch restores backups in reverse order before deleting `temp`, since the
        // backups live there.
        if(Directory.Exists(temp))Directory.Delete(temp,true);
        progress(required.Count==0?"Client up to date.":required.Count+" file(s) updated.",100);
        return r;
    }
}
