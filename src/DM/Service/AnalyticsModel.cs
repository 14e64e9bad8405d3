/*
 * Tracks dispatch message activity. StartMessage records a message as in flight, and CancelMessage
 * or CompleteMessage takes it out again and raises running counters and per-day counters. Each of
 * these updating methods, and CheckDateReset, holds the same write lock, so list changes and
 * counter updates from concurrent callers don't interleave. CheckDateReset clears the per-day
 * counters only when it is called, so callers drive the daily reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DM.Library.Collections.Threaded;
using DM.Library.Domain;

namespace DM.Service {
	public class AnalyticsModel
	{
        private long ActiveMessages { get; set; }
        private long ErrorCount { get; set; }
        private long CancelCount { get; set; }         
        private long TotalMessagesProcessed { get; set; }
        /// <summary>
        /// Counters ending in 24 are zeroed by CheckDateReset; the others keep growing for the life
        /// of the object.
        /// </summary>
        private long ErrorCount24 { get; set; }
        private long CancelCount24 { get; set; }
        private long TotalMessagesProcessed24 { get; set; }     
        private long MessagesPendingAck { get; set; }
        private TList<DispatchMessage> CurrentMessages { get; set; }

        /// <summary>
        /// Local date of the last reset; starting at today's date puts the first reset on the first
        /// call after local midnight.
        /// </summary>
        private DateTime _TMLastMeasurement = DateTime.Now.Date;

        private readonly ReaderWriterLockSlim _LockData = new ReaderWriterLockSlim();

        public AnalyticsModel() {
            CurrentMessages = new TList<DispatchMessage>();          
        }

        public List<DispatchMessage> GetActiveMessages() {
            return CurrentMessages.ToList();           
        }

        public void CheckDateReset() {
			var day = DateTime.Now.Date;

            // This unlocked check keeps the usual same-day call free of locking.
            if (this._TMLastMeasurement != day)
            {
                this._LockData.EnterWriteLock();
                try
                {
                    // Checked again under the lock: two callers can both see the new day, and the
                    // second must not wipe what was counted after the first reset.
                    if (this._TMLastMeasurement == day)
                    {
                        return;
                    }
                    CancelCount24 = 0;
                    ErrorCount24 = 0;
                    TotalMessagesProcessed24 = 0;
                    this._TMLastMeasurement = day;
                }
                finally
                {
                    this._LockData.ExitWriteLock();
                }
            }
        }

        public void StartMessage(DispatchMessage msg) {
            this._LockData.EnterWriteLock();
            try {
                ActiveMessages += 1;
                CurrentMessages.Add(msg);
            } finally {
                this._LockData.ExitWriteLock();
            }
        }

        public void CancelMessage(DispatchMessage msg) {
            this._LockData.EnterWriteLock();
            try {
                CurrentMessages.Remove(msg);
                ActiveMessages -= 1;
                // Clamped so a cancel for a message that was never started can't push the count
                // below zero: 0 active, cancel gives -1, then reset to 0.
                if (ActiveMessages < 0) {
                    ActiveMessages = 0;
                }
                // Cancels are not counted in TotalMessagesProcessed.
                CancelCount += 1;
                CancelCount24 += 1;
            } finally {
                this._LockData.ExitWriteLock();
            }
        }

        public void CompleteMessage(DispatchMessage msg, bool withError) {
            this._LockData.EnterWriteLock();
            try {
                CurrentMessages.Remove(msg);
                ActiveMessages -= 1;
                // Every completion counts as processed, with or without an error, so the error
                // counts are a subset of these totals.
                TotalMessagesProcessed += 1;
                TotalMessagesProcessed24 += 1;
                if (ActiveMessages < 0) {
                    ActiveMessages = 0;
                }

                if (withError) {
                    ErrorCount += 1;
                    ErrorCount24 += 1;
                }
            } finally {
                this._LockData.ExitWriteLock();
            }
        }
    }
}
