/*
 * Builds the navigation bar HTML shared across the mod web consoles, plus the CSS it expects. Html
 * writes one link per Links entry in array order. The entry whose Id matches currentId gets class
 * 'here', which Style highlights. Each link targets a local loopback address on that entry's port.
 * Find looks up an entry by Id.
 */
using System.Text;

namespace MelvoVia.Web
{
    // Shared navigation bar for the mods' web consoles: names the current mod and links to the others.
    public static class WebNav
    {
        /// <summary>
        /// The selectors assume the nav element has class top and the links have class here, as
        /// Html emits them.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;"
            + "background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;"
            + "align-items:center;gap:6px;flex-wrap:wrap}\n"
            + "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;"
            + "letter-spacing:.6px;margin-right:8px}\n"
            + "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;"
            + "border-radius:5px}\n"
            + "nav.top a:hover{background:#1a2530}\n"
            + "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        /// <summary>
        /// An immutable entry: its id, its shown label and its local port.
        /// </summary>
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;
            public Link(string id, string label, int port) { Id = id; Label = label; Port = port; }
            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        // One row per mod's web console port.
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",  "Monsters",         8777),
            new Link("searoute",  "SeaRoute",         8778),
            new Link("longboat",  "Harpoon Longboat", 8779),
            new Link("tradewind",    "TradeWind",       8780),
            new Link("safeharbor",   "Safe Harbor",     8781),
            new Link("hub",          "ELVOTIA Hub",         8782),
            new Link("vault",        "Viking Vault",    8783),
            new Link("qolvault",     "QoL Vault Buttons",    8784),
            new Link("qolinventory", "QoL Inventory Buttons", 8785),
            new Link("cacophony",    "Cacophony", 8787),
            new Link("ominous",      "Ominous",   8788),
            new Link("pebble",       "Pebble",    8789),
            new Link("trolls",       "Trolls",    8790),
            new Link("transporter",  "Transporter", 8791),
            new Link("skytram",      "Sky-Tram",    8792),
            new Link("dockfortress", "Dock Fortress", 8793),
            new Link("odinseye",     "Odin's Eye",    8794),
            new Link("skyherd",      "Skyherd",       8795),
        };

        /// <summary>
        /// Compares ids with ordinal string equality. A null or unknown currentId leaves every link
        /// unhighlighted, and the rest still render with an empty class.
        /// </summary>
        public static string Html(string currentId)
        {
            StringBuilder h = new StringBuilder();
            h.Append("<nav class='top'><span class='brand'>MelvoVia</span>");
            foreach (Link l in Links)
            {
                h.Append("<a class='")
                 .Append(l.Id == currentId ? "here" : "")
                 .Append("' href='").Append(l.Url).Append("'>")
                 .Append(l.Label).Append("</a>");
            }
            h.Append("</nav>");
            return h.ToString();
        }

        /// <summary>
        /// A linear scan returning the first entry with a matching Id, or null when none matches.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (Link l in Links) if (l.Id == id) return l;
            return null;
        }
    }
}
