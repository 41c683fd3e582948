// Stand-in for the RendaZa print-agent server, for trying and testing the setup program here.
// Listens on http://127.0.0.1:8000/ and serves the two routes that SetupForm calls:
// /api/agent/verify-credentials and /api/agent/device/register. Shops come from shops.csv beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

class Program
{
    static readonly Dictionary<string, string[]> shops = new Dictionary<string, string[]>();
    static readonly Dictionary<string, string> deviceTokens = new Dictionary<string, string>();

    static string Value(string json, string key)
    {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1");
    }

    static string NewToken()
    {
        return Guid.NewGuid().ToString("N");
    }

    // Returns null when the shop and password match, else why they don't.
    static string CheckShop(string shop, string password)
    {
        string[] row;
        if (!shops.TryGetValue(shop, out row)) return "Shop " + shop + " is not registered.";
        if (row[1] != password) return "Wrong password for shop " + shop + ".";
        return null;
    }

    static void Reply(HttpListenerResponse resp, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        resp.OutputStream.Write(body, 0, body.Length);
        resp.Close();
    }

    static void Handle(HttpListenerContext ctx)
    {
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        string shop = Value(body, "shop_code");
        string error = CheckShop(shop, Value(body, "password"));
        string path = ctx.Request.Url.AbsolutePath;

        if (ctx.Request.HttpMethod != "POST" || (path != "/api/agent/verify-credentials" && path != "/api/agent/device/register"))
        {
            Reply(ctx.Response, 404, "{\"ok\": false, \"error\": \"Not found.\"}");
        }
        else if (error != null)
        {
            Reply(ctx.Response, 401, "{\"ok\": false, \"error\": \"" + error + "\"}");
        }
        else if (path == "/api/agent/verify-credentials")
        {
            Reply(ctx.Response, 200, "{\"ok\": true, \"token\": \"" + NewToken() + "\", \"shop_code\": \"" + shop + "\", \"shop_name\": \"" + shops[shop][2] + "\"}");
        }
        else
        {
            string deviceId = Value(body, "device_id");
            string token;
            if (!deviceTokens.TryGetValue(deviceId, out token))
            {
                token = NewToken();
                deviceTokens[deviceId] = token;
            }
            Console.WriteLine("Registered " + deviceId + " (" + Value(body, "device_name") + ") for " + shop);
            Reply(ctx.Response, 200, "{\"ok\": true, \"token\": \"" + token + "\"}");
        }
    }

    static void Main()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string line in File.ReadAllLines(Path.Combine(dir, "shops.csv")))
        {
            string[] row = line.Split(',');
            if (row.Length == 3) shops[row[0]] = row;
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8000/");
        listener.Start();
        Console.WriteLine("Print-agent server stand-in on http://127.0.0.1:8000/");
        while (true)
        {
            Handle(listener.GetContext());
        }
    }
}
