// Stand-in for the device website: answers POST /api/devices/resolve with {"device_token": "…"}
// from a devices data file (token -> {"device_uuid", "device_name"}): 200 with the device, 404 with
// a message for a token it does not know. Usage: DeviceSite.exe <devices.json> [prefix].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class DeviceSite {
    static void Main(string[] args) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        Dictionary<string, object> devices = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:8645/api/devices/");
        listener.Start();
        Console.WriteLine("device website stand-in listening on " + string.Join(" ", listener.Prefixes));
        while (true) {
            HttpListenerContext context = listener.GetContext();
            int status = 404; object answer = new Dictionary<string, object> { { "message", "未找到该设备令牌" } };
            try {
                if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/resolve")) { status = 405; answer = new Dictionary<string, object> { { "message", "只支持 POST /api/devices/resolve" } }; }
                else {
                    string body; using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    object token; Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(body);
                    if (request != null && request.TryGetValue("device_token", out token) && token is string && devices.ContainsKey((string)token)) { status = 200; answer = devices[(string)token]; }
                }
            } catch (ArgumentException) { status = 400; answer = new Dictionary<string, object> { { "message", "请求不是有效的 JSON" } }; }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
            context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
        }
    }
}
