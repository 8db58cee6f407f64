/*
 * Runs a console demo that drives a MICROMAC17 motor controller through a single
 * DaldeTia.MiComm_2022 instance. It opens the named port at 38400, sends a revision request, and
 * aborts if the status is not exactly 0x0001. After a Y confirmation it zeroes the position and
 * makes two moves. Each move is awaited by polling "00REA #POS" until X_Etat leaves 0x83. It then
 * powers off and sends one more query to observe the new power bit. The static helpers only colour
 * and print text or read keys, and each restores the foreground colour it changed.
 */
namespace MiComv2022_MicroMac
{
    class EvvoDex
    {
        static void Main()
        {
            // This one object carries every exchange; Status, Reponse and X_Etat are read from it
            // after each Send.
            DaldeTia.MiComm_2022 Com = new DaldeTia.MiComm_2022();
            int Cr;
            string ComName = null;

            // GetCommandLineArgs puts the executable path at index 0, so the first user argument
            // is at index 1.
            string[] Arguments = System.Environment.GetCommandLineArgs();
            // These colours are set before Title, whose Console.Clear repaints the whole window
            // with the white background.
            System.Console.BackgroundColor = System.ConsoleColor.White;
            System.Console.ForegroundColor = System.ConsoleColor.Black;
            Title("Demo_MiCom2022_MicroMAC_XEtat.exe ==> how to use MICom2022 for MICROMAC17, detail on the X_Etat property");
            Display("Usage : EvvoDex.exe  \"ComName\"  ");
            Display();
            Display("myCom is the instance of MiCom_v2022 type , from C# new DaldeTia.MiComm_2022()");
            Display();
            Display("Check version and copyright : ");
            Output("MiComm_2022.Identity => ", DaldeTia.MiComm_2022.Identity);

            Display();
            if (Arguments.Length > 1)
            {
                Display(Arguments[1] + " founded in argument list : used as ComName");
                ComName = Arguments[1];
            }
            else
            {
                System.Console.Write("no ComName ref in command line argument : ");
                System.Console.Write("input a ComName >");
                // ReadLine can return null at end of input, and that value is passed to Open as it
                // stands.
                ComName = System.Console.ReadLine();
            }

            // Open a communication Com port 
            Display("myCom.Open  , select DRIVER , PORTCOM , and BAUDRATE   all as string (C#) ");
            Cr = Com.Open("MICROMAC17", ComName, "38400");
            // ToString("X4") pads the status to four hex digits, so a Cr of 1 prints as 0001.
            Output($"myCom.Open(\'MICROMAC17\', \'{ComName}\', \'38400\') => ", "myCom.Status=" + Cr.ToString("X4"));

            // Tx MICROMAC17 standard REV with address 00 and retrieve response in myCom.Response :
            Display();
            Display("myCom.Send  , send a command / requete to the MICROMAC17 driver , adress 00");
            Cr = Com.Send("00RV");
            Output("myCom.Send(\"00RV\") => ", "myCom.Status (or Cr) =" + Cr.ToString("X4"));
            // Only the exact value 0x0001 continues; any other code, even one with b0 set
            // alongside other bits, shows the warning and ends the program.
            if (Cr != 0x0001)
            { // no valid response or - bad COM link (baud rate , cable , closed port DSR or CTS , etc) 
                Warning();
                Quit();
                return;
            }

            Display("Cr=0x0001 , b0=1 : a reponse from the MICROMAC17 exist in myCom.Reponse");
            Output("myCom.Reponse => ", Com.Reponse);

            // The Start command :
            if (Ask("Start motor, only if motor is FREE  [Y/N] ?") != System.ConsoleKey.Y) return;

            Display();
            // The return codes of these two sends are not checked; the move below starts from
            // whatever state they leave.
            Com.Send("HALT");
            Com.Send("00#POSITION = 0");

            Display("The start command : ");
            Com.Send("00MOVE_ON +10000");
            Output("myCom.Send(\"00MOVE_ON +10000\") => ", "myCom.Status= " + Com.Status.ToString("X4"));

            // Wait for the end of the start MOVE_ON command (check X_Etat with an other command (let massage : REA #POS)
            Display();
            Display("Another MOVE_ON command only when the current movement will be completed  (myCom.X_Etat.b1 = 0)");
            Display("the X_Etat code is embebed in the protocol trame. ");
            Com.Send("00REA #POS");
            // One initial read decides whether the wait loop runs at all; if the move already
            // reports something other than 0x83, the loop is skipped.
            int Xe = Com.X_Etat;
            Output("myCom.X_Etat = ", Com.X_Etat.ToString("X2"));
            // The wait continues only while X_Etat equals 0x83 exactly (b0 and b1 set). Any other
            // value ends the wait, not only 0x81, with a 200 ms pause before each poll.
            while (Xe == 0x83)
            { // wait for movement end
                System.Threading.Thread.Sleep(200);  // another command to retrieve the X_Etat
                Com.Send("00REA #POS");
                Xe = Com.X_Etat;
                Output("myCom.Send(\"00REA #POS\") => ", "myCom.Reponse: [" + Com.Reponse
                                                                    + "]   , myCom.X_Etat =" + Xe.ToString("X2"));
            }
            Display("the last X_Etat.b1=0  (0x81) , so the last movement is completed");

            // Another send MOVE_ON , other direction :
            Com.Send("00MOVE_ON -3000");
            Output("myCom.Send(\"00MOVE_ON -3000\") => ", " myCom.Status= " + Com.Status.ToString("X4"));

            // Wait for the end of the last MOVE_ON command (check X_Etat with an other command (let massage : REA #POS)
            Display();
            Display("Wait for the end of the last MOVE_ON command : check X_Etat");
            // No X_Etat was read after the second MOVE_ON, so Xe is forced to 0x83 to make the
            // loop poll at least once.
            Xe = 0x83;
            while (Xe == 0x83)
            { // wait for movement end
                System.Threading.Thread.Sleep(200);  // another command to retrieve the X_Etat
                Com.Send("00REA #POS");
                Xe = Com.X_Etat;
                Output("myCom.Send(\"00REA #POS\") => ", "myCom.Reponse: [" + Com.Reponse
                                                                    + "]   , myCom.X_Etat =" + Xe.ToString("X2"));
            }
            Display("the last MOVE_ON is ended :");

            // End the application : POWER OFF :
            Display("\nPOWER OFF in 2s");
            // The two-second pause lets the user read the notice before power is cut.
            System.Threading.Thread.Sleep(2000);
            Display();
            Com.Send("POWER OFF");
            Output("myCom.Send(\"POWER OFF\") => ", "myCom.X_Etat =" + Com.X_Etat.ToString("X2"));
            Display("!! the X_Etat is set before the final execution of the command ");
            Display("so , with the POWER OFF command , the X_Etat.b0 (power) is still '1'");
            Display("another command will return the X_Etat.b0 set to 0  which is the POWER OFF command reaction");
            // X_Etat is captured before POWER OFF takes effect, so this extra query is what shows
            // b0 cleared.
            Com.Send("00REA #POS");
            Output("myCom.Send(\"00REA #POS\") => ", "myCom.Reponse: [" + Com.Reponse
                                                                    + "]   , myCom.X_Etat =" + Com.X_Etat.ToString("X2"));
            Quit();

        } // End program (keyboard) 

