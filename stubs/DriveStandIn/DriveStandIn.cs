// Stand-in for the drives: no drive is attached, so this plain program answers as one driver's device
// on a pseudo-terminal. Bouchon des variateurs : repond comme l'appareil du driver choisi.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DaldeTia.Stubs
{
    class DriveStandIn
    {
        //-----------------------------------------  libc
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const byte STX = 2, ETX = 3, ACK = 6, NACK = 21, XOFF = 19, XON = 26, XONERREUR = 23;

        static int Master;
        static string Driver;
        static readonly byte[] InBuf = new byte[4096];
        static int InLen, InPos;

        //-----------------------------------------  Main
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage : DriveStandIn DRIVER PORTPATH   (DMAC BMAC MICROMAC17 XON MIP MAC23 MAC34 MACEXPERT SM4F BOOT SERIMER MIBL MIMU DPM8600)");
                return 2;
            }
            Driver = args[0].ToUpper();
            string link = args[1];

            // Pseudo-terminal : le maitre ici, l'esclave (en mode brut) derriere le lien
            Master = posix_openpt(O_RDWR | O_NOCTTY);
            if (Master < 0 || grantpt(Master) != 0 || unlockpt(Master) != 0)
            {
                Console.Error.WriteLine("no pseudo-terminal");
                return 1;
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(Master));
            int fd = open(slave, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);
            close(fd);

            File.Delete(link);
            File.CreateSymbolicLink(link, slave);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(link);
            Console.WriteLine("ready " + Driver + " on " + link + " -> " + slave);

            Drive drive = new Drive();
            Expert expert = new Expert();
            Lines lines = new Lines();
            while (true)
            {
                switch (Driver)
                {
                    case "DMAC":
                    case "BMAC":
                    case "MICROMAC17":
                    case "XON":
                    case "MIP":
                        drive.Answer(ReadFrame());
                        break;
                    case "MAC23":
                    case "MAC34":
                    case "MACEXPERT":
                    case "SM4F":
                        expert.Answer(ReadFrame());
                        break;
                    case "BOOT":
                        // Le chargeur renvoie la commande recue
                        Write(ACK, XOFF, Frame(ReadFrame()), XON);
                        break;
                    case "SERIMER":
                        lines.Serimer(ReadFrame());
                        break;
                    case "MIBL":
                    case "MIMU":
                        lines.Mi(ReadLine(13));
                        break;
                    case "DPM8600":
                        lines.Dpm(ReadLine(10));
                        break;
                    default:
                        Console.Error.WriteLine("unknown driver " + Driver);
                        return 2;
                }
            }
        }

        //-----------------------------------------  Wire
        static byte ReadByte()
        {
            while (InPos == InLen)
            {
                // With no program on the slave end, read fails (EIO): wait for one
                long n = (long)read(Master, InBuf, (IntPtr)InBuf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                InLen = (int)n;
                InPos = 0;
            }
            return InBuf[InPos++];
        }

        /// <summary>
        /// STX, three length digits, payload, two checksum digits, ETX; bytes before STX (the SM4F
        /// host's ACK) are logged and dropped.
        /// </summary>
        static string ReadFrame()
        {
            byte b;
            while ((b = ReadByte()) != STX)
            {
                Log(b == ACK ? "RX ACK" : "RX byte " + b.ToString("X2"));
            }
            int lng = 0;
            for (int i = 0; i < 3; i++)
            {
                lng = lng * 10 + ReadByte() - '0';
            }
            StringBuilder payload = new StringBuilder();
            for (int i = 0; i < lng; i++)
            {
                payload.Append((char)ReadByte());
            }
            ReadByte(); ReadByte(); ReadByte();   // checksum, ETX
            Log("RX " + payload);
            return payload.ToString();
        }

        static string ReadLine(byte end)
        {
            StringBuilder line = new StringBuilder();
            byte b;
            while ((b = ReadByte()) != end)
            {
                line.Append((char)b);
            }
            Log("RX " + line.ToString().Trim());
            return line.ToString();
        }

        static string Frame(string payload)
        {
            int chk = 0;
            foreach (char c in payload)
            {
                chk += c;
            }
            return "\x02" + payload.Length.ToString("D3") + payload + (chk & 0xFF).ToString("X2") + "\x03";
        }

        static void Write(params object[] parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object part in parts)
            {
                sb.Append(part is byte b ? (object)(char)b : part);
            }
            byte[] data = Encoding.Latin1.GetBytes(sb.ToString());
            write(Master, data, (IntPtr)data.Length);
        }

        static void Log(string text)
        {
            Console.WriteLine(text);
        }

        //-----------------------------------------  XOFF-etendu : DMAC BMAC MICROMAC17 XON MIP
        class Drive
        {
            // pas par seconde des MOVE_ON ; DRIVE_STANDIN_SPEED stands in for a faster drive
            static readonly double Speed = double.Parse(Environment.GetEnvironmentVariable("DRIVE_STANDIN_SPEED") ?? "5000", CultureInfo.InvariantCulture);

            bool Power;
            double Pos0, Vel, Duration;
            readonly Stopwatch Clock = Stopwatch.StartNew();
            double T0;

            double Elapsed { get { return Clock.Elapsed.TotalSeconds - T0; } }
            double Position { get { return Pos0 + Vel * Math.Min(Elapsed, Duration); } }
            bool Moving { get { return Vel != 0 && Elapsed < Duration; } }

            // Takes the current position as the new start, keeping what is left of the move
            void Rebase()
            {
                double left = Math.Max(0, Duration - Elapsed);
                Pos0 = Position;
                Duration = left;
                T0 = Clock.Elapsed.TotalSeconds;
            }

            public void Answer(string payload)
            {
                string cmd = Regex.Replace(payload, @"^\d\d", "").Trim().ToUpper();
                // The state byte is taken before the command runs
                byte state = (byte)(0x80 | (Power ? 1 : 0) | (Moving ? 2 : 0));
                string reply = null;
                Match m;

                if (cmd == "MRE")
                {
                    // A drive that resets answers nothing
                    Power = false; Vel = 0; Pos0 = 0;
                    return;
                }
                if (cmd == "RV" || cmd == "RVE")
                {
                    reply = Driver + " stand-in v1.0";
                }
                else if ((m = Regex.Match(cmd, @"^MOVE_ON\s*([+-]?\d+)$")).Success)
                {
                    if (Moving)
                    {
                        Write(ACK, XON);   // refused while moving
                        return;
                    }
                    double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    Rebase();
                    Vel = Math.Sign(n) * Speed;
                    Duration = Math.Abs(n) / Speed;
                    Power = true;
                }
                else if ((m = Regex.Match(cmd, @"^MSP\s*([+-]?\d+)$")).Success)
                {
                    Rebase();
                    Vel = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    Duration = double.PositiveInfinity;
                    Power = true;
                }
                else if (cmd == "HALT" || cmd == "STOP" || cmd == "POWER OFF" || cmd == "POW OFF")
                {
                    Rebase();
                    Duration = 0;
                    Power = Power && !cmd.StartsWith("POW");
                }
                else if ((m = Regex.Match(cmd, @"^REA\s+(#\w+)$")).Success)
                {
                    if (m.Groups[1].Value != "#POS" && m.Groups[1].Value != "#POSITION")
                    {
                        Write(NACK, state, XON);
                        return;
                    }
                    reply = "#POSITION = " + ((long)Math.Round(Position)).ToString(CultureInfo.InvariantCulture);
                }
                else if ((m = Regex.Match(cmd, @"^(#\w+)\s*:?=\s*([+-]?\d+)$")).Success)
                {
                    // Other variables (#TRA ...) are taken and play no part here
                    if (m.Groups[1].Value == "#POS" || m.Groups[1].Value == "#POSITION")
                    {
                        Rebase();
                        Pos0 = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    Write(NACK, state, XON);
                    return;
                }

                if (reply != null && Driver == "MIP")
                {
                    reply = reply.PadRight(15).Substring(0, 15);   // MIP frames hold 15 characters
                }
                Write(ACK, state, reply == null ? "" : Frame(reply), XON);
            }
        }

        //-----------------------------------------  Mode expert : MAC23 MAC34 MACEXPERT SM4F
        class Expert
        {
            // One register per index and sub-index; a write keeps its parameter
            readonly Dictionary<int, uint> Registers = new Dictionary<int, uint>();

            static bool Known(int index)
            {
                return (index <= 0x03) || (index >= 0x07 && index <= 0x11) || (index >= 0x13 && index <= 0x1C) ||
                    (index >= 0x20 && index <= 0x27) || index == 0x29 || index == 0x2A;
            }

            // Power-on value: the identity text in the 29h words, the index in each byte elsewhere
            static uint PowerOn(int index, int sub)
            {
                if (index == 0x29)
                {
                    byte[] text = Encoding.ASCII.GetBytes((Driver + " stand-in v1.0").PadRight(64));
                    return (uint)(text[sub] << 24 | text[sub + 1] << 16 | text[sub + 2] << 8 | text[sub + 3]);
                }
                return (uint)index * 0x01010101u;
            }

            public void Answer(string payload)
            {
                // AA II SS PPPPPPPP, the address being optional
                string adr = payload.Length >= 14 ? payload.Substring(0, 2) : "00";
                string body = payload.Length >= 12 ? payload.Substring(payload.Length - 12) : "??????";
                int index, sub;
                uint param;
                if (!int.TryParse(body.Substring(0, 2), NumberStyles.HexNumber, null, out index) ||
                    !int.TryParse(body.Substring(2, 2), NumberStyles.HexNumber, null, out sub) ||
                    !uint.TryParse(body.Substring(4), NumberStyles.HexNumber, null, out param) || !Known(index))
                {
                    Write(ACK, XOFF, XONERREUR);
                    return;
                }
                int key = index << 8 | sub;
                if (index >= 0x20)
                {
                    if (!Registers.ContainsKey(key))
                    {
                        Registers[key] = PowerOn(index, sub);
                    }
                }
                else
                {
                    Registers[key] = param;
                }
                Write(ACK, XOFF, Frame(adr + " " + Registers[key].ToString("X8")), XON);
            }
        }

        //-----------------------------------------  SERIMER, MIBL, MIMU, DPM8600
        class Lines
        {
            readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            // AAXvalue keeps value under X (ACK alone); AAQX answers AAX and that value in a frame
            public void Serimer(string payload)
            {
                if (payload.Length < 3)
                {
                    Write(NACK);
                }
                else if (payload[2] == 'Q')
                {
                    string key = payload.Substring(3);
                    Write(ACK, Frame(payload.Substring(0, 2) + key + (Values.ContainsKey(key) ? Values[key] : "0")));
                }
                else
                {
                    Values[payload.Substring(2, 1)] = payload.Substring(3);
                    Write(ACK);
                }
            }

            // Rnn reads register nn, Wnn=v writes it (no answer); MIMU echoes the line first and
            // answers in 8 characters, a space when it has none
            public void Mi(string line)
            {
                Match m = Regex.Match(line, @"^([RW])(\d\d)(?:=(\d+))?$");
                int width = Driver == "MIMU" ? 8 : 10;
                string answer;
                if (!m.Success || (m.Groups[1].Value == "W") != m.Groups[3].Success)
                {
                    answer = "!";
                }
                else if (m.Groups[1].Value == "W")
                {
                    Values[m.Groups[2].Value] = long.Parse(m.Groups[3].Value).ToString("D" + width);
                    answer = "";
                }
                else
                {
                    answer = Values.ContainsKey(m.Groups[2].Value) ? Values[m.Groups[2].Value] : new string('0', width);
                }
                if (Driver == "MIMU")
                {
                    Write(line + "\r\n", answer == "" ? " " : answer.PadRight(8), ">");
                }
                else
                {
                    Write(answer, ">");
                }
            }

            // :AArFF=0, reads function FF; :AAwFF=v, writes it
            public void Dpm(string line)
            {
                Match m = Regex.Match(line.Trim(), @"^:(\d\d)([rw])(\d\d)=(\d+),$");
                if (!m.Success)
                {
                    Write("!\r\n");
                }
                else if (m.Groups[2].Value == "w")
                {
                    Values[m.Groups[3].Value] = m.Groups[4].Value;
                    Write(":" + m.Groups[1].Value + "ok\r\n");
                }
                else
                {
                    string fn = m.Groups[3].Value;
                    Write(":" + m.Groups[1].Value + "r" + fn + "=" + (Values.ContainsKey(fn) ? Values[fn] : "0") + ".\r\n");
                }
            }
        }
    }
}
