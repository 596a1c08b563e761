/*
 * The area editor's local web server. It listens on 127.0.0.1 only, under a random token kept in a
 * file, so the address still works after a restart and no other page can guess it. The main
 * thread hands it the page, the area file's text, the limit area and the map, and it serves them
 * from its own thread. A saved text is queued for the main thread, which applies it in Tick, and
 * the request waits for that answer, since only the main thread may touch the game and the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BraleRex
{
    internal sealed class EditorServer : IDisposable
    {
        /// <summary>
        /// A text saved from the page: Layer is null for the area file, otherwise the layer whose
        /// options page it is. Done is set once Answer holds what the main thread said.
        /// </summary>
        private sealed class Pending
        {
            internal string Layer;
            internal string Text;
            internal string Answer;
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly string token;
        private readonly Queue<Pending> queue = new Queue<Pending>();
        /// <summary>
        /// Set under the queue's lock, so no request is queued after Dispose released the others.
        /// </summary>
        private bool disposed;

        // Set on the main thread, read by the server's thread.
        internal volatile string AreasText;
        internal volatile string LockedText;
        internal volatile string Html;
        /// <summary>
        /// The cache base of the rendered map (see WorldMapRenderer); null while there is none.
        /// </summary>
        internal volatile string MapPath;

        /// <summary>
        /// The editor's URL with the token, as the log and the shortcut give it.
        /// </summary>
        internal string Address { get; }

        /// <summary>
        /// Throws when the port is taken, so that Host tries the next one.
        /// </summary>
        internal EditorServer(int port, string tokenPath)
        {
            token = File.Exists(tokenPath) ? File.ReadAllText(tokenPath).Trim() : "";
            if (token.Length == 0)
            {
                byte[] bytes = new byte[16];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }
                token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                Directory.CreateDirectory(Path.GetDirectoryName(tokenPath));
                File.WriteAllText(tokenPath, token);
            }
            string prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Address = prefix + token + "/";
            thread = new Thread(Serve) { IsBackground = true, Name = "BraleRex area editor" };
            thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed by Dispose
                }
                try
                {
                    Handle(context);
                }
                catch (Exception)
                {
                    // A client that went away, or a map file that vanished, ends only this request.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// Paths under the token: the page, "areas", "locked", "map.png" and "options/&lt;layer&gt;";
        /// a POST to "areas" or to an options page saves its body.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string start = "/" + token + "/";
            if (!path.StartsWith(start, StringComparison.Ordinal))
            {
                Send(context, 403, "Open the address given in Area editor.html.");
                return;
            }
            string name = path.Substring(start.Length);
            bool post = context.Request.HttpMethod == "POST";
            if (name.Length == 0)
            {
                Send(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Html ?? ""));
            }
            else if (name == "areas" && post)
            {
                Save(context, null);
            }
            else if (name == "areas")
            {
                Send(context, 200, AreasText);
            }
            else if (name == "locked")
            {
                Send(context, 200, LockedText);
            }
            else if (name == "map.png" && MapPath != null)
            {
                Send(context, 200, "image/png", File.ReadAllBytes(WorldMapRenderer.ImagePath(MapPath)));
            }
            else if (name.StartsWith("options/", StringComparison.Ordinal) && post)
            {
                Save(context, name.Substring(8));
            }
            else if (name.StartsWith("options/", StringComparison.Ordinal))
            {
                string text = Options.Read(name.Substring(8));
                Send(context, text == null ? 404 : 200, text ?? "No options for this layer.");
            }
            else
            {
                Send(context, 404, "Not found.");
            }
        }

        /// <summary>
        /// Queues the body for Tick and answers with what it returned: 200 once saved, 400 with
        /// the message otherwise.
        /// </summary>
        private void Save(HttpListenerContext context, string layer)
        {
            Pending pending = new Pending { Layer = layer };
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                pending.Text = reader.ReadToEnd();
            }
            lock (queue)
            {
                if (disposed)
                {
                    pending.Answer = "The area editor was closed.";
                    pending.Done.Set();
                }
                else
                {
                    queue.Enqueue(pending);
                }
            }
            pending.Done.WaitOne();
            Send(context, pending.Answer == null ? 200 : 400, pending.Answer ?? "Saved.");
        }

        private static void Send(HttpListenerContext context, int status, string text)
        {
            Send(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
        }

        private static void Send(HttpListenerContext context, int status, string type, byte[] body)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = type;
            // The texts change while the page is open, so the browser must ask again every time.
            response.Headers["Cache-Control"] = "no-store";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// Runs on the main thread every frame: saved areas go through apply, saved options
        /// through their layer's writer, and each waiting request gets the answer.
        /// </summary>
        internal void Tick(Func<string, string> apply)
        {
            while (true)
            {
                Pending pending;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        return;
                    }
                    pending = queue.Dequeue();
                }
                try
                {
                    pending.Answer = pending.Layer == null ? apply(pending.Text) : Options.Write(pending.Layer, pending.Text);
                }
                catch (Exception e)
                {
                    // The request must still be answered, or it would wait until the editor closes.
                    pending.Answer = e.Message;
                }
                pending.Done.Set();
            }
        }

        public void Dispose()
        {
            lock (queue)
            {
                disposed = true;
                foreach (Pending pending in queue)
                {
                    pending.Answer = "The area editor was closed.";
                    pending.Done.Set();
                }
                queue.Clear();
            }
            listener.Close();
            thread.Join();
        }
    }
}
