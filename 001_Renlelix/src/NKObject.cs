/*
 * Represents one record of a named channel as a lock-guarded key/value map that can be created
 * locally, parsed from server JSON or loaded from a local NKEntry row, and then saved or deleted
 * both remotely and locally. Reads come from _values. Writes go through Set, which also records
 * each change in _changes. SaveAsync encodes only _changes, posts or puts them, replaces both maps
 * with the server's reply, and then writes them to the local entry, which empties _changes and
 * caches the object. A static registry maps class names to subclass factories, so the Initialize
 * methods and relation parsing return the right subclass, and channel metadata from NKPersistence
 * decides which keys are valid and how each field type is converted.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModernHttpClient;
using System.Net.Http;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;

namespace Renlelix
{
    public class NKObject : IEnumerable<KeyValuePair<string, object>>, IEnumerable, IEquatable<NKObject>, INotifyPropertyChanged, IDisposable
    {
        #region private static variables

        // Static members
        static readonly string SubClassName = "_subclass_";

        /// <summary>
        /// Registry from class name to a factory and the CLR subclass type, filled by
        /// RegisterSubclass. GetFactory, GetType(string) and the base constructor's guard all read
        /// it; a class name missing here falls back to a plain NKObject.
        /// </summary>
        static readonly Dictionary<string, Tuple<Func<NKObject>, Type>> _factories = new Dictionary<string, Tuple<Func<NKObject>, Type>>();
        /// <summary>
        /// Memo of (declaring type, CLR property name) to server field name, filled lazily by
        /// GetFieldForPropertyName so that reflection runs once per property.
        /// </summary>
        static readonly IDictionary<Tuple<Type, string>, string> _properties = new System.Collections.Concurrent.ConcurrentDictionary<Tuple<Type, string>, string>();
        /// <summary>
        /// Per-type reverse map from server field name to CLR property name, built once by
        /// MappedProperties and used to turn field changes into PropertyChanged notifications for
        /// data binding.
        /// </summary>
        static readonly IDictionary<Type, IDictionary<string, string>> _mappedProperties = new System.Collections.Concurrent.ConcurrentDictionary<Type, IDictionary<string, string>>();

        #endregion

        #region private variables

        /// <summary>
        /// Read by the objectId getter; SetObjectId also mirrors it into _values["objectId"].
        /// </summary>
        string _objectId;
        DateTime? _createdAt;
        DateTime? _updatedAt;
        readonly string _className;
        /// <summary>
        /// Local storage row backing this object; looked up lazily or created in
        /// PrepareEntryForSaving when still null.
        /// </summary>
        NKEntry _entry;
        /// <summary>
        /// True once values came from JSON, an entry, a cache copy or a local save; Get,
        /// FetchIfNeededAsync and IsNew branch on it.
        /// </summary>
        bool _hasData;
        /// <summary>
        /// When set and no data is loaded yet, the first Get triggers a synchronous Fetch.
        /// </summary>
        bool _autoResolve;
        /// <summary>
        /// Makes Fetch and FetchAsync query the local data store instead of the cloud store on a
        /// cache miss.
        /// </summary>
        bool _useLocalCache;

        #endregion

        #region push / pull members

        /// <summary>
        /// Current field values keyed by server field name; the indexer, Get, ContainsKey and
        /// enumeration all read this map.
        /// </summary>
        Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Pending values and atomic operations to send or persist. CheckForChanges reports whether
        /// it is non-empty, and PrepareEntryForSaving replaces it with an empty map.
        /// </summary>
        Dictionary<string, object> _changes = new Dictionary<string, object>();
        /// <summary>
        /// Only ever replaced by CopyAttributesFromCache; nothing here reads or encodes it.
        /// </summary>
        Dictionary<string, object> _ACL = new Dictionary<string, object>();

        #endregion

        #region Obtaining NKObject's

        #region Constructor

        /// <summary>
        /// Creates a new NKObject based upon a class name. This is mainly for data-binding in XML and one should
        /// be using the generic subclass.
        /// </summary>
        /// <param name="className">Channel name.</param>
        public NKObject(string className)
        {
            // A null name is rejected, while an empty string passes this check.
            if (className == null)
            {
                throw new System.ArgumentException("You must specify a Renlelix channel / object name when creating a new NKObject.");
            }
            // For subclasses, we need to use their classname, not NKObject's
            // Use the supplied classname if it's not a subclass.
            if (SubClassName.Equals(className))
            {
                // The sentinel passed by the protected constructor is swapped for the NKClassName
                // attribute of the runtime type, so subclasses never pass their own name.
                className = GetClassName(GetType());
            }

            // A bare NKObject may not be built for a class name that has a registered subclass.
            // For example, if "tasks" is registered, new NKObject("tasks") throws, while the
            // subclass or Initialize("tasks") works.
            if (GetType().Equals(typeof(NKObject)) && _factories.ContainsKey(className))
            {
                string message = string.Format("You must create this type of NKObject using the proper subclass for '{0}'.", className);
                throw new ArgumentException(message);
            }

            _className = className;
        }

        protected NKObject() : this(SubClassName)
        {
        }

        /// <summary>
        /// This is a custom constructor for parse. do not change it
        /// </summary>
        internal NKObject(string className, string objectId)
        {
            // For subclasses, we need to use their classname, not NKObject's
            // Use the supplied classname if it's not a subclass.
            if (SubClassName.Equals(className))
            {
                // Same sentinel resolution as the public constructor, but the registered-subclass
                // guard is not applied on this path.
                className = GetClassName(GetType());
            }

            _className = className;

            // SetObjectId puts the id into both _objectId and _values without touching _changes,
            // so the object does not count as modified.
            SetObjectId(objectId);
        }

        /// <summary>
        /// This is a custom constructor for parse. do not change it
        /// </summary>
        internal NKObject(string className, JObject json) : this(className)
        {
            // A missing "id" key makes the indexer return null and this line throw; an id that is
            // present but empty is rejected just below through the objectId getter.
            _objectId = json["id"].ToObject<string>();

            if (string.IsNullOrEmpty(objectId))
            {
                throw new System.ArgumentException("Can not create new instance for class " + className + " without an objectId.");
            }

            // Both maps get separate, identically built dictionaries, so every server field is
            // pending in _changes and the next local save writes all of them into the entry.
            _values = ConvertJsonToValues(json);
            _changes = ConvertJsonToValues(json);
            _hasData = true;
        }

        internal NKObject(string className, NKEntry entry) : this(className)
        {
            // Values come from the stored row, and _changes stays empty because the data is
            // already persisted.
            SetObjectId(entry.objectId);
            _entry = entry;
            _values = ConvertEntryToValues(entry);
            _hasData = true;
        }
        #endregion

        #region Property Changed Event

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Initialize
        /// <summary>
        /// Creates an instance of a NKObject subclass using its no-argument constructor.
        /// </summary>
        /// <param name="className">The class of the object to instantiate.</param>
        /// <returns></returns>
        public static NKObject Initialize(string className)
        {
            // Unregistered names yield a plain NKObject for that class name, so this never returns
            // null.
            Func<NKObject> factory = GetFactory(className);
            return factory();
        }

        /// <summary>
        /// Creates an instance of a NKObject subclass using its no-argument constructor and the specified objectId.
        /// </summary>
        /// <param name="className">The class of the object to instantiate.</param>
        /// <param name="objectId">The objectId to initialize the object with.</param>
        /// <returns></returns>
        public static NKObject InitializeWithObjectId(string className, string objectId)
        {
            Func<NKObject> factory = GetFactory(className);
            NKObject obj = factory();
            // The id is set afterwards without marking a change, so a subclass constructor that
            // already filled _changes would turn a reference into an object with pending edits;
            // such objects are rejected.
            if (obj.HasChanges)
            {
                throw new System.InvalidOperationException(
                          "A NKObject subclass constructor may not make any changes that cause it to have unsaved changes.");
            }
            obj.SetObjectId(objectId);
            return obj;
        }

        internal static NKObject InitializeWithObjectId(string className, string objectId, bool autoResolve)
        {
            NKObject obj = InitializeWithObjectId(className, objectId);
            // Both flags are set to true whatever the third argument is. The object therefore
            // loads itself from the local store on the first Get; ConvertEntryToValues relies on
            // this for related objects.
            obj._autoResolve = true;
            obj._useLocalCache = true;
            return obj;
        }

        /// <summary>
        /// Creates an instance of a NKObject subclass using its no-argument constructor.
        /// </summary>
        /// <typeparam name="T">The type to instantiate.</typeparam>
        /// <returns>A new object.</returns>
        public static T Initialize<T>() where T : NKObject
        {
            // GetClassName throws when T lacks an NKClassName attribute, so this fails before any
            // factory lookup.
            string className = GetClassName(typeof(T));
            return (T) Initialize(className);
        }

        /// <summary>
        /// Creates an instance of a NKObject subclass using its no-argument constructor and the specified objectId.
        /// </summary>
        /// <typeparam name="T">The type to instantiate.</typeparam>
        /// <param name="objectId">The objectId to initialize the object with.</param>
        /// <returns></returns>
        public static T InitializeWithObjectId<T>(string objectId) where T : NKObject
        {
            string className = GetClassName(typeof(T));
            return (T) InitializeWithObjectId(className, objectId);
        }
        #endregion

        internal static NKObject InitializeWithJson(string className, JObject json)
        {
            Func<NKObject> factory = GetFactory(className);
            NKObject pObject = factory();
            // Mirrors the JSON constructor but goes through the factory so a registered subclass
            // is returned. It also throws when "id" is absent, because the indexer then returns
            // null.
            pObject._objectId = json["id"].ToObject<string>();
            if (string.IsNullOrEmpty(pObject.objectId))
            {
                throw new System.ArgumentException("Can not create new instance for class " + className + " without an objectId.");
            }
            // Conversion runs on the new instance because field handling depends on its channel
            // metadata.
            pObject._values = pObject.ConvertJsonToValues(json);
            // _changes is filled with the full server state as well, so a later local save copies
            // every field into the entry.
            pObject._changes = pObject.ConvertJsonToValues(json);
            pObject._hasData = true;
            return pObject;
        }

        internal static NKObject InitializeWithEntry(string className, NKEntry entry)
        {
            Func<NKObject> factory = GetFactory(className);
            NKObject pObject = factory();
            // Builds from an existing local row. _entry is reused so later saves update that row
            // instead of looking it up again.
            pObject.SetObjectId(entry.objectId);
            pObject._entry = entry;
            pObject._values = pObject.ConvertEntryToValues(entry);
            pObject._hasData = true;
            return pObject;
        }

        internal static T InitializeWithJson<T>(JObject json) 
            where T : NKObject
        {
            // Resolves T to its class name, then relies on the registry to produce an instance
            // castable to T. An unregistered T makes the factory return a plain NKObject and the
            // cast throw.
            string className = GetClassName(typeof(T));
            return (T)InitializeWithJson(className, json);
        }

        internal static T InitializeWithEntry<T>(NKEntry entry) 
            where T : NKObject
        {
            string className = GetClassName(typeof(T));
            return (T)InitializeWithEntry(className, entry);
        }

        static Func<NKObject> GetFactory(string className)
        {
            Tuple<Func<NKObject>, Type> factoryTuple;
            _factories.TryGetValue(className, out factoryTuple);
            // Fallback closure for unknown names; the base constructor accepts the name because it
            // is not in _factories.
            if (factoryTuple == null) return () => new NKObject(className);
            return factoryTuple.Item1;
        }

        #endregion

        #region NKObject Data integration

        #region Field Accessors

        /// <summary>
        /// Accesses the <see cref="NKObject"/> objectId field. This is the generated
        /// id that uniquely identifies a particular NKObject, and doesn't
        /// need to be merged between NKObjects
        /// </summary>
        [NKFieldName("objectId")]
        public string objectId
        {
            // All accessors lock the instance mutex, which is the same lock Get, Set and the
            // change checks use.
            get
            {
                string returnValue;
                lock (mutex)
                {
                    returnValue = _objectId;
                }
                return returnValue;
            }
            set
            {
                lock (mutex)
                {
                    // The setter only queues the value in _changes, so it is sent on the next
                    // save; _objectId and _values are not updated here.
                    _changes["objectId"] = value;
                    OnPropertyChanged("objectId");
                }
            }
        }

        /// <summary>
        /// Used wherever an id comes from storage or a caller, not from a user edit. It takes no
        /// lock and raises no event.
        /// </summary>
        private void SetObjectId(string objectId)
        {
            _objectId = objectId;
            _values["objectId"] = objectId;
        }

        /// <summary>
        /// Accesses the <see cref="NKObject"/> createdAt field. This is
        /// automatically generated by the server when see
        /// </summary>
        [NKFieldName("createdAt")]
        public DateTime? createdAt
        {
            get
            {
                DateTime? returnValue;
                lock (mutex)
                {
                    returnValue = _createdAt;
                }
                return returnValue;
            }
            // Private setters raise PropertyChanged under the lock. Nothing in this class assigns
            // them, so the public getters return the backing fields as they stand.
            private set
            {
                lock (mutex)
                {
                    _createdAt = value;
                    OnPropertyChanged("createdAt");
                }
            }
        }

        /// <summary>
        /// Accesses the <see cref="NKObject"/> updatedAt field. This is
        /// automatically generated by the server when see
        /// </summary>
        [NKFieldName("updatedAt")]
        public DateTime? updatedAt
        {
            get
            {
                DateTime? returnValue;
                lock (mutex)
                {
                    returnValue = _updatedAt;
                }
                return returnValue;
            }
            private set
            {
                lock (mutex)
                {
                    _updatedAt = value;
                    OnPropertyChanged("updatedAt");
                }
            }
        }

        /// <summary>
        /// Gets or sets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        public virtual object this[string key]
        {
            get
            {
                // Reads through Get<object>, so select fields come back as their value or values
                // rather than the NKSelect wrapper.
                return Get<object>(key);
            }
            set
            {
                Set(key, value);
            }
        }

        #endregion

        #region Getters

        /// <summary>
        /// Gets a value for the key of a particular type. If the key does not exist
        /// it throws.
        /// <param name="key">The key to retrieve a value for.</param>
        /// <returns>The value for the given key, converted to the requested format.</returns>
        /// </summary>
        public T Get<T>(string key)
        {
            T returnValue;
            lock (mutex)
            {
                // Lazy loading: the lock is re-entrant, so Fetch can take the mutex again inside
                // this block. Fetch sets _hasData only when it finds the object, so an id that is
                // never found is fetched again on each Get.
                if (!_hasData && _autoResolve)
                {
                    Fetch();
                }

                // Since we lock on each access, we don't need to copy data out on each read access.
                if (ContainsKey(key))
                {
                    object result = _values[key];
                    // Select options are unwrapped before the type check: single select yields
                    // GetValue(), multi select yields GetValues().
                    if (result is NKSelect) 
                    {
                        NKSelect opt = result as NKSelect;
                        if (opt.IsSingleSelect()) 
                        {
                            result = opt.GetValue();
                        } 
                        else
                        {
                            result = opt.GetValues();
                        }
                    }
                    if (result is T)
                    {
                        returnValue = (T)result;
                    }
                    else
                    {
                        // Falls back to Convert.ChangeType, for example a stored int 5 read as
                        // long gives 5L. Only InvalidCastException becomes default(T); other
                        // exceptions thrown by ChangeType reach the caller.
                        try
                        {
                            returnValue = (T)Convert.ChangeType(result, typeof(T));
                        }
                        catch (InvalidCastException)
                        {
                            returnValue = default(T);
                        }
                    }
                }
                else
                {
                    // A missing key yields default(T) instead of an exception, for example null
                    // for string or 0 for int.
                    returnValue = default(T);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Tries to get a value for a key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key to retrieve a value for.</param>
        /// <param name="value">value will contain the value for the given key, converted to the requested
        /// format, when TryGetValue returns.</param>
        /// <returns>true if value contains value for key, converted to the specified format; otherwise, false.</returns>
        public bool TryGetValue<T>(string key, out T value)
        {
            bool returnValue;
            // Get already returns default(T) when a key is missing or cannot be cast. The test
            // below turns a null reference into false, yet for non-nullable value types default(T)
            // still passes `is T`. For example, a missing int key returns true with 0, while a
            // missing string key returns false.
            T ret = Get<T>(key);
            lock (mutex)
            {
                var t = typeof(T);
                // A null result counts as success only when T is Nullable<>, for example int? on a
                // missing key returns true with null.
                if (ret is T || (ret == null && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)))
                {
                    value = (T)ret;
                    returnValue = true;
                }
                else
                {
                    value = default(T);
                    returnValue = false;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns whether the NKObject contains a particular key.
        /// </summary>
        /// <param name="key">The key to check for</param>
        /// <returns></returns>
        public bool ContainsKey(string key)
        {
            bool returnValue;
            lock (mutex)
            {
                returnValue = _values.ContainsKey(key);
            }
            return returnValue;
        }
        #endregion

        #region Setters

        /// <summary>
        /// Sets a value on the object. They will be saved when <see cref="NKObject.SaveAsync"/> is called.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void Set(string key, object value)
        {
            try
            {
                lock (mutex)
                {
                    // Keys that the channel does not list as valid fields, or any key when no
                    // channel is known, are ignored silently: nothing is stored and no event
                    // fires.
                    NKChannel channel = GetChannelForClassName();
                
                    if (channel != null && channel.IsValidFieldName(key))
                    {
                        string fieldType = channel.GetFieldType(key);
                        if (fieldType == "select") 
                        {
                            // Select fields accept an option id or a display value, and
                            // NKSelect.FromIdOrValue resolves either form against the channel's
                            // options.
                            string stringValue = (string) Convert.ChangeType(value, typeof(string));
                            value = NKSelect.FromIdOrValue(_className, key, stringValue);
                        }
                        else if (fieldType == "multi_select") 
                        {
                            // A multi-select value must be castable to IEnumerable<string>;
                            // otherwise the InvalidCastException is logged below and the field is
                            // left unchanged.
                            IEnumerable<string> stringValues = (IEnumerable<string>) value;
                            value = NKSelect.FromIdsOrValues(_className, key, stringValues);
                        } 
                        else if (fieldType == "belongs_to")
                        {
                            value = (NKObject) value;
                        } 
                        else if (fieldType == "belongs_to_many")
                        {
                            // To catch the corner case, when deleteAllObjectsLocally is called,
                            // framework fetches all given objects, and tries to set values for
                            // usually the relations, (for a channel belongs_to companies), 
                            // thrown a invalid cast exception since we don't support relations
                            // with an SQLite store currently.
                            return;
                        }

                        // The value goes to both maps, so it is readable at once and also pending
                        // for SaveAsync and the local save.
                        _values[key] = value;
                        _changes[key] = value;
                        // Translates the field name into the CLR property name before raising
                        // PropertyChanged; fields with no mapped property raise nothing.
                        OnFieldsChanged(new string[] { key });
                    }
                }
            }
            catch (InvalidCastException)
            {
                // Logged instead of rethrown, so callers get no signal that the set failed.
                NKLogger.Error(String.Format("InvalidCastException: Could not set key {0} to value {1}.", key, value));
            }
        }

        public bool HasChanges
        {
            get
            {
                bool returnValue;
                lock (mutex)
                {
                    returnValue = CheckForChanges();
                }
                return returnValue;
            }
            // The assigned value is discarded, and setting only raises the HasChanges
            // notification.
            internal set
            {
                lock (mutex)
                {
                    OnPropertyChanged("HasChanges");
                }
            }
        }

        #endregion

        #region Mapped PropertyInfo objects to Field Mapping
        static string GetFieldForPropertyName(Type type, string propertyName)
        {
            var tuple = new Tuple<Type, string>(type, propertyName);
            string value;
            // Fast path from the concurrent memo; a racing first call just computes and stores the
            // same answer twice.
            if (_properties.TryGetValue(tuple, out value))
            {
                return value;
            }

            // Looks up a public property by name on the runtime type, so callers must pass a
            // property that exists there.
            var propertyInfo = type.GetProperty(propertyName);
            if (propertyInfo == null)
            {
                throw new ArgumentException(propertyName + " property does not exist on type " + type);
            }
            var attribute = propertyInfo.GetCustomAttribute<NKFieldNameAttribute>();
            if (attribute == null)
            {
                throw new ArgumentException(propertyName + " does not have an NKFieldName attribute specified.");
            }

            // Caches the attribute's field name, which may differ from the CLR property name, for
            // example property Title mapped to field "title".
            value = _properties[tuple] = attribute.FieldName;
            return value;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a subclass property setter can
        /// call SetProperty(value) and reach the field named by its NKFieldName attribute through
        /// the indexer and Set.
        /// </summary>
        protected void SetProperty<T>(T value, [CallerMemberName] string propertyName = null)
        {
            this[GetFieldForPropertyName(GetType(), propertyName)] = value;
        }

        /// <summary>
        /// Resolves the calling property to its field and returns the stored relation, or a new
        /// empty one when none is stored.
        /// </summary>
        protected NKRelation<T> GetRelationProperty<T>([CallerMemberName] string propertyName = null) where T : NKObject
        {
            string key = GetFieldForPropertyName(GetType(), propertyName);
            return GetRelation<T>(key);
        }

        protected T GetProperty<T>([CallerMemberName] string propertyName = null)
        {
            return GetProperty<T>(default(T), propertyName);
        }

        /// <summary>
        /// Returns defaultValue only when TryGetValue fails, which for reference types includes a
        /// stored null.
        /// </summary>
        protected T GetProperty<T>(T defaultValue, [CallerMemberName] string propertyName = null)
        {
            T value;
            if (TryGetValue(GetFieldForPropertyName(GetType(), propertyName), out value))
            {
                return value;
            }
            return defaultValue;
        }

        #endregion

        /// <summary>
        /// Successive operations on one key are merged through Combine, so two increments of 2 and
        /// 3 can be sent as one operation. A plain pending value on the key is replaced by the
        /// operation. This method takes no lock of its own; Increment calls it while holding the
        /// mutex.
        /// </summary>
        internal void AddAtomicOperation(string key, NKOperation operation)
        {
            object oldValue;
            if (_changes.TryGetValue(key, out oldValue))
            {
                var oldOperation = oldValue as NKOperation;
                if (oldOperation != null)
                {
                    _changes[key] = oldOperation.Combine(operation);
                }
                else
                {
                    _changes[key] = operation;
                }
            }
            else
            {
                _changes[key] = operation;
            }

            OnFieldsChanged(new string[] { key });
        }

        /// <summary>
        /// Key into the shared persistence cache, class name and id joined by a dash, for example
        /// "tasks" and "42" give "tasks-42". A null id leaves a trailing dash.
        /// </summary>
        string CacheKey
        {
            get
            {
                return _className + "-" + objectId;
            }
        }

        #region Increment

        /// <summary>
        /// Atomically increments the given key by 1.
        /// </summary>
        /// <param name="key">The key to increment.</param>
        /// <returns></returns>
        public int Increment(string key)
        {
            return Increment(key, 1);
        }

        /// <summary>
        /// Atomically increments the given key by the given number.
        /// </summary>
        public int Increment(string key, int amount)
        {
            lock (mutex)
            {
                int x;
                // Only existing int-readable values are incremented. When TryGetValue fails,
                // nothing is recorded and amount alone is returned.
                if (TryGetValue(key, out x))
                {
                    // For example, a stored 5 and amount 3 queue an operation of 3, set _values to
                    // 8 for local reads and return 8.
                    var operation = new NKOperation(amount);
                    AddAtomicOperation(key, operation);
                    int result = amount + x;
                    _values[key] = result;
                    return result;
                }
                else
                {
                    return amount;
                }
            }
        }
        #endregion

        #region ENUMS

        public static IEnumerable<string> GetPossibleFieldOptionValues(string className, string key)
        {
            // Returns null, not an empty sequence, when the class name is blank or no channel is
            // known for it.
            if (!String.IsNullOrWhiteSpace(className))
            {
                var channel = NKPersistence.SharedManager.GetChannelForClassName(className);
                if (channel != null)
                {
                    return channel.GetPossibleFieldOptionValues(key);
                }
            }
            return null;
        }

        public static IEnumerable<string> GetPossibleFieldOptionValues<T>(string key) where T : NKObject
        {
            string className = GetClassName(typeof(T));
            return GetPossibleFieldOptionValues(className, key);
        }

        /// <summary>
        /// Same lookup as the option values above, but returns option ids, which are what the
        /// server and local entries store for select fields.
        /// </summary>
        public static IEnumerable<string> GetPossibleFieldOptionIds(string className, string key)
        {
            if (!String.IsNullOrWhiteSpace(className))
            {
                var channel = NKPersistence.SharedManager.GetChannelForClassName(className);
                if (channel != null)
                {
                    return channel.GetPossibleFieldOptionIds(key);
                }
            }
            return null;
        }

        public static IEnumerable<string> GetPossibleFieldOptionIds<T>(string key) where T : NKObject
        {
            string className = GetClassName(typeof(T));
            return GetPossibleFieldOptionIds(className, key);
        }
        #endregion

        #region Saving Objects

        #region SaveAsync

        /// <summary>
        /// Saves this object to the server.
        /// </summary>
        public async Task SaveAsync(IProgress<NKUploadProgressEventArgs> progress = null)
        {
            await SaveAsync(CancellationToken.None, progress);
        }

        /// <summary>
        /// Saves this object to the server at some arbitrary time in the future.
        /// </summary>
        /// <returns>The task that was enqueued.</returns>
        public async Task SaveAsync(CancellationToken cancellationToken, IProgress<NKUploadProgressEventArgs> progress = null)
        {
            // Only pending changes are encoded, so an unchanged object sends an empty payload.
            var data = EncodeForRenlelix();

            // A null id means the object is new and is posted; any non-null id, including an empty
            // string, is updated with a PUT.
            if (this.objectId != null)
            {
                await UpdateRemoteObjectAsync(data, cancellationToken, progress);
            }
            else
            {
                await CreateRemoteObjectAsync(data, cancellationToken, progress);
            }
        }

        async Task CreateRemoteObjectAsync(IDictionary<string, object> data, CancellationToken cancellationToken, IProgress<NKUploadProgressEventArgs> progress = null) 
        {
            var remote = NKManager.SharedManager.remote;
            var endpoint = NKHttpEndpoints.EntriesForChannelWithSlug(_className);

            var response = await remote.PostAsync(endpoint, cancellationToken, data, progress);

            var json = response.ToObject<JObject>();

            // The server's id is adopted directly; _values gets it again through
            // ConvertJsonToValues.
            _objectId = json["id"].ToObject<string>();

            // Copy the synchronized JSON data into data.
            _values = ConvertJsonToValues(json);
            // _changes is set to the server state on purpose: SaveObjectLocallyAsync writes
            // exactly the keys in _changes into the local entry and then clears them.
            _changes = ConvertJsonToValues(json);
            _hasData = true;

            // Local persistence runs only after the remote call succeeds. If the request throws,
            // both maps keep their earlier state.
            await SaveObjectLocallyAsync();
        }

        async Task UpdateRemoteObjectAsync(IDictionary<string, object> data, CancellationToken cancellationToken, IProgress<NKUploadProgressEventArgs> progress = null) 
        {
            var remote = NKManager.SharedManager.remote;
            var endpoint = NKHttpEndpoints.ObjectForChannelWithSlug(_className, _objectId);

            var response = await remote.PutAsync(endpoint, cancellationToken, data, progress);

            var json = response.ToObject<JObject>();
            
            // Any field missing from the response drops out of _values; the reply replaces local
            // state instead of being merged into it.
            _values = ConvertJsonToValues(json);
            _changes = ConvertJsonToValues(json);
            _hasData = true;

            await SaveObjectLocallyAsync();
        }
        #endregion

        #region Delete

        /// <summary>
        /// Deletes this object on the server.
        /// </summary>
        public async Task DeleteAsync()
        {
            await DeleteAsync(CancellationToken.None);
        }

        /// <summary>
        /// Deletes this object on the server at some arbitrary time in the future.
        /// </summary>
        /// <returns>The task that was enqueued.</returns>
        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            var remote = NKManager.SharedManager.remote;
            var endpoint = NKHttpEndpoints.ObjectForChannelWithSlug(_className, _objectId);

            // The remote delete must succeed before the local row is removed; an exception here
            // leaves the local copy in place.
            await remote.DeleteAsync(endpoint, cancellationToken);

            await DeleteObjectLocallyAsync();
        }
        #endregion


        IDictionary<string, object> EncodeForRenlelix()
        {
            IDictionary<string, object> serialized = new Dictionary<string, object>();

            foreach (var pair in _changes)
            {
                var key = pair.Key;
                var value = pair.Value;

                // Primitive values and DateTime pass through as they are, and serialization
                // decides their wire format.
                if (value is string || value is short || value is int || value is long || value is bool || value is float || value is double || value is DateTime)
                {
                    serialized[key] = value;
                }
                else if (value is NKObject)
                {
                    var pObject = (NKObject)value;
                    // A related object without an id is left out of the payload instead of being
                    // sent as an empty reference.
                    if (pObject.objectId != null)
                    {
                        serialized[key] = pObject.EncodeAsReference();
                    }
                }
                else if (value is NKRelation) 
                {
                    var relation = (NKRelation)value;
                    // Relations are sent as a plain array of related object ids.
                    var array = relation.GetObjectIds().ToArray();
                    serialized[key] = array;
                }
                else if (value is NKSelect) 
                {
                    var opt = (NKSelect)value;
                    if (opt.IsSingleSelect()) 
                    {
                        // Select fields send option ids, not display values.
                        serialized[key] = opt.GetId();
                    }
                    else
                    {
                        serialized[key] = opt.GetIds();
                    }
                }
                else if (value is NKOperation)
                {
                    var operation = value as NKOperation;
                    serialized[key] = operation.EncodeForRenlelix();
                }
                else if (value is NKFile)
                {
                    var file = value as NKFile;
                    serialized[key] = file.EncodeForRenlelix();
                }
                else if (value == null)
                {
                    // Null clears the field; for file fields it becomes a removal marker. Values
                    // of any type not listed here, including DBNull, are left out of the payload.
                    serialized[key] = EncodeNullValue(key);
                }
            }
            return serialized;
        }

        internal object EncodeNullValue(string field)
        {
            NKChannel channel = GetChannelForClassName();
            if (channel != null)
            {
                string fieldType = channel.GetFieldType(field);
                // File fields need an explicit removal object; every other field type is sent as
                // JSON null.
                if (fieldType == "file") 
                {
                    var fileRemoveDict = new Dictionary<string, object>();
                    fileRemoveDict.Add("__type", "File");
                    fileRemoveDict.Add("remove", true);
                    return fileRemoveDict;
                }
            }
            return null;
        }

        internal IDictionary<string, string> EncodeAsReference()
        {
            var dict = new Dictionary<string, string>();
            // Uses the same "__type"/"className"/"id" shape that ConvertRelationForField reads
            // back into an object.
            dict.Add("__type", "Reference");
            dict.Add("className", _className);
            dict.Add("id", _objectId);
            return dict;
        }


        public bool CheckForChanges()
        {
            bool returnValue = false;
            lock (mutex)
            {
                // True right after a server save too, because _changes then holds the server reply
                // until the local save clears it.
                returnValue = _changes.Count > 0;
            }
            return returnValue;
        }
        public bool HasChanged(string key)
        {
            bool returnValue = false;
            lock (mutex)
            {
                // Presence of the key counts as a change even when the pending value equals the
                // current one.
                returnValue = _changes.ContainsKey(key);
            }
            return returnValue;
        }

        /// <summary>
        /// Reads the flag without the mutex, unlike the other accessors.
        /// </summary>
        public bool HasData() 
        {
            return _hasData;
        }

        public bool IsNew() 
        {
            return !_hasData;
        }

        #endregion

        #region Fetching

        internal void Fetch()
        {
            // Objects without an id have nothing to load, so the call returns before taking the
            // lock.
            if (string.IsNullOrEmpty(_objectId))
            {
                return;
            }

            lock (mutex)
            {
                // The shared cache is filled by PrepareEntryForSaving, so any object saved locally
                // in this session is served from memory.
                var obj = NKPersistence.SharedManager.Cache[CacheKey];
                if (obj != null)
                {
                    CopyAttributesFromCache(obj);
                }
                else
                {
                    // This is a synchronous query, blocking the caller and holding the mutex while
                    // it runs.
                    FetchFromDataStore();
                }
            }
        }

        public NKObject FetchFromCache()
        {
            // Returns this so the call can be chained; later Fetch and FetchAsync calls on a cache
            // miss then read the local store.
            _useLocalCache = true;
            return this;
        }

        public async Task FetchAsync()
        {
            // Same flow as Fetch but without taking the mutex, and the data store query is
            // awaited.
            if (!string.IsNullOrEmpty(_objectId))
            {
                var obj = NKPersistence.SharedManager.Cache[CacheKey];
                if (obj != null)
                {
                    CopyAttributesFromCache(obj);
                }
                else
                {
                    await FetchFromDataStoreAsync();
                }
            }
        }

        public async Task FetchIfNeededAsync()
        {
            // Skips the query once values were loaded from any source.
            if (!_hasData) 
            {
                await FetchAsync();
            }
        }

        #endregion

        #region Cache / DataStore

        void FetchFromDataStore()
        {
            if (_useLocalCache)
            {
                FetchFromLocalDataStore();
            }
            else 
            {
                FetchFromRemoteDataStore();
            }
        }

        void FetchFromLocalDataStore()
        {
            // Queries by objectId and takes the first match; when nothing matches, the object
            // keeps its current state and _hasData.
            var query = new NKQuery<NKObject>(_className).WhereEqualTo("objectId", _objectId).UseLocalDataStore();
            var obj = query.First();
            if (obj != null)
            {
                CopyAttributesFromCache(obj);
            }
        }

        void FetchFromRemoteDataStore()
        {
            var query = new NKQuery<NKObject>(_className).WhereEqualTo("objectId", _objectId).UseCloudDataStore();
            var obj = query.First();
            if (obj != null)
            {
                CopyAttributesFromCache(obj);
            }
        }
        /// <summary>
        /// Async counterpart of FetchFromDataStore; _useLocalCache picks the store the same way.
        /// </summary>
        async Task FetchFromDataStoreAsync()
        {
            if (_useLocalCache)
            {
                await FetchFromLocalDataStoreAsync();
            }
            else 
            {
                await FetchFromRemoteDataStoreAsync();
            }
        }

        async Task FetchFromLocalDataStoreAsync()
        {
            var query = new NKQuery<NKObject>(_className).WhereEqualTo("objectId", _objectId).UseLocalDataStore();
            var obj = await query.FirstAsync();
            if (obj != null) 
            {
                CopyAttributesFromCache(obj);
            }
        }

        async Task FetchFromRemoteDataStoreAsync() 
        {
            var query = new NKQuery<NKObject>(_className).WhereEqualTo("objectId", _objectId).UseCloudDataStore();
            var obj = await query.FirstAsync();
            if (obj != null) 
            {
                CopyAttributesFromCache(obj);
            }
        }

        /// <summary>
        /// The cached object's dictionaries are assigned by reference, so after this both instances
        /// share the same _values and _ACL maps. _changes is not copied.
        /// </summary>
        void CopyAttributesFromCache(NKObject cachedObject)
        {
            _entry = cachedObject._entry;
            _values = cachedObject._values;
            _ACL = cachedObject._ACL;
            _hasData = true;
            
            foreach (var key in _values.Keys)
            {
                // Raises PropertyChanged with raw field names, not the mapped CLR property names
                // that OnFieldsChanged uses.
                OnPropertyChanged(key);
            }
        }
        #endregion


        public void Dispose()
        {

        }

        #region Equality

        public bool Equals(NKObject other)
        {
            // Two objects are equal only when they share class name and a non-null id, so two
            // unsaved objects are never equal, even when they are the same instance.
            return (_className == other._className) && (objectId == other.objectId && objectId != null);
        }
        #endregion

        /// <summary>
        /// Per-instance lock used by every accessor. It is internal, so other classes in the
        /// assembly can lock on it too.
        /// </summary>
        internal readonly object mutex = new object();

        internal IDictionary<string, string> MappedProperties
        {
            get
            {
                lock (mutex)
                {
                    IDictionary<string, string> mappedProperties;
                    // The cache is keyed by runtime type, so each subclass builds its own
                    // field-to-property map once.
                    if (_mappedProperties.TryGetValue(GetType(), out mappedProperties))
                    {
                        return mappedProperties;
                    }
                    mappedProperties = new Dictionary<string, string>();

                    foreach (var property in GetType().GetProperties())
                    {
                        // Inherited attributes count, so properties declared on NKObject such as
                        // objectId, createdAt and updatedAt also appear in each subclass map.
                        var attr = property.GetCustomAttribute<NKFieldNameAttribute>(true);
                        if (attr != null)
                        {
                            mappedProperties[attr.FieldName] = property.Name;
                        }
                    }

                    _mappedProperties[GetType()] = mappedProperties;
                    return mappedProperties;
                }
            }
        }

        protected void OnFieldsChanged(IEnumerable<string> fields)
        {
            IDictionary<string, string> mappedFields = MappedProperties;
            // A null list means all mapped fields, which raises PropertyChanged for every bound
            // property.
            fields = fields ?? mappedFields.Keys;
            foreach (string field in fields)
            {
                string propertyName;
                if (mappedFields.TryGetValue(field, out propertyName))
                {
                    OnPropertyChanged(propertyName);
                }
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // The handler is read twice, so a handler removed by another thread between the check
            // and the call can cause a NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            // Enumerates the live _values dictionary without the mutex, so a concurrent Set during
            // enumeration can make the enumerator throw.
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, object>>)this).GetEnumerator();
        }

        #region NKQueries

        public static NKQuery<NKObject> GetQuery(string className)
        {
            return new NKQuery<NKObject>(className);
        }

        public NKRelation<T> GetRelation<T>(string key) where T : NKObject
        {
            NKRelation<T> relation = null;
            // Returns the stored relation when the field already holds one; otherwise a new
            // relation is created.
            TryGetValue(key, out relation);
            if (relation == null)
            {
                NKChannel channel = GetChannelForClassName();
                // The related class comes from channel metadata for the key; a null channel makes
                // this line throw.
                string guessedRelatedChannelName = channel.GetReferenceClassName(key);
                relation = new NKRelation<T>(guessedRelatedChannelName, this, key);
            }
            return relation;
        }

        #endregion
        #region Registering subclasses

        internal static void RegisterSubclass<T>() where T : NKObject, new()
        {
            string className = GetClassName(typeof(T));
            if (className == null)
            {
                throw new ArgumentException("No NKClassName attribute defined for " + typeof(T));
            }
            // Re-registering a class name replaces its earlier factory; the new() constraint lets
            // the factory call the parameterless constructor.
            _factories[className] = new Tuple<Func<NKObject>, Type>(() => new T(), typeof(T));
        }

        internal static bool IsSubclassRegistered<T>() where T : NKObject, new()
        {
            string className = GetClassName(typeof(T));
            if (className == null)
            {
                throw new ArgumentException("No NKClassName attribute defined for " + typeof(T));
            }
            // Checks only the class name, so a different type registered under the same name also
            // counts.
            return _factories.ContainsKey(className);
        }

        /// <summary>
        /// Removes a class type from the subclass registry.
        /// </summary>
        internal static void UnregisterSubclass(string className)
        {
            // Removing an unregistered name has no effect; afterwards that name yields plain
            // NKObject instances.
            _factories.Remove(className);
        }

        internal static string GetClassName(Type t)
        {
            // Reads only the attribute declared on the type itself, without inheritance, and
            // throws instead of returning null when it is missing.
            var attr = t.GetTypeInfo().GetCustomAttribute<NKClassNameAttribute>();
            if (attr == null)
            {
                throw new System.ArgumentException("No NKClassName attribute specified on the provided subclass.");
            }
            return attr.ClassName;
        }

        internal static Type GetType(string className)
        {
            Tuple<Func<NKObject>, Type> factory;
            if (!_factories.TryGetValue(className, out factory))
            {
                // Unregistered names map to the base type, matching the fallback in GetFactory.
                return typeof (NKObject);
            }
            return factory.Item2;
        }
        #endregion
        #region SQLite related

        internal void SaveObjectLocally() 
        {
            SaveObjectLocally(null);
        }

        internal void SaveObjectLocally(NKDbTransaction transaction)
        {
            if (_entry == null)
            {
                // May still return null; PrepareEntryForSaving then creates a new entry for this
                // class and id.
                _entry = NKEntry.Find(_className, objectId);
            }
            // Writes _changes into the entry, resets _values from it, clears _changes and caches
            // the object, all before the row is saved.
            PrepareEntryForSaving();
            _entry.Save(transaction);
        }

        internal void DeleteObjectLocally(NKDbTransaction transaction)
        {
            // Deleting an object that has no local row does nothing.
            if (_entry == null) {
                _entry = NKEntry.Find(_className, objectId);
            }
            if (_entry != null)
            {
                _entry.Destroy(transaction);
            }
        }

        internal async Task SaveObjectLocallyAsync() 
        {
            await SaveObjectLocallyAsync(null);
        }

        /// <summary>
        /// Async counterpart of SaveObjectLocally, with the same lookup, preparation and save
        /// order.
        /// </summary>
        internal async Task SaveObjectLocallyAsync(NKDbTransaction transaction) 
        {
            if (_entry == null) {
                _entry = await NKEntry.FindAsync(_className, objectId);
            }
            PrepareEntryForSaving();
            await _entry.SaveAsync(transaction);
        }

        internal async Task DeleteObjectLocallyAsync()
        {
            await DeleteObjectLocallyAsync(null);
        }

        internal async Task DeleteObjectLocallyAsync(NKDbTransaction transaction)
        {
            // Looks up the row when needed and destroys it only when one is found.
            if (_entry == null) {
                _entry = await NKEntry.FindAsync(_className, objectId);
            }
            if (_entry != null) 
            {
                await _entry.DestroyAsync(transaction);
            }
        }

        internal static async Task DeleteAllObjectsLocallyAsync(string className) 
        {
            await DeleteAllObjectsLocallyAsync(className, null);
        }

        internal static async Task DeleteAllObjectsLocallyAsync(string className, NKDbTransaction transaction) 
        {
            // Removes every stored row of the class, and the cache entries are left untouched.
            await NKEntry.TruncateAsync(className, transaction);
        }

        void PrepareEntryForSaving()
        {
            if (_entry == null)
            {
                _entry = new NKEntry(_className, objectId);
            }

            // Only pending keys are written. Each key is read back from _values, so a key present
            // in _changes but absent from _values makes the indexer throw.
            foreach (var value in _changes)
            {
                var currentValue = _values[value.Key];
                // DBNull marks an explicitly empty field and is stored as a database null.
                if (currentValue is DBNull)
                {
                    _entry.Set(value.Key, DBNull.Value);
                }
                else if (currentValue is NKObject)
                {
                    var pObject = (NKObject)currentValue;
                    // Belongs-to fields store the related object's id, which ConvertEntryToValues
                    // turns back into an object.
                    _entry.Set(value.Key, pObject.objectId);
                }
                else if (currentValue is NKRelation)
                {
                    var relation = (NKRelation)currentValue;
                    var array = relation.GetObjectIds().ToArray();
                    if (array != null && array.Length > 0)
                    {
                        // Relations are stored as comma-joined ids, for example ids 3 and 7 give
                        // "3,7", and an empty relation is stored as null.
                        _entry.Set(value.Key, string.Join(",", array));
                    }
                    else 
                    {
                        _entry.Set(value.Key, DBNull.Value);
                    }
                }
                else if (currentValue is NKSelect)
                {
                    var opt = (NKSelect)currentValue;
                    if (opt.IsSingleSelect()) 
                    {
                        _entry.Set(value.Key, opt.GetId());
                    }
                    else
                    {
                        var array = opt.GetIds();
                        if (array != null && array.Length > 0)
                        {
                            // Multi-select ids are joined the same way as relation ids, and
                            // ConvertEntryToValues splits them on commas again.
                            _entry.Set(value.Key, string.Join(",", array));
                        }
                        else 
                        {
                            _entry.Set(value.Key, DBNull.Value);
                        }
                    }
                }
                else
                {
                    _entry.Set(value.Key, currentValue);
                }
            }
            _hasData = true;
            // Values are rebuilt from the entry so that in-memory types match what a fresh load
            // from storage would produce.
            _values = ConvertEntryToValues(_entry);
            _changes = new Dictionary<string, object>();

            // Registers this instance in the shared cache, so later Fetch calls for the same class
            // and id copy from it.
            NKPersistence.SharedManager.Cache[CacheKey] = this;
        }

        NKChannel GetChannelForClassName() 
        {
            return NKPersistence.SharedManager.GetChannelForClassName(_className);
        }

        Dictionary<string, object> ConvertEntryToValues(NKEntry entry)
        {
            var values = new Dictionary<string, object>();
            // The channel must be known here, because the loop below dereferences it without a
            // null check.
            NKChannel channel = GetChannelForClassName();
            values["objectId"] = entry.objectId;
            values["createdAt"] = entry.createdAt;
            values["updatedAt"] = entry.updatedAt;

            // Only fields listed by the channel are loaded, plus the three fixed keys above. Empty
            // or missing values are left out of the map, so ContainsKey reports false for them.
            foreach (var field in channel.fields)
            {
                object convertedObject = null;
                switch (field.type) 
                {
                    case "select":
                        string valueOption = entry.Get<string>(field.name);
                        if (!string.IsNullOrEmpty(valueOption)) {
                            convertedObject = new NKSelect(valueOption, _className, field.name);
                        }
                        break;
                    case "multi_select":
                        string valueOptions = entry.Get<string>(field.name);
                        if (!string.IsNullOrEmpty(valueOptions)) {
                            // Splits stored comma-joined ids, for example "a,b" becomes ["a","b"]
                            // wrapped in one NKSelect.
                            string[] valueOptionsArray = valueOptions.Split(',');
                            convertedObject = new NKSelect(valueOptionsArray, _className, field.name);
                        }
                        break;
                    case "belongs_to":
                    case "customer":
                        string value = entry.Get<string>(field.name);
                        if (!string.IsNullOrEmpty(value)) 
                        {
                            string refClassName = channel.GetReferenceClassName(field.name);
                            // The related object is a lazy reference: it has only its id, and its
                            // first Get loads it from the local store.
                            convertedObject = InitializeWithObjectId(refClassName, value, true);
                        }
                        break;
                    case "belongs_to_many":
                        string relatedIds = entry.Get<string>(field.name);
                        if (!string.IsNullOrEmpty(relatedIds)) 
                        {
                            string refClassName = channel.GetReferenceClassName(field.name);
                            string[] array = relatedIds.Split(',');
                            var nkObjects = new List<NKObject>();
                            foreach (var item in array) 
                            {
                                // Each related id becomes a lazy local reference, the same as in
                                // the belongs_to case.
                                nkObjects.Add(InitializeWithObjectId(refClassName, item, true));
                            }
                            convertedObject = NKRelation.CreateRelation(refClassName, this, field.name, nkObjects);
                        }
                        break;
                    case "file":
                        string potentialStringValue = entry.Get<string>(field.name);
                        if (!string.IsNullOrEmpty(potentialStringValue)) {
                            // The stored value is the file URL. For example,
                            // ".../files/report.pdf" gives the file name "report.pdf", and an
                            // unparsable URL throws here.
                            var safeUrl = new Uri(potentialStringValue);
                            var fileName = Path.GetFileName(potentialStringValue);
                            convertedObject = new NKFile(fileName, safeUrl, null);
                        }
                        break;
                    default:
                        // Other field types are returned as they are stored in the entry.
                        convertedObject = entry.Get(field.name);
                        break;
                }
                if (convertedObject != null)
                {
                    values[field.name] = convertedObject;
                }
            }
            return values;
        }

        Dictionary<string, object> ConvertJsonToValues(JObject json)
        {
            var values = new Dictionary<string, object>();
            foreach (var pair in json)
            {
                var key = pair.Key;
                // Server keys are renamed to the client's names: id to objectId, created_at to
                // createdAt and updated_at to updatedAt.
                if (key.Equals("id"))
                {
                    key = "objectId";
                }
                else if (key.Equals("created_at"))
                {
                    key = "createdAt";
                }
                else if (key.Equals("updated_at"))
                {
                    key = "updatedAt";
                }
                else if (key.Equals("_acl"))
                {
                    // ACL data from the server is dropped and never reaches _values.
                    continue;
                }
                // Keys that the channel does not accept as field names, and conversions that yield
                // null, are left out of the map.
                object converted = ConvertObjectForField(key, pair.Value);
                if (converted != null) {
                    values[key] = converted;
                }
            }
            return values;
        }

        object ConvertObjectForField(string name, JToken value)
        {
            NKChannel channel = GetChannelForClassName();
            if (channel != null && channel.IsValidFieldName(name))
            {
                var field = channel.GetFieldWithName(name);
                // Attribute types are scalar values; every other field type is treated as a
                // relation or select.
                if (field.IsAttributeType()) 
                {
                    return ConvertAttributeForField(field, value);
                }
                return ConvertRelationForField(field, value);
            }
            return null;
        }

        object ConvertAttributeForField(NKField field, JToken value)
        {
            try
            {
                if (value == null || IsNullOrEmptyToken(value)) 
                {
                    // An empty token becomes DBNull, not null, so the key stays in the map as an
                    // explicitly empty value.
                    return DBNull.Value;
                }
                if (field.type.Equals("string") 
                    || field.type.Equals("text")
                    || field.type.Equals("email")
                    || field.type.Equals("calculated")) 
                {
                    return value.ToObject<string>();
                } 
                else if (field.type.Equals("integer")) 
                {
                    // Numbers are converted with Json.NET rules, and a value that cannot be
                    // converted lands in the catch below as null.
                    return value.ToObject<int>();
                } 
                else if (field.type.Equals("float")) 
                {
                    return value.ToObject<float>();
                } 
                else if (field.type.Equals("boolean")) 
                {
                    return value.ToObject<bool>();
                } 
                else if (field.type.Equals("date_time") 
                         || field.type.Equals("time")) 
                {
                    // date_time and time share ISO 8601 parsing, while date uses a separate date
                    // parser.
                    return DateTimeHelper.ParseISO8601(value.ToObject<string>());
                } 
                else if (field.type.Equals("date")) 
                {
                    return DateTimeHelper.ParseDate(value.ToObject<string>());
                } 
                else if (field.type.Equals("file")) 
                {
                    // File fields hold only the URL string here; an NKFile is built from it after
                    // a local round trip.
                    return ConvertFileField(value);
                } 
                // Attribute types not listed here produce null, so those keys are dropped from the
                // map.
                return null;
            }
            catch(Exception e)
            {
                // Conversion failures are logged and return null, so one bad field leaves the
                // field out instead of failing the whole object.
                NKLogger.Error("{0} Exception caught.", e);
                return null;
            }
        }

        bool IsNullOrEmptyToken(JToken token) 
        {
            // For example, null, [], {}, "" and JSON null all count as empty, while 0 and false do
            // not.
            return token == null || 
                (token.Type == JTokenType.Array && !token.HasValues) ||
                (token.Type == JTokenType.Object && !token.HasValues) ||
                (token.Type == JTokenType.String && token.ToString() == String.Empty) ||
                (token.Type == JTokenType.Null);
        }

        object ConvertFileField(JToken value) 
        {
            // Expects an object of the form {"__type":"File","url":...}; any other shape yields
            // null.
            if (value["__type"] != null && value["__type"].ToObject<string>() == "File") 
            {
                return value["url"].ToObject<string>();
            }
            return null;
        }

        object ConvertRelationForField(NKField field, JToken value) 
        {
            if (value == null || IsNullOrEmptyToken(value)) 
            {
                return null;
            }
            else if (value.Type == JTokenType.Object 
                     && value.HasValues 
                     && value["__type"] != null) 
            {
                string __type = value["__type"].ToObject<string>();
                if (__type == "Reference"
                    && value["className"] != null) 
                {
                    string className = value["className"].ToObject<string>();
                    // A reference with a known class and a non-empty id becomes a subclass
                    // instance holding only the id, without autoResolve. Any other reference
                    // becomes DBNull.
                    if (IsValidClassName(className) 
                        && value["id"] != null 
                        && !string.IsNullOrEmpty(value["id"].ToObject<string>())) 
                    {
                        string objectId = value["id"].ToObject<string>();
                        return InitializeWithObjectId(className, objectId);
                    }
                    return DBNull.Value;
                }
                else if (__type == "Relation" 
                         && value["className"] != null) 
                {
                    string className = value["className"].ToObject<string>();
                    if (IsValidClassName(className))
                    {
                        if (value["objects"] != null)
                        {
                            var convertedNKObjects = new List<NKObject>();
                            // Each embedded item needs only an "id"; items without one are
                            // skipped, and no other embedded fields are read.
                            foreach (var embeddedObject in value["objects"].Children<JToken>())
                            {
                                if (embeddedObject["id"] != null)
                                {
                                    var objectId = embeddedObject["id"].ToObject<string>();
                                    convertedNKObjects.Add(InitializeWithObjectId(className, objectId));
                                }
                            }
                            return NKRelation.CreateRelation(className, this, field.name, convertedNKObjects);
                        }
                        // A relation with no "objects" list becomes an empty relation bound to
                        // this object and field. An unknown class name falls through and returns
                        // null.
                        return NKRelation.CreateRelation(className, this, field.name);
                    }
                }
                else if (__type == "Select") 
                {
                    if (value["id"] != null && value["value"] != null) 
                    {
                        // Single select needs both id and value; partial data becomes DBNull.
                        return new NKSelect(value["id"].ToObject<string>(), value["value"].ToObject<string>());
                    }
                    return DBNull.Value;
                }
                else if (__type == "MultiSelect") 
                {
                    if (value["ids"] != null && value["values"] != null) 
                    {
                        // The ids and values arrays are read in order, so position i in both
                        // arrays describes the same option.
                        string[] optionIds = value["ids"].Children().Select(j => j.ToObject<string>()).ToArray();
                        string[] optionValues = value["values"].Children().Select(j => j.ToObject<string>()).ToArray();
                        return new NKSelect(optionIds, optionValues);
                    }
                    return DBNull.Value;
                }
            }
            return null;
        }

        bool IsValidClassName(string className)
        {
            // Asks the persistence manager whether a channel exists for the name, so references to
            // unknown classes are not turned into objects.
            return NKPersistence.SharedManager.IsValidClassName(className);
        }
        #endregion
        #endregion
    }
}
