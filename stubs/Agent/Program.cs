// Stand-in for the installed RendaZa desktop print agent (a separate program, not rebuilt here).
// Put into payload.zip as RendaZa.exe by src/Setup.csproj. It reads agent/config.json from its
// working folder and prints what it was set up for; nothing more.
using System;
using System.IO;
using System.Text.RegularExpressions;

class Program
{
    static string Value(string json, string key)
    {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1");
    }

    static void Main()
    {
        string json = File.ReadAllText(Path.Combine("agent", "config.json"));
        Console.WriteLine("RendaZa agent: shop " + Value(json, "shop_code") + ", device " + Value(json, "device_name") + ", server " + Value(json, "server_url"));
    }
}
