/*
 * Opens a serial port at 38400 through an external communication object and sends an
 * initialisation command, stopping if it fails. If the user answers Y, it then sends a fixed
 * sequence of hex command strings with pauses between them. The port comes from the first
 * command-line argument and defaults to COM1. Each step is echoed to the console through Display,
 * and every exit goes through Quit so the window waits for a key.
 */
using System;
using System.Threading;

namespace TelneVan
{
    class TelneVan
    {
        static void Main()
        {

            // GetCommandLineArgs puts the program path at index 0, so a length of 1 means no port
            // was given; running "TelneVan COM3" gives args[1] = "COM3", and any further arguments
            // are ignored.
            string[] args = System.Environment.GetCommandLineArgs();

            string myComName = "COM1";
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.White;


            Display("TelneVan.exe   ==> how to use MiCom_v2022 for MAC23/MAC34 with MODE EXPERT commands");
            Display("");
            Display("ModeExpert documentation :");
            Display("https://www.daldetia.com/documentation/ressources/manuels_utilisateurs/mac23_34_ex_v5_um_fr.pdf");
            Display("");
            Display("Usage : TelneVan \"comName\"  ");

            if (args.Length == 1) 
            { Display("no com name speficied in the argument list , so " + myComName + " is use"); }
            else
            { myComName = args[1];
            Display(myComName + " will be use as COM");
            }
            int myStatus;


            DaldeTia.MiComm_2022 myCom = new DaldeTia.MiComm_2022();

            Display("");
            Display("myCom is the instance of MiCom_v2022 type , from C# new DaldeTia.MiComm_2022() ");
            Display("");
            Display("Check version and copyright : ");
            Display("MiComm_2022.Identity := " + (DaldeTia.MiComm_2022.Identity));

            Display("");
            Display("Open Com Line :");
            Display("myCom.Open(\"MACEXPERT\",\"" + myComName + "\",\"38400\")"); ;
            // Zero means the port opened; any other value ends the program before a single command
            // is sent.
            myStatus = myCom.Open("MACEXPERT", myComName, "38400");

            if (myStatus != 0) { 
            // X4 prints the status as at least four hex digits, so 5 becomes "0005".
            Display("Status :"+myStatus.ToString("X4"));
            Display("Bad Status !! check ComPort"); Quit();return; }

            Display("");
            Display("commande INITIALISATION module  index =00h ==>myCom.Send(\"00000000000000\")");
            myCom.Send("00000000000000");

            // Status is read after the initialisation send, so it reflects that command; values
            // above 32768 end the run before any motor command.
            myStatus = myCom.Status;

            if (myStatus > 32768) 
            { Display("Status :"+myStatus.ToString("X4"));
                Display("Bad Status !! check Com , alimentation, connection ....");
            Quit(); return; }



            // Any key other than Y skips the whole motor sequence and goes straight to Quit.
            if (Ask("Start motor, only if motor is FREE  [Y/N] ?") == ConsoleKey.Y)
            {
                Display("");
                Display("commande LIMITATION du COUPLE     index =0Ch ==> myCom.Send(\"000C000000001A\")");
                myCom.Send("000C000000001A");
                Display("commande RAZ POSITION             index =0Bh ==> myCom.Send(\"000B0000000000\")");
                myCom.Send("000B0000000000");

                Display("commande MVT à VITESSE 300tr/mn   index =15h ==> myCom.Send(\"00150000000320\")");
                myCom.Send("00150000000320");
                // Each 100 ms pause sits between consecutive speed commands, so they are sent
                // spaced apart rather than back to back.
                Delay(100);
                Display("commande MVT à VITESSE 400tr/mn   index =15h ==> myCom.Send(\"00150000000258\")");
                myCom.Send("00150000000258");
                Delay(100);
                Display("commande MVT à VITESSE 250tr/mn   index =15h ==> myCom.Send(\"001500000003C0\")");
                myCom.Send("001500000003C0");
                Delay(100);
                Display("commande MVT à VITESSE 300tr/mn   index =15h ==> myCom.Send(\"00150000000320\")");
                myCom.Send("00150000000320");
                Delay(100);
                Display("commande MVT à VITESSE 400tr/mn   index =15h ==> myCom.Send(\"00150000000258\")");
                myCom.Send("00150000000258");
                Delay(100);
                Display("commande MVT à VITESSE 250tr/mn   index =15h ==> myCom.Send(\"001500000003C0\")");
                myCom.Send("001500000003C0");
                Delay(100);
                Display("commande MVT à VITESSE 400tr/mn   index =15h ==> myCom.Send(\"00150000000258\")");
                myCom.Send("00150000000258");
                Delay(100);
                Display("commande ARRêt avec DéCéLéRATION  index =17h ==> myCom.Send(\"00170000000000\")");
                myCom.Send("00170000000000");
                // A one second wait separates the stop command from the power off command that
                // follows it.
                Delay(1000);
                Display("commande POWER OFF                index =1Ah ==> myCom.Send(\"001A0000000000\")");
                myCom.Send("001A0000000000"); ;

            }


            // Quit blocks until a key is pressed, so the console output stays visible before Main
            // returns.
            Quit();
            return;
        }

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds.
        /// </summary>
        static void Delay(int delay) 
        { Thread.Sleep(delay); }

        static void Display(string Texte = "") 
        { Console.WriteLine(Texte); }
        static void Quit()
        { Ask("[ESC] = Quit the program");  }
        /// <summary>
        /// Starts the prompt on a fresh line, then ReadKey blocks until one key is pressed, echoes
        /// it, and returns it without waiting for Enter.
        /// </summary>
        static ConsoleKey Ask(string Texte)  
        {
            Console.WriteLine();
            Console.Write(Texte);
            return Console.ReadKey().Key;
        }
    }
}
