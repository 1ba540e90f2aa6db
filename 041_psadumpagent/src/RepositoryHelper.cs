/*
 * Wraps a repository connection that packs backup content into zip volumes, stores single files,
 * unpacks stored content and forwards log calls. Every volume or file placed in the repository is
 * also handed to ExportFile. ExportFile lazily builds a DumpExporter that copies the item from the
 * local dump directory to an external target named in the dump parameters. Export state lives in
 * shared flags: after the first failed upload, later exports are skipped. FinishExport or
 * CancelExport then decide whether the exported copy and the local dump are deleted. Connect or
 * ConnectToExist must be called before any repository operation.
 */
using System;
using System.Collections.Generic;
using psadumpschema;
using psadumpschema.Types;
using Types = psadumpschema.Types;
using System.IO;
using psarepository;
using PsaFactory;
using System.Text.RegularExpressions;
using ixvarel.Logger;

namespace psadumpagent
{
    public class RepositoryHelper
    {
        /// <summary>
        /// Main repository for packing, putting, unpacking and logging; the two export repositories
        /// below are separate connections that only GetExporter creates.
        /// </summary>
        private Repository m_repository;
        /// <summary>
        /// Source and destination connections of the export; both stay null until GetExporter finds
        /// an export target in the parameters.
        /// </summary>
        private Repository m_exportFromRepository;
        private Repository m_exportToRepository;
        /// <summary>
        /// Built once and then reused; stays null while the parameters name no export target, so
        /// ExportFile does nothing in that case.
        /// </summary>
        private DumpExporter m_dumpExporter;
        /// <summary>
        /// Set on the first upload failure and cleared only when a new exporter is built; once
        /// true, ExportFile returns at once and FinishExport cancels the export.
        /// </summary>
        private bool m_exportFailed;
        private string m_exportError = "";
        private bool m_exportFinished;
        private readonly IntPtr m_loggerPointer = IntPtr.Zero;
        private bool m_doNotCompress = false;
        private CommonEnv m_env;
        /// <summary>
        /// Passed unchanged to every Pack call as the volume split size; -1 is the value used when
        /// nothing sets it.
        /// </summary>
        private long m_splitSize = -1;

        #region Public methods

        public RepositoryHelper(DumpEnv dumpEnv)
        {
            m_env = dumpEnv;
            m_loggerPointer = IntPtr.Zero;
            // Logs verbosely only when the verbose level is above zero; this constructor keeps a
            // zero logger pointer, which GetExporter also passes to the repositories it creates.
            m_repository = new Repository(m_env.CommonParameters.m_verboseLevel > 0);
        }

        public RepositoryHelper(CommonEnv dumpEnv, IntPtr loggerPointer)
        {
            m_env = dumpEnv;
            m_loggerPointer = loggerPointer;
            m_repository = new Repository(loggerPointer, m_env.CommonParameters.m_verboseLevel > 0);
        }

        private CommonEnv Env
        {
            get
            {
                return m_env;
            }
        }

        public bool DoNotCompress
        {
            get { return m_doNotCompress; }
            set { m_doNotCompress = value; }
        }

        public long SplitSize
        {
            get { return m_splitSize; }
            set { m_splitSize = value; }
        }

        public bool HasExportFailed
        {
            get { return m_exportFailed; }
        }

        public string ExportError
        {
            get { return m_exportError; }
        }

        public bool HasExportFinished
        {
            get { return m_exportFinished; }
        }

        /// <summary>
        /// Level handed to every Pack call: 0 when DoNotCompress is set, otherwise 5.
        /// </summary>
        private int CompressLevel
        {
            get
            {
                if (m_doNotCompress)
                    return 0;
                else
                    return 5;
            }
        }

        internal void ConnectToExist(IntPtr repositoryPointer)
        {
            m_repository.ConnectToExists(repositoryPointer);
        }

        public void Connect(string url, string login, string pwd)
        {
            // The password arrives encrypted and is decrypted only at the moment of connecting.
            m_repository.ConnectToStd(url, login, Psafactory.psa.DecryptPassword(pwd));
        }

        public void Connect(string url, string login, string pwd, bool passiveMode)
        {
            m_repository.Connect(url, login, Psafactory.psa.DecryptPassword(pwd), passiveMode);
        }

        public void BeginTransaction()
        {
            m_repository.BeginTransaction();
        }

        public void CommitTransaction()
        {
            m_repository.CommitTransaction();
        }

