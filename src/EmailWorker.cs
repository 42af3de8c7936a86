/*
 * Sends one HTML email described by an EmailInstruction, either through an automated Outlook
 * instance or through an SMTP server, picked by the instruction's UseOutlook flag. WorkerBase
 * supplies the instruction and calls StartWork from DoWork or on a new thread. StartWork picks the
 * path; on success it stores an empty EmailOutput and raises the finished event, and any exception
 * ends in the error event instead. Both paths fill in body placeholders the same way and report
 * each missing attachment through the error event, then send without it.
 */
using System;
using System.Net.Mail;
using System.Reflection;

using DO.Workflows;

namespace BLL.Workflows
{
    public class EmailWorker : WorkerBase
    {
        private EmailInstruction _Instruction;
        private EmailOutput _Output;


        #region "Overriden method and members"

        public override InstructionBase Instruction
        {
            get { return _Instruction; }
            // A non-null instruction of another type makes this cast throw InvalidCastException;
            // SetInstruction builds its instance from InstructionType, which always matches.
            set { _Instruction = (EmailInstruction)value; }
        }

        public override ResultBase Output
        {
            // Null until StartWork succeeds; each successful run replaces it with a new
            // EmailOutput.
            get { return _Output; }
        }

        public override Type ComponentType
        {
            get { return typeof(EmailComponent); }
        }

        public override Type InstructionType
        {
            get { return typeof(EmailInstruction); }
        }

        /// <summary>
        /// These override the abstract events of WorkerBase, so only this class raises them:
        /// StartWork and the two send methods.
        /// </summary>
        public override event WorkerFinished WorkerFinishedEvent;
        public override event WorkerHasError WorkerErredEvent;
        public override event WorkerStatusChanged WorkerStatusChangedEvent;

        protected override void StartWork()
        {
            try
            {
                // An exception from either send method lands in the catch below, so the finished
                // event fires only after the send call has returned.
                if (_Instruction.UseOutlook) // via Outlook Interop
                    this.SendEmailViaOutlook();
                else // via Smtp class
                    this.SendEmailUsingSmtp();

                this._Output = new EmailOutput();
                // Output is assigned before the event is raised, so handlers that read Output see
                // the new result.
                if (WorkerFinishedEvent != null) WorkerFinishedEvent(this.JobTicket, this.GetType(), this.Instruction, this.Output);
            }
            catch (Exception ex)
            {
                // Passes only the exception's message and true, whereas the missing-attachment
                // reports below pass false and the send goes on.
                if (WorkerErredEvent != null) WorkerErredEvent(this.JobTicket, this.GetType(), this.Instruction, ex.Message, true);
            }
        }

        #endregion

        private void SendEmailViaOutlook()
        {
            Microsoft.Office.Interop.Outlook.Application app = new Microsoft.Office.Interop.Outlook.ApplicationClass();
            // Logs on to the MAPI namespace; Missing.Value leaves the optional profile and
            // password arguments unspecified, and the two trues are ShowDialog and NewSession.
            app.GetNamespace("mapi").Logon(Missing.Value, Missing.Value, true, true);

            Microsoft.Office.Interop.Outlook.MailItem mi = (Microsoft.Office.Interop.Outlook.MailItem)app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            mi.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML;

            // Shows the new item's window without blocking, before its fields are filled in.
            mi.Display(false);  
            // Normal is the starting value; only High and Low from MailPriority change it, so any
            // other priority sends as normal.
            mi.Importance = Microsoft.Office.Interop.Outlook.OlImportance.olImportanceNormal;
            if (_Instruction.Priority == System.Net.Mail.MailPriority.High)
            {
                mi.Importance = Microsoft.Office.Interop.Outlook.OlImportance.olImportanceHigh;
            }
            else if (_Instruction.Priority == System.Net.Mail.MailPriority.Low)
            {
                mi.Importance = Microsoft.Office.Interop.Outlook.OlImportance.olImportanceLow;
            }

            // 2nd -- subject
            mi.Subject = _Instruction.Subject;

            // 3rd -- body
            string body = _Instruction.Body;
            if (_Instruction.BodyPlaceHolders != null)
            {
                if (_Instruction.BodyPlaceHolders.Count > 0)
                {                    
                    // Each key is replaced in two syntaxes: with key "Name" and value "Ann", both
                    // "@[Name]" and "${Name}" become "Ann", and a null value erases the token.
                    // Tokens whose key is not in the dictionary stay in the body unchanged.
                    foreach (string key in _Instruction.BodyPlaceHolders.Keys)
                    {
                        string value = _Instruction.BodyPlaceHolders[key] ?? string.Empty;
                        body = body.Replace("@[" + key + "]", value);
                        body = body.Replace("${" + key + "}", value);                        
                    }
                }

            }
            mi.HTMLBody = body;
            
            // 4th -- recipients
            string[] toAddresses = _Instruction.ToAddress.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string address in toAddresses)
                mi.Recipients.Add(address);

