namespace IxteTo.ActiveObject
{
    /// <summary>
    /// Active Object implementation by thread
    /// </summary>
    /// <remarks>
    /// more effective method for processing of a big count of data, but with
    /// some disadvantages using in a GUI
    /// </remarks>
    public sealed class ActiveObjectOnThread : ActiveObject
    {
        #region public interface

        private readonly System.Threading.AutoResetEvent m_evnt = new System.Threading.AutoResetEvent(false);
        private readonly System.Threading.ManualResetEvent m_stop_evnt = new System.Threading.ManualResetEvent(false);

        #region creators
        /// <summary>
        /// constructor is set AO on
        /// </summary>
        public ActiveObjectOnThread()
            :this(true)
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_start">if set True AO will be start</param>
        public ActiveObjectOnThread(bool _start)
            :this(_start, System.Threading.ApartmentState.Unknown)
        {}

        public ActiveObjectOnThread(bool _start, System.Threading.ApartmentState _appartmen)
        {
            if(_start)
                Start(_appartmen);
        }
        #endregion

        #region destructor
        /// <summary>
        /// destructor stops AO
        /// </summary>
        public override void Dispose()
        {
            Stop();
            m_evnt.Close();
            m_stop_evnt.Close();
        }
        #endregion

        #region state control

        /// <summary>
        /// start AO execution loop
        /// </summary>
        public override void Start()
        {
            Start(System.Threading.ApartmentState.Unknown);
        }

        /// <summary>
        /// specific version of Start with Appartment for thread, really not so good when using UI
        /// but many times was faced with recursive call to Stop() and next Start() couse thread appartment change
        /// </summary>
        /// <param name="_appartmen">a state of thread apartment</param>
        public void Start(System.Threading.ApartmentState _appartmen)
        {
            Stop();
            lock(this)
            {
                m_signal = Signals.Work;
                m_thread = new System.Threading.Thread(new System.Threading.ThreadStart(execution_flow));
                m_thread.SetApartmentState(_appartmen);
                m_thread.Start();
            }
        }

        /// <summary>
        /// stop AO background execution
        /// </summary>
        /// <param name="_execute_all_funcs">if True execute all old delegates from queue, if False stop execution of all delegates</param>
        /// <remarks>
        /// do signal of condition variable about stop work.
        /// </remarks>
        public override void Stop(bool _execute_all_funcs)
        {
            lock(this)
            {
                if (object.ReferenceEquals(null, m_thread))
                    return;

                // Joining the thread from inside itself would never return.
                if (IsMyWorkThread)
                    throw new System.InvalidOperationException("Can't stop active object from it's own thread");

                //clear queue, if has to
                if (false == _execute_all_funcs)
                    m_funcs.clear();

                //stopping
                set_signal(Signals.Stop);
                // Waits until the worker loop has left. The loop exits only after it sees the Stop
                // signal at the end of a pass.
                m_stop_evnt.WaitOne();
                m_thread.Join();
                m_thread = null;
                m_funcs.clear();
                // Both events are reset so that a later Start begins from a clean state.
                m_evnt.Reset();
                m_stop_evnt.Reset();
            }
        }
        #endregion

        private bool IsMyWorkThread { get { return System.Threading.Thread.CurrentThread == m_thread; } }
        /// <summary>
        /// check whether AO is still working
        /// </summary>
        /// <remarks>
        /// because of AO is async object, may be has some time between state change call and checking IsActive.
        /// </remarks>
        public override bool IsActive 
        {
            get
            {
                bool _ret;
                // The worker itself is active; Stop holds the lock while it waits for the worker.
                if (IsMyWorkThread)
                    return true;
                lock(this)
                {
                    _ret = object.ReferenceEquals(null, m_thread);
                }
                return false == _ret;
            }
        }

        protected override void _on_new_task(ITask _func)
        {
            // A sync call made on the worker thread drains the queue inline, because waiting for
            // the worker from that same thread would deadlock.
            if (IsMyWorkThread && _func.IsSync)
                process_tasks();
            else
                set_signal(Signals.Work);
        }
        #endregion

        #region private members
        private System.Threading.Thread m_thread;

        /// <summary>
        /// set own local sync inner variable and set value for background thread
        /// </summary>
        private void set_signal(Signals _val)
        {
            // The signal value is written before the event is set, so the woken worker reads the
            // new value when it checks the loop condition. Once Stop is written, a task posted by
            // another thread does not turn it back into Work: only Start does.
            lock (m_evnt)
            {
                if (Signals.Stop != m_signal)
                    m_signal = _val;
                m_evnt.Set();
            }
        }

        /// <summary>
        /// flow for execution async function queue
        /// </summary>
        private void execution_flow()
        {
            try
            {
                do
                {
                    // An AutoResetEvent wakes the loop once for each Set. Tasks pushed during a
                    // drain are picked up by that same drain or by the next wake.
                    m_evnt.WaitOne();
                    process_tasks();
                    // Pumps any Windows messages on this thread, for example for COM objects
                    // created here in an STA apartment.
                    System.Windows.Forms.Application.DoEvents();
                } while (Signals.Stop != m_signal);
            }
            finally
            {
                // This is set even if the loop throws, so Stop never blocks forever on
                // m_stop_evnt.
                m_stop_evnt.Set();
            }
        }
        #endregion
    }
}
