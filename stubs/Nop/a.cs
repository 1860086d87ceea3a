// Stand-in for the plug-in vendor's string-hiding class `a`: buo returns the string it is given and decodes nothing.
#pragma warning disable CS8981
public static class a
{
    public static string buo(string s, int n) => s;
}
