using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CrawlerLib.Engine.Workflow;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Holds a number of access path addresses. Addresses returned have a round-robin distribution
    /// </summary>
    [Obfuscation(Exclude=true)]
    public class AccessPathManager
    {
        /// <summary>
        /// 30 reliability tiers, 0 most reliable. Index 20 (30/3*2) is the boundary where new paths
        /// sit; index 10 (30/3) is where a reliable path drops on first failure.
        /// </summary>
        private readonly Queue<AccessPathBase>[] accessPathQueues = new Queue<AccessPathBase>[30];
        private readonly Queue<AccessPathBase> newAccessPaths = new Queue<AccessPathBase>();

        private readonly object workersLock = new object();
        private long totalDequeued;
        private long totalEnqueuedFailed;
        private long totalEnqueuedSuccess;

        /// <summary>
        /// Initializes a new instance of the AccessPathManager class
        /// </summary>
        public AccessPathManager()
        {
            for (int i = 0; i < accessPathQueues.Length; i++)
            {
                accessPathQueues[i] = new Queue<AccessPathBase>();
            }
        }

        /// <summary>
        /// Dequeues  an instance of an access path, if the entire queue is empty
        /// an exception will be thrown, therefore you should always take
        /// the count pro queue into account.
        /// </summary>
        /// <exception cref="InvalidOperationException">When all queues are empty</exception>
        /// <returns>The dequeued access path.</returns>
        public AccessPathBase DequeueAccessPath()
        {
            lock (workersLock)
            {
                // Counts every call, including ones that end in the exception, so the every-fifth
                // rhythm is over all attempts.
                totalDequeued++;
                //every now and then get from either one of two sides of queue: Reliable and unreliable, give threads a chance to run that otherwise won't
                //this somewhat equals out all together
                if (totalDequeued%5 == 0 && newAccessPaths.Count > 0)
                {
                    var accessPath = newAccessPaths.Dequeue();
                    accessPath.IsInManager = false;
                    return accessPath;
                }
                for (var i = 0; i < accessPathQueues.Length; i++)
                {
                    if (accessPathQueues[i].Count > 0)
                    {
                        var accessPath = accessPathQueues[i].Dequeue();
                        accessPath.IsInManager = false;
                        return accessPath;
                    }
                    // Runs after queue 20 was found empty: new paths are preferred over those in
                    // queues 21 to 29, the least reliable.
                    if (i == accessPathQueues.Length/3*2 && newAccessPaths.Count > 0)
                    {
                        //as soon as we encounter the first half of the unreliable queues we check the new work paths
                        var accessPath = newAccessPaths.Dequeue();
                        accessPath.IsInManager = false;
                        return accessPath;
                    }
                }
            }

            // Reached only when every tier and the new-path queue are empty.
            throw new InvalidOperationException("No more Workers available");
        }

        public AccessPathScope<T> DequeueAccessPath<T>() where T : AccessPathBase
        {
            // The cast throws InvalidCastException if the dequeued path is not of type T.
            return new AccessPathScope<T>((T) DequeueAccessPath());
        }

        /// <summary>
        /// Enqueues the new or used access path addresss at the end of the queue, if it is completely new, it will be hung in a separate queue.
        /// No worries about lock-up of JIT handling when thousands of new addresses are added, as new paths will be given back in intervals and only if an old
        /// one is not still dequeuable from one of the unreliable queues.
        /// </summary>
        /// <param name="accessPath">Access path.</param>
        /// <param name="success">If set to <c>true</c> success.</param>
        public void EnqueueAccessPath(AccessPathBase accessPath, bool success)
        {
            accessPath.Manager = this;
            accessPath.IsInManager = true;
            lock (workersLock)
            {
                // -1 marks a path this manager has never seen; the success flag is ignored for it
                // and no counters change.
                if (accessPath.managerQueueIndex == -1)
                {
                    newAccessPaths.Enqueue(accessPath);
                    // Set to 21 (20 + 1) so that the first later enqueue starts from just below
                    // the new-path boundary.
                    accessPath.managerQueueIndex = (accessPathQueues.Length/3*2) + 1;
                }
                else
                {
                    if (success)
                    {
                        totalEnqueuedSuccess++;
                        // A success from 21 or above jumps straight to 20; below that each success
                        // moves one tier up, stopping at 0.
                        if (accessPath.managerQueueIndex > accessPathQueues.Length/3*2)
                        {
                            accessPath.managerQueueIndex = accessPathQueues.Length/3*2;
                        }
                        else if (accessPath.managerQueueIndex > 0)
                        {
                            accessPath.managerQueueIndex--;
                        }
                    }
                    else
                    {
                        totalEnqueuedFailed++;
                        // Failures stop at tier 29, the last queue, so the index never overflows
                        // the array.
                        if (accessPath.managerQueueIndex + 1 < accessPathQueues.Length)
                        {
                            // Any path in tiers 0 to 9 that fails falls straight to tier 10 rather
                            // than one step.
                            if (accessPath.managerQueueIndex < accessPathQueues.Length/3)
                            {
                                accessPath.managerQueueIndex = accessPathQueues.Length/3;
                            }
                            else
                            {
                                accessPath.managerQueueIndex++;
                            }
                        }
                    }
                    accessPathQueues[accessPath.managerQueueIndex].Enqueue(accessPath);
                }
            }
        }

        public AccessPathAddressBase[] GetAccessPaths()
        {
            var list = new List<AccessPathAddressBase>();
            lock (workersLock)
            {
                for (var index = 0; index < accessPathQueues.Length; index++)
                {
                    foreach (var accessPath in accessPathQueues[index])
                    {
                        list.Add(accessPath.Address);
                    }
                    // New paths are listed after queue 15 (30/2), a different position than the 20
                    // used when dequeuing.
                    if (index == accessPathQueues.Length/2)
                    {
                        foreach (var accessPath in newAccessPaths)
                        {
                            list.Add(accessPath.Address);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        public AccessPathManagerOperationsInfo GetOperationsInfo()
        {
            var result = new AccessPathManagerOperationsInfo();
            // Created outside the lock; only the counts read inside the lock form one consistent
            // snapshot.
            result.UnreliableAccessPathsInQueue = new int[accessPathQueues.Length];
            lock (workersLock)
            {
                result.TotalUsesFailed = totalEnqueuedFailed;
                result.TotalUsesSuccess = totalEnqueuedSuccess;
                result.NewUnreliableAccessPaths = newAccessPaths.Count;
                for (var index = 0; index < accessPathQueues.Length; index++)
                {
                    result.UnreliableAccessPathsInQueue[index] = accessPathQueues[index].Count;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets unreliable access path info, which is an array of strings containing each access paths string representation in the queues, index number
        /// increasing from 0, this call is expensive as the access path strings must be re-generated from the internal representation
        /// </summary>
        /// <returns>The work path info.</returns>
        public string[] GetUnreliableAccessPathInfo()
        {
            // One string per tier; an empty queue gives an empty string, each path is followed by
            // a newline.
            var result = new string[accessPathQueues.Length];
            lock (workersLock)
            {
                for (var index = 0; index < accessPathQueues.Length; index++)
                {
                    var builder = new StringBuilder();
                    builder.Append(string.Empty);
                    foreach (var accessPath in accessPathQueues[index])
                    {
                        builder.Append(accessPath);
                        builder.Append("\n");
                    }
                    result[index] = builder.ToString();
                }
            }
            return result;
        }
    }
}
