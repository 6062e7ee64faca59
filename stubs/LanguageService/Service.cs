// Stand-in for the hosted language model behind the plug-in's optional language module: an HTTPS service on 127.0.0.1
// with a self-signed certificate made at start and written out as a PEM file (a client trusts it through SSL_CERT_FILE).
// It answers both wire formats the plug-in sends: contract ({"system","request"} in, the reply object out) and chat
// (an OpenAI-style /chat/completions body in, the reply object as the first choice's message content out).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanguageService
{
    public static class Service
    {
        // LanguageService PORT PEM-FILE: serves until stopped (Ctrl+C).
        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: LanguageService PORT PEM-FILE");
                Environment.Exit(2);
            }
            WebApplication app = Start(port, args[1]);
            Console.WriteLine("language service on https://127.0.0.1:" + port + "/ ; certificate " + Path.GetFullPath(args[1]));
            app.WaitForShutdown();
        }

        // Starts the service on https://127.0.0.1:PORT and writes its certificate to pemPath. If the
        // environment holds LC_LANGUAGE_KEY, a request must carry "Authorization: Bearer <that key>".
        public static WebApplication Start(int port, string pemPath)
        {
            X509Certificate2 certificate = MakeCertificate();
            File.WriteAllText(pemPath, certificate.ExportCertificatePem() + "\n");
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.MapPost("/{**path}", (Func<HttpContext, Task<IResult>>)Answer);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static async Task<IResult> Answer(HttpContext context)
        {
            string key = Environment.GetEnvironmentVariable("LC_LANGUAGE_KEY");
            if (!string.IsNullOrEmpty(key) && context.Request.Headers.Authorization.ToString() != "Bearer " + key)
                return Results.StatusCode(401);
            JsonDocument body;
            try { body = await JsonDocument.ParseAsync(context.Request.Body); }
            catch (JsonException) { return Results.BadRequest(); }
            using (body)
            {
                JsonElement root = body.RootElement;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("request", out JsonElement request))
                    return Results.Text(Interpreter.Reply(request), "application/json");
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("messages", out JsonElement messages) || messages.ValueKind != JsonValueKind.Array)
                    return Results.BadRequest();
                // The request payload is the last user message's content.
                string content = null;
                foreach (JsonElement message in messages.EnumerateArray())
                    if (message.TryGetProperty("role", out JsonElement role) && role.GetString() == "user") content = message.GetProperty("content").GetString();
                if (content == null) return Results.BadRequest();
                using (JsonDocument user = JsonDocument.Parse(content))
                {
                    string reply = Interpreter.Reply(user.RootElement);
                    return Results.Json(new { @object = "chat.completion", choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } } });
                }
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                return request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
            }
        }
    }
}
