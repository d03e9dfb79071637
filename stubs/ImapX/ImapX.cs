// Stand-in for ImapX, the IMAP library that Program.cs uses and that no registry here serves: only the
// members Program.cs calls, handing the work on to MailKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using MailKit;
using MailKit.Security;
using MimeKit;

namespace ImapX
{
    public class ImapClient
    {
        private readonly MailKit.Net.Imap.ImapClient imap = new MailKit.Net.Imap.ImapClient();
        private readonly string host;
        private readonly int port;
        private readonly bool ssl;

        public ImapClient(string host, int port, bool ssl, SslProtocols protocols)
        {
            this.host = host;
            this.port = port;
            this.ssl = ssl;
            imap.SslProtocols = protocols;
            Folders = new FolderCollection(imap);
        }

        public FolderCollection Folders { get; }

        public bool Connection()
        {
            try
            {
                imap.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LogIn(string login, string password)
        {
            try
            {
                imap.Authenticate(login, password);
                return true;
            }
            catch (MailKit.Security.AuthenticationException)
            {
                return false;
            }
        }

        public void LogOut()
        {
            imap.Disconnect(true);
        }
    }

    public class FolderCollection
    {
        private readonly MailKit.Net.Imap.ImapClient imap;

        internal FolderCollection(MailKit.Net.Imap.ImapClient imap)
        {
            this.imap = imap;
        }

        public Folder this[string name] => new Folder((MailKit.Net.Imap.ImapFolder)imap.GetFolder(name));
    }

    public class Folder
    {
        private readonly MailKit.Net.Imap.ImapFolder folder;

        internal Folder(MailKit.Net.Imap.ImapFolder folder)
        {
            this.folder = folder;
        }

        // The query goes to the server as it is ("All" is SEARCH ALL). Each message is fetched by its Process().
        public List<Message> Search(string query, bool processMessages)
        {
            if (!folder.IsOpen)
                folder.Open(FolderAccess.ReadOnly);
            return folder.Search(query).UniqueIds.Select(uid => new Message(folder, uid)).ToList();
        }
    }

    public class Message
    {
        private readonly IMailFolder folder;
        private readonly UniqueId uid;

        internal Message(IMailFolder folder, UniqueId uid)
        {
            this.folder = folder;
            this.uid = uid;
        }

        public List<MailAddress> From { get; private set; }
        public string Subject { get; private set; }
        public MessageBody TextBody { get; private set; }

        public void Process()
        {
            MimeMessage message = folder.GetMessage(uid);
            From = message.From.Mailboxes.Select(m => new MailAddress { Address = m.Address }).ToList();
            Subject = message.Subject;
            // The text/plain part as it was transferred: quoted-printable codes are left in. A message without
            // one (HTML only) has no TextBody.
            TextPart text = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain);
            if (text != null)
                using (StreamReader reader = new StreamReader(text.Content.Stream))
                    TextBody = new MessageBody { ContentStream = reader.ReadToEnd() };
        }
    }

    public class MessageBody
    {
        public string ContentStream { get; set; }
    }

    public class MailAddress
    {
        public string Address { get; set; }
    }
}
