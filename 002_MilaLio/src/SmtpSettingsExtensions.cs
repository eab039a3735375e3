/*
 * Builds SmtpClient and MailMessage objects from the stored SMTP settings.
 */
using CSBeHereEFModel;
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace MilaLio
{
	public static class SmtpSettingsExtensions
	{
		/// <summary>
		/// The stored password bytes are decoded as UTF-16 text for the credential.
		/// </summary>
		public static SmtpClient CreateClient(this smtpsetting smtp)
			=> new SmtpClient
			{
				Host = smtp.host,
				Port = smtp.port,
				Credentials = new NetworkCredential(smtp.username, Encoding.Unicode.GetString(smtp.password)),
				EnableSsl = smtp.usessl
			};
		public static MailMessage GetMessage(this smtpsetting smtp, string recipient)
		{
			var sender = new MailAddress(smtp.senderemail, smtp.sendername);
			var rec = new MailAddress(recipient);
			var msg = new MailMessage(sender, rec);
			// The Message-Id takes a fresh GUID and the sender's host, as in <guid@host>.
			msg.Headers.Add("Message-Id", string.Format("<{0}@{1}>", Guid.NewGuid(), sender.Host));
			return msg;
		}
	}
}
