/*
 * Builds an email with up to two attached files and sends it asynchronously over SMTP with SSL.
 * SendEmail picks recipients: the current user and their doctor when corporate, otherwise a fixed
 * results address, with a subject and body built from timestamp, location, devicename and
 * firmware, which callers set beforehand. AttachData adds each file that exists, logging instead
 * of throwing on an empty name, a missing file or a failed attach. When sending ends,
 * SendCompletedCallback logs the outcome and clears the desktop's emailing flag, and a second
 * handler disposes the message and client.
 */
using UnityEngine;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;

public class MailSender : MonoBehaviour
{
    string _filename;
    /// <summary>
    /// Appended to the body only for non-corporate mail; it is empty by default.
    /// </summary>
    internal string firmware = "";
    public string smtpHost = "smtp.gmail.com";
    public int smtpPort = 587;
    public void SendEmail(string fileName, string fileName2, bool isCorporate = true)
    {
        _filename = fileName;
        try
        {
            MailMessage mail = new MailMessage();

            SmtpClient SmtpServer = new SmtpClient(smtpHost, smtpPort);

            // These stay empty for corporate mail, so the sender name, subject and body then carry
            // no device details.
            string datestring = "";
            string msgstring = "";
            string devicestring = "";
            if (isCorporate) // for corporate
            {
                // to clinic & patient
                mail.To.Add(MainDataStorage.self.progress.currentUser.doctors_email);
                mail.To.Add(MainDataStorage.self.progress.currentUser.email);

            }
            else
            {

                devicestring = " " + devicename;
                msgstring = location + " V" + Application.version + " " + SystemInfo.deviceModel + " " + firmware;

                datestring = " " + timestamp.ToString();

                mail.To.Add("results@mailer.example");
            }

            mail.From = new MailAddress("sender@mailer.example", "TelvoMex" + devicestring);

            mail.Subject = "Telvomex test result" + datestring;
            mail.Body = "The result is in the attached files. " + msgstring;

            Debug.Log("Mail::: Attaching files.");
            AttachData(fileName, mail);
            AttachData(fileName2, mail);

            
            SmtpServer.Credentials = new System.Net.NetworkCredential("sender@mailer.example", "<SMTP_PASSWORD>");
            SmtpServer.EnableSsl = true;

            // Handlers run in the order they are added, so the logging and flag reset run before
            // disposal.
            SmtpServer.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
            // The message holds its attachment files open until it is disposed.
            SmtpServer.SendCompleted += (sender, e) => { mail.Dispose(); SmtpServer.Dispose(); };

            string userState = "Message sent";
            // Returns at once, so the message and client must not be disposed here; the handler
            // above does it when the send ends.
            SmtpServer.SendAsync(mail, userState);
            Debug.Log("Sending mail async");

        }
        catch (Exception ex)
        {
            // Any failure while building or starting the send is only logged, and the caller gets
            // no error.
            Debug.Log(ex.ToString());
        }
    }
    internal string timestamp;
    internal string location;
    internal string devicename;   
    void AttachData(string fileName, MailMessage mail)
    {
        // A null name passes this test, but File.Exists returns false for null, so it is logged as
        // missing.
        if (fileName != "")
        {
            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    // The disposition dates are copied from the file's creation, write and access
                    // times on disk.
                    Attachment at = new Attachment(fileName, "application/octet-stream");
                    System.Net.Mime.ContentDisposition disposition = at.ContentDisposition;
                    disposition.CreationDate = System.IO.File.GetCreationTime(fileName);
                    disposition.ModificationDate = System.IO.File.GetLastWriteTime(fileName);
                    disposition.ReadDate = System.IO.File.GetLastAccessTime(fileName);
                    mail.Attachments.Add(at);
                }
                catch
                {
                    // A failure here skips only this file; the mail is still sent with any other
                    // attachment.
                    Debug.Log("Filename = " + fileName + " tried to attach but failed");
                }
            }
            else
            {
                Debug.Log(fileName + " File doesn't exists");
            }
        }
        else
        {
            Debug.Log("zero file name");
        }
    }
    /// <summary>
    /// Static, so it touches no instance state; the token is the userState string given to
    /// SendAsync.
    /// </summary>
    static void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
    {
        Debug.Log("SendCompletedCallback!");
        // Get the unique identifier for this asynchronous operation.
        string token = (string)e.UserState;

        if (e.Cancelled)
        {
            Debug.Log(token + " Send canceled.");
        }
        if (e.Error != null)
        {
            Debug.Log("error sending mail! " + token + " " + e.Error.ToString());
        }
        else
        {
            Debug.Log("Message sent.");
        }
        // Cleared on every outcome, whether success, error or cancellation.
        CoreDesktop.self.GetComponent<DetailsDesktop>().isEmailing = false;
    }
}
