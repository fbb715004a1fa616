// STAND-IN. The program hides its own strings behind these helpers. This file
// decodes nothing, on purpose: each helper hands its argument back unchanged,
// so a hidden token shows as the token itself (the README says why).
static class gh
{
    public static string S(string s) { return s; }
}

static class LN
{
    public static string S(string s) { return s; }
}

static class Strings
{
    public static string Decode(string s) { return s; }
}
