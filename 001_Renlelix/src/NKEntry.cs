/*
 * Local-storage entry for a named class, keeping field values in a dictionary keyed by the column
 * names of that class's table schema. Set checks each field against the schema, passes real
 * changes to the inherited AddChange tracking, and mirrors objectId, createdAt and updatedAt into
 * typed properties. The loading constructor replays stored values through Set and then clears the
 * change state. Static helpers delete all rows of a class's table or look up one entry by
 * objectId.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renlelix
{
	internal class NKEntry: NkDbObject
	{
		private readonly String className = null;
		protected Dictionary<String, Object> _values = new Dictionary<string, object>();

		public NKEntry(String className, String objectId): base(objectId)
		{
			this.className = className;
			// The base constructor's Set ran before className was known, so it recorded nothing.
			Set("objectId", objectId);
		}

		/// <summary>
		/// Builds an entry from stored values: because _persisted is set first, Set skips values
		/// equal to the empty starting state (nulls), and the flags are then reset so the loaded
		/// entry counts as unchanged.
		/// </summary>
		public NKEntry(String className, Dictionary<String, Object> values) : base(new Dictionary<string, object>())
		{
			this.className = className;
			this._persisted = true;
			foreach (var entry in values)
			{
				Set(entry.Key, entry.Value);
			}
			// Clean up flags
			_hasChanges = false;
			_changes = new Dictionary<string, object>();
			_oldValues = new Dictionary<string, object>();
		}

        /// <summary>
        /// Kept in step with _values by Set; assigning this property directly leaves _values
        /// untouched.
        /// </summary>
        public String objectId
        {
            get;
            set;
        }

		public DateTime? createdAt
		{
			get;
			set;
		}

		public DateTime? updatedAt
		{
			get;
			set;
		}

		public override void Set(String field, Object value)
		{
			// Names missing from the schema, and every name when className is null or empty, are
			// ignored without error.
			if (IsValidFieldName(field))
			{
				var oldValue = Get(field);
				// A persisted entry records only real changes, so setting title "a" over "a" does
				// nothing; an unsaved entry records every call.
				if (!Object.Equals(value, oldValue) || !_persisted)
				{
					// Null is recorded in the changes as DBNull.Value, while _values stores the
					// null itself.
					if (value == null)
					{
						AddChange(field, DBNull.Value);
					}
					else
					{
						AddChange(field, value);
					}
					if (field.Equals("objectId"))
					{
						objectId = (String)value;
						_values [field] = value;
					}
					else if (field.Equals("createdAt"))
					{
						// _values holds the converted DateTime?, not the raw string passed in.
						createdAt = ConvertToDate(value);
						_values[field] = createdAt;
					}
					else if (field.Equals("updatedAt"))
					{
						updatedAt = ConvertToDate(value);
						_values[field] = updatedAt;
					}
					else
					{
						_values [field] = value;
					}
					_hasChanges = true;
				}
			}
		}
			
		public override object Get(String field)
		{
			if (IsValidFieldName(field))
			{
				Object value = null;
				_values.TryGetValue(field, out value);        
				return value;
			}
			else
			{
				return null;
			}
		}

		public async static Task TruncateAsync(String className, NKDbTransaction transaction)
		{
			var tableName = NKPersistence.SharedManager.GetTableNameForClassName(className);
			// Deletes every row of the class's table, inside the given transaction when one is
			// passed.
			var sql = string.Format("DELETE FROM [{0}]",tableName);
			if (transaction != null)
			{
				await NKManager.SharedManager.database.ExecuteNonQueryWithTransactionAsync(sql, transaction);
			}
			else
			{
				await NKManager.SharedManager.database.ExecuteNonQueryAsync(sql);
			}
		}

		protected override String PrimaryKey()
		{
			return "objectId";
		}

		protected override String TableName()
		{
			// ValidClassName throws for an empty or unregistered class name instead of returning
			// false.
			if (ValidClassName())
			{
				return NKPersistence.SharedManager.GetTableNameForClassName(className);
			}
			else
			{
				return null;
			}
		}

		protected override NKDbTable TableSchema()
		{
			if (ValidClassName())
			{
				return NKPersistence.SharedManager.GetTableSchemaForClassName(className);
			}
			else
			{
				return null;
			}
		}

		private DateTime? ConvertToDate(Object value)
		{
			// A null value stays null, so a row without a date stores none.
			if (value == null)
			{
				return null;
			}
			if (value.GetType() == typeof(DateTime))
			{
				return (DateTime)value;
			}
			else
			{
				// Any non-DateTime value is cast to String and parsed as ISO 8601; another type
				// makes the cast throw.
				return DateTimeHelper.ParseISO8601((String)value);
			}
		}

		private bool IsValidFieldName(String field)
		{
			if (string.IsNullOrEmpty(this.className))
			{
				return false;
			}
			else
			{
				return ValidFieldNames().Contains(field);
			}
		}

		private String[] _validFieldNames;
		/// <summary>
		/// Column names are read from the schema once and cached for the life of this entry.
		/// </summary>
		private String[] ValidFieldNames()
		{
			if (_validFieldNames == null)
			{
				_validFieldNames = TableSchema().Keys.ToArray();
				return _validFieldNames;
			}
			else
			{
				return _validFieldNames;
			}
		}

		private bool ValidClassName()
		{
			if (string.IsNullOrEmpty(this.className))
			{
				throw new Exception("Can't save an object locally without a classname");
			}
			if (!NKPersistence.SharedManager.IsValidClassName(this.className))
			{
				throw new Exception("The classname " + this.className + " is not valid or not a registered channel.");
			}
			return true;
		}

		// Retrieve a local object
		public static NKEntry Find(String className, String objectId)
		{
			var tableName = NKPersistence.SharedManager.GetTableNameForClassName(className);
			// The ? placeholder is bound to objectId as a query parameter rather than spliced into
			// the SQL text.
			var query = new NKDbQuery<NKEntry>(tableName).Where("[objectId] = ?", objectId);
			return query.First();
		}

		// Retrieve a local object

		public static async Task<NKEntry> FindAsync(String className, String objectId)
		{
			var tableName = NKPersistence.SharedManager.GetTableNameForClassName(className);
			var query = new NKDbQuery<NKEntry>(tableName).Where("[objectId] = ?", objectId);
            // Same lookup as Find, awaiting FirstAsync instead of blocking on First.
            return await query.FirstAsync();
		}

	}
}
