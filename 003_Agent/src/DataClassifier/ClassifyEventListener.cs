/*
 * Holds the shared in-memory queue of classification requests and keeps it bounded. Requests are
 * added in batches, and once 100 are waiting the whole queue is serialized and passed to
 * ClassifyEventProcessor.DumpEvent to be written to disk before the new request goes in. A single
 * lazily created instance fronts a static queue guarded by syncEvtQueue. EmptyTheQueue swaps in a
 * fresh queue and returns the old contents as JSON, and ClassifyEventProcessor.GetEvents calls it
 * when no dump file is pending. Initialize sets off the processor's and executor's static setup,
 * which starts the consuming threads.
 */
using Agent.Log;
using Agent.DataClassifier;
using System;
using System.Collections;
using System.Collections.Generic;
using Utility;

using Utility.Helpers;

namespace Agent.DataClassifier
{
    class ClassifyEventListener
    {
        /// <summary>
        /// volatile makes sure the double-checked lock in Instance sees a fully built object from
        /// other threads.
        /// </summary>
        private static volatile ClassifyEventListener instance = null;

        private static object syncInstance = new object();

        /// <summary>
        /// Enqueue, dequeue and swap in this class all take syncEvtQueue. EmptyTheQueue replaces
        /// the reference, so any reference kept elsewhere points to an old queue.
        /// </summary>
        public static Queue<Hashtable> classificationQueue = new Queue<Hashtable>();

        public bool Initialize()
        {
            bool success = true;
            try
            {
                // Touching ClassifyEventProcessor runs its static constructor, which creates or
                // reloads the dump directory, and its Initialize then starts the executor threads.
                // Any exception from this chain is reported as a false return.
                ClassifyEventProcessor.Initialize();
                Agent.Log.Logger.Event.InfoFormat("ClassifyEventListener intialized");
            }
            catch (Exception ex)
            {
                Agent.Log.Logger.Event.ErrorFormat("ClassifyEventListener intialization exception: {0}", ex);
                success = false;
            }

            return success;
        }

        public static ClassifyEventListener Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {                      
                        if (instance == null)
                        {
                            instance = new ClassifyEventListener();
                        }
                    }
                }

                return instance;
            }
        }

        public void FillQueue(List<Hashtable> messageMap)
        {
            foreach (var item in messageMap)
            {
                // With the limit of 100, a batch of 250 items against an empty queue spills twice.
                // At the 101st and 201st items the 100 waiting requests are dumped, which leaves
                // 50 in memory.
                if (classificationQueue.Count < 100)
                {                    
                    try
                    {
                        this.ClassificationEnqueue(item);
                    }
                    catch (Exception ex)
                    {
                        Logger.Event.ErrorFormat("ClassificationEnqueue exception: {0}", ex);
                    }
                }
                else
                {
                    // EmptyTheQueue returns the queued requests as one JSON string and resets the
                    // queue. The current item is enqueued afterwards, so it starts the next
                    // in-memory batch instead of going into the dump.
                    ClassifyEventProcessor.DumpEvent(EmptyTheQueue());
                    this.ClassificationEnqueue(item);
                }
            }
        }

        private static readonly object syncEvtQueue = new object();

        public void ClassificationEnqueue(Hashtable classificationData)
        {
            lock (syncEvtQueue)
            {
                try
                {
                    ClassifyEventListener.classificationQueue.Enqueue(classificationData);
                }
                catch (Exception exc)
                {
                    Agent.Log.Logger.Event.ErrorFormat("EXCEPTION in ClassificationEnqueue :: {0}", exc);
                }
            }
        }

        public Hashtable ClassificationDequeue()
        {
            // Returns null when the queue is empty, so callers can poll without handling an
            // exception.
            Hashtable obj = null;

            lock (syncEvtQueue)
            {
                try
                {
                    if (ClassifyEventListener.classificationQueue.Count != 0)
                    {
                        obj = ClassifyEventListener.classificationQueue.Dequeue();
                    }
                }
                catch (Exception ex)
                {
                    Agent.Log.Logger.Event.ErrorFormat("Exception in ClassificationDequeue {0}", ex);
                }
            }

            return obj;
        }

        public string EmptyTheQueue()
        {
            string result = null;
            lock (syncEvtQueue)
            {
                try
                {
                    // An empty queue returns null. GetEvents passes that through, and the executor
                    // threads treat it as having nothing to do.
                    if (ClassifyEventListener.classificationQueue.Count != 0)
                    {
                        result = JsonAPI.ObjectToJsonString(ClassifyEventListener.classificationQueue);
                        // Replacing the queue under the lock hands the serialized batch off in one
                        // step. The executor threads later parse the string as a JSON array.
                        ClassifyEventListener.classificationQueue = new Queue<Hashtable>();
                    }
                }
                catch (Exception ex)
                {
                    Agent.Log.Logger.Event.ErrorFormat("Exception in EmptyTheQueue {0}", ex);
                }
            }

            return result;
        }
    }
}
