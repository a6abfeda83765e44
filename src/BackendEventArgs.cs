/*
 * Wraps an event sent from the backend as a dynamic object, holding its event name plus a data
 * object read through typed getters. Each getter looks the name up in DataLookup, which casts the
 * data to a string-keyed dictionary once and caches it. When the key is missing or the value does
 * not convert, the getter returns a default instead of throwing.
 */
using System.Collections.Generic;
using System.Reflection;

using log4net;

namespace AemCompanionCommon
{
    public class BackendEventArgs
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string kLongDownload = "longdownload";
        public const string kCacheCleared = "cachecleared";
        public const string kUploadInProgress = "uploadAlreadyInProgress";
        public const string kNetworkLoss = "networkloss";
        private dynamic mData;

        private System.Collections.Generic.IDictionary<string, object> mDataLookup;

        /// <summary>
        /// Reading event and data here is not wrapped in a try, unlike the getters, so any binder
        /// failure surfaces to the caller.
        /// </summary>
        public BackendEventArgs(dynamic data)
        {
            this.EventName = data.@event;
            this.mData = data.data;
            this.mDataLookup = null;
        }

        public string EventName { get; private set; }

        public string GetString(string propertyName)
        {
            string value = null;
            try
            {
                // A missing key, or a value that is not a string, lands in the catch and yields
                // null.
                value = (string) DataLookup[propertyName]; 
            }
            catch(System.Exception e)
            {
                log.Debug("Exception while attempting to retrieve string value from backend args", e);
            }
            return value;
        }

        public int GetInt(string propertyName)
        {
            int value = 0;
            try
            {
                // A null value converts to 0. A missing key or an unconvertible value is logged at
                // Warn, unlike the other getters, and returns 0.
                value = System.Convert.ToInt32(DataLookup[propertyName]);
            }
            catch (System.Exception e)
            {
                log.Warn("Exception while attempting to retrieve int value from backend args", e);
            }
            return value;
        }

        public string[] GetStringArray(string propertyName)
        {
            string[] value = new string[0];
            try
            {
                // The value must be an object array and each element is turned into text with
                // ToString. A null element throws, so the whole result falls back to an empty
                // array.
                object[] arr = (object[])DataLookup[propertyName];
                value = new string[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    value[i] = arr[i].ToString();
                }
            }
            catch (System.Exception e)
            {
                log.Debug("Exception while attempting to retrieve string array value from backend args", e);
                value = new string[0];
            }
            return value;
        }

        public bool GetBool(string propertyName)
        {
            bool value = false;
            try
            {
                value = System.Convert.ToBoolean(DataLookup[propertyName]);
            }
            catch (System.Exception e)
            {
                log.Debug("Exception while attempting to retrieve bool value from backend args", e);
            }
            return value;
        }

        private System.Collections.Generic.IDictionary<string, object> DataLookup
        {
            get {
                // The cast runs once; a failed cast caches an empty dictionary, so every later
                // lookup misses instead of retrying.
                if (mDataLookup == null)
                {
                    try
                    {
                        mDataLookup = (System.Collections.Generic.IDictionary<string, object>)this.mData;
                    }
                    catch(System.Exception e)
                    {
                        log.Debug("Unable to retrieve lookup from backend event data", e);
                        mDataLookup = new Dictionary<string, object>();
                    }

                }
                return mDataLookup;
            }
        }
    }
}
