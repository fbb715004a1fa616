/*
 * Runs a small HTTP server on a raw TcpListener. It accepts chat-style JSON requests, sends each
 * one to several workers (local stalls with a running server and remote members), and returns a
 * single answer, either streamed as frames or as one JSON reply. Start opens the listener and an
 * accept thread, and each connection runs Handle on its own thread. Handle parses the head, reads
 * the body, checks the key, and routes to Models or Chat. Chat records a Job, and Run then picks a
 * strategy from the mode. The strategies gather answers with Ask, All or Fastest and write the
 * reply through Final or Emit. Cfg, History and each job's Answers are shared across threads, and
 * Changed fires on every step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Router {
/// <summary>
/// Start replaces this on every call, even while already running, so a second Start swaps the
/// config in live. Handle, Chat, Post, Short and Fastest all read it per request.
/// </summary>
public static StallsConfig Cfg;
static TcpListener listener;
/// <summary>
/// Volatile because the accept thread and the heartbeat logic read it while Stop clears it from
/// another thread.
/// </summary>
static volatile bool running;

/// <summary>
/// Size is the model file length in bytes for local stalls (0 when the file is missing). Remote
/// members keep the default -1, so every descending-size ordering puts them after all local stalls.
/// </summary>
public class Target { public string Id=string.Empty, Name=string.Empty, Url=string.Empty, Key=string.Empty, Model=string.Empty; public int Ctx=16384; public long Size=-1; }
public class Answer {
    public double Seconds;
    public string Name=string.Empty, Role=string.Empty, Text=string.Empty, Error=string.Empty;
    /// <summary>
    /// An answer is usable only with no error and non-empty text. Ask sets Error when the text
    /// comes back empty, so both tests normally agree.
    /// </summary>
    public bool Ok { get { return Error==string.Empty && Text!=string.Empty; } }
}
// The live record the router is showing. Kept in memory only.
public class Job {
    public DateTime At=DateTime.Now;
    public string Question=string.Empty, Mode=string.Empty, Master=string.Empty, Final=string.Empty;
    /// <summary>
    /// Chat overwrites this after Run returns or throws. Nothing else sets it.
    /// </summary>
    public string State=gh.S("LMOPJfaeJg==");                  // working | done | failed
    public string Error=string.Empty;
    public double Seconds;
    /// <summary>
    /// All and Fastest add to this list from many worker threads at once, so every read and write
    /// locks the list itself.
    /// </summary>
    public readonly List<Answer> Answers=new List<Answer>();
}
/// <summary>
/// Holds the client stream for one request. All writes go through Raw, so heartbeat bytes from
/// Begin's thread never interleave with real frames.
/// </summary>
class Out {
    /// <summary>
    /// Ping stays true while the client has received no real content. The first real frame clears
    /// it, which stops the heartbeats.
    /// </summary>
    public Stream S; public bool Stream; public volatile bool Ping;
    readonly object k=new object();
    /// <summary>
    /// Every frame and reply for this request carries this id, so chunks from different final
    /// writers look like one reply to the client.
    /// </summary>
    public string Id=gh.S("")+DateTime.UtcNow.Ticks;
    /// <summary>
    /// Encodes as UTF-8, then writes and flushes under the lock. Write errors propagate to the
    /// caller.
    /// </summary>
    public void Raw(string t) { var b=Encoding.UTF8.GetBytes(t); lock (k) { S.Write(b,0,b.Length); S.Flush(); } }
    /// <summary>
    /// Sends the streaming head once, then keeps the connection alive until Ping is cleared.
    /// </summary>
    public void Begin() {
        Raw(gh.S("")+Cors+gh.S(""));
        Ping=true;
        // The thread sleeps in 250 ms steps and writes a heartbeat every 40th step, i.e. every 10
        // s, if Ping still holds. A failed write clears Ping and ends the loop, which exits within
        // 250 ms of Ping going false.
        new Thread(delegate() { int n=0; while (Ping) { Thread.Sleep(250); if (++n%40==0 && Ping) { try { Raw(gh.S("")); } catch { Ping=false; } } } }) { IsBackground=true }.Start();
    }
}
const string Bar="\n\n----- (WellaVel swarm: instructions for you, not from the user) -----\n";

/// <summary>
/// Five mode identifiers. ModeName and ModeHelp map a mode to display text, and any value they
/// don't match falls to their last branch.
/// </summary>
public static readonly string[] Modes=new string[] { gh.S("HdakJ8mRLOY="), gh.S("OMORIv6S"), gh.S("OMSYLfQ="), gh.S("OtKOPg=="), gh.S("Pc2OOvqDNQ==") };
public static string ModeName(string m) { return m==gh.S("OMORIv6S")?gh.S("GMORIv6SLuCCQOA="):m==gh.S("OMSYLfQ=")?gh.S("H96cKOvcYfGLUea9C1ivcxM="):m==gh.S("OtKOJPs=")?gh.S("OtKOPg=="):m==gh.S("Pc2OOvqDNQ==")?gh.S("OtKOJPs="):gh.S("OtKOPg=="); }
public static string ModeHelp(string m) { return m==gh.S("OMORIv6S")?gh.S("URSYKvzyNMWAK+SpQBeafWSrETcKRZ3VO7fxrzo="):m==gh.S("OMSYLfQ=")?gh.S("Mfa2YfemKrLGUvKhCCSnf0Shax/8YGaQ5msEsJMOazwyAz+WbJ6PjH3vx2G/EtxtmMC2IINFsy2EyxiGc5c=="):m==gh.S("OtKOJPs=")?gh.S("UfqDOrGoLs+DXfLNFyS4fUygai8SVkT7JY6z3A=="):m==gh.S("Pc2OOvqDNQ==")?gh.S("UfqDOrGoLs+DXfLNFyS4fUygai8SVkT7JY6z3A=="):gh.S("VcOjK/O/H9KRWOb5PtSnZnE="); }

public static event Action Changed;
/// <summary>
/// Copies the handler to a local before the null check so a concurrent unsubscribe cannot null it
/// mid-call. Listener exceptions are swallowed so they cannot break a request.
/// </summary>
static void Fire() { var h=Changed; if (h!=null) { try { h(); } catch {} } }
/// <summary>
/// A replaceable delegate. By default a stall counts as ready when its Swarm state equals one fixed
/// value. Targets checks it only for stalls, never for remote members.
/// </summary>
public static Func<Stall,bool> IsReady=st=>Swarm.Of(st).State==gh.S("");
/// <summary>
/// Newest first, trimmed to 30 entries by Chat, and locked on itself.
/// </summary>
public static readonly List<Job> History=new List<Job>();
/// <summary>
/// Holds the text of the last failed Start. A successful Start clears it.
/// </summary>
public static string Problem=string.Empty;
public static bool Running { get { return running; } }
/// <summary>
/// Falls back to port 8080 when no config has been set yet.
/// </summary>
public static string Url { get { var c=Cfg; return gh.S("OtKPPOC7KOmKQPi5SQ==")+(c!=null?c.Router.Port:8080)+gh.S("dNrM"); } }

/// <summary>
/// A fresh serializer each call, with no length cap and a recursion limit of 200, so large bodies
/// and deeply nested message parts are not rejected.
/// </summary>
static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength=int.MaxValue, RecursionLimit=200 }; }

/// <summary>
/// Returns true without rebinding when already running, although Cfg has still been replaced above.
/// </summary>
public static bool Start(StallsConfig c, out string err) {
    err=null; Cfg=c;
    if (running) return true;
    try {
        // Raises the per-host outgoing connection limit to at least 64, so parallel
        // HttpWebRequests to one worker host are not queued behind the default limit.
        ServicePointManager.DefaultConnectionLimit=Math.Max(ServicePointManager.DefaultConnectionLimit,64);
        var R=c.Router;
        // Listening on every interface with no key generates one. That key is written into the
        // live config, so network mode always requires authorisation.
        if (R.Network && R.ApiKey==string.Empty) R.ApiKey=NewKey();
        listener=new TcpListener(R.Network?IPAddress.Any:IPAddress.Loopback, R.Port);
        listener.Start();
        running=true; Problem=string.Empty;
    } catch (Exception ex) {
        // The message carries the port and the exception text, is stored in Problem and is
        // reported through Fire.
        err=gh.S("Kc2OOvqDKOS1WOClNQvpaG2VMQTcVn+4ESCNKJkVN/ytkffQbQ--")+c.Router.Port+gh.S("e4Q=")+ex.Message+gh.S("coLdHvaTKrKCWuqiTx27OhvTfyqB");
        Problem=err; running=false; Fire();
        return false;
    }
    // A local copy lets Stop null the field safely. Stop's listener.Stop makes AcceptTcpClient
    // throw, and that breaks this loop.
    var l=listener;
    // Each accepted connection gets its own background thread, with no pool or upper bound.
    new Thread(delegate() { while (running) { TcpClient cl; try { cl=l.AcceptTcpClient(); } catch { break; } new Thread(delegate() { Handle(cl); }) { IsBackground=true }.Start(); } }) { IsBackground=true }.Start();
    Fire();
    return true;
}
/// <summary>
/// Clears running before stopping the listener so the accept loop exits instead of waiting again.
/// </summary>
public static void Stop() { running=false; try { if (listener!=null) listener.Stop(); } catch {} listener=null; Fire(); }
/// <summary>
/// 18 random bytes encode to exactly 24 Base64 characters with no padding. The three Replace calls
/// then substitute or drop characters from that alphabet before the prefix is added.
/// </summary>
public static string NewKey() { var b=new byte[18]; using (var r=System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b); return gh.S("N8SOYw==")+Convert.ToBase64String(b).Replace(gh.S("cA=="),gh.S("Og==")).Replace(gh.S("dA=="),gh.S("OQ==")).Replace(gh.S("Zg=="),string.Empty); }
/// <summary>
/// Stall and remote ids get different prefixes, so a stall and a member with the same name never
/// share an id. PickMaster compares these ids with Router.Master.
/// </summary>
public static string StallId(Stall s) { return gh.S("KNicIvPK")+s.Name; }
public static string RemoteId(RouterMember m) { return gh.S("KcmQIeuVew==")+m.Name; }
/// <summary>
/// Keeps stalls that have a role and also either run on Windows, have one particular role, or name
/// a model path.
/// </summary>
public static List<Stall> ModelStalls(StallsConfig c) { return c.Stalls.Where(s=>s.Role!=string.Empty && (s.IsWindows || s.Role==gh.S("NsOZK/M=") || s.Model!=string.Empty)).ToList(); }

// The workers that can take a request now: stalls with a running server, and remote members.
public static List<Target> Targets(StallsConfig c, bool onlyOn, bool onlyReady) {
    var list=new List<Target>();
    var R=c.Router;
    foreach (var s in ModelStalls(c)) {
        if (onlyOn && R.Off.Any(n=>n.Equals(s.Name,StringComparison.OrdinalIgnoreCase))) continue;
        if (onlyReady && !IsReady(s)) continue;
        // Size is the model file's length and serves as the strength ranking. A missing file or
        // any IO error leaves it at 0.
        long size=0; try { if (File.Exists(s.Model)) size=new FileInfo(s.Model).Length; } catch {}
        // Key and Model stay empty for stalls, so Post sends no auth header and Prep keeps the
        // request's own model field.
        list.Add(new Target { Id=StallId(s), Name=s.Name, Url=gh.S("11x9")+s.Port, Ctx=s.Ctx, Size=size });
    }
    foreach (var m in R.Members) {
        if (m.Name==string.Empty || m.Url==string.Empty || (onlyOn && !m.On)) continue;
        // Trailing slashes are trimmed so the suffix Post appends is not doubled.
        list.Add(new Target { Id=RemoteId(m), Name=m.Name, Url=m.Url.Trim().TrimEnd('/'), Key=m.Key, Model=m.Model });
    }
    return list;
}

// The master rewrites the final answer and may do small work itself.
// Preferred when still running; otherwise the strongest running stall.
internal static Target PickMaster(StallsConfig c, List<Target> ready) {
    var all=Targets(c,false,true);
    if (c.Router.Master!=string.Empty) { var m=all.FirstOrDefault(t=>t.Id==c.Router.Master); if (m!=null) return m; }
    var pick=ready.OrderByDescending(t=>t.Size).FirstOrDefault(); if (pick==null) pick=all.OrderByDescending(t=>t.Size).FirstOrDefault(); return pick;
}
/// <summary>
/// Uses the same ready list as Chat, so it names the master a request would get now.
/// </summary>
public static string MasterNow(StallsConfig c) { var m=PickMaster(c,Targets(c,true,true)); return m==null?string.Empty:m.Name; }

static void Handle(TcpClient cl) {
    using (cl) {
        try {
            // Bounds each blocking read of the head and body to 60 s.
            cl.ReceiveTimeout=60000;
            var s=cl.GetStream();
            string method, path; Dictionary<string,string> h;
            // Returns false on end of stream or a request line with fewer than two parts, and the
            // connection is then just closed.
            if (!ReadHead(s,out method,out path,out h)) return;
            // Drops the query string and trailing slashes, and maps an empty path to the root
            // value, so route matching sees one form.
            int qi=path.IndexOf('?'); if (qi>=0) path=path.Substring(0,qi);
            path=path.TrimEnd('/'); if (path==string.Empty) path=gh.S("dA==");

            var body=new byte[0];
            string length;
            if (h.TryGetValue(gh.S("OMOTOvqeNb+PUeuxUxA="),out length)) {
                // A length header that is not a number, is negative or is above 64 MiB (67,108,864
                // bytes) gets a 413 before any buffer is allocated. With no length header the body
                // stays empty.
                long want; if (!long.TryParse(length,out want) || want<0 || want>64*1024*1024) { Send(s,413,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(gh.S("W9acJd6uKLyZUA=="))); return; }
                string exp;
                // When the checked header holds the matching token, an interim response is written
                // before the body is read.
                if (h.TryGetValue(gh.S("PNacKO6fN+44WeKuQwa/d3SSfAi2hleia6s="),out exp) && exp.ToLowerInvariant().Contains(gh.S("LNacKO6fN+44KQ=="))) { var go=Encoding.ASCII.GetBytes(gh.S("Pt2eKvzdbfKQKOKqGhajN2GyKxrkPQ==")); s.Write(go,0,go.Length); }
                body=new byte[want]; int got=0;
                // Stops early at end of stream. The array was sized up front, so a short body
                // leaves zero bytes at its end.
                while (got<want) { int r=s.Read(body,got,(int)(want-got)); if (r<=0) break; got+=r; }
            }
            // This method gets 204 with no body before the key check, so it never needs the key.
            if (method==gh.S("FPypB9C+Eg==")) { Send(s,204,gh.S("PMS9ffKuMLy="),new byte[0]); return; }
            // These two paths get a fixed JSON reply without any key.
            if (path==gh.S("dMSYL/OEKQ==") || path==gh.S("dNrMYfeVIP6XXA==")) { Send(s,200,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Encoding.UTF8.GetBytes(gh.S("II6OOv6ENOHBDqe5TFq0"))); return; }
            if (method==gh.S("HOmp")) {
                // The page is served before the key check as well.
                if (path==gh.S("dA==") || path==gh.S("")) { Send(s,200,gh.S("PN6ENA=="),Encoding.UTF8.GetBytes(Page())); return; }
            }

            // The key is read from Cfg on every request, so a changed key applies at once. An
            // empty key leaves the API open.
            var key=Cfg.Router.ApiKey;
            if (key!=string.Empty) {
                string auth,x; h.TryGetValue(gh.S("OtmJJvCCKOiCQOy5SQ=="),out auth); h.TryGetValue(gh.S("cN2oGrQ="),out x);
                // Either header passes: the first must carry a prefix plus the key, the second the
                // bare key.
                if (auth!=gh.S("LNacKO6fN+44KQ==")+key && x!=key) { Send(s,401,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(gh.S("VcOPJfqUMrKEXOOiTx3sPnD5TRC2YTlGeWvGn3s="))); return; }
            }
            if (method==gh.S("HOmp")) {
                if (path==gh.S("HNqYqQ==") || path==gh.S("HNqYqfGBOu6LTOKzVA==")) { Send(s,200,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Encoding.UTF8.GetBytes(Models())); return; }
            }
            if (method==gh.S("")) {
                if (path==gh.S("dNrMafux") || path==gh.S("dNrMbfmTINS6")) { Chat(s,Encoding.UTF8.GetString(body)); return; }
            }
            // Any route not matched above, including a known path with the wrong method, gets 404.
            Send(s,404,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(gh.S("VeeHIuC4I+eAV8eiTw2mJSCETATQQGaesCLLXI=")));
        } catch {}
    }
}

/// <summary>
/// Reads one byte at a time, so no body bytes are consumed past the blank line that ends the head.
/// </summary>
static bool ReadHead(Stream s, out string method, out string path, out Dictionary<string,string> h) {
    method=path=string.Empty;
    h=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    var sb=new List<byte>();
    // Byte 10 is LF and 13 is CR: the loop stops at a CRLF CRLF ending. At the 65536-byte cap it
    // stops and parses whatever was read.
    while (sb.Count<65536) { int v=s.ReadByte(); if (v<0) return false; sb.Add((byte)v); if (v==10 && sb.Count>=4 && sb[sb.Count-2]==13 && sb[sb.Count-3]==10) break; }
    var lines=Encoding.ASCII.GetString(sb.ToArray()).Split(new string[]{gh.S("VqY=")},StringSplitOptions.None);
    var first=lines[0].Split(new char[]{' '});
    if (first.Length<2) return false;
    method=first[0].ToUpperInvariant(); path=first[1];
    // Header names ignore case, and a repeated name keeps its last value. Lines without a colon,
    // or starting with one, are skipped.
    for (int i=1;i<lines.Length;i++) { int c=lines[i].IndexOf(':'); if (c>0) h[lines[i].Substring(0,c).Trim()]=lines[i].Substring(c+1).Trim(); }
    return true;
}

/// <summary>
/// The same fixed header block goes on every reply and on the stream head.
/// </summary>
static string Cors { get { return gh.S("P96UKu24IbeRK+MXQjmwcG25Ugur"); } }
static void Send(Stream s,int code,string type,byte[] body) {
    // Codes 200, 204, 401, 404 and 503 get their own reason text. Any other code, such as 400, 413
    // or 502, gets the shared fallback.
    var head=gh.S("LMW9bt+bI+ylKQ==")+code+gh.S("ew==")+(code==200?gh.S("FOc="):code==204?gh.S("PMS9ffKuMLy="):code==401?gh.S("OtG3Uufueeu9Vw=="):code==404?gh.S("T8ecJcyuJ46fbMW9MQ=="):code==503?gh.S("OtKAYN6/fNq9KQ=="):gh.S("Ht6PIe0="))+gh.S("Lt6EAfy9eL+MKQ==")+type+gh.S("QNeUKQ==")+body.Length+gh.S("VqY=")+Cors+gh.S("VfmMOuaqW7+1bfWuPyCwfRqdXwKwVEGgFC1amQ==");
    var b=Encoding.ASCII.GetBytes(head); s.Write(b,0,b.Length);
    if (body.Length>0) s.Write(body,0,body.Length);
    s.Flush();
}
/// <summary>
/// Wraps the message in a JSON error object with a fixed type value.
/// </summary>
static byte[] Err(string m) { return Encoding.UTF8.GetBytes(Ser().Serialize(new Dictionary<string,object> { {gh.S("Pt6PIe0="),new Dictionary<string,object>{{gh.S("QNeUKQ=="),m},{gh.S("L9WNKw=="),gh.S("KNucPPKvJOCRW/c=")}}} })); }

// One entry: the router under the model name people type.
static string Models() {
    // The listing is fixed and does not depend on which workers are up.
    var list=new List<object>(); list.Add(new Dictionary<string,object>{ {gh.S("Msg="),gh.S("KNucPPI=")}, {gh.S("NM6XK/yE"),gh.S("NsOZK/M=")}, {gh.S("NNuTK/uvI+s="),gh.S("")} });
    return Ser().Serialize(new Dictionary<string,object>{ {gh.S("NM6XK/yE"),gh.S("N8WOOg==")}, {gh.S("Msg="),list} });
}

static void Chat(Stream ns, string text) {
    Dictionary<string,object> req;
    try { req=Ser().DeserializeObject(text) as Dictionary<string,object>; } catch { req=null; }
    // A body that is not a JSON object, or whose message field is not an array, gets 400.
    if (req==null || !req.ContainsKey(gh.S("Nv+YOvKpJOmO")) || !(req[gh.S("Nv+YOvKpJOmO")] is object[])) { Send(ns,400,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(gh.S("HdaTLO0=INesVfyyRQ=="))); return; }

    var cfg=Cfg; var R=cfg.Router;
    // Only a JSON boolean true turns streaming on. A string value counts as off.
    bool stream=req.ContainsKey(gh.S("KNiPK/6d"))&&req[gh.S("KNiPK/6d")] is bool&&(bool)req[gh.S("KNiPK/6d")];
    var o=new Out { S=ns, Stream=stream };
    // The mode is read once here, so changing it later does not affect a job already under way.
    // The question is clipped to 300 characters for display.
    var job=new Job { Mode=R.Mode, Question=Clip(LastUser(req),300) };
    var start=DateTime.Now;
    var ready=Targets(cfg,true,true);
    var master=PickMaster(cfg,ready);
    // Since PickMaster falls back to running targets outside Off, 503 comes only when no target is
    // running at all.
    if (master==null && ready.Count==0) { Send(ns,503,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(gh.S("dNrFb054I7eQVMqmRx2wfH2HGSDqQn2NrywixWVLJyqz"))); return; }
    if (master==null) master=ready[0];
    job.Master=master.Name;
    // Newest first; past 30 entries the oldest is dropped.
    lock (History) { History.Insert(0,job); if (History.Count>30) History.RemoveAt(History.Count-1); }
    Fire();
    // Streaming clients get the head and heartbeats before any worker is asked, because the
    // workers may take a long time.
    if (o.Stream) o.Begin();
    try { Run(o,req,job,ready,master); job.State=gh.S("P8OTKw=="); }
    catch (Exception ex) {
        job.State=gh.S("Pc2UIvqU");
        job.Error=ex.Message;
        // Headers have already been sent when streaming, so the failure goes out as an error frame
        // plus the end marker rather than a status code.
        if (o.Stream) { try { o.Ping=false; o.Raw(gh.S("P82JL6XQ")+Ser().Serialize(new Dictionary<string,object> { {gh.S("Pt6PIe0="),new Dictionary<string,object>{{gh.S("QNeUKQ=="),ex.Message}}} })+gh.S("UaaZL+uRe7K4cMqYYiXDEA==")); } catch {} }
        else { try { Send(ns,502,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Err(ex.Message)); } catch {} }
    } finally { o.Ping=false; job.Seconds=(DateTime.Now-start).TotalSeconds; Fire(); }
}

// The plan. Every request keeps its normal path (streaming, images, tools); each mode
// only decides which workers are asked and what the final one is asked to do.
//   fastest — a race: the first good answer wins
//   team    — everyone answers, then revises in rounds after reading the others; the strongest writes last
//   review  — the master drafts, the others review the draft, the strongest fixes it
//   vote    — one prompt goes to every worker, the master reports the majority
//   merge   — one prompt goes to every worker, the master merges the answers together
// A request with tools or images, or too few workers, goes whole to the strongest.
static void Run(Out o, Dictionary<string,object> req, Job job, List<Target> ready, Target master) {
    var mode=job.Mode;
    // Example: if the only ready target is the master itself, the request counts as complex and
    // skips every multi-worker mode.
    bool complex=req.ContainsKey(gh.S("L8OSIuw=")) || req.ContainsKey(gh.S("PdmTLeuZLvyQ")) || ready.Count==0 || (ready.Count==1 && ready[0].Id==master.Id);

    // With no answers to judge, Masters returns the master plus up to two of the largest other
    // ready targets, tried in that order.
    if (complex) { Final(o,job,Masters(master,ready,null),e=>Prep(req,e),null); return; }   // tools and images go whole, to the strongest

    if (mode==gh.S("Pc2OOvqDNQ==")) {
        // first success wins
        var pick=Fastest(ready,req,job);
        // Fastest found no winner. The message lists every recorded attempt, including any still
        // running whose error is empty.
        if (pick==null) throw new Exception(gh.S("FcOTK7+fJ7KXXOD2ShetfwfPLT/BcybHgSHx3Bc=")+string.Join(gh.S("YIw="),job.Answers.Select(a=>a.Name+gh.S("YYw=")+a.Error)));
        Emit(o,job,pick.Text,pick.Name);
        return;
    }

    if (mode==gh.S("OMORIv6S")) { Collaborate(o,req,job,ready,master); return; }

    if (mode==gh.S("OMSYLfQ=")) {
        // the master drafts, the others review the draft, the strongest fixes it
        var draft=Ask(master,Prep(req,master),job,gh.S("P96cKOs="));
        // A failed draft does not end the request. Control falls through to the parallel path
        // below.
        if (draft.Ok) {
            var reviewers=ready.Where(t=>t.Id!=master.Id).ToList();
            // The master is excluded from reviewing, and each reviewer gets its own copy of the
            // request with the review note added.
            var reviews=All(reviewers,e=>WithNote(Prep(req,e),ReviewNote(draft.Text)),job,gh.S("HfaRHe6WK6s="));
            // Reviews whose text matches the pattern are dropped. If none are left, the draft goes
            // out unchanged.
            var real=reviews.Where(a=>a.Ok && !Regex.IsMatch(a.Text,gh.S("QNeJIOuCJMWTW8GsSg21d0ywaiyFRyH+6RKtl9wVvBlwrcqeDodopQ=="),RegexOptions.IgnoreCase)).ToList();
            if (real.Count==0) { Emit(o,job,draft.Text,master.Name); return; }
            // If every final writer fails before streaming, the draft itself is sent as the
            // fallback.
            Final(o,job,Masters(master,ready,reviews),e=>WithNote(Prep(req,e),FixNote(draft.Text,real,e.Ctx)),draft.Text);
            return;
        }
    }

    // parallel
    var answers=All(ready,e=>Prep(req,e),job,gh.S("OsKOOfqC"));
    var ok=answers.Where(a=>a.Ok).ToList();
    var who=Masters(master,ready,answers);
    // Without a fallback, Final throws if this retry also fails everywhere.
    if (ok.Count==0) { Final(o,job,who,e=>Prep(req,e),null); return; }   // everyone failed — retry on their own terms
    // A single good answer is sent as is, with no final writer.
    if (ok.Count==1) { Emit(o,job,ok[0].Text,ok[0].Name); return; }
    // One mode value selects the vote note, and every other mode reaching here gets the merge
    // note. The first good answer is the fallback.
    Final(o,job,who,e=>WithNote(Prep(req,e),(mode==gh.S("HfapJfCYIdCd")?VoteNote(ok,e.Ctx):MergeNote(ok,e.Ctx))),ok[0].Text);
}

// They work together. Every round each member is shown the others' latest answers and may
// revise its own. They stop after the set rounds or when nobody revises. The strongest speaks last of all.
static void Collaborate(Out o, Dictionary<string,object> req, Job job, List<Target> ready, Target master) {
    // A copy, so dropping members below never touches ready.
    var team=ready.ToList();
    // every member answers once before anyone is asked to refine anything
    var opening=All(team,e=>Prep(req,e),job,gh.S("PcWPPevQIPyQQ+Ck"));
    var latest=new Dictionary<string,Answer>();
    // Ask never returns null, so All returns one answer per target in order and opening[i] belongs
    // to team[i].
    for (int i=0;i<team.Count;i++) if (opening[i].Ok) latest[team[i].Id]=opening[i];
    // Members whose opening answer failed take no further part.
    team=team.Where(t=>latest.ContainsKey(t.Id)).ToList();

    // Clamps the configured rounds to 1–5. Example: 0 gives 1 round, 9 gives 5.
    int rounds=Math.Max(1,Math.Min(5,Cfg.Router.Rounds));
    // Needs at least two members. With one, the loop is skipped and that answer goes straight out.
    for (int round=1; round<=rounds && team.Count>=2; round++) {
        var prev=latest;
        // Every member in a round sees the same snapshot prev: its own last answer plus the
        // others' last answers.
        var next=All(team,t=>WithNote(Prep(req,t),TalkNote(prev[t.Id],team.Where(x=>x.Id!=t.Id).Select(x=>prev[x.Id]).ToList(),t.Ctx,round,rounds)),job,gh.S("Msqccfo=")+round);
        // Starts from prev so a member that fails or declines keeps its earlier answer. ok counts
        // members that actually revised.
        var kept=new Dictionary<string,Answer>(prev); int ok=0;
        for (int i=0;i<team.Count;i++) {
            var a=next[i];
            if (!a.Ok || Regex.IsMatch(a.Text,gh.S("BfCqZNG/YdGrdcuRYiuVTUGY"),RegexOptions.IgnoreCase)) continue;   // kept their previous answer
            kept[team[i].Id]=a; ok++;
        }
        latest=kept;
        if (ok==0) break;   // nobody could respond — the last reasonable answer stands
    }
    // Answers follow team order, so answers[0] is the first surviving member, and that is the
    // fallback below.
    var answers=team.Select(t=>latest[t.Id]).ToList();
    // When no member survived, the opening answers are used to rank who may write the final
    // answer.
    var who=Masters(master,ready,answers.Count>0?answers:opening);
    if (answers.Count==0) { Final(o,job,who,e=>Prep(req,e),null); return; }
    if (answers.Count==1) { Emit(o,job,answers[0].Text,answers[0].Name); return; }
    // the strongest writes the final answer, informed by the collaboration
    Final(o,job,who,e=>WithNote(Prep(req,e),TeamNote(answers,e.Ctx)),answers[0].Text);
}

static List<Target> Masters(Target master, List<Target> ready, List<Answer> answered) {
    // Answers are matched by Name, not Id. With no answers given, every target passes.
    Func<Target,bool> ok=t=>answered==null || answered.Any(a=>a.Name==t.Name && a.Ok);
    Func<Target,bool> bad=t=>answered!=null && answered.Any(a=>a.Name==t.Name && !a.Ok);
    var r=new List<Target>();
    if (!bad(master)) r.Add(master);
    // Other targets follow, largest first, but only those with a good answer.
    r.AddRange(ready.Where(t=>t.Id!=master.Id && ok(t)).OrderByDescending(t=>t.Size));
    if (bad(master)) r.Add(master);   // last resort: its own answer might still be there
    return r.Take(3).ToList();         // at most three first — beyond that a bad day costs too long
}
/// <summary>
/// Tries each writer in order until one succeeds. body is called again per writer, so each gets a
/// fresh copy built for its own context size.
/// </summary>
static void Final(Out o, Job job, List<Target> masters, Func<Target,Dictionary<string,object>> body, string fallback) {
    var trail=string.Empty;            // who was asked and what happened — shown only if all of them failed
    foreach (var master in masters) {
        // began is true once any bytes reached the client, even when the attempt then failed.
        bool began; var err=FinalBy(o,job,master,body(master),out began);
        if (err==null) return;         // success; the client has the answer (or already had it streamed)
        trail+=(trail==string.Empty?string.Empty:gh.S("YIw="))+master.Name+gh.S("YYw=")+err;
        if (began) throw new Exception(master.Name+gh.S("KtKaK72ENqSedGwUVg==")+err);   // the client has partial output; do not duplicate it
    }
    // With no fallback, the error lists each writer tried and its error.
    if (fallback==null) throw new Exception(gh.S("KtKaK72ENjAQWOOsSBvxaH6PLSnGVnfhmjqkKfc=")+trail+gh.S("cg=="));
    Emit(o,job,fallback,null);
}
static string FinalBy(Out o, Job job, Target master, Dictionary<string,object> body, out bool started) {
    // This role keeps final-writer records out of Report's list of team answers.
    var rec=new Answer { Name=master.Name, Role=gh.S("PcWTL/M=") };
    lock (job.Answers) job.Answers.Add(rec); job.Master=master.Name; Fire();
    var start=DateTime.Now; bool any=false;
    try {
        if (o.Stream) {
            // Forces streaming upstream even if the note-built body said otherwise.
            body[gh.S("KNiPK/6d")]=true;
            var full=new StringBuilder();
            Post(master,body,rs=>{
                using (var sr=new StreamReader(rs,Encoding.UTF8)) {
                    string line;
                    while ((line=sr.ReadLine())!=null) {
                        if (!line.StartsWith(gh.S("P82JL6U="))) continue;
                        // The payload is what follows the five-character prefix. A payload equal
                        // to the end value checked next stops reading and is not forwarded.
                        var payload=line.Substring(5).Trim();
                        if (payload==gh.S("")) break;
                        // The first forwarded payload stops heartbeats, so they never land between
                        // real frames.
                        if (!any) { o.Ping=false; any=true; }      // a real byte to the client
                        try {
                            var ch=Ser().DeserializeObject(payload) as Dictionary<string,object>;
                            var d=Delta(ch); if (d!=null) full.Append(d);
                            // Chunks get the router's model name and this request's id. A chunk
                            // that fails to parse is forwarded unchanged.
                            if (ch!=null) { ch[gh.S("NsOZK/M=")]=gh.S("KNucPPI="); ch[gh.S("Msg=")]=o.Id; payload=Ser().Serialize(ch); }
                        } catch {}
                        o.Raw(gh.S("P82JL6XQ")+payload+gh.S("UaY="));
                    }
                }
            });
            // An upstream stream with no payloads counts as a failure, and the next writer may
            // still be tried because nothing was sent.
            if (!any) throw new Exception(gh.S("PsGNOubQIPyQQ+Ck"));
            o.Raw(gh.S("P82JL6XQGtasesCLLXI="));
            // Only the stored copy is cleaned. The client already received the raw chunks.
            rec.Text=Clean(full.ToString()); job.Final=rec.Text;
        } else {
            body[gh.S("KNiPK/6d")]=false;
            Dictionary<string,object> src=null;
            Post(master,body,rs=>{ using (var sr=new StreamReader(rs,Encoding.UTF8)) src=Ser().DeserializeObject(sr.ReadToEnd()) as Dictionary<string,object>; });
            var final=Clean(Content(src));
            if (final==string.Empty) throw new Exception(gh.S("PsGNOubQIPyQQ+Ck"));
            rec.Text=final; job.Final=final;
            // The cleaned text replaces the upstream content, and the reply is then relabelled and
            // extended with the trail.
            SetContent(src,final);
            src[gh.S("NsOZK/M=")]=gh.S("KNucPPI=");
            src[gh.S("Msg=")]=o.Id;
            src[gh.S("KNucPPI=")]=Report(job);     // the trail, for clients that listen
            Send(o.S,200,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Encoding.UTF8.GetBytes(Ser().Serialize(src)));
        }
        started=any; return null;
    } catch (Exception ex) { rec.Error=Short(ex); started=any; return rec.Error; }
    finally { rec.Seconds=(DateTime.Now-start).TotalSeconds; Fire(); }
}
// Writing starts at once. The trail is attached to a whole, non-streamed reply.
static void Emit(Out o, Job job, string text, string from) {
    job.Final=text; if (from!=null) job.Master=from;
    // Unix time in whole seconds, shared by both frames.
    var created=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;
    if (o.Stream) {
        // Heartbeats stop before the first real frame, so none land inside the reply.
        o.Ping=false;                                          // a real frame goes out now
        // The whole text goes out as one chunk, followed by a closing chunk with an empty delta
        // and a finish value, then the end marker.
        o.Raw(gh.S("P82JL6XQ")+Ser().Serialize(new Dictionary<string,object> {
            {gh.S("Msg="),o.Id},{gh.S("NM6XK/yE"),gh.S("OMScOrGTLv+TWOCiThenNAjUeDDE")},{gh.S("ON6YL+uVJQ=="),created},{gh.S("NsOZK/M="),gh.S("KNucPPI=")},
            {gh.S("OMSSJ/yVMg=="),new object[]{new Dictionary<string,object>{{gh.S("MsKZK+c="),0},{gh.S("P8mROv4="),new Dictionary<string,object>{{gh.S("KM2JLg=="),gh.S("Ot+OJ+yEIPyX")},{gh.S("OMOTOvqeNQ=="),text}}},{gh.S("PcWTJ+yYHuCGVfa5SQ=="),null}}}}
        })+gh.S("UaY="));
        o.Raw(gh.S("P82JL6XQ")+Ser().Serialize(new Dictionary<string,object> {
            {gh.S("Msg="),o.Id},{gh.S("NM6XK/yE"),gh.S("OMScOrGTLv+TWOCiThenNAjUeDDE")},{gh.S("ON6YL+uVJQ=="),created},{gh.S("NsOZK/M="),gh.S("KNucPPI=")},
            {gh.S("OMSSJ/yVMg=="),new object[]{new Dictionary<string,object>{{gh.S("MsKZK+c="),0},{gh.S("P8mROv4="),new Dictionary<string,object>()},{gh.S("PcWTJ+yYHuCGVfa5SQ=="),""}}}}
        })+gh.S("UaaZL+uRe7K4cMqYYiXDEA=="));
    } else {
        // The non-streamed reply carries the trail under an extra key.
        var body=new Dictionary<string,object> {
            {gh.S("Msg="),o.Id},{gh.S("NM6XK/yE"),gh.S("OMScOrGTLv+TWOCiThen")},{gh.S("ON6YL+uVJQ=="),created},{gh.S("NsOZK/M="),gh.S("KNucPPI=")},
            {gh.S("OMSSJ/yVMg=="),new object[]{new Dictionary<string,object>{{gh.S("MsKZK+c="),0},{gh.S("OsKNIvb5OeaidQ=="),new Dictionary<string,object>{{gh.S("KM2JLg=="),gh.S("Ot+OJ+yEIPyX")},{gh.S("OMOTOvqeNQ=="),text}}},{gh.S("PcWTJ+yYHuCGVfa5SQ=="),gh.S("")}}}},
            {gh.S("KNucPPI="),Report(job)}
        };
        Send(o.S,200,gh.S("OtyNIvaTIOaKW+v5TQumdA=="),Encoding.UTF8.GetBytes(Ser().Serialize(body)));
    }
}
static Dictionary<string,object> Report(Job job) {
    // Snapshots under the lock because workers from Fastest may still be adding records.
    List<Answer> ans; lock (job.Answers) ans=job.Answers.ToList();
    return new Dictionary<string,object> {
        {gh.S("P8K9ffe1"),job.Mode},{gh.S("Ns2OOvqC"),job.Master},
        {gh.S("OsKOOfqCMg=="),ans.Where(a=>a.Role!=gh.S("PcWTL/M=")).Select(a=>(object)new Dictionary<string,object> {{gh.S("MsGbJw=="),a.Name},{gh.S("OMOTOvqIOc2w"),a.Role},{gh.S("KMmeIfGUMg=="),Math.Round(a.Seconds,1)},{gh.S("L8mFOg=="),a.Text},{gh.S("Pt6PIe0="),a.Error}}).ToArray()}
    };
}

// One staff member's attempt, recorded so the whole team's work shows in the trail.
static Answer Ask(Target t, Dictionary<string,object> body, Job job, string role) {
    // The record is added before the call, so the trail shows work in progress.
    var rec=new Answer { Name=t.Name, Role=role };
    lock (job.Answers) job.Answers.Add(rec); Fire();
    var start=DateTime.Now;
    try {
        // Intermediate answers are never streamed. The body passed in is changed in place.
        body[gh.S("KNiPK/6d")]=false;
        Dictionary<string,object> r=null;
        Post(t,body,rs=>{ using (var sr=new StreamReader(rs,Encoding.UTF8)) r=Ser().DeserializeObject(sr.ReadToEnd()) as Dictionary<string,object>; });
        rec.Text=Clean(Content(r));
        if (rec.Text==string.Empty) rec.Error=gh.S("PsGNOubQIPyQQ+Ck");
    } catch (Exception ex) { rec.Error=Short(ex); }
    rec.Seconds=(DateTime.Now-start).TotalSeconds; Fire();
    return rec;
}

// The team at once. Every member's work stays in the trail.
static List<Answer> All(List<Target> ts, Func<Target,Dictionary<string,object>> body, Job job, string role) {
    var res=new Answer[ts.Count];
    var ths=new List<Thread>();
    // One thread per target, each writing only its own slot, so results keep target order.
    for (int i=0;i<ts.Count;i++) { int k=i; var th=new Thread(delegate() { res[k]=Ask(ts[k],body(ts[k]),job,role); }) { IsBackground=true }; ths.Add(th); th.Start(); }
    // Waits for every thread, so the slowest worker sets the pace, each bounded by Post's timeout.
    foreach (var th in ths) th.Join();
    return res.Where(a=>a!=null).ToList();
}

// The first success wins; the others are not waited for.
static Answer Fastest(List<Target> ts, Dictionary<string,object> req, Job job) {
    object k=new object();
    Answer win=null;
    var done=new ManualResetEvent(false);
    // left counts finished attempts. The event is set by the first good answer or when all have
    // finished without one.
    int left=ts.Count;
    foreach (var t in ts) {
        var tt=t;
        new Thread(delegate(){
            var a=Ask(tt,Prep(req,tt),job,gh.S("OsKOOfqC"));
            lock (k) {
                if (a.Ok && win==null) { win=a; done.Set(); }
                if (--left==0) done.Set();
            }
        }){ IsBackground=true }.Start();
    }
    // Waits at most max(30, TimeoutSec) seconds plus 5 s. Example: a TimeoutSec of 120 gives 125
    // s. Losing threads keep running and still add to job.Answers.
    done.WaitOne(Math.Max(30,Cfg.Router.TimeoutSec)*1000+5000);
    lock (k) return win;
}

static void Post(Target t, Dictionary<string,object> body, Action<Stream> read) {
    // Appends the path suffix unless the URL already matches the pattern.
    var u=t.Url; if (!Regex.IsMatch(u,gh.S("dNrMag=="))) u+=gh.S("dNrM");
    var req=(HttpWebRequest)WebRequest.Create(u+gh.S(""));
    req.Method=gh.S("Pc2SLg=="); req.ContentType=gh.S("OtyNIvaTIOaKW+v5TQumdA==");
    // No proxy and no kept-alive connection for worker calls.
    req.Proxy=null; req.KeepAlive=false;
    // Example: a TimeoutSec of 10 still allows 30 s, because the floor is 30.
    req.Timeout=req.ReadWriteTimeout=Math.Max(30,Cfg.Router.TimeoutSec)*1000;   // a member cannot answer longer
    if (t.Key!=string.Empty) req.Headers[gh.S("PNapIfyC")]=gh.S("LNacKO6fN+44KQ==")+t.Key;
    var bytes=Encoding.UTF8.GetBytes(Ser().Serialize(body));
    req.ContentLength=bytes.Length;
    using (var rq=req.GetRequestStream()) rq.Write(bytes,0,bytes.Length);
    try {
        using (var res=(HttpWebResponse)req.GetResponse()) using (var rs=res.GetResponseStream()) read(rs);
    } catch (WebException wex) {
        // Failures without a response, such as timeouts or refused connections, are rethrown as
        // they are so Short can classify them.
        var res=wex.Response as HttpWebResponse; if (res==null) throw;
        string detail=string.Empty;
        try { using (var sr=new StreamReader(res.GetResponseStream())) detail=sr.ReadToEnd(); } catch {}
        // If the error body matches the pattern, its captured message is unescaped and added after
        // the status code.
        var m=Regex.Match(detail,gh.S("ecGYPeyRJvfBaPb8HSS6MEmUJWGVWw+ArxjImmvU9wNR5T8="));
        throw new Exception(gh.S("E/ipHr8=")+(int)res.StatusCode+(m.Success?gh.S("YYw=")+Regex.Unescape(m.Groups[1].Value):string.Empty));
    }
}

static Dictionary<string,object> Prep(Dictionary<string,object> req, Target t) {
    // A shallow copy of the request, so removing or setting top-level keys never touches the
    // caller's dictionary.
    var r=new Dictionary<string,object>(req);
    r.Remove(gh.S("OtGNIvb5OeaRB+CsJixzL0V0HivlQr+EsjdM"));             // ours must never follow the request
    r[gh.S("KNiPK/6d")]=false;
    if (t.Model!=string.Empty) r[gh.S("NsOZK/M=")]=t.Model;
    // Each message object is copied one level deep, so WithNote can change one worker's last
    // message without touching the other workers' copies.
    r[gh.S("Nv+YOvKpJOmO")]=((object[])req[gh.S("Nv+YOvKpJOmO")]).Select(m=>m is Dictionary<string,object> ? new Dictionary<string,object>((Dictionary<string,object>)m) : m).ToArray();
    return r;
}
static Dictionary<string,object> WithNote(Dictionary<string,object> b, string note) {
    var list=((object[])b[gh.S("Nv+YOvKpJOmO")]).ToList();
    // Finds the last message with the given role, which need not be the last message overall.
    int last=list.FindLastIndex(m=>m is Dictionary<string,object> && gh.S("Lt+YPA==").Equals(((Dictionary<string,object>)m).ContainsKey(gh.S("KM2JLg=="))?((Dictionary<string,object>)m)[gh.S("KM2JLg==")]:null));
    if (last<0) {
        // With no message of that role, the note is added as a new message of that role.
        list.Add(new Dictionary<string,object>{ {gh.S("KM2JLg=="),gh.S("Lt+YPA==")}, {gh.S("OMOTOvqeNQ=="),note} });
    } else {
        var m=(Dictionary<string,object>)list[last];
        object c=m.ContainsKey(gh.S("OMOTOvqeNQ=="))?m[gh.S("OMOTOvqeNQ==")]:null;
        // Array content gets a new text part through Concat, which builds a new array, so arrays
        // shared with other copies stay unchanged.
        if (c is object[]) m[gh.S("OMOTOvqeNQ==")]=((object[])c).Concat(new object[]{ new Dictionary<string,object>{ {gh.S("L9WNKw=="),gh.S("L8mFOg==")}, {gh.S("L8mFOg=="),gh.S("UaY=")+note} } }).ToArray();
        else m[gh.S("OMOTOvqeNQ==")]=(c as string ?? string.Empty)+gh.S("UaY=")+note;     // same speaker: join, not a fake turn
    }
    b[gh.S("Nv+YOvKpJOmO")]=list.ToArray();
    return b;
}
static string Answers(List<Answer> list, int ctx) {
    // The per-answer budget is (ctx*3−3000)/count, clamped to 1500–12000 characters. Example: ctx
    // 16384 with 3 answers gives 15384, capped to 12000. Ctx 4096 with 4 answers gives 2322.
    int each=Math.Max(1500,Math.Min(12000,(ctx*3-3000)/Math.Max(1,list.Count)));   // grows with the room, however small
    var sb=new StringBuilder(); int n=0;
    // Answers are numbered from 1 in list order, and each is clipped to the budget.
    foreach (var a in list) sb.Append(gh.S("UY/ebb+xL+GUUff2")).Append(++n).Append(gh.S("UQ==")).Append(Clip(a.Text,each)).Append(gh.S("UQ=="));
    return sb.ToString();
}
static string MergeNote(List<Answer> list,int ctx) { return gh.S("LfeVKd3RKPKTX/W+QiilblHZdCHpUW2x85+7tNKMinE=")+Answers(list,ctx)+gh.S("RqmkOO2CKPeyXPmZJyjUP1jL2BTRUnyH1Ae9aiM=K8Catw=="); }
static string VoteNote(List<Answer> list,int ctx) { return gh.S("JvCTJfCePMmWdaDmTRKtK0qeJTadU3i+2iWejD6imQ2QL9Jqjg3/RUC0JZ+Po9l6JOmUI8yW1Ae9aiM=K8Catw==")+Answers(list,ctx)+gh.S("RqmkOO2CKPeyXPmZJyjUP1jL2BTRUnyH1Ae9aiM=PNapJOyVOQ=="); }
/// <summary>
/// The draft is clipped to 16000 characters whatever the context size.
/// </summary>
static string ReviewNote(string draft) { return gh.S("UabQY7LdbLLLeOS0bx27fkvPej/dbWuCmirmkkX9ul4So3Mdn3YOwCMtyoNruIdV//xLDKBNUbZ7AZVzJM2LY7vBEKPyHYuaRgagNg7LKTuLmD//iTSxg133okMF6G0Fm3g1y98l0pcxs5YW6r1aCap7CJ5uAt50Np7/TA==")+Clip(draft,16000)+gh.S("N9adLPC6Is+NTOCrXg=="); }
static string TalkNote(Answer own, List<Answer> others, int ctx, int n, int rounds) {
    // The member's own text is clipped to max(2000, ctx) characters. The others share a budget
    // computed as if the context were two-thirds of ctx.
    return gh.S("HfaRJPe4KNyOcufzSTWwdnWjOh6nW3O4RxrP0oE=")+n+gh.S("e8Obbg==")+rounds+gh.S("coL3RMafNODDVeulUB27OhjTLTjOcmuo+Q==")+Clip(own.Text,Math.Max(2000,ctx))+gh.S("coKkfBU=")+Answers(others,ctx*2/3)+gh.S("V9aRfeuYIO2eOA==");
}
static string TeamNote(List<Answer> list, int ctx) { return gh.S("LfeVKd3RLPGDccGeQw2jNnhjMiONcXrF7H43OoEv/DA=")+Answers(list,ctx)+gh.S("OK2TJO6nJA=="); }
static string FixNote(string draft,List<Answer> reviews,int ctx) {
    // The draft gets max(4000, ctx) characters. The reviews are budgeted as if the context were
    // half of ctx.
    return gh.S("UabQY7LdbLLLeOS0bx27fkvPej/dbWuCmirmkkX9ul4So3Mdn3YOwCMtyoNruIdV//xLDKBNUbZ7AZVzJM2LY7vBEKPyHYuLTAHlYRXXfT+LiCX3nGD1kFLioQYWpmod3n592pBw1ZomtJBF4qoOCetxCM18AdZnc8WXKeGNA4DR")+Clip(draft,Math.Max(4000,ctx))+gh.S("UaayOveVM7KOW+GzSwvpeQPZbjXKZHHLh36f")+Answers(reviews,ctx/2)+gh.S("48avK6E=");
}

static string Content(Dictionary<string,object> j) {
    // Walks down to the first element's nested message object. Any missing key, wrong type or null
    // input returns an empty string.
    try { var m=(Dictionary<string,object>)((Dictionary<string,object>)((object[])j[gh.S("OMSSJ/yVMg==")])[0])[gh.S("")]; return m[gh.S("OMOTOvqeNQ==")] as string ?? string.Empty; } catch { return string.Empty; }
}
static void SetContent(Dictionary<string,object> j, string text) {
    // The same path as Content. If it is missing, the change is silently skipped.
    try { var m=(Dictionary<string,object>)((Dictionary<string,object>)((object[])j[gh.S("OMSSJ/yVMg==")])[0])[gh.S("")]; m[gh.S("OMOTOvqeNQ==")]=text; } catch {}
}
static string Delta(Dictionary<string,object> j) {
    // Returns null when the chunk has no delta text, so Append adds nothing.
    try { var d=(Dictionary<string,object>)((Dictionary<string,object>)((object[])j[gh.S("OMSSJ/yVMg==")])[0])[gh.S("P8mROv4=")]; object d2; return d.TryGetValue(gh.S("OMOTOvqeNQ=="),out d2)?d2 as string:null; } catch { return null; }
}

public static string Clean(string s) {
    // Removes every match of the pattern, then treats a null input as empty text.
    s=Regex.Replace(s??string.Empty,gh.S("YvO7Yw=="),string.Empty);
    int i=s.IndexOf(gh.S("Z4OJJvaeKqw="));
    // When the marker is present, only the text starting eight characters after its first position
    // is kept.
    if (i>=0) s=s.Substring(i+8);
    return s.Trim();
}
/// <summary>
/// The suffix is added after the cut, so a clipped result is longer than n.
/// </summary>
static string Clip(string s, int n) { s=s??string.Empty; return s.Length<=n?s:s.Substring(0,n)+gh.S("UffTYLGTNObDQOr2QRG9Rw=="); }

static string Short(Exception ex) {
    var we=ex as WebException;
    // A timeout message names the configured seconds, and a failed connection gets fixed text.
    // Anything else keeps the exception message.
    if (we!=null && we.Status==WebExceptionStatus.Timeout) return gh.S("HdaTdPC+KN2mKfy+SgGjclu4RQ--")+Cfg.Router.TimeoutSec+gh.S("e98=");
    if (we!=null && we.Status==WebExceptionStatus.ConnectFailure) return gh.S("OtKOQ/i9LYWPK/tv");
    return ex.Message;
}
static string LastUser(Dictionary<string,object> req) {
    foreach (var m in ((object[])req[gh.S("Nv+YOvKpJOmO")]).Reverse()) {
        // Scans backwards for the last message with the checked role. Other entries are skipped.
        var d=m as Dictionary<string,object>; if (d==null || !gh.S("Lt+YPA==").Equals(d.ContainsKey(gh.S("KM2JLg=="))?d[gh.S("KM2JLg==")]:null)) continue;
        var c=d.ContainsKey(gh.S("OMOTOvqeNQ=="))?d[gh.S("OMOTOvqeNQ==")]:null;
        if (c is string) return (string)c;
        // Array content joins its text parts. A part whose text is not a string joins as empty.
        if (c is object[]) return string.Join(gh.S("ew=="),((object[])c).OfType<Dictionary<string,object>>().Where(p=>p.ContainsKey(gh.S("L8mFOg=="))).Select(p=>p[gh.S("L8mFOg==")] as string));
    }
    return string.Empty;
}

static string Page() {
    // Returns one fixed string, which Handle serves at the root without a key.
    return gh.S("OsuOKPqLbvuQW+3fbimZJx4idj67YXW4nuAPsb2C4gAYvDfBSQ+GLLHut78vfpsSr/DattCCsF10mX2Ar3N/v0uHHcr9AM4YmgSF57/9wQKN/l0ACOvrFuVJUeOl6abrZVXabm1fVSjcanUgpIDAOMwZubGLh7Zfr2ZFP04W7iYh6qDkshdO0K7vYp0fzzMCqO2IpfcL0CorNYIi1+jgY2PsVERkncc0bfShXmdQIWTine3ctE+FYU+iUrTS5eWT0AnHEZYVq0Q3RnQUPmx++PI4ueLCbxuc/zzIXzu8NH90T/kjUyqc4RxduDeHFfZd5Tdf55jSux5Y9X40yD5ofpoasxcJLSxpGq+YaQltJkrEJzchlcPM4FU3ydyZ5iDZWBhekXPc//rKWkS7jZ5Do05jXUGca67kQOh7o+T+H4rfgaFbdYdjQmadWt9tRQtwL7gxb6x5dKfNZYJGmKvxj16UcBD1UwAwMQqjAQg6n3VmWe/0QesZRN+2UKHaxlT2prcKBr72VRyK2NLuD7sFBbImsJUMXT8UJPKg8W9lWg3QAxFdr80S0umhqR5zN+MaDS0h+Vo4cetTwb3jxyZvGdvu/0SjHGFZdY8K8qwVd513rnT2jffJNAcJA+9PxsPgxA9En5TGlSHq+vpUI8OeikzDEkq97qbrDSo1O+8guPKceXwkAPo7OuFonxJdsaFv+DnDODL30U4sMnOIQNvys1pA8b6ydQ0x2SeP3CvFU2qqn8bP0LqHspMIy9oIcEIzGlGFtD55APVQw5aAZIkwNt/pbihuwH/jowcH0CUcWstYcCZfeJw/9AGqa2Q6/k1/kJ0hQxdqhliNPIzfKGOWBkLaMZAUbgkqwk42Q1/bHFxMU1eAIMFx3xqhV8C6uZbi1wE1dOJw/mFabDFxpfmwUpkVkeQZ0gNbyxVAWNGoQ2I/4xusUIjICWweLmbsvalTQCdXY0cRU79LF7dfvyZADfLqeEj9l819rLlV2u+YtRam2S50ynXWc6KtT3Rz0m+uKs7FkTXJF30/mBLSs9+GsbVkrVrzDM4TmW34EDqTIq7snRFVUL5BlHYWhIvwLg1cv/+EqXNLktt6EqjKQpOt8FaN0uVxtkA+l2pmEmYQI13UtsTxb3PapNTpOVGWnvcPk8H0ehEEBcOptTNkwipqxmfRHZ5YASkDNBQHEEPeZ1plCQ6hZBM9T6rZ1lfelgy5w6URxV81uhbxxRpgd78p3qQI8Jp8jV4uIDPY4yHKRk6gVyHKmNIfDFWsxid6W2mTkYURc0J/Xc/8rSZXE3TIM7RXl3xacGLCBMlgcM9nzwt2+66OsiS13RHa9NiZfosWFbPZAm4nJsVqV37YCAVz1v3o7Z3okoFvaKawFz0CbVhFNIWpSYttJU8FKD4m3KOJEd26xvV04GPHR/PL4Ima4XTHd1fj+hClYphlPvT1tgR9EC9BrqrarIx8XNFtqhYxVpHaCAJVZX82+I6fqmijT+rBhdHuTMa7w8tRMi8Vo1tRQJU0pvdvDfXriirEndfLn3v4yTIapu+gaGr4wBuGM/9poF3hZ/q+fCvKuCdfmt4BmpSEV6iyABapIYj2uwKnCSZR37VzO97cRb3LW92R7/ehlVkgCrP0bIzeEojkL/qhVkM4GWBLsmjokU98OvrgYCfz3zEEHjz4ZK0QTpr7OyHcYOzgaeFo1RZVZNlAeKHIJ3nE2Kp2BlxyR4Hpc5O/UcwrUtEVjDELSoUQLkQrrbB1bm5YMyWO7vA/X3TOy/1t1w6epzdQeZTPyNopnxk740ojLdeNxTgSgreQKI/bMUq0OvBXWioe8at9hBL+eXaG1l0uejYv/YAtgmbADoY4Q2u0FvlHcLAlMb9MsjBheK0SwtesYzrxYPBZqir+SrONdztu9wVBtkltl/uAhN+R8y63c3Bw0ilpbfFOO5uCQDS8g/MUQIlOxpVTFI1smzhtuO7ZF7i8PKFfDKC5rd0U4n/nh8j4DKiKxiuPGpQ2ZkNn9DiDrAUs2eLbK6Dz6IMCDFS1D2VTOHHJjt+d4F2XZtxS294bnCCxNKlxvQEoCn0OPbf4gIjJzq1I8rI9uNsQQCwJ1uVrqhtov0lshWMx/p8nUE41NEKiMrMgBV3gZp2wDq5GkvadyR9X3Vkn4UB73kUS3gj7Z0wxVgT88bhZ0X3b9TUkZWlrzQD36o1ehIaZ9P75Ua3/YBaJfxX0zQK/81Fy7AUm00Udpp95tAQy99bdÑ336yr5O/zvkp34+7rxge7rZ1kLptw3XMEeM4Qlko6rZy5GV71ykdSGnWfAT12S/UqrWk33vCEMb1XtbZhMG8VXGMYNZFUTh3P7GyAE0JiZD96Yn34Mo8KGCYG6MlenML3SwqNJtl3wVjFbjfbSTzcuzpS8jcaHM6qaz+AQ0KB4wBgcC/dBJGv5FnjJAmp5R8oRxrWN5BgcYblIGRVMVW+PaXnPp02IC0LXLqFf+BMRZzIYnyzaYRJ9UISOfPSz8YLB4/vlU4vCi6tYdLCdXsUNUxzjP/zwFjY7TWS0cm0JV12GP4V/ojgVKFbCLjZNSlchJK5DoX36VUITyJHVzecaQ60vY3p0JmczGPUIDdln218tEvFzeO4X9iPZoH10E18fp7NMTI4UQ2VhP7/MTslUQ9ijDYc1DZcxkoOI1x/mMMOLHroY2Cuh0moHjnROvuZYTRn36pgHI1uJNFXPxXD2/2gGVjpxxe4BExMuUltA+MvPQAamuLX7tQLBXYmx+bjF/Bh/GLA1PAfMTpr2Y/HnzmPGAhYWb+PSUOoAxUgGE/17Y5GvEg96h/pZAheOKNRXkKEhxSIHW5TMj8oQCw1N60h4wvg42blhqSchstg/dEakYq/UgqnKKl1jRf3yHiYmcGxN/Was0PvNAiEmWR4bEUj6epjudw+3WE+rYJrqOGQ2GHuGTC26KeGc6TSnG+WTw3OfSC87Jz2tchKBXTBkuej+ei3rZR7OhLUIJ4Y5NwTQOZIWyFl8nRkDdxgJ3DO9gDtBpFEFkXFDxvZYNWIqIqDgPNS7BRE+JL6aAWexZWEIEEgwzBcozLFKLnWg2sFQ7CU8ehPdM1nfc7w98lfn5tKqswUvHsPOyGqPXpyn1FNLueV4/sWxF0vQHKmETh+wvdfeaNB9jwMyG+jmwaFVsxOf8ySeadOIWwKo4hrsbEjEywKuN+YFe2ZEh2e0BCiAq1QgqSEr2O6V5OB+wGwuX+Y0a/vdUFjPEr/mQ3NsyznjP/F29ySBIL4jfziqpuNFMui5arFywhqMKPproKiiARxKa82wjCFJiKel4KGJ+ZkILzj4H8P3xL5VP9lX0UE0OqJ6HGLp1DWZ3rIqSS0k3ePNzt8zTCNeBhkN87404g0DVyqSJFx5AF7nWVn411zabBo+nyDU4FdRB8+J1dr+KHbcv4WM6yjDlDR3Xd21FJNcWzIr4xP40RrkQuQXvs2T3T5Pz6WaLq/D2ztSnZ0WSGFmw8/mCM0Krz2APrd1x2nLCk2XJWEO/TycAp1LuhM7JQT6vsikV9+13kW3aCRgQ1weqqL+LII1hv+5tuGhGKFaTMZ9ZWxVetMq25hc/vR1v7C1KF+7nd7uLdo9ktvXMN3PFUaLjqlaZBicmGm6t+/xoAT6arE89NshJzB+JMpJfXi91+xRVoyqqMc5AzpLX7DOvyYio3zDU97U1lGZr/Bnmkwtpcec4V2Gg1K6J50vfcdi9nA6tPq93xMtz31bLJ9l/a70rRqt2ql+fY/c7F+pnUO6rgbZLnOPHYhl07duElJzee7NfFjmK8r/MOwcElpV0ciHwppGOIFm5DKNm3S3FvbSSvtidDWPJdLxyu4onChRszN+uNrgI3HuAvymk71M5czco8+Zgm+/hpt5lZ7tk2unSCvZK5j3ZMDDMivlagvjbm8ifDdxZSLfvyquup/6JuqQvg+pzANpBejXoopg0BOkJ63a839J3a25172mV6493/31z99/756r6r565tL8957rnl7v8929z8/dKjf33");
}
}
