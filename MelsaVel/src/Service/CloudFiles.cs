using System;
using System.IO;

namespace MelsaVel.Source.Service
{
    /// <summary>Files of cloud-synced folders (OneDrive and the like) whose data may be online only.</summary>
    public static class CloudFiles
    {
        /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN: opening the file fetches it.</summary>
        private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;

        /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: reading the file's data fetches it.</summary>
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        /// <summary>Whether the file's data is not on this machine and reading it downloads it.</summary>
        public static bool IsOnlineOnly(FileAttributes attributes)
        {
            return (attributes & (RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline)) != 0;
        }

        /// <summary>The message for a failed read, naming an online-only file as such.</summary>
        public static string DescribeReadError(string path, Exception exception)
        {
            try
            {
                if (File.Exists(path) && IsOnlineOnly(File.GetAttributes(path)))
                {
                    return $"{path} is stored online only and could not be downloaded: {exception.Message}";
                }
            }
            catch (Exception)
            {
                // The attributes cannot be read either; the read error says enough.
            }
            return exception.Message;
        }
    }
}
