/*
 * Tests the custom-title document retriever, which turns a window's process name and title into a
 * document by following tab-separated rules in a rules file in the host's data directory. Each
 * test builds a HostFixture whose data directory is seeded before the host starts. It then asks
 * host.Doc(process, id, title) for a DocumentInfo, which is null when no rule applies. The tests
 * also cover rules edited while the host runs, disposal while the rules file changes, moving a
 * legacy rules file, default rules, and jump-list lookups of full paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests
{
    public class CustomTitleTests
    {
        /// <summary>
        /// The rule is a process name, a tab and a title pattern; group 1 gives both the group name
        /// and the document name, so "notes.txt - Notepad" becomes "notes.txt".
        /// </summary>
        private const string NotepadRule = "notepad\t^(.*) - Notepad$";

        private static string RulesFile(string dataDir) => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "local-custom-title.txt");

        private static HostFixture HostWithRules(params string[] rules)
        {
            // The callback gets the data directory and writes the rules, one per line, to the
            // plugin's rules path.
            return HostFixture.Create(dataDir =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RulesFile(dataDir)));
                File.WriteAllText(RulesFile(dataDir), string.Join(Environment.NewLine, rules));
            });
        }

        [Fact]
        public void RuleNamesTheDocumentOfItsProcessOnly()
        {
            // The gedit rule has five fields: its replacements "[$1]" and "docs/$1" give the group
            // name and the document name, so "a.txt - gedit" becomes "[a.txt]" and "docs/a.txt".
            using var host = HostWithRules(NotepadRule, "gedit\t^(.*) - gedit$\t^(.*) - gedit$\t[$1]\tdocs/$1");

            var document = host.Doc("notepad", 7, "notes.txt - Notepad");
            Assert.Equal("notes.txt", document.DocumentGroupName);
            Assert.Equal("notes.txt", document.DocumentName);
            // The same title under another process gives no document, because a rule applies only
            // to its own process.
            Assert.Null(host.Doc("wordpad", 7, "notes.txt - Notepad"));
            var replaced = host.Doc("gedit", 8, "a.txt - gedit");
            Assert.Equal("[a.txt]", replaced.DocumentGroupName);
            Assert.Equal("docs/a.txt", replaced.DocumentName);
        }

        [Fact]
        public void TitleMatchingNoRuleAndSkippedLinesGiveNoDocument()
        {
            // "Untitled" fails the first rule's " - Notepad$" pattern, and the test expects
            // neither the tab-less line nor the rule keyed "^notepad" to give a document either.
            using var host = HostWithRules(NotepadRule, "comment line without a tab mentioning notepad", "^notepad\t^(.*)$");

            Assert.Null(host.Doc("notepad", 7, "Untitled"));
        }

        [Fact]
        public void EditedRulesFileAppliesToTheNextWindow()
        {
            using var host = HostWithRules(NotepadRule);
            Assert.Null(host.Doc("gedit", 8, "a.txt - gedit"));

            // The appended rule is picked up while the host runs, so the loop polls every 50 ms
            // for up to 5 s for it to apply.
            File.AppendAllText(RulesFile(host.DataDir), Environment.NewLine + "gedit\t^(.*) - gedit$");

            var watch = Stopwatch.StartNew();
            DocumentInfo document;
            while ((document = host.Doc("gedit", 8, "a.txt - gedit")) == null && watch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(50);
            Assert.Equal("a.txt", document?.DocumentName);
        }

        [Fact]
        public async Task DisposingWhileTheRulesFileChangesReturns()
        {
            var host = HostWithRules(NotepadRule);
            Assert.NotNull(host.Doc("notepad", 7, "notes.txt - Notepad")); // starts the rules file watcher
            var retriever = host.Host.Container.GetAllInstances<IDocumentRetreiver>().OfType<CustomTitleRetreiver>().Single();
            // The private lock is read by reflection so that the test can hold the same lock a
            // window lookup holds.
            var lookupLock = typeof(CustomTitleRetreiver).GetField("_initializeLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(retriever);

            // While holding the lock, the task changes the file, waits a second so the watcher
            // reports the change, and then disposes the retriever.
            var disposed = Task.Run(() =>
            {
                lock (lookupLock) // as a window lookup holds it while the watcher reports the change
                {
                    File.AppendAllText(RulesFile(host.DataDir), Environment.NewLine);
                    Thread.Sleep(1000);
                    retriever.Dispose();
                }
            });

            // WhenAny returns whichever task ends first, so this passes only if Dispose returns
            // before the 10-second delay ends.
            Assert.Same(disposed, await Task.WhenAny(disposed, Task.Delay(TimeSpan.FromSeconds(10))));
            host.Dispose(); // not when deadlocked: it would wait for the same locks
        }

        [Fact]
        public void OldRulesFileIsMovedAndDefaultRulesAreWrittenOtherwise()
        {
            // A name_customization.txt at the root of the data directory is moved to the plugin's
            // rules path with its content unchanged.
            using (var host = HostFixture.Create(dataDir => File.WriteAllText(Path.Combine(dataDir, "name_customization.txt"), NotepadRule)))
            {
                Assert.False(File.Exists(Path.Combine(host.DataDir, "name_customization.txt")));
                Assert.Equal(NotepadRule, File.ReadAllText(RulesFile(host.DataDir)));
                Assert.Equal("notes.txt", host.Doc("notepad", 7, "notes.txt - Notepad").DocumentName);
            }
            using (var host = new HostFixture())
            {
                var defaultRules = File.ReadAllLines(RulesFile(host.DataDir));
                Assert.NotEmpty(defaultRules);
                // A fresh data directory gets default rules with no tab on any line.
                Assert.DoesNotContain(defaultRules, line => line.Contains('\t'));
            }
        }

        [Fact]
        public void JumpListGivesTheFullPathAndAnIncompleteAnswerFallsBackToTheRule()
        {
            // XDG_CONFIG_HOME points at a unique temporary directory so that jump lists are looked
            // for in its Microsoft/Windows/Recent/AutomaticDestinations folder; the finally block
            // restores the variable and deletes the directory.
            var configDir = Path.Combine(Path.GetTempPath(), "jumplist-tests-" + Guid.NewGuid().ToString("N"));
            var jumpListDir = Path.Combine(configDir, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            Directory.CreateDirectory(jumpListDir);
            var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configDir);
            try
            {
                using var host = HostWithRules(NotepadRule);
                host.Host.Settings.Set("CustomTitle_Enabled", "true");
                int pid = Environment.ProcessId;

                // With no jump-list entry, the rule's captured name is the document name.
                Assert.Equal("other.txt", host.Doc("notepad", pid, "other.txt - Notepad").DocumentName);

                // An entry whose file name matches the title's captured name makes the full path
                // the document name.
                WriteJumpList(Path.Combine(jumpListDir, "a.automaticDestinations-ms"), "/home/u/docs/notes.txt", DateTimeOffset.Now);
                Assert.Equal("/home/u/docs/notes.txt", host.Doc("notepad", pid, "notes.txt - Notepad").DocumentName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                Directory.Delete(configDir, true);
            }
        }

        /// <summary>Writes an automatic jump list (version 4 DestList) with one entry.</summary>
        private static void WriteJumpList(string path, string entryPath, DateTimeOffset lastUsed)
        {
            // The layout matches the DestList reader: version 4 and count 1 plus 24 zero bytes
            // make the 32-byte header, followed by the 96 skipped bytes, the FILETIME, the pin
            // status, the 16 bytes read for version 3 and later, the length in UTF-16 units, the
            // path and a closing reserved Int32.
            using var root = RootStorage.Create(path);
            using var stream = root.CreateStream("DestList");
            var writer = new BinaryWriter(stream, Encoding.Unicode);
            writer.Write(4);
            writer.Write(1);
            writer.Write(new byte[24]);
            writer.Write(new byte[96]);
            writer.Write(lastUsed.ToFileTime());
            writer.Write(-1);
            writer.Write(new byte[16]);
            writer.Write((ushort)entryPath.Length);
            writer.Write(Encoding.Unicode.GetBytes(entryPath));
            writer.Write(0);
            writer.Flush();
        }
    }
}
