/*
 * Opens a serial link through MiComm_2022, asks the module for its version, resets it and checks
 * the status. Only after the user confirms with Y does it send a fixed sequence of motor commands,
 * with blocking pauses between them. Every exit path ends with a key prompt, so the console stays
 * open until a key is pressed.
 */
using System;
using System.Linq;
using DaldeTia; // MiCom_xxxx uses this namespace
namespace RalteRix
{
	class GardeVo
	{
		static void Main()
		{
			string[] command = System.Environment.GetCommandLineArgs();
			string comName="COM18";
			Display("GardeVo.exe   ==> how to use MiCom_v2022 for DMAC ");

			Display("Usage : RalteRix_DMAC \"comName\"  ");
			// Element 0 of GetCommandLineArgs is the program path, so one element means no user
			// argument; any arguments after the first are ignored.
			if ( command.Length == 1 ) 
				Display("no com name speficied in the argument list , so "+comName+" is use");
			else {
				comName= command[1];
				Display(comName+" will be use as COM");
				}

			int status;



			MiComm_2022 myCom = new MiComm_2022();
			Display("myCom is the instance of MiCom_v2022 type , from C# new DaldeTia.MiComm_2022() ");
			Display();

			Display("MiComm_2022.Identity ==> "+MiComm_2022.Identity);
		// Ouverture de la connection Serie
			Display("Open Com Line        ==> myCom.Open('DMAC','"+comName+" ','38400')");
			status=myCom.Open ("DMAC",comName,"38400");
			// Any nonzero result from Open aborts before a command is sent.
			if ( status != 0) {
				Display("Status :"+status.ToString("X4"));
                Display("Bad Status !! check ComPort");
                Quit();
				return  ;
			}


		// Etude Bus de communication
			Display("Request_VErsion      ==> myCom.Send(\"00RVE\")");
			myCom.Send("00RVE");
			Display("myCom.Reponse        ==> "+myCom.Reponse);
			Display("Module_REset         ==> myCom.Send(\"00MRE\")");
			myCom.Send("00MRE");
			status = myCom.Status ;
			// Only codes above 0x8000 abort, except 0xA000, which passes; for example 0x8001
			// aborts, while 0x8000 and 0xA000 continue.
			if ( status > 0x8000 && status !=0xA000) {
				Display("Status :"+status.ToString("X4"));
                Display("Bad Status !! check Com , alimentation, connection ....");
                Quit();
				return ;
				}

			Delay(1000);

			 // Any key other than Y ends the program before a motor command is sent.
			 if ( Ask("Start motor, only if motor is FREE  [Y/N] ?")!= ConsoleKey.Y) {
				Quit();
				return;
				}
			Display("");

		// Mise en route Moteur
			Display("Torque_RAtio         ==> myCom.Send(\"00#TRA := 50\")");
			myCom.Send("00#TRA :=50");
			Display("commande POSition    ==> myCom.Send(\"00#POS := 0\")");
			myCom.Send("00#POS := 0");

			Display("Move_SPeed 300 tr/mn ==> myCom.Send(\"00MSP 30000\")");
			myCom.Send("00MSP 30000");
			// Each two-second sleep blocks the thread, so each speed is held for about two seconds
			// before the next command.
			Delay(2000);
			Display("Move_SPeed 100 tr/mn ==> myCom.Send(\"00MSP 10000\")");
			myCom.Send("00MSP 10000");
			Delay(2000);
			Display("Move_SPeed 400 tr/mn ==> myCom.Send(\"00MSP 40000\")");
			myCom.Send("00MSP 40000");
			Delay(2000);
			Display("Move_SPeed 200 tr/mn ==> myCom.Send(\"00MSP 20000\")");
			myCom.Send("00MSP 20000");
			Delay(2000);
			Display("STOP                 ==> myCom.Send(\"00STOP\")");
			myCom.Send("00STOP");
			Delay(2000);
			Display("POWer  OFF           ==> myCom.Send(\"00POW OFF\")");
			myCom.Send("00POW OFF");
			Quit();
		}
		// sous routines perso

		static void Delay(int delay)
		{
			System.Threading.Thread.Sleep(delay);
		}
		static void Display(string Texte = "")
		{
            Console.WriteLine(Texte);
        }
		static void Quit()
		{
			// The returned key is ignored, so any key, not only ESC, ends the prompt.
			Ask("[ESC] = All is done ,Quit the program");
		}
		static ConsoleKey Ask(string Texte)
        {
			Console.WriteLine();
			Console.Write(Texte);
			return Console.ReadKey().Key;
        }

    }
}
