/*
 * Runs EmailWorker the way an engine would. Each test builds an EmailInstruction, turns it into
 * XML for SetInstruction and runs DoWork synchronously. It then checks what the worker's error and
 * finish events left in the shared errors list and finished flag, plus the mail file written to a
 * folder. The SMTP tests read the folder named by the SentMailFolder app setting, and the Outlook
 * test points the OUTLOOK_SENT_ITEMS environment variable at a fresh temp folder. xUnit builds a
 * new class instance per test, so both fields start empty each time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

namespace Workflows.Tests
{
    public class EmailWorkerTests
    {
        /// <summary>
        /// Each entry starts with "fatal: " or "non-fatal: ", so one string comparison checks both
        /// the severity and the message.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// Set true only when the finish event carries an EmailOutput; stays false if the worker
        /// never finishes.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Runs an EmailWorker as an engine does; errors collects its error events as
        /// "fatal|non-fatal: message".
        /// </summary>
        private void Send(EmailInstruction instruction)
        {
            EmailWorker worker = new EmailWorker();
            worker.WorkerErredEvent += (t, type, i, message, isFatal) => errors.Add((isFatal ? "fatal: " : "non-fatal: ") + message);
            worker.WorkerFinishedEvent += (t, type, i, output) => finished = output is EmailOutput;
            // SetInstruction takes XML text, so the instruction is serialised with ToXml and sent
            // under a new ticket.
            worker.SetInstruction(Guid.NewGuid(), instruction.ToXml().ToString(), "workflow", "email");
            worker.DoWork();
        }

        /// <summary>
        /// Adds one real temp attachment and one path that does not exist, so each send should
        /// report exactly one non-fatal attachment error. The guid in the subject lets a test pick
        /// its own mail out of a shared folder. The body uses both placeholder forms, @[Name] and
        /// ${Place}, and each is expected to be filled from BodyPlaceHolders.
        /// </summary>
        private static EmailInstruction Instruction(bool useOutlook)
        {
            string attachment = Path.GetTempFileName();
            File.WriteAllText(attachment, "report");
            return new EmailInstruction
            {
                UseOutlook = useOutlook,
                FromAddress = "engine@example.test",
                ToAddress = "ann@example.test;bob@example.test",
                CC = "carol@example.test",
                Subject = "Report " + Guid.NewGuid(),
                Body = "<p>Hello @[Name], see ${Place}</p>",
                BodyPlaceHolders = new Dictionary<string, string> { { "Name", "Ann" }, { "Place", "Paris" } },
                Attachments = new List<string> { attachment, "/nonexistent/missing.txt" },
                Priority = MailPriority.High,
                SmtpServer = "127.0.0.1"
            };
        }

        [Fact]
        public void SmtpSendsTheMailAndReportsAMissingAttachment()
        {
            EmailInstruction instruction = Instruction(false);
            // The trailing separators leave empty entries, which the header checks below expect to
            // be dropped; To is expected to come out comma-separated.
            instruction.ToAddress += ";";
            instruction.CC += ",";
            Send(instruction);

            Assert.True(finished);
            Assert.Equal(new[] { "non-fatal: Attachment file is not found" }, errors);
            // The folder is resolved under the app's base directory, and Single fails unless
            // exactly one file there contains this subject.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SentMailFolder"]);
            string mail = Directory.GetFiles(folder).Select(File.ReadAllText).Single(m => m.Contains(instruction.Subject));
            Assert.Contains("To: ann@example.test, bob@example.test", mail);
            Assert.Contains("Cc: carol@example.test", mail);
            // High priority is expected to appear as an X-Priority value of 1.
            Assert.Contains("X-Priority: 1", mail);
            Assert.Contains("<p>Hello Ann, see Paris</p>", mail);
            Assert.Contains(Path.GetFileName(instruction.Attachments[0]), mail);
            // Opening with FileShare.None throws if the worker still holds the attachment open, so
            // this checks the file was released after sending.
            File.Open(instruction.Attachments[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void SmtpWithAnUnusableSenderIsAFatalError()
        {
            EmailInstruction instruction = Instruction(false);
            // An invalid sender is expected to give one fatal error and no finish event.
            instruction.FromAddress = "not an address";
            Send(instruction);

            Assert.False(finished);
            Assert.StartsWith("fatal: ", errors.Single());
        }

        [Fact]
        public void OutlookSendsEachExistingAttachmentOnce()
        {
            // A fresh folder per run lets Single find only this test's saved item.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("OUTLOOK_SENT_ITEMS", folder);
            EmailInstruction instruction = Instruction(true);
            instruction.ToAddress += ";";
            Send(instruction);

            Assert.True(finished);
            Assert.Equal(new[] { "non-fatal: Attachment file is not found" }, errors);
            string item = File.ReadAllText(Directory.GetFiles(folder).Single());
            // The Outlook item keeps semicolons in To without the trailing one, maps High to
            // olImportanceHigh and lists only the existing attachment, once.
            Assert.Contains("To: ann@example.test;bob@example.test\nCC: carol@example.test\nSubject: " + instruction.Subject
                + "\nImportance: olImportanceHigh\nAttachments: " + Path.GetFileName(instruction.Attachments[0]) + "\n", item);
            Assert.Contains("<p>Hello Ann, see Paris</p>", item);
        }
    }
}