            // 5th -- CC
            if (!string.IsNullOrEmpty(_Instruction.CC))
            {
                // The pieces are joined again with semicolons into Outlook's single CC string.
                string[] ccAddresses = _Instruction.CC.Split(',', ';');
                foreach (string ccAddress in ccAddresses)
                    mi.CC = string.IsNullOrEmpty(mi.CC) ? ccAddress : mi.CC + ";" + ccAddress;
            }

            // 6th -- Attachment via accepted paths
            if (_Instruction.Attachments != null)
            {
                if (_Instruction.Attachments.Count > 0)
                {
                    // A 1-based counter, raised only for files that exist and passed as each
                    // attachment's position.
                    int attachmentPositionInEmailBody = 0;

                    foreach (string attachmentPath in _Instruction.Attachments)
                    {
                        // An empty or missing path is reported with false and skipped rather than
                        // thrown, so the email still goes out without that file.
                        if (string.IsNullOrEmpty(attachmentPath) || !System.IO.File.Exists(attachmentPath))
                        {
                            string message = "Attachment file is not found";
                            // telling workflow that this attachment file not found..
                            if (WorkerErredEvent != null) WorkerErredEvent(this.JobTicket, this.GetType(), this._Instruction, message, false);  
                        }
                        else
                        { 
                            attachmentPositionInEmailBody++;
                            mi.Attachments.Add(attachmentPath,
                                Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue,
                                attachmentPositionInEmailBody,
                                System.IO.Path.GetFileName(attachmentPath));
                        }
                    }
                }
            }

            // Not wrapped in a try, so a send failure reaches StartWork's catch.
            mi.Send();
        }

        private void SendEmailUsingSmtp()
        {
            using MailMessage mailMessage = new MailMessage();
            // Mono's MailMessage.Dispose leaves the attachments open, so they are disposed as well.
            using AttachmentCollection attachments = mailMessage.Attachments;
            // The MailAddress constructor throws for a null, empty or malformed address, which
            // StartWork reports as an error before anything is sent.
            mailMessage.From = new MailAddress(_Instruction.FromAddress);

            // 2nd -- recipients
            string[] toAddresses = _Instruction.ToAddress.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string address in toAddresses)
                mailMessage.To.Add(new MailAddress(address));
                
            // 3nd -- CC
            if (!string.IsNullOrEmpty(_Instruction.CC))
            {
                string[] ccAddresses = _Instruction.CC.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ccAddress in ccAddresses)
                    mailMessage.CC.Add(new MailAddress(ccAddress));
            }

            // 4rd -- subject
            mailMessage.Subject = _Instruction.Subject;
            
            // 5th -- body
            string body = _Instruction.Body;
            if (_Instruction.BodyPlaceHolders != null)
            {
                if (_Instruction.BodyPlaceHolders.Count > 0)
                {                    
                    foreach (string key in _Instruction.BodyPlaceHolders.Keys)
                    {
                        string value = _Instruction.BodyPlaceHolders[key];
                        if (value == null) value = string.Empty;
                        body = body.Replace("@[" + key + "]", value);
                        body = body.Replace("${" + key + "}", value);                        
                    }
                }

            }
            mailMessage.Body = body;

            // The instruction's MailPriority is passed through as is, unlike the Outlook path,
            // which maps it to an importance.
            mailMessage.Priority = _Instruction.Priority;
            mailMessage.IsBodyHtml = true;
            
            using SmtpClient smtpClient = new SmtpClient(_Instruction.SmtpServer);
            
            // Without this flag the client is given no credentials.
            if (_Instruction.RequireAuthentication)
                smtpClient.Credentials = new System.Net.NetworkCredential(_Instruction.UserName, _Instruction.Password);

            // Raised once, before attachments are added and the message is sent.
            if (WorkerStatusChangedEvent != null) WorkerStatusChangedEvent(this.JobTicket, this.GetType(), this.Instruction, this.WorkflowName, this.ComponentName, "Sending email message...", 15);       
            
            if (_Instruction.EnableSSL)
                smtpClient.EnableSsl = true;

            // add attachments..
            if (_Instruction.Attachments != null )
            {
                if (_Instruction.Attachments.Count > 0)
                {
                    foreach (string attachmentPath in _Instruction.Attachments)
                    {
                        // Same rule as the Outlook path: a missing file is reported with false and
                        // skipped, and sending continues.
                        if (string.IsNullOrEmpty(attachmentPath) || !System.IO.File.Exists(attachmentPath))
                        {
                            string message = "Attachment file is not found";
                            // telling workflow that this attachment file not found..
                            if (WorkerErredEvent != null) WorkerErredEvent(this.JobTicket, this.GetType(), this._Instruction, message, false);
                        }
                        else
                        {
                            // Attachment(path) opens the file; it stays open until the attachments
                            // collection is disposed when this method ends.
                            mailMessage.Attachments.Add(new Attachment(attachmentPath));
                        }
                    }
                }
            }

            // The message, its attachments and the client are disposed when this method ends, sent
            // or not, which closes the attached files and the connection.
            smtpClient.Send(mailMessage);
        }
    }
}
