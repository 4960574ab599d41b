/*
 * Turns a tracked window's title into a document group and document name by matching it against
 * tab-separated regex rules read from a local and a common rules file. GetDocument lazily loads
 * the rules, which on first use also starts a watcher on the local file, then tries each rule for
 * the window's process in turn and returns the first one that yields a non-empty group. When
 * jump-list lookup is enabled, the document name becomes a recent file path if one is found.
 * Results go into a RecentFileCache that is consulted before any regex runs. A single lock
 * serialises lookups, rule reloads from the file-change handler, and disposal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JetBrains.Annotations;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// The rules array, the rules-file paths, the watcher and the cache are shared between
    /// GetDocument, OnFileChanged and Dispose, and are only touched under _initializeLock.
    /// </summary>
    [DocumentRetreiver(CallOrder = 11, DocumentCacheOption = DocumentCacheOption.NoCaching)]
    [UsedImplicitly]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _cache;
        /// <summary>
        /// Holds the watcher on the local rules file only; it is replaced whenever LoadRulesSetup
        /// runs.
        /// </summary>
        [CanBeNull]
        private CustomTitleFileWatcher _watcher;
        /// <summary>
        /// Stays null until first read through LocalCustomTitleRulesFilePath, so null also means
        /// the watcher has not been set up yet.
        /// </summary>
        [CanBeNull]
        private string _localCustomTitleRulesFilePath;
        [CanBeNull]
        private string _commonCustomTitleRulesFilePath;
        /// <summary>
        /// Null means the rules must be reread from disk on the next access to Rules; OnFileChanged
        /// resets it to null.
        /// </summary>
        [CanBeNull]
        private RuleEntry[] _customTitleRules;
        [NotNull]
        private string LocalCustomTitleRulesFilePath
        {
            get
            {
                if (_localCustomTitleRulesFilePath == null)
                {
                    // The field must be assigned before LoadRulesSetup runs, because that method
                    // reads this property again; otherwise the getter would recurse endlessly.
                    _localCustomTitleRulesFilePath = GetLocalRulesFilePath();
                    this.LoadRulesSetup();
                }
                return _localCustomTitleRulesFilePath;
            }
        }
        [NotNull]
        private string CommonCustomTitleRulesFilePath => _commonCustomTitleRulesFilePath ?? (_commonCustomTitleRulesFilePath = GetCommonRulesFilePath());
        /// <summary>
        /// RuleEntry does not override Equals, so Union compares by reference and keeps every
        /// entry. Local rules come first and therefore win over common rules for the same process.
        /// </summary>
        [NotNull]
        private RuleEntry[] Rules => _customTitleRules ?? (_customTitleRules = LoadRules(LocalCustomTitleRulesFilePath).Union(LoadRules(CommonCustomTitleRulesFilePath)).ToArray());

        /// <summary>
        /// Returns path where to place common rules file.
        /// </summary>
        /// <returns />
        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDir, @"custom-title.txt");
        }

        /// <summary>
        /// Returns path where to place local rules files. File doesn't have to exist.
        /// </summary>
        /// <returns />
        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDir, @"local-custom-title.txt");
        }

        /// <summary>
        /// Guards lazy rule loading, the cache and the watcher against concurrent GetDocument calls
        /// and file-change events.
        /// </summary>
        private readonly object _initializeLock = new object();

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDir = commonRulesDir;
            _cache = new RecentFileCache();
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        [ItemCanBeNull]
        public DocumentInfo GetDocument([NotNull] ApplicationInfo application)
        {
            lock (_initializeLock)
            {
                // Rules never yields null, so this check always passes; reading it forces the lazy
                // load of both rule files.
                if (this.Rules != null)
                {
                    // computation can be lengthy, due to regular expressions. When computed immmeadiately return result if found.
                    DocumentInfo fromCache = _cache.GetOrClearFromCache(application);
                    if (fromCache != null)
                    {
                        return fromCache;
                    }

                    // Process names match case-insensitively, and rules are tried in load order. A
                    // rule is skipped when its transform finds no match or when it yields an empty
                    // group.
                    foreach (RuleEntry rule in this.Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        string groupName = "";
                        string documentName = "";

                        if (rule.TitleReplacement != null)
                        {
                            // Regex.Replace returns the whole title with only the matched part
                            // rewritten. For example, "Report.docx - Word" with pattern " - Word"
                            // and replacement "" gives "Report.docx".
                            if (!this.TryTransform(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out string transform))
                            {
                                continue;
                            }
                            groupName = transform;
                        }
                        else
                        {
                            // Without a replacement, the group is the first capture group that is
                            // non-empty after trimming. With groups "" and "Notes.txt" it is
                            // "Notes.txt"; if no group qualifies, or there is no match, it stays
                            // empty.
                            Match groupNameMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (groupNameMatch.Success && groupNameMatch.Groups.Count >= 2)
                            {
                                for (int i = 1; i < groupNameMatch.Groups.Count; i++)
                                {
                                    groupName = groupNameMatch.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(groupName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // With no document pattern the document name simply mirrors the group
                        // name.
                        if (rule.DocumentPattern != null)
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                if (!this.TryTransform(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out string transform))
                                {
                                    continue;
                                }
                                documentName = transform;
                            }
                            else
                            {
                                Match document = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (document.Success && document.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < document.Groups.Count; i++)
                                    {
                                        documentName = document.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            documentName = groupName;
                        }

                        // An empty group makes this rule produce nothing, and the loop moves on to
                        // the next rule.
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            if (_jumpListRecentFileRetriever.IsEnabled)
                            {
                                (string path, bool isIncompleteFail) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId!.Value);
                                DocumentInfo retValue = new DocumentInfo() { DocumentGroupName = groupName, DocumentName = path ?? documentName, DocumentType = DocumentTypeHelper.WindowsFile };

                                // With jump lists enabled, the result is cached only when the
                                // retriever reports isIncompleteFail and either a path came back
                                // or the cache's retry check returns true. Otherwise the result is
                                // returned uncached, so the next call recomputes it.
                                if (isIncompleteFail)
                                {
                                    // path can be null here
                                    if (path != null || _cache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        _cache.Cache(application, retValue);
                                    }
                                }

                                return retValue;
                            }

                            // Without jump lists, every successful result is cached before being
                            // returned.
                            DocumentInfo newValue = new DocumentInfo() { DocumentGroupName = groupName, DocumentName = documentName, DocumentType = DocumentTypeHelper.WindowsFile };
                            _cache.Cache(application, newValue);
                            return newValue;
                        }
                    }
                }

                // Reached when no rule matches the process or none of the matching rules yields a
                // non-empty group.
                return null;
            }
        }

        /// <summary>
        /// Counts matches through the evaluator, so success means at least one replacement
        /// happened. The result is always set: when nothing matches it equals the unchanged input.
        /// </summary>
        private bool TryTransform([NotNull] string input, [NotNull] string pattern, [NotNull] string transformPattern, [CanBeNull] out string result)
        {
            int transformationDone = 0;
            result = Regex.Replace(input, pattern,
                m =>
                {
                    transformationDone++;
                    return m.Result(transformPattern);
                });
            return transformationDone > 0;
        }

        public void Dispose()
        {
            // Takes the same lock as lookups so the watcher is not torn down in the middle of a
            // rules setup.
            lock (_initializeLock)
            {
                this.Unsubscribe();
            }
        }

        /// <summary>
        /// Drops any earlier watcher before creating a new one so no stale subscription remains.
        /// Watcher failures are only logged, and rules still load without live reloading.
        /// </summary>
        private void LoadRulesSetup()
        {
            try
            {
                this.Unsubscribe();
                _watcher = new CustomTitleFileWatcher(LocalCustomTitleRulesFilePath);
                _watcher.Changed += this.OnFileChanged;
                _watcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void Unsubscribe()
        {
            if (_watcher != null)
            {
                // Stops the watcher before unhooking the handler and clearing the field.
                _watcher.Stop();
                _watcher.Changed -= this.OnFileChanged;
                _watcher = null;
            }
        }

        // this handler being called concurrently at file change
        private void OnFileChanged(object o, EventArgs e)
        {
            lock (_initializeLock)
            {
                // Only the rules array is cleared; the paths and the watcher are kept, so the next
                // GetDocument rereads both files without creating a new watcher.
                _customTitleRules = null;
            }
        }

        /// <summary>
        /// Returns an empty array when the file is missing, because fileContent keeps its empty
        /// default. Any read or parse exception is logged and also yields an empty array.
        /// </summary>
        [NotNull]
        private static RuleEntry[] LoadRules([NotNull] string path)
        {
            try
            {
                string fileContent = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                    {
                        fileContent = File.ReadAllText(path, Encoding.UTF8);
                    }
                });
                // Lines starting with "^" are skipped, as are lines without a tab after their
                // first character.
                return fileContent.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    // removes comments
                    .Where(l => !l.StartsWith(@"^") && l.IndexOfAny(new[] { '\t' }) > 0)
                    // creates new data structure
                    .Select(l =>
                    {
                        // Columns are: 0 process, 1 title pattern, 2 document pattern, 3 title
                        // replacement, 4 document replacement. For example, "notepad\t(.*) -
                        // Notepad" gives only a process and a title pattern, and the other three
                        // parts are null.
                        string[] strValues = l.Split('\t');
                        return new RuleEntry()
                        {
                            TitlePattern = strValues[1].Trim(),
                            ProcessName = strValues[0].Trim(),
                            TitleReplacement = GetRulePart(strValues, 3),
                            DocumentPattern = GetRulePart(strValues, 2),
                            DocumentReplacement = GetRulePart(strValues, 4)
                        };
                    }).ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new RuleEntry[] { };
            }
        }

        /// <summary>
        /// Treats an absent column, a null column and a blank column all as null. For ["a", "b", "
        /// "], index 2 and index 5 both return null.
        /// </summary>
        [CanBeNull]
        internal static string GetRulePart([NotNull] [ItemCanBeNull] string[] strValues, int index)
        {
            if (strValues.Length <= index)
            {
                return null;
            }

            string strValue = strValues[index]?.Trim();
            if (string.IsNullOrEmpty(strValue))
            {
                return null;
            }

            return strValue;
        }

        /// <summary>
        /// One parsed rule line. Only TitlePattern and ProcessName are always set; the other three
        /// are null when their column is missing or blank.
        /// </summary>
        private class RuleEntry
        {
            /// <summary>
            /// Window title pattern
            /// </summary>
            public string TitlePattern { get; set; }

            /// <summary>
            /// Executable filter
            /// </summary>
            public string ProcessName { get; set; }

            /// <summary>
            /// Transform pattern for group
            /// </summary>
            public string TitleReplacement { get; set; }

            /// <summary>
            /// Document pattern
            /// </summary>
            public string DocumentPattern { get; set; }

            /// <summary>
            /// Transform pattern for document
            /// </summary>
            public string DocumentReplacement { get; set; }
        }
    }
}
