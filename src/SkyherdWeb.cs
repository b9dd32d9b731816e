/*
 * Serves a small HTML form on the loopback address for editing the float settings listed in
 * Groups. Start opens an HttpListener, and OnContext, running on the listener's threads, moves
 * each incoming request into a concurrent queue and then waits for the next one. Pump drains that
 * queue on the caller's thread and hands each request to Answer. Answer applies any posted values
 * to the config entries, saves them and replies with the page from Page. Both Answer and Page walk
 * the same Groups list, so each input's name is exactly the key that Answer looks up.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using BepInEx.Configuration;
using MelvoVia.Web;

namespace Skyherd
{
    /// <summary>
    /// The scale page: a form on http://127.0.0.1:WebPort/ for the sizes and placement of the
    /// wagon, mule, cages, ship and helicopter. Requests are taken on the listener's thread and
    /// answered on the game's thread in Pump, so settings change between frames.
    /// </summary>
    public static class SkyherdWeb
    {
        /// <summary>
        /// Set only after a successful listener.Start, so Start and Stop use it as the "running"
        /// flag.
        /// </summary>
        private static HttpListener s_listener;
        /// <summary>
        /// Filled by OnContext on the listener's threads and emptied by Pump, so the two threads
        /// share it without a lock.
        /// </summary>
        private static readonly ConcurrentQueue<HttpListenerContext> s_pending = new ConcurrentQueue<HttpListenerContext>();

        public static void Start()
        {
            if (s_listener != null)
            {
                return;
            }

            string prefix = "http://127.0.0.1:" + SkyherdPlugin.WebPort.Value + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (System.Exception e)
            {
                // A busy port only costs the page; the rest of the add-on goes on.
                SkyherdPlugin.Log.LogWarning("Skyherd: scale page could not listen on " + prefix + ": " + e.Message);
                // The field is still null here, so a later Start call can try again.
                listener.Close();
                return;
            }

            s_listener = listener;
            // The listener travels as the async state so that OnContext uses this instance even
            // after Stop clears the field.
            listener.BeginGetContext(OnContext, listener);
            SkyherdPlugin.Log.LogInfo("Skyherd: scale page at " + prefix);
        }

        public static void Stop()
        {
            if (s_listener == null)
            {
                return;
            }

            s_listener.Close();
            s_listener = null;
        }

        /// <summary>
        /// Each call accepts one request and then arms the next accept, so only one accept is
        /// pending at a time; if EndGetContext throws, nothing is re-armed and accepting ends.
        /// </summary>
        private static void OnContext(System.IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            try
            {
                s_pending.Enqueue(listener.EndGetContext(result));
                listener.BeginGetContext(OnContext, listener);
            }
            catch (System.Exception)
            {
                // The listener was closed.
            }
        }

        /// <summary>
        /// Answers every queued request; called each frame.
        /// </summary>
        public static void Pump()
        {
            HttpListenerContext context;
            // Keeps dequeuing until the queue is empty, including requests that arrive while the
            // loop runs.
            while (s_pending.TryDequeue(out context))
            {
                try
                {
                    // The catch is per request, so one failing request does not keep later ones in
                    // the same frame from being answered.
                    Answer(context);
                }
                catch (System.Exception e)
                {
                    SkyherdPlugin.Log.LogWarning("Skyherd: scale page request failed: " + e.Message);
                }
            }
        }

        // The settings on the page, in the order shown, grouped under their model.
        private static KeyValuePair<string, ConfigEntry<float>[]>[] Groups()
        {
            // A new array is built on every call; the order here is the order of fields on the
            // page.
            return new KeyValuePair<string, ConfigEntry<float>[]>[]
            {
                Group("Wagon", SkyherdPlugin.WagonScale, SkyherdPlugin.WagonYaw),
                Group("Mule", SkyherdPlugin.MuleScale, SkyherdPlugin.MuleYaw, SkyherdPlugin.MuleGap, SkyherdPlugin.MuleSide),
                Group("Wagon cages", SkyherdPlugin.CageScale, SkyherdPlugin.CageSlide, SkyherdPlugin.CageForward, SkyherdPlugin.CageLift),
                Group("Ship cages", SkyherdPlugin.ShipCageScale, SkyherdPlugin.ShipCageSlide, SkyherdPlugin.ShipCageForward, SkyherdPlugin.ShipCageLift),
                Group("Ship", SkyherdPlugin.KnarrLength, SkyherdPlugin.DrakkarLength, SkyherdPlugin.ShipYaw),
                Group("Helicopter", SkyherdPlugin.HelicopterLength, SkyherdPlugin.HelicopterYaw, SkyherdPlugin.HeliHeight)
            };
        }

        private static KeyValuePair<string, ConfigEntry<float>[]> Group(string title, params ConfigEntry<float>[] entries)
        {
            return new KeyValuePair<string, ConfigEntry<float>[]>(title, entries);
        }

        private static void Answer(HttpListenerContext context)
        {
            List<string> errors = new List<string>();
            if (context.Request.HttpMethod == "POST")
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Dictionary<string, string> form = ParseForm(body);
                foreach (KeyValuePair<string, ConfigEntry<float>[]> group in Groups())
                {
                    foreach (ConfigEntry<float> entry in group.Value)
                    {
                        string raw;
                        // Fields missing from the body leave their setting unchanged, and body
                        // keys that are not in Groups are ignored.
                        if (!form.TryGetValue(entry.Definition.Key, out raw))
                        {
                            continue;
                        }

                        float value;
                        // With the invariant culture and NumberStyles.Float, "1.5" and "-2e-1"
                        // parse, while "1,5" fails because thousands separators are not allowed.
                        if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            entry.Value = value;
                        }
                        else
                        {
                            // The setting keeps its value and the page names the field.
                            errors.Add(entry.Definition.Key + ": \"" + raw + "\" is not a number.");
                        }
                    }
                }
                // Runs on every POST, even one with errors, so the fields that did parse are
                // saved.
                SkyherdPlugin.SaveConfig();
            }

            // The page is built after the updates, so it shows the values that were just stored,
            // followed by any errors.
            byte[] page = Encoding.UTF8.GetBytes(Page(errors));
            context.Response.ContentType = "text/html; charset=utf-8";
            // Uses the encoded byte count rather than the string length, because UTF-8 can take
            // several bytes per character.
            context.Response.ContentLength64 = page.Length;
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                // "a=1&b&=2" yields only a -> "1": "b" has no '=' and "=2" has an empty name. If a
                // name repeats, the last value wins. UrlDecode turns '+' into a space and "%2C"
                // into ','.
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
                }
            }
            return form;
        }

        private static string Page(List<string> errors)
        {
            StringBuilder h = new StringBuilder();
            h.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Skyherd</title><style>")
             .Append(WebNav.Style)
             .Append("body{margin:0;background:#121820;color:#dde6ee;font-family:Segoe UI,Arial,sans-serif}")
             .Append("main{padding:14px}fieldset{border:1px solid #2b3b4c;margin:0 0 10px}")
             .Append("label{display:inline-block;width:220px;margin:3px}.err{color:#ff9a8a}</style></head><body>")
             .Append(WebNav.Html("skyherd"))
             .Append("<main><h1>Skyherd scales</h1>");
            foreach (string error in errors)
            {
                // Error text contains the raw submitted input, so it is HTML-encoded before being
                // written.
                h.Append("<p class='err'>").Append(WebUtility.HtmlEncode(error)).Append("</p>");
            }

            h.Append("<form method='post' action='/'>");
            foreach (KeyValuePair<string, ConfigEntry<float>[]> group in Groups())
            {
                h.Append("<fieldset><legend>").Append(group.Key).Append("</legend>");
                foreach (ConfigEntry<float> entry in group.Value)
                {
                    string key = entry.Definition.Key;
                    // The value is written in the invariant culture so that it parses back through
                    // Answer's TryParse when the form is sent unchanged.
                    h.Append("<label>").Append(key).Append(" <input name='").Append(key).Append("' value='")
                     .Append(entry.Value.ToString(CultureInfo.InvariantCulture)).Append("'></label>");
                }
                h.Append("</fieldset>");
            }
            h.Append("<button type='submit'>Save</button></form></main></body></html>");
            return h.ToString();
        }
    }
}
