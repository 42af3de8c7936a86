// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a host
// program these machines lack. It holds only the members EmailWorker calls; Send writes the item
// as a text file into the sent-items folder that OUTLOOK_SENT_ITEMS names, else
// <temp>/outlook-sent-items.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlAttachmentType { olByValue = 1 }

    public interface Application
    {
        NameSpace GetNamespace(string type);
        object CreateItem(OlItemType itemType);
    }

    public class ApplicationClass : Application
    {
        /// <summary>
        /// The type argument is ignored in this stub; Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type) { return new NameSpace(); }
        public object CreateItem(OlItemType itemType) { return new MailItem(); }
    }

    public class NameSpace
    {
        /// <summary>
        /// Logon does nothing in this stub, whereas Outlook logs on to the given profile.
        /// </summary>
        public void Logon(object profile, object password, object showDialog, object newSession) { }
    }

    public class Recipients : List<string>
    {
    }

    public class Attachments : List<string>
    {
        public void Add(object source, object type, object position, object displayName)
        {
            if (!File.Exists((string)source))
                throw new FileNotFoundException("Cannot find this file.", (string)source);
            base.Add((string)displayName ?? Path.GetFileName((string)source));
        }
    }

    public class MailItem
    {
        public OlBodyFormat BodyFormat { get; set; }
        public OlImportance Importance { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        public string CC { get; set; }
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();

        /// <summary>
        /// Display shows nothing in this stub, whereas Outlook opens the item's window.
        /// </summary>
        public void Display(object modal) { }

        public void Send()
        {
            string folder = Environment.GetEnvironmentVariable("OUTLOOK_SENT_ITEMS")
                ?? Path.Combine(Path.GetTempPath(), "outlook-sent-items");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".txt"),
                "To: " + string.Join(";", Recipients) + "\nCC: " + CC + "\nSubject: " + Subject
                + "\nImportance: " + Importance + "\nAttachments: " + string.Join(";", Attachments)
                + "\n\n" + HTMLBody);
        }
    }
}