        //// ===============  DISPLAY =============================
        static void Title(string message)
        {
            // Clear runs before the title is written, so the title is always the first line on
            // screen.
            System.Console.Clear();
            System.ConsoleColor FCL = System.Console.ForegroundColor;
            System.Console.ForegroundColor = System.ConsoleColor.DarkRed;   // Titre en rouge
            System.Console.WriteLine(message);
            System.Console.ForegroundColor = FCL;   // Restaure la couleur de texte par défaut
        }
        // ---------------------------------------------------------------------------
        static void Display(string Texte = "")
        {
            // Null or empty text prints a blank line, which lets Display() serve as a spacer.
            if (string.IsNullOrEmpty(Texte))
            {
                System.Console.WriteLine();
                return;
            }

            // Each helper saves the foreground colour first and restores it after writing, so text
            // printed later keeps the caller's colour.
            System.ConsoleColor FCL = System.Console.ForegroundColor;   // Sauvegarde couleur actuelle de texte 
            System.Console.ForegroundColor = System.ConsoleColor.Black;
            System.Console.WriteLine(Texte);
            System.Console.ForegroundColor = FCL;                       // Restaure la couleur de texte par défaut
        }
        // ---------------------------------------------------------------------------
        static void Output(string Texte_1, string Texte_2)
        {
            // The label is written without a newline, so the blue label and the green value share
            // one line.
            System.ConsoleColor FCL = System.Console.ForegroundColor;   // Sauvegarde couleur actuelle de texte 
            System.Console.ForegroundColor = System.ConsoleColor.DarkBlue;
            System.Console.Write(Texte_1);
            System.Console.ForegroundColor = System.ConsoleColor.DarkGreen;
            System.Console.WriteLine(Texte_2);
            System.Console.ForegroundColor = FCL;
        }
        // ---------------------------------------------------------------------------
        static void Warning()
        {
            // The message is framed by blank lines so it stands apart from the status line printed
            // just before.
            System.ConsoleColor FCL = System.Console.ForegroundColor;
            System.Console.WriteLine();
            System.Console.ForegroundColor = System.ConsoleColor.Red;
            System.Console.WriteLine("the Cr is a bad one : Check the line , see MiComv2022 doc");
            System.Console.WriteLine();
            System.Console.ForegroundColor = FCL;
        }

        // ======= KEYBOARD ======================================
        static System.ConsoleKey Ask(string Texte)
        {
            System.ConsoleColor FCL = System.Console.ForegroundColor;   // Sauvegarde couleur actuelle de texte 
            // The prompt is written with Write, so the pressed key echoes on the same line.
            System.Console.ForegroundColor = System.ConsoleColor.Magenta;
            System.Console.WriteLine();
            System.Console.Write(Texte);
            System.Console.ForegroundColor = FCL;                       // Restaure la couleur de texte par défaut
            // Only the key is returned; the caller compares it with ConsoleKey.Y, so any other key
            // counts as No.
            return System.Console.ReadKey().Key;
        }
        // ---------------------------------------------------------------------------
        static void Quit()
        {
            System.Console.WriteLine();
            System.Console.WriteLine();
            System.Console.Write("[ESC] = Quit the program");
            // ReadKey returns on any key press, which holds the window open until the user
            // responds.
            System.Console.ReadKey();
        }
    }
}
