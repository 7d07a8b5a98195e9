/*
 * Runs a fixed pool of worker threads that keep pulling batches of queued classification events.
 * Each thread stamps every event with origin and time properties and passes it to a classifier
 * assembly through ClassifyEventProcessor.ExecuteOnDll, which adds custom properties to the named
 * file. The static constructor starts the threads, so they begin the first time the class is
 * touched, and Initialize serves to trigger that. Batches come from
 * ClassifyEventProcessor.GetEvents, which serves spilled dump files before the in-memory queue.
 */
using Agent.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using Utility;
using Agent.ProcessMonitor;
using Utility.Helpers;

namespace Agent.DataClassifier
{
    class ClassifyEventExecutor
    {
        static ClassifyEventExecutor()
        {
            try
            {
                // Starts maxParallelTasks (5) threads. They are foreground threads by default, so
                // they keep the process alive while running the endless loop in ClassifyFile.
                for (int i = 0; i < ClassifyEventProcessor.maxParallelTasks; i++)
                {
                    Thread thread = new Thread(new ThreadStart(ClassifyFile));                    
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Agent.Log.Logger.Event.ErrorFormat("ClassifyEventExecutor Exception: {0}", ex);
            }
        }

        public static void Initialize()
        {
            // Calling any static member runs the static constructor first, so this call starts the
            // worker threads. The log line itself carries no data.
            Agent.Log.Logger.Event.ErrorFormat("ClassifyEventExecutor Started...");
        }

        private static void ClassifyFile()
        {
            while (true)
            {
                try
                {
                    // GetEvents returns a JSON array of event objects. Each object must have a
                    // FileName property, which chooses the classifier assembly and names the
                    // target file.
                    string str = ClassifyEventProcessor.GetEvents();                  
             
                    if (str != null)
                    {
                        JArray Ja = JArray.Parse(str);

                        foreach (JObject obj in Ja)                       
                        {
                            obj.Add(new JProperty("FromId", "2"));
                            obj.Add(new JProperty("ClassificationTime", TimeUtil.CurrentTimeSeconds()));
                            // OriginatingTime copies the ClassificationTime value added just
                            // above, so both hold the same seconds timestamp.
                            obj.Add(new JProperty("OriginatingTime", obj.GetValue("ClassificationTime")));

                            JObject result = ClassifyEventProcessor.ExecuteOnDll(obj.GetValue("FileName").ToString(), "AddCustomProps", obj);
                            Agent.Log.Logger.Event.ErrorFormat("Result for adding the Custom Property for the file: {0} {1}", obj.GetValue("FileName").ToString(), result);
                        }
                    }
                    else
                    {
                        // Null means neither a dump file nor the in-memory queue had events, so
                        // the thread polls again after three seconds.
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the thread in its loop after a failing batch, and it
                    // moves on to the next one.
                    Agent.Log.Logger.Event.ErrorFormat("Exception classify file: {0}", ex);
                }
            }
        }
    }
}
