// Stand-in for the mail provider's SMTP server (not reachable here): a server on 127.0.0.1 with STARTTLS and AUTH that keeps each message it receives.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Mail;
using SmtpServer.Storage;

namespace SmtpStandIn
{
    public class ReceivedMail
    {
        public string From;
        public List<string> To = new List<string>();
        public string Subject;
        public string Body;
        public List<string> Attachments = new List<string>();
    }

    public class SmtpStandInServer
    {
        static readonly HashSet<string> trusted = new HashSet<string>();
        static X509Certificate2 certificate;
        readonly List<ReceivedMail> received = new List<ReceivedMail>();

        public int Port { get; private set; }

        public IReadOnlyList<ReceivedMail> Received
        {
            get { lock (received) return received.ToList(); }
        }

        /// <summary>
        /// Starts a server on 127.0.0.1 on a free port with a self-signed certificate made once; any
        /// user name and password are accepted.
        /// </summary>
        public static SmtpStandInServer Start()
        {
            var self = new SmtpStandInServer();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            self.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // One certificate serves every server of this process.
            certificate ??= MakeCertificate();
            lock (trusted) trusted.Add(certificate.GetCertHashString());

            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, self.Port)).Certificate(certificate))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Store(self));
            services.Add(new DelegatingUserAuthenticator((user, password) => true));
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
            return self;
        }

        /// <summary>
        /// Lets SSL clients of this process (SmtpClient) accept the certificates of the started servers.
        /// </summary>
        public static void TrustCertificate()
        {
            // A chain that validates is still accepted; otherwise a certificate passes only when
            // its hash belongs to a server started in this process, and any callback set earlier
            // is replaced.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None) return true;
                lock (trusted) return cert != null && trusted.Contains(cert.GetCertHashString());
            };
        }

        static X509Certificate2 MakeCertificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // On Linux SslStream needs the key of a certificate loaded from PFX bytes.
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        class Store : MessageStore
        {
            readonly SmtpStandInServer server;

            public Store(SmtpStandInServer server)
            {
                this.server = server;
            }

            public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                var stream = new MemoryStream(buffer.ToArray());
                MimeMessage message = await MimeMessage.LoadAsync(stream, cancellationToken);
                // Only the envelope sender and recipients, the subject, the plain-text body and
                // the attachment file names are kept, and a message without a text/plain part gets
                // a null Body.
                var mail = new ReceivedMail
                {
                    From = transaction.From.AsAddress(),
                    To = transaction.To.Select(m => m.AsAddress()).ToList(),
                    Subject = message.Subject,
                    Body = message.TextBody,
                    Attachments = message.Attachments.Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name).ToList(),
                };
                lock (server.received) server.received.Add(mail);
                return SmtpResponse.Ok;
            }
        }
    }
}
