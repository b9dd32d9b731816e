using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// The plug-in keeps its state in statics and the glb tests put files beside Skyherd.dll.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skyherd.Tests
{
    // Runs the host program, as a user starts it, on a script in a game folder of its own.
    internal static class Hosts
    {
        // A new game folder whose config starts with these lines; the web page is off unless they set it.
        public static string NewGame(string config = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "skyherd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            if (!config.Contains("EnableWebGui"))
            {
                config += "\n[6 - Web]\nEnableWebGui = false\n";
            }
            File.WriteAllText(ConfigPath(dir), config);
            return dir;
        }

        public static string ConfigPath(string dir)
        {
            return Path.Combine(dir, "config", "com.elvotia.skyherd.cfg");
        }

        public static string Setting(string dir, string key)
        {
            return Regex.Match(File.ReadAllText(ConfigPath(dir)), "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        }

        public static void SetSetting(string dir, string key, string value)
        {
            string text = File.ReadAllText(ConfigPath(dir));
            File.WriteAllText(ConfigPath(dir), Regex.Replace(text, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline));
        }

        // The host on this game folder, reading its commands from standard input.
        public static Process Start(string dir)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(dir);
            return Process.Start(start);
        }

        // Runs the host on these commands and returns all it printed, which holds no error.
        public static string Run(string dir, params string[] commands)
        {
            using (Process host = Start(dir))
            {
                Task<string> output = host.StandardOutput.ReadToEndAsync();
                return Finish(host, output, commands);
            }
        }

        // Sends the last commands, closes the input and returns all the host printed.
        public static string Finish(Process host, Task<string> output, params string[] commands)
        {
            foreach (string command in commands)
            {
                host.StandardInput.WriteLine(command);
            }
            host.StandardInput.Close();
            host.WaitForExit();
            Assert.DoesNotContain("[Error", output.Result);
            return output.Result;
        }

        // A model file beside Skyherd.dll for the length of one test.
        public static IDisposable Model(string fileName, params Glb.Part[] parts)
        {
            return new ModelFile(Glb.Write(Path.Combine(AppContext.BaseDirectory, fileName), parts));
        }

        private sealed class ModelFile : IDisposable
        {
            private readonly string m_path;

            public ModelFile(string path)
            {
                m_path = path;
            }

            public void Dispose()
            {
                File.Delete(m_path);
            }
        }
    }

    // One world with the plug-in loaded in this process, for the tests that look inside it. Each
    // test works in an area of its own, far from the others.
    public sealed class World
    {
        public readonly HostSession Session = new HostSession(Hosts.NewGame());

        // Runs host commands here and returns what they printed.
        public string Run(params string[] commands)
        {
            return Capture(() =>
            {
                foreach (string command in commands)
                {
                    Session.Run(command);
                }
            });
        }

        public string Capture(Action action)
        {
            TextWriter before = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(before);
            }
            Assert.DoesNotContain("[Error", output.ToString());
            return output.ToString();
        }
    }

    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World>
    {
    }
}
