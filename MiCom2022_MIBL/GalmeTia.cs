/*
 * Console demo of the MiComm_2022 API for the MIBL driver. It prints the library identity, takes a
 * port name from the first command-line argument or from console input, and opens the MIBL driver
 * on that port at 115200. It then sends one valid and one invalid command, printing the return
 * codes, Reponse and Status. Open must succeed before any Send.
 */
using System;
using DaldeTia;


namespace MiCom2022_MIBL
{
    class GalmeTia
    {
        static void Main()
        {
            Console.WriteLine(">GalmeTia.exe  ==> how to use MiCom_v2022 for MIBL driver");
            Console.WriteLine(">Usage : GalmeTia.exe   \"ComName\"   \n");
            MiComm_2022 myCom = new MiComm_2022();
            Console.WriteLine(">here after , myCom is the instance type of MiCom_2022.\n");
            Console.WriteLine(">first check  : version and copyright");
            Console.WriteLine("myCom.Get_Info('IDENTITY') = " +  myCom.Get_Info("IDENTITY"));
            Console.WriteLine();
           
            Console.WriteLine(">looking for the comName arg in the command line");
            string myComName;
            // Index 0 holds the executable path, so a user-supplied port name is at index 1.
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                Console.WriteLine(">" + args[1] + " found , so ComName = " + args[1]);
                myComName = args[1];
            }
            else
            {
                Console.Write(">no ComName founded , input a comName :");
                myComName = Console.ReadLine();
            }
            
            Console.WriteLine();
            Console.WriteLine(">method Open = select DRIVER,PortCOM and baudrate");
            // The baud rate is passed as a string, not a number.
            int Cr = myCom.Open("MIBL", myComName, "115200");
            Console.WriteLine("myCom.Open('MIBL','" + myComName + "',115200') = 0x" + Cr.ToString("X4"));
            // Codes above 32768 (0x8000) end the run: 0x8001 (32769) exits here, while 0x0000 or
            // exactly 0x8000 continue.
            if (Cr > 32768)
            {
                Console.WriteLine(">Bad Cr !!! : Check the ComName");
                Console.Write(">[ESC] close the program");
                // ReadKey returns on any key, not only Escape.
                Console.ReadKey();
                return;
            }

            Console.WriteLine();
            Console.WriteLine(">method Send  = send a command / requete to the driver (MIBL)");
            Cr= myCom.Send("R00");
            Console.WriteLine("myCom.Send('R00')  Cr= 0x" + Cr.ToString("X4"));
            Console.WriteLine(">property Reponse = the last driver (MIBL) response");
            Console.WriteLine("myCom.Reponse = " + myCom.Reponse);
            Console.WriteLine();

            // The return code is discarded, so the outcome is shown through the Status property
            // instead.
            myCom.Send("X00");
            Console.WriteLine("myCom.Send(\"X00\") a bad command !");
            Console.WriteLine(">property Status = the last Status");
            Console.WriteLine("myCom.Status  = 0x" + myCom.Status.ToString("X4"));
            Console.WriteLine("myCom.Reponse = " + myCom.Reponse);
            Console.WriteLine();

            Console.Write("[ESC] All is done ,close the program");
            Console.ReadKey();
        }
    }
}
