/*
 * Checks the MiComm_2022 library where no device is attached: the identity and Get_Info topics,
 * the Status bits a failing Open sets, the baud rate a driver brings, the TimeOut range and the
 * SIMULATION driver, which opens without a port. Each test builds its own instance, so no state
 * passes from one test to the next.
 */
using Xunit;

namespace DaldeTia.Tests
{
    // L8, L9, L10 : what needs no device
    public class LibraryTests
    {
        [Fact]
        public void Identity_and_Get_Info_topics()
        {
            MiComm_2022 com = new MiComm_2022();
            Assert.Equal("MiCom_2022 v1.32 ©DaldeTia 06/2025", MiComm_2022.Identity);
            Assert.Equal(MiComm_2022.Identity, com.Get_Info("identity"));
            Assert.Equal("MIBL DMAC BMAC MICROMAC17 MAC23 MAC34 MIMU MIP", com.Get_Info("DRIVER"));
            Assert.EndsWith("DPM8600 MACEXPERT SIMULATION", com.Get_Info("DRVMIDI"));
            Assert.Contains("MAC23=38400,9600,19200;", com.Get_Info("BAUD"));
            Assert.StartsWith("GetInfo topics: IDENTITY", com.Get_Info("?"));
            Assert.Equal("??", com.Get_Info("COLOUR"));
        }

        /// <summary>
        /// The first two rows also name the absent port yet expect no 0x0100 bit, so Open is
        /// expected to stop at the first check that fails. The code it returns must equal Status,
        /// and the instance must stay closed.
        /// </summary>
        [Theory]
        [InlineData("NODRIVE", "/tmp/micom-absent", "38400", 0x8010)]   // unknown driver
        [InlineData("DMAC", "/tmp/micom-absent", "fast", 0x8020)]       // bad baud rate
        [InlineData("DMAC", "/tmp/micom-absent", "38400", 0x8100)]      // absent port
        public void Open_failures_set_their_Status_bits(string driver, string port, string baud, int status)
        {
            MiComm_2022 com = new MiComm_2022();
            Assert.Equal(status, com.Open(driver, port, baud));
            Assert.Equal(status, com.Status);
            Assert.False(com.IsOpen);
        }

        /// <summary>
        /// A new instance reports 38400. Opening MIBL with neither port nor rate fails on the port
        /// (0x8100) but is still expected to switch BaudRate to 115200, the rate taken for that
        /// driver.
        /// </summary>
        [Fact]
        public void Open_with_a_driver_alone_takes_its_rate()
        {
            MiComm_2022 com = new MiComm_2022();
            Assert.Equal("38400", com.BaudRate);
            Assert.Equal(0x8100, com.Open("MIBL"));
            Assert.Equal("115200", com.BaudRate);
        }

        /// <summary>
        /// A value of 9 is expected to set 0x8004 in Status, and 30001 to leave TimeOut at 900;
        /// 30000 is the largest value taken and clears Status. Dialog on an instance never opened
        /// returns 0x8100 and empties the reply it gets by ref.
        /// </summary>
        [Fact]
        public void TimeOut_outside_its_range_is_refused_and_Send_needs_Open()
        {
            MiComm_2022 com = new MiComm_2022("mac23");
            Assert.Equal(900, com.TimeOut);
            com.TimeOut = 9;
            Assert.Equal(0x8004, com.Status);
            com.TimeOut = 30001;
            Assert.Equal(900, com.TimeOut);
            com.TimeOut = 30000;
            Assert.Equal(0, com.Status);
            Assert.Equal(30000, com.TimeOut);

            string reply = "x";
            Assert.Equal(0x8100, new MiComm_2022().Dialog("00RV", ref reply));
            Assert.Equal("", reply);
        }

        [Fact]
        public void Simulation_driver_opens_sends_and_closes_without_a_port()
        {
            MiComm_2022 com = new MiComm_2022();
            // The port "4" and the rate "300" are accepted without a device, and Close is expected
            // to reset PortName to "none".
            Assert.Equal(0, com.Open("Simulation", "4", "300"));
            Assert.Equal(0, com.Status);
            Assert.Equal("SIMULATION", com.DriverMidi);
            Assert.True(com.IsOpen);
            Assert.Equal(0, com.Send("RD=1"));
            Assert.Equal(0, com.Close());
            Assert.Equal("none", com.PortName);
        }
    }
}
