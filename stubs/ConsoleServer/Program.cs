// Stand-in for the DeskHub console server: serves only what the program calls,
// POST /api/agent/report with "Authorization: Bearer <enroll code>", on 127.0.0.1.
// Usage: mono ConsoleServer.exe <port> <enroll code>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ConsoleServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string enrollCode = args[1];
            HashSet<string> devices = new HashSet<string>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("DeskHub server stand-in: http://127.0.0.1:{0}  enroll code: {1}", port, enrollCode);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                int status = 200;
                object answer;

                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/agent/report")
                {
                    status = 404;
                    answer = new { error = "Không tìm thấy " + request.Url.AbsolutePath };
                }
                else if (request.Headers["Authorization"] != "Bearer " + enrollCode)
                {
                    status = 401;
                    answer = new { error = "Mã đăng ký PC không hợp lệ." };
                }
                else
                {
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    string name = (string)serializer.Deserialize<Dictionary<string, object>>(body)["name"];
                    string action = devices.Add(name) ? "created" : "updated";
                    Console.WriteLine("report {0}: {1}", action, body);
                    answer = new { action = action, public_ip = request.RemoteEndPoint.Address.ToString() };
                }

                byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }
}
