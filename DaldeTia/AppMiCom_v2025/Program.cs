/*
 * Reads four command-line arguments (driver, port, baud rate, command), opens a MiComm_2022 link,
 * sends the command and leaves the outcome on the clipboard as text. A fifth argument of any value
 * also echoes the settings and status codes to the console and waits for Enter before exiting.
 * Main needs STAThread because Clipboard works only from a single-threaded apartment.
 */
using System;
using System.Windows.Forms;

namespace DaldeTia.AppMiCom_v2025
{
    class Program
    {
        static MiComm_2022 TheCom;

        static void Output(String texte_, Boolean newline_ = true)
        {
            // Quit passes false so the typed input follows the prompt on the same line.
            Console.Write(texte_ + ((newline_) ? "\r\n" : ""));
            // ne fait rien si pas de console 
        }

        static void Quit() { Output("[Enter] pour quitter : ", false); Console.ReadLine(); }

        static void ClipBoard(String Texte)
        {
            // Clipboard.SetText rejects null or empty text, so "!" is written in its place.
            if (String.IsNullOrEmpty(Texte))
            {
                Clipboard.SetText("!", TextDataFormat.Text);
            }
            else
            {
                Clipboard.SetText(Texte, TextDataFormat.Text);
            }
        }

        [STAThread]
        static void Main()
        {
            bool S3_Args = false, S4_Args = false;
            TheCom = new MiComm_2022();
            string[] cmdargs;

            string driver_, port_, baudrate_, Cmde_;

            // driver, port,baudrate, Cmde
            cmdargs = Environment.GetCommandLineArgs();
            // Index 0 holds the program path, so 5 entries means four user arguments; only the
            // presence of a sixth entry matters, never its value.
            if (cmdargs.Length == 5) { S3_Args = true; }   // sans le sortie sur console
            if (cmdargs.Length == 6) { S3_Args = true; S4_Args = true; } // avec le sortie sur console

            if (S3_Args)
            {
                // cmd : AppMiCom_v2025.exe Simulation 4 300 RD=1           
                driver_ = cmdargs[1]; port_ = cmdargs[2]; baudrate_ = cmdargs[3]; Cmde_ = cmdargs[4];
                if (S4_Args)
                {
                    Output("AppMiCom_v2025.exe  v1.0 07/2025  DaldeTia (Contoso)  by AB");
                    Output("Driver   := " + driver_);
                    Output("Port     := " + port_);
                    Output("Baudrate := " + baudrate_);
                    Output("Cmde     := " + Cmde_);
                }
                // Only 0 counts as success; any other code skips the send.
                int _err = TheCom.Open(driver_, port_, baudrate_);
                if (_err == 0)
                {
                    if (S4_Args) { Output(" Open [" + _err.ToString("X4") + "]"); }
                    _err = TheCom.Send(Cmde_);   // Send   
                    if (S4_Args) { Output(" Send [" + _err.ToString("X4") + "] -->" + TheCom.Reponse); }
                    // Codes at or above 32768 are failures; below that the value is a set of
                    // flags, e.g. 1 means a reply arrived and is copied, 0 gives ">".
                    if (_err < CTE_MiCom2022.b__Fail_ERROR__)
                    {
                        if ((_err & CTE_MiCom2022.b__RepInTrame__) == CTE_MiCom2022.b__RepInTrame__)
                        {
                            ClipBoard(TheCom.Reponse);   // Send OK 
                        }
                        else
                        {
                            ClipBoard(">");  // Send OK mais pas reponse 
                        }
                    }
                    else
                    {
                        // X4 prints four hex digits, e.g. 32768 becomes "8000".
                        ClipBoard("! Send [" + _err.ToString("X4") + "]");  // erreur send
                    }
                }
                else
                {
                    if (S4_Args) { Output(" Open failed [" + _err.ToString("X4") + "]"); }
                    ClipBoard("! Open [" + _err.ToString("X4") + "]");   // open failed
                }
            }
            else
            {
                // Also reached with no arguments at all.
                ClipBoard("! defaut nb arg");
            }
            if (S4_Args) { Quit(); }
        }
    }
}
