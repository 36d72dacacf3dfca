using System.Collections;
using System.Threading;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// A job whose ThreadFunction runs on a worker thread while a coroutine (WaitFor) polls
    /// Update on the main thread; Update calls OnFinished on the main thread once IsDone.
    /// </summary>
    public class ThreadedJob
    {
        private readonly object handle = new object();
        private bool isDone;

        public bool IsDone
        {
            get { lock (handle) { return isDone; } }
            set { lock (handle) { isDone = value; } }
        }

        /// <summary>
        /// Work done off the main thread.
        /// </summary>
        protected virtual void ThreadFunction()
        {
        }

        /// <summary>
        /// Main-thread end of the job.
        /// </summary>
        protected virtual void OnFinished()
        {
        }

        /// <summary>
        /// Returns true, after OnFinished, once the job is done.
        /// </summary>
        protected virtual bool Update()
        {
            if (IsDone)
            {
                OnFinished();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the thread, then checks Update, and again every interval seconds until the job is done.
        /// </summary>
        public IEnumerator WaitFor(float interval)
        {
            new Thread(Run).Start();

            while (!Update())
            {
                yield return new WaitForSeconds(interval);
            }
        }

        private void Run()
        {
            ThreadFunction();
            IsDone = true;
        }
    }
}
