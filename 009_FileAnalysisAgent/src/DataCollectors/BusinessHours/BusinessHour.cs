/*
 * Decides whether a moment falls inside the configured business hours, using a set of days and an
 * hour range, and keeps one shared copy of those settings. BusinessHoursManager loads the settings
 * lazily from the business-hour conf file on the first access to BHS. UpdateConf replaces them
 * first in memory and then on disk. ScheduleInfo consults BHS.isBusinessHour for schedules that
 * pause during business hours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using Utility;
using Constants;

namespace FileAnalysisAgent.DataCollectors.BusinessHours
{
    public class BusinessHourSettings
    {
        /// <summary>
        /// Days use the server's numbering, with 1 for Sunday.
        /// </summary>
        public HashSet<BusinessHoursConstants.BusinessDays> businessDays = new HashSet<BusinessHoursConstants.BusinessDays>();
        /// <summary>
        /// Hours of the day. The range runs from FromTime inclusive to ToTime exclusive, and a
        /// missing value stays 0.
        /// </summary>
        public int ToTime;
        public int FromTime;
        public bool isEnabled;
        /// <summary>
        /// Expects "selected" as a boolean string. When it is true, it also expects "ToTime" and
        /// "FromTime" as JSON strings with the hour under OBJECT_NAME, and "Days" as a comma list
        /// such as "2,3,4,5,6" for Monday to Friday. Exceptions are logged and swallowed, so fields
        /// parsed before a failure keep their values and the rest stay at their defaults.
        /// </summary>
        public BusinessHourSettings(Hashtable map)
        {
            try
            {
                this.isEnabled = bool.Parse(map["selected"].ToString());

                if (this.isEnabled)
                {
                    var from = JsonAPI.JsonToHashtable(map["ToTime"].ToString());
                    if (from.Contains("OBJECT_NAME"))
                    {
                        this.ToTime = int.Parse(from["OBJECT_NAME"].ToString());
                    }

                    var to = JsonAPI.JsonToHashtable(map["FromTime"].ToString());
                    if (to.Contains("OBJECT_NAME"))
                    {
                        this.FromTime = int.Parse(to["OBJECT_NAME"].ToString());
                    }

                    var days = map["Days"].ToString().Split(',').ToList();
                    foreach (var day in days)
                    {
                        // A number outside 1 to 7 is cast without error and never matches a day. A
                        // non-numeric entry throws and stops the loop.
                        BusinessHoursConstants.BusinessDays b = (BusinessHoursConstants.BusinessDays)int.Parse(day.ToString());
                        businessDays.Add(b);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.FileAnalysisAgent.ErrorFormat("Error while configuring business hours" + ex.ToString());
            }
        }

        public Boolean isBusinessHour(DateTime dt)
        {

            if (!isEnabled)
            {
                return false;
            }
            Boolean ret = false;
            DayOfWeek currentDayOfWeek = dt.DayOfWeek;
            // Sunday is 0 in DayOfWeek, so adding one gives the server's 1; Wednesday's 3 becomes
            // 4.
            if (businessDays.Contains((BusinessHoursConstants.BusinessDays)((int)currentDayOfWeek + 1)))
            {
                Logger.FileAnalysisAgent.InfoFormat("day of week check passed");
                var currentDateTime = dt.Hour;
                // With FromTime 9 and ToTime 17, 16:59 passes (hour 16) and 17:00 fails. A range
                // whose FromTime is not below ToTime, such as 22 to 6, never passes.
                if (currentDateTime >= this.FromTime && currentDateTime < this.ToTime)
                {
                    Logger.FileAnalysisAgent.InfoFormat("hour check passed");
                    ret = true;
                }
                else
                {
                    Logger.FileAnalysisAgent.InfoFormat("hour check failed" + currentDateTime + "  F" + this.FromTime + "   TT" + this.ToTime);
                }
            }
            else
            {
                Logger.FileAnalysisAgent.InfoFormat("day of week check failed");
                foreach (var d  in businessDays)
                {
                    Logger.FileAnalysisAgent.InfoFormat(d.ToString());
                }
               
            }
            return ret;

        }
    }

    public class BusinessHoursManager
    {
        private BusinessHourSettings bhs;
        private static object fileRWLock = new object();

        private static volatile BusinessHoursManager outInstance;
        private static object syncRoot = new object();
        private static object syncSub = new object();

        /// <summary>
        /// Uses a double-checked lock; the volatile field keeps another thread from seeing a
        /// half-built instance.
        /// </summary>
        public static BusinessHoursManager Instance
        {
            get
            {
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new BusinessHoursManager();
                        }
                    }
                }
                return outInstance;
            }
        }

        /// <summary>
        /// Loads from file on first access only; later changes arrive through UpdateConf. If the
        /// file is missing, the exception reaches the caller and bhs stays null, so the next access
        /// tries again.
        /// </summary>
        public BusinessHourSettings BHS
        {
            get
            {
                if (bhs == null)
                {
                    lock (syncSub)
                    {
                        if (bhs == null)
                        {
                            this.InitializeBHSFromFile();
                        }
                    }
                }
                return bhs;
            }
        }

        private void InitializeBHSFromFile()
        {
            if (File.Exists(SAConstants.BUSINESS_HOUR_LOC))
            {
                var map = JsonAPI.JsonToHashtable(FileAPI.GetFileAsString(SAConstants.BUSINESS_HOUR_LOC));
                this.bhs = new BusinessHourSettings(map);
            }
            else
            {
                throw new Exception("Business hour settings file not found");
            }
          
        }

        public void UpdateConf(string confAsJsonStr)
        {
            try
            {
                // Blank input, or a reply that starts with an error object, is logged and leaves
                // the current settings untouched.
                if (confAsJsonStr == null || confAsJsonStr.Trim().Length == 0 || confAsJsonStr.Trim().StartsWith("{\"error"))
                {
                    Logger.FileAnalysisAgent.ErrorFormat(
                        "EXCEPTION :: BusinessHoursManager.UpdateConf,  Json empty/error : {0}",
                        confAsJsonStr);
                    return;
                }
                var updateMap = JsonAPI.JsonToHashtable(confAsJsonStr);
                if (updateMap.ContainsKey(SAConstants.BUSINESS_HOURS_SETTINGS))
                {
                    // The settings arrive as a nested JSON string. Memory is updated before the
                    // file, so if the write fails the new settings stay active until the next load
                    // from disk.
                    var bhSettings = JsonAPI.JsonToHashtable(updateMap[SAConstants.BUSINESS_HOURS_SETTINGS].ToString());
                    this.bhs = new BusinessHourSettings(bhSettings);
                    FileAPI.CreateOrOverwriteFile(SAConstants.BUSINESS_HOUR_LOC, updateMap[SAConstants.BUSINESS_HOURS_SETTINGS].ToString());
                }
            }
            catch (Exception e)
            {
                Logger.FileAnalysisAgent.ErrorFormat("updateConf failed {0}", e);
            }
        }



    }
}
