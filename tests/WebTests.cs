/*
 * Tests the scale page, an HTTP form served from inside the host process. Ask sends a GET, or a
 * POST when given a form, and keeps the host supplied with "wait 0.1" commands every 20 ms until
 * the response arrives. It retries failed requests, for example before the listener is up. The
 * page test checks the shown values, a post that saves good numbers and rejects a bad one, and the
 * model moving as a result. The other test checks that nothing listens when the page is off and
 * that a busy port is only warned about.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Skyherd.Tests
{
    public class WebTests
    {
        private static readonly HttpClient Client = new HttpClient();

        // Sends a request to the running host and lets it run frames until the page comes back.
        private static string Ask(Process host, string port, Dictionary<string, string> form = null)
        {
            // An AggregateException from Wait or Result is retried after 100 ms while attempt is
            // under 50. The 51st failure escapes to the test.
            for (int attempt = 0; ; attempt++)
            {
                string url = "http://127.0.0.1:" + port + "/";
                Task<HttpResponseMessage> request = form == null ? Client.GetAsync(url) : Client.PostAsync(url, new FormUrlEncodedContent(form));
                try
                {
                    while (!request.Wait(20))
                    {
                        host.StandardInput.WriteLine("wait 0.1");
                    }
                    return request.Result.Content.ReadAsStringAsync().Result;
                }
                catch (System.AggregateException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void PageShowsTheScalesAndAPostSavesThemOnAStandingWagon()
        {
            string dir = Hosts.NewGame("[6 - Web]\nEnableWebGui = true\nWebPort = 8796\n");
            // A one-triangle wagon.glb with y from 0.5 to 1.5 lies beside the host for this test
            // only, and the using block deletes it.
            using (Hosts.Model("wagon.glb", new Glb.Part("bed", -0.5f, 0.5f, -0.5f, 0.5f, 1.5f, 0.5f, 0.5f, 0.5f, 0.5f)))
            using (Process host = Hosts.Start(dir))
            {
                host.StandardInput.WriteLine("build ELVOTIA_HerdWagon 5 0");
                host.StandardInput.WriteLine("where WagonModel");
                host.StandardInput.WriteLine("where Harness");
                // The page is asked for once the wagon stands.
                string printed = "";
                // Reading line by line until "Harness at" appears means the wagon stands before
                // the page is asked. The rest is then read asynchronously so the host's output
                // pipe keeps draining.
                while (!printed.Contains("Harness at"))
                {
                    printed += host.StandardOutput.ReadLine() + "\n";
                }
                Task<string> output = host.StandardOutput.ReadToEndAsync();
                string page = Ask(host, "8796");
                Assert.Contains("<a class='here' href='http://127.0.0.1:8795/'>Skyherd</a>", page);
                foreach (string field in new[] { "WagonScale' value='3'", "MuleScale' value='3'", "MuleGap' value='0.4'", "CageScale' value='0.6'",
                    "ShipCageScale' value='2.1", "DrakkarLength' value='26'", "HelicopterLength' value='6'" })
                {
                    Assert.Contains("name='" + field, page);
                }

                // Valid numbers are taken. "abc" is reported, HTML-escaped, and CageScale keeps
                // 0.6.
                page = Ask(host, "8796", new Dictionary<string, string> { { "WagonScale", "4" }, { "MuleGap", "1.5" }, { "CageScale", "abc" } });
                Assert.Contains("name='WagonScale' value='4'", page);
                Assert.Contains("name='MuleGap' value='1.5'", page);
                Assert.Contains("CageScale: &quot;abc&quot; is not a number.", page);
                Assert.Contains("name='CageScale' value='0.6'", page);
                printed += Hosts.Finish(host, output, "wait 0.1", "where WagonModel", "where Harness");
                // Going from WagonScale 3 and MuleGap 0.4 to 4 and 1.5 moves the model from y -1.3
                // to -1.8 and the harness from z 3.9 to 5.5.
                Assert.Equal("WagonModel at (5.0, -1.3, 0.0)|Harness at (5.0, 0.3, 3.9)|WagonModel at (5.0, -1.8, 0.0)|Harness at (5.0, 0.3, 5.5)",
                    string.Join("|", Regex.Matches(printed, "^(WagonModel|Harness) at .*$", RegexOptions.Multiline).Select(m => m.Value)));
            }
            // The posted values are in the config file after the host exits.
            Assert.Equal("4", Hosts.Setting(dir, "WagonScale"));
            Assert.Equal("1.5", Hosts.Setting(dir, "MuleGap"));
            Assert.Equal("0.6", Hosts.Setting(dir, "CageScale"));
        }

        [Fact]
        public void NoPortWhenOffAndABusyPortIsOnlyLogged()
        {
            using (Process host = Hosts.Start(Hosts.NewGame("[6 - Web]\nEnableWebGui = false\nWebPort = 8798\n")))
            {
                Task<string> output = host.StandardOutput.ReadToEndAsync();
                host.StandardInput.WriteLine("wait 1");
                Thread.Sleep(1500);
                // With the page off, a connection to 8798 is refused after a second of running.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, 8798));
                Assert.Contains("Skyherd v0.1.0 loaded.", Hosts.Finish(host, output));
            }

            // The port is held before the host starts, so its listener fails. The plug-in only
            // logs a warning and still loads and builds.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 8799);
            taken.Start();
            try
            {
                string output = Hosts.Run(Hosts.NewGame("[6 - Web]\nEnableWebGui = true\nWebPort = 8799\n"), "build ELVOTIA_HerdWagon 5 0");
                Assert.Contains("[Warning:Skyherd] Skyherd: scale page could not listen on http://127.0.0.1:8799/", output);
                Assert.Contains("Skyherd v0.1.0 loaded.", output);
                Assert.Contains("Built ELVOTIA_HerdWagon", output);
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
