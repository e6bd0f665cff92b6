/*
 * Holds SMTP mail settings and the build label that Program writes into Crash.report.
 */
namespace Acclimate_Crash_Reporter
{
    public struct UserConfig
    {
        public string smtpSever;
        public int smtpPort;
        public bool useSSL;
        public string senderMail;
        public string senderPassword;
        public string receiverMail;

        public string originalBuild;
    }
}
