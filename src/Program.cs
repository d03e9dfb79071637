/*
 * Runs a small Windows Forms mail client for one account: it connects over IMAP, asks for
 * credentials, then lists, stores and sends mail. Main connects the shared ImapClient and shows
 * the login form modally. A successful login saves the credentials to User.txt and opens the main
 * form modally from inside the click handler. Retrieve Mail writes each inbox message to a
 * numbered file under Mail and lists it, and a double-click reads the file whose number matches
 * the list index. All forms and controls are fields of one Program instance, so the handlers share
 * and reuse them.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Net;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using ImapX;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace OutLookWin
{
    class Program
    {
        /// <summary>
        /// Finds a top-level window by its title; a null class name matches any window class.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void Main(string[] args)
        {
            // We want folder Mail to store mail
            if (!Directory.Exists("Mail"))
                Directory.CreateDirectory("Mail");

            // That is how we remove command window
            IntPtr ThisConsole = FindWindow(null, Application.ExecutablePath);
            // A command value of 0 hides the window instead of minimizing it.
            ShowWindow(ThisConsole, 0);

            Program p = new Program();

            // We want style controls
            Application.EnableVisualStyles();

            // The IMAP connection must succeed before the login form appears; on failure the
            // process ends at once with exit code 0.
            if (!p.client.Connection())
            {
                MessageBox.Show("No Connection", "Error");
                Environment.Exit(0);
            }

            // This call blocks while the login form is open, and the main form opens inside the
            // login click handler, so Main returns only after both dialogs close.
            p.initLogin();
        }

        public Form frMain = new Form();
        public Label lbInbox = new Label();
        public ListBox lb = new ListBox();
        public Button btnRet = new Button();

        // That is how we make menu
        public MainMenu mm = new MainMenu();
        public MenuItem miFile = new MenuItem("File");
        public MenuItem miSend = new MenuItem("Send mail");
        public MenuItem miSett = new MenuItem("Settings");
        public MenuItem miOut = new MenuItem("Logout");

        public Form frLogin = new Form();

        public Label lbEmail = new Label();
        public TextBox txtEmail = new TextBox();
        public Label lbPass = new Label();
        public TextBox txtPass = new TextBox();
        public Button btnLogin = new Button();

        public Form frRead = new Form();
        public RichTextBox rtxt = new RichTextBox();

        public Form frSend = new Form();
        public Label lbTo = new Label();
        public TextBox txtTo = new TextBox();
        public Label lbSubject = new Label();
        public TextBox txtSubject = new TextBox();
        public RichTextBox txtmes = new RichTextBox();
        public Button btnSendM = new Button();

        /// <summary>
        /// One client is shared by Main, login, retrieval and logout, connecting to port 993 with
        /// SSL enabled.
        /// </summary>
        public ImapClient client = new ImapClient("imap.gmail.com", 993, true, SslProtocols.None);

        public void initLogin()
        {
            lbEmail.SetBounds(15, 15, 40, 20);
            txtEmail.SetBounds(60, 12, 150, 20);
            lbPass.SetBounds(15, 40, 60, 20);
            txtPass.SetBounds(75, 37, 120, 20);
            btnLogin.SetBounds(90, 70, 60, 20);
            lbEmail.Text = "Email:";
            lbPass.Text = "Password:";
            btnLogin.Text = "Login";
            txtPass.PasswordChar = '*';

            btnLogin.Click += new EventHandler(btnLogin_Click);

            // User.txt holds the email on its first line and the stored password on its second, as
            // written by btnLogin_Click.
            if (File.Exists("User.txt"))
            {
                StreamReader sr = new StreamReader("User.txt");
                txtEmail.Text = sr.ReadLine();
                txtPass.Text = ReadStoredPassword(sr.ReadLine());
                sr.Close();
            }

            frLogin.Controls.Add(lbEmail);
            frLogin.Controls.Add(txtEmail);
            frLogin.Controls.Add(lbPass);
            frLogin.Controls.Add(txtPass);
            frLogin.Controls.Add(btnLogin);
            frLogin.Text = "Login";
            frLogin.Size = new Size(300, 160);
            frLogin.ShowDialog();
        }

        public void btnLogin_Click(object sender, EventArgs e)
        {
            // A failed login ends the program instead of letting the user try again.
            if (!client.LogIn(txtEmail.Text, txtPass.Text))
            {
                MessageBox.Show("Login Failed", "Error");
                Environment.Exit(0);
            }

            StreamWriter sw = new StreamWriter("User.txt");
            sw.WriteLine(txtEmail.Text);
            // The password is encrypted with DPAPI for the current Windows user and saved as
            // Base64, so only that user's account can recover it through ReadStoredPassword.
            sw.WriteLine(Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(txtPass.Text), null, DataProtectionScope.CurrentUser)));
            sw.Close();

            frLogin.Visible = false;
            frLogin.Close();

            // The main form opens modally from inside this handler, after the login form has
            // closed.
            initMain();
        }

        /// <summary>
        /// Turns the second line of User.txt back into a password and returns null when that line
        /// is missing.
        /// </summary>
        private static string ReadStoredPassword(string line)
        {
            if (line == null)
                return null;
            try
            {
                // Reverses the save: Base64 to bytes, DPAPI decryption for the current user, then
                // UTF-8 text.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(line), null, DataProtectionScope.CurrentUser));
            }
            catch (FormatException)
            {
                // A line that is not Base64 is used as the password unchanged, so a plain-text
                // second line still fills the box.
                return line;
            }
            catch (CryptographicException)
            {
                // A line that decodes but cannot be decrypted, for example one saved under another
                // Windows user, is also used unchanged.
                return line;
            }
        }

        public void initMain()
        {
            lbInbox.SetBounds(15, 30, 60, 20);
            lb.SetBounds(70, 50, 370, 350);
            btnRet.SetBounds(20, 430, 120, 20);

            lbInbox.Text = "Inbox:";
            btnRet.Text = "Retrieve Mail";

            mm.MenuItems.Add(miFile);
            miFile.MenuItems.Add(miSend);
            miFile.MenuItems.Add(miSett);
            miFile.MenuItems.Add(miOut);
            frMain.Menu = mm;
            // Settings is shown but disabled and has no click handler.
            miSett.Enabled = false;

            miSend.Click += new EventHandler(miSend_Click);
            miOut.Click += new EventHandler(miOut_Click);
            btnRet.Click += new EventHandler(btnRet_Click);
            lb.DoubleClick += new EventHandler(lb_DoubleClick);

            frMain.Controls.Add(lbInbox);
            frMain.Controls.Add(lb);
            frMain.Controls.Add(btnRet);
            frMain.Text = "BJ Mail";
            frMain.Size = new Size(560, 540);
            frMain.ShowDialog();
        }

        public void miOut_Click(object sender, EventArgs e)
        {
            client.LogOut();
            Environment.Exit(0);
        }

        public void miSend_Click(object sender, EventArgs e)
        {
            lbTo.SetBounds(15, 15, 30, 20);
            txtTo.SetBounds(50, 12, 120, 20);
            lbSubject.SetBounds(15, 40, 45, 20);
            txtSubject.SetBounds(65, 37, 120, 20);
            txtmes.SetBounds(20, 65, 190, 150);
            btnSendM.SetBounds(70, 240, 60, 20);

            lbTo.Text = "To:";
            lbSubject.Text = "Subject:";
            btnSendM.Text = "Send";
            txtmes.Text = "";
            txtSubject.Text = "";
            txtTo.Text = "";

            // frSend and its button are reused each time the menu is chosen; removing first keeps a
            // single handler, so one click sends one message.
            btnSendM.Click -= new EventHandler(btnSendM_Click);
            btnSendM.Click += new EventHandler(btnSendM_Click);

            frSend.Controls.Add(txtmes);
            frSend.Controls.Add(lbTo);
            frSend.Controls.Add(txtTo);
            frSend.Controls.Add(lbSubject);
            frSend.Controls.Add(txtSubject);
            frSend.Controls.Add(btnSendM);
            frSend.Text = "Send Mail";
            frSend.Size = new Size(300, 330);
            frSend.ShowDialog();
        }

        public void btnSendM_Click(object sender, EventArgs e)
        {
            // The form is hidden before sending, so it stays hidden whether the send works or
            // fails.
            frSend.Visible = false;
            try
            {
                MailMessage mail = new MailMessage();
                SmtpClient smtp = new SmtpClient("smtp.gmail.com");

                mail.From = new System.Net.Mail.MailAddress(txtEmail.Text);
                mail.To.Add(txtTo.Text);
                mail.Subject = txtSubject.Text;
                mail.Body = txtmes.Text;

                smtp.Port = 25;
                // SMTP uses the address and password that were typed at login.
                smtp.Credentials = new NetworkCredential(txtEmail.Text, txtPass.Text);
                smtp.EnableSsl = true;
                smtp.Send(mail);

                MessageBox.Show("Message sent");
            } catch (Exception) {
                // Any exception, including a malformed address in From or To, is reported only as
                // this message.
                MessageBox.Show("Message failed");
            }
        }

        public void lb_DoubleClick(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so a double-click on empty space does
            // nothing.
            int msgid = lb.SelectedIndex;
            if (msgid < 0)
                return;

            // The list index equals the file number because btnRet_Click numbers its files
            // downward while inserting each entry at the top.
            StreamReader sr = new StreamReader("Mail\\MSG" + msgid + ".txt");
            String text = sr.ReadToEnd();
            sr.Close();

            rtxt.SetBounds(15, 15, 200, 150);
            rtxt.Text = text;

            frRead.Text = "Mail";
            frRead.Controls.Add(rtxt);
            frRead.ShowDialog();
        }


        public void btnRet_Click(object sender, EventArgs e)
        {
            lb.Items.Clear();
            frMain.Cursor = Cursors.WaitCursor;

            StreamWriter sw;
            // Files are numbered from Count-1 down to 0 in search order. With three messages A, B
            // and C, the files are MSG2=A, MSG1=B and MSG0=C.
            int msgnr = client.Folders["INBOX"].Search("All", true).Count;
            foreach (ImapX.Message message in client.Folders["INBOX"].Search("All", true))
            {
                msgnr--;
                message.Process();
                ImapX.MailAddress[] from = message.From.ToArray();
                // A message without a From address is listed and saved with an empty one.
                String address = from.Length > 0 ? from[0].Address : "";
                sw = new StreamWriter("Mail\\MSG" + msgnr + ".txt");
                sw.WriteLine("From: " + address);
                sw.WriteLine("Subject: " + message.Subject);

                // An HTML-only message has no text body and is saved with an empty one.
                String text = message.TextBody == null ? "" : message.TextBody.ContentStream;
                // These three escape sequences in the text body are each replaced with a space
                // before saving.
                text = text.Replace("=20", " ");
                text = text.Replace("=A0", " ");
                text = text.Replace("=0A", " ");

                sw.WriteLine(text);
                sw.Close();
                // Inserting at index 0 puts the last message processed first. In the example above
                // the list reads C, B, A, so index 0 opens MSG0, which holds C.
                lb.Items.Insert(0, address + " - " + message.Subject);
            }

            frMain.Cursor = Cursors.Default;
        }
    }
}
