using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MiveLia {
/// <summary>Builds the game's start line and filters which options may be passed on: the allowed server
/// options and the button addresses, which must be https addresses on our own host.</summary>
public static class GameArgs
{
    public const string Brand = "MxO Revived";

    /// <summary>The server options that may be passed on.</summary>
    public static readonly string[] ServerVars = { "AuthServerDNSName", "AuthServerPort", "MarginServerDNSSuffix", "MarginServerPort", "PatchServerDNSName", "PatchNotesURL" };
    public static readonly string[] UrlVars = { "CommunityButtonURL", "AccountButtonURL", "SupportButtonURL", "InactiveAccountURL", "NeverLoggedInURL" };   // button addresses
    /// <summary>
    /// Only these characters are allowed after the host, and ':' and '@' are not among them, so no
    /// port or user part can be given. The rest may be at most 150 characters long.
    /// </summary>
    static readonly Regex UrlRx = new Regex(@"^https://([a-z0-9-]+\.)*lanvetro\.com/[A-Za-z0-9._~/?=&%-]{0,150}$");   // only https addresses on our own host
    public static readonly Dictionary<string, string> DefaultUrls = new Dictionary<string, string>(StringComparer.Ordinal) {
        { "CommunityButtonURL", "https://forum.lanvetro.com/" },
        { "AccountButtonURL", "https://signup.lanvetro.com/signup.html" },
        { "SupportButtonURL", "https://forum.lanvetro.com/viewforum.php?f=6" },
        { "InactiveAccountURL", "https://signup.lanvetro.com/signup.html" },
        { "NeverLoggedInURL", "https://forum.lanvetro.com/viewforum.php?f=6" } };
    public static bool GoodUrl(string v) { return v != null && UrlRx.IsMatch(v); }
    public static readonly KeyValuePair<string, string>[] DefaultPorts = { new KeyValuePair<string, string>("AuthServerPort", "11000"), new KeyValuePair<string, string>("MarginServerPort", "10000") };

    /// <summary>One space-free printable token of at most 200 characters that does not start an option.</summary>
    public static bool GoodValue(string v)
    {
        // A value that starts with + or - would be read as a new option.
        if (string.IsNullOrEmpty(v) || v.Length > 200 || v[0] == '+' || v[0] == '-') return false;
        // No spaces, control or non-ASCII characters, and no quotes, so the value stays one token
        // once the line is joined with spaces.
        foreach (char c in v) if (c <= 32 || c >= 127 || c == '"') return false;
        return true;
    }
    /// <summary>Keeps -ignoreunknownvars once and the allowed "+name value" pairs; everything else is
    /// dropped and reported.</summary>
    public static List<string> Filter(IList<string> args, List<string> dropped)
    {
        var res = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            string a = args[i];
            // Repeated occurrences are kept only once.
            if (a == "-ignoreunknownvars") { if (!res.Contains(a)) res.Add(a); continue; }
            if (a.Length > 1 && a[0] == '+')
            {
                string name = a.Substring(1);
                // An allowed name with a bad value falls through and is dropped like an unknown
                // option.
                if (i + 1 < args.Count && ((ServerVars.Contains(name, StringComparer.Ordinal) && GoodValue(args[i + 1])) || (UrlVars.Contains(name, StringComparer.Ordinal) && GoodUrl(args[i + 1])))) { res.Add(a); res.Add(args[i + 1]); i++; continue; }
                // For example, "+A +B x" drops "+A" on its own, then "+B x" as a pair.
                bool value = i + 1 < args.Count && !args[i + 1].StartsWith("+");   // a following "+" option is not its value
                dropped.Add(a + (value ? " " + args[i + 1] : "")); if (value) i++;   // a "+" option: drop it together with its value
                continue;
            }
            // Bare words and "-" options other than -ignoreunknownvars are all dropped.
            dropped.Add(a);
        }
        return res;
    }
    public static string Value(IList<string> args, string name) { for (int i = 0; i + 1 < args.Count; i++) if (args[i] == "+" + name) return args[i + 1]; return null; }

    /// <summary>The full start line: the start arguments, -ignoreunknownvars, the shortcut's arguments, then
    /// the default ports and button addresses that were not given.</summary>
    public static string Build(string startArgs, IList<string> iconArgs, IDictionary<string, string> listUrls)
    {
        var a = new List<string>();
        // A null startArgs means "-nopatch".
        a.AddRange((startArgs ?? "-nopatch").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        a.Add("-ignoreunknownvars");
        // -ignoreunknownvars is added once, before the shortcut's arguments, whatever they
        // contain.
        a.AddRange(iconArgs.Where(x => x != "-ignoreunknownvars"));
        foreach (var p in DefaultPorts) if (Value(iconArgs, p.Key) == null) { a.Add("+" + p.Key); a.Add(p.Value); }   // default ports unless given
        foreach (var u in UrlVars) if (Value(iconArgs, u) == null)   // an address from the list if it is good, otherwise ours
        { string first = null; if (listUrls != null) listUrls.TryGetValue(u, out first); string v = first != null && GoodUrl(first) ? first : DefaultUrls[u]; a.Add("+" + u); a.Add(v); }
        return string.Join(" ", a);
    }
    public static List<string> Split(string s) { return (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }
}

}
