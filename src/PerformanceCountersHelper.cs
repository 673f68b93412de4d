using System;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValreNex.Utilities.PerformanceCountersHelper
{
    /// <summary>
	/// This class wraps a category and makes it easier to increment and decrement counters
    /// </summary>
    public class CounterInstanceEnvoy
    {
        private String m_category;
        private String m_counterName;
		
		/// <summary>
		/// Constructor of CounterInstanceEnvoy
		/// </summary>
		/// <param name="category">the name of the category</param>
		/// <param name="counterName">the name of the counter</param>
        public CounterInstanceEnvoy(string category, string counterName)
        {
            m_category = category;
            m_counterName = counterName;
        }

        /// <summary>
        /// Keyed by instance name; the default overloads use the empty string as their key, so they
        /// share one cached counter. Entries are only ever added, never removed, so each distinct
        /// instance name keeps its PerformanceCounter for the life of this object.
        /// </summary>
        private Hashtable m_instances = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// A method useful for testing. Set all the counter values to zero
        /// </summary>
        public void ResetAll()
        {
            // The synchronized wrapper only makes single calls thread-safe; enumeration needs the
            // SyncRoot lock or a concurrent Add would invalidate the enumerator.
            lock (m_instances.SyncRoot)
            {
                foreach (DictionaryEntry entry in m_instances)
                {
                    PerformanceCounter counter = (PerformanceCounter)entry.Value;
                    // Unlike the other members, this is not wrapped in a try/catch, so a failure
                    // while resetting propagates to the caller.
                    counter.RawValue = 0;
                }
            }
        }

        /// <summary>
        /// Gets an instance of PerformanceCounter which corresponding to the given instance name (if any) of the current counter
				/// </summary>
        /// <param name="instanceName">the instance of performance counter (if any) to get</param>
        /// <returns>an instance of PerformanceCounter which corresponding to the given instance name (if any) of the current counter</returns>
        private PerformanceCounter getInstanceCounter(string instanceName)
        {
            PerformanceCounter instance = null;

            // The Contains check and the Add below are taken under one lock on the SyncRoot, so
            // two threads asking for a new name at once open and zero only one counter between them.
            lock (m_instances.SyncRoot)
            {
                if (!m_instances.Contains(instanceName))
                {
                    // Opened writable (readOnly false), so this fails if the category or counter is
                    // not registered; every caller catches that and reports 0 instead.
                    instance = new PerformanceCounter(m_category, m_counterName, instanceName, false);
                    // A fresh counter object resets the shared value to zero, so any value already
                    // written under this category, counter and instance name is lost the first time
                    // this object touches it.
                    instance.RawValue = 0; // Ensure the counters are at starting value
                    m_instances.Add(instanceName, instance);
                }
                else
                    instance = (PerformanceCounter)m_instances[instanceName];
            }

            return instance;
        }

        /// <summary>
        /// This method decrements the counter by one
        /// </summary>
        public long Decrement()
        {
            return Decrement("");
        }

        /// <summary>
        /// This method decrements the counter by one
        /// </summary>
        public long Decrement(string instanceName)
        {
            try
            {
                PerformanceCounter instance = getInstanceCounter(instanceName);
                return instance.Decrement();
            }
            catch (Exception)
            {
                // A returned 0 cannot be told apart from a counter whose real value is 0.
                return 0;

                // Improper instance names or sharing security access violations can cause exceptions here.
                // In other implementations, we had issues w/IIS names when they contained an apostrophe somewhere
                // in the name, this issue caused the entire application to terminate - whoa! So we catch exceptions
                // here. If instance name is incorrect, we just use 0, throws off measurements, but that's better than
                // complete application failure...
            }
        }

        /// <summary>
        /// This method increments the counter by one
        /// </summary>
        public long Increment()
        {
            return Increment("");
        }

        /// <summary>
        /// This method increments the counter by one
        /// </summary>
        public long Increment(string instanceName)
        {
            try
            {
                PerformanceCounter instance = getInstanceCounter(instanceName);
                return instance.Increment();
            }
            catch (Exception)
            {
                return 0;

                // Improper instance names or sharing security access violations can cause exceptions here.
                // In other implementations, we had issues w/IIS names when they contained an apostrophe somewhere
                // in the name, this issue caused the entire application to terminate - whoa! So we catch exceptions
                // here. If instance name is incorrect, we just use 0, throws off measurements, but that's better than
                // complete application failure...
            }
        }

        /// <summary>
        /// This method increments the counter by the specified amount
        /// </summary>
        public long IncrementBy(long value)
        {
            return IncrementBy("", value);
        }

        /// <summary>
        /// This method increments the counter by the specified amount
        /// </summary>
        public long IncrementBy(string instanceName, long value)
        {
            try
            {
                PerformanceCounter instance = getInstanceCounter(instanceName);
                return instance.IncrementBy(value);
            }
            catch (Exception)
            {
                return 0;

                // Improper instance names or sharing security access violations can cause exceptions here.
                // In other implementations, we had issues w/IIS names when they contained an apostrophe somewhere
                // in the name, this issue caused the entire application to terminate - whoa! So we catch exceptions
                // here. If instance name is incorrect, we just use 0, throws off measurements, but that's better than
                // complete application failure...
            }
        }

        /// <summary>
        /// This method returns the raw value of the counter.
        /// </summary>
        public long RawValue()
        {
            return RawValue("");
        }

        /// <summary>
        /// This method returns the raw value of the counter.
        /// </summary>
        public long RawValue(string instanceName)
        {
            try
            {
                PerformanceCounter instance = getInstanceCounter(instanceName);
                return instance.RawValue;
            }
            catch (Exception)
            {
                return 0;

                // Improper instance names or sharing security access violations can cause exceptions here.
                // In other implementations, we had issues w/IIS names when they contained an apostrophe somewhere
                // in the name, this issue caused the entire application to terminate - whoa! So we catch exceptions
                // here. If instance name is incorrect, we just use 0, throws off measurements, but that's better than
                // complete application failure...
            }
        }

        /// <summary>
        /// This method sets the raw value of the counter.
        /// </summary>
        /// <param name="value">raw value of the counter</param>
        public void RawValue(long value)
        {
            RawValue("", value);
        }

        /// <summary>
        /// This method sets the raw value of the counter.
        /// </summary>
        /// <param name="instanceName">instance name of the counter category</param>
        /// <param name="value">raw value of the counter</param>
        public void RawValue(string instanceName, long value)
        {
            try
            {
                PerformanceCounter instance = getInstanceCounter(instanceName);
                // Failures are silently dropped here; there is no return value to signal them.
                instance.RawValue = value;
            }
            catch (Exception)
            {
                // Improper instance names or sharing security access violations can cause exceptions here.
                // In other implementations, we had issues w/IIS names when they contained an apostrophe somewhere
                // in the name, this issue caused the entire application to terminate - whoa! So we catch exceptions
                // here. If instance name is incorrect, we just use 0, throws off measurements, but that's better than
                // complete application failure...
            }
        }

        /// <summary>
        /// This method is called by the OS when the AppDomain is about
        /// to be terminated.  This results in the PerformanceCounters
        /// being terminated before the counters are disposed.
        /// This methods allows all the shared resources
        /// to be closed properly before the AppDomain terminates.
        /// This method must be called to ensure proper cleanup of performance counters.
        /// Failure to do so can result in components being unloaded without
        /// the performance counters being able to clean themselves up.
        /// </summary>
        public static void CloseSharedResources()
        {
            // Closes the shared memory used by all counters in the process, not just those of this
            // object.
            PerformanceCounter.CloseSharedResources();
        }
    }

    /// <summary>
    /// This class is a sigleton, which contains a hashtable of categories, which contains a hashtable of counters.
    /// The class also contains shortcut functions for incrementing and decrementing counters via names
    /// </summary>
    public class CountersEnvoy
    {
        /// <summary>
        /// private constructor because class is singleton
        /// </summary>
        private CountersEnvoy()
        {
        }

        // Only one big lock as we don't init counters often...
        private static object s_SingletonGuard = new object();
        private static CountersEnvoy s_Me;

        /// <summary>
        /// Singleton static accessor method
        /// </summary>
        public static CountersEnvoy Instance
        {
            get
            {
                // Locking on every read keeps creation to exactly one instance at the cost of
                // taking the lock each time.
                lock (s_SingletonGuard)
                {
                    if (s_Me == null)
                    {
                        s_Me = new CountersEnvoy();
                    }
                }
                return s_Me;
            }
        }

        // hashtable for storing a categoryName->hashtable of counterName->shortcuts
        private Hashtable m_Categories = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// This method initializes a category for the user
        /// </summary>
        public void InitializeCategory(string categoryName, string categoryDescription, bool multiInstance, InstrumentationItem[] counters)
        {
            // Null and empty names both raise ArgumentNullException, so the exception type does
            // not distinguish them.
            if (categoryName == null || categoryName.Length < 1)
                throw new ArgumentNullException("categoryName");
            if (categoryDescription == null || categoryDescription.Length < 1)
                throw new ArgumentNullException("categoryDescription");
            if (counters == null || counters.Length < 1)
                throw new ArgumentNullException("counters");

            bool exists;
            // Only counter names are compared; a counter whose description or type changed, or a
            // category whose single/multi-instance setting changed, still counts as up to date and
            // is not re-registered.
            bool uptodate = UptoDate(categoryName, counters, out exists);

            if (!uptodate)
                RegisterCategory(categoryName, categoryDescription, multiInstance, counters, exists);
        }

        /// <summary>
        /// This method initializes a counters for the user
        /// </summary>
        public void InitializeCounters(string categoryName, InstrumentationItem[] counters)
        {
            if (categoryName == null || categoryName.Length < 1)
                throw new ArgumentNullException("categoryName");
            if (counters == null || counters.Length < 1)
                throw new ArgumentNullException("counters");

            // The remove-then-add pair must happen under one lock so a concurrent CounterRef never
            // sees the category missing between the two steps.
            lock (m_Categories.SyncRoot)
            {
                if (m_Categories.ContainsKey(categoryName))
                {
                    // Replacing the dictionary drops the old CounterInstanceEnvoy objects and
                    // their cached counters; references already handed out by CounterRef keep
                    // working on their own.
                    m_Categories.Remove(categoryName); // Clear any old category values
                }

                // This inner table is not synchronized, but after this point it is only read.
                Hashtable counterDictionary = new Hashtable(counters.Length);

                for (int i = 0; i < counters.Length; i++)
                {
                    // Hashtable.Add throws on a repeated counter name, so each item's Name must be
                    // unique within one call.
                    counterDictionary.Add(counters[i].Name, new CounterInstanceEnvoy(categoryName, counters[i].Name));
                }

                m_Categories.Add(categoryName, counterDictionary);
            }
        }

        /// <summary>
        /// This method checks if the category already exists and if all the counters are true to the provided counters parameter
        /// </summary>
        private static bool UptoDate(string categoryName, InstrumentationItem[] counters, out bool exists)
        {
            bool uptodate = false;

            // Exists and CounterExists read the machine's registered categories; they see
            // categories created by any process, not only this one.
            exists = PerformanceCounterCategory.Exists(categoryName);

            if (exists)
            {
                uptodate = true;

                // check each counter to see if it exists
                for (int i = 0; i < counters.Length; i++)
                {
                    // Stops at the first missing counter; one missing name is enough to force the
                    // whole category to be rebuilt.
                    if (!PerformanceCounterCategory.CounterExists(counters[i].Name, categoryName))
                    {
                        uptodate = false;
                        break;
                    }
                }
            }

            return uptodate;
        }

        /// <summary>
        /// This method registers a category. Any categories with the same names will be removed and a new one is created.
        /// Please note the requirements:
        /// 1. Only administrators have the necessary permissions to create a category. 
        /// 2. Register the category at install time because the process requires administrative rights. 
        /// 3. The PerformanceCounterPermission class supports code access security (CAS) for 
        /// performance counters with two security permissions. The PerformanceCounterPermissionAccess.Browse 
        /// permission allows reading and sampling of performance counters in the specified category. The 
        /// PerformanceCounterPermissionAccess.Instrument permission allows writing to performance counters of the 
        /// specified category.
        /// </summary>
        private static void RegisterCategory(string categoryName, string categoryDescription, bool multiInstance, InstrumentationItem[] counters, bool exists)
        {
            // If the category exists, remove it based on parameters given to this class (user
            // might have defined new custom counters in the app.config file)...
            if (exists)
            {
                // Deleting and recreating is done because counters cannot be added to an existing
                // category.
                PerformanceCounterCategory.Delete(categoryName);
            }

            CounterCreationDataCollection counterDataCollection = new CounterCreationDataCollection();

            for (int i = 0; i < counters.Length; i++)
            {
                // Compiled out in release builds; a null item would then throw a
                // NullReferenceException on the next line.
                Debug.Assert(counters[i] != null && counters.Length > 0);
                CounterCreationData counterData = new CounterCreationData(counters[i].Name, counters[i].Description, counters[i].Type);
                counterDataCollection.Add(counterData);
            }

            // Every item in counters becomes a counter; a category must be created with all its
            // counters at once.
            PerformanceCounterCategory.Create(categoryName, categoryDescription, (multiInstance ? PerformanceCounterCategoryType.MultiInstance : PerformanceCounterCategoryType.SingleInstance), counterDataCollection);

            // These counters are not shared with any PerformanceCounter instances so we
            // can close the shared file mapping.
            PerformanceCounter.CloseSharedResources();
        }

        /// <summary>
        /// This method removes a category
        /// </summary>
        public void RemoveCategory(string category)
        {
            // Exists and Delete are two separate calls, so another process could delete the
            // category in between and Delete would then throw.
            if (PerformanceCounterCategory.Exists(category))
            {
                PerformanceCounterCategory.Delete(category);
            }
        }

        /// <summary>
        /// This method returns a reference to a counter envoy class
        /// </summary>
        /// <returns></returns>
        public CounterInstanceEnvoy CounterRef(string category, string counterName)
        {
            // If the category was never passed to InitializeCounters, the lookup yields null and
            // the next line throws NullReferenceException.
            Hashtable counterDictionary = (Hashtable)m_Categories[category];
            // An unknown counter name returns null rather than throwing.
            return (CounterInstanceEnvoy)counterDictionary[counterName];
        }

        /// <summary>
        /// A method useful for testing. Set all the entries to zero
        /// </summary>
        public void ResetAll()
        {
            // Holds the outer lock for the whole walk so categories cannot be swapped by
            // InitializeCounters mid-iteration.
            lock (m_Categories.SyncRoot)
            {
                // For each of the categories ..
                foreach (DictionaryEntry entry in m_Categories)
                {
                    Hashtable table = (Hashtable)entry.Value;

                    // For each of the counters
                    if (table != null)
                    {
                        // Inner tables are created unsynchronized, so their SyncRoot is the table
                        // itself; locking it still serializes with any other code that locks the
                        // same root.
                        lock (table.SyncRoot)
                        {
                            foreach (DictionaryEntry counterEntry in table)
                            {
                                CounterInstanceEnvoy shortcut = (CounterInstanceEnvoy)counterEntry.Value;
                                shortcut.ResetAll();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// This class allows specifying instrumentation items for performance counters
    /// </summary>
    public class InstrumentationItem
    {
        /// <summary>
        /// This constructor required a name that providers must implement both getter and setter
        /// </summary>
        public InstrumentationItem(string name, string description, PerformanceCounterType type)
        {
            // Values are stored as given with no validation; empty or null names only fail later,
            // when counters are registered.
            m_Name = name;
            m_Description = description;
            m_Type = type;
        }

        private readonly string m_Name;
        private readonly string m_Description;
        private readonly PerformanceCounterType m_Type;

        /// <summary>
        /// A property to get the instrumentation name
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// A property to get the instrumentation description
        /// </summary>
        public string Description
        {
            get { return m_Description; }
        }

        /// <summary>
        /// A property to get the instrumentation type
        /// </summary>
        public PerformanceCounterType Type
        {
            get { return m_Type; }
        }
    }
}
