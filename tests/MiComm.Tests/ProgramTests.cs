using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DaldeTia.Tests
{
    // P1 to P7 : each program from its start, keys typed at its prompts
    public class ProgramTests
    {
        // What FenraRa's standard commands and TelneVan's expert frames both send
        static readonly string[] MacSequence =
        {
            "00000000000000", "000C000000001A", "000B0000000000",
            "00150000000320", "00150000000258", "001500000003C0",
            "00150000000320", "00150000000258", "001500000003C0", "00150000000258",
            "00170000000000", "001A0000000000",
        };

        static string Session(StandIn device, string folder, string program, params string[] prompts)
        {
            using Run run = device.Start(folder, program);
            foreach (string prompt in prompts)
            {
                run.WaitFor(prompt);
                run.Type(prompt == "[Y/N] ?" ? "Y" : "q");
            }
            return run.End();
        }

        // AppMiCom_v2025 under Mono; the helper prints the clipboard it left
        static string AppMiCom(params string[] args)
        {
            string helper = Repo.Built("tests/ClipHelper", "ClipHelper.exe", "net48");
            using Run run = new Run("xvfb-run", new[] { "-a", "mono", helper }.Concat(args).ToArray());
            // Five arguments (driver, port, rate, command and one more) make the program stop at
            // its Enter prompt; with fewer it is expected to end without input.
            if (args.Length == 5)
            {
                run.WaitFor("[Enter] pour quitter");
                run.Type("\n");
            }
            return run.End();
        }

        [Fact]
        public void P1_AppMiCom_v2025_puts_its_result_on_the_clipboard()
        {
            // Three arguments carry no command, so the clipboard holds the argument-count error.
            // Simulation with RD=1 leaves only the ">" prompt.
            Assert.EndsWith("Clipboard=! defaut nb arg\n", AppMiCom("DMAC", "/tmp/micom-absent", "38400"));
            Assert.EndsWith("Clipboard=>\n", AppMiCom("Simulation", "4", "300", "RD=1"));

            string console = AppMiCom("Simulation", "4", "300", "RD=1", "x");
            Assert.Contains("Driver   := Simulation\n", console);
            Assert.Contains(" Open [0000]\n Send [0000] -->\n", console);
            Assert.EndsWith("Clipboard=>\n", console);

            // An absent port makes Open fail with 0x8100, and that code, not a reply, is what ends
            // on the clipboard.
            console = AppMiCom("DMAC", "/tmp/micom-absent", "38400", "00RV", "x");
            Assert.Contains(" Open failed [8100]\n", console);
            Assert.EndsWith("Clipboard=! Open [8100]\n", console);
        }

        [Fact]
        public void P2_GardeVo_DMAC()
        {
            using StandIn device = new StandIn("DMAC");
            string output = Session(device, "RalteRix", "GardeVo", "[Y/N] ?", "[ESC]");
            Assert.Contains("myCom.Reponse        ==> DMAC stand-in v1.0\n", output);
            Assert.DoesNotContain("Bad Status", output);
            Assert.Equal(new[] { "00RVE", "00MRE", "00#TRA :=50", "00#POS := 0", "00MSP 30000", "00MSP 10000",
                "00MSP 40000", "00MSP 20000", "00STOP", "00POW OFF" }, device.Received);
        }

        [Theory]
        [InlineData("MAC23", "FenraRa", "FenraRa")]
        [InlineData("MACEXPERT", "TelneVan", "TelneVan")]
        public void P3_P4_FenraRa_and_TelneVan_send_the_same_expert_frames(string driver, string folder, string program)
        {
            using StandIn device = new StandIn(driver);
            string output = Session(device, folder, program, "[Y/N] ?", "[ESC]");
            Assert.Contains("POWER OFF", output);
            Assert.DoesNotContain("Bad Status", output);
            // Both programs must send exactly MacSequence: the same frames, in the same order.
            Assert.Equal(MacSequence, device.Received);
        }

        [Fact]
        public void P5_GalmeTia_MIBL()
        {
            using StandIn device = new StandIn("MIBL");
            // GalmeTia asks for no confirmation, so only the ESC prompt is awaited.
            string output = Session(device, "MiCom2022_MIBL", "GalmeTia", "[ESC]");
            Assert.Contains("= 0x0000\n", output);
            Assert.Contains("myCom.Send('R00')  Cr= 0x0001\n", output);
            Assert.Contains("myCom.Reponse = 0000000000\n", output);
            Assert.Contains("myCom.Status  = 0x8800\n", output);
        }

        [Fact]
        public void P6_BririTro_MICROMAC17_retries_the_refused_move()
        {
            using StandIn device = new StandIn("MICROMAC17");
            string output = Session(device, "MiComv2022_MicroMac/BririTro", "BririTro", "[Y/N] ?", "[ESC]");
            Assert.Contains("myCom.Send(\"00RV\")  => 0001\n", output);
            Assert.Contains("myCom.DetailCr  = 0020\n", output);
            Assert.Contains("wait 200ms and try again", output);
            Assert.Contains("Status= 0000", output);
            Match last = Regex.Match(output, @"Position =(\d+)\n\n\nPower OFF");
            Assert.True(last.Success && int.Parse(last.Groups[1].Value) < 5010, output);
            Assert.Equal("POWER OFF", device.Received[^1]);

            // A faster drive takes the second move at once: its end is still awaited before POWER OFF
            Environment.SetEnvironmentVariable("DRIVE_STANDIN_SPEED", "10000000");
            using StandIn fast = new StandIn("MICROMAC17");
            Environment.SetEnvironmentVariable("DRIVE_STANDIN_SPEED", null);
            output = Session(fast, "MiComv2022_MicroMac/BririTro", "BririTro", "[Y/N] ?", "[ESC]");
            Assert.DoesNotContain("try again", output);
            last = Regex.Match(output, @"Position =(\d+)\n\n\nPower OFF");
            Assert.True(last.Success && int.Parse(last.Groups[1].Value) < 5010, output);
        }

        [Fact]
        public void P7_EvvoDex_waits_on_X_Etat()
        {
            using StandIn device = new StandIn("MICROMAC17");
            string output = Session(device, "MiComv2022_MicroMac/EvvoDex", "EvvoDex", "[Y/N] ?", "[ESC]");
            Assert.Contains("myCom.X_Etat = 83\n", output);
            Assert.Matches(@"X_Etat =83\n(?s:.*)X_Etat =81\nthe last X_Etat.b1=0", output);
            Assert.Contains("myCom.Send(\"00MOVE_ON -3000\") =>  myCom.Status= 0000\n", output);
            Assert.Matches(@"check X_Etat\n.*X_Etat =83\n(.*X_Etat =83\n)*.*X_Etat =81\nthe last MOVE_ON is ended", output);
            Assert.Contains("myCom.Send(\"POWER OFF\") => myCom.X_Etat =81\n", output);
            Assert.Matches(@"Reponse: \[#POSITION = 7000\]   , myCom.X_Etat =80\n", output);
        }
    }
}
