/*
 * Resolves every folder and file path that the GH method code uses and wraps the file-system
 * operations on them. The constructor first runs Initialization, which derives the template,
 * history and download paths from the common application data folder, or from the current
 * directory in unit tests, and the default-methods path from the Xcalibur location, creating the
 * history folder at once. It then builds the retry policy that DeleteDestinationFolder needs. The
 * copy, delete, rename and directory helpers log failures through the optional logger and rethrow,
 * while a missing source is mostly treated as nothing to do.
 */
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.IO;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers
{
    internal class GatesheadFolders
    {
        /// <summary>
        /// Bare config file names; Initialization joins each with its template folder to form
        /// MsConfigFileName, LcConfigFileName and LcMsConfigFileName.
        /// </summary>
        public string GhMsMethodsConfigJson { get; } = "GhMsMethodsConfig.json";
        public string GhLcMethodsConfigJson { get; } = "GhLcMethodsConfig.json";
        public string GhLcMsMethodsConfigJson { get; } = "GhLcMsMethodsConfig.json";

        /// <summary>
        /// Relative segments that Initialization combines with the resolved base folder; only
        /// GhDefaultMethods is joined to the Xcalibur location instead.
        /// </summary>
        private readonly string _brimerelGhTemplatesMs = @"Brimerel\Xcalibur\GH\Templates\MS";
        private readonly string _brimerelGhTemplatesLc = @"Brimerel\Xcalibur\GH\Templates\LC";
        private readonly string _brimerelGhTemplatesLcms = @"Brimerel\Xcalibur\GH\Templates\LCMS";
        private const string BrimerelGhTemplates = @"Brimerel\Xcalibur\GH\Templates";
        private const string BrimerelGhHistory = @"Brimerel\Xcalibur\GH\History";
        private const string GhDefaultMethods = @"methods\GH Default Methods";
        private const string BrimerelDownloadBaseFolder = @"Brimerel\Xcalibur\MethodDownload";

        private readonly string _ghUniqueInsertedCardHistoryJson = "GhUniqueInsertedCardHistory.json";

        private readonly ILogger _logger;

        /// <summary>
        /// Assigned only in InitializeRetryPolicies, which the constructor runs, so it is set
        /// before any call to DeleteDestinationFolder.
        /// </summary>
        private Policy _deleteRetryPolicy;

        public string BaseTemplateMethodsPath { get; private set; }
        public string MsTemplateMethodsPath { get; private set; }
        public string LcTemplateMethodsPath { get; private set; }
        public string LcMsTemplateMethodsPath { get; private set; }
        /// <summary>
        /// Unlike the other paths this one has a public setter, so callers can change the
        /// default-methods folder after construction; CheckGatesheadTemplateFoldersIfNotExist
        /// creates whatever value it then holds.
        /// </summary>
        public string GhDefaultMethodsFolder { get; set; }

        public string MsConfigFileName { get; private set; }
        public string LcConfigFileName { get; private set; }
        public string LcMsConfigFileName { get; private set; }

        public string GhHistoryFolder { get; private set; }
        public string GhUniqueInsertedCardHistoryFileName { get; private set; }

        public string GhMethodDownloadBaseFolder { get; private set; }


        public GatesheadFolders(ILogger logger)
        {
            this._logger = logger;
            // Initialization must run first, and it can throw from CreateDirectoryIfNotExist when
            // the history folder cannot be created, which aborts construction.
            this.Initialization();


            this.InitializeRetryPolicies();
        }

        /// <summary>
        /// Copies all files from the source directory into the target directory.
        /// </summary>
        /// <param name="sourceDirectory">
        /// The source directory where the files are located.
        /// </param>
        /// <param name="targetDirectory">
        /// The target directory where files are copied to.
        /// If it doesn't exist it will be created.
        /// </param>
        public void Copy(string sourceDirectory, string targetDirectory)
        {
            var diSource = new DirectoryInfo(sourceDirectory);
            var diTarget = new DirectoryInfo(targetDirectory);

            // Target files with the same name are overwritten, and target files absent from the
            // source are left in place.
            CopyAll(diSource, diTarget);
        }

        public bool CheckGatesheadTemplateFoldersIfNotExist()
        {
            // Creates each missing folder in turn; on the first failure it logs and returns false,
            // leaving any folders already created, so true means all four exist.
            try
            {
                if (!Directory.Exists(MsTemplateMethodsPath))
                {
                    Directory.CreateDirectory(MsTemplateMethodsPath);
                }
                if (!Directory.Exists(LcTemplateMethodsPath))
                {
                    Directory.CreateDirectory(LcTemplateMethodsPath);
                }
                if (!Directory.Exists(LcMsTemplateMethodsPath))
                {
                    Directory.CreateDirectory(LcMsTemplateMethodsPath);
                }
                if (!Directory.Exists(GhDefaultMethodsFolder))
                {
                    Directory.CreateDirectory(GhDefaultMethodsFolder);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger?.LogError(e, nameof(GatesheadFolders));
            }

            return false;
        }

        public void CreateDirectoryIfNotExist(string dirPath)
        {
            // A null or empty path is logged and then rejected with InvalidDataException rather
            // than an argument exception.
            if (String.IsNullOrEmpty(dirPath))
            {
                this._logger?.LogError($"{nameof(GatesheadFolders)}.{nameof(CreateDirectoryIfNotExist)} - Invalid folder path [{dirPath}]");
                throw new InvalidDataException($"{nameof(GatesheadFolders)}.{nameof(CreateDirectoryIfNotExist)} - Invalid folder path [{dirPath}]");
            }

            if (!Directory.Exists(dirPath))
            {
                try
                {
                    Directory.CreateDirectory(dirPath);
                }
                catch (Exception e)
                {
                    // Creation errors are logged with only their message and then rethrown
                    // unchanged.
                    this._logger?.LogError($"{nameof(GatesheadFolders)}.{nameof(CreateDirectoryIfNotExist)} - {e.Message}");
                    throw;
                }
            }
        }

        public void DeleteDestinationFolder(string destFolder)
        {
            // The whole check-and-delete runs inside the retry policy: up to 6 retries 500 ms
            // apart, so 7 attempts and about 3 seconds of waiting before the last exception
            // escapes; a folder that does not exist is skipped silently.
            _deleteRetryPolicy.Execute(() =>
            {
                if (Directory.Exists(destFolder))
                {
                    var destFolderInfo = new DirectoryInfo(destFolder)
                    {
                        Attributes = FileAttributes.Normal
                    };
                    // Read-only or hidden attributes on any nested file or folder would make the
                    // recursive Directory.Delete fail, so every entry is reset to Normal first.
                    foreach (var info in destFolderInfo.GetFileSystemInfos("*", SearchOption.AllDirectories))
                    {
                        info.Attributes = FileAttributes.Normal;
                    }
                    Directory.Delete(destFolder, true);
                }
            });
        }

        public void DeleteFile(string fileNameFullPath)
        {
            // A blank path or a missing file makes the call a no-op, not an error.
            if (!string.IsNullOrEmpty(fileNameFullPath) && File.Exists(fileNameFullPath))
            {
                try
                {
                    // Clearing attributes first lets read-only files be deleted.
                    File.SetAttributes(fileNameFullPath, FileAttributes.Normal);
                    File.Delete(fileNameFullPath);
                }
                catch (Exception e)
                {
                    this._logger?.LogError($"TemplateMethodManager.{nameof(DeleteFile)} - {e.Message}");
                    throw;
                }
            }
        }

        public void RenameFile(string fileNameFullPath, string newFileNameFullPath)
        {
            if (!string.IsNullOrEmpty(fileNameFullPath) && File.Exists(fileNameFullPath))
            {
                try
                {
                    // File.Move fails when the destination exists, so any existing destination is
                    // deleted first; if the source is missing, neither file is touched.
                    DeleteFile(newFileNameFullPath);
                    File.Move(fileNameFullPath, newFileNameFullPath);
                }
                catch (Exception e)
                {
                    this._logger?.LogError($"TemplateMethodManager.{nameof(RenameFile)} - {e.Message}");
                    throw;
                }
            }
        }

        public void CopyFile(string fileNameFullPath, string newFileNameFullPath)
        {
            // A missing source makes the call a no-op.
            if (File.Exists(fileNameFullPath))
            {
                try
                {
                    // this copy will override the existing file
                    File.Copy(fileNameFullPath, newFileNameFullPath, true);
                }
                catch (Exception e)
                {
                    this._logger?.LogError($"TemplateMethodManager.{nameof(CopyFile)} - {e.Message}");
                    throw;
                }
            }
        }

        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Ensures the target exists before files are copied into it; Directory.CreateDirectory
            // does nothing for an existing folder.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (var fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (var diSourceSubDir in source.GetDirectories())
            {
                var nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        private void Initialization()
        {
            // In unit tests GetBaseFolder returns the current directory, so both this base and the
            // Xcalibur-based folder resolve there.
            var baseFolder = Utilities.GetBaseFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            this.BaseTemplateMethodsPath = Path.Combine(baseFolder, BrimerelGhTemplates);
            this.MsTemplateMethodsPath = Path.Combine(baseFolder, _brimerelGhTemplatesMs);
            this.LcTemplateMethodsPath = Path.Combine(baseFolder, _brimerelGhTemplatesLc);
            this.LcMsTemplateMethodsPath = Path.Combine(baseFolder, _brimerelGhTemplatesLcms);

            this.GhMethodDownloadBaseFolder = Path.Combine(baseFolder, BrimerelDownloadBaseFolder);
            this.GhHistoryFolder = Path.Combine(baseFolder, BrimerelGhHistory);
            // Only the history folder is created here; the template and default-methods folders
            // are created by CheckGatesheadTemplateFoldersIfNotExist.
            this.CreateDirectoryIfNotExist(GhHistoryFolder);

            // defaultMethods in the same folders as Xcalibur
            var registry = new Brimerel.Xcalibur.Service.Utilities.RegistryProvider();
            this.GhDefaultMethodsFolder = Path.Combine(Utilities.GetBaseFolder(registry.GetXcaliburPath()), GhDefaultMethods);

            this.MsConfigFileName = Path.Combine(MsTemplateMethodsPath, this.GhMsMethodsConfigJson);
            this.LcConfigFileName = Path.Combine(LcTemplateMethodsPath, this.GhLcMethodsConfigJson);
            this.LcMsConfigFileName = Path.Combine(LcMsTemplateMethodsPath, this.GhLcMsMethodsConfigJson);

            // For example, the history file becomes the base folder joined with
            // Brimerel\Xcalibur\GH\History\GhUniqueInsertedCardHistory.json.
            this.GhUniqueInsertedCardHistoryFileName = Path.Combine(GhHistoryFolder, _ghUniqueInsertedCardHistoryJson);
        }

        private void InitializeRetryPolicies()
        {
            // Polly retry policy
            const int retryCount = 6;
            // Each retry waits the same 500 ms; the delay does not grow with the attempt number.
            var halfSecondWaitTime = TimeSpan.FromMilliseconds(500);

            _deleteRetryPolicy = Policy.Handle<Exception>()
                .WaitAndRetry(retryCount, retryAttempt => halfSecondWaitTime,
                    (exception, timeSpan, context) =>
                    {
                        // Runs after each failed attempt before the next wait, so the final
                        // failure that escapes is not logged here.
                        _logger?.LogInformation($"Delete directory. result: {exception?.Message ?? "unable to delete"}");
                    });
        }
    }
}
