/*
 * Holds read, write, lock and kill counters with their failure counts for one antenna or for a
 * whole device. One constructor parses a statistics line into the counters, and another takes the
 * values directly. Add sums another instance into this one with Interlocked adds and renames the
 * result, so merged totals are labelled as a device.
 */
using System;
using System.Threading;

namespace nsLanneVel
{
    public class AlienStatistics
    {
        public AlienStatistics()
        {
        }

        public AlienStatistics(string statLine)
        {
            int iAntennaNumber = 0;

            // The character at index 1 must be a digit and becomes the name, so a line whose
            // second character is 2 is named "2"; anything else throws.
            if (Int32.TryParse(statLine.Substring(1, 1), out iAntennaNumber))
                msName = iAntennaNumber.ToString();
            else
                throw (new Exception("Bad Antenna name: " + statLine.Substring(1, 1)));

            // Splitting on '=', space and ':' keeps the empty tokens that adjacent separators
            // produce, and they count toward the 18 required.
            string[] strArr = statLine.Substring(4).Split(new[] { '=', ' ', ':' });

            if (strArr.Length != 18)
                throw (new Exception("Bad Statistics string: " + statLine));
            // Tokens 0, 2, 6, 12 and 15 must be the labels R, T, W, L and K; tokens 5 and 9 to 11
            // are not checked.
            if (strArr[0].Trim() != "R" || strArr[2].Trim() != "T" || strArr[6].Trim() != "W" ||
                              strArr[12].Trim() != "L" || strArr[15].Trim() != "K")
                throw (new Exception("Bad Statistics field names in: " + statLine));

            long lReadCount = 0,
                lUniqueReadCount = 0,
                lFailedReadCount = 0,
                lWriteCount = 0,
                lFailedWriteCount = 0,
                lLockCount = 0,
                lFailedLockCount = 0,
                lKillCount = 0,
                lFailedKillCount = 0;

            // All nine values must parse as Int64 before any field is set: R takes token 1, T
            // takes the unique and failed reads at 3 and 4, W takes 7 and 8, L takes 13 and 14,
            // and K takes 16 and 17.
            if (!Int64.TryParse(strArr[1].Trim(), out lReadCount) ||
                !Int64.TryParse(strArr[3].Trim(), out lUniqueReadCount) ||
                !Int64.TryParse(strArr[4].Trim(), out lFailedReadCount) ||
                !Int64.TryParse(strArr[7].Trim(), out lWriteCount) ||
                !Int64.TryParse(strArr[8].Trim(), out lFailedWriteCount) ||
                !Int64.TryParse(strArr[13].Trim(), out lLockCount) ||
                !Int64.TryParse(strArr[14].Trim(), out lFailedLockCount) ||
                !Int64.TryParse(strArr[16].Trim(), out lKillCount) ||
                !Int64.TryParse(strArr[17].Trim(), out lFailedKillCount))
            {
                throw (new Exception("Bad Statistics token(s) in: " + statLine));
            }
            else
            {
                mlReadCount = lReadCount;
                mlUniqueReadCount = lUniqueReadCount;
                mlFailedReadCount = lFailedReadCount;
                mlWriteCount = lWriteCount;
                mlFailedWriteCount = lFailedWriteCount;
                mlLockCount = lLockCount;
                mlFailedLockCount = lFailedLockCount;
                mlKillCount = lKillCount;
                mlFailedKillCount = lFailedKillCount;
            }
        }

        /// <summary>
        /// Takes counters in the order read, unique read, failed read, write, failed write, lock,
        /// failed lock, kill, failed kill.
        /// </summary>
        public AlienStatistics(string name, long r, long ur, long fr,
                               long w, long fw, long l, long fl, long k, long fk)
        {
            msName = name;
            mlReadCount = r;
            mlUniqueReadCount = ur;
            mlFailedReadCount = fr;
            mlWriteCount = w;
            mlFailedWriteCount = fw;
            mlLockCount = l;
            mlFailedLockCount = fl;
            mlKillCount = k;
            mlFailedKillCount = fk;
        }

        /// <summary>
        /// Throws on null. The first merge into an unnamed instance copies the other's name, and
        /// any later merge sets the name to Device, so new AlienStatistics().Add(a0).Add(a1) ends
        /// up named Device with the counts of a0 and a1 summed. Add returns this, so calls can be
        /// chained.
        /// </summary>
        public AlienStatistics Add(AlienStatistics stats)
        {
            if (stats == null)
                throw (new Exception("Parameter NULL."));

            if (msName == null)
                lock (moPadLock)
                    msName = stats.Name;
            else if (msName != "Device")
                lock (moPadLock)
                    msName = "Device";

            // important to use the lock
            Interlocked.Add(ref mlUniqueReadCount, stats.UniqueReadCount);
            Interlocked.Add(ref mlReadCount, stats.ReadCount);
            Interlocked.Add(ref mlFailedReadCount, stats.mlFailedReadCount);
            Interlocked.Add(ref mlWriteCount, stats.WriteCount);
            Interlocked.Add(ref mlFailedWriteCount, stats.mlFailedWriteCount);
            Interlocked.Add(ref mlLockCount, stats.LockCount);
            Interlocked.Add(ref mlFailedLockCount, stats.mlFailedLockCount);
            Interlocked.Add(ref mlKillCount, stats.KillCount);
            Interlocked.Add(ref mlFailedKillCount, stats.mlFailedKillCount);

            return (this);

        }

        private string msName;
        private long mlUniqueReadCount;
        private long mlReadCount;
        private long mlWriteCount;
        private long mlLockCount;
        private long mlKillCount;

        private long mlFailedReadCount;
        private long mlFailedWriteCount;
        private long mlFailedLockCount;
        private long mlFailedKillCount;

        /// <summary>
        /// Guards only writes of the name; the counters rely on Interlocked instead.
        /// </summary>
        private readonly object moPadLock = new object();

        public string Name { get { return (msName); } set { lock (moPadLock) msName = value; } }
        // the Unique Read Count is no longer calculated in current readers
        // use reportUniqueTags = 1, and io node count instead
        [Obsolete("For current Alien readers this value is not calculated and is always -1")]
        public long UniqueReadCount { get { return (mlUniqueReadCount); } }
        public long ReadCount { get { return (mlReadCount); } }
        public long WriteCount { get { return (mlWriteCount); } }
        public long LockCount { get { return (mlLockCount); } }
        public long KillCount { get { return (mlKillCount); } }

        public long FailedReadCount { get { return (mlFailedReadCount); } }
        public long FailedWriteCount { get { return (mlFailedWriteCount); } }
        public long FailedLockCount { get { return (mlFailedLockCount); } }
        public long FailedKillCount { get { return (mlFailedKillCount); } }

    }
}
