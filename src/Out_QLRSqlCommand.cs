/*
 * Base class for the Out-QLRSql* cmdlets, which stream pipeline objects to an exporter that pulls
 * them on a thread-pool thread. BeginProcessing gets the exporter from the subclass's
 * CreateExporter and starts Export with readRecord as its source of records. The two threads pass
 * one record at a time through m_currRecord: readRecord signals that it is ready and waits, and
 * writeRecord waits for that signal, stores the record and wakes the reader. EndProcessing sends
 * null to mark the end of input, waits for the export to finish, closes the events and rethrows
 * any export error.
 */
using System;
using System.Management.Automation;
using System.Threading;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.PL.Export;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// This class implements the basic functionality of the "Out-QLRSql*" cmdlets.
    /// </summary>
    public abstract partial class Out_QLRSqlCommand : PSCmdlet
    {
        // The following are the various command-line parameters.
        private PSObject[] m_inputObjects;
        /// <summary>
        /// Bound through the Full switch and read by subclasses when they build their exporter.
        /// </summary>
        private bool m_full;

		// These are set up/initialized in BeginProcessing().
        private object m_currRecord;
        /// <summary>
        /// Set by the export thread when it is ready for the next record, and once more when the
        /// export ends.
        /// </summary>
        private AutoResetEvent m_lockerRead;
        /// <summary>
        /// Set by the pipeline thread once m_currRecord holds a new record.
        /// </summary>
        private AutoResetEvent m_lockerWrite;
        /// <summary>
        /// A manual-reset event that is set once the export thread has ended, whether it succeeded
        /// or failed.
        /// </summary>
        private ManualResetEvent m_lockerFinish;

        /// <summary>
        /// This field and m_exportFinished are written by the export thread and read by the
        /// pipeline thread, always under lock(this).
        /// </summary>
        private Exception m_exportException;
        private bool m_exportFinished;
        /// <summary>
        /// Volatile, because StopProcessing writes it on another thread and readRecord reads it on
        /// the export thread without a lock.
        /// </summary>
        private volatile bool m_stopped;

		/// <summary>
		/// This is called from BeginProcessing, so a subclass must prepare any state its exporter
		/// needs before it calls base.BeginProcessing.
		/// </summary>
		protected abstract Exporter CreateExporter();

		public Out_QLRSqlCommand()
			: base()
		{
		}

        #region Cmdlet Parameters

        /// <summary>
        /// Input object
        /// </summary>
        [Parameter(HelpMessage = "Input object", ValueFromPipeline = true)]
        public PSObject[] InputObject
		{
			get { return m_inputObjects; }
			set { m_inputObjects = value;  }
		}

        /// <summary>
        /// Write full information
        /// </summary>
        [Parameter(HelpMessage = "Write full information", Mandatory = false)]
        public SwitchParameter Full
        {
            get { return m_full; }
            set { m_full = value; }
        }

		#endregion

		protected override void BeginProcessing()
		{
			base.BeginProcessing();

            m_currRecord = null;
            m_lockerRead = new AutoResetEvent(false);
            m_lockerWrite = new AutoResetEvent(false);
            m_lockerFinish = new ManualResetEvent(false);
            m_exportException = null;
            m_exportFinished = false;

            Exporter exporter = CreateExporter();

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    exporter.Export(0, readRecord, null);

                    lock (this)
                    {
                        m_exportFinished = true;
                    }
                }
                catch (Exception exc)
                {
                    lock (this)
                    {
                        m_exportException = exc;
                        m_exportFinished = true;
                    }
                }

                // Setting the read event after the export ends releases a pipeline thread blocked
                // in writeRecord, so ProcessRecord can see m_exportFinished and throw instead of
                // waiting forever.
                m_lockerRead.Set();
                m_lockerFinish.Set();
            });
		}

		protected override void ProcessRecord()
		{
            if (m_inputObjects == null)
                return;

            // After each hand-over the thread checks whether the export has already ended; ending
            // before the input runs out is an error, so the exporter's exception is rethrown, or a
            // generic one is raised.
            foreach(PSObject obj in m_inputObjects)
            {
                writeRecord(obj.BaseObject);

                lock (this)
                {
                    if (m_exportFinished)
                    {
                        if (m_exportException != null)
                            throw m_exportException;

                        throw new Exception("Abnormal export termination");
                    }
                }
            }
		}

        protected override void EndProcessing()
		{
            bool exportFinished;
            lock (this)
            {
                exportFinished = m_exportFinished;
            }

            if (!exportFinished)
            {
                // A null record marks the end of input for the exporter; this thread then blocks
                // until the export thread sets m_lockerFinish.
                writeRecord(null);
                m_lockerFinish.WaitOne();
            }

            m_lockerRead.Close();
            m_lockerWrite.Close();
            m_lockerFinish.Close();

            if (m_exportException != null)
                throw m_exportException;
		}

        protected override void StopProcessing()
        {
            // Ctrl+C only marks the stop and wakes the export thread, which then ends as at the end
            // of input; the hand-over and the events stay with the pipeline thread.
            m_stopped = true;
            lock (this)
            {
                if (m_lockerWrite != null && !m_exportFinished)
                    m_lockerWrite.Set();
            }
        }

        private void writeRecord(object record)
        {
            // This blocks until readRecord announces that the export thread is ready, so
            // m_currRecord is never overwritten before it has been read.
            m_lockerRead.WaitOne();
            m_currRecord = record;
            m_lockerWrite.Set();
        }

        private object readRecord()
        {
            // The ready signal comes before the wait so the writer can proceed. After a stop the
            // wait is skipped and null is returned, which looks to the exporter like the end of
            // input.
            m_lockerRead.Set();
            if (!m_stopped)
                m_lockerWrite.WaitOne();
            return m_stopped ? null : m_currRecord;
        }
    }
}
