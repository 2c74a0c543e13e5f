/*
 * Runs queued async jobs one at a time in enqueue order. Enqueue adds a job under _dataLock and
 * signals _waitLock if the loop is idle. The loop started by the constructor waits for that signal
 * and drains the queue, then checks again under the lock before it goes idle. Exceptions from jobs
 * are swallowed so the loop keeps running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalvoTo.Xwc.Core.Infrastructure
{
    public class ThreadQueue
    {
        private readonly Semaphore _dataLock = new Semaphore(1, 1);

        private readonly Queue<Func<Task>> _tasks = new Queue<Func<Task>>();
        private readonly Semaphore _waitLock = new Semaphore(0, 1);
        private Thread _ownThread;
        /// <summary>
        /// True from the moment a wake-up is signalled until the loop finds the queue empty under
        /// _dataLock, which keeps _waitLock, whose maximum count is 1, from being released twice.
        /// </summary>
        private bool _queueActive;

        public ThreadQueue()
        {
            StartThread();
        }

        public void Enqueue(Func<Task> t)
        {
            _dataLock.WaitOne();
            _tasks.Enqueue(t);

            if (!_queueActive)
            {
                _queueActive = true;
                _waitLock.Release();
            }

            _dataLock.Release();
        }

        public void StartThread()
        {
            _ownThread = new Thread(
                async () =>
                {
                    while (true)
                    {
                        _waitLock.WaitOne();

                        while (_tasks.Count > 0)
                        {
                            _dataLock.WaitOne();
                            var t = _tasks.Dequeue();
                            _dataLock.Release();
                            try
                            {
                                // Each job is awaited before the next is dequeued, so jobs never
                                // overlap.
                                await t.Invoke();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        _dataLock.WaitOne();
                        _queueActive = _tasks.Count > 0; // enqueued after the check above: go on
                        if (_queueActive)
                            _waitLock.Release();
                        _dataLock.Release();
                    }
                });

            _ownThread.Start();
        }
    }
}
