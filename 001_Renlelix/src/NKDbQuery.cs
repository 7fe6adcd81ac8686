/*
 * Builds SQL SELECT statements for one table through chained calls and turns each returned row
 * into an instance of T. Only, Where, Skip, Limit and OrderBy store state on the instance and
 * return it. Nothing runs until All, AllAsync, First, FirstAsync or CountAsync, which assemble the
 * text in GetQuery and pass it, with the stored parameters, to the shared persistence manager. The
 * table schema is fetched once and cached; it supplies both the default column list and the type
 * used to read each column.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renlelix
{
    /// <summary>
    /// T must be constructible through Activator from a values dictionary, or from a class name
    /// plus a dictionary for NKEntry, as GetReader requires.
    /// </summary>
    internal class NKDbQuery<T>
        where T : NkDbObject
    {
        /// <summary>
        /// Used in the FROM clause, for the schema lookup and, for NKEntry rows, for the class name
        /// lookup.
        /// </summary>
        private string _tableName;
        /// <summary>
        /// Filled lazily by GetSchema and null until first needed.
        /// </summary>
        private NKDbTable _schema;

        /// <summary>
        /// Null means every schema column is selected; once Only is called, just the listed fields
        /// are selected.
        /// </summary>
        private List<string> _fields;
        /// <summary>
        /// Condition text with ? placeholders, which _whereParams fills in order.
        /// </summary>
        private string _where;
        private object[] _whereParams;
        /// <summary>
        /// Zero or less means no limit; GetQuery treats a _skip below 1 the same way.
        /// </summary>
        private int _limit;
        private int _skip;
        /// <summary>
        /// Entries starting with '-' sort descending and the rest ascending.
        /// </summary>
        private List<string> _sorting;

        /// <summary>
        /// Condition kinds chosen from key suffixes in Where(IDictionary); NKEqual is used when no
        /// suffix matches.
        /// </summary>
        private enum OperatorType
        {
            NKEqual,
            NKNotEqual,
            NKLessThan,
            NKLessThanOrEqual,
            NKGreaterThan,
            NKGreaterThanOrEqual,
            NKContains,
            NKStartsWith,
            NKEndsWith,
            NKContainedIn,
            NKExists,
            NKDoesNotExist
        }

        public NKDbQuery(string tableName)
        {
            _tableName = tableName;
        }

        /// <summary>
        /// Adds fields without duplicates, so repeated calls accumulate: Only("a","b") then
        /// Only("b","c") selects a, b, c in that order, which is also the column order GetReader
        /// maps by.
        /// </summary>
        public NKDbQuery<T> Only(params string[] fields)
        {
            if (_fields == null) {
                _fields = new List<string>();
            }
            foreach (string field in fields) {
                if (!_fields.Contains(field)) {
                    _fields.Add(field);
                }
            }
            return this;
        }

        /// <summary>
        /// Stores raw condition text and its positional arguments, replacing whatever either Where
        /// overload stored before.
        /// </summary>
        public NKDbQuery<T> Where(String query, params object[] args)
        {
            _where = query;
            _whereParams = args;
            return this;
        }

        public NKDbQuery<T> Skip(int skip)
        {
            // Only stored here; GetQuery turns it into an OFFSET.
            _skip = skip;
            return this;
        }

        public NKDbQuery<T> Limit(int limit)
        {
            _limit = limit;
            return this;
        }

        public NKDbQuery<T> OrderBy(string key)
        {
            return OrderBy(new string[] { key });
        }

        public NKDbQuery<T> OrderBy(IEnumerable<string> keys)
        {
            // ToList copies the keys, so later changes to the caller's sequence do not affect the
            // query; any earlier ordering is replaced, not extended.
            _sorting = keys.ToList();
            return this;
        }

        /// <summary>
        /// Turns column keys with optional operator suffixes into an AND-joined condition and its
        /// parameters, replacing any earlier Where. For example, {"age.gte": 18, "name.start":
        /// "Jo"} gives "[age] &gt;= ? AND [name] LIKE ?" with parameters 18 and "Jo%", in the
        /// dictionary's enumeration order.
        /// </summary>
        public NKDbQuery<T> Where(IDictionary<string, object> query)
        {
            string[] schemaKeys = GetSchema().Keys.ToArray();
            string queryString = String.Empty;
            List<object> queryParams = new List<object>();

            foreach (KeyValuePair<string, object> kvp in query) {
                string key = kvp.Key;
                OperatorType type = OperatorType.NKEqual;
                // ".gte" does not end with ".gt" and ".lte" does not end with ".lt", so testing
                // the shorter suffix first does not capture the longer one.
                if (key.EndsWith(".gt")) {
                    key = key.Replace(".gt", String.Empty);
                    type = OperatorType.NKGreaterThan;
                }
                else if (key.EndsWith(".gte")) {
                    key = key.Replace(".gte", String.Empty);
                    type = OperatorType.NKGreaterThanOrEqual;
                }
                else if (key.EndsWith(".lt")) {
                    key = key.Replace(".lt", String.Empty);
                    type = OperatorType.NKLessThan;
                }
                else if (key.EndsWith(".lte")) {
                    key = key.Replace(".lte", String.Empty);
                    type = OperatorType.NKLessThanOrEqual;
                }
                else if (key.EndsWith(".ne")) {
                    key = key.Replace(".ne", String.Empty);
                    type = OperatorType.NKNotEqual;
                }
                else if (key.EndsWith(".in")) {
                    key = key.Replace(".in", String.Empty);
                    type = OperatorType.NKContainedIn;
                }
                else if (key.EndsWith(".exists")) {
                    key = key.Replace(".exists", String.Empty);
                    type = OperatorType.NKExists;
                }
                else if (key.EndsWith(".contains")) {
                    key = key.Replace(".contains", String.Empty);
                    type = OperatorType.NKContains;
                }
                else if (key.EndsWith(".start")) {
                    key = key.Replace(".start", String.Empty);
                    type = OperatorType.NKStartsWith;
                }
                else if (key.EndsWith(".end")) {
                    key = key.Replace(".end", String.Empty);
                    type = OperatorType.NKEndsWith;
                }

                // Keys whose column is not in the schema are skipped and add neither a clause nor
                // a parameter.
                if (schemaKeys.Contains(key)) {
                    string q = String.Empty;
                    object value = kvp.Value;
                    switch (type) {
                        case OperatorType.NKNotEqual:
                            q = String.Format("[{0}] <> ?", key);
                            break;
                        case OperatorType.NKGreaterThan:
                            q = String.Format("[{0}] > ?", key);
                            break;
                        case OperatorType.NKGreaterThanOrEqual:
                            q = String.Format("[{0}] >= ?", key);
                            break;
                        case OperatorType.NKLessThan:
                            q = String.Format("[{0}] < ?", key);
                            break;
                        case OperatorType.NKLessThanOrEqual:
                            q = String.Format("[{0}] <= ?", key);
                            break;
                        case OperatorType.NKContainedIn:
                            // The value may be any collection, of references or of values; an
                            // empty or null list yields an empty IN list, which matches no row,
                            // and no parameter.
                            int count = 0;
                            if (value != null) {
                                // Only the count is read here; the collection itself is added as
                                // one parameter further down, and the database binds each of its
                                // elements to its own placeholder.
                                count = ((System.Collections.IEnumerable)kvp.Value).Cast<object>().Count();
                            }
                            if (count > 0) {
                                string[] questionMarks = Enumerable.Repeat("?", count).ToArray();
                                q = String.Format("[{0}] IN ({1})", key, String.Join(", ", questionMarks));
                            }
                            else {
                                q = String.Format("[{0}] IN ()", key);
                                value = null;
                            }
                            break;
                        
                        case OperatorType.NKContains:
                            // The wildcards go into the parameter value and not the SQL text, so
                            // the clause keeps a single placeholder.
                            q = String.Format("[{0}] LIKE ?", key);
                            value = String.Format("%{0}%", value);
                            break;
                        
                        case OperatorType.NKStartsWith:
                            q = String.Format("[{0}] LIKE ?", key);
                            value = String.Format("{0}%", value);
                            break;
                        
                        case OperatorType.NKEndsWith:
                            q = String.Format("[{0}] LIKE ?", key);
                            value = String.Format("%{0}", value);
                            break;
                        
                        case OperatorType.NKExists:
                            // The value must be a bool: true tests IS NOT NULL and false tests IS
                            // NULL; no placeholder is used, so the value is cleared below.
                            if ((bool)value) {
                                q = String.Format("[{0}] IS NOT NULL", key);
                            }
                            else {
                                q = String.Format("[{0}] IS NULL", key);
                            }
                            value = null;
                            break;

                        default:
                            q = String.Format("[{0}] = ?", key);
                            break;
                    }
                    // Clauses are only ever joined with AND.
                    if (queryString.Length > 0) {
                        queryString = String.Format("{0} AND {1}", queryString, q);
                    }
                    else {
                        queryString = q;
                    }
                    // A null value adds no parameter; the Exists and empty IN branches clear the
                    // value so that no parameter is added for clauses without a ? mark.
                    if (value != null) {
                        queryParams.Add(value);
                    }
                }
            }

            _where = queryString;
            _whereParams = queryParams.ToArray();   
            return this;
        }

        public T First()
        {
            // The limit stays set to 1 on this instance for later calls; when no row matches,
            // FirstOrDefault returns default.
            this._limit = 1;
            return this.All().FirstOrDefault();
        }

        public async Task<T> FirstAsync()
        {
            this._limit = 1;
            return (await this.AllAsync()).FirstOrDefault();
        }

        public IEnumerable<T> All()
        {
            // The field list, the SQL text and the row reader all come from the same array, so
            // reader column i lines up with fields[i].
            string[] fields = GetSelectedFields();
            string queryString = GetQuery(fields);
            Func<DbDataReader, T> reader = GetReader(fields);
            return NKPersistence.SharedManager.ExecuteQuery<T>(queryString, reader, _whereParams);
        }

        public async Task<IEnumerable<T>> AllAsync()
        {
            // Builds the same three pieces as All, but awaits the manager's async query.
            string[] fields = GetSelectedFields();
            string queryString = GetQuery(fields);
            Func<DbDataReader, T> reader = GetReader(fields);
            return await NKPersistence.SharedManager.ExecuteQueryAsync<T>(queryString, reader, _whereParams);
        }

        public async Task<int> CountAsync()
        {
            // Counting leaves out the paging and sorting, so a set limit or skip does not change
            // the count of matching rows.
            string queryString = new NKDbQuery<T>(_tableName) { _where = _where }.GetQuery("COUNT(*)");
            return await NKPersistence.SharedManager.ExecuteScalarAsync<int>(queryString, _whereParams);
        }

        /// <summary>
        /// Without Only, every column is selected in the schema's key order.
        /// </summary>
        private string[] GetSelectedFields()
        {
            if (_fields == null) {
                return GetSchema().Keys.ToArray();
            }
            return _fields.ToArray();
        }

        private string GetQuery(string[] fields)
        {
            // Brackets each name: {"a","b"} becomes "[a], [b]".
            return GetQuery(String.Join(", ", fields.Select(s => "[" + s + "]").ToArray()));
        }

        private string GetQuery(string fields)
        {
            // WHERE, ORDER BY and paging are appended in that order.
            string query = String.Format("SELECT {0} from [{1}]", fields, _tableName);
            if (!string.IsNullOrEmpty(_where)) {
                query = String.Format("{0} WHERE {1}", query, _where);
            }
            if (_sorting != null && _sorting.Count > 0) {
                // {"-date","name"} gives "date DESC, name ASC"; sort keys are not bracketed.
                string[] orderings = _sorting.Select(s => (s.StartsWith("-") ? s.Substring(1) + " DESC" : s + " ASC")).ToArray();
                query = String.Format("{0} ORDER BY {1}", query, String.Join(", ", orderings));
            }

            // Limit 10 with skip 0 gives LIMIT 10; limit 10 with skip 20 gives LIMIT 10 OFFSET 20;
            // limit 0 with skip 20 writes LIMIT -1 so the OFFSET still follows a LIMIT clause;
            // with neither set, nothing is added.
            if (_limit > 0 && _skip < 1) {
                query = String.Format("{0} LIMIT {1}", query, _limit);
            }
            else if (_limit > 0 && _skip > 0) {
                query = String.Format("{0} LIMIT {1} OFFSET {2}", query, _limit, _skip);
            }
            else if (_limit < 1 && _skip > 0) {
                query = String.Format("{0} LIMIT -1 OFFSET {1}", query, _skip);
            }
            return query;
        }

        private Func<DbDataReader, T> GetReader(string[] fields)
        {
            // Columns that are DB null, or whose schema type matches none of the cases, are left
            // out of the dictionary and not stored as null.
            Func<DbDataReader, T> reader = (r) => {
                Dictionary<string, object> values = new Dictionary<string, object>();
                for (int i = 0; i < r.FieldCount; i++) {
                    string key = fields[i];
                    if (!r.IsDBNull(i)) {
                        // The schema type, not the reader's column type, picks the getter, so each
                        // stored value must be readable as that type.
                        switch (GetSchema()[key].NormalizedType()) {
                            case NKDbType.STRING:
                                values[key] = r.GetString(i);
                                break;
                            case NKDbType.INT:
                                values[key] = r.GetInt32(i);
                                break;
                            case NKDbType.FLOAT:
                                values[key] = r.GetFloat(i);
                                break;
                            case NKDbType.DATETIME:
                            case NKDbType.DATE:
                                values[key] = r.GetDateTime(i);
                                break;
                            case NKDbType.BOOL:
                                values[key] = r.GetBoolean(i);
                                break;
                        }
                    }
                }

                T obj;
                // NKEntry rows also receive the class name mapped from the table; every type is
                // built by a constructor that Activator finds at run time.
                if (typeof(T) == typeof(NKEntry)) {
                    string className = NKPersistence.SharedManager.GetClassNameForTableName(_tableName);
                    obj = (T)Activator.CreateInstance(typeof(T), className, values);
                }
                else {
                    obj = (T)Activator.CreateInstance(typeof(T), values);
                }
                return obj;
            };
            return reader;
        }

        private NKDbTable GetSchema()
        {
            // Fetched on first use and reused for the life of this query object.
            if (_schema == null) {
                _schema = NKPersistence.SharedManager.GetTableSchemaForTableName(_tableName);
            }
            return _schema;
        }
    }
}
