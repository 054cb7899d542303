namespace NativeInterop
{
    /// <summary>
    /// Values are matched by number to the native hydration result returned through
    /// DatabaseHydrationDone, so members must not be reordered or inserted.
    /// </summary>
    public enum HydrationStatus
    {
        // No errors
        HYDRATION_SUCCESSFUL,
        /// <summary>
        /// Implicit numbering gives this member the value 1. The implicit values run up to
        /// HYDRATION_IO_BACKUP_GENERAL_FAILURE at 18.
        /// </summary>
        HYDRATION_INVALID_BACKUP_HANDLE,
        // Header of safe file could not be read
        HYDRATION_IO_TRUNCATED_HEADER_READ_FAILURE,
        // Safe backup was corrupted
        HYDRATION_IO_CORRUPTED_SAFE_BLOCK_HEADER,
        // Buffer for SFWB could not be allocated
        HYDRATION_IO_BUFFER_ALLOC_FAILURE,
        //Safe backup header was correct, but one of the SFWBs was truncated due to a failure in hydrating/reading it off the backup	
        HYDRATION_IO_TRUNCATED_SFWB_READ_FAILURE,
        // Decompressed length does not match length of data in file
        HYDRATION_IO_DECOMP_SIZE_GT_FAILURE,
        // Decompressed length byte size not equal to header value
        HYDRATION_IO_DECOMP_SIZE_LT_FAILURE,
        // Buffer for decompressed size array could not be allocated
        HYDRATION_IO_DECOMP_BUFFER_ALLOC_FAILURE,
        // SafeFile worker thread could not create event
        HYDRATION_IO_SAFEFILE_CREATE_EVENT_FAILURE,
        // SafeFile reader could not read the SFWB off the backup
        HYDRATION_IO_BACKUP_READ_SFWB_FAILURE,
        HYDRATION_IO_BACKUP_READ_SFWB_GOR_FAILURE,
        // No data for backup header
        HYDRATION_IO_NOT_A_SAFE_BLOCK_HEADER,
        // The backup is definitely not a safe file.
        HYDRATION_IO_BACKUP_READ_HEADER_FAILURE,
        // Failed to allocate buffer for header
        HYDRATION_IO_SAFEFILE_BUFFER_ALLOC_FAILURE,
        // Not all extents have been set yet, copy more to the directory
        HYDRATION_NOT_COMPLETE,
        // The mount key is null
        HYDRATION_NULL_MOUNT_KEY,
        /// <summary>
        /// This member is 18, so the explicit 19 on the next member continues the sequence without
        /// a gap.
        /// </summary>
        HYDRATION_IO_BACKUP_GENERAL_FAILURE,

        /**************************
         * SMART COPY ERROR CODES *
         **************************/

            DATABASE_WAS_DELETED = 19,                      // Database being read from vdb was deleted by managed instance (file was never found with path)
            /// <summary>
            /// This is 20, followed by 21 for the path and 22 for access denied.
            /// </summary>
            BACKUP_FILE_NOT_FOUND,                          // Backup file was moved/deleted at some point
            BACKUP_PATH_NOT_FOUND,                          // Backup path was moved/deleted at some point
            BACKUP_ACCESS_DENIED,                           // Access to file was denied at some point
            BACKUP_SHARING_VIOLATION,                       // A sharing violation occurred while opening the backup file
            /// <summary>
            /// This is set explicitly to 25 even though the member before it is 23, so 24 is left
            /// unused. MOUNT_KEY_NOT_FOUND then becomes 26.
            /// </summary>
            BACKUP_FILE_HANDLE_BECAME_INVALID = 25,         // Backup file handle became invalid mid read

        // Mount key not found for the database being hydrated
        MOUNT_KEY_NOT_FOUND,

        /// <summary>
        /// This is 27 and marks the end of the range, so it is not a result.
        /// </summary>
        MAX_XBRESULTS
    }
}
