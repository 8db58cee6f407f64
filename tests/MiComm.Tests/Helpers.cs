using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The stand-in tests time their exchanges: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldeTia.Tests
{
    //-----------------------------------------  Paths of what the solution built
    static class Repo
    {
        public static readonly string Root = FindRoot();

        // The serial port raises DataReceived on the thread pool, which the blocked test threads
        // would otherwise hold back for half a second at a time
        [ModuleInitializer]
        internal static void Start()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        // This assembly sits in bin/<Configuration>/net10.0
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "MiCom.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string Built(string folder, string file, string framework = "net10.0")
        {
            return Path.Combine(Root, folder, "bin", Configuration, framework, file);
        }
    }

    //-----------------------------------------  A process read as it writes, prompts included
    sealed class Run : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Run(string file, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            psi.Environment["TERM"] = "xterm";
            process = Process.Start(psi);
            Pump(process.StandardOutput);
            Pump(process.StandardError);
        }

        void Pump(StreamReader reader)
        {
            new Thread(() =>
            {
                char[] buf = new char[1024];
                int n;
                while ((n = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    lock (output)
                    {
                        output.Append(buf, 0, n);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return Regex.Replace(output.ToString(), @"\x1b(\[[0-9;?]*[A-Za-z]|[=>]|\([A-Z0-9])", "").Replace("\r", "");
                }
            }
        }

        public void WaitFor(string text, int ms = 60000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                Assert.True(clock.ElapsedMilliseconds < ms, "no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(20);
            }
        }

        public void Type(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        public string End(int ms = 60000)
        {
            Assert.True(process.WaitForExit(ms), "still running:\n" + Output);
            process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
    }

    //-----------------------------------------  The drive stand-in on its pseudo-terminal
    sealed class StandIn : IDisposable
    {
        public readonly string Port = "/tmp/micom-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly Run run;
        MiComm_2022 com;

        public StandIn(string driver)
        {
            run = new Run("dotnet", Repo.Built("stubs/DriveStandIn", "DriveStandIn.dll"), driver, Port);
            run.WaitFor("ready");
        }

        // The library opened on this port, closed before the stand-in stops
        public MiComm_2022 Open(string driver)
        {
            com = new MiComm_2022();
            Assert.Equal(0, com.Open(driver, Port));
            return com;
        }

        // What the stand-in logged as received, one entry a frame or line
        public string[] Received
        {
            get
            {
                Thread.Sleep(100);
                return run.Output.Split('\n').Where(l => l.StartsWith("RX ")).Select(l => l.Substring(3)).ToArray();
            }
        }

        // A console program as its user starts it on this port, under a pseudo-terminal for its keys
        public Run Start(string folder, string program)
        {
            return new Run("script", "-qfec", "dotnet '" + Repo.Built(folder, program + ".dll") + "' '" + Port + "'", "/dev/null");
        }

        public void Dispose()
        {
            com?.Close();
            run.Dispose();
            File.Delete(Port);
        }
    }
}
