/*
 * A borderless, centred splash window sized to its background image and kept out of the taskbar,
 * which also reports how the .NET Framework 4.6.2 installer ended. ShowMSGBOX turns that
 * installer's exit code into a message box and a go-on flag, and sets the caller's reboot flag
 * only for the two restart codes. OnShown pumps pending window messages so the splash paints
 * before the caller blocks.
 */
using System;
using System.Windows.Forms;

namespace RISClientInstaller
{
    public class SplashScreen : Form
    {
        public SplashScreen()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.BackgroundImage = Properties.Resources.RIS_Splash;
            // Sizing the client area from the image makes the window exactly as large as the
            // splash picture, with no border around it.
            this.ClientSize = this.BackgroundImage.Size;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            //the caller waits for the framework installer right after Show, so paint now
            Application.DoEvents();
        }

        /// <summary>
        /// Tells the outcome of the .NET Framework 4.6.2 installer and returns whether the install goes on
        /// </summary>
        public bool ShowMSGBOX(int exitCode, ref bool rebootNeeded)
        {
            // Starting at false means every exit code except 0, 3010 and 1641 stops the install.
            bool continueInstall = false;

            switch (exitCode)
            {
                // Success continues silently and shows no box.
                case 0:
                    continueInstall = true;
                    break;
                case 3010:
                case 1641:
                    MessageBox.Show(".Net Framework 4.6.2 has been installed, a restart is required to complete the installation");
                    // The flag is only ever set to true and never cleared, so a true the caller
                    // passed in stays true.
                    rebootNeeded = true;
                    continueInstall = true;
                    break;
                case 1602:
                    MessageBox.Show(".Net Framework 4.6.2 installation was cancelled, exiting");
                    break;
                case 1603:
                    MessageBox.Show("A fatal error occurred during .Net Framework 4.6.2 installation, exiting");
                    break;
                case 5100:
                    MessageBox.Show("The computer does not meet the system requirements of .Net Framework 4.6.2, exiting");
                    break;
                default:
                    MessageBox.Show(".Net Framework 4.6.2 installation failed with exit code " + exitCode + ", exiting");
                    break;
            }
            return continueInstall;
        }
    }
}