        /// <summary>
        /// Cancels the export first, so files already sent to the external target are deleted as
        /// well as the repository transaction being rolled back.
        /// </summary>
        public void RollbackTransaction()
        {
            CancelExport();
            m_repository.RollbackTransaction();
        }

        /// <summary>
        /// Expects the environment to be a DumpEnv. On the first call with an export target, it
        /// connects a source repository to the main dump file's directory under the default dump
        /// directory, and a destination repository taken from the target URL. While no target is
        /// set, it returns null and checks again on each call.
        /// </summary>
        public DumpExporter GetExporter()
        {
            if (m_dumpExporter == null)
            {
                DumpEnv dEnv = (DumpEnv)m_env;
                if (dEnv.Params.ExportTarget != null)
                {
                    string srcMainDumpFile = dEnv.getBackupMainXmlFilename();
                    string srcPath = Path.GetDirectoryName(srcMainDumpFile);

                    m_exportFromRepository = new Repository(m_loggerPointer, m_env.CommonParameters.m_verboseLevel > 0);
                    m_exportFromRepository.Connect(Path.Combine(DefaultDumpDirectory, srcPath), string.Empty, string.Empty);

                    m_exportToRepository = new Repository(m_loggerPointer, m_env.CommonParameters.m_verboseLevel > 0);

                    string dstRepository = string.Empty, dstFileName = string.Empty;
                    // Support both '\' and '/'
                    string dstUrl = dEnv.Params.ExportTarget.Url.Replace(System.IO.Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    Repository.DecomposeUrl(dstUrl, ref dstRepository, ref dstFileName);
                    // A URL without a file name gets a name generated from the main dump file;
                    // otherwise the given name keeps its base and takes a .zip extension.
                    if (string.IsNullOrWhiteSpace(dstFileName))
                    {
                        dstFileName = buildOutputFileName(srcMainDumpFile, true);
                    }
                    else
                    {
                        dstFileName = buildOutputFileName(dstFileName, false);
                    }
                    // Only FTP targets use the login, the decrypted password and passive mode; any
                    // other target connects without credentials.
                    if (dEnv.Params.ExportTarget.Target == ExportTarget.TargetType.Ftp)
                    {
                        m_exportToRepository.Connect(dstRepository, dEnv.Params.ExportTarget.Login, Psafactory.psa.DecryptPassword(dEnv.Params.ExportTarget.Password), dEnv.Params.ExportTarget.PassiveMode);
                    }
                    else
                    {
                        m_exportToRepository.Connect(dstRepository, string.Empty, string.Empty);
                    }

                    // The last argument is true only when neither m_keepLocalBackup nor
                    // m_keepLocalBackupIfExportFailed is set; a fresh exporter also resets the
                    // failure state.
                    m_dumpExporter = new DumpExporter(m_exportFromRepository, m_exportToRepository, srcPath

                        , dstFileName, dEnv.Params.ExportTarget.SplitSize,
                        !dEnv.Params.m_keepLocalBackup && !dEnv.Params.m_keepLocalBackupIfExportFailed);
                    m_exportFailed = false;
                    m_exportError = string.Empty;
                    dEnv.addDebug("Exporter created");
                }
            }
            return m_dumpExporter;
        }

        /// <summary>
        /// With generateFileName false, the base name is kept: "backup.tar" gives "backup.zip".
        /// With true, "/dumps/web1/site_info_1234567890.xml" yields objectName "web1", prefix
        /// "site_" and label "1234567890", giving "site_web1_1234567890.zip". Without a directory,
        /// "site_info_1234567890_0987654321.zip" gives "site_1234567890_0987654321.zip". No match
        /// logs an error and returns an empty string.
        /// </summary>
        private string buildOutputFileName(string exportFileName, bool generateFileName)
        {
            string normalizedFileName = string.Empty;
            string outputName = string.Empty;
            if (generateFileName)
            {
                Regex pattern = new Regex(@"(?:[\/\\]+(?<objectName>[^\/\\]+)[\/\\]+)?(?<prefix>[^\/\\]*_)info_(?<label>(?:\d{10}(?:_\d{10})?))(?:\.zip|\.xml)$");
                Match m = pattern.Match(exportFileName);
                if (m.Success)
                {
                    if (!string.IsNullOrEmpty(m.Groups["objectName"].Value))
                    {
                        outputName = m.Groups["prefix"].Value + m.Groups["objectName"].Value + "_" + m.Groups["label"].Value + ".zip";
                    }
                    else
                    {
                        outputName = m.Groups["prefix"].Value + m.Groups["label"].Value + ".zip";
                    }
                }
                else
                {
                    Logger.Error($"Invalid dump file name '{exportFileName}'. Cannot determine backup prefix.");
                }
            }
            else
            {
                outputName= Path.GetFileNameWithoutExtension(exportFileName) + ".zip";
            }
            return outputName;
        }

        /// <summary>
        /// Packs srcPath into dstPath/dstName.zip, filtered by include and exclude, and returns a
        /// Cid that lists each created volume with its size. Each volume is exported right after it
        /// is listed. A missing size entry makes the index throw, which is caught and recorded as
        /// size 0 with a warning.
        /// </summary>
        public Cid AddToRepository(CidType cidType, string srcPath, string dstPath, string dstName,
            string[] include, string[] exclude, string user, string password)
        {
            List<String> volumeNames = new List<string>();
            List<long> volumeSize = new List<long>();

            Env.addDebug(String.Format("Add '{0}'({1}) to repository path '{2}', name '{3}'", srcPath, cidType, dstPath, dstName));

            string repositoryDstPath = dstPath + "/" + dstName + ".zip";
            long unpackSize = m_repository.Pack(srcPath, repositoryDstPath, include, exclude, CompressLevel, SplitSize, volumeNames, volumeSize, user, password);
            Cid result = new Cid();
            result.UnpackSize = new psadumpschema.Types.CLong(unpackSize);
            result.type = new CidTypeEntity(cidType);
            result.path = dstPath;
            for (int i = 0; i < volumeNames.Count; ++i)
            {
                ContentFile file = new ContentFile();
                file.Value = volumeNames[i];
                try
                {
                    file.size = new psadumpschema.Types.CLong(volumeSize[i]);
                }
                catch (Exception ex)
                {
                    Env.addWarning(String.Format("Cannot get volume '{0}' size", file.Value), ex.Message);
                    file.size = new psadumpschema.Types.CLong(0);
                }
                result.ContentFile.Add(file);
                ExportFile(dstPath + "\\" + volumeNames[i]);
            }
            return result;
        }

        /// <summary>
        /// Same flow as the other overload, but the files to pack come from a listing file instead
        /// of include and exclude patterns.
        /// </summary>
        public Cid AddToRepository(CidType cidType, string srcPath, string dstPath, string dstName, string listingFile, string user, string password)
        {
            List<String> volumeNames = new List<string>();
            List<long> volumeSize = new List<long>();

            Env.addDebug(String.Format("Add '{0}'({1}) to repository path '{2}', name '{3}'", srcPath, cidType, dstPath, dstName));

            string repositoryDstPath = dstPath + "/" + dstName + ".zip";
            long unpackSize = m_repository.Pack(srcPath, repositoryDstPath, listingFile, CompressLevel, SplitSize, volumeNames, volumeSize, user, password);
            Cid result = new Cid();
            result.UnpackSize = new psadumpschema.Types.CLong(unpackSize);
            result.type = new CidTypeEntity(cidType);
            result.path = dstPath;
            for (int i = 0; i < volumeNames.Count; ++i)
            {
                ContentFile file = new ContentFile();
                file.Value = volumeNames[i];
                try
                {
                    file.size = new psadumpschema.Types.CLong(volumeSize[i]);
                }
                catch (Exception ex)
                {
                    Env.addWarning(String.Format("Cannot get volume '{0}' size", file.Value), ex.Message);
                    file.size = new psadumpschema.Types.CLong(0);
                }
                result.ContentFile.Add(file);
                ExportFile(dstPath + "\\" + volumeNames[i]);
            }
            return result;
        }

        /// <summary>
        /// Packs only what changed against the previous index and increment, writes the new index
        /// to outIndexFilePath and fills dependencies; the Cid building and export steps match
        /// AddToRepository.
        /// </summary>
        public Cid AddToRepositoryIncrementally(CidType cidType, string listingFilePath, string lastIndexPath, string lastIncrementFile, string srcPath, string dstPath, string dstName, string outIndexFilePath, SortedSet<string> dependencies, List<string> excludes, string user, string password)
        {
            List<String> volumeNames = new List<string>();
            List<long> volumeSize = new List<long>();

            Env.addDebug(String.Format("Add '{0}'({1}) to repository path '{2}', name '{3}'", srcPath, cidType, dstPath, dstName));

            string repositoryDstPath = dstPath + "/" + dstName + ".zip";
            long unpackSize = m_repository.PackIncrementally(listingFilePath, lastIndexPath, lastIncrementFile, outIndexFilePath, srcPath, repositoryDstPath, dependencies, excludes, CompressLevel, SplitSize, volumeNames, volumeSize, user, password);
            Cid result = new Cid();
            result.UnpackSize = new psadumpschema.Types.CLong(unpackSize);
            result.type = new CidTypeEntity(cidType);
            result.path = dstPath;
            for (int i = 0; i < volumeNames.Count; ++i)
            {
                ContentFile file = new ContentFile();
                file.Value = volumeNames[i];
                try
                {
                    file.size = new psadumpschema.Types.CLong(volumeSize[i]);
                }
                catch (Exception ex)
                {
                    Env.addWarning(String.Format("Cannot get volume '{0}' size", file.Value), ex.Message);
                    file.size = new psadumpschema.Types.CLong(0);
                }
                result.ContentFile.Add(file);
                ExportFile(dstPath + "\\" + volumeNames[i]);
            }
            return result;
        }

        /// <summary>
        /// Puts the file into the repository, then exports it; AddFileToRepositoryWithoutExport is
        /// for files that must not reach the external target.
        /// </summary>
        public void AddFileToRepository(string fileName, string dstPath, string dstName)
        {
            AddFileToRepositoryWithoutExport(fileName, dstPath, dstName);
            ExportFile(dstPath + "\\" + dstName);
        }

        public void AddFileToRepositoryWithoutExport(string fileName, string dstPath, string dstName)
        {
            Env.addDebug(String.Format("Add file '{2}' to repository path '{0}', name '{1}'", dstPath, dstName, fileName));
            m_repository.Put(fileName, Path.Combine(dstPath, dstName));
        }

        /// <summary>
        /// A failure is recorded rather than thrown when a local copy is to be kept, so the backup
        /// can go on. When neither keep flag is set, the failure becomes a BUFatalException.
        /// </summary>
        public void ExportFile(string file)
        {
            if (m_exportFailed)
            {
                return;
            }

            DumpEnv dEnv = (DumpEnv)m_env;

            try
            {
                DumpExporter exporter = GetExporter();
                if (exporter != null)
                {
                    exporter.AddFile(file);
                }
            }
            catch (Exception ex)
            {
                dEnv.addDebug(String.Format("Unable to upload the file {0} to the external storage", file), ex.ToString());
                m_exportFailed = true;
                m_exportError = String.Format("Unable to upload the backup to the external storage: {0}", ex.Message);
                if (!dEnv.Params.m_keepLocalBackup && !dEnv.Params.m_keepLocalBackupIfExportFailed)
                {
                    throw new BUFatalException(m_exportError);
                }
            }
        }

        /// <summary>
        /// Marks the export finished and removes the partial export after a failure. The local dump
        /// is then deleted unless m_keepLocalBackup is set, or the export failed with
        /// m_keepLocalBackupIfExportFailed set. Example: a failed export with keep-if-failed on
        /// deletes the exported files and keeps the local dump. Delete errors are only logged.
        /// </summary>
        public void FinishExport()
        {
            Env.addDebug("Finish export");
            m_exportFinished = true;
            DumpEnv dEnv = (DumpEnv)m_env;
            if (m_exportFailed)
            {
                CancelExport();
            }
            if (dEnv.Params.m_keepLocalBackup ||
                (m_exportFailed && dEnv.Params.m_keepLocalBackupIfExportFailed))
            {
                return;
            }
            try
            {
                // If export was finished correctly, the local dump can be deleted if necessary
                m_exportFromRepository.DeleteDump(System.IO.Path.GetFileName(dEnv.MainDumpFileName));
            }
            catch (Exception ex)
            {
                dEnv.addDebug(String.Format("Unable to delete the local dump {0}: {1}", System.IO.Path.GetFileName(dEnv.MainDumpFileName), ex.ToString()));
            }
        }

        /// <summary>
        /// Stops the exporter and deletes the files it wrote at the target, doing nothing when no
        /// exporter exists; errors are only logged, so failure paths can call it freely.
        /// </summary>
        public void CancelExport()
        {
            Env.addDebug("Cancel export");
            try
            {
                if (m_dumpExporter != null)
                {
                    m_dumpExporter.CancelExport();
                    m_exportToRepository.DeleteDumpFiles(m_dumpExporter.GetDstFilePath());
                }
            }
            catch (Exception ex)
            {
                Env.addDebug($"Unable to delete the exported dump: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Returns null when no export target is set; calling it may create the exporter.
        /// </summary>
        public List<string> GetExportedFiles()
        {
            DumpExporter dExporter = GetExporter();
            if (dExporter != null)
            {
                return dExporter.GetCreatedVolumesNames();
            }
            return null;
        }

        public void AddDiscovered(string dstPath, string dstName, long size, string objectId, string objectGuid, string ownerGuid, string ownerType, bool isMain)
        {
            Env.addDebug(String.Format("Add discovered path '{0}', name '{1}', size '{2}', owner '{3}', type '{4}, object '{5}_{6}', dump fullness '{7}'", dstPath, dstName, size, ownerGuid, ownerType, objectGuid, objectId, isMain));
            // The main repository's transport always comes first; the exporter's transport is
            // added unless it is "ftp", so an FTP export records one transport and any other
            // export records two.
            List<string> transports = new List<string>() { m_repository.GetTransportName() };
            if (m_dumpExporter != null && "ftp" != m_dumpExporter.GetTransportName())
            {
                transports.Add(m_dumpExporter.GetTransportName());
            }

            m_repository.CreateDiscovered(dstPath, dstName, size, objectId, objectGuid, ownerGuid, ownerType, isMain, transports);
        }

        public void AddContentIndexFileToRepository(string indexName, string indexFile, string infoDir, string infoFile)
        {
            m_repository.AddContentIndexFileToRepository(indexName, indexFile, infoDir, infoFile);

        }

        public void CreateChangedFilesListAndCurrentBackupIndex(string listingFilePath, string lastIndexPath, string lastIncrementFile, string dstFilePath, string outChangedFileListPath, string outIndexFilePath, SortedSet<string> outDependencies, string objectId, List<string> excludePatterns)
        {
            Env.addDebug("Build content index");
            m_repository.CreateChangedFilesListAndCurrentBackupIndex(listingFilePath, lastIndexPath, lastIncrementFile, dstFilePath, outChangedFileListPath, outIndexFilePath, outDependencies, objectId, excludePatterns);
        }

        public Repository Repository
        {
            get { return m_repository; }
        }

        /// <summary>
        /// Extraction is limited to the single offset entry only when referrer is true and offset
        /// is non-empty; otherwise include stays null for the whole content. Volume paths join
        /// cid.path with each name in listed order.
        /// </summary>
        public void UnpackCid(Cid cid, string toDir, List<string> extractedFiles)
        {
            string[] include = null;
            if (cid.referrer != null && cid.referrer.Value == true && !String.IsNullOrEmpty(cid.offset))
            {
                include = new string[] { cid.offset };
            }
            List<string> files = new List<string>();
            foreach (ContentFile volume in cid.ContentFile)
            {
                files.Add(Path.Combine(cid.path, volume.Value));
            }
            Env.addDebug(String.Format("RepositoryHelper:unpackcid '{0}' to '{1}'", cid.str(), toDir));
            if (include != null)
                Env.addDebug("Includes", String.Join(",", include));

            m_repository.Unpack(files.ToArray(), toDir, include, extractedFiles);
        }

        /// <summary>
        /// Packs without filters or credentials and maps each volume name to its size; a name
        /// without a size gets 0, and a repeated name keeps the last size.
        /// </summary>
        public Dictionary<string, long> Pack(string sourcePath, string dstFilePath)
        {
            List<String> volumeNames = new List<string>();
            List<long> volumeSize = new List<long>();
            Repository.Pack(sourcePath, dstFilePath, null, null, CompressLevel, SplitSize, volumeNames, volumeSize, "", "");
            Dictionary<string, long> result = new Dictionary<string, long>();
            for (int i = 0; i < volumeNames.Count; ++i)
            {
                result[volumeNames[i]] = volumeSize.Count > i ? volumeSize[i] : 0;
            }
            return result;
        }

        public static string DefaultDumpDirectory
        {
            get
            {
                return Repository.getDumpDirectory();
            }
        }
        #endregion Public methods

        /// <summary>
        /// These log methods forward the message unchanged to the main repository's logging.
        /// </summary>
        public void LogError(string msg)
        {
            m_repository.LogError(msg);
        }

        public void LogWarning(string msg)
        {
            m_repository.LogWarning(msg);
        }

        public void LogInfo(string msg)
        {
            m_repository.LogInfo(msg);
        }

        public void LogDebug(string msg)
        {
            m_repository.LogDebug(msg);
        }

        public void LogTrace(string msg)
        {
            m_repository.LogTrace(msg);
        }
    }
}
