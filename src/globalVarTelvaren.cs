using System;
using System.Collections.Generic;

namespace FenvaZo._0_
{
    /// <summary>
    /// Settings and work lists shared by the start and TelvarenConversation. The start fills the
    /// settings and lists before a job runs; the job reports its progress back into the progress
    /// fields.
    /// </summary>
    static class globalVarTelvaren
    {
        // Only "Demo" is ever set, so the 20-messages-a-folder cap always applies.
        public static string licenseType = "Demo";

        public static string outputPath;
        public static string outputFormat;
        public static string nameFormat;

        // Work lists, one entry a root and read by the same position: the root, its folders and
        // loose files, and the count of messages to visit.
        public static List<string> RootFolderList = new List<string>();
        public static List<List<string>> NodeLists = new List<List<string>>();
        public static List<int> countList = new List<int>();

        // Progress and stop.
        public static int fileCount;
        public static int totalFile;
        public static string selectedPath = "";
        public static string completedFile = "";
        public static DateTime startTime;
        public static bool processComplete;
        public static volatile bool stopProcess;

        // Filters; applyFilter turns them on.
        public static bool applyFilter;
        public static bool dateFiltering;
        public static DateTime fromDate;
        public static DateTime toDate;
        public static bool subjectFiltering;
        public static string subjectCondition;
        public static string subjectValue;
        public static bool senderFiltering;
        public static string senderCondition;
        public static string senderValue;
        public static bool reciverFiltering;
        public static string reciverCondition;
        public static string reciverValue;
        public static bool carboncopyFiltering;
        public static string carboncopyCondition;
        public static string carboncopyValue;
        public static bool blindcopyFiltering;
        public static string blindcopyCondition;
        public static string blindcopyValue;
        public static bool applyAttachmentFiltering;
        public static bool saveAttachFile;

        // PST splitting, e.g. "5 MB" or "2 GB".
        public static bool splitFile;
        public static string splitSize;

        // PDF attachment modes.
        public static bool embedAttach;
        public static bool separateAttach;
        public static bool pdfAttach;
        public static bool appendAttach;
        public static bool singlePdf;

        // Upload targets; userList holds one mailbox user a root for the admin upload.
        public static Aspose.Email.Clients.Imap.ImapClient imapClient;
        public static Aspose.Email.Clients.Exchange.WebService.IEWSClient iewsClient;
        public static List<string> userList = new List<string>();
    }
}
