namespace IxteTo.ActiveObject
{
    /// <summary>
    /// Active Object which works with Windows messages
    /// </summary>
    /// <remarks>
    /// not effective using for processing of big count messages!
    /// UI message queue is common queue and is blocking when AO processing tasks
    /// </remarks>
    public sealed class ActiveObjectOnWindowMessages : ActiveObject
    {
        #region creators
        /// <summary>
        /// default constructor
        /// </summary>
        /// <remarks>AO will be not started after creation!</remarks>
        public ActiveObjectOnWindowMessages()
            :this(false)
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_start">if True AO starts immediatelly after creation else will be not started after creation</param>
        public ActiveObjectOnWindowMessages(bool _start)
        {
            // The transport exists from construction; IsActive also asks whether it is started.
            m_transport = new WndTransport(this);

            if(_start)
                Start();
        }
        #endregion

        #region destructor
        /// <summary>
        /// destructor
        /// </summary>
        public override void Dispose()
        {
            // Stop with no argument drops any pending delegates before the transport is released.
            Stop();
            if(false == object.ReferenceEquals(null, m_transport))
                 m_transport.Dispose();
            // Once the transport is null, IsActive is false and later calls throw
            // InvalidOperationException.
            m_transport = null;
        }
        #endregion

        #region state control
        /// <summary>
        /// start AO execution loop
        /// </summary>
        public override void Start()
        {
            // Any earlier control is torn down first, so the new control is tied to whichever
            // thread called Start.
            Stop();
            m_transport.start();
        }

        /// <summary>
        /// stops AO execution loop
        /// </summary>
        /// <param name="_execute_all_funcs">if True execute all old delegates from queue, if False stop execution of all delegates</param>
        public override void Stop(bool _execute_all_funcs)
        {
            lock (this)
            {
                if (object.ReferenceEquals(null, m_transport))
                    return;

                //clear queue, if has to
                if (false == _execute_all_funcs)
                    m_funcs.clear();

                //stopping
                m_transport.stop();
                //here wait for stop speed-up
                m_funcs.clear();
                // Whatever was pending in the queue has been either run or disposed.
                m_already_processing = false;
            }
        }

        /// <summary>
        /// check active state
        /// </summary>
        public override bool IsActive { get { return false == object.ReferenceEquals(null, m_transport) && m_transport.IsStarted; } }
        #endregion

        protected override void _on_new_task(ITask _func)
        {
            // A sync call from the UI thread has to run inline. Posting a message and then
            // blocking on that same thread would deadlock.
            m_transport.signal(_func.IsSync);
        }
        #region private methods
        /// <summary>
        /// execution flow for calls
        /// </summary>
        private void execution_flow()
        {
            try
            {
                process_tasks();
            }
            finally
            {
                // The finally block guarantees this call happens even if draining the queue
                // throws.
                m_transport.signal_processed();
            }
        }
        #endregion

        ////!< class for work with thread async properties
        private sealed class WndTransport : System.IDisposable
        {
            #region public members
            public WndTransport(ActiveObjectOnWindowMessages _master)
            { m_master = _master; }

            public void signal(bool _is_sync)
            {
                lock (this)
                {
                    // The check runs under the transport lock, so start and stop cannot swap the
                    // control or the thread in the middle of a signal.
                    if (_is_sync && System.Threading.Thread.CurrentThread == m_cur_thread)
                        _invoke_sync();
                    else
                        _invoke_async();
                }
            }

            private void _invoke_async()
            {
                // BeginInvoke posts to the message loop of the thread that created the control. If
                // that thread pumps no messages, the queue is never drained.
                m_wnd.BeginInvoke(new TVoidFunc(m_master.execution_flow));
            }

            private void _invoke_sync()
            {
                m_master.execution_flow();
            }

            public void signal_processed()
            {
            }

            public bool IsStarted { get { return false == object.ReferenceEquals(null, m_wnd); } }

            ////! starting thread working
            public void start()
            {
                // Any existing control is drained and disposed before a new one is created.
                stop();
                lock (this)
                {
                    m_wnd = new System.Windows.Forms.Control();
                    // The handle must exist before BeginInvoke can post to it.
                    m_wnd.CreateControl();
                    m_cur_thread = System.Threading.Thread.CurrentThread;
                }
            }

            ////! stoping thread 
            public void stop()
            {
                lock (this)
                {
                    if(object.ReferenceEquals(null, m_wnd))
                        return;

                    // Drains the queue synchronously before the control goes away, since messages
                    // already posted are lost once it is disposed.
                    _invoke_sync();//!< for enforce check internal storage on signal

                    //wait all delagates executed
                    m_cur_thread = null;
                    m_wnd.Dispose();
                    m_wnd = null;
                }
            }
            #endregion

            #region IDisposable members
            /// <summary>
            /// for prevention memory leaks use this
            /// </summary>
            public void Dispose()
            { stop(); }
            #endregion

            private readonly ActiveObjectOnWindowMessages m_master;
            private System.Windows.Forms.Control m_wnd;
            private System.Threading.Thread m_cur_thread;
        }

        private WndTransport m_transport;
    }
}
