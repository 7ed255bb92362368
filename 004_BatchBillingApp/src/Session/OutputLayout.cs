using System;
using System.IO;

namespace BatchBilling.App.Session
{
    // Where the output lands: the chosen folder, with claim files and workbooks each kept
    // in a subfolder of their own.

    public sealed class OutputLayout
    {
        public const string ClaimFilesFolder = "Claim files";
        public const string WorkbooksFolder = "Workbooks";

        private OutputLayout(string parent)
        {
            Parent = parent;
        }

        public string Parent { get; }

        /// <summary>
        /// The layout under the folder the user chose; throws when none has been chosen.
        /// </summary>
        public static OutputLayout Under(string chosenFolder)
            => string.IsNullOrWhiteSpace(chosenFolder)
                ? throw new ArgumentException("No output folder has been chosen.", nameof(chosenFolder))
                : new OutputLayout(chosenFolder);

        /// <summary>Created on demand.</summary>
        public string ClaimFiles()
        {
            var path = Path.Combine(Parent, ClaimFilesFolder);
            // CreateDirectory does nothing if the folder already exists, so calling this
            // repeatedly is harmless.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Where a workbook SHOULD go -- and, if a file of that name already sits at the
        /// top level from before this sorting existed, it is moved into the folder rather
        /// than a second copy left beside it: an office handed two would have no way of
        /// knowing which one holds the rates.
        ///
        /// If the move FAILS -- the workbook held open, a folder ACLs refuse -- the top-level
        /// path is used after all. What must never happen is a second copy of the same name
        /// beside the first.
        /// </summary>
        public string WorkbookPath(string fileName)
        {
            var folderPath = Path.Combine(Parent, WorkbooksFolder);
            var inFolder = Path.Combine(folderPath, fileName);
            var atTopLevel = Path.Combine(Parent, fileName);

            // Prefer the sorted copy even if a stale top-level one also exists; that one is left
            // untouched.
            if (File.Exists(inFolder))                 // already moved on an earlier run
            {
                Directory.CreateDirectory(folderPath);
                return inFolder;
            }
            // No top-level file to move, so the path inside the folder is returned for a new
            // workbook.
            if (!File.Exists(atTopLevel))              // nothing stale to clear up
            {
                Directory.CreateDirectory(folderPath);
                return inFolder;
            }

            try
            {
                Directory.CreateDirectory(folderPath);
                // File.Move does not overwrite, and the target was just checked absent, so this
                // only moves the lone top-level file.
                File.Move(atTopLevel, inFolder);
                return inFolder;
            }
            catch (Exception)
            {
                // Falling back keeps the single existing file as the one in use instead of leaving
                // two of the same name.
                return atTopLevel;
            }
        }
    }
}
