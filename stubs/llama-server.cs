// STAND-IN for llama.cpp's llama-server (no model can be run here): an OpenAI-style
// chat server. releases.py builds it with mcs into the build zips it serves, so that
// it runs as a Windows build under Mono too. Usage: llama-server.exe --port N
// [-m model] [other flags ignored]; it listens on 127.0.0.1 whatever --host says.
// Answers /health, /v1/models and /v1/chat/completions (whole and streamed); the
// reply says which server answered and repeats the last user message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class LlamaServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string me, model;

    static string Opt(string[] a, string def, params string[] names)
    {
        int i = Array.FindIndex(a, x => names.Contains(x));
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : def;
    }

    static Dictionary<string, object> D(params object[] kv)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    static void Main(string[] a)
    {
        int port = int.Parse(Opt(a, "8080", "--port"));
        model = Path.GetFileName(Opt(a, "model.gguf", "-m", "--model"));
        me = "llama-server :" + port + " (" + model + ")";
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("main: server is listening on http://127.0.0.1:" + port);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { try { Handle(c); } catch { } c.Response.Close(); });
        }
    }

    static void Send(HttpListenerResponse r, int code, object o)
    {
        byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(o));
        r.StatusCode = code;
        r.ContentType = "application/json";
        r.ContentLength64 = b.Length;
        r.OutputStream.Write(b, 0, b.Length);
    }

    static string LastUser(object[] msgs)
    {
        foreach (Dictionary<string, object> m in (msgs ?? new object[0]).Reverse().OfType<Dictionary<string, object>>())
        {
            if (!"user".Equals(m.ContainsKey("role") ? m["role"] : null)) continue;
            object c = m.ContainsKey("content") ? m["content"] : null;
            if (c is object[]) return string.Join(" ", ((object[])c).OfType<Dictionary<string, object>>().Select(p => p.ContainsKey("text") ? p["text"] as string : ""));
            return c as string ?? "";
        }
        return "";
    }

    static void Handle(HttpListenerContext c)
    {
        HttpListenerResponse r = c.Response;
        string p = c.Request.Url.AbsolutePath.TrimEnd('/');
        // The health check answers ok at once, as no model is ever loaded, where llama-server
        // answers 503 while its model is still loading.
        if (p == "/health") { Send(r, 200, D("status", "ok")); return; }
        if (p == "/v1/models" || p == "/models") { Send(r, 200, D("object", "list", "data", new[] { D("id", model, "object", "model", "owned_by", "llamacpp") })); return; }
        if (c.Request.HttpMethod != "POST" || (p != "/v1/chat/completions" && p != "/chat/completions"))
        { Send(r, 404, D("error", D("code", 404, "message", "File Not Found", "type", "not_found_error"))); return; }
        Dictionary<string, object> req;
        try { req = Json.DeserializeObject(new StreamReader(c.Request.InputStream).ReadToEnd()) as Dictionary<string, object> ?? D(); }
        catch (ArgumentException) { Send(r, 400, D("error", D("code", 400, "message", "bad json", "type", "invalid_request_error"))); return; }
        string text = me + " answers: " + LastUser(req.ContainsKey("messages") ? req["messages"] as object[] : null);
        string id = "chatcmpl-" + DateTime.UtcNow.Ticks, name = req.ContainsKey("model") && req["model"] is string ? (string)req["model"] : model;
        long created = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        if (!(req.ContainsKey("stream") && true.Equals(req["stream"])))
        {
            // The usage holds only completion_tokens, counted as the reply's space-separated
            // words, where llama-server counts real tokens and also reports prompt_tokens and
            // total_tokens.
            Send(r, 200, D("id", id, "created", created, "model", name, "object", "chat.completion", "usage", D("completion_tokens", text.Split(' ').Length),
                "choices", new[] { D("index", 0, "finish_reason", "stop", "message", D("role", "assistant", "content", text)) }));
            return;
        }
        r.ContentType = "text/event-stream";
        r.SendChunked = true;
        Action<object, object> chunk = (delta, fin) =>
        {
            byte[] b = Encoding.UTF8.GetBytes("data: " + Json.Serialize(D("id", id, "created", created, "model", name, "object", "chat.completion.chunk",
                "choices", new[] { D("index", 0, "delta", delta, "finish_reason", fin) })) + "\n\n");
            r.OutputStream.Write(b, 0, b.Length);
            r.OutputStream.Flush();
        };
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++) chunk(D("content", i == 0 ? words[i] : " " + words[i]), null);
        chunk(D(), "stop");
        byte[] done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
        r.OutputStream.Write(done, 0, done.Length);
    }
}
