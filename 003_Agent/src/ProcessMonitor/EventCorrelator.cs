/*
 * Holds back file-system audit events of selected action types for about a second, grouped by old
 * file name and user SID, so that events of one operation can drop, replace or invalidate each
 * other before release. CorrelateEvent is the entry point. It returns true for events that need no
 * correlation and false for events it stores or drops. It lets through events that already carry
 * the "Processed" mark. A thread started by the static constructor wakes every second and, under
 * synclock, removes events older than one second from the shared map. It then marks those events
 * Processed and queues them on an EventListener taken from FsMonitor. CheckCondition holds the
 * per-action rules that decide whether a new event is kept and which stored ones are removed or
 * marked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Agent.Log;
using Utility.ProcessMonitor;
using Agent.Native;

namespace Agent.ProcessMonitor
{
    class EventCorrelator
    {
        /// <summary>
        /// Guards correlatedEvent and the lists inside it, which are shared by CorrelateEvent
        /// callers and the ProcessEvents thread.
        /// </summary>
        static object synclock = new object();
        /// <summary>
        /// Looked up on the first release; the last non-null entry in FsMonitor.EventListeners is
        /// kept and reused.
        /// </summary>
        static EventListener evtListener = null;

        /// <summary>
        /// Only these actions are held for correlation; CorrelateEvent returns true at once for any
        /// other action.
        /// </summary>
        static List<long> actionList = new List<long>(){(long)Constants.AuditingActions.FILE_EXTENSION_MODIFY,
                                                        (long)Constants.AuditingActions.MS_WORD_RENAME,
                                                        (long)Constants.AuditingActions.NSIS_INSTALL_FILE_CREATE,
                                                        (long)Constants.AuditingActions.FILE_CREATE,
                                                        (long)Constants.AuditingActions.FILE_OVERWRITE,
                                                        (long)Constants.AuditingActions.FILE_RENAME,
                                                        (long)Constants.AuditingActions.MS_WORD_BACKUP_CREATE,
                                                        (long)Constants.AuditingActions.MS_WORD_BACKUP_DELETE,
                                                        (long)Constants.AuditingActions.NSIS_INSTALL_MOVE_OUT,
                                                        (long)Constants.AuditingActions.LARGE_FILE_TRUNCATE};

        /// <summary>
        /// Old file name, then user SID, then the kept events for that pair in arrival order.
        /// </summary>
        static Dictionary<string, Dictionary<string, List<Event>>> correlatedEvent = new Dictionary<string, Dictionary<string, List<Event>>>();


        /// <summary>
        /// Runs once before the class is first used, so the release loop is already running when
        /// the first event is stored.
        /// </summary>
        static EventCorrelator()
        {
            Thread correlator = new Thread(ProcessEvents);
            correlator.Start();
        }

        /// <summary>
        /// True means the caller may handle the event now; false means it was stored for later
        /// release or dropped.
        /// </summary>
        public static bool CorrelateEvent(Utility.ProcessMonitor.Event evt)
        {
            if (!actionList.Contains(evt.ActionId()))
            {
                return true;
            }

            // Events released by ProcessEvents carry this key, so they pass through without being
            // stored again.
            if (evt.eventMap.ContainsKey("Processed"))
            {
                return true;
            }

            // Checked after Processed, so an event marked Invalid is rejected only if it has not
            // yet been released.
            if (evt.eventMap.ContainsKey("Invalid"))
            {
                return false;
            }
            List<Event> userNameEvtList = new List<Event>();
            lock (synclock)
            {
            // Known file: the event joins this user's list if CheckCondition keeps it, and a new
            // user gets a list only when the event is kept.
            if (correlatedEvent.ContainsKey(evt.OldFileName()))
            {
                Dictionary<string, List<Event>> userEventMap = correlatedEvent[evt.OldFileName()];
                lock (synclock)
                {
                    if (userEventMap.ContainsKey(evt.UserSID()))
                    {
                        userNameEvtList = userEventMap[evt.UserSID()];
                        // CheckCondition may remove stored entries from this list before the new
                        // event is appended.
                        if (CheckCondition(userNameEvtList, evt))
                        {
                            userNameEvtList.Add(evt);
                        }
                    }
                    else
                    {
                        List<Event> tempList = new List<Event>();
                        // With an empty list, the only rule that rejects is the contact-file name
                        // check, so nearly every first event for a user is kept.
                        if (CheckCondition(tempList, evt))
                        {
                            tempList.Add(evt);
                            userEventMap[evt.UserSID()] = tempList;
                        }
                    }
                }
            }
            else
            {
                // Unknown file: its map entry is created only if the event is kept, so rejected
                // events leave no empty maps behind.
                Dictionary<string, List<Event>> userEventMap = new Dictionary<string, List<Event>>();
                List<Event> eventList = new List<Event>();

                lock (synclock)
                {
                    if (CheckCondition(new List<Event>(), evt))
                    {
                        eventList.Add(evt);
                        userEventMap.Add(evt.UserSID(), eventList);
                        correlatedEvent.Add(evt.OldFileName(), userEventMap);
                    }
                }
                return false;
            }
            }
            // Every listed action ends in false, so such an event leaves the correlator only
            // through ProcessEvents.
            return false;
        }

        /// <summary>
        /// Returns whether evt should be stored. It may also remove entries from userNameEvtList or
        /// mark stored events Invalid.
        /// </summary>
        static bool CheckCondition(List<Event> userNameEvtList, Event evt)
        {
            bool flag = true;
            switch (evt.ActionId())
            {
                case ((long)Constants.AuditingActions.FILE_CREATE): // FILE_CREATE
                case ((long)Constants.AuditingActions.FILE_OVERWRITE): // FILE_OVERWRITE
                    Event eventToRemove = null;
                    // A create or overwrite of this exact file name is dropped outright.
                    if (evt.OldFileName().Equals("New Contact.contact"))
                    {
                        Logger.Event.InfoFormat("contact file created" + evt.ActionId());
                        flag = false;
                        break;
                    }

                    // Only the last stored create or overwrite is found and removed, and the new
                    // one takes its place. For example, with [CREATE a, OVERWRITE b], a new CREATE
                    // removes b and keeps a.
                    foreach (Event tmp in userNameEvtList)
                    {
                        if ((tmp.ActionId() == (long)Constants.AuditingActions.FILE_CREATE)
                            || tmp.ActionId() == (long)Constants.AuditingActions.FILE_OVERWRITE)
                        {
                            eventToRemove = tmp;
                        }
                    }

                    if (eventToRemove != null)
                    {
                        userNameEvtList.Remove(eventToRemove);
                    }
                    break;
                case ((long)Constants.AuditingActions.MS_WORD_RENAME):
                    // Applies only to .rtf files. The rename is dropped if a FILE_CREATE is
                    // stored, and stored truncates met before that create are marked Invalid,
                    // while those after it are not, because the loop stops there.
                    if (!evt.OldFileName().EndsWith(".rtf"))
                        break;

                    foreach (Event tmp in userNameEvtList)
                    {
                        if (tmp.ActionId() == (long)Constants.AuditingActions.FILE_CREATE)
                        {
                            flag = false;
                            break;
                        }
                        else if (tmp.ActionId() == (long)Constants.AuditingActions.LARGE_FILE_TRUNCATE)
                        {
                            tmp.eventMap["Invalid"] = true;
                        }
                    }
                    break;
                case ((long)Constants.AuditingActions.LARGE_FILE_TRUNCATE): //LARGE_FILE_TRUNCATE
                    // A .rtf truncate is dropped when a MS_WORD_RENAME is already stored for the
                    // same file and user.
                    if (!evt.OldFileName().EndsWith(".rtf"))
                        break;

                    foreach (Event tmp in userNameEvtList)
                    {
                        if (tmp.ActionId() == (long)Constants.AuditingActions.MS_WORD_RENAME)
                        {
                            flag = false;
                            break;
                        }
                    }
                    break;
                case ((long)Constants.AuditingActions.NSIS_INSTALL_FILE_CREATE):
                    // Dropped if any MS_WORD_RENAME is stored; unlike the .rtf rules, this does
                    // not depend on the file extension.
                    foreach (Event tmp in userNameEvtList)
                    {
                        if (tmp.ActionId() == (long)Constants.AuditingActions.MS_WORD_RENAME)
                        {
                            flag = false;
                        }
                    }
                    break;
                case ((long)Constants.AuditingActions.FILE_EXTENSION_MODIFY):
                case ((long)Constants.AuditingActions.MS_WORD_BACKUP_CREATE):
                case ((long)Constants.AuditingActions.MS_WORD_BACKUP_DELETE):
                case ((long)Constants.AuditingActions.FILE_RENAME):
                    // A repeat of the same action for the same file and user inside the window is
                    // dropped, so only the first one is kept.
                    foreach (Event tmp in userNameEvtList)
                    {
                        if (tmp.ActionId() == evt.ActionId())
                        {
                            flag = false;
                        }
                    }
                    break;
                case ((long)Constants.AuditingActions.NSIS_INSTALL_MOVE_OUT): //NSIS_INSTALL_MOVE_OUT
                    // A move-out removes every stored FILE_CREATE, MS_WORD_RENAME and
                    // NSIS_INSTALL_FILE_CREATE for this pair and is itself kept.
                    List<Event> junkEvents = new List<Event>();
                    foreach (Event tmp in userNameEvtList)
                    {
                        if (tmp.ActionId() == (long)Constants.AuditingActions.FILE_CREATE)
                        {
                            junkEvents.Add(tmp);
                        }
                        else if (tmp.ActionId() == (long)Constants.AuditingActions.MS_WORD_RENAME)
                        {
                            junkEvents.Add(tmp);
                        }
                        else if (tmp.ActionId() == (long)Constants.AuditingActions.NSIS_INSTALL_FILE_CREATE)
                        {
                            junkEvents.Add(tmp);
                        }
                    }
                    userNameEvtList.RemoveAll((x) => { return junkEvents.Contains(x); });

                    break;

                default:
                    Logger.Event.InfoFormat("no idea what is going on");
                    break;
            }

            return flag;
        }

        /// <summary>
        /// Endless loop with one release pass per second; each pass is wrapped so an exception only
        /// ends that pass.
        /// </summary>
        static void ProcessEvents()
        {
            while (true)
            {
                try
                {
                List<Event> processedEvents = new List<Event>();
                // Count is read before the lock is taken; a pass with no stored files does
                // nothing.
                if (correlatedEvent.Count > 0)
                {
                    // Cutoff one second ago in FILETIME units. For example, an event stamped 1.5 s
                    // ago is released, while one stamped 0.4 s ago waits for a later pass;
                    // OriginatingTime must hold a boxed long.
                    long threshold = DateTime.Now.AddSeconds(-1).ToFileTime();
                    Logger.Event.InfoFormat("threshold : " + threshold + "  count : " + correlatedEvent.Count);
                    lock (synclock)
                    {
                        List<string> oldFiles = new List<string>();
                        foreach (KeyValuePair<string, Dictionary<string, List<Event>>> fileToUserMap in correlatedEvent)
                        {
                            List<string> userList = new List<string>();
                            foreach (KeyValuePair<string, List<Event>> userToEventMap in fileToUserMap.Value)
                            {
                                // Iterates a copy so that released events can be removed from the
                                // live list inside the loop.
                                foreach (Event evt in userToEventMap.Value.ToArray())
                                {
                                    Logger.Event.InfoFormat("OriginatingTime : " + (long)evt.eventMap["OriginatingTime"]);
                                    if ((long)evt.eventMap["OriginatingTime"] < threshold)
                                    {
                                        processedEvents.Add(evt);
                                        userToEventMap.Value.Remove(evt);
                                    }
                                }
                                if (userToEventMap.Value.Count == 0)
                                {
                                    userList.Add(userToEventMap.Key);
                                }
                            }
                            // Empty user lists, and then empty file entries, are removed only
                            // after their loops, because a Dictionary cannot change while it is
                            // being enumerated.
                            foreach (string userSid in userList)
                            {
                                fileToUserMap.Value.Remove(userSid);
                            }
                            if (fileToUserMap.Value.Count == 0)
                            {
                                oldFiles.Add(fileToUserMap.Key);
                            }
                        }
                        foreach (string oldFile in oldFiles)
                        {
                            correlatedEvent.Remove(oldFile);
                        }
                    }

                    // Released events are forwarded after the lock is released, so listener work
                    // does not block CorrelateEvent callers.
                    foreach (Event e in processedEvents)
                    {
                        // The mark lets CorrelateEvent pass this event straight through.
                        e.eventMap["Processed"] = true;
                        if (evtListener == null)
                        {
                            foreach (KeyValuePair<ulong, EventListener> listener in FsMonitor.EventListeners)
                            {
                                if (listener.Value != null)
                                {
                                    evtListener = listener.Value;
                                }
                            }
                        }
                        Logger.Event.InfoFormat("sending after correlation : " + e.OldFileName() + "  User : " + e.UserSID() + "  action : " + e.ActionId());
                        evtListener.AddEventToQueue(e);
                    }

                }
                }
                catch (Exception ex)
                {
                    Logger.Event.Error("Exception in event correlation", ex);
                }

                // The sleep follows every pass, so an event is held for between about one and two
                // seconds before release.
                Thread.Sleep(1000);
            }
        }
    }
}
