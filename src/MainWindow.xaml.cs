/*
 * Code-behind for the window that collects connection details, calls CreateC4Drivers synchronously
 * on the UI thread and shows the returned text as the result. The button click and the Enter key
 * run the same flow, and each clears the creator's static Info afterwards so messages do not carry
 * over into the next run. The text boxes use their own text as placeholders, which the focus
 * handlers swap in and out, and the output box opens a folder picker.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace LoxoneC4AutoConfig
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Goes up from roaming AppData: C:\Users\<user>\AppData\Roaming gives ...\AppData, and
            // on OS major version 6 or later one more level gives the profile folder
            // C:\Users\<user>.
            string outPath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                outPath = Directory.GetParent(outPath).ToString();
            }
            // Uses the drivers folder under Documents when it exists, otherwise a Drivers folder
            // directly in the profile.
            if (Directory.Exists(outPath + "\\Documents\\Control4\\Drivers"))
            {
                tbOutpath.Text = outPath + "\\Documents\\Control4\\Drivers";
            }
            else
            {
                tbOutpath.Text = outPath + "\\Drivers";
            }
        }
        private void btnCreateDrivers_Click(object sender, RoutedEventArgs e)
        {
            string strInfo = "You should not see this :)";

            // If ip/domain and port contains ':' (is myloxone.net = Serial)
            if (tbIpDomainSrn.Text.Contains(':'))
            {
                // A colon marks a serial number; any other input is passed as an address.
                strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strSrn: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
            }

            // If ip/domain
            else
            {
                if (int.TryParse(tbIpDomainSrn.Text.Replace(".", ""), out _))
                {
                    strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strIpDomain: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
                }
                else
                {
                    strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strIpDomain: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
                }
            }

            // Give Feedback on job
            if (strInfo == "" | strInfo == " " | strInfo == null)
            {
                // A null, empty or single-space result counts as success; anything else is shown
                // in red as the error text.
                tbInfo.Text = "Driver successfully created!";
                tbInfo.Foreground = Brushes.Green;
            }
            else
            {
                tbInfo.Text = strInfo;
                tbInfo.Foreground = Brushes.Red;
            }
            // Clears the accumulated text so the next run starts empty.
            Control4DriverCreator.Info = "";
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter repeats the click flow step for step.
                string strInfo = "You should not see this :)";

                // If ip/domain and port contains ':' (is myloxone.net = Serial)
                if (tbIpDomainSrn.Text.Contains(':'))
                {
                    strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strSrn: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
                }

                // If ip/domain
                else
                {
                    if (int.TryParse(tbIpDomainSrn.Text.Replace(".", ""), out _))
                    {
                        strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strIpDomain: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
                    }
                    else
                    {
                        strInfo = Control4DriverCreator.CreateC4Drivers(tbPortTls.Text, tbPort.Text, tbUser.Text, pbPassword.Password, strIpDomain: tbIpDomainSrn.Text, outPath: tbOutpath.Text);
                    }
                }

                // Give Feedback on job
                if (strInfo == "" | strInfo == " " | strInfo == null)
                {
                    tbInfo.Text = "Driver successfully created!";
                    tbInfo.Foreground = Brushes.Green;
                }
                else
                {
                    tbInfo.Text = strInfo;
                    tbInfo.Foreground = Brushes.Red;
                }
                Control4DriverCreator.Info = "";
            }
        }

        private void pbFocusChange(object sender, RoutedEventArgs e)
        {
            PasswordBox pb = (PasswordBox)sender;

            bool bFocus = pb.IsFocused;

            // The literal "password" serves as the placeholder: it is cleared when the box gains
            // focus and restored when the box loses focus empty. A real password equal to that
            // word is also cleared on focus.
            if (pbPassword.Password == "password" && bFocus)
            {
                pbPassword.Password = "";
            }
            else if (pbPassword.Password == "" && !bFocus)
            {
                pbPassword.Password = "password";
            }
        }

        private void tbFocusChange(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            bool bFocus = tb.IsFocused;

            // On losing focus while empty, the box named in the switch gets its placeholder back;
            // the output box has none.
            if (bFocus == false && tb.Text == "")
            {
                switch (tb.Name)
                {
                    case "tbIpDomainSrn":
                        tb.Text = "IP / Domain / Serial Number";
                        break;
                    case "tbPort":
                        tb.Text = "HTTP Port (default: 80)";
                        break;
                    case "tbPortTls":
                        tb.Text = "HTTPS Port (default: 443)";
                        break;
                    case "tbUser":
                        tb.Text = "Username";
                        break;
                    default:
                        break;
                }
            }
            if (bFocus)
            {
                // Any of the four placeholder strings is cleared on focus, whichever box holds it.
                if (tb.Text == "IP / Domain / Serial Number" | tb.Text == "HTTP Port (default: 80)" | tb.Text == "HTTPS Port (default: 443)" | tb.Text == "Username")
                {
                    tb.Text = "";
                }
            }

            // The folder picker opens on every call for tbOutpath, whether focus was gained or
            // lost. Cancelling leaves the text unchanged.
            if (tb.Name == "tbOutpath")
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();

                dialog.IsFolderPicker = true;
                dialog.EnsurePathExists = true;
                dialog.Title = "Select folder where drivers are saved.";

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    tb.Text = dialog.FileName;
                }
            }
        }

        private void tbIpDomainSrn_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }
    }
}
