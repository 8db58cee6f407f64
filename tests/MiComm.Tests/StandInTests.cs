using System.Linq;
using System.Threading;
using Xunit;

namespace DaldeTia.Tests
{
    // L1 to L7 : the library against the drive stand-in
    public class StandInTests
    {
        //-----------------------------------------  L1 XOFF-etendu
        [Theory]
        [InlineData("DMAC", "DMAC stand-in v1.0")]
        [InlineData("XON", "XON stand-in v1.0")]
        [InlineData("MIP", "MIP stand-in v1")]
        public void Xoff_etendu_reply(string driver, string reply)
        {
            using StandIn device = new StandIn(driver);
            MiComm_2022 com = device.Open(driver);
            Assert.Equal(0x0001, com.Send("00RV"));
            Assert.Equal(reply, com.Reponse);
            Assert.Equal(0x80, com.X_Etat);
            Assert.Equal(0x0000, com.Send("#POSITION = 7"));
            Assert.Equal(0x0001, com.Send("REA #POS"));
            // The position written by #POSITION = 7 is read back. PadRight(0) leaves the other
            // drivers' reply as it is, while MIP's reply is padded to 15 characters.
            Assert.Equal("#POSITION = 7".PadRight(driver == "MIP" ? 15 : 0), com.Reponse);
        }

        [Fact]
        public void Xoff_etendu_refused_command_and_MIP_length_rule()
        {
            using StandIn device = new StandIn("MICROMAC17");
            MiComm_2022 com = device.Open("MICROMAC17");
            // At 5000 steps a second the +10000 move lasts two seconds, so the next MOVE_ON comes
            // while moving and gets ACK and XON without a state byte. This is expected as 0x8800
            // with DetailCr 0x0020, whereas the unknown XYZ gets NACK and DetailCr 0x0001.
            Assert.Equal(0x0000, com.Send("00MOVE_ON +10000"));
            Assert.Equal(0x8800, com.Send("00MOVE_ON -5000"));
            Assert.Equal(0x0020, com.DetailCr);
            Assert.Equal(0x8800, com.Send("00XYZ"));   // NACK
            Assert.Equal(0x0001, com.DetailCr);
            com.Close();

            // A MIP host takes only 15-character replies
            Assert.Equal(0, com.Open("MIP", device.Port, "38400"));
            Assert.Equal(0x8201, com.Send("00RV"));
            Assert.Equal("", com.Reponse);
        }

        [Fact]
        public void Timeouts_then_com_lost_after_15()
        {
            using StandIn device = new StandIn("DMAC");
            MiComm_2022 com = device.Open("DMAC");
            com.TimeOut = 100;
            for (int i = 1; i < 15; i++)
            {
                Assert.Equal(0xA000, com.Send("00MRE"));   // a resetting drive answers nothing
            }
            Assert.Equal(0xE000, com.Send("00MRE"));
            Assert.Equal(0x0001, com.Send("00RVE"));
        }

        //-----------------------------------------  L8 connection
        [Fact]
        public void Two_instances_wait_each_for_its_own_reply()
        {
            using StandIn dmac = new StandIn("DMAC");
            using StandIn mibl = new StandIn("MIBL");
            MiComm_2022 com = dmac.Open("DMAC");
            MiComm_2022 other = mibl.Open("MIBL");
            int silent = 0;
            // com's MRE gets no answer and waits out its timeout on another thread. Meanwhile the
            // MIBL instance must get a reply to each of its five reads, and the silent send must
            // still end with the timeout code.
            Thread wait = new Thread(() => silent = com.Send("00MRE"));
            wait.Start();
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(0x0001, other.Send("R00"));
            }
            wait.Join();
            Assert.Equal(0xA000, silent);
        }

        //-----------------------------------------  L2 XON / XONERREUR
        [Fact]
        public void Expert_frames_XONERREUR_and_SM4F_host_ACK()
        {
            using (StandIn device = new StandIn("MACEXPERT"))
            {
                MiComm_2022 com = device.Open("MACEXPERT");
                Assert.Equal(0x0001, com.Send("00130000001234"));
                Assert.Equal("00 00001234", com.Reponse);
                Assert.Equal(0x8800, com.Send("00300000000000"));
                Assert.Equal(0x1000, com.DetailCr);
            }
            using (StandIn device = new StandIn("SM4F"))
            {
                MiComm_2022 com = device.Open("SM4F");
                Assert.Equal(0x0001, com.Send("00200000000000"));
                Assert.Equal(0x0001, com.Send("00210000000000"));
                Assert.Equal(new[] { "00200000000000", "ACK", "00210000000000", "ACK" }, device.Received);
            }
            using (StandIn device = new StandIn("MAC23"))
            {
                MiComm_2022 com = device.Open("MAC23");
                // The ~MacExpert prefix lets a raw expert frame through on MAC23. Index 20h
                // ignores the parameter and returns its power-on value, the index repeated in each
                // byte: 20202020.
                Assert.Equal(0x0001, com.Send("~MacExpert00200000000000"));
                Assert.Equal("00 20202020", com.Reponse);
                Assert.Equal(new[] { "00200000000000" }, device.Received);
            }
        }

