/*
 * Console program that drives a MICROMAC17 brushless axis through the DaldeTia.MiComm_2022 driver.
 * Main opens the driver on a port named on the command line or typed by the user, then sends
 * "00RV" and carries on only if the return code is 1. It then asks before moving the motor: it
 * zeroes the position, moves, reads back positions, retries a rejected move and polls until the
 * position drops below 5010. It ends with POWER OFF. After each Send, the code reads MyCom.Reponse
 * or MyCom.Status, so each read has to come right after its own Send.
 */
using System;
using System.Threading;
using DaldeTia;

namespace MiComv2022_MicroMac
{
    class BririTro
    {

        static void Main()
        {

            //Driver type object (type = MiComm class) 
            // = MiCom_v2022 reference
            // = DaldeTia.MiCom_v2022 the class
            // = DaldeTia.MiCom_v2022()   the constructor
            //
            DaldeTia.MiComm_2022 MyCom = new MiComm_2022();
            // Holds the return code of Open and Send, and later the Status value read after a
            // command.
            int Cr;
            string ComName, Question;

            Console.BackgroundColor = ConsoleColor.White;
            Console.ForegroundColor = ConsoleColor.Black;
            Title("BririTro.exe   ==> how to use MiCom2022 for MICROMAC17 brushless digital axis");
            Display("Usage : BririTro.exe  \"ComName\"  ");
            Display("myCom is the instance of MiCom_v2022 type , from C# new DaldeTia.MiComm_2022() \n");

            Display("Check version and copyright : ");
            Output("MiComm_2022.Identity := ", MiComm_2022.Identity+ "\n\n");

            string[] cmdLine = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program path at index 0, so the port name is at index 1
            // and any further arguments are ignored.
            if (cmdLine.Length >1)
            {
                Display(cmdLine[1] + " founded in argument list : used as ComName");
                ComName = cmdLine[1];
            }
            else
            {
                Console.Write("no ComName ref in command line argument : ");
                Console.Write("input a ComName >");
                ComName = Console.ReadLine();
            }

            // Open the COM stream driver
            //  ==> Driver MUST be opened before sending command
            //  ==> see example , and complete adaptation for another driver
            //
            Display("Open  , select DRIVER , PortCOM , and baudrate   all as string (C#) ");
            // Open has to run before any Send; all three arguments are strings. X4 prints the code
            // as four hex digits, so 1 appears as "0001".
            Cr = MyCom.Open("MICROMAC17",ComName,"38400");
            Output("myCom.Open(\"MICROMAC17\", \"COMxx\", \"38400\")  => ", Cr.ToString("X4")+ "\n\n");

            // Check controls
            //
            Display("Send  , send a command / requete to the MICROMAC17 driver , adress 00");
            Cr = MyCom.Send("00RV");
            Output("myCom.Send(\"00RV\")  => ", Cr.ToString("X4") + "\n");

            // Only a code of exactly 1 counts as a reply; any other value, 0 included, shows the
            // warning and skips both the motor sequence and POWER OFF.
            if (Cr == 1)
               {
                    Display("Cr=0x0001 ==> a reponse from the MICROMAC17 exist : myCom.Reponse");
                    Output("myCom.Reponse = ", MyCom.Reponse + "\n");
                }
            if (Cr != 1) Warning();
            else
                {   
                    Question = "Start motor, only if motor is FREE  [Y/N] ?";
                    // Any key other than Y skips the motor sequence but still reaches POWER OFF.
                    // ReadKey reports the key, not the character, so a lowercase y also matches.
                    if (Ask(Question) == ConsoleKey.Y)
                       {
                            // The return codes of these two sends are not checked.
                            MyCom.Send("HALT");
                            MyCom.Send("00#POSITION = 0");

                            Display("\nThe start command : ");
                            MyCom.Send("00MOVE_ON +10000");
                            Output("myCom.Send(\"00MOVE_ON +10000\") ", " Status= " + MyCom.Status.ToString("X4") + "\n\n");

                            Display("Get POSITIONs:  (5 cmdes 00REA #POSITION )");
                            // Each Send replaces Reponse, so the reply is printed inside the loop
                            // right after its own send.
                            for (int t=0;t<5;t++) { MyCom.Send("00REA #POSITION"); Output("myCom.Send(\"00REA #POSITION\")  :", MyCom.Reponse + "\n"); }

                            Display("");
                            Display("Another MOVE_ON command : ");
                            MyCom.Send("00MOVE_ON -5000");
                            // Status is captured right after this Send, before any other command
                            // can replace it.
                            Cr = MyCom.Status;
                            Output("myCom.Send(\"00MOVE_ON -5000\") ", " myCom.Status= " + Cr.ToString("X4") + "\n");

                            // Check if error
                            //
                            if (Cr> 0x8000) {
                                            Display("myCom.Status is > 0x8000 ==> an error occured on the last command !!");
                                            Display("0x8800: b15 (Fail/Error) = 1  and b11 (Recept Nack or Failed)  = 1 ");
                                            Display("Recept Nack or Failed error is set , use the property DetailCr for error description");
                                            Output("myCom.DetailCr  = ",MyCom.DetailCr.ToString("X4") + "\n");
                                            Display("0x0020: b05 (Error Cmde ) = 1 ");
                                            Display("doc umac_v6_um_fr.pdf, p29, MOVE_ON command: command reject error if the motor is already in movement !!");
                                            Display("");

                                            // control retry
                                            //
                                            while (Cr!=0) { 
                                                Display("wait 200ms and try again :");
                                                Thread.Sleep(200);
                                                MyCom.Send("00MOVE_ON -5000");
                                                Cr = MyCom.Status;
                                                MyCom.Send("00REA #POS");
                                                Output("myCom.Send(\"00MOVE_ON -5000 then 00REA #POS\") ", " Status= " + Cr.ToString("X4") + "   " + MyCom.Reponse +"\n");
                                                }
                                            }
                                            Display("");
                                            Display("the MICROMAC17 is running from position = 10000 to 5000\n");

                                            // Check if mouvment is done and The motor is stop
                                            // Get position , if pos<5010 then stop
                                            Display("Check position  : REA #POSITION , extract µMAC position , until position < 5010");
                                            bool UntilLess = false;
                                            int Pos = 0;
                                            // Ends only when a parsed position is below 5010. A
                                            // reply that cannot be parsed skips the test and is
                                            // polled again 80 ms later, with no timeout.
                                            while (!UntilLess)
                                                    {
                                                        MyCom.Send("00REA #POS");
                                                        // For example, a reply ending in "=4980" sets Pos to
                                                        // 4980, which is below 5010, so the loop stops after
                                                        // that pass.
                                                        if (ExtractPosition(MyCom.Reponse,ref Pos))
                                                            {
                                                                Output("myCom.Send(\"00REA #POS\") ", MyCom.Reponse);
                                                                Console.WriteLine(" Position =" + Pos.ToString());
                                                                if (Pos < 5010) UntilLess = true;
                                                                }
                                                        Thread.Sleep(80);
                                                    }
                         }

                        // Always end with POWER OFF command
                        //
                        Display("\n\nPower OFF = no more motor current");
                        // Reached on every path where the version check returned 1, whatever key
                        // was pressed.
                        MyCom.Send("POWER OFF");
                        Output("myCom.Send(\"POWER OFF\")", "\n");
                   }

            // Reached on every path, so the window waits for a key before closing.
            Quit();

            }
         // ============================================= extractPosition
        static bool ExtractPosition(string trame_, ref int pos)
            {
                // This preset survives only when there is no '='. TryParse overwrites pos with 0
                // on failure, and the caller uses pos only when true is returned.
                pos = 1000;
                int N = trame_.IndexOf('=');
                if (N==-1) return false;            
                // Takes everything after the first '='; "#POSITION=4980" gives 4980 and true. A
                // trailing '=' leaves an empty string, so the result is false. The default integer
                // style allows surrounding whitespace such as a line ending, but not other
                // trailing text.
                return int.TryParse(trame_.Substring(N+1), out pos);
            }

