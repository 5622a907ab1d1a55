/*
 * Adds a Clear extension for BlockingCollection that takes items without blocking until Count
 * reaches zero, so items added by other threads meanwhile are taken too.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace com.calranix.api
{
    public static class BlockingQueueExtension
    {
        public static void Clear <T> (this BlockingCollection <T> blockingCollection)
        {
            if (blockingCollection == null)
            {
                throw new ArgumentNullException("blockingCollection");
            }

            while(blockingCollection.Count > 0)
            {
                T item;
                blockingCollection.TryTake(out item);
            }
        }
    }
}
