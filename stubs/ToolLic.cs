using System;

// STAND-IN for the licence library, which is not here. It always refuses:
// there is no key that it accepts.
static class ToolLic
{
    public class Token { }
    public static void Init(string product, string a, string b, string c) { }
    public static Token Current(out string why) { why = "no licence library here"; return null; }
    // The licence page hands a key over here; no key is accepted.
    public static bool Activate(string key, out string why)
    {
        why = key.Trim() == string.Empty ? "no key was given" : "the key could not be checked: no licence library here";
        return false;
    }
}
