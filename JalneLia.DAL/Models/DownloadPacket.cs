/*
 * Holds the state of one download and samples its progress once a second. The constructor starts a
 * timer that reads the size of the file at RemoteFile.LocalLocation. It compares that size with
 * the previous reading to set DownloadInfo.DownloadRate, and stores the size as
 * DownloadBytesReceived. RemoteFile and DownloadInfo must be set for a tick to succeed; until then
 * each tick throws and is logged.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using JalneLia.DAL;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL.Models
{
    public class DownloadPacket
    {
        public global::Models.DownloadInfo DownloadInfo { get; set; }

        public IRemoteFile RemoteFile { get; set; }

        /// <summary>
        /// Holds the file size seen on the previous tick, which is the baseline for the next rate.
        /// </summary>
        public long LastDownloadLengthRecorded { get; set; }

        public int MultiFileManifestIndex { get; set; }

        public Timer DownloadTimer { get; set; }

        public DownloadPacket()
        {
            // The due time of 0 makes the first tick run at once, and later ticks follow every
            // 1000 ms on a thread-pool thread.
            this.DownloadTimer = new Timer(OnTimeTick, this, 0, 1000);
        }

        private void OnTimeTick(object i_State)
        {
            DownloadPacket p = i_State as DownloadPacket;
            if (p == null)
            {
                return;
            }

            try
            {
                Logger.Trace("Progress for " + p.RemoteFile.LocalLocation);

                FileInfo t_Info = new FileInfo(p.RemoteFile.LocalLocation);
                // For example, a baseline of 3,000,000 and a current size of 5,000,000 give a
                // difference of 2,000,000 bytes over about one second.
                long t_Diff = t_Info.Length - p.LastDownloadLengthRecorded;
                p.LastDownloadLengthRecorded = t_Info.Length;

                // A negative difference means the file shrank. The rate keeps its old value, but
                // the baseline still moves to the new size.
                if (t_Diff >= 0)
                {
                    p.DownloadInfo.DownloadRate = t_Diff.ToMb();
                }
                else
                {
                    Logger.Trace("No Progress speed for " + p.RemoteFile.LocalLocation);
                }

                // Set the bytes received
                p.DownloadInfo.DownloadBytesReceived = t_Info.Length;
            }
            catch(Exception ex)
            {
                Logger.Trace(ex, "Error (" + ex.Message + ") in progress tick");
                // Resetting the baseline means the next successful tick counts the whole file
                // length as growth.
                p.LastDownloadLengthRecorded = 0;
            }
        }
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
