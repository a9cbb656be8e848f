/*
 * Sends one plain-text email over SMTP with TLS from the moment of connection on port 465. It logs
 * in with a password read from the SmtpPassword setting. An empty or null recipient address
 * returns without connecting, and any connection, login or send failure is thrown to the caller.
 */
using MailKit.Net.Smtp;
using MimeKit;

namespace LorroNo.PrintHelper
{
    public class MailHelper
    {
        public static void SendEmail(string name,string address,string title,string content)
        {
            //1、创建邮件容器对象
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            // The using block disposes the client even when Connect, Authenticate or Send throws.
            using (var client = new SmtpClient())
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("示例云打印(noreply)", "noreply@cloudprint.example"));
                message.To.Add(new MailboxAddress(name,address));
                //邮件内容
                message.Subject = title;
                message.Body = new TextPart("plain")
                {
                    Text = content
                };
                // SslOnConnect starts TLS immediately, as port 465 expects, rather than upgrading
                // a plain connection.
                client.Connect("smtp.qiye.aliyun.com", 465, MailKit.Security.SecureSocketOptions.SslOnConnect);
                client.Authenticate("noreply@cloudprint.example", AppSettingHelper.GetSettingString("SmtpPassword"));
                client.Send(message);
                client.Disconnect(true);
            }

        }
        
    }
}
