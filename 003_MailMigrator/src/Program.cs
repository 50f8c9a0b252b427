/*
 * The start: reads the command line, picks a provider with the detectors and runs a backup to
 * standard output, a restore of a dump, or a listing of the ids already at the destination.
 */
using MailMigrator.Core;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Progress.Restore;
using MailMigrator.Core.Provider;
using MailMigrator.Detectors;
using MailMigrator.Providers;
using MailMigrator.Utils;
using System;
using System.Collections.Specialized;
using System.IO;

namespace MailMigrator
{
    internal class Program
    {
        /// <summary>
        /// Returns 0 on success, including when only the usage is printed. Returns 1 on any
        /// exception; its message is logged as an error, with full details only under --debug.
        /// </summary>
        private static int Main(string[] args)
        {
            ICmdArgsParser argParser = new CmdArgsParser(args);
            // Set first so that detectors and providers can write debug lines from the start.
            Logger.DebugEnabled = argParser.Contains("debug");
            // Declared outside the try so the finally can shut down whichever provider was
            // detected, even when the work after detection throws.
            IProvider provider = null;
            try
            {
                // --backup takes priority when it is given together with --restore or --list-ids.
                if (argParser.Contains("backup"))
                {
                    // The array order sets the priority: the command-line detector is asked first,
                    // then the static IMAP one.
                    IBackupProvider backupProvider = Detect(new IBackupProviderDetector[] {
                        new CommandLineBackupProviderDetector(argParser), new StaticIMAPBackupProviderDetector(argParser) });
                    provider = backupProvider;
                    Backup(argParser, backupProvider);
                }
                else if (argParser.Contains("restore") || argParser.Contains("list-ids"))
                {
                    IRestoreProvider restoreProvider = Detect(new IRestoreProviderDetector[] {
                        new CommandLineRestoreProviderDetector(argParser), new PleskRestoreProviderDetector(argParser) });
                    provider = restoreProvider;
                    // --list-ids alone gives the listing; with --restore also present, a restore
                    // runs instead.
                    if (argParser.Contains("restore"))
                    {
                        Restore(argParser, restoreProvider);
                    }
                    else
                    {
                        var messageIds = new MessageIDList();
                        restoreProvider.ListMessageIds(GetAccount(argParser), messageIds);
                        foreach (string messageId in messageIds)
                        {
                            // Ids go to standard output one per line, because log lines go to
                            // standard error.
                            Console.WriteLine(messageId);
                        }
                    }
                }
                else
                {
                    PrintUsage();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                Logger.Error("{0}", ex.Message);
                return 1;
            }
            finally
            {
                // Null when detection threw or when only the usage was printed.
                if (provider != null)
                {
                    provider.Shutdown();
                }
            }
        }

        /// <summary>
        /// Only the first applicable detector is used; if its Detect throws, later detectors are
        /// not tried.
        /// </summary>
        private static IBackupProvider Detect(IBackupProviderDetector[] detectors)
        {
            foreach (IBackupProviderDetector detector in detectors)
            {
                if (detector.IsApplicable())
                {
                    return detector.Detect();
                }
            }
            throw new CommandLineArgumentException("No backup provider was found");
        }

        private static IRestoreProvider Detect(IRestoreProviderDetector[] detectors)
        {
            foreach (IRestoreProviderDetector detector in detectors)
            {
                if (detector.IsApplicable())
                {
                    return detector.Detect();
                }
            }
            throw new CommandLineArgumentException("No restore provider was found: give --provider");
        }

        private static MailAccount GetAccount(ICmdArgsParser argParser)
        {
            if (!argParser.Contains("account"))
            {
                throw new CommandLineArgumentException("--account=USER@DOMAIN is required");
            }
            // The password is "" when it is not given; MailAccount splits the account at its last
            // '@'.
            return new MailAccount(argParser.Get("account"), argParser.Contains("password") ? argParser.Get("password") : "");
        }

        private static void Backup(ICmdArgsParser argParser, IBackupProvider backupProvider)
        {
            var excludeIds = new MessageIDList();
            if (argParser.Contains("exclude-ids"))
            {
                // Each line is added as it stands, untrimmed, and then matched without regard to
                // case.
                foreach (string messageId in File.ReadAllLines(argParser.Get("exclude-ids")))
                {
                    excludeIds.AddId(messageId);
                }
            }
            var dumpWriter = new DumpWriter();
            try
            {
                backupProvider.DoBackupMessages(GetAccount(argParser), dumpWriter, excludeIds);
            }
            finally
            {
                // Closed even when the backup throws, before the exception reaches Main.
                dumpWriter.Close();
            }
        }

        private static void Restore(ICmdArgsParser argParser, IRestoreProvider restoreProvider)
        {
            MailAccount account = GetAccount(argParser);
            DumpReader dumpReader = argParser.Contains("dump") ? new DumpReader(argParser.Get("dump")) : new DumpReader();
            RestoreProgress progress = argParser.Contains("progress") ? new RestoreProgressFile(argParser.Get("progress")) : new RestoreProgressEmpty();
            // Checked before each message is read, so a restore can be stopped between messages;
            // it is given null when --stop-mark is absent.
            var stopMark = new StopMark(argParser.Contains("stop-mark") ? argParser.Get("stop-mark") : null);
            var flags = new StringDictionary();
            int restored = 0;
            // The running total of BodyContent lengths, reported to progress together with the
            // count after each message.
            int restoredLength = 0;
            try
            {
                MailMessage message;
                // Ends when the stop mark is set or when ReadMessage returns null at the end of
                // the dump.
                while (!stopMark.isSet() && (message = dumpReader.ReadMessage()) != null)
                {
                    restoreProvider.DoRestoreMessage(account, message);
                    restored++;
                    restoredLength += message.BodyContent.Length;
                    progress.SetRestored(restored, restoredLength);
                    if (message.HasUID)
                    {
                        // The key is the UID with characters not allowed in file names replaced by
                        // '_', so "a/b:c" gives "a_b_c". A later message with the same key
                        // overwrites the earlier one.
                        flags[MailMessageFileUtils.GetValidFileNameUID(message)] = message.GetFlagsAsString();
                    }
                }
            }
            finally
            {
                // If a restore throws, the reader is still closed, but the steps below are
                // skipped, so progress is not marked finished and no flags are registered.
                dumpReader.Close();
            }
            // Also reached after a stop mark, so a stopped restore still registers the flags of
            // the messages restored so far.
            progress.SetRestoreMessagesFinished();
            restoreProvider.RegisterRestoredMessages(account, flags);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  MailMigrator.exe --backup  --account=USER@DOMAIN --password=PW [--provider=ID] [--exclude-ids=FILE] [--NAME=VALUE...]");
            Console.WriteLine("  MailMigrator.exe --restore --account=USER@DOMAIN --password=PW [--provider=ID] [--dump=FILE] [--progress=FILE] [--stop-mark=FILE] [--NAME=VALUE...]");
            Console.WriteLine("  MailMigrator.exe --list-ids --account=USER@DOMAIN --password=PW [--provider=ID] [--NAME=VALUE...]");
            Console.WriteLine("  --debug writes debug lines to standard error; --NAME=VALUE sets a provider parameter.");
            Console.WriteLine("Backup providers:");
            // Each known provider is printed with its parameters, which also go on the command
            // line as --NAME=VALUE.
            foreach (IBackupProvider backupProvider in ProviderFactory.GetAllBackupProviders())
            {
                PrintProvider(backupProvider);
            }
            Console.WriteLine("Restore providers:");
            foreach (IRestoreProvider restoreProvider in ProviderFactory.GetAllRestoreProviders())
            {
                PrintProvider(restoreProvider);
            }
        }

        private static void PrintProvider(IProvider provider)
        {
            Console.WriteLine("  {0}", provider.GetProviderId());
            foreach (ProviderParameter parameter in provider.GetParameters().GetParametersArray())
            {
                Console.WriteLine("    --{0}=VALUE  {1}", parameter.Name, parameter.Description);
            }
        }
    }
}
