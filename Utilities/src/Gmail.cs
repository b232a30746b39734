/*
 * Sends a plain-text email through smtp.gmail.com on port 587 with SSL enabled, logging in as the
 * sender with the given app password. The message and client are disposed when the try block ends,
 * and any failure is rethrown unchanged.
 */
using System;
using System.Net.Mail;

namespace Utilities
{
    public class Gmail
    {
        public static void Send(string sender_email, string sender_app_password, string recipient_email, string subject, string body)
        {
            try
            {
                using MailMessage mail = new MailMessage();
                using SmtpClient SmtpServer = new SmtpClient("smtp.gmail.com");

                mail.From = new MailAddress(sender_email);
                mail.To.Add(recipient_email);
                mail.Subject = subject;
                mail.Body = body;

                SmtpServer.Port = 587;
                SmtpServer.Credentials = new System.Net.NetworkCredential(sender_email, sender_app_password);
                SmtpServer.EnableSsl = true;

                SmtpServer.Send(mail);
            }
            catch (Exception)
            {

                throw;
            }

        }

    }
}
