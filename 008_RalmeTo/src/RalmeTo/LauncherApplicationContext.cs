/*
 * Runs the launcher's windows on one message loop: a login form first, then a main menu once login
 * succeeds. MainForm is set to whichever window is current, so closing that window ends the loop.
 * On success the login form is unhooked and hidden, then the menu becomes MainForm, and only after
 * that is the login form disposed. ExitThreadCore disposes any form still held.
 */
using System;
using System.Windows.Forms;

namespace RalmeTo
{
    internal sealed class LauncherApplicationContext : ApplicationContext
    {
        private LoginForm loginForm;
        private MainMenuForm mainMenu;

        public LauncherApplicationContext()
        {
            // The login form is created and shown as soon as the context exists.
            ShowLogin();
        }

        private void ShowLogin()
        {
            loginForm = new LoginForm(true, null);
            loginForm.LoginSucceeded += LoginForm_LoginSucceeded;
            loginForm.FormClosed += LoginForm_FormClosed;
            MainForm = loginForm;
            loginForm.Show();
        }

        private void LoginForm_LoginSucceeded(object sender, EventArgs e)
        {
            ShowMainMenu();
        }

        private void ShowMainMenu()
        {
            // Once a menu exists, a repeated LoginSucceeded does nothing, so no second menu is
            // built.
            if (mainMenu is not null)
            {
                return;
            }

            MainMenuForm nextMainMenu;
            // If the menu cannot be built, an error box is shown and the login form stays MainForm
            // and is shown and activated again.
            try
            {
                nextMainMenu = new MainMenuForm();
            }
            catch (Exception)
            {
                MessageBox.Show("Hlavní okno launcheru se nepodařilo načíst. Instalace je neúplná nebo poškozená.", "RalmeTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                loginForm?.Show();
                loginForm?.Activate();
                return;
            }

            // The field is cleared and the handlers removed, so this login form can no longer
            // start another menu or end the context.
            LoginForm closingLoginForm = loginForm;
            loginForm = null;
            if (closingLoginForm is not null)
            {
                closingLoginForm.LoginSucceeded -= LoginForm_LoginSucceeded;
                closingLoginForm.FormClosed -= LoginForm_FormClosed;
                closingLoginForm.Hide();
            }

            mainMenu = nextMainMenu;
            mainMenu.FormClosed += MainMenu_FormClosed;
            // MainForm is switched before the login form is disposed, because disposing it while
            // it was still MainForm would end the context.
            MainForm = mainMenu;
            mainMenu.Show();
            closingLoginForm?.Dispose();
        }

        private void LoginForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the login form ends the application only while no main menu exists.
            if (mainMenu is null)
            {
                ExitThread();
            }
        }

        private void MainMenu_FormClosed(object sender, FormClosedEventArgs e)
        {
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            // Each field is cleared before its form is disposed: disposing the MainForm ends the
            // context again, and that second pass must find nothing left to dispose.
            if (loginForm is not null)
            {
                LoginForm closingLoginForm = loginForm;
                loginForm = null;
                closingLoginForm.LoginSucceeded -= LoginForm_LoginSucceeded;
                closingLoginForm.FormClosed -= LoginForm_FormClosed;
                closingLoginForm.Dispose();
            }

            if (mainMenu is not null)
            {
                MainMenuForm closingMainMenu = mainMenu;
                mainMenu = null;
                closingMainMenu.FormClosed -= MainMenu_FormClosed;
                closingMainMenu.Dispose();
            }

            // The base call raises ThreadExit, which ends the message loop.
            base.ExitThreadCore();
        }
    }
}
