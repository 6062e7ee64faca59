using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsLanguage
{
    public class LanguageModuleTests
    {
        // The optional language module against the stand-in language service (stubs/LanguageService): phrases the
        // local parser does not understand go to it; a confident reply acts, a weaker one waits for "yes", a weak one
        // is refused (LowConfidence); with the service stopped the module could not answer.
        [Fact]
        public void UnparsedPhrasesGoToTheLanguageService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string pem = Path.GetFullPath("language-service.pem");
            // The host's sessions inherit the environment, so they trust the service's certificate.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", pem);
            var service = LanguageService.Service.Start(port, pem);
            Action stop = () => service.StopAsync().GetAwaiter().GetResult();
            Host.Config("[LanguageModule]\nEnabled = true\nEndpoint = https://127.0.0.1:" + port + "/lc\nFormat = contract\nMinIntervalSeconds = 1\n");
            string wait = "frames 6000\nscreen\n";
            try
            {
                string text = Host.Run(Host.Open, Host.Say("target gather 5 stone"), wait, Host.Say("hmm stay"), wait,
                    Host.Say("yes"), Host.Say("stay by the fire"), wait, stop, Host.Say("hmm stay"), wait);
                Assert.Contains("I understood: TargetGather, amount 5, resource Stone. (Gathering only Stone, up to 5", text);
                Assert.Contains("I understood: Stay. I understood this as", text);
                Assert.Contains("yes\nCOMPANION\nI stopped and I am waiting", text);
                Assert.Contains("(LowConfidence:Stay)", text);
                Assert.Contains("The language module could not answer (transport_HttpRequestException)", text);
                Assert.DoesNotContain("Exception:", text);
            }
            finally { stop(); }
        }
    }
}
