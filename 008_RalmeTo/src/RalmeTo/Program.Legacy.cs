using System;
using System.Windows.Forms;
using System.Drawing; // Ensure this is included
using RalmeTo.Mapy;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using Ralmeto;
using OmsiHook;

namespace RalmeTo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The update check runs before any form or visual style setup.
            Updater Updater = new Updater();
            Updater.VersionModal();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Načtení session při startu programu
                bool sessionLoaded = UserSession.LoadSession();

                // Nastavení formuláře na LogiForm jako default
                BaseForm formToStart = new LoginForm();

                if (sessionLoaded)
                {
                    // Pokud session validní, pokračuj s hlavním menu
                    var isLoggedIn = Task.Run(async () =>
                    {
                        if (UserSession.LoadSession()) // Pokud soubor existuje
                        {
                            return await UserSession.validateLogin();
                        }
                        else
                        {
                            return false;
                        }

                    }).GetAwaiter().GetResult(); ;

                    // Both map windows are owned by the main menu, so they close and minimise with
                    // it.
                    if (isLoggedIn)
                    {
                        var mainMenuForm = new MainMenuForm();
                        Form1 f1 = new Mapy.Form1();
                        f1.Owner = mainMenuForm;
                        f1.Show();
                        mapa maapa = new mapa(f1);
                        maapa.Owner = mainMenuForm;
                        maapa.Show();
                        formToStart = mainMenuForm;
                    }
                    else
                    {
                        // Pokud session není validní, smaže se
                        File.Delete(UserSession.session_path);
                    }

                    
                }
                // The icon is loaded relative to the working directory; a missing file throws
                // before any form is shown.
                formToStart.Icon = new Icon("Resources/ikon.ico"); // Ensure the path is correct
                Debug.WriteLine("starting");
                
                // Spuštění aplikace s formulářem
                Application.Run(formToStart);
            }
        

        
    }
}
