/*
 * Sends one mail built from the public fields through SmtpClient, taking the delivery method from
 * the system.net/mailSettings/smtp configuration section. Callers set the fields, then call send.
 * send returns "Mail Sent" on success or the full text of the exception otherwise, so it does not
 * throw. cc and bcc are added only when non-empty.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web.Hosting;

namespace bratalix.Gutils
{
    public class Mailer
    {
        public bool is_html;
        public string fromname = "";
        public string fromaddress = "";
        public string toaddress = "";
        public string cc = "";
        public string bcc = "";
        public string subject = "";
        public string body = "";

        public string send()
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    message.From = new MailAddress(fromaddress, fromname);
                    // MailAddressCollection.Add accepts several comma-separated addresses, so
                    // toaddress, cc and bcc may each hold more than one.
                    message.To.Add(toaddress);
                    if (!string.IsNullOrEmpty(cc))
                    {
                        message.CC.Add(cc);
                    }
                    if (!string.IsNullOrEmpty(bcc))
                    {
                        message.Bcc.Add(bcc);
                    }
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = is_html;
                    SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    client.DeliveryMethod = smtp.DeliveryMethod;
                    if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        string folder = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
                        // A relative pickup folder is placed under the site root, e.g. "mail"
                        // becomes ~/mail. The folder is created because the client writes into it.
                        client.PickupDirectoryLocation = Path.IsPathRooted(folder) ? folder : HostingEnvironment.MapPath("~/" + folder);
                        Directory.CreateDirectory(client.PickupDirectoryLocation);
                    }
                    client.Send(message);
                }
                return "Mail Sent";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
    }
}