        // ============================================= Title
        static void Title(string message)
        {
            Console.Clear();
            // Each helper saves the current foreground color and restores it afterwards, so the
            // black text set in Main stays in effect between calls.
            ConsoleColor Save = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine(message);
            Console.ForegroundColor = Save;
        }

        // ============================================= Display
        static void Display(string Texte = "")
        {
            // The default empty text prints a blank line.
            Console.WriteLine(Texte);
        }
        // ============================================= Output
        static void Output(string Texte_1, string Texte_2)
        {
            // Writes both parts without a newline in different colors, so callers add "\n"
            // themselves when a line break is wanted.
            ConsoleColor Save = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.Write(Texte_1);
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.Write(Texte_2);
            Console.ForegroundColor = Save;
        }
        // ============================================= Warning
        static void Warning()
        {
            ConsoleColor Save = Console.ForegroundColor;
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            // Prints a fixed message only; the code value that caused it is not shown here.
            Console.WriteLine("the Cr is a bad one : Check the line , see MiComv2022 doc");
            Console.WriteLine();
            Console.ForegroundColor = Save;
        }
        // ============================================= ASk
        static ConsoleKey Ask(string Texte)
        {

            ConsoleColor Save = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine();
            Console.Write(Texte);
            Console.ForegroundColor = Save;
            // ReadKey echoes the pressed key to the console; only its ConsoleKey value is
            // returned.
            return Console.ReadKey().Key;
        }

        static void Quit()
        {
            Console.Write("\n[ESC] = All is done ,quit the program");
            // Any key ends the program, not only ESC as the prompt suggests.
            Console.ReadKey();
        }
    }
}
