using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity.Abstractions;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// The server stand-in on localhost:5000/5001 with a fresh copy of the seed, as the README starts it; a test may
    /// change its seed, share a certificate folder, stop and start it again (same data file), read what it stores
    /// and what it logs.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly string certificateFolder;
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public ServerFixture()
            : this(seed => { })
        {
        }

        /// <summary>A test fixture has one public constructor; <see cref="WithSeed"/> makes the others.</summary>
        protected ServerFixture(Action<JObject> changeSeed, string certificateFolder = null)
        {
            Folder = Paths.NewFolder("server");
            this.certificateFolder = certificateFolder ?? Folder;
            Certificate = Path.Combine(this.certificateFolder, "localhost.crt");
            if (!File.Exists(Path.Combine(this.certificateFolder, "localhost.pfx")))
            {
                Run("sh", $"{Paths.Repo}/stubs/Server/make-cert.sh {this.certificateFolder}");
            }

            var seed = JObject.Parse(File.ReadAllText(Path.Combine(Paths.Repo, "stubs", "Server", "seed.json")));
            changeSeed(seed);
            File.WriteAllText(Path.Combine(Folder, "seed.json"), seed.ToString());
            Start();
        }

        public string Folder { get; }

        /// <summary>A server whose seed the test changes, with the certificate in the given folder (made once there).</summary>
        public static ServerFixture WithSeed(Action<JObject> changeSeed, string certificateFolder) => new ServerFixture(changeSeed, certificateFolder);

        /// <summary>The server's certificate, for stand-ins of other devices that trust it.</summary>
        public string Certificate { get; }

        /// <summary>What the server logged so far.</summary>
        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>The server's data file as it is now.</summary>
        public JObject Data => JObject.Parse(File.ReadAllText(Path.Combine(Folder, "data.json")));

        public void Start()
        {
            process = Paths.Start(Paths.Output("stubs/Server", "TeleService.Server.dll"),
                $"--seed {Folder}/seed.json --cert {certificateFolder}/localhost.pfx --data {Folder}/data.json", Path.Combine(Paths.Repo, "stubs", "Server"));
            process.OutputDataReceived += (s, e) => { lock (output) { output.Append(e.Data).Append('\n'); } };
            process.ErrorDataReceived += (s, e) => { lock (output) { output.Append(e.Data).Append('\n'); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!Listening(5000) || !Listening(5001))
            {
                Assert.False(process.HasExited || DateTime.UtcNow > deadline, "the server stand-in did not start");
                Thread.Sleep(250);
            }
        }

        public void Stop()
        {
            process.Kill(true);
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                Stop();
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Run(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection
    {
    }

    /// <summary>
    /// The app on the device stand-in, driven through its typed commands as a user would.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Device(string dataFolder = null, string idiom = "phone")
        {
            DataFolder = dataFolder ?? Paths.NewFolder("device");
            process = Paths.Start(Paths.Output("stubs/Android/Device", "device.dll"), $"--idiom {idiom} --data {DataFolder}", Paths.Repo);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log.Append(e.Data).Append('\n'); };
            process.BeginErrorReadLine();
        }

        public string DataFolder { get; }

        public StringBuilder Log { get; } = new StringBuilder();

        /// <summary>Runs one command and returns the screen printed after it.</summary>
        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            var echo = "> " + command;
            var screen = new StringBuilder();
            var seenEcho = false;
            while (lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
            {
                if (!seenEcho)
                {
                    seenEcho = line == echo;
                    continue;
                }

                screen.AppendLine(line);
                if (line == "== end ==")
                {
                    return screen.ToString();
                }
            }

            throw new TimeoutException($"no screen after '{command}'");
        }

        /// <summary>Waits up to the given seconds until the screen holds the text.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var screen = Do("show");
            for (var i = 0; i < seconds && !screen.Contains(text); i++)
            {
                screen = Do("wait 1");
            }

            Assert.Contains(text, screen);
            return screen;
        }

        /// <summary>The number of the first element whose line holds the text.</summary>
        public static string Number(string screen, string text)
        {
            var line = screen.Split('\n').First(l => l.Contains(text));
            return line.Substring(line.IndexOf('[') + 1, line.IndexOf(']') - line.IndexOf('[') - 1);
        }

        public string Tap(string screen, string text) => Do("tap " + Number(screen, text));

        public string Type(string screen, string text, string value) => Do($"type {Number(screen, text)} {value}");

        /// <summary>
        /// Trusts the server's certificate when the app asks, then waits for Login with the realms
        /// loaded from the server (its register link shows).
        /// </summary>
        public string StartToLogin()
        {
            var screen = WaitFor("==", 30);
            for (var i = 0; i < 30 && !(screen.Contains("#loginScreen_createAnAccount_button") && !screen.Contains("dialog:")); i++)
            {
                screen = screen.Contains("Untrusted certificate") ? Tap(screen, "\"Trust\"") : Do("wait 1");
            }

            Assert.Contains("#loginScreen_createAnAccount_button", screen);
            return screen;
        }

        public string LogIn(string screen, string email, string password)
        {
            screen = Type(screen, "#loginScreen_email_entry", email);
            screen = Type(screen, "#loginScreen_password_entry", password);
            return Tap(screen, "#loginScreen_logIn_button");
        }

        /// <summary>Logs in on a fresh install and accepts the EULA and the safety instructions; returns the screen after them.</summary>
        public string LogInAsNewInstall(string email, string password)
        {
            LogIn(StartToLogin(), email, password);
            var screen = Tap(WaitFor("#EulaScreen_accept_switch"), "#EulaScreen_accept_switch");
            Tap(screen, "#EulaScreen_continue_button");
            return Tap(WaitFor("#safetyInstructionScreen_accept_button"), "#safetyInstructionScreen_accept_button");
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(10000))
                {
                    process.Kill(true);
                }
            }
        }
    }

    /// <summary>
    /// Interface stand-ins for the rules tests: every member answers its default (completed
    /// tasks, the stand-in itself for a fluent member) unless the answer function gives a value.
    /// </summary>
    public class Fake : DispatchProxy
    {
        private Func<string, object[], object> answer;

        public static T Of<T>(Func<string, object[], object> answer = null)
            where T : class
        {
            var fake = Create<T, Fake>();
            ((Fake)(object)fake).answer = answer;
            return fake;
        }

        public static IConnectivity Connected() => Of<IConnectivity>((name, args) => name == "get_IsConnected" ? (object)true : null);

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var value = answer?.Invoke(method.Name, args);
            if (value != null)
            {
                return value;
            }

            var type = method.ReturnType;
            if (type == typeof(Task))
            {
                return Task.CompletedTask;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GenericTypeArguments[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result)
                    .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
            }

            if (type.IsInstanceOfType(this))
            {
                return this;
            }

            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    internal static class Paths
    {
        public static readonly string Repo = FindRepo();

        public static string NewFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "requester-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Where the solution build put the output of the project in the folder.</summary>
        public static string Output(string folder, string file)
        {
            return Path.Combine(Repo, folder, "bin", "Debug", "net10.0", file);
        }

        public static Process Start(string dll, string arguments, string workingDirectory)
        {
            var info = new ProcessStartInfo("dotnet", $"{dll} {arguments}")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            return Process.Start(info);
        }

        /// <summary>The repository is where this file was compiled from.</summary>
        private static string FindRepo([CallerFilePath] string harnessFile = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(harnessFile), "..", "..", ".."));
        }
    }
}
