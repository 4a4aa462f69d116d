namespace IxteTo.ActiveObject
{
    public delegate R TFunc<R>(); //!< callback type for call any functions which returns value
    public delegate void TVoidFunc(); //!< callback type for call any functions which didn't return any value

    /// <summary>
    /// base class for describe common part of active object functionality
    /// </summary>
    public abstract class ActiveObject : System.IDisposable
    {
        #region public interface

        #region creators
        /// <summary>
        /// default constructor
        /// </summary>
        protected ActiveObject(){}
        #endregion

        #region destructor
        /// <summary>
        /// destructor has to call AO on stop signal and release all resources
        /// </summary>
        /// <remarks>
        /// this method HAS TO wait and announce about stop success, also HAS TO clear all callback's instances
        /// </remarks>
        public abstract void Dispose();
        #endregion

        #region state control

        /// <summary>
        ///  will be called for start all work for AO
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// stop background work of AO
        /// </summary>
        public void Stop()
        {
            // Passing false drops every queued delegate instead of running it; sync callers still
            // waiting are released because clearing the queue disposes each task.
            Stop(false); //! default no execute all delegates from queue
        }

        /// <summary>
        /// stop background work of AO
        /// </summary>
        /// <param name="_execute_all_funcs">if True execute all old delegates from queue, if False stop execution of all delegates</param>
        /// <remarks>has to do all job about the object asynchronously</remarks>
        public abstract void Stop(bool _execute_all_funcs);

        /// <summary>
        /// returns state of AO
        /// </summary>
        /// <returns>return True if work, else False</returns>
        public abstract bool IsActive { get; }
        #endregion

        #region access control

        /// <summary>
        /// sync function call, will lock caller until call return
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        public void DoSync(TVoidFunc _func)
        {
            DoSync(_func, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// sync function call, will lock caller only <param name="ms"></param> milliseconds
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        /// <param name="ms">milliseconds to wait a delegate execution result</param>
        public void DoSync(TVoidFunc _func, int ms)
        {
            // The sync task owns an event that is set when the delegate finishes or when the task
            // is disposed unrun. The caller's wait ends in either case.
            SyncTaskVoid _worker = new SyncTaskVoid(_func);
            _DoSync(_worker, ms);
        }

        /// <summary>
        /// sync function call, will lock caller until call return
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        /// <returns>the result of delegate execution</returns>
        public R DoSync<R>(TFunc<R> _func)
        {
            return DoSync(_func, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// sync function call, will lock caller only <param name="ms"></param> milliseconds
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        /// <param name="ms">milliseconds to wait a delegate execution result</param>
        /// <returns>the result of delegate execution</returns>
        public R DoSync<R>(TFunc<R> _func, int ms)
        {
            SyncTask<R> _worker = new SyncTask<R>(_func);
            _DoSync(_worker, ms);
            // If the task was disposed without running, Result is still default(R), and no
            // exception tells the caller that nothing ran.
            return _worker.Result;
        }

        /// <summary>
        /// async function call, will return immediatly
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        public void DoAsync<R>(TFunc<R> _func)
        {
            // The result is stored on the task and never returned, so only the delegate's side
            // effects count.
            _Do(new TaskResult<R>(_func));
        }

        /// <summary>
        /// async function call, will return immediatly
        /// </summary>
        /// <param name="_func">function delegate to execute</param>
        public void DoAsync(TVoidFunc _func)
        {
            _Do(new TaskVoid(_func));
        }

        /// <summary>
        /// raise task execution
        /// </summary>
        /// <param name="_func">task object for execution</param>
        /// <param name="ms">milliseconds to wait delegate execution result</param>
        /// <remarks>this method is sync</remarks>
        private void _DoSync(ITask _func, int ms)
        {
            // The task is queued before the wait starts, so an inactive object throws
            // InvalidOperationException and never blocks.
            _Do(_func);
            // A timeout does not take the task off the queue, so the delegate may still run after
            // the caller gets TimeoutException.
            if (false == _func.Wait(ms))
                throw new System.TimeoutException();
        }

        /// <summary>
        /// raise delegate async execution
        /// </summary>
        /// <param name="_func">delegate to execute</param>
        /// <remarks>this method is sync and checking IsActive state</remarks>
        private void _Do(ITask _func)
        {
            if (false == IsActive)
                throw new System.InvalidOperationException("Active Object isn't in active state!");
            // The task must be in the queue before _on_new_task signals the worker. A worker woken
            // first would find the queue empty.
            m_funcs.push(_func);
            _on_new_task(_func);
        }
        /// <summary>
        /// Runs after the task is queued. It may drain the queue inline, so a task can finish
        /// before this call returns.
        /// </summary>
        protected abstract void _on_new_task(ActiveObject.ITask _func);
        #endregion

        /// <summary>
        /// Runs a single task and disposes it. Exceptions from the delegate are reported through
        /// Trace.Fail; only a sync caller gets them back, from its wait.
        /// </summary>
        protected void process_task(ITask _func)
        {
            //setting flag that started process tasks
            m_already_processing = true;
            try
            {
                try
                {
                    _func.Do();
                }
                catch (System.Exception _ex)
                {
                    System.Diagnostics.Trace.Fail("Exception during execute the task", _ex.ToString());
                }
            }
            finally
            {
                m_already_processing = false;
            }

            // Dispose comes after Do. For sync tasks, Dispose sets the completion event a second
            // time, which does no harm.
            _func.Dispose();
        }

        protected void process_tasks()
        {
            ITask _tmp;
            // Drains the queue until it is empty, so one signal covers every task pushed before or
            // during the drain.
            while (m_funcs.pop(out _tmp))
                process_task(_tmp);
        }

        /// <summary>
        /// list of functions for execute 
        /// </summary>
        protected readonly FuncsStorage m_funcs = new FuncsStorage();
        protected volatile bool m_already_processing = false;
        #endregion

        #region protected members
        #region class FuncsStorage
        /// <summary>
        /// internal storage for functions for execution
        /// </summary>
        protected class FuncsStorage
        {
            #region interface
            public void push(ITask _func)
            {
                // The storage locks on itself. Producers on any thread and the consumer share this
                // one lock.
                lock (this)
                {
                    m_funcs.Enqueue(_func);
                }
            }

            public bool pop(out ITask _func)
            {
                _func = null;
                lock (this)
                {
                    // Dequeue is only done under the lock once Count is checked. This keeps two
                    // consumers from racing for the last item.
                    if (0 < m_funcs.Count)
                    {
                        _func = m_funcs.Dequeue();
                        return true;
                    }
                }
                return false;
            }

            public void clear()
            {
                lock (this)
                {
                    // Disposing a pending task wakes any sync caller waiting on it, so clearing
                    // the queue never leaves a caller blocked.
                    foreach (ITask _task in m_funcs)
                        _task.Dispose();
                    m_funcs.Clear();
                }
            }
            #endregion

            private readonly System.Collections.Generic.Queue<ITask> m_funcs = new System.Collections.Generic.Queue<ITask>();
        }
        #endregion

        #region class TaskResult
        /// <summary>
        /// task with answer provide
        /// </summary>
        /// <typeparam name="R">return type</typeparam>
        private class TaskResult<R> : ITask
        {
            public TaskResult(TFunc<R> _func)
            {
                m_func = _func;
            }

            public R Result { get { return m_result; } }

            public virtual void Do()
            {
                m_result = m_func();
            }

            public virtual bool Wait(int ms)
            {
                return true;
            }
            public virtual bool IsSync { get { return false; } }

            #region IDisposable Members
            public virtual void Dispose()
            {
            }
            #endregion

            private readonly TFunc<R> m_func;
            private R m_result;
        }
        #endregion

        #region class SyncTask
        /// <summary>
        /// task simple sync task with function answer
        /// </summary>
        /// <typeparam name="R">return type</typeparam>
        private sealed class SyncTask<R> : TaskResult<R>
        {
            public SyncTask(TFunc<R> _func)
                : base(_func)
            {
            }

            public override bool Wait(int ms)
            {
                // The second argument, true, makes WaitOne leave the synchronization context
                // before waiting.
                bool _ret = m_executed.WaitOne(ms, true);
                // An exception from the delegate reaches the sync caller.
                if (null != m_error)
                    m_error.Throw();
                return _ret;
            }
            public override bool IsSync { get { return true; } }

            public override void Do()
            {
                try
                {
                    base.Do();
                }
                catch (System.Exception _ex)
                {
                    m_error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_ex);
                    throw;
                }
                finally
                {
                    // The event is set inside finally, so a delegate that throws still releases
                    // the waiting caller.
                    m_executed.Set();
                }
            }

            #region IDisposable Members
            public override void Dispose()
            {
                // Covers the case where the task is dropped from the queue without ever running.
                // The waiter is released and sees the default result.
                m_executed.Set();
                base.Dispose();
            }
            #endregion

            private readonly System.Threading.AutoResetEvent m_executed = new System.Threading.AutoResetEvent(false);
            private System.Runtime.ExceptionServices.ExceptionDispatchInfo m_error;
        }
        #endregion

        #region class TaskVoid
        /// <summary>
        /// simple task without return value
        /// </summary>
        private class TaskVoid : ITask
        {
            public TaskVoid(TVoidFunc _func)
            {
                m_func = _func;
            }

            public virtual void Do()
            {
                m_func();
            }

            public virtual bool Wait(int ms)
            {
                return true;
            }
            public virtual bool IsSync { get { return false; } }

            #region IDisposable Members
            public virtual void Dispose()
            {
            }
            #endregion

            private readonly TVoidFunc m_func;
        }
        #endregion

        #region class SyncTaskVoid
        /// <summary>
        /// task with sync execution without an answer
        /// </summary>
        private sealed class SyncTaskVoid : TaskVoid
        {
            public SyncTaskVoid(TVoidFunc _func)
                : base(_func)
            {
            }

            public override bool Wait(int ms)
            {
                bool _ret = m_executed.WaitOne(ms, true);
                if (null != m_error)
                    m_error.Throw();
                return _ret;
            }
            public override bool IsSync { get { return true; } }

            public override void Do()
            {
                try
                {
                    base.Do();
                }
                catch (System.Exception _ex)
                {
                    m_error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_ex);
                    throw;
                }
                finally
                {
                    // The event is set inside finally, so a delegate that throws still releases
                    // the waiting caller.
                    m_executed.Set();
                }
            }

            #region IDisposable Members
            public override void Dispose()
            {
                // Covers the case where the task is dropped from the queue without ever running.
                // The waiter is released.
                m_executed.Set();
                base.Dispose();
            }
            #endregion

            private readonly System.Threading.AutoResetEvent m_executed = new System.Threading.AutoResetEvent(false);
            private System.Runtime.ExceptionServices.ExceptionDispatchInfo m_error;
        }
        #endregion

        #region properties

        /// <summary>
        /// enumeration of background work signals
        /// </summary>
        protected enum Signals:int
        {
            Work,//! background thread will work
            Stop,//! background thread will stop
        }
        /// <summary>
        /// current background work state
        /// </summary>
        protected volatile Signals m_signal = Signals.Stop;

        /// <summary>
        /// abstraction over all classes for String Active Object
        /// </summary>
        protected interface ITask : System.IDisposable
        {
            /// <summary>
            /// do call
            /// </summary>
            void Do();

            /// <summary>
            /// wait <param name="ms"></param> for finish of call
            /// </summary>
            bool Wait(int ms);

            /// <summary>
            /// True only for tasks whose caller blocks. Implementations use it to run the queue
            /// inline on their own thread instead of deadlocking.
            /// </summary>
            bool IsSync { get; }
        }
        #endregion
        #endregion
    }
}
