/*
 * Runs asynchronous work one item at a time: a SemaphoreSlim with one slot makes each Enqueue wait
 * until the previous item finishes. The slot is released in a finally block, so a throwing task
 * does not block the queue. Results and exceptions pass through to the caller.
 */
using System;
using System.Threading.Tasks;

namespace Zensavo
{
    public class TaskQueue
    {
        private readonly System.Threading.SemaphoreSlim semaphore;

        public TaskQueue()
        {
            semaphore = new System.Threading.SemaphoreSlim(1);
        }
        
        /// <summary>
        /// The generator is invoked only after the slot is taken, so queued work does not start
        /// early. Calling Enqueue from inside queued work on the same queue would wait on its own
        /// slot.
        /// </summary>
        public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
        {
            await semaphore.WaitAsync();
            
            try
            {
                return await taskGenerator.Invoke();
            }
            finally
            {
                semaphore.Release();
            }
        }
        
        public async Task Enqueue(Func<Task> taskGenerator)
        {
            await semaphore.WaitAsync();
            
            try
            {
                await taskGenerator.Invoke();
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
