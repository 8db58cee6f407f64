/*
 * Shared integer constants: a group of distinct ids, then single-bit status flags that Program
 * tests on the values returned by Open and Send.
 */
namespace DaldeTia
{
    public static class CTE_MiCom2022
    {
        public const int __MIMU__ = 9244;
        public const int __MIBL__ = 9245;

        public const int __MIP505_S1__ = 9246;

        public const int __XON_BOOT__ = 9062;

        public const int __BDU_MAC__ = 9243;

        public const int __MAC23__ = 9138;
        public const int __MAC34__ = 9142;
        public const int __SERIMER__ = 9146;

        public const int __DPM8600__ = 8600;

        public const int __MACEXPERT__ = 3842;

        public const int __SM4F__ = 9074;

        /// <summary>
        /// Each flag is its own power of two, so several combine in one status and are tested with
        /// a bitwise AND, as Program does with this one.
        /// </summary>
        public const int b__RepInTrame__ = 1;
        public const int b__MacConverter__ = 2;
        public const int b__DefTimeOut__ = 4;

        public const int b__DefPort__ = 8;
        public const int b__DefDriver__ = 16;
        public const int b__DefBaudrate__ = 32;
        public const int b__ErrMacConverter = 64;
        public const int b__Close__ = 128;
        public const int b__OpenSend__ = 256;
        public const int b__OutOfRange__ = 512;

        public const int b__Control__ = 1024;
        public const int b__RecepFailed__ = 2048;
        public const int b__EmisFailed__ = 4096;
        public const int b__RecepTimeOut__ = 8192;
        public const int b__ComLost__ = 16384;
        /// <summary>
        /// Program treats any status at or above this value as failed, e.g. 32769 (this bit plus
        /// the reply bit) still fails.
        /// </summary>
        public const int b__Fail_ERROR__ = 32768;
    }
}
