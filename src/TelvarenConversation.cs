/*
 * Converts folders of .eml and .emlx files into PST, MSG, EML, EMLX, HTML, MHT, DOC, RTF, MBOX or
 * PDF output on disk, or appends them to an IMAP mailbox or to an Exchange mailbox over EWS. Each
 * entry point steps through the selected roots, with folderPos as a shared index into the parallel
 * per-root lists in globalVarTelvaren. A directory entry is handled as a batch of its own mail
 * files, and any other entry as one message file. Every loaded message passes FilterMessage first;
 * file outputs then take their name from filenameCreation, cut to 80 characters and given a "(n)"
 * suffix on collision. Progress flows out through the totalFile, fileCount, selectedPath and
 * completedFile fields, stopProcess is polled between roots, entries and files, and
 * processComplete is raised when a run finishes or is stopped.
 */
using Aspose.Email;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using FenvaZo._0_;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace FenvaZo._0_
{
    /// <summary>
    /// Runs one conversion or upload over the folders chosen in globalVarTelvaren. Every method walks
    /// RootFolderList together with NodeLists and countList by folderPos, and reports progress
    /// through globalVarTelvaren. State lives in static fields, so only one conversion may run at a
    /// time.
    /// </summary>
    class TelvarenConversation
    {
        /// <summary>
        /// Output root of the current run, rebuilt at the start of each method as
        /// outputPath\ProductName_timestamp\outputFormat/ with a trailing forward slash. Output
        /// paths are formed by plain string concatenation onto it, so a segment added directly
        /// after it needs no leading separator.
        /// </summary>
        public static string savePath = null;
        /// <summary>
        /// Used only by the PDF run. It is reset to false for each root and set to true as soon as
        /// a non-directory entry is reached, which then starts the combined root-level PDF after
        /// that root's entries.
        /// </summary>
        public static bool isFile;
        /// <summary>
        /// Name used for the current root in every kind of output (PST name, output folder, mbox
        /// name, IMAP or EWS folder). It is the last backslash-separated segment of the root path,
        /// or only the drive letter when the path holds a single backslash: "E:\" gives "E" and
        /// "D:\Mail\Archive" gives "Archive".
        /// </summary>
        public static string rootFolderName;
        /// <summary>
        /// Relative location of the current directory entry, and its form depends on the method. In
        /// the PST run it is the text after the root path. In the file, MBOX, PDF and IMAP runs it
        /// is rootFolderName plus that text. In the Exchange runs it is the text after the root
        /// path and its slash.
        /// </summary>
        public static string folderPath;
        /// <summary>
        /// Sender address used in file names, set per message. Reading From.Address on a message
        /// with no From throws a NullReferenceException, and the catch blocks then put a fixed
        /// fallback text here instead.
        /// </summary>
        public static string fromAddress;
        /// <summary>
        /// Base name of the file being written, without extension. It is cut to 80 characters
        /// before any "(n)" collision suffix is added, so a suffixed name can be longer than 80.
        /// </summary>
        public static string fileName;
        /// <summary>
        /// String form of the To collection, used by the recipient filter; only FilterMessage
        /// writes and reads it.
        /// </summary>
        public static string reciverAddress;
        /// <summary>
        /// Scratch folder under the user's temp directory, named after the product. The DOC and RTF
        /// runs stage each message's HTML here, the PDF run keeps a per-root subfolder of HTML
        /// bodies and attachments, and MergeAttachment stages a copy of the PDF it rewrites.
        /// </summary>
        public static string tempPath = Path.GetTempPath() + System.Windows.Forms.Application.ProductName + "\\";
        /// <summary>
        /// Message currently being processed; each load overwrites it, and the naming and saving
        /// steps read it.
        /// </summary>
        public static MailMessage mailMessage = null;
        /// <summary>
        /// Exchange folder that receives the current directory's messages. The restore loops set it
        /// to the root folder or to null before searching, and the subFolderChecking helpers fill
        /// it during their recursive search; it stays null when no folder matches.
        /// </summary>
        public static Aspose.Email.Clients.Exchange.ExchangeFolderInfo exchngeFolderInfo = null;
        /// <summary>
        /// EWS client used only by the admin restore and its folder helper. It is copied from
        /// globalVarTelvaren.iewsClient at the start of that run, so the helper's calls go through
        /// the same client that carries the impersonation.
        /// </summary>
        public static Aspose.Email.Clients.Exchange.WebService.IEWSClient iewsClient = null;
        /// <summary>
        /// Messages handled in the current directory, or among loose files since the last directory
        /// entry. It is reset per root and per directory entry, and compared with 20 for the Demo
        /// licence cap.
        /// </summary>
        public static int itemsCount;
        /// <summary>
        /// Index of the current root in RootFolderList's parallel lists (NodeLists, countList, and
        /// userList in the admin restore). It starts at 0 in every run and grows by one after each
        /// root, so those lists must be in the same order as RootFolderList.
        /// </summary>
        public static int folderPos;

        /// <summary>
        /// Writes one Unicode PST per root, named after it, holding the predefined IPM folders and
        /// a top folder with the root's directory tree; messages are converted to MAPI form and
        /// added to the folder that matches their directory. With splitFile on, a new numbered part
        /// is started whenever the current part's file has reached splitSize, and writing continues
        /// there.
        /// </summary>
        public static void TelvarenPstConversation()
        {
            // Sets the Aspose.Email licence from the file name "Aspose.Email.lic" before any
            // message is loaded or written; every run in this class begins the same way.
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            string tempPstName = null;
            // Run-wide state starts here: folderPos walks the roots, pstSerial numbers the split
            // parts of the current root, and maxLength keeps the last parsed split size.
            folderPos = 0;
            int pstSerial = 0;
            FileInfo pstFile = null;
            PersonalStorage personalStorage = null;

            Aspose.Email.Storage.Pst.FolderInfo saveFolderInfo = null;
            Aspose.Email.Storage.Pst.FolderInfo subSaveFolderInfo = null;
            Aspose.Email.Mapi.MapiMessage mapiMessage;
            double maxLength = 0;
            // Example: outputPath "D:\Out", product "App" and format "PST" for a run started at
            // 14:07:09 give "D:\Out\App_dd-MM-yy 14-07-09-PM\PST/", with the date in that pattern.
            // Runs started within the same second share the folder. The tt part is the culture's
            // AM/PM designator.
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            // CreateDirectory builds every missing level, so the timestamped run folder and its
            // format folder appear together.
            Directory.CreateDirectory(savePath);

            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                // A stop request is seen here between roots. The remaining roots are skipped, and
                // the run still ends by setting processComplete.
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                // Per-root progress reset. fileCount counts the messages written against
                // totalFile, which is this root's entry in countList, and startTime is stamped
                // anew for each root.
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                // Counting backslashes decides the naming rule. A drive root has no folder name to
                // take, so its letter is used, and the PST file and top folder both get that
                // letter.
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                tempPstName = rootFolderName;
                pstSerial = 0;
                // Picks a PST name not yet used in this run folder. If "Archive.pst" exists, for
                // example when two roots end in the same segment, "Archive_1.pst", "Archive_2.pst"
                // and so on are tried, and the first missing one is used.
                if (File.Exists(savePath + tempPstName + ".pst"))
                {
                    int v = 1;
                    while (File.Exists(savePath + tempPstName + "_" + v + ".pst"))
                    {
                        v++;
                    }
                    tempPstName = tempPstName + "_" + v;
                }
                // This part and every split part are created in the Unicode PST format.
                personalStorage = PersonalStorage.Create(savePath + tempPstName + ".pst", Aspose.Email.Storage.Pst.FileFormatVersion.Unicode);
                // Each CreatePredefinedFolder call adds one standard folder. saveFolderInfo is
                // overwritten by every call and only gets its real target at the root-folder
                // lookup that follows.
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Inbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Inbox);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Calender", Aspose.Email.Storage.Pst.StandardIpmFolder.Appointments);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Contacts", Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Drafts", Aspose.Email.Storage.Pst.StandardIpmFolder.Drafts);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Journal", Aspose.Email.Storage.Pst.StandardIpmFolder.Journal);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Notes", Aspose.Email.Storage.Pst.StandardIpmFolder.Notes);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Outbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Outbox);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("SentItems", Aspose.Email.Storage.Pst.StandardIpmFolder.SentItems);
                saveFolderInfo = personalStorage.CreatePredefinedFolder("Tasks", Aspose.Email.Storage.Pst.StandardIpmFolder.Tasks);

                // The root's own top-level folder receives the messages. GetSubFolder returns null
                // when it is missing, and the folder is then added, so later lookups by this name
                // find it.
                saveFolderInfo = personalStorage.RootFolder.GetSubFolder(rootFolderName);
                if (saveFolderInfo == null)
                {
                    saveFolderInfo = personalStorage.RootFolder.AddSubFolder(rootFolderName);
                }
                // ToArray takes a copy of this root's entry list, so the loop walks a fixed
                // sequence even if the list changes during the run.
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    // Each entry is classified by its attributes on disk at this moment. A
                    // directory is a batch of mail files and anything else is one message file; a
                    // path that no longer exists makes GetAttributes throw.
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // Replace removes the root path text from the entry. The root directory
                        // itself gives "", so its files go straight into the top folder, and
                        // "D:\Mail\Archive/2019/Q1" gives "/2019/Q1". The split that follows
                        // relies on forward slashes after the root.
                        folderPath = i.Replace(item, "");
                        if (folderPath != "")
                        {
                            string[] paths = folderPath.Split('/');
                            // Walks the relative path one level at a time from the top folder. An
                            // existing level is reused, and a level is added when GetSubFolder
                            // returns null. The empty part before the leading slash is skipped,
                            // and saveFolderInfo ends on the deepest level.
                            foreach (var p in paths)
                            {
                                if (p != "")
                                {
                                    subSaveFolderInfo = saveFolderInfo.GetSubFolder(p);
                                    if (subSaveFolderInfo == null)
                                    {
                                        saveFolderInfo = saveFolderInfo.AddSubFolder(p);
                                    }
                                    else
                                    {
                                        saveFolderInfo = subSaveFolderInfo;
                                    }
                                }
                            }
                        }
                        // Only files directly inside this directory are taken, because GetFiles
                        // without a search option does not recurse; subdirectories arrive as their
                        // own entries. The suffix test is case-sensitive, so ".EML" files are not
                        // picked up.
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            // The Demo cap applies per directory because itemsCount is reset for
                            // each directory entry. After 20 messages pass the filter, the rest of
                            // that directory is skipped.
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            // A file that fails to load throws here. Nothing in this method
                            // catches it, so the run stops at that point without reaching
                            // processComplete.
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                if (globalVarTelvaren.splitFile)
                                {
                                    // Locates the part currently being written: the first part has
                                    // the plain name, and later parts carry "(n)".
                                    if (pstSerial == 0)
                                    {
                                        pstFile = new FileInfo(savePath + "\\" + tempPstName + ".pst");
                                    }
                                    else
                                    {
                                        pstFile = new FileInfo(savePath + "\\" + tempPstName + "(" + pstSerial + ").pst");
                                    }
                                    //max file length checking
                                    if (globalVarTelvaren.splitSize.Contains("MB"))
                                    {
                                        maxLength = Convert.ToDouble(globalVarTelvaren.splitSize.Replace(" MB", "")) * 1024 * 1024;
                                    }
                                    else if (globalVarTelvaren.splitSize.Contains("GB"))
                                    {
                                        maxLength = Convert.ToDouble(globalVarTelvaren.splitSize.Replace(" GB", "")) * 1024 * 1024 * 1024;
                                    }
                                    // The size on disk is checked before the message is added. A
                                    // part therefore closes only after it has reached the limit,
                                    // and it may be larger than the limit by the last message
                                    // written to it.
                                    if (pstFile.Length >= maxLength)
                                    {
                                        // Rolling over: the current part is disposed so its file
                                        // is closed, and the next part, "Archive(1).pst",
                                        // "Archive(2).pst" and so on, is created with the same
                                        // predefined folders and top folder as the first.
                                        pstSerial += 1;
                                        personalStorage.Dispose();
                                        personalStorage = PersonalStorage.Create(savePath + tempPstName + "(" + pstSerial + ").pst", Aspose.Email.Storage.Pst.FileFormatVersion.Unicode);
                                        // Only split parts get the root name as their store
                                        // display name; the first part keeps whatever display name
                                        // PersonalStorage.Create gives it.
                                        personalStorage.Store.ChangeDisplayName(rootFolderName);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Inbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Inbox);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Calender", Aspose.Email.Storage.Pst.StandardIpmFolder.Appointments);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Contacts", Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Drafts", Aspose.Email.Storage.Pst.StandardIpmFolder.Drafts);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Journal", Aspose.Email.Storage.Pst.StandardIpmFolder.Journal);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Notes", Aspose.Email.Storage.Pst.StandardIpmFolder.Notes);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Outbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Outbox);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("SentItems", Aspose.Email.Storage.Pst.StandardIpmFolder.SentItems);
                                        saveFolderInfo = personalStorage.CreatePredefinedFolder("Tasks", Aspose.Email.Storage.Pst.StandardIpmFolder.Tasks);
                                        saveFolderInfo = personalStorage.RootFolder.GetSubFolder(rootFolderName);
                                        if (saveFolderInfo == null)
                                        {
                                            saveFolderInfo = personalStorage.RootFolder.AddSubFolder(rootFolderName);
                                        }
                                    }
                                }
                                // The message is converted to MAPI form for the PST, and its flags
                                // are set to the enum's default value before it is added to the
                                // folder chosen above.
                                mapiMessage = Aspose.Email.Mapi.MapiMessage.FromMailMessage(mailMessage);
                                mapiMessage.SetMessageFlags(default(Aspose.Email.Mapi.MapiMessageFlags));
                                saveFolderInfo.AddMessage(mapiMessage);
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                        // Points the target back at the top folder after each directory. The next
                        // entry's relative path is then resolved from the top rather than beneath
                        // the folder just filled, and loose files that follow land in the top
                        // folder.
                        saveFolderInfo = personalStorage.RootFolder.GetSubFolder(rootFolderName);
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            // For a loose file, the Demo cap ends the whole entry loop for this
                            // root, not just this file. Here itemsCount keeps counting across
                            // consecutive loose files until a directory entry resets it.
                            break;
                        }
                        // A non-directory entry is loaded as a message whatever its extension. It
                        // goes into the folder saveFolderInfo points at, which is the top folder
                        // at this point.
                        mailMessage = MailMessage.Load(i);
                        if (FilterMessage(mailMessage))
                        {
                            // Loose files go through the same split check. They share pstSerial
                            // and maxLength with directory files, so they continue in whichever
                            // part is current.
                            if (globalVarTelvaren.splitFile)
                            {
                                if (pstSerial == 0)
                                {
                                    pstFile = new FileInfo(savePath + "\\" + tempPstName + ".pst");
                                }
                                else
                                {
                                    pstFile = new FileInfo(savePath + "\\" + tempPstName + "(" + pstSerial + ").pst");
                                }
                                //max file length checking
                                if (globalVarTelvaren.splitSize.Contains("MB"))
                                {
                                    maxLength = Convert.ToDouble(globalVarTelvaren.splitSize.Replace(" MB", "")) * 1024 * 1024;
                                }
                                else if (globalVarTelvaren.splitSize.Contains("GB"))
                                {
                                    maxLength = Convert.ToDouble(globalVarTelvaren.splitSize.Replace(" GB", "")) * 1024 * 1024 * 1024;
                                }
                                if (pstFile.Length >= maxLength)
                                {
                                    pstSerial += 1;
                                    personalStorage.Dispose();
                                    personalStorage = PersonalStorage.Create(savePath + tempPstName + "(" + pstSerial + ").pst", Aspose.Email.Storage.Pst.FileFormatVersion.Unicode);
                                    personalStorage.Store.ChangeDisplayName(rootFolderName);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Inbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Inbox);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Calender", Aspose.Email.Storage.Pst.StandardIpmFolder.Appointments);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Contacts", Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Drafts", Aspose.Email.Storage.Pst.StandardIpmFolder.Drafts);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Journal", Aspose.Email.Storage.Pst.StandardIpmFolder.Journal);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Notes", Aspose.Email.Storage.Pst.StandardIpmFolder.Notes);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Outbox", Aspose.Email.Storage.Pst.StandardIpmFolder.Outbox);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("SentItems", Aspose.Email.Storage.Pst.StandardIpmFolder.SentItems);
                                    saveFolderInfo = personalStorage.CreatePredefinedFolder("Tasks", Aspose.Email.Storage.Pst.StandardIpmFolder.Tasks);
                                    saveFolderInfo = personalStorage.RootFolder.GetSubFolder(rootFolderName);
                                    if (saveFolderInfo == null)
                                    {
                                        saveFolderInfo = personalStorage.RootFolder.AddSubFolder(rootFolderName);
                                    }
                                }
                            }
                            mapiMessage = Aspose.Email.Mapi.MapiMessage.FromMailMessage(mailMessage);
                            mapiMessage.SetMessageFlags(default(Aspose.Email.Mapi.MapiMessageFlags));
                            saveFolderInfo.AddMessage(mapiMessage);
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                // These lines also run when a stop request ended the entry loop early, so the
                // partial PST is disposed and the root is still reported as completed. Disposing
                // closes the last part of this root before the next root opens its own PST.
                folderPos = folderPos + 1;
                personalStorage.Dispose();
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                // Waits one second after each root, the last one included, before moving on.
                Thread.Sleep(1000);
            }
            // Set after the last PST was disposed. It is also set when a stop request cut the run
            // short.
            globalVarTelvaren.processComplete = true;
        }
        /// <summary>
        /// Saves each message as its own MSG file, mirroring the root's directory tree below a
        /// folder named after the root. Loose files go straight into that root folder.
        /// </summary>
        public static void TelvarenMsgConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                // The root's output folder is created before any message is looked at, so it
                // exists even when every message is filtered out.
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // Example: root "D:\Mail\Archive" with entry "D:\Mail\Archive/2019/Q1"
                        // gives "Archive/2019/Q1", and the root entry itself gives "Archive".
                        // CreateDirectory then builds each missing level below savePath, so even
                        // an empty directory appears in the output.
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                // A message without a From makes this read throw. The catch
                                // substitutes a fixed text, so naming formats that include the
                                // sender still get a value.
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                // The date goes in as DateTime.ToString() in the current culture,
                                // and filenameCreation splits its date part. Subject and sender
                                // are passed as they are read.
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                // Long names keep only their first 80 characters. Depending on the
                                // naming format, this can cut into the date, the sender or the
                                // subject.
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                // Collision rule: if "Name.msg" already exists in the target
                                // folder, "Name(1).msg", "Name(2).msg" and so on are tried, and
                                // the first missing number is used, so earlier output of this run
                                // is kept.
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".msg"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").msg"))
                                    {
                                        x++;
                                    }
                                    // DefaultMsg writes the message in MSG form at the chosen
                                    // path.
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + "(" + x + ").msg", Aspose.Email.SaveOptions.DefaultMsg);
                                }
                                else
                                {
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + ".msg", Aspose.Email.SaveOptions.DefaultMsg);
                                }
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            // The Demo cap on a loose file stops the rest of this root's entries,
                            // as in the PST run.
                            break;
                        }
                        // Loose files are saved directly in the root's output folder. They follow
                        // the same naming and collision rule, checked against that folder.
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".msg"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").msg"))
                                {
                                    x++;
                                }
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + "(" + x + ").msg", Aspose.Email.SaveOptions.DefaultMsg);
                            }
                            else
                            {
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + ".msg", Aspose.Email.SaveOptions.DefaultMsg);
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                // Bookkeeping after each root matches the PST run, except that there is no storage
                // to close.
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            // Raised after the last root, or once a stop request has ended the loop.
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Same flow as the MSG run, except that each message is written as an .eml file through
        /// the default EML save options.
        /// </summary>
        public static void TelvarenEmlConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // Directories below the root become matching folders under the root's
                        // output folder. Each folder is created before its files are read, so a
                        // directory with no passing messages still appears.
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".eml"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").eml"))
                                    {
                                        x++;
                                    }
                                    // DefaultEml writes the message in its MIME form with the
                                    // suffixed name.
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + "(" + x + ").eml", Aspose.Email.SaveOptions.DefaultEml);
                                }
                                else
                                {
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + ".eml", Aspose.Email.SaveOptions.DefaultEml);
                                }

                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            // A loose file at the Demo cap ends this root's entry loop; the next
                            // root starts with itemsCount reset to 0.
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            // Loose-file collisions are checked in the root's output folder,
                            // separately from the directory folders below it.
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".eml"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").eml"))
                                {
                                    x++;
                                }
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + "(" + x + ").eml", Aspose.Email.SaveOptions.DefaultEml);
                            }
                            else
                            {
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + ".eml", Aspose.Email.SaveOptions.DefaultEml);
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Same flow as the EML run. Files get the .emlx extension, but their content is written
        /// with the EML save options.
        /// </summary>
        public static void TelvarenEmlxConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                // Collisions are checked against .emlx names, the extension this
                                // run writes.
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".emlx"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").emlx"))
                                    {
                                        x++;
                                    }
                                    // The EML save options apply here, so only the extension
                                    // differs from the EML run's output.
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + "(" + x + ").emlx", Aspose.Email.SaveOptions.DefaultEml);
                                }
                                else
                                {
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + ".emlx", Aspose.Email.SaveOptions.DefaultEml);
                                }
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            // Loose files take the same .emlx naming and collision rule in the
                            // root's output folder.
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".emlx"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").emlx"))
                                {
                                    x++;
                                }
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + "(" + x + ").emlx", Aspose.Email.SaveOptions.DefaultEml);
                            }
                            else
                            {
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + ".emlx", Aspose.Email.SaveOptions.DefaultEml);
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Writes each message as an HTML page, and saves each of its attachments as a separate
        /// file in an Attachments folder beside the pages of its directory.
        /// </summary>
        public static void TelvarenHtmlConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            // WriteHeader puts the message's header fields into the page and RenderCalendarEvent
            // renders calendar content. One options object serves every message of the run.
            Aspose.Email.HtmlSaveOptions htmlOptions = new Aspose.Email.HtmlSaveOptions
            {
                HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader |
                                    Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
            };
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                // All messages in this directory share one Attachments folder.
                                // Path.GetFileName drops any folder part of an attachment's name
                                // so the file stays inside that folder, and attachments with equal
                                // names map to the same path.
                                if (mailMessage.Attachments.Count > 0)
                                {
                                    Directory.CreateDirectory(savePath + folderPath + "\\Attachments");
                                    foreach (var item2 in mailMessage.Attachments)
                                    {
                                        // The saved file keeps the attachment's own name; it is
                                        // not tied to the page's generated name.
                                        item2.Save(savePath + folderPath + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                    }
                                }
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                // The page name is reserved after the attachments are saved, using
                                // the same "(n)" rule as the other file runs.
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".html"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").html"))
                                    {
                                        x++;
                                    }
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + "(" + x + ").html", htmlOptions);
                                }
                                else
                                {
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + ".html", htmlOptions);
                                }
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            if (mailMessage.Attachments.Count > 0)
                            {
                                // Attachments of loose files go to an Attachments folder directly
                                // under the root's output folder.
                                Directory.CreateDirectory(savePath + rootFolderName + "\\Attachments");
                                foreach (var item2 in mailMessage.Attachments)
                                {
                                    item2.Save(savePath + rootFolderName + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                }
                            }
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".html"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").html"))
                                {
                                    x++;
                                }
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + "(" + x + ").html", htmlOptions);
                            }
                            else
                            {
                                // Pages of loose files sit in the root's output folder next to
                                // that Attachments folder.
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + ".html", htmlOptions);
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Same flow as the HTML run, but the pages are written as MHT files through the default
        /// MHTML options, and attachments are also saved as separate files.
        /// </summary>
        public static void TelvarenMhtmlConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                // Attachments are saved as separate files under Attachments, as in
                                // the HTML run, before the MHT file is written.
                                if (mailMessage.Attachments.Count > 0)
                                {
                                    Directory.CreateDirectory(savePath + folderPath + "\\Attachments");
                                    foreach (var item2 in mailMessage.Attachments)
                                    {
                                        item2.Save(savePath + folderPath + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                    }
                                }
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".mht"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").mht"))
                                    {
                                        x++;
                                    }
                                    // DefaultMhtml writes the message as one .mht file at the
                                    // reserved name.
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + "(" + x + ").mht", Aspose.Email.SaveOptions.DefaultMhtml);
                                }
                                else
                                {
                                    mailMessage.Save(savePath + folderPath + "\\" + fileName + ".mht", Aspose.Email.SaveOptions.DefaultMhtml);
                                }
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            if (mailMessage.Attachments.Count > 0)
                            {
                                // Loose-file attachments go to the root's Attachments folder, as
                                // in the HTML run.
                                Directory.CreateDirectory(savePath + rootFolderName + "\\Attachments");
                                foreach (var item2 in mailMessage.Attachments)
                                {
                                    item2.Save(savePath + rootFolderName + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                }
                            }
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".mht"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").mht"))
                                {
                                    x++;
                                }
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + "(" + x + ").mht", Aspose.Email.SaveOptions.DefaultMhtml);
                            }
                            else
                            {
                                mailMessage.Save(savePath + rootFolderName + "\\" + fileName + ".mht", Aspose.Email.SaveOptions.DefaultMhtml);
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Produces one .doc per message. The message is saved as HTML in the temp folder, and
        /// Microsoft Word opens that HTML and saves it in its binary document format; attachments
        /// are saved as files next to the documents.
        /// </summary>
        public static void TelvarenDocConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            // The temp folder must exist before the first HTML is staged; it holds each message's
            // HTML only until Word has converted it.
            Directory.CreateDirectory(tempPath);
            FileInfo htmlfile, docFile;
            string htmlfileName;
            Aspose.Email.HtmlSaveOptions htmlOptions = new Aspose.Email.HtmlSaveOptions
            {
                HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader |
                                    Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
            };
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                if (mailMessage.Attachments.Count > 0)
                                {
                                    Directory.CreateDirectory(savePath + folderPath + "\\Attachments");
                                    foreach (var item2 in mailMessage.Attachments)
                                    {
                                        item2.Save(savePath + folderPath + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                    }
                                }
                                // The temp HTML is named after the source file, not after the
                                // output name. It is deleted after each conversion, so reusing a
                                // source file name later in the run finds no leftover file.
                                htmlfileName = Path.GetFileNameWithoutExtension(j);
                                mailMessage.Save(tempPath + htmlfileName + ".html", htmlOptions);
                                htmlfile = new FileInfo(tempPath + htmlfileName + ".html");
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                // The collision suffix is folded into fileName here because the
                                // final path is built once and then passed to Word's SaveAs.
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".doc"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").doc"))
                                    {
                                        x++;
                                    }
                                    fileName = fileName + "(" + x + ")";
                                }
                                docFile = new FileInfo(savePath + folderPath + "\\" + fileName + ".doc");
                                // A new Word instance is started for every message and quit after
                                // its save, so each conversion runs in its own instance.
                                Microsoft.Office.Interop.Word.Application appWord = new Microsoft.Office.Interop.Word.Application();
                                Microsoft.Office.Interop.Word.Document wordDocument = new Microsoft.Office.Interop.Word.Document();
                                try
                                {
                                    // A blank document is added first and Word is kept hidden. The
                                    // variable is then replaced by the document opened from the
                                    // temp HTML, and that document is the one saved.
                                    wordDocument = appWord.Documents.Add();
                                    appWord.Visible = false;
                                    wordDocument = appWord.Documents.Open(htmlfile.FullName);
                                    wordDocument.Activate();
                                    try
                                    {
                                        // Linked inline pictures are stored inside the document
                                        // and their links broken, so the .doc does not need the
                                        // files next to the temp HTML. A picture that rejects
                                        // either step is skipped, and a failure while walking the
                                        // shapes is ignored as a whole.
                                        foreach (Microsoft.Office.Interop.Word.InlineShape s in wordDocument.InlineShapes)
                                        {
                                            if (s.LinkFormat != null)
                                            {
                                                try
                                                {//Save pictures in document
                                                    s.LinkFormat.SavePictureWithDocument = true;
                                                    //Also to save the graphics in the local area and break links
                                                    s.LinkFormat.BreakLink();
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    catch { }
                                    // Print layout view is set before saving, and wdFormatDocument
                                    // selects Word's binary .doc format.
                                    wordDocument.ActiveWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
                                    wordDocument.SaveAs(docFile.FullName, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocument);
                                    // Close(false) discards changes so no save prompt appears,
                                    // then Quit ends the instance.
                                    wordDocument.Close(false);
                                    appWord.Quit();
                                }
                                catch
                                {
                                    // On any failure, the document and Word are closed where
                                    // possible and further errors are ignored. The message is
                                    // still counted below and the temp HTML is removed, whether or
                                    // not a .doc was written.
                                    try
                                    {
                                        wordDocument.Close(false);
                                        appWord.Quit();
                                    }
                                    catch { }
                                }
                                // The temp HTML is removed after every attempt, successful or not.
                                htmlfile.Delete();
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            if (mailMessage.Attachments.Count > 0)
                            {
                                Directory.CreateDirectory(savePath + rootFolderName + "\\Attachments");
                                foreach (var item2 in mailMessage.Attachments)
                                {
                                    item2.Save(savePath + rootFolderName + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                }
                            }
                            // Loose files take the same HTML-then-Word route, with the .doc placed
                            // in the root's output folder.
                            htmlfileName = Path.GetFileNameWithoutExtension(i);
                            mailMessage.Save(tempPath + htmlfileName + ".html", htmlOptions);
                            htmlfile = new FileInfo(tempPath + htmlfileName + ".html");
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            // The ".doc" collision check for loose files runs in the root's output
                            // folder.
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".doc"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").doc"))
                                {
                                    x++;
                                }
                                fileName = fileName + "(" + x + ")";
                            }
                            docFile = new FileInfo(savePath + rootFolderName + "\\" + fileName + ".doc");
                            // As for directory files, each loose file gets its own Word instance.
                            Microsoft.Office.Interop.Word.Application appWord = new Microsoft.Office.Interop.Word.Application();
                            Microsoft.Office.Interop.Word.Document wordDocument = new Microsoft.Office.Interop.Word.Document();
                            try
                            {
                                wordDocument = appWord.Documents.Add();
                                appWord.Visible = false;
                                wordDocument = appWord.Documents.Open(htmlfile.FullName);
                                wordDocument.Activate();
                                try
                                {
                                    foreach (Microsoft.Office.Interop.Word.InlineShape s in wordDocument.InlineShapes)
                                    {
                                        if (s.LinkFormat != null)
                                        {
                                            try
                                            {//Save pictures in document
                                                s.LinkFormat.SavePictureWithDocument = true;
                                                //Also to save the graphics in the local area and break links
                                                s.LinkFormat.BreakLink();
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }
                                wordDocument.ActiveWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
                                wordDocument.SaveAs(docFile.FullName, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocument);
                                wordDocument.Close(false);
                                appWord.Quit();
                            }
                            catch
                            {
                                try
                                {
                                    wordDocument.Close(false);
                                    appWord.Quit();
                                }
                                catch { }
                            }
                            htmlfile.Delete();
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Same flow as the DOC conversion; only the Word save format and the ".rtf" extension
        /// differ.
        /// </summary>
        public static void TelvarenRtfConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            // The temp folder is created up front because every message's HTML is written there
            // before Word converts it.
            Directory.CreateDirectory(tempPath);
            FileInfo htmlfile, rtfFile;
            string htmlfileName;
            Aspose.Email.HtmlSaveOptions htmlOptions = new Aspose.Email.HtmlSaveOptions
            {
                HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader |
                                    Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
            };
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                if (mailMessage.Attachments.Count > 0)
                                {
                                    Directory.CreateDirectory(savePath + folderPath + "\\Attachments");
                                    foreach (var item2 in mailMessage.Attachments)
                                    {
                                        item2.Save(savePath + folderPath + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                    }
                                }
                                htmlfileName = Path.GetFileNameWithoutExtension(j);
                                mailMessage.Save(tempPath + htmlfileName + ".html", htmlOptions);
                                htmlfile = new FileInfo(tempPath + htmlfileName + ".html");
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                if (File.Exists(savePath + folderPath + "\\" + fileName + ".rtf"))
                                {
                                    int x = 1;
                                    while (File.Exists(savePath + folderPath + "\\" + fileName + "(" + x + ").rtf"))
                                    {
                                        x++;
                                    }
                                    fileName = fileName + "(" + x + ")";
                                }
                                // The target's ".rtf" name was reserved by the collision check
                                // above; the rest matches the DOC run's directory path.
                                rtfFile = new FileInfo(savePath + folderPath + "\\" + fileName + ".rtf");
                                Microsoft.Office.Interop.Word.Application appWord = new Microsoft.Office.Interop.Word.Application();
                                Microsoft.Office.Interop.Word.Document wordDocument = new Microsoft.Office.Interop.Word.Document();
                                try
                                {
                                    wordDocument = appWord.Documents.Add();
                                    appWord.Visible = false;
                                    wordDocument = appWord.Documents.Open(htmlfile.FullName);
                                    wordDocument.Activate();
                                    try
                                    {
                                        foreach (Microsoft.Office.Interop.Word.InlineShape s in wordDocument.InlineShapes)
                                        {
                                            if (s.LinkFormat != null)
                                            {
                                                try
                                                {//Save pictures in document
                                                    s.LinkFormat.SavePictureWithDocument = true;
                                                    //Also to save the graphics in the local area and break links
                                                    s.LinkFormat.BreakLink();
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    catch { }
                                    wordDocument.ActiveWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
                                    // wdFormatRTF makes Word write Rich Text Format to the
                                    // reserved path.
                                    wordDocument.SaveAs(rtfFile.FullName, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatRTF);
                                    wordDocument.Close(false);
                                    appWord.Quit();
                                }
                                catch
                                {
                                    try
                                    {
                                        wordDocument.Close(false);
                                        appWord.Quit();
                                    }
                                    catch { }
                                }
                                htmlfile.Delete();
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            if (mailMessage.Attachments.Count > 0)
                            {
                                Directory.CreateDirectory(savePath + rootFolderName + "\\Attachments");
                                foreach (var item2 in mailMessage.Attachments)
                                {
                                    item2.Save(savePath + rootFolderName + "\\Attachments\\" + Path.GetFileName(item2.Name));
                                }
                            }
                            htmlfileName = Path.GetFileNameWithoutExtension(i);
                            mailMessage.Save(tempPath + htmlfileName + ".html", htmlOptions);
                            htmlfile = new FileInfo(tempPath + htmlfileName + ".html");
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            if (File.Exists(savePath + rootFolderName + "\\" + fileName + ".rtf"))
                            {
                                int x = 1;
                                while (File.Exists(savePath + rootFolderName + "\\" + fileName + "(" + x + ").rtf"))
                                {
                                    x++;
                                }
                                fileName = fileName + "(" + x + ")";
                            }
                            // Loose files land in the root's output folder under their reserved
                            // ".rtf" name.
                            rtfFile = new FileInfo(savePath + rootFolderName + "\\" + fileName + ".rtf");
                            Microsoft.Office.Interop.Word.Application appWord = new Microsoft.Office.Interop.Word.Application();
                            Microsoft.Office.Interop.Word.Document wordDocument = new Microsoft.Office.Interop.Word.Document();
                            try
                            {
                                wordDocument = appWord.Documents.Add();
                                appWord.Visible = false;
                                wordDocument = appWord.Documents.Open(htmlfile.FullName);
                                wordDocument.Activate();
                                try
                                {
                                    foreach (Microsoft.Office.Interop.Word.InlineShape s in wordDocument.InlineShapes)
                                    {
                                        if (s.LinkFormat != null)
                                        {
                                            try
                                            {//Save pictures in document
                                                s.LinkFormat.SavePictureWithDocument = true;
                                                //Also to save the graphics in the local area and break links
                                                s.LinkFormat.BreakLink();
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }
                                wordDocument.ActiveWindow.View.Type = Microsoft.Office.Interop.Word.WdViewType.wdPrintView;
                                wordDocument.SaveAs(rtfFile.FullName, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatRTF);
                                wordDocument.Close(false);
                                appWord.Quit();
                            }
                            catch
                            {
                                try
                                {
                                    wordDocument.Close(false);
                                    appWord.Quit();
                                }
                                catch { }
                            }
                            htmlfile.Delete();
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Writes one mbox file, in the mboxrd variant, for each directory, placed where the
        /// directory sits in the tree. Loose files of a root are collected into an mbox named after
        /// the root.
        /// </summary>
        public static void TelvarenMboxConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                // No root output folder is created here; each mbox path creates only the folders
                // it needs.
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        //sub Folder Saving
                        itemsCount = 0;
                        // Example: the root entry gives folderPath "Archive" and the file
                        // "Archive.mbox" in the run folder. The entry ".../Archive/2019/Q1" gives
                        // "Archive/2019/Q1", so the folder "Archive/2019" is created and the file
                        // is "Archive/2019/Q1.mbox".
                        folderPath = i.Replace(item, "");
                        if (folderPath == "")
                        {
                            folderPath = rootFolderName;
                        }
                        else
                        {
                            folderPath = rootFolderName + folderPath;
                            // Only the part up to the last '/' becomes a folder, because the last
                            // segment names the mbox file.
                            Directory.CreateDirectory(savePath + folderPath.Substring(0, folderPath.LastIndexOf("/")));
                        }

                        //extract all mail files
                        string[] emlFiles = Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray();

                        // FileMode.Create empties any existing file of that name. The file is
                        // opened before the loop, so a directory whose messages are all filtered
                        // out still yields an empty mbox.
                        using (Stream stream = new FileStream(savePath + folderPath + ".mbox", FileMode.Create))
                        using (MboxStorageWriter writer = new MboxrdStorageWriter(stream, true))
                        {
                            //save to mbox file
                            foreach (var j in emlFiles)
                            {
                                if (globalVarTelvaren.stopProcess)
                                {
                                    break;
                                }
                                if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                                {
                                    break;
                                }
                                mailMessage = MailMessage.Load(j);
                                //implement filtering
                                if (FilterMessage(mailMessage))
                                {
                                    // Messages are written in file order to the open stream, and
                                    // leaving the using blocks closes the writer and stream so the
                                    // file is complete.
                                    writer.WriteMessage(mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                    itemsCount += 1;
                                }
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            // At the Demo cap a loose file ends this root's entry loop, as in the
                            // other runs.
                            break;
                        }
                        // The first loose file creates the root mbox. Each later one opens it
                        // again for appending with a new writer.
                        if (!File.Exists(savePath + rootFolderName + ".mbox"))
                        {
                            using (Stream stream = new FileStream(savePath + rootFolderName + ".mbox", FileMode.Create))
                            using (MboxStorageWriter writer = new MboxrdStorageWriter(stream, true))
                            {
                                // A loose file that fails the filter still leaves a newly created,
                                // empty root mbox behind.
                                mailMessage = MailMessage.Load(i);
                                //implement filtering
                                if (FilterMessage(mailMessage))
                                {
                                    writer.WriteMessage(mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                    itemsCount += 1;
                                }
                            }
                        }
                        else
                        {
                            // FileMode.Append starts writing at the current end of the file, so
                            // the new writer adds after the messages already there.
                            using (Stream stream = new FileStream(savePath + rootFolderName + ".mbox", FileMode.Append))
                            using (MboxStorageWriter writer = new MboxrdStorageWriter(stream, true))
                            {
                                mailMessage = MailMessage.Load(i);
                                //implement filtering
                                if (FilterMessage(mailMessage))
                                {
                                    writer.WriteMessage(mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                    itemsCount += 1;
                                }
                            }
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }


        /// <summary>
        /// Builds a base file name from the message's date text, subject and sender according to
        /// globalVarTelvaren.nameFormat; the caller adds the length cut, the collision suffix and
        /// the extension.
        /// </summary>
        public static string filenameCreation(string mailDate, string mailSubject, string mailFrom)
        {
            // Keeps the text before the first space: "A/B/C 14:07:09" becomes "A/B/C". The input
            // must contain a space, as the general DateTime.ToString() form does.
            mailDate = mailDate.Substring(0, mailDate.IndexOf(" "));
            
            // An empty subject becomes the word "Subject", so the subject part of the name is not
            // empty.
            if (mailSubject == "")
            {
                mailSubject = "Subject";
            }
            mailSubject = mailSubject.clean();
            string[] s;
            // The date is split on '-' when it contains one, otherwise on '/'. The formats below
            // read three parts in the culture's order and take them as day, month and year.
            if (mailDate.Contains("-"))
            {
                s = mailDate.Split('-');
            }
            else
            {
                s = mailDate.Split('/');
            }

            // With parts A/B/C and subject "Report", this format gives "Report_A-B-C".
            if (globalVarTelvaren.nameFormat == "Subject + Date(DD - MM - YYYY)")
            {
                mailDate = s[0] + "-" + s[1] + "-" + s[2];
                mailSubject = mailSubject + "_" + mailDate;
            }
            else if (globalVarTelvaren.nameFormat == "From + Subject + Date(YYYY - MM - DD)")
            {
                // The parts are reversed and the sender leads: "<from>_Report_C-B-A".
                mailDate = s[2] + "-" + s[1] + "-" + s[0];
                mailSubject = mailFrom + "_" + mailSubject + "_" + mailDate;
            }
            else if (globalVarTelvaren.nameFormat == "Date(DD - MM - YYYY) + From + Subject")
            {
                // The date comes first in the order it was found: "A-B-C_<from>_Report".
                mailDate = s[0] + "-" + s[1] + "-" + s[2];
                mailSubject = mailDate + "_" + mailFrom + "_" + mailSubject;
            }
            else if (globalVarTelvaren.nameFormat == "Date(YYYY - MM - DD) + From + Subject")
            {
                mailDate = s[2] + "-" + s[1] + "-" + s[0];
                mailSubject = mailDate + "_" + mailFrom + "_" + mailSubject;
            }
            else if (globalVarTelvaren.nameFormat == "Date(MM - DD - YYYY) + From + Subject")
            {
                // The first two parts are swapped: "B-A-C_<from>_Report".
                mailDate = s[1] + "-" + s[0] + "-" + s[2];
                mailSubject = mailDate + "_" + mailFrom + "_" + mailSubject;
            }
            else if (globalVarTelvaren.nameFormat == "Date(YYYY - MM - DD) + Subject")
            {
                mailDate = s[2] + "-" + s[1] + "-" + s[0];
                // Reversed date followed by the subject only: "C-B-A_Report".
                mailSubject = mailDate + "_" + mailSubject;
            }
            // When nameFormat matches none of the texts above, only the cleaned subject is
            // returned, with no date or sender.
            return mailSubject;
        }

        /// <summary>
        /// Decides whether a message is written, and applies at most one criterion: the first
        /// enabled flag in the order date, subject, sender, recipient, CC, BCC, attachments. With
        /// applyFilter off, or with no criterion flag on, every message passes.
        /// </summary>
        public static bool FilterMessage(MailMessage mailMessage)
        {
            bool searchFilter = true;
            // Later flags are ignored once an earlier one is on, even if they are on as well.
            if (globalVarTelvaren.applyFilter)
            {
                if (globalVarTelvaren.dateFiltering)
                {
                    // Both ends are inclusive and compare the full date and time, so a toDate at
                    // midnight leaves out the later messages of that day.
                    if (mailMessage.Date >= globalVarTelvaren.fromDate && mailMessage.Date <= globalVarTelvaren.toDate)
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.subjectFiltering)
                {
                    // Contains is an ordinal, case-sensitive match. A condition text other than
                    // the two expected values makes every message fail.
                    if (globalVarTelvaren.subjectCondition == "Contains" && mailMessage.Subject.Contains(globalVarTelvaren.subjectValue))
                    {
                        searchFilter = true;
                    }
                    else if (globalVarTelvaren.subjectCondition == "Doesn't Contains" && !mailMessage.Subject.Contains(globalVarTelvaren.subjectValue))
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.senderFiltering)
                {
                    // A message with no sender (null From) is matched as an empty address.
                    if (globalVarTelvaren.senderCondition == "Contains" && (mailMessage.From?.Address ?? "").Contains(globalVarTelvaren.senderValue))
                    {
                        searchFilter = true;
                    }
                    else if (globalVarTelvaren.senderCondition == "Doesn't Contains" && !(mailMessage.From?.Address ?? "").Contains(globalVarTelvaren.senderValue))
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.reciverFiltering)
                {
                    // The recipient value is searched for anywhere in the string form of the whole
                    // To collection, which covers every To address in one test.
                    reciverAddress = mailMessage.To.ToString();
                    if (globalVarTelvaren.reciverCondition == "Contains" && reciverAddress.Contains(globalVarTelvaren.reciverValue))
                    {
                        searchFilter = true;
                    }
                    else if (globalVarTelvaren.reciverCondition == "Doesn't Contains" && !reciverAddress.Contains(globalVarTelvaren.reciverValue))
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.carboncopyFiltering)
                {
                    // CC and BCC match like the recipient filter, against the collection's text.
                    if (globalVarTelvaren.carboncopyCondition == "Contains" && mailMessage.CC.ToString().Contains(globalVarTelvaren.carboncopyValue))
                    {
                        searchFilter = true;
                    }
                    else if (globalVarTelvaren.carboncopyCondition == "Doesn't Contains" && !mailMessage.CC.ToString().Contains(globalVarTelvaren.carboncopyValue))
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.blindcopyFiltering)
                {
                    // BCC uses the same text match on the Bcc collection.
                    if (globalVarTelvaren.blindcopyCondition == "Contains" && mailMessage.Bcc.ToString().Contains(globalVarTelvaren.blindcopyValue))
                    {
                        searchFilter = true;
                    }
                    else if (globalVarTelvaren.blindcopyCondition == "Doesn't Contains" && !mailMessage.Bcc.ToString().Contains(globalVarTelvaren.blindcopyValue))
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
                else if (globalVarTelvaren.applyAttachmentFiltering)
                {
                    // saveAttachFile chooses which side passes: on keeps only messages with
                    // attachments, off keeps only messages without any.
                    if (globalVarTelvaren.saveAttachFile && mailMessage.Attachments.Count > 0)
                    {
                        searchFilter = true;
                    }
                    else if (!globalVarTelvaren.saveAttachFile && mailMessage.Attachments.Count == 0)
                    {
                        searchFilter = true;
                    }
                    else
                        searchFilter = false;
                }
            }
            // Starts as true and is changed only by the one criterion that applies.
            return searchFilter;
        }

        /// <summary>
        /// Attributes of the entry being classified. Every run shares this field, and the directory
        /// test reads its Directory bit.
        /// </summary>
        public static FileAttributes fileAttribute;
        /// <summary>
        /// Renders each message to PDF through HTML and Office via SautinSoft UseOffice.
        /// Attachments are handled in one of four modes: embedded as PDF file attachments, saved as
        /// separate files, converted to PDFs next to the body, or converted and appended as pages.
        /// With singlePdf on, the PDFs of each directory, and of a root's loose files, are merged
        /// into one PDF named after that folder.
        /// </summary>
        public static void TelvarenPdfConversation()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");

            // UseOffice runs the HTML and Office-document conversions, and PdfVision merges PDFs
            // and converts images. One instance of each serves the whole run and is handed to
            // SaveAttachPdf.
            SautinSoft.UseOffice useOffice = new SautinSoft.UseOffice();
            useOffice.Serial = "YOUR_USEOFFICE_SERIAL";

            SautinSoft.PdfVision pdfVision = new SautinSoft.PdfVision();
            pdfVision.Serial = "YOUR_PDFVISION_SERIAL";

            folderPos = 0;
            // attachPath is the root's temp folder with a trailing backslash. It keeps its last
            // value after the loops, and the root-level merge at the end relies on it.
            string attachPath = null;
            string attachFileName;
            string pdfFile;
            // attachList is reused for every append merge and cleared first, so it holds only the
            // current body PDF and its attachment PDFs.
            List<string> attachList = new List<string>();
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            Directory.CreateDirectory(savePath);
            
            Aspose.Email.HtmlSaveOptions htmlOptions = new Aspose.Email.HtmlSaveOptions
            {
                HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader |
                                    Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
            };
            
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                // isFile starts false for each root; a loose file sets it, which enables the
                // root-level merge.
                isFile = false;
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                Directory.CreateDirectory(savePath + rootFolderName);
                // The root's temp folder is wiped and recreated, so HTML files and attachments
                // left from an earlier run under the same root name neither cause suffixes nor get
                // merged. A failed delete is ignored.
                if (Directory.Exists(tempPath + rootFolderName))
                {
                    try
                    {
                        Directory.Delete(tempPath + rootFolderName, true);
                    }catch { }
                }
                Directory.CreateDirectory(tempPath + rootFolderName);
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // As in the file runs, the directory's output folder is rootFolderName
                        // plus the path below the root, and it is created before its messages are
                        // read.
                        folderPath = rootFolderName + i.Replace(item, "");
                        Directory.CreateDirectory(savePath + folderPath);
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    fromAddress = mailMessage.From.Address;
                                }
                                catch (Exception)
                                {
                                    fromAddress = "Contact@domain.com";
                                }
                                fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                                if (fileName.Length > 80)
                                {
                                    fileName = fileName.Substring(0, 80);
                                }
                                // Uniqueness is checked in the root's temp HTML folder, which
                                // every directory of the root shares, so names are unique across
                                // the whole root rather than per output folder.
                                if (File.Exists(tempPath + rootFolderName + "\\" + fileName + ".html"))
                                {
                                    int x = 1;
                                    while (File.Exists(tempPath + rootFolderName + "\\" + fileName + "(" + x + ").html"))
                                    {
                                        x++;
                                    }
                                    fileName = fileName + "(" + x + ")";
                                }
                                // The HTML body stays in the temp folder after conversion; it is
                                // removed only when a later run wipes this root's temp folder.
                                mailMessage.Save(tempPath + rootFolderName + "\\" + fileName + ".html", htmlOptions);
                                attachPath = tempPath + rootFolderName + "\\";
                                if (mailMessage.Attachments.Count > 0)
                                {
                                    // The modes are tested in order and the first flag set wins.
                                    // embedAttach stages originals in the temp Attachments folder
                                    // for MergeAttachment, and separateAttach writes originals
                                    // into the output's Attachments folder. pdfAttach and
                                    // appendAttach save a temp copy and convert it with
                                    // SaveAttachPdf into the output's Attachments folder.
                                    Directory.CreateDirectory(attachPath + "Attachments");
                                    foreach (var item2 in mailMessage.Attachments)
                                    {
                                        if (globalVarTelvaren.embedAttach)
                                        {
                                            item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                        }
                                        else if (globalVarTelvaren.separateAttach)
                                        {
                                            Directory.CreateDirectory(savePath + folderPath + "/Attachments");
                                            item2.Save(savePath + folderPath + "/Attachments/" + Path.GetFileName(item2.Name));
                                        }
                                        else if (globalVarTelvaren.pdfAttach)
                                        {
                                            item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                            attachFileName = Path.GetFileName(item2.Name);
                                            // The attachment is disposed once its temp copy
                                            // exists; SaveAttachPdf converts that copy and then
                                            // deletes it.
                                            item2.Dispose();
                                            SaveAttachPdf(savePath + folderPath + "/", attachPath + "Attachments/" + attachFileName, pdfVision, useOffice);
                                        }
                                        else if (globalVarTelvaren.appendAttach)
                                        {
                                            item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                            attachFileName = Path.GetFileName(item2.Name);
                                            item2.Dispose();
                                            SaveAttachPdf(savePath + folderPath + "/", attachPath + "Attachments/" + attachFileName, pdfVision, useOffice);
                                        }
                                    }
                                }
                                // In this mode the body PDF is staged in the temp folder, then
                                // moved or merged into the output folder, where the
                                // directory-level merge below collects it.
                                if (globalVarTelvaren.singlePdf)
                                {
                                    //Initialize Word process with the first free port.
                                    int result = useOffice.InitWord();

                                    if (result == 1)
                                    {
                                        //If result = 1 then some error occurs.
                                        globalVarTelvaren.processComplete = true;
                                        // A failed start ends the whole run here: processComplete
                                        // is set, and no later message, directory or root is
                                        // processed.
                                        return;
                                    }
                                    pdfFile = attachPath + fileName + ".pdf";
                                    result = useOffice.ConvertFile(attachPath + fileName + ".html", pdfFile, SautinSoft.UseOffice.eDirection.HTML_to_PDF);
                                    // Word is started and closed around each single conversion.
                                    useOffice.CloseWord();
                                    if (globalVarTelvaren.appendAttach)
                                    {
                                        // Append mode: the body PDF comes first in the merge list,
                                        // followed by the attachment PDFs in the order GetFiles
                                        // returns them, and the merge is written straight into the
                                        // output folder.
                                        if (Directory.Exists(savePath + folderPath + "\\Attachments"))
                                        {
                                            attachList.Clear();
                                            string[] pdfFiles = Directory.GetFiles(savePath + folderPath + "\\Attachments", "*.pdf");
                                            if (pdfFiles.Length != 0)
                                            {
                                                string temp = pdfFile;
                                                attachList.Add(temp);
                                                foreach (var item2 in pdfFiles)
                                                {
                                                    attachList.Add(item2);
                                                }
                                                pdfFile = savePath + folderPath + "\\" + fileName + ".pdf";
                                                result = pdfVision.MergePDFFileArrayToPDFFile(attachList.ToArray(), pdfFile);
                                                File.Delete(temp);
                                                try
                                                {
                                                    // The output's Attachments folder is removed after
                                                    // each merge, so the next message's merge sees only
                                                    // its own converted attachments. A failed delete is
                                                    // ignored.
                                                    Directory.Delete(savePath + folderPath + "\\Attachments", true);
                                                }
                                                catch { }
                                            }
                                            else
                                            {
                                                File.Move(pdfFile, savePath + folderPath + "\\" + fileName + ".pdf");
                                            }
                                        }
                                        else
                                        {
                                            // Without an Attachments folder in the output, or
                                            // without PDFs in it, the body PDF is moved there
                                            // unchanged.
                                            File.Move(pdfFile, savePath + folderPath + "\\" + fileName + ".pdf");
                                        }
                                    }
                                    else
                                    {
                                        // In the other attachment modes the body PDF is moved into
                                        // the output folder under the message's name.
                                        File.Move(pdfFile, savePath + folderPath + "\\" + fileName + ".pdf");
                                    }
                                }
                                else
                                {//only Body pdf creation
                                    //Initialize Word process with the first free port.
                                    int result = useOffice.InitWord();

                                    if (result == 1)
                                    {
                                        //If result = 1 then some error occurs.
                                        globalVarTelvaren.processComplete = true;
                                        return;
                                    }
                                    // Without singlePdf, the body PDF is written straight to the
                                    // output folder under the message's name.
                                    pdfFile = savePath + folderPath + "\\" + fileName + ".pdf";
                                    result = useOffice.ConvertFile(attachPath + fileName + ".html", pdfFile, SautinSoft.UseOffice.eDirection.HTML_to_PDF);
                                    useOffice.CloseWord();
                                    if (globalVarTelvaren.embedAttach)
                                    {//append attachments
                                        // Embed mode: MergeAttachment rewrites the body PDF with
                                        // the files staged for this message attached and then
                                        // deletes them, so the next message starts with an empty
                                        // staging folder.
                                        MergeAttachment(savePath + folderPath + "/", fileName, attachPath + "Attachments/");
                                    }
                                    else if (globalVarTelvaren.appendAttach)
                                    {
                                        if (Directory.Exists(savePath + folderPath + "\\Attachments"))
                                        {
                                            attachList.Clear();
                                            string[] pdfFiles = Directory.GetFiles(savePath + folderPath + "\\Attachments", "*.pdf");
                                            if (pdfFiles.Length != 0)
                                            {
                                                // The body is moved aside to "PDF.pdf" so its own
                                                // name is free for the merged result:
                                                // "…\Q1\Report.pdf" becomes "…\Q1\PDF.pdf", and the
                                                // merge writes "…\Q1\Report.pdf". Replace acts on
                                                // the whole path string.
                                                File.Move(pdfFile, pdfFile.Replace(fileName, "PDF"));
                                                string temp = pdfFile.Replace(fileName, "PDF");
                                                attachList.Add(temp);
                                                foreach (var item2 in pdfFiles)
                                                {
                                                    attachList.Add(item2);
                                                }
                                                result = pdfVision.MergePDFFileArrayToPDFFile(attachList.ToArray(), pdfFile);
                                                File.Delete(temp);
                                                // After the merge the Attachments folder is deleted
                                                // with its contents, so each message gets its own
                                                // set.
                                                Directory.Delete(savePath + folderPath + "\\Attachments", true);
                                            }
                                        }
                                    }
                                }
                                // The message is counted once its processing ends, whatever the
                                // conversion results were.
                                globalVarTelvaren.fileCount += 1;
                                itemsCount += 1;
                            }
                        }
                        // Directory-level merge: every PDF in the output folder is combined into
                        // one named after the directory's last segment, so "Archive/2019/Q1" gives
                        // "Q1.pdf", and the merged inputs are deleted.
                        if (globalVarTelvaren.singlePdf)
                        {
                            pdfFile = savePath + folderPath + "\\" + folderPath.Substring(folderPath.LastIndexOf("/") + 1) + ".pdf";
                            if (Directory.Exists(savePath + folderPath + "\\Attachments") && globalVarTelvaren.appendAttach)
                            {
                                // Directory.Delete without the recursive flag removes the
                                // Attachments folder only when it is empty.
                                Directory.Delete(savePath + folderPath + "\\Attachments");
                            }
                            // The file list is read before the merge, so a combined file that does
                            // not yet exist is not among its own inputs, which follow GetFiles
                            // order.
                            string[] pdfFiles = Directory.GetFiles(savePath + folderPath, "*.pdf");
                            if (pdfFiles.Length != 0)
                            {/*appendPdf*/
                                int result = pdfVision.MergePDFFileArrayToPDFFile(pdfFiles, pdfFile);
                                //delete pdf after completion
                                foreach (var item2 in pdfFiles)
                                {
                                    File.Delete(item2);
                                }
                            }
                            if (globalVarTelvaren.embedAttach)
                            {//append attachments
                                // Embed mode attaches everything staged in the root's temp
                                // Attachments folder since the last merge, which here means the
                                // attachments of this directory's messages.
                                MergeAttachment(savePath + folderPath + "\\", folderPath.Substring(folderPath.LastIndexOf("/") + 1), attachPath + "Attachments/");
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        // isFile is set before the filter runs, so the root-level merge below
                        // happens even when every loose file is filtered out.
                        isFile = true;
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                fromAddress = mailMessage.From.Address;
                            }
                            catch (Exception)
                            {
                                fromAddress = "Contact@domain.com";
                            }
                            fileName = filenameCreation(mailMessage.Date.ToString(), mailMessage.Subject, fromAddress);
                            if (fileName.Length > 80)
                            {
                                fileName = fileName.Substring(0, 80);
                            }
                            // Loose files follow the directory flow, with the root's output folder
                            // in place of the directory's folder; names stay unique in the shared
                            // temp folder.
                            if (File.Exists(tempPath + rootFolderName + "\\" + fileName + ".html"))
                            {
                                int x = 1;
                                while (File.Exists(tempPath + rootFolderName + "\\" + fileName + "(" + x + ").html"))
                                {
                                    x++;
                                }
                                fileName = fileName + "(" + x + ")";
                            }
                            mailMessage.Save(tempPath + rootFolderName + "\\" + fileName + ".html", htmlOptions);
                            attachPath = tempPath + rootFolderName + "\\";
                            if (mailMessage.Attachments.Count > 0)
                            {
                                Directory.CreateDirectory(attachPath + "Attachments");
                                foreach (var item2 in mailMessage.Attachments)
                                {
                                    if (globalVarTelvaren.embedAttach)
                                    {
                                        item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                    }
                                    else if (globalVarTelvaren.separateAttach)
                                    {
                                        // For loose files, separate attachments go to the root's
                                        // output Attachments folder.
                                        Directory.CreateDirectory(savePath + rootFolderName + "/Attachments");
                                        item2.Save(savePath + rootFolderName + "/Attachments/" + Path.GetFileName(item2.Name));
                                    }
                                    else if (globalVarTelvaren.pdfAttach)
                                    {
                                        item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                        attachFileName = Path.GetFileName(item2.Name);
                                        item2.Dispose();
                                        SaveAttachPdf(savePath + rootFolderName + "/", attachPath + "Attachments/" + attachFileName, pdfVision, useOffice);
                                    }
                                    else if (globalVarTelvaren.appendAttach)
                                    {
                                        item2.Save(attachPath + "Attachments/" + Path.GetFileName(item2.Name));
                                        attachFileName = Path.GetFileName(item2.Name);
                                        item2.Dispose();
                                        SaveAttachPdf(savePath + rootFolderName + "/", attachPath + "Attachments/" + attachFileName, pdfVision, useOffice);
                                    }
                                }
                            }
                            // In single-PDF mode loose bodies are staged in the temp folder and
                            // then moved or merged into the root's output folder.
                            if (globalVarTelvaren.singlePdf)
                            {
                                //Initialize Word process with the first free port.
                                int result = useOffice.InitWord();

                                if (result == 1)
                                {
                                    //If result = 1 then some error occurs.
                                    globalVarTelvaren.processComplete = true;
                                    return;
                                }
                                pdfFile = attachPath + fileName + ".pdf";
                                result = useOffice.ConvertFile(attachPath + fileName + ".html", pdfFile, SautinSoft.UseOffice.eDirection.HTML_to_PDF);
                                useOffice.CloseWord();
                                if (globalVarTelvaren.appendAttach)
                                {//append attachments
                                    if (Directory.Exists(savePath + rootFolderName + "\\Attachments"))
                                    {
                                        attachList.Clear();
                                        string[] pdfFiles = Directory.GetFiles(savePath + rootFolderName + "\\Attachments", "*.pdf");
                                        if (pdfFiles.Length != 0)
                                        {
                                            string temp = pdfFile;
                                            attachList.Add(temp);
                                            foreach (var item2 in pdfFiles)
                                            {
                                                attachList.Add(item2);
                                            }
                                            pdfFile = savePath + rootFolderName + "\\" + fileName + ".pdf";
                                            result = pdfVision.MergePDFFileArrayToPDFFile(attachList.ToArray(), pdfFile);
                                            File.Delete(temp);
                                            try
                                            {
                                                Directory.Delete(savePath + rootFolderName + "\\Attachments", true);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            File.Move(pdfFile, savePath + rootFolderName + "\\" + fileName + ".pdf");
                                        }
                                    }
                                    else
                                    {
                                        File.Move(pdfFile, savePath + rootFolderName + "\\" + fileName + ".pdf");
                                    }
                                }
                                else
                                {
                                    File.Move(pdfFile, savePath + rootFolderName + "\\" + fileName + ".pdf");
                                }
                            }
                            else
                            {
                                //Initialize Word process with the first free port.
                                int result = useOffice.InitWord();

                                if (result == 1)
                                {
                                    //If result = 1 then some error occurs.
                                    globalVarTelvaren.processComplete = true;
                                    return;
                                }
                                // Without singlePdf the loose body PDF goes straight into the
                                // root's output folder.
                                pdfFile = savePath + rootFolderName + "\\" + fileName + ".pdf";
                                result = useOffice.ConvertFile(attachPath + fileName + ".html", pdfFile, SautinSoft.UseOffice.eDirection.HTML_to_PDF);
                                useOffice.CloseWord();
                                if (globalVarTelvaren.embedAttach)
                                {//append attachments
                                    MergeAttachment(savePath + rootFolderName + "/", fileName, attachPath + "Attachments/");
                                }
                                else if (globalVarTelvaren.appendAttach)
                                {
                                    if (Directory.Exists(savePath + rootFolderName + "\\Attachments"))
                                    {
                                        attachList.Clear();
                                        string[] pdfFiles = Directory.GetFiles(savePath + rootFolderName + "\\Attachments", "*.pdf");
                                        if (pdfFiles.Length != 0)
                                        {
                                            File.Move(pdfFile, pdfFile.Replace(fileName, "PDF"));
                                            string temp = pdfFile.Replace(fileName, "PDF");
                                            attachList.Add(temp);
                                            foreach (var item2 in pdfFiles)
                                            {
                                                attachList.Add(item2);
                                            }
                                            result = pdfVision.MergePDFFileArrayToPDFFile(attachList.ToArray(), pdfFile);
                                            File.Delete(temp);
                                            Directory.Delete(savePath + rootFolderName + "\\Attachments", true);
                                        }
                                    }
                                }
                            }
                            globalVarTelvaren.fileCount += 1;
                            itemsCount += 1;
                        }
                    }
                }
                // Root-level merge for loose files: all PDFs in the root's output folder are
                // combined into "<root>.pdf" there, in the same way a directory's PDFs are
                // combined.
                if (isFile)
                {
                    if (globalVarTelvaren.singlePdf)
                    {
                        pdfFile = savePath + rootFolderName + "\\" + rootFolderName + ".pdf";
                        if (Directory.Exists(savePath + rootFolderName + "\\Attachments") && globalVarTelvaren.appendAttach)
                        {
                            Directory.Delete(savePath + rootFolderName + "\\Attachments");
                        }
                        string[] pdfFiles = Directory.GetFiles(savePath + rootFolderName, "*.pdf");
                        if (pdfFiles.Length != 0)
                        {/*appendPdf*/
                            int result = pdfVision.MergePDFFileArrayToPDFFile(pdfFiles, pdfFile);
                            //delete pdf after completion
                            foreach (var item2 in pdfFiles)
                            {
                                File.Delete(item2);
                            }
                        }
                        if (globalVarTelvaren.embedAttach)
                        {//append attachments
                            // Uses attachPath as it was last set in the loop, which is this root's
                            // temp folder.
                            MergeAttachment(savePath + rootFolderName + "\\", rootFolderName, attachPath + "Attachments/");
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                // Each root ends with the same bookkeeping and one-second pause as the other runs.
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Converts one saved attachment file into a PDF in savePath/Attachments, choosing the
        /// converter by the file's extension, and then deletes the source file. Any exception is
        /// swallowed, leaving that attachment without a PDF.
        /// </summary>
        public static void SaveAttachPdf(string savePath, string atchFile, SautinSoft.PdfVision pdfVision, SautinSoft.UseOffice useOffice)
        {
            try
            {
                // The parameters savePath and fileName hide the static fields of the same names
                // inside this method.
                string fileFormat = Path.GetExtension(atchFile);
                string fileName = Path.GetFileNameWithoutExtension(atchFile);
                string attchPath = "/Attachments";
                // The Attachments folder is created even when the extension matches no converter.
                Directory.CreateDirectory(savePath + attchPath);
                int result;
                string pdfFile;
                // Extension tests are exact, case-sensitive comparisons. Each Office type has its
                // own conversion direction, with the Office process started and closed around each
                // file, and a failed start returns at once, leaving the source file in place.
                if (fileFormat == ".doc") //doc,docx
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.DOC_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".docx")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.DOCX_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".xls")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.XLS_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".xlsx")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.XLSX_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".ppt")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.PPT_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".pptx")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.PPTX_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".html")
                {
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    //Initialize Word process with the first free port.
                    result = useOffice.InitWord();

                    if (result == 1)
                    {
                        //If result = 1 then some error occurs.
                        return;
                    }
                    result = useOffice.ConvertFile(atchFile, pdfFile, SautinSoft.UseOffice.eDirection.HTML_to_PDF);
                    useOffice.CloseWord();
                }
                else if (fileFormat == ".txt")
                {
                    // The text is handed to the HTML-to-PDF generator escaped in a preformatted
                    // block, so its line breaks and bracketed text stay as they are.
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    string rawTxt = File.ReadAllText(atchFile);
                    NReco.PdfGenerator.HtmlToPdfConverter HtmlToPdf = new NReco.PdfGenerator.HtmlToPdfConverter();
                    byte[] pdfBytes = HtmlToPdf.GeneratePdf("<pre style=\"white-space: pre-wrap\">" + System.Net.WebUtility.HtmlEncode(rawTxt) + "</pre>");
                    // The PDF bytes are built in memory and written in one call, replacing any
                    // file of that name.
                    File.WriteAllBytes(pdfFile, pdfBytes);
                }
                else if (fileFormat == ".png" || fileFormat == ".PNG" || fileFormat == ".jpg" || fileFormat == ".JPG" || fileFormat == ".gif" || fileFormat == ".GIF" || fileFormat == ".ico" || fileFormat == ".ICO"
                    || fileFormat == ".tiff" || fileFormat == ".TIFF")
                {
                    // Images match only in the listed all-lowercase or all-uppercase spellings,
                    // and PdfVision turns each one into a PDF of its own.
                    pdfFile = savePath + attchPath + "/" + fileName + ".pdf";
                    result = pdfVision.ConvertImageFileToPDFFile(atchFile, pdfFile);
                }
                else if (fileFormat == ".pdf")
                {
                    // An attachment that is already a PDF is moved instead of converted. The
                    // Delete below then finds nothing at the old path, which File.Delete accepts
                    // without error.
                    File.Move(atchFile, savePath + attchPath + "/" + fileName + ".pdf");
                }
                // The source is deleted for every extension, including those with no branch, so
                // unsupported attachments leave no file and no PDF behind.
                File.Delete(atchFile);
            }
            catch { }
        }

        /// <summary>
        /// Rewrites "&lt;filePath&gt;&lt;pdfFileName&gt;.pdf" in place, with every file in
        /// attchPath embedded as a PDF file attachment, then deletes those files. Reading from a
        /// temp copy lets the original path be overwritten at the end. Any exception is swallowed,
        /// the reader and the temp copy are released, and the PDF stays as it was.
        /// </summary>
        public static void MergeAttachment(string filePath, string pdfFileName, string attchPath)
        {
            iTextSharp.text.pdf.PdfReader reader = null;
            try
            {
                // File.Copy does not overwrite, so a temp copy left over from an earlier failure
                // makes it throw. The catch then deletes that copy, so the next call for the same
                // name can proceed.
                File.Copy(filePath + pdfFileName + ".pdf", tempPath + pdfFileName + ".pdf");
                reader = new iTextSharp.text.pdf.PdfReader(tempPath + pdfFileName + ".pdf");
                iTextSharp.text.Document document = new iTextSharp.text.Document();
                MemoryStream fs = new MemoryStream();
                // The new PDF is built in memory; the original path is written only after the
                // document has been closed.
                iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, fs);
                document.Open();
                document.AddDocListener(writer);

                // If attchPath does not exist, GetFiles throws and the PDF stays unchanged. An
                // existing empty folder leads to a rewrite with no attachments.
                string[] attachments = Directory.GetFiles(attchPath);

                foreach (var item in attachments)
                {
                    // Each file's full path is passed both as its source and as its display name
                    // in the PDF.
                    iTextSharp.text.pdf.PdfFileSpecification fileSpec = iTextSharp.text.pdf.PdfFileSpecification.FileEmbedded(writer, item, item, null);
                    writer.AddFileAttachment(fileSpec);
                }
                // Pages are copied one by one at their own size, numbered from 1 as iTextSharp
                // counts them.
                for (int page = 1; page <= reader.NumberOfPages; page++)
                {
                    document.SetPageSize(reader.GetPageSize(page));
                    document.NewPage();
                    iTextSharp.text.pdf.PdfContentByte cb = writer.DirectContent;
                    iTextSharp.text.pdf.PdfImportedPage importedPage = writer.GetImportedPage(reader, page);
                    int rotation = reader.GetPageRotation(page);

                    // For pages flagged 90 or 270, the matrix (0, −1, 1, 0, 0, h) maps a point (x,
                    // y) to (y, h − x), with h the rotated page's height, so the content is drawn
                    // turned a quarter. Other pages are placed unchanged.
                    if(rotation == 90 || rotation == 270)
                        cb.AddTemplate(importedPage, 0, -1f, 1f, 0, 0, reader.GetPageSizeWithRotation(page).Height);
                    else
                        cb.AddTemplate(importedPage, 1f, 0, 0, 1f, 0, 0);
                }
                document.Close();
                // The rebuilt bytes replace the original PDF only after the whole document is
                // complete; then the temp copy and the attached source files are removed.
                File.WriteAllBytes(filePath + pdfFileName + ".pdf", fs.ToArray());
                reader.Close();
                fs.Close();
                File.Delete(tempPath + pdfFileName + ".pdf");
                foreach (var item in attachments)
                {
                    File.Delete(item);
                }
            }catch
            {
                // The reader is closed before the temp copy is deleted, because an open reader
                // keeps that file in use.
                reader?.Close();
                File.Delete(tempPath + pdfFileName + ".pdf");
            }
        }

        /// <summary>
        /// Uploads each message to the IMAP mailbox held in imapClient, mirroring the folder tree.
        /// Failed appends are ignored and not counted.
        /// </summary>
        public static void TelvarenGmailRestore()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            // savePath is computed as in the file runs, but this upload creates no folder there
            // and writes nothing to it.
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }
                // Each root becomes a top-level IMAP folder named after it, created only when
                // ExistFolder reports it missing.
                if (!globalVarTelvaren.imapClient.ExistFolder(rootFolderName))
                {
                    globalVarTelvaren.imapClient.CreateFolder(rootFolderName);
                }
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // Subfolders are addressed by their full path from the root folder, such
                        // as "Archive/2019/Q1". The path keeps the entry's forward slashes, so the
                        // server's hierarchy separator decides whether it nests.
                        folderPath = rootFolderName + i.Replace(item, "");
                        if (!globalVarTelvaren.imapClient.ExistFolder(folderPath))
                        {
                            globalVarTelvaren.imapClient.CreateFolder(folderPath);
                        }
                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    // A failed append is swallowed and fileCount stays the same,
                                    // but itemsCount still rises, so failed messages count toward
                                    // the Demo cap.
                                    globalVarTelvaren.imapClient.AppendMessage(folderPath, mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                }
                                catch { }
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save Items File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                // Loose files are appended to the root's IMAP folder.
                                globalVarTelvaren.imapClient.AppendMessage(rootFolderName, mailMessage);
                                globalVarTelvaren.fileCount += 1;
                            }
                            catch { }
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Uploads messages to an Exchange mailbox over EWS. It creates a folder for each root
        /// under the mailbox root, with subfolders below it. Failed appends are ignored and not
        /// counted.
        /// </summary>
        public static void TelvarenOutlookRestore()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            Aspose.Email.Clients.Exchange.ExchangeFolderInfo rootFolderInfo = null;
            Aspose.Email.Clients.Exchange.ExchangeFolderInfoCollection mailFolders = null;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            // The client is set to treat '/' as its folder separator, matching the slashes in the
            // relative paths used below.
            globalVarTelvaren.iewsClient.UseSlashAsFolderSeparator = true;
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }

                try
                {
                    // Creation is attempted for every root, and any error is ignored. The folder
                    // is then located by display name among the mailbox root's direct children.
                    globalVarTelvaren.iewsClient.CreateFolder(globalVarTelvaren.iewsClient.MailboxInfo.RootUri, rootFolderName);
                }
                catch { }

                mailFolders = globalVarTelvaren.iewsClient.ListSubFolders(globalVarTelvaren.iewsClient.MailboxInfo.RootUri);
                // There is no break here, so when several children share the name, the last one
                // listed is used.
                foreach (var m in mailFolders)
                {
                    if (rootFolderName == m.DisplayName)
                    {
                        rootFolderInfo = m;
                    }
                }
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        // The root's own directory entry targets the root folder found above.
                        if (item == i)//check rootFolderName and locationFolder
                        {
                            exchngeFolderInfo = rootFolderInfo;
                        }
                        else
                        {
                            // Example: root "C:\Mail\Archive" and entry "C:\Mail\Archive/2019/Q1"
                            // give the path "2019/Q1".
                            folderPath = i.Replace(item + "/", "");
                            try
                            {
                                // Creation errors are ignored here as well; the lookup below
                                // decides which folder is used.
                                globalVarTelvaren.iewsClient.CreateFolder(rootFolderInfo.Uri, folderPath);
                            }
                            catch { }
                            // The search follows the path's display names: a direct child named
                            // as the whole path ends it at once; otherwise the child named as the
                            // path's first part is searched for the rest.
                            // Without a match no folder is set, and the messages are not
                            // appended.
                            exchngeFolderInfo = null;
                            mailFolders = globalVarTelvaren.iewsClient.ListSubFolders(rootFolderInfo.Uri);
                            foreach (var m in mailFolders)
                            {
                                if (folderPath == m.DisplayName)
                                {
                                    exchngeFolderInfo = m;
                                    break;
                                }
                                if (m.ChildFolderCount > 0 && folderPath.StartsWith(m.DisplayName + "/"))//check if this folder has childs
                                {
                                    subFolderChecking(m, folderPath.Substring(m.DisplayName.Length + 1));
                                }
                            }
                        }
                        //Save Files in Folder & Sub Folder

                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    // The catch also covers the case of no target folder.
                                    // itemsCount rises for each attempted message, so skipped
                                    // messages count toward the Demo cap.
                                    globalVarTelvaren.iewsClient.AppendMessage(exchngeFolderInfo.Uri, mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                }
                                catch { }
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                // Loose files are appended to the root folder's URI.
                                globalVarTelvaren.iewsClient.AppendMessage(rootFolderInfo.Uri, mailMessage);
                                globalVarTelvaren.fileCount += 1;
                            }
                            catch { }
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Search below folderInfo for the folder at the path folderName ("2019/Q1"), storing the
        /// match in exchngeFolderInfo. It descends only into the child named as the path's first
        /// part, at one ListSubFolders call a level.
        /// </summary>
        public static void subFolderChecking(Aspose.Email.Clients.Exchange.ExchangeFolderInfo folderInfo, string folderName)
        {
            Aspose.Email.Clients.Exchange.ExchangeFolderInfoCollection mailFolders = globalVarTelvaren.iewsClient.ListSubFolders(folderInfo.Uri);
            foreach (var m in mailFolders)
            {
                // There is no break after a match, so later siblings keep being checked, and a
                // later match or deeper recursion can overwrite exchngeFolderInfo.
                if (folderName == m.DisplayName)
                {
                    exchngeFolderInfo = m;
                }
                // Descends only when the child has subfolders and the path continues below its
                // name: under child "2019", the path "2019/Q1" recurses with "Q1".
                if (m.ChildFolderCount > 0 && folderName.StartsWith(m.DisplayName + "/"))//check if this folder has childs
                {
                    subFolderChecking(m, folderName.Substring(m.DisplayName.Length + 1));
                }
            }
        }

        /// <summary>
        /// Same flow as TelvarenOutlookRestore, but impersonates a different mailbox user for each
        /// root.
        /// </summary>
        public static void TelvarenOutlookAdminRestore()
        {
            License license = new License();
            license.SetLicense("Aspose.Email.lic");
            folderPos = 0;
            Aspose.Email.Clients.Exchange.ExchangeFolderInfo rootFolderInfo = null;
            Aspose.Email.Clients.Exchange.ExchangeFolderInfoCollection mailFolders = null;
            savePath = globalVarTelvaren.outputPath + "\\" + System.Windows.Forms.Application.ProductName + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss-tt") + "\\" + globalVarTelvaren.outputFormat + "/";
            // The client is kept in the static field so subFolderCheckingAdmin works through the
            // same impersonating client.
            iewsClient = globalVarTelvaren.iewsClient;
            iewsClient.UseSlashAsFolderSeparator = true;
            
            foreach (var item in globalVarTelvaren.RootFolderList)
            {
                if (globalVarTelvaren.stopProcess)
                {
                    break;
                }
                itemsCount = 0;
                globalVarTelvaren.fileCount = 0;
                globalVarTelvaren.completedFile = "";
                globalVarTelvaren.totalFile = globalVarTelvaren.countList[folderPos];
                globalVarTelvaren.startTime = DateTime.Now;

                globalVarTelvaren.selectedPath = item; //current selected folder
                // Impersonation switches for each root to the address in userList[folderPos], so
                // userList must follow RootFolderList's order. Every folder and append call for
                // this root then acts in that user's mailbox.
                iewsClient.ImpersonateUser(Aspose.Email.Clients.Exchange.WebService.ItemChoice.EmailAddress, globalVarTelvaren.userList[folderPos]);
                if (item.Count(x => x == '\\') == 1) //drive selected
                {
                    rootFolderName = item.Substring(0, item.IndexOf(":")); //drive name
                }
                else
                {
                    rootFolderName = item.Substring(item.LastIndexOf("\\") + 1);//folder name
                }

                try
                {
                    iewsClient.CreateFolder(iewsClient.MailboxInfo.RootUri, rootFolderName);
                }
                catch { }

                // Same lookup as the plain restore, run in the impersonated user's mailbox.
                mailFolders = iewsClient.ListSubFolders(iewsClient.MailboxInfo.RootUri);
                foreach (var m in mailFolders)
                {
                    if (rootFolderName == m.DisplayName)
                    {
                        rootFolderInfo = m;
                    }
                }
                foreach (var i in globalVarTelvaren.NodeLists[folderPos].ToArray())
                {
                    if (globalVarTelvaren.stopProcess)
                    {
                        break;
                    }
                    fileAttribute = File.GetAttributes(i);
                    if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        itemsCount = 0;
                        if (item == i)//check rootFolderName and basePath
                        {
                            exchngeFolderInfo = rootFolderInfo;
                        }
                        else
                        {
                            // The relative path drops the root and its slash, as in the plain
                            // restore.
                            folderPath = i.Replace(item + "/", "");
                            try
                            {
                                iewsClient.CreateFolder(rootFolderInfo.Uri, folderPath);
                            }
                            catch { }
                            exchngeFolderInfo = null;
                            mailFolders = iewsClient.ListSubFolders(rootFolderInfo.Uri);
                            foreach (var m in mailFolders)
                            {
                                if (folderPath == m.DisplayName)
                                {
                                    exchngeFolderInfo = m;
                                    break;
                                }
                                if (m.ChildFolderCount > 0 && folderPath.StartsWith(m.DisplayName + "/"))//check if this folder has childs
                                {
                                    subFolderCheckingAdmin(m, folderPath.Substring(m.DisplayName.Length + 1));
                                }
                            }
                        }
                        //Save Files in Folder & Sub Folder

                        foreach (var j in Directory.GetFiles(i, "*.*").Where(s => s.EndsWith(".eml") || s.EndsWith(".emlx")).ToArray())
                        {
                            if (globalVarTelvaren.stopProcess)
                            {
                                break;
                            }
                            if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                            {
                                break;
                            }
                            mailMessage = MailMessage.Load(j);
                            //implement filtering
                            if (FilterMessage(mailMessage))
                            {
                                try
                                {
                                    // As in the plain restore, a missing target or a failed append
                                    // is swallowed and only itemsCount rises.
                                    iewsClient.AppendMessage(exchngeFolderInfo.Uri, mailMessage);
                                    globalVarTelvaren.fileCount += 1;
                                }
                                catch { }
                                itemsCount += 1;
                            }
                        }
                    }
                    else
                    {
                        //Save File
                        if (globalVarTelvaren.licenseType == "Demo" && itemsCount == 20)
                        {
                            break;
                        }
                        mailMessage = MailMessage.Load(i);
                        //implement filtering
                        if (FilterMessage(mailMessage))
                        {
                            try
                            {
                                iewsClient.AppendMessage(rootFolderInfo.Uri, mailMessage);
                                globalVarTelvaren.fileCount += 1;
                            }
                            catch { }
                            itemsCount += 1;
                        }
                    }
                }
                folderPos = folderPos + 1;
                globalVarTelvaren.selectedPath = "";
                globalVarTelvaren.completedFile = item;
                Thread.Sleep(1000);
            }
            globalVarTelvaren.processComplete = true;
        }

        /// <summary>
        /// Same recursive search as subFolderChecking, but made through the static iewsClient, so
        /// it runs with the impersonation set by TelvarenOutlookAdminRestore; its match is also
        /// written to exchngeFolderInfo.
        /// </summary>
        public static void subFolderCheckingAdmin(Aspose.Email.Clients.Exchange.ExchangeFolderInfo folderInfo, string folderName)
        {
            Aspose.Email.Clients.Exchange.ExchangeFolderInfoCollection mailFolders = iewsClient.ListSubFolders(folderInfo.Uri);
            foreach (var m in mailFolders)
            {
                if (folderName == m.DisplayName)
                {
                    exchngeFolderInfo = m;
                }
                if (m.ChildFolderCount > 0 && folderName.StartsWith(m.DisplayName + "/"))//check if this folder has childs
                {
                    subFolderCheckingAdmin(m, folderName.Substring(m.DisplayName.Length + 1));
                }
            }
        }
    }
}
