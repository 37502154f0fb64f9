// Stand-in for the string-hiding runtime that PluginLog calls. It decodes nothing:
// it gives back the text it is given.
internal static class f
{
    public static string a(string text, int key) => text;
}
