// Stand-in for the add-in's licence server, for trying the Account window here. It serves JSON on
// http://127.0.0.1:PORT/api/ and always refuses: login and register answer failure with a message.
// Its update route answers from release.json beside it, so the add-in's version compare does the work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            HttpListener listener = Start(port);
            Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/api/ (set DORRIDOR_LICENSE_SERVER to it). Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
            listener.Stop();
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            string route = context.Request.Url.AbsolutePath.TrimEnd('/');
            string body;
            if (route.EndsWith("/api/login") || route.EndsWith("/api/register"))
            {
                context.Response.StatusCode = 403;
                body = Json(new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["message"] = route.EndsWith("login")
                        ? "Máy chủ thử nghiệm: tài khoản không được cấp bản quyền."
                        : "Máy chủ thử nghiệm: không nhận đăng ký mới."
                });
            }
            else if (route.EndsWith("/api/update"))
            {
                body = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release.json"));
            }
            else
            {
                context.Response.StatusCode = 404;
                body = Json(new Dictionary<string, object> { ["success"] = false, ["message"] = "Không có đường dẫn này." });
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Json(Dictionary<string, object> value) => new JavaScriptSerializer().Serialize(value);
    }
}
