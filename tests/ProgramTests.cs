/*
 * Tests Program's handlers by calling them directly on a fresh Program, against the mail servers
 * named below. Connected and LoggedIn build that Program step by step, and Deliver appends raw
 * messages to the INBOX ahead of a run. Closing wraps every call that may open a window, so that
 * modal dialogs get closed and their text recorded. Messages left by earlier runs stay in the
 * INBOX, so the tests find their own by a Guid in the subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MailKit;
using MimeKit;
using OutLookWin;
using Xunit;

// What Program does, through its own handlers, against the servers of stubs/mailserver (me@mail.test, secret).
public class ProgramTests
{
    // Runs action and closes each window it opens (ShowDialog, MessageBox); gives what each showed:
    // a message box's message, else the window's title.
    static List<string> Closing(Action action)
    {
        // Titles or messages in the order the windows were found, one entry per window per tick.
        List<string> seen = new List<string>();
        // A WinForms timer ticks on the UI thread, which is running action, so ticks come only
        // while a modal loop such as ShowDialog or MessageBox pumps messages; a window that never
        // goes modal is not seen.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            // ToList takes a snapshot first, because Close removes the form from
            // Application.OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                // If the form has no non-public field msgbox_text, or that field is null, the
                // form's Text is used.
                seen.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) ?? f.Text);
                f.Close();
            }
        };
        timer.Start();
        // Disposing in finally stops the timer even when action throws, so it cannot close windows
        // in later code.
        try { action(); } finally { timer.Dispose(); }
        return seen;
    }

    static Program Connected()
    {
        // The Mail folder is created here because Main, which would otherwise make it, is not run.
        Directory.CreateDirectory("Mail");
        Program p = new Program();
        p.txtEmail.Text = "me@mail.test";
        p.txtPass.Text = "secret";
        // Only connects; the credentials are set in the boxes but not yet sent.
        Assert.True(p.client.Connection());
        return p;
    }

    static Program LoggedIn()
    {
        Program p = Connected();
        Assert.True(p.client.LogIn(p.txtEmail.Text, p.txtPass.Text));
        return p;
    }

    // Puts a message into the INBOX as delivery would.
    static void Deliver(string message)
    {
        using (MailKit.Net.Imap.ImapClient imap = new MailKit.Net.Imap.ImapClient())
        {
            imap.Connect("imap.gmail.com", 993, true);
            imap.Authenticate("me@mail.test", "secret");
            // Append(MimeMessage) is MailKit's extension: without "using MailKit" LINQ's lazy Append binds and nothing is sent.
            imap.Inbox.Append(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(message))));
        }
    }

    [Fact]
    public void StartShowsTheLoginWindowAndMakesTheMailFolder()
    {
        // Removing Mail first is what lets the next assert show that Main created it.
        if (Directory.Exists("Mail"))
            Directory.Delete("Mail", true);
        // Exactly one window, titled Login, may open during start-up.
        Assert.Equal(new[] { "Login" }, Closing(() => Program.Main(new string[0])));
        Assert.True(Directory.Exists("Mail"));
    }

    [Fact]
    public void LoginSavesTheUserProtectedAndTheNextStartFillsTheBoxes()
    {
        Program p = Connected();
        Assert.Equal(new[] { "BJ Mail" }, Closing(() => p.btnLogin_Click(null, EventArgs.Empty)));
        string[] saved = File.ReadAllLines("User.txt");
        Assert.Equal("me@mail.test", saved[0]);
        Assert.DoesNotContain("secret", saved[1]);

        Program next = new Program();
        Closing(next.initLogin);
        Assert.Equal("me@mail.test", next.txtEmail.Text);
        Assert.Equal("secret", next.txtPass.Text);

        // A password line that is not protected is shown as it is; a missing one leaves the box empty.
        File.WriteAllLines("User.txt", new[] { "me@mail.test", "plain" });
        next = new Program();
        Closing(next.initLogin);
        Assert.Equal("plain", next.txtPass.Text);
        File.WriteAllLines("User.txt", new[] { "me@mail.test" });
        next = new Program();
        Closing(next.initLogin);
        Assert.Equal("", next.txtPass.Text);
    }

    [Fact]
    public void RetrieveListsEachMessageWithItsFileAndTurnsCodesIntoSpaces()
    {
        string subject = "qp " + Guid.NewGuid();
        Deliver("From: qp@mail.test\r\nSubject: " + subject + "\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\none=20two=A0three=0Afour\r\n");
        // A message with no text/plain part is listed too, with an empty body.
        string html = "html " + Guid.NewGuid();
        Deliver("From: html@mail.test\r\nSubject: " + html + "\r\nContent-Type: text/html\r\n\r\n<p>only html</p>\r\n");
        Program p = LoggedIn();
        p.btnRet_Click(null, EventArgs.Empty);

        // A fresh search counts every INBOX message, including those from earlier runs, so the
        // list must hold all of them.
        Assert.Equal(p.client.Folders["INBOX"].Search("All", true).Count, p.lb.Items.Count);
        for (int i = 0; i < p.lb.Items.Count; i++)
        {
            string[] file = File.ReadAllLines("Mail/MSG" + i + ".txt");
            Assert.Equal(p.lb.Items[i], file[0].Replace("From: ", "") + " - " + file[1].Replace("Subject: ", ""));
        }
        // IndexOf finds this run's message by its Guid subject among the older ones.
        int qp = p.lb.Items.IndexOf("qp@mail.test - " + subject);
        // The body reaches Program with its codes left in: "one=20two=A0three=0Afour" has three
        // =XX codes, and each one must come out as a single space, giving "one two three four".
        Assert.Equal("one two three four", File.ReadAllLines("Mail/MSG" + qp + ".txt")[2]);
        int htmlOnly = p.lb.Items.IndexOf("html@mail.test - " + html);
        Assert.Equal("", File.ReadAllLines("Mail/MSG" + htmlOnly + ".txt")[2]);
    }

    [Fact]
    public void DoubleClickShowsTheSelectedMessageAndNothingWithoutSelection()
    {
        Deliver("From: read@mail.test\r\nSubject: read\r\n\r\nto be read\r\n");
        Program p = LoggedIn();
        p.btnRet_Click(null, EventArgs.Empty);

        // Any listed message will do; the last index is simply one that is sure to exist once a
        // message is delivered.
        int last = p.lb.Items.Count - 1;
        p.lb.SelectedIndex = last;
        // The window opened for the message is titled Mail, and rtxt must hold the whole saved
        // file.
        Assert.Equal(new[] { "Mail" }, Closing(() => p.lb_DoubleClick(null, EventArgs.Empty)));
        Assert.Equal(File.ReadAllText("Mail/MSG" + last + ".txt"), p.rtxt.Text);

        p.lb.SelectedIndex = -1;
        // With no selection no window may open at all.
        Assert.Empty(Closing(() => p.lb_DoubleClick(null, EventArgs.Empty)));
    }

    [Fact]
    public void SendDeliversToTheInboxAndAnEmptyToFails()
    {
        Program p = LoggedIn();
        string failed = "failed " + Guid.NewGuid(), sent = "sent " + Guid.NewGuid();
        p.txtSubject.Text = failed;
        // txtTo is still empty here, so sending must report failure.
        Assert.Equal(new[] { "Message failed" }, Closing(() => p.btnSendM_Click(null, EventArgs.Empty)));

        p.txtTo.Text = "me@mail.test";
        p.txtSubject.Text = sent;
        p.txtmes.Text = "hello";
        Assert.Equal(new[] { "Message sent" }, Closing(() => p.btnSendM_Click(null, EventArgs.Empty)));

        // Delivery is not immediate, so the list is retrieved again every 200 ms, up to 50 times,
        // until the sent subject shows up.
        for (int i = 0; i < 50 && !p.lb.Items.Contains("me@mail.test - " + sent); i++)
        {
            Thread.Sleep(200);
            p.btnRet_Click(null, EventArgs.Empty);
        }
        Assert.Contains("me@mail.test - " + sent, p.lb.Items.Cast<string>());
        // The failed send must not have delivered anything.
        Assert.DoesNotContain("me@mail.test - " + failed, p.lb.Items.Cast<string>());
    }
}
