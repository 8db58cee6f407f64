/*
 * Runs a console check of a motor actuator through the DaldeTia MiComm_2022 class, on a serial
 * port taken from the first argument or COM19 by default. Main opens the port, sends an
 * initialisation command and reads the actuator status, stopping early if either check fails. If
 * the user answers Y, it sends a fixed series of command strings with short pauses, ending with
 * the stop and power-off commands. The Display, Ask, Delay and Quit helpers handle console output,
 * key input and sleeps.
 */
using DaldeTia;
using System;


namespace FenraRa
  {
  class FenraRa34 // MAC23 and MAC34 helic shift motor
  {
   static void Main()    // FenraRa.exe [ comName ] ,default COM19
    {
    string[] ArgList;
    string Comm = "COM19";
    int Status;
    ArgList = Environment.GetCommandLineArgs();

    Display("FenraRa.exe   ==> how to use MiCom_v2022 for MAC23/MAC34 with standart commands");
    Display("");
    Display("Usage : FenraRa \"comName\"  ");

    // GetCommandLineArgs puts the executable path at index 0, so a length of 1 means no port was
    // given; arguments after index 1 are ignored.
    if (ArgList.Length == 1)
      Display("no com name speficied in the argument list , so " + Comm + " is use");
    else
     {
     Comm = ArgList[1];
     Display(             Comm + " will be use as COM");
     };

    MiComm_2022 myCom = new MiComm_2022();

    Display("");
    Display("myCom is the instance of MiCom_v2022 type , from C# new DaldeTia.MiComm_2022() ");
    Display("");
    Display("Check version and copyright : ");
    Display("MiComm_2022.Identity := " + MiComm_2022.Identity);
    Display("");

    Display("Open Com Line :");
    Display("myCom.Open(\"MAC23\",\"" + Comm + "\",\"38400\")");
    // The speed is always 38400. Any nonzero return is a failure and ends the program after a
    // keypress.
    Status = myCom.Open("MAC23", Comm, "38400"); // check open port and boud rate
    if (Status != 0)
     {
     // X4 prints at least four hex digits, e.g. 255 shows as 00FF.
     Display("Status :" + Status.ToString("X4"));
     Display("Bad Status !! check ComPort");

     Quit();
     return;
     };

    Display("");
    Display("commande INITIALISATION module  ==>myCom.Send(\"00mr\")");
    myCom.Send("00mr");
    // The status is read after the Send. Only values strictly above 0x8000 stop the program, so
    // 0x8000 itself passes.
    Status = myCom.Status;        // get status of the actuator 
    if (Status > 0x8000)
    {
      Display("Status :" + Status.ToString("X4"));
      Display("Bad Status !! check Com , alimentation, connection ....");

      Quit();
     return;
     };

    // Ask compares ConsoleKey values, so y and Y both match; any other key skips the whole motor
    // sequence and goes to Quit.
    if (Ask("Start motor, only if motor is FREE  [Y/N] ?")==ConsoleKey.Y)
    {
      Display("");
      Display("commande LIMITATION du COUPLE     ==> myCom.Send(\"00gi 20\")");
      myCom.Send("00gi 20");

      Display("commande RAZ POSITION             ==> myCom.Send(\"00di\")");
      myCom.Send("00di");

      Display("commande MVT à VITESSE 300tr/mn   ==> myCom.Send(\"00gf 3000\")");
      myCom.Send("00gf 3000");
      // Each speed command is followed by a 100 ms sleep, so the seven speed changes take about
      // 0.7 s before the stop. Send results are not checked inside this block.
      Delay(100);

      Display("commande MVT à VITESSE 400tr/mn   ==> myCom.Send(\"00gf 4000\")");
      myCom.Send("00gf 4000");
      Delay(100);

      Display("commande MVT à VITESSE 250tr/mn   ==> myCom.Send(\"00gf 2500\")");
      myCom.Send("00gf 2500");
      Delay(100);

      Display("commande MVT à VITESSE 300tr/mn   ==> myCom.Send(\"00gf 3000\")");
      myCom.Send("00gf 3000");
      Delay(100);

      Display("commande MVT à VITESSE 400tr/mn   ==> myCom.Send(\"00gf 4000\")");
      myCom.Send("00gf 4000");
      Delay(100);

      Display("commande MVT à VITESSE 250tr/mn   ==> myCom.Send(\"00gf 2500\")");
      myCom.Send("00gf 2500");
      Delay(100);

      Display("commande MVT à VITESSE 400tr/mn   ==> myCom.Send(\"00gf 4000\")");
      myCom.Send("00gf 4000");
      Delay(100);

      Display("commande ARRêt avec DéCéLéRATION  ==> myCom.Send(\"00ge\")");
      myCom.Send("00ge");
      // The longer 1000 ms pause separates the stop with deceleration from the power-off command.
      Delay(1000);

      Display("commande POWER OFF                ==> myCom.Send(\"00gr\")");
      myCom.Send("00gr");
     };

      Quit();

    } // main
   //--------------------------------------------------------------------------

  static private void Delay(int delay)
    {
    // Blocks the calling thread for the given number of milliseconds.
    System.Threading.Thread.Sleep(delay);
    }

  //--------------------------------------------------------------------------

   static private void Display(string Texte = "") 
   {
   Console.WriteLine(Texte);
   }

  //--------------------------------------------------------------------------

   static void Quit()
    {
     // The returned key is discarded, so any key ends the wait, not only ESC.
     Ask("[ESC] = All is done ,Quit the program");
    }
  //--------------------------------------------------------------------------

   static ConsoleKey Ask(string Texte)
   {
   Console.WriteLine();
   Console.Write(Texte);
     // ReadKey echoes the pressed key to the console.
     return Console.ReadKey().Key;
    }

  //--------------------------------------------------------------------------
 }; // class
}; //Namespace FenraRa