        //-----------------------------------------  L3 MAC23/MAC34 converter
        [Fact]
        public void Converter_writes_and_refuses()
        {
            using StandIn device = new StandIn("MAC23");
            MiComm_2022 com = device.Open("MAC23");
            Assert.Equal(0x0003, com.Send("00gf -3000"));
            Assert.Equal(0x0003, com.Send("gt -1 1000"));
            // gi 200 is refused before anything is sent, and the error text lists the codes that
            // went wrong. zz is an unknown command.
            Assert.Equal(0x8040, com.Send("00gi 200"));
            Assert.Equal("!! ?? MacConverter : 00gi 200: [0007] [0004]", com.Get_Info("ERROR_MACCONVERTER"));
            Assert.Equal(0x8040, com.Send("00zz 1"));
            Assert.Equal("!! ?? MacConverter : 00zz 1: [0003]", com.Get_Info("ERROR_MACCONVERTER"));
            // Only the two accepted commands reach the device. The gt frame has no address, so it
            // is 12 characters long.
            Assert.Equal(new[] { "00150000F60320", "1600FFFF12C0" }, device.Received);
        }

        [Fact]
        public void Converter_queries_answer_from_the_registers()
        {
            using StandIn device = new StandIn("MAC23");
            MiComm_2022 com = device.Open("MAC23");
            com.Send("00qp");
            Assert.Equal("00ep " + 0x20202020, com.Reponse);
            com.Send("00qb");
            Assert.Equal("00eb bn:" + 0x23232323 + " bp:" + 0x22222222, com.Reponse);
            com.Send("00ql");
            Assert.Equal("00el  wl:41 wh:252 wt:10840 gi:30 dg:38 md:p mn", com.Reponse);   // direction field 2
            Assert.Equal(0x0003, com.Send("00qv"));
            // qv joins register 24h with the identity text held in the 29h words, padded to 64
            // characters.
            Assert.Equal("00ev 24242424 " + "MAC23 stand-in v1.0".PadRight(64), com.Reponse);
            // 64 characters at 4 per word make 16 reads of index 29h; one read of 24h brings the
            // total to 17.
            Assert.Equal(17, device.Received.Count(f => f.StartsWith("0029") || f.StartsWith("0024")));
        }

        [Fact]
        public void Converter_gi_on_MAC34_reads_its_prerequisite()
        {
            using StandIn device = new StandIn("MAC34");
            MiComm_2022 com = device.Open("MAC34");
            Assert.Equal(0x0003, com.Send("00gi 20"));
            // On MAC34, gi is expected to read index 2Ah, sub 40h, before it writes index 0Ch with
            // parameter 4.
            Assert.Equal(new[] { "002A4000000000", "000C0000000004" }, device.Received);
        }

        //-----------------------------------------  L4 to L7
        [Fact]
        public void MIBL_and_MIMU_prompted_replies()
        {
            using (StandIn device = new StandIn("MIBL"))
            {
                MiComm_2022 com = device.Open("MIBL");
                Assert.Equal(0x0000, com.Send("W05=42"));
                Assert.Equal(0x0001, com.Send("R05"));
                Assert.Equal("0000000042", com.Reponse);
                Assert.Equal(0x8800, com.Send("X00"));
            }
            using (StandIn device = new StandIn("MIMU"))
            {
                MiComm_2022 com = device.Open("MIMU");
                Assert.Equal(0x0000, com.Send("W03=7"));
                Assert.Equal(0x0001, com.Send("R03"));
                Assert.Equal("00000007", com.Reponse);
                Assert.Equal(0x8800, com.Send("X00"));
            }
        }

        [Fact]
        public void SERIMER_plain_and_Q_commands()
        {
            using StandIn device = new StandIn("SERIMER");
            MiComm_2022 com = device.Open("SERIMER");
            // 01P150 stores 150 under P and gets a bare ACK (0x0000). 01QP answers a frame built
            // from 01, P and the stored 150.
            Assert.Equal(0x0000, com.Send("01P150"));
            Assert.Equal(0x0001, com.Send("01QP"));
            Assert.Equal("01P150", com.Reponse);
        }

        [Fact]
        public void DPM8600_read_and_write()
        {
            using StandIn device = new StandIn("DPM8600");
            MiComm_2022 com = device.Open("DPM8600");
            // The library is expected to send the read as ":01r10=0,", as Received shows. Both
            // commands get a line back, and the read's reply keeps its CR. 01z does not fit the
            // pattern and gets "!", expected as 0x8801.
            Assert.Equal(0x0001, com.Send("01w10=500"));
            Assert.Equal(0x0001, com.Send("01r10"));
            Assert.Equal(":01r10=500.\r", com.Reponse);
            Assert.Equal(new[] { ":01w10=500,", ":01r10=0," }, device.Received);
            Assert.Equal(0x8801, com.Send("01z"));

            // A reply longer than 255 bytes before its LF
            string digits = new string('7', 300);
            // With 300 digits the reply runs past 300 bytes before its LF; only its first 200
            // digits are compared.
            Assert.Equal(0x0001, com.Send("01w11=" + digits));
            Assert.Equal(0x0001, com.Send("01r11"));
            Assert.StartsWith(":01r11=" + digits.Substring(0, 200), com.Reponse);
        }

        [Fact]
        public void BOOT_frame_between_XOFF_and_XON()
        {
            using StandIn device = new StandIn("BOOT");
            MiComm_2022 com = device.Open("BOOT");
            Assert.Equal(0x0001, com.Send("RV"));
            Assert.Equal("RV", com.Reponse);
        }
    }
}
