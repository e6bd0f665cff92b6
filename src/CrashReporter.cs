/*
 * Shows a window listing the crash files next to a box for the user's description. Send mails that
 * description as the body, with each file attached, using the SMTP settings that GetConfig reads
 * from UserConfig.cfg. Don't Send only closes the window. The window title also serves as the mail
 * subject.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Windows.Forms;

namespace Acclimate_Crash_Reporter
{
    /// <summary>
    /// The window that mails the crash folder's files, with the user's description, to the developer.
    /// </summary>
    public class CrashReporter : Form
    {
        private readonly string[] files;
        private readonly UserConfig config;
        private TextBox descriptionBox;

        public CrashReporter(string title, string[] files, UserConfig config, string directory)
        {
            this.files = files;
            this.config = config;
            // files must be stored before this call, because InitializeComponent reads it to fill
            // the list with file names.
            InitializeComponent();
            Text = title;
        }

        /// <summary>
        /// Reads UserConfig.cfg beside the executable: one field=value a line.
        /// </summary>
        public static UserConfig GetConfig()
        {
            // Held as object so SetValue writes into the same instance that is returned, which
            // matters if UserConfig is a value type.
            object config = new UserConfig();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserConfig.cfg"))) {
                // pair[0] must name a public field of UserConfig, and pair[1] is converted to that
                // field's type; for example, the text of a port line becomes an int.
                string[] pair = line.SplitSingle('=');
                FieldInfo field = typeof(UserConfig).GetField(pair[0]);
                field.SetValue(config, Convert.ChangeType(pair[1], field.FieldType));
            }
            return (UserConfig)config;
        }

        private void InitializeComponent()
        {
            descriptionBox = new TextBox { Multiline = true, Width = 460, Height = 120 };
            var fileList = new ListBox { Width = 460 };
            fileList.Items.AddRange(files.Select(Path.GetFileName).ToArray());
            var sendButton = new Button { Text = Strings.Send };
            sendButton.Click += SendButton_Click;
            var dontSendButton = new Button { Text = Strings.Dont_Send };
            dontSendButton.Click += (s, e) => Close();
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            layout.Controls.AddRange(new Control[] {
                new Label { Text = Strings.Crash_Msg, AutoSize = true },
                descriptionBox, fileList, sendButton, dontSendButton
            });
            Controls.Add(layout);
            Width = 500;
            Height = 360;
        }

        /// <summary>
        /// Mails the description and the files; closes on success, shows the error on failure.
        /// </summary>
        private void SendButton_Click(object sender, EventArgs e)
        {
            // Failures while building attachments or sending land in the catch, which shows the
            // message and leaves the window open so the user can try again.
            try {
                using (var message = new MailMessage(config.senderMail, config.receiverMail, Text, descriptionBox.Text))
                using (var client = new SmtpClient(config.smtpSever, config.smtpPort)) {
                    foreach (string file in files)
                        message.Attachments.Add(new Attachment(file));
                    client.EnableSsl = config.useSSL;
                    client.Credentials = new NetworkCredential(config.senderMail, config.senderPassword);
                    client.Send(message);
                }
                Close();
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
