/*
 * Serialises access to one file across threads and processes by deriving a named system mutex from
 * its path. GetMutex checks that the file exists, opens or creates the named mutex and waits for
 * it, then returns the owned mutex, or null on timeout or on an access or path error. The caller
 * holds the returned mutex for the duration of its file work and must pass it to ReleaseMutex on
 * the same thread, because a Mutex is owned by the thread that acquired it.
 */
using System;
using Serilog;
using System.Threading;
using iDeal.Api.Common.Exceptions;
using System.IO;

namespace iDeal.Api.Common.Utils
{
    /// <summary>  
    /// Mutex Manager for handling Excel file. Serialisation of Excel file access.
    /// </summary>  
    public class MutexManager
    {
        private static readonly ILogger _logger = Log.Logger;

        /// <summary>
        /// This is used to process file name prefix to make it processble for mutex object
        /// </summary>
        private static string GetMutexId(string fileName)
        {
            // An empty name is not caught here; GetMutex only reaches this after File.Exists,
            // which is false for an empty path.
            if (fileName == null)
            {
                _logger.Error($"GetMutexId(): fileName is null or empty.");
                throw new NullValueException("EXCP_FILNAME_NULL");
            }

            // Separators and colons are replaced because a backslash inside a Windows mutex name
            // would be read as a namespace separator; for example, C:\data\a-b.xlsx becomes
            // C__data_a_b.xlsx.
            string id = fileName.Replace('\\', '_').Replace('/', '_').Replace(':', '_').Replace('-', '_');


            // On Windows the Global prefix makes the name visible across sessions, so processes in
            // different sessions lock on the same mutex.
            if (OperatingSystem.IsWindows())
                return "Global\\" + id;
            else
                return id;
        }
        /// <summary>
        /// get/create mutex
        /// </summary>
        public static Mutex? GetMutex(string fileName, int waitTimeSeconds = 60)
        {
            _logger.Verbose("Inside GetMutex() method. filename = {Fname} mutex wait time = {Wtime}Sec", fileName, waitTimeSeconds);
            if (!File.Exists(fileName))
            {
                throw new NullValueException("EXCP_FILE_NOT_FOUND");
            }

            try
            {
                string mutexId = GetMutexId(fileName);

                // The mutex is created unowned, so WaitOne below is the only step that takes
                // ownership, whether this call created the mutex or opened an existing one.
                var mutex = new Mutex(false, mutexId, out _);
                bool acquired = false;
                try
                {
                    // The wait is given in milliseconds, so the default of 60 seconds becomes
                    // 60000.
                    acquired = mutex.WaitOne(waitTimeSeconds * 1000);
                }
                catch (AbandonedMutexException ex)
                {
                    // An abandoned mutex means the previous owner exited without releasing it; the
                    // wait still grants ownership, so the caller carries on holding it.
                    acquired = true;
                    _logger.Warning(ex, "GetMutex(): AbandonedMutexException while creating mutex for file {0}", fileName);
                }
                if (acquired)
                {
                    return mutex;
                }
                // On timeout the handle is closed without releasing it, since it was never owned,
                // and the method returns null.
                mutex.Close();
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Error(ex, "GetMutex(): Error while creating mutex for file {0}", fileName);
            }
            catch (PathTooLongException ex)
            {
                _logger.Error(ex, "GetMutex(): Error while creating mutex for file {0}", fileName);
            }
            return null;

        }

        /// <summary>
        /// release mutex
        /// </summary>
        public static void ReleaseMutex(Mutex? mutex)
        {
            // Releasing before closing frees the lock for other waiters; a null mutex from a
            // failed GetMutex does nothing here.
            mutex?.ReleaseMutex();
            mutex?.Close();
        }

    }
}
