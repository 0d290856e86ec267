namespace FileExport.Helper
{
    /// <summary>
    /// Error codes for export jobs.
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// Not an error - Cannot happen.
        /// </summary>
        Error_000 = 0,
        /// <summary>
        /// Generic error - Not specifically attached to a condition.
        /// </summary>
        Error_001 = 1,
        /// <summary>
        /// Invalid folder - Empty string. Export job cannot start without this setting leading to an actual existing (or at least creatable) folder.
        /// </summary>
        Error_002 = 2,
        /// <summary>
        /// Folder creation failed - Folder creation was planned but failed to work.
        /// </summary>
        Error_003 = 3,
        /// <summary>
        /// Folder creation disabled - Folder cannot be created but it is required by the export job.
        /// </summary>
        Error_004 = 4,
        /// <summary>
        /// USB drive removed - An USB drive was removed while it was the target of an export job.
        /// </summary>
        Error_005 = 5,
        /// <summary>
        /// Copy error - An exception has been raised during a file copy.
        /// </summary>
        Error_006 = 6,
        /// <summary>
        /// Invalid destination folder - A path to folder, not a folder name.
        /// </summary>
        Error_007 = 7,
        /// <summary>
        /// Invalid file name - a filename.
        /// </summary>
        Error_008 = 8,
        /// <summary>
        /// Invalid source folder name - Not the expected type (it is a path or filename).
        /// </summary>
        Error_009 = 9,
        /// <summary>
        /// Invalid source filepath - A folder has been specified.
        /// </summary>
        Error_010 = 10,
        /// <summary>
        /// No USB drive given (no selected drive).
        /// </summary>
        Error_011 = 11,
        /// <summary>
        /// USB drive is not ready.
        /// </summary>
        Error_012 = 12,
        /// <summary>
        /// Not a drive.
        /// </summary>
        Error_013 = 13
    }
}
