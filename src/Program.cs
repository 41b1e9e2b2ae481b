/*
 * Turns the command line into settings on the shared static globalVarTelvaren and picks the job
 * that FORMAT names. It then runs that job on a worker thread while the main thread polls the
 * job's progress fields every 100 ms and prints each change. ReadArguments, including AddSources
 * and the making of any server client, must finish before the job starts, because the job reads
 * all of that state. Stopping is cooperative: SIGINT only raises stopProcess, which the job has to
 * check. Exit codes are 2 for a usage error, 1 for a failure in setup or in the job, and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenvaZo._0_
{
    /// <summary>
    /// The start: Telvaren.exe FORMAT OUTPUT SOURCE... [options]. Fills globalVarTelvaren from the
    /// arguments, builds the work lists from the sources, runs the job that FORMAT names and prints
    /// its progress.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Keys are looked up after ToUpperInvariant, so pst and Pst both pick the PST job. A
        /// format added here also needs its name in usage.
        /// </summary>
        static readonly Dictionary<string, Action> jobs = new Dictionary<string, Action>
        {
            { "PST", TelvarenConversation.TelvarenPstConversation },
            { "MSG", TelvarenConversation.TelvarenMsgConversation },
            { "EML", TelvarenConversation.TelvarenEmlConversation },
            { "EMLX", TelvarenConversation.TelvarenEmlxConversation },
            { "HTML", TelvarenConversation.TelvarenHtmlConversation },
            { "MHTML", TelvarenConversation.TelvarenMhtmlConversation },
            { "DOC", TelvarenConversation.TelvarenDocConversation },
            { "RTF", TelvarenConversation.TelvarenRtfConversation },
            { "MBOX", TelvarenConversation.TelvarenMboxConversation },
            { "PDF", TelvarenConversation.TelvarenPdfConversation },
            { "GMAIL", TelvarenConversation.TelvarenGmailRestore },
            { "OUTLOOK", TelvarenConversation.TelvarenOutlookRestore },
            { "OUTLOOKADMIN", TelvarenConversation.TelvarenOutlookAdminRestore },
        };

        const string usage =
            "Usage: Telvaren.exe FORMAT OUTPUT SOURCE... [options]\n" +
            "FORMAT: PST MSG EML EMLX HTML MHTML DOC RTF MBOX PDF GMAIL OUTLOOK OUTLOOKADMIN\n" +
            "SOURCE: a folder of .eml/.emlx messages, or a message file\n" +
            "Options:\n" +
            "  --name \"SCHEME\"             file name scheme, e.g. \"Subject + Date(DD - MM - YYYY)\"\n" +
            "  --split \"5 MB\"              split PST files at this size (MB or GB)\n" +
            "  --date FROM TO              only messages sent in this range\n" +
            "  --subject|--sender|--to|--cc|--bcc COND TEXT   COND: Contains or \"Doesn't Contains\"\n" +
            "  --with-attachments | --without-attachments\n" +
            "  --attach embed|separate|pdf|append   PDF attachment handling\n" +
            "  --single-pdf                one PDF a folder\n" +
            "  --imap HOST PORT USER PASSWORD       IMAP mailbox for GMAIL\n" +
            "  --ews MAILBOX USER PASSWORD          Exchange mailbox for OUTLOOK and OUTLOOKADMIN\n" +
            "  --users ADDRESS,ADDRESS     one mailbox user a SOURCE, for OUTLOOKADMIN";

        static int Main(string[] args)
        {
            Action job;
            try
            {
                // Everything the job reads from globalVarTelvaren is set in here, so this must
                // return before the worker thread below is started.
                job = ReadArguments(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(usage);
                // Exit code 2 marks a usage error and is kept apart from 1, which marks a failure
                // in setting up or running the job.
                return 2;
            }
            catch (Exception e)
            {
                // The IMAP or Exchange client could not be had, e.g. the server refused the login.
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }

            // Ctrl+C sets stopProcess; the job ends after the message in hand. Mono hands SIGINT to
            // Console.CancelKeyPress only on a terminal, so the signal itself is waited for.
            Mono.Unix.UnixSignal interrupt = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT);
            // Made a background thread so that it never keeps the process alive after Main
            // returns, even though WaitOne may never come back.
            new Thread(() =>
            {
                interrupt.WaitOne();
                globalVarTelvaren.stopProcess = true;
            }) { IsBackground = true }.Start();

            Exception failure = null;
            // The job runs off the main thread so the loop below can print while it works. An
            // exception is caught into failure rather than lost on the worker thread, and it is
            // read only after Join has returned true.
            Thread worker = new Thread(() =>
            {
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            worker.Start();
            string shown = null, completed = "";
            do
            {
                // Example: selectedPath \home\me\Inbox with fileCount 3 and totalFile 5 prints
                // /home/me/Inbox: 3 of 5. An empty selectedPath means no folder is in hand yet and
                // prints nothing.
                string progress = globalVarTelvaren.selectedPath == "" ? null : globalVarTelvaren.selectedPath.Replace('\\', '/') + ": " + globalVarTelvaren.fileCount + " of " + globalVarTelvaren.totalFile;
                // Printing only on change keeps the 100 ms poll from repeating the same line.
                if (progress != null && progress != shown)
                {
                    Console.WriteLine(progress);
                    shown = progress;
                }
                // Printed once each time completedFile takes a new value, as in Completed:
                // /home/me/Inbox, 3 of 5. A root that completes under the same name as the one
                // before it is not printed again.
                if (globalVarTelvaren.completedFile != "" && globalVarTelvaren.completedFile != completed)
                {
                    completed = globalVarTelvaren.completedFile;
                    Console.WriteLine("Completed: " + completed.Replace('\\', '/') + ", " + globalVarTelvaren.fileCount + " of " + globalVarTelvaren.totalFile);
                }
            } while (!worker.Join(100));

            if (failure != null)
            {
                Console.Error.WriteLine("Error: " + failure.Message);
                return 1;
            }
            // A stop is not an error: the output path is still printed and the exit code stays 0.
            if (globalVarTelvaren.stopProcess)
            {
                Console.WriteLine("Stopped.");
            }
            Console.WriteLine("Output: " + TelvarenConversation.savePath.Replace('\\', '/'));
            return 0;
        }

        /// <summary>
        /// Sets globalVarTelvaren from the arguments and gives the job FORMAT names. Throws
        /// ArgumentException for wrong or missing arguments.
        /// </summary>
        static Action ReadArguments(string[] args)
        {
            if (args.Length < 3)
            {
                throw new ArgumentException("FORMAT, OUTPUT and at least one SOURCE are needed.");
            }
            globalVarTelvaren.outputFormat = args[0].ToUpperInvariant();
            if (!jobs.TryGetValue(globalVarTelvaren.outputFormat, out Action job))
            {
                throw new ArgumentException("Unknown FORMAT: " + args[0]);
            }
            globalVarTelvaren.outputPath = Path.GetFullPath(args[1]);

            List<string> sources = new List<string>();
            string[] imap = null, ews = null;
            int a = 2;
            // SOURCE values are every argument up to the first one starting with --. A source
            // whose name starts with -- cannot be given, and anything after the first option is
            // read as an option.
            for (; a < args.Length && !args[a].StartsWith("--"); a++)
            {
                sources.Add(args[a]);
            }
            // Reached when the third argument is already an option, e.g. Telvaren.exe PST out
            // --name X.
            if (sources.Count == 0)
            {
                throw new ArgumentException("At least one SOURCE is needed.");
            }
            while (a < args.Length)
            {
                string option = args[a++];
                // take returns the n values after the option and moves the shared index a past
                // them, so the loop resumes at the next option. For example, --date with only one
                // value left throws --date needs 2 value(s).
                Func<int, string[]> take = n =>
                {
                    if (a + n > args.Length)
                    {
                        throw new ArgumentException(option + " needs " + n + " value(s).");
                    }
                    string[] values = args.Skip(a).Take(n).ToArray();
                    a += n;
                    return values;
                };
                // Sets one of the subject, sender, to, cc and bcc filters from COND TEXT.
                void condition(ref bool filtering, ref string filterCondition, ref string filterValue)
                {
                    // The ref parameters bind straight to globalVarTelvaren's members, so those
                    // must stay fields; C# cannot pass a property by ref.
                    string[] v = take(2);
                    // COND is compared exactly and case-sensitively, so contains is refused.
                    // Repeating the same option overwrites the earlier condition and text.
                    if (v[0] != "Contains" && v[0] != "Doesn't Contains")
                    {
                        throw new ArgumentException(option + ": COND is Contains or \"Doesn't Contains\".");
                    }
                    filtering = true;
                    filterCondition = v[0];
                    filterValue = v[1];
                    globalVarTelvaren.applyFilter = true;
                }
                switch (option)
                {
                    case "--name":
                        globalVarTelvaren.nameFormat = take(1)[0];
                        break;
                    case "--split":
                        globalVarTelvaren.splitSize = take(1)[0];
                        // Only the unit and the space before it are checked: 5 MB and 2 GB pass,
                        // 5MB is refused, and the number itself is not checked here.
                        if (!globalVarTelvaren.splitSize.EndsWith(" MB") && !globalVarTelvaren.splitSize.EndsWith(" GB"))
                        {
                            throw new ArgumentException("--split takes a size such as \"5 MB\" or \"2 GB\".");
                        }
                        globalVarTelvaren.splitFile = true;
                        break;
                    case "--date":
                        string[] range = take(2);
                        globalVarTelvaren.fromDate = ParseDate(range[0]);
                        globalVarTelvaren.toDate = ParseDate(range[1]);
                        globalVarTelvaren.dateFiltering = true;
                        globalVarTelvaren.applyFilter = true;
                        break;
                    case "--subject":
                        condition(ref globalVarTelvaren.subjectFiltering, ref globalVarTelvaren.subjectCondition, ref globalVarTelvaren.subjectValue);
                        break;
                    case "--sender":
                        condition(ref globalVarTelvaren.senderFiltering, ref globalVarTelvaren.senderCondition, ref globalVarTelvaren.senderValue);
                        break;
                    case "--to":
                        condition(ref globalVarTelvaren.reciverFiltering, ref globalVarTelvaren.reciverCondition, ref globalVarTelvaren.reciverValue);
                        break;
                    case "--cc":
                        condition(ref globalVarTelvaren.carboncopyFiltering, ref globalVarTelvaren.carboncopyCondition, ref globalVarTelvaren.carboncopyValue);
                        break;
                    case "--bcc":
                        condition(ref globalVarTelvaren.blindcopyFiltering, ref globalVarTelvaren.blindcopyCondition, ref globalVarTelvaren.blindcopyValue);
                        break;
                    case "--with-attachments":
                    case "--without-attachments":
                        // Both options share one flag pair, so the last of them given decides
                        // saveAttachFile.
                        globalVarTelvaren.applyAttachmentFiltering = true;
                        globalVarTelvaren.saveAttachFile = option == "--with-attachments";
                        globalVarTelvaren.applyFilter = true;
                        break;
                    case "--attach":
                        // Each value sets its own flag and never clears another, so repeating
                        // --attach with embed and then pdf leaves both flags set.
                        switch (take(1)[0])
                        {
                            case "embed": globalVarTelvaren.embedAttach = true; break;
                            case "separate": globalVarTelvaren.separateAttach = true; break;
                            case "pdf": globalVarTelvaren.pdfAttach = true; break;
                            case "append": globalVarTelvaren.appendAttach = true; break;
                            default: throw new ArgumentException("--attach takes embed, separate, pdf or append.");
                        }
                        break;
                    case "--single-pdf":
                        globalVarTelvaren.singlePdf = true;
                        break;
                    case "--imap":
                        imap = take(4);
                        // Checked here so that int.Parse on the same text cannot fail when the
                        // client is made. TryParse also refuses numbers too large for int.
                        if (!int.TryParse(imap[1], out _))
                        {
                            throw new ArgumentException("--imap: PORT must be a number.");
                        }
                        break;
                    case "--ews":
                        ews = take(3);
                        break;
                    case "--users":
                        globalVarTelvaren.userList = take(1)[0].Split(',').Select(u => u.Trim()).ToList();
                        break;
                    default:
                        // A stray value after the options, such as a SOURCE given late, also lands
                        // here as an unknown option.
                        throw new ArgumentException("Unknown option: " + option);
                }
            }
            // Must run before the checks below, because the OUTLOOKADMIN check counts the
            // RootFolderList that AddSources fills.
            AddSources(sources);

            if (globalVarTelvaren.outputFormat == "GMAIL" && imap == null)
            {
                throw new ArgumentException("GMAIL needs --imap HOST PORT USER PASSWORD.");
            }
            if (globalVarTelvaren.outputFormat.StartsWith("OUTLOOK") && ews == null)
            {
                throw new ArgumentException(globalVarTelvaren.outputFormat + " needs --ews MAILBOX USER PASSWORD.");
            }
            // One user is needed for each root, in RootFolderList order. Two loose files from one
            // folder make one root and so need one address.
            if (globalVarTelvaren.outputFormat == "OUTLOOKADMIN" && globalVarTelvaren.userList.Count != globalVarTelvaren.RootFolderList.Count)
            {
                throw new ArgumentException("OUTLOOKADMIN needs --users with one address a root.");
            }
            // Clients are made only after every argument check has passed, so a usage error never
            // reaches a server. Any exception here other than ArgumentException leads to Main's
            // exit code 1.
            if (imap != null)
            {
                globalVarTelvaren.imapClient = new Aspose.Email.Clients.Imap.ImapClient(imap[0], int.Parse(imap[1]), imap[2], imap[3]);
            }
            if (ews != null)
            {
                globalVarTelvaren.iewsClient = Aspose.Email.Clients.Exchange.WebService.EWSClient.GetEWSClient(ews[0], ews[1], ews[2]);
            }
            return job;
        }

        /// <summary>
        /// Throws ArgumentException, so a bad date gives the usage text and exit code 2. TryParse
        /// follows the current culture, so a date such as 03/04/2020 is read by the machine's
        /// settings.
        /// </summary>
        static DateTime ParseDate(string text)
        {
            if (!DateTime.TryParse(text, out DateTime date))
            {
                throw new ArgumentException("--date: not a date: " + text);
            }
            return date;
        }

        /// <summary>
        /// Builds RootFolderList, NodeLists and countList. A folder is a root of its own, listed as
        /// itself and every folder below it ("root/sub/subsub"). Message files given one by one are
        /// loose entries of a root that is their own folder. Roots are handed on with "/" turned into
        /// "\" since the jobs name a root by its last backslash segment; MONO_IOMAP maps them back.
        /// </summary>
        static void AddSources(List<string> sources)
        {
            // The suffix test is case-sensitive: a.EML is not counted.
            Func<string, bool> isMessage = s => s.EndsWith(".eml") || s.EndsWith(".emlx");
            // Maps a loose file's folder to its index in the three lists, so later files from the
            // same folder join that entry.
            Dictionary<string, int> looseRoots = new Dictionary<string, int>();
            foreach (var source in sources)
            {
                // The trailing / is trimmed so that dir and dir/ give the same root, and so the
                // Substring below cuts after exactly one separator.
                string full = Path.GetFullPath(source).TrimEnd('/');
                if (Directory.Exists(full))
                {
                    string root = full.Replace('/', '\\');
                    List<string> nodes = new List<string> { root };
                    // Ordinal order puts a parent before its children, e.g. Inbox/Sub before
                    // Inbox/Sub/Deep, because a parent path is a prefix of its child's.
                    foreach (var d in Directory.GetDirectories(full, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        // Example: the source /home/me/Inbox with subfolder Sub/Deep gives the
                        // node \home\me\Inbox/Sub/Deep.
                        nodes.Add(root + "/" + d.Substring(full.Length + 1));
                    }
                    // RootFolderList, NodeLists and countList always grow together, so one index
                    // names the same root in all three.
                    globalVarTelvaren.RootFolderList.Add(root);
                    globalVarTelvaren.NodeLists.Add(nodes);
                    globalVarTelvaren.countList.Add(Directory.GetFiles(full, "*", SearchOption.AllDirectories).Count(isMessage));
                }
                else if (File.Exists(full))
                {
                    string root = Path.GetDirectoryName(full).Replace('/', '\\');
                    // Only loose roots are looked up here. A file inside a folder that was also
                    // given as a folder source therefore gets a second, separate entry with the
                    // same root name.
                    if (!looseRoots.TryGetValue(root, out int pos))
                    {
                        pos = globalVarTelvaren.RootFolderList.Count;
                        looseRoots[root] = pos;
                        globalVarTelvaren.RootFolderList.Add(root);
                        globalVarTelvaren.NodeLists.Add(new List<string>());
                        globalVarTelvaren.countList.Add(0);
                    }
                    globalVarTelvaren.NodeLists[pos].Add(root + "/" + Path.GetFileName(full));
                    // Each file given counts one whatever its extension, and a file given twice is
                    // listed and counted twice.
                    globalVarTelvaren.countList[pos] += 1;
                }
                else
                {
                    throw new ArgumentException("No such folder or file: " + source);
                }
            }
        }
    }
}
