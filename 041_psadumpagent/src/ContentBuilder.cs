/*
 * Attaches backed-up content to dump-schema objects. For each request it asks the file-name
 * creator for an owner's path and content file name, hands the source directory, file or string
 * data to the dump environment's repository, and appends the returned Cid to the target object's
 * 'content' field, which it finds by reflection. Public overloads funnel into private workers that
 * check arguments and turn null credentials into empty strings. The object that receives the Cid
 * and the owner that decides where the content is stored are passed separately and may differ.
 * Both collaborators come in through the constructor and are shared by every method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using psadumpschema;
using psadumpschema.Types;
using Types = psadumpschema.Types;
using ixvarel;

namespace psadumpagent
{
    /// <summary>
    /// Utility for filling the Content of dumpSchema objects
    /// </summary>
    public class ContentBuilder
    {
        /// <summary>
        /// Receives the repository uploads and the warnings for objects that have no content field.
        /// </summary>
        protected readonly DumpEnv m_dumpEnv;  // Dump environment object. Should be initialized already
        /// <summary>
        /// Maps an object to its path and content file name inside the backup, and keeps the
        /// registered content indexes.
        /// </summary>
        protected readonly FileNameStructureCreator m_fsCreator;

        public ContentBuilder(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            m_dumpEnv = dumpEnv;
            m_fsCreator = fsCreator;
        }


        /// <summary>
        /// Finds a Cid of a specific type in Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <returns></returns>
        public Cid GetCidByType(object Object, Types.CidType cidType)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            // GetField looks for a public field named exactly 'content'; a property with that name
            // is not found, and such objects only produce a warning.
            var prop = Object.GetType().GetField("content");
            if (prop == null)
            {
                m_dumpEnv.addWarning(String.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return null;
            }

            // A field of another type, or one left unset, gives null here, so the lookup returns
            // null without any warning.
            Content content = prop.GetValue(Object) as Content;
            if (content == null)
            {
                return null;
            }

            // Returns the first Cid whose type matches, or null when none matches; each Cid in the
            // list must have its type set, because its Value is read.
            return Enumerable.FirstOrDefault(content.cid, cidItem => cidType == cidItem.type.Value);
        }

        /// <summary>
        /// Adds a Cid entry to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidToAdd"></param>
        public void AddCidToObjectContent(object Object, Cid cidToAdd)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (cidToAdd == null)
                throw new ArgumentNullException("cidToAdd");

            // Same reflection lookup as GetCidByType; when the field is missing the Cid is dropped
            // with only a warning, so callers get no error.
            var prop = Object.GetType().GetField("content");
            if (prop == null)
            {
                m_dumpEnv.addWarning(String.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return;
            }

            Content content = prop.GetValue(Object) as Content;
            if (content == null)
            {
                // An unset content field gets a new Content written back, so the first Cid creates
                // the container; the cid list of a new Content must not be null for the Add below
                // to succeed.
                content = new Content();
                prop.SetValue(Object, content);
            }

            // No duplicate check is made, so adding the same Cid twice stores it twice.
            content.cid.Add(cidToAdd);
        }

        /// <summary>
        /// Adds directory to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        public Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix)
        {
            // Delegates with no include or exclude filters.
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, null, null);
        }


        /// <summary>
        /// Adds directory to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        /// <param name="include"></param>
        /// <param name="exclude"></param>
        public Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix, string[] include, string[] exclude)
        {
            // Delegates with null credentials, which the directory worker turns into empty
            // strings.
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, include, exclude, null, null);
        }


        /// <summary>
        /// Adds directory to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        /// <param name="include"></param>
        /// <param name="exclude"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        private Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner,
                                string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            // The Cid is built from Owner, which decides the storage path and file name, and is
            // then attached to Object; a null result from the repository leaves Object unchanged
            // and is returned as is.
            Cid newCid = AddDirectoryCid(Owner, cidType, directoryToBackup, filePrefix, include, exclude, user, password);
            if (newCid != null)
                AddCidToObjectContent(Object, newCid);

            return newCid;
        }

        /// <summary>
        /// Adds directory to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        /// <param name="listingFile"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        public Cid AddFilesListToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner,
                                string filePrefix, string listingFile, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (directoryToBackup == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");


            // Unlike the directory overloads, the path and name come from Object itself rather
            // than from an owner, and the repository gets a listing file instead of include and
            // exclude filters.
            string objectPath = m_fsCreator.GetObjectPath(Object);
            string contentFileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            Cid newCid = m_dumpEnv.AddToRepository(cidType, directoryToBackup, objectPath, contentFileName, listingFile, user != null ? user : "", password != null ? password : "");

            if (newCid != null)
                AddCidToObjectContent(Object, newCid);

            return newCid;
        }

        /// <summary>
        /// Adds directory to Object.content.cid, creating separate archives for each increment
        /// </summary>        
        protected Cid AddDirectoryToContentIncrementally(object Object, Types.CidType cidType, string listingFilePath,
            string lastIndexPath, string lastIncrementFile, string directoryToBackup, object Owner, string filePrefix,
            string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
                        
            if (Object == null)
                throw new ArgumentNullException("Object");

            // Same attach-on-success pattern as the directory overloads. The previous index, the
            // last increment file, the output index path and the dependency set are passed on to
            // the repository unchanged.
            Cid newCid = AddDirectoryCidIncrementally(Owner, cidType, listingFilePath, lastIndexPath, lastIncrementFile, directoryToBackup, filePrefix, outIndexFilePath, dependencies, user, password);
            if (newCid != null)
                AddCidToObjectContent(Object, newCid);

            return newCid;
        }

        /// <summary>
        /// Adds directory to repository with all files
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="filePrefix"></param>
        /// <returns></returns>
        public Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix)
        {
            // Delegates with no filters and, through the next overload, with null credentials.
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, null, null);
        }


        /// <summary>
        /// Adds directory to repository
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="filePrefix"></param>
        /// <param name="include"></param>
        /// <param name="exclude"></param>
        /// <returns></returns>
        public Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude)
        {
            // Delegates with null credentials, which become empty strings in the worker below.
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, include, exclude, null, null);
        }


        /// <summary>
        /// Adds directory to repository
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="directoryToBackup"></param>
        /// <param name="filePrefix"></param>
        /// <param name="include"></param>
        /// <param name="exclude"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (directoryToBackup == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");


            string objectPath = m_fsCreator.GetObjectPath(Object);
            // The extension argument is empty here, so the content file name gets none; PutFile
            // passes its own extension instead.
            string contentFileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            // The repository may return null, and callers treat that as nothing to attach.
            return m_dumpEnv.AddToRepository(cidType, directoryToBackup, objectPath, contentFileName, include, exclude, user != null ? user : "", password != null ? password : "");
        }


        /// <summary>
        /// Adds directory to repository incrementally
        /// </summary>        
        private Cid AddDirectoryCidIncrementally(object Object, Types.CidType cidType, string listingFilePath, 
            string lastIndexPath, string lastIncrementFile, string directoryToBackup, string filePrefix,
            string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (listingFilePath == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");
            
            string objectPath = m_fsCreator.GetObjectPath(Object);
            string contentFileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);            

            // Null credentials are mapped to empty strings in the same way as in the
            // non-incremental worker.
            return m_dumpEnv.AddToRepositoryIncrementally(cidType, listingFilePath, lastIndexPath, lastIncrementFile, directoryToBackup, objectPath, contentFileName, outIndexFilePath, dependencies, user != null ? user : "", password != null ? password : "");
        }


        private Cid AddFileCid(object Object, Types.CidType cidType, string fileToBackup, string filePrefix)
        {
            // Null credentials become empty strings in the overload below.
            return AddFileCid(Object, cidType, fileToBackup, filePrefix, null, null);
        }


        private Cid AddFileCid(object Object, Types.CidType cidType, string fileToBackup, string filePrefix, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (fileToBackup == null)
                throw new ArgumentNullException("fileToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string objectPath = m_fsCreator.GetObjectPath(Object);
            string contentFileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            // A single file goes through the same repository call as a directory, with null
            // include and exclude filters.
            return m_dumpEnv.AddToRepository(cidType, fileToBackup, objectPath, contentFileName, null, null, user != null ? user : "", password != null ? password : "");
        }

        /// <summary>
        /// Adds file to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="fileToBackup"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        public void AddFileToContent(object Object, Types.CidType cidType, string fileToBackup, object Owner, string filePrefix)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            // Owner decides the location and Object gets the Cid; this method returns nothing, so
            // callers cannot tell whether a Cid was attached.
            Cid newCid = AddFileCid(Owner, cidType, fileToBackup, filePrefix);
            if (newCid != null)
                AddCidToObjectContent(Object, newCid);
        }

        /// <summary>
        /// Adds file with data strings to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="data"></param>
        /// <param name="Owner"></param>
        /// <param name="filePrefix"></param>
        public void AddStringDataToContent(object Object, Types.CidType cidType, string[] data, object Owner, string filePrefix)
        {
            if (data == null)
                throw new ArgumentNullException("data");
                        
            // Each string is written as its own line into a temporary file, and that file is then
            // uploaded like any other file content.
            string tempFileName = CommonEnv.GetTempFileName("cb-asdtc-data");
            try
            {
                using (var outputWriter = new StreamWriter(tempFileName))
                {
                    foreach (string str in data)
                    {
                        outputWriter.WriteLine(str);
                    }
                }
                AddFileToContent(Object, cidType, tempFileName, Owner, filePrefix);
            }
            finally
            {
                // Runs even when writing or uploading throws; the file is deleted as soon as
                // AddFileToContent returns.
                FileUtils.TryDeleteFile(tempFileName);
            }
        }

        /// <summary>
        /// Adds file to repository and its Cid to Object.content.cid
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="cidType"></param>
        /// <param name="path"></param>
        /// <param name="extension"></param>
        /// <param name="owner"></param>
        /// <param name="filePrefix"></param>
        public Cid PutFile(object Object, Types.CidType cidType, string path, string extension, object owner, string filePrefix)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (path == null)
                throw new ArgumentNullException("path");
            
            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            // Path and name come from owner, which is not null-checked here, while the Cid goes to
            // Object.
            string objectPath = m_fsCreator.GetObjectPath(owner);
            string contentFileName = m_fsCreator.GetObjectContentFileName(owner, filePrefix, extension, false);

            // This repository call returns no Cid, so the Cid is built by hand below.
            m_dumpEnv.AddFileToRepository(path, objectPath, contentFileName);

            // Create CID
            Cid cid = new Cid();
            cid.type = new Types.CidTypeEntity(cidType);
            // cid.path holds only the object's directory; the file name goes into the ContentFile
            // entry.
            cid.path = objectPath;

            ContentFile contentFile = new ContentFile();
            contentFile.Value = contentFileName;
            // The size is read from the source file; if that file does not exist, FileInfo.Length
            // throws FileNotFoundException.
            contentFile.size = new Types.CLong(new FileInfo(path).Length);

            cid.ContentFile.Add(contentFile);

            // Add Cid to content
            AddCidToObjectContent(Object, cid);
            return cid;
        }

        /// <summary>
        /// Create list of changed files for incremental backup
        /// </summary>        
        public void CreateChangedFilesListAndCurrentBackupIndex(string listingFilePath, string lastIndexPath,
                            string lastIncrementFile, Site domain, string filePrefix,
                            string outChangedFileListPath, string outIndexFilePath, SortedSet<string> outDependencies,
                            List<string> excludes = null)
        {
            string objectPath = m_fsCreator.GetObjectPath(domain);
            string contentFileName = m_fsCreator.GetObjectContentFileName(domain, filePrefix, ".zip", false);
            
            // The archive location inside the backup is the object path and the '.zip' content
            // name joined by a forward slash; for example 'a/b' and 'x.zip' give 'a/b/x.zip'.
            string pathToFileInsideBackup = objectPath + "/" + contentFileName;

            // domain.id and the optional excludes, which default to null, are passed on together
            // with the in-backup archive path.
            m_dumpEnv.Repository.CreateChangedFilesListAndCurrentBackupIndex(listingFilePath, lastIndexPath,
                lastIncrementFile, pathToFileInsideBackup,
                outChangedFileListPath, outIndexFilePath, outDependencies, domain.id, excludes);
        }

        /// <summary>
        /// Registres content index file in manager
        /// </summary>
        public void RegistryContentIndex(object owner, string indexFilePath, string name)
        {
            // The registration is kept by the file-name creator, and IsContentIndexRegistered
            // reads it back from there.
            m_fsCreator.RegistryContentIndex(owner, indexFilePath, name);
        }

        public bool IsContentIndexRegistered(object owner, string indexFilePath)
        {
            FileNameStructureCreator.IndexData objectIndexData = m_fsCreator.GetObjectIndexData(owner);
            // An owner with no index data counts as not registered.
            if (objectIndexData == null)
                return false;

            var index = objectIndexData.pathName;
            // The check matches the exact index file path used as a dictionary key.
            return index.ContainsKey(indexFilePath);
        }
    }
}
