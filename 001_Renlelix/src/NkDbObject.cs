/*
 * Gives record classes change tracking over their public properties, reached by field name through
 * reflection, and writes those changes to the shared manager's database as parameterized SQL. Set
 * records each changed field and the value it replaced. Save drops tracked fields that are not
 * table columns, builds an INSERT for new records or an UPDATE keyed by the stored primary key,
 * runs it, and clears the tracking. Destroy deletes by the stored key and marks the record
 * unpersisted. Subclasses supply the key name, table name and schema, and the async methods mirror
 * the sync ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Renlelix
{
	abstract class NkDbObject
	{
		#region Vars
		public bool synced;

		/// <summary>
		/// True once a row is known to exist; it chooses UPDATE over INSERT and gates Destroy.
		/// </summary>
		protected bool _persisted;
		protected bool _hasChanges;
		/// <summary>
		/// Per field, the value held before its first change since the last save or load; null
		/// after a reset until AddChange recreates it.
		/// </summary>
		protected Dictionary<string, object> _oldValues;
		/// <summary>
		/// Field to new value, with null stored as DBNull; its key order also fixes the column
		/// order of the SQL and its parameters.
		/// </summary>
		protected Dictionary<string, object> _changes;
		#endregion

		#region Init
        /// <summary>
        /// PrimaryKey() runs here, before any subclass constructor body. Because _persisted is
        /// still false, Set records the key even if it equals the property's default.
        /// </summary>
        public NkDbObject(string objectId)
        {
        	Set(PrimaryKey(), objectId);
        	_persisted = false;
        	_hasChanges = true;
        }

        public NkDbObject(Dictionary<string, object> values)
        {
        	// Set before the loop so that values equal to a property's current value, such as null
        	// or DBNull over a null property, record no change.
        	_persisted = true;
        	
        	foreach (var item in values)
        	{
        		Set(item.Key, item.Value);
        	}
        	
        	// Loaded values count as stored, so the tracking from the loop is discarded.
        	_hasChanges = false;
        	_changes = new Dictionary<string, object>();
        	_oldValues = new Dictionary<string, object>();
        }
        #endregion

        #region Abstract Methods
        protected abstract string PrimaryKey();
        protected abstract string TableName();
        protected abstract NKDbTable TableSchema();
        #endregion

        #region Public Methods
        public virtual void Set(string field, object value)
        {
			PropertyInfo property = this.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance);

			if (null != property && property.CanWrite)
			{
				var currentValue = Get(field);
				// An unpersisted record tracks every assignment, even an unchanged one.
				if (ValueHasChanged(value, currentValue) || !_persisted)
				{
					// AddChange runs before SetValue so it can read the old property value.
					if (value == null)
						AddChange(field, DBNull.Value);
					else
						AddChange(field, value);

					_hasChanges = true;

					property.SetValue(this, value, null);
				}
			}
        }

		bool ValueHasChanged(object value, object existingValue)
		{
			// A DBNull written over a null property is treated as no change.
			if (value == DBNull.Value && existingValue == null)
				return false;

			// object.Equals compares boxed types too, so a boxed int 5 against a boxed long 5
			// counts as changed.
			if (!Equals (value, existingValue)) {
				return true;
			}

			return false;
		}

        public virtual object Get(string field)
		{
			PropertyInfo property = this.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance);
			
			if(null != property)
			{
				return property.GetValue(this);
			}
			
			return null;
		}
		
		public virtual T Get<T>(string field)
		{
			var value = Get(field);
			if (value != null)
			{
				try
				{
					// Only an InvalidCastException yields default(T); other conversion failures
					// propagate to the caller. A nullable T converts to its underlying type.
					return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
				}
				catch(InvalidCastException)
				{
					return default(T);
				}
			}
			return default(T);
		}
		
		public bool Save()
		{
			return Save(null);
		}
		
		public bool Save(NKDbTransaction transaction)
		{
			if (_hasChanges)
			{
				// Must run before GetSqlForSaving: it removes non-column keys from _changes, which
				// both the SQL and the parameters enumerate in the same order.
				var parameters = GetParamsForSaving();
				if (_changes.Count == 0)
				{
					// Only keys that are no columns had changed, so there is nothing to write.
					ResetChanges();
					return false;
				}
				var sql = GetSqlForSaving();
				if (transaction != null)
				{
					NKManager.SharedManager.database.ExecuteNonQueryWithTransaction(sql, transaction, parameters.ToArray());
				}
				else
				{
					NKManager.SharedManager.database.ExecuteNonQuery(sql, parameters.ToArray());
				}
				// After a reset _hasChanges is false, so a second Save without a new Set returns
				// false.
				ResetChanges();
				_persisted = true;
				return true;
			}
			
			return false;
		}
		
		public void Destroy()
		{
			Destroy(null);
		}
		
		public void Destroy(NKDbTransaction transaction)
		{
			if (_persisted)
			{
				var primaryKey = PrimaryKey();
				var sql = GetSqlForDeleting();
				if (transaction != null)
				{
					// Uses the stored key, so an unsaved key change still deletes the original
					// row.
					NKManager.SharedManager.database.ExecuteNonQueryWithTransaction(sql, transaction, StoredValue(primaryKey));
				}
				else
				{
					NKManager.SharedManager.database.ExecuteNonQuery(sql, StoredValue(primaryKey));
				}
				
				ResetChanges();
				_persisted = false;
			}
		}
		
		public async Task<bool> SaveAsync()
		{
			return await SaveAsync(null);
		}
		
		public async Task<bool> SaveAsync(NKDbTransaction transaction)
		{
			if (_hasChanges)
			{
				var parameters = GetParamsForSaving();
				if (_changes.Count == 0)
				{
					ResetChanges();
					return false;
				}
				var sql = GetSqlForSaving();
				if (transaction != null)
				{
					await NKManager.SharedManager.database.ExecuteNonQueryWithTransactionAsync(sql, transaction, parameters.ToArray());
				}
				else
				{
					await NKManager.SharedManager.database.ExecuteNonQueryAsync(sql, parameters.ToArray());
				}
				ResetChanges();
				_persisted = true;
				return true;
			}
			
			return false;
		}
		
		public async Task DestroyAsync()
		{
			await DestroyAsync(null);
		}
		
		public async Task DestroyAsync(NKDbTransaction transaction)
		{
			if (_persisted)
			{
				var primaryKey = PrimaryKey();
				var sql = GetSqlForDeleting();
				if (transaction != null)
				{
					await NKManager.SharedManager.database.ExecuteNonQueryWithTransactionAsync(sql, transaction, StoredValue(primaryKey));
				}
				else
				{
					await NKManager.SharedManager.database.ExecuteNonQueryAsync(sql, StoredValue(primaryKey));
				}
				
				ResetChanges();
				_persisted = false;
			}
		}
		#endregion

		#region Private Methods
		string GetSqlForSaving()
		{
			var tableName = TableName();

			if (_persisted)
			{
				var primaryKey = PrimaryKey();
				// For example, Users with changes Name and Age and key Id gives "UPDATE [Users]
				// SET [Name] = ?, [Age] = ? WHERE [Id] = ?".
				var updateExpressions = string.Join(", ", _changes.Keys.Select(s => "[" + s + "] = ?").ToArray());
				
				return string.Format("UPDATE [{0}] SET {1} WHERE [{2}] = ?", tableName, updateExpressions, primaryKey);
			}

			// The key column is inserted only if it is in _changes, as it is for a record built
			// from an id.
			var questionMarks = string.Join(", ", _changes.Keys.Select(s => "?").ToArray());
			var queryValues = string.Join(", ", _changes.Keys.Select(s => "[" + s + "]").ToArray());
			return string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, queryValues, questionMarks);
		}

		string GetSqlForDeleting()
		{
			var tableName = TableName();
			var primaryKey = PrimaryKey();
			return string.Format("DELETE FROM [{0}] WHERE [{1}] = ?;", tableName, primaryKey);
		}
		
		IEnumerable<object> GetParamsForSaving()
		{
			var parameters = new List<object>();
			
			var columns = TableSchema().Keys.ToArray();
			
			// ToList copies the keys so entries can be removed while looping.
			foreach (var item in _changes.Keys.ToList())
			{
				if (!columns.Contains(item))
				{
					_changes.Remove(item);
				}
				else
				{
					// The parameter is the current property value, read through Get, not the value
					// kept in _changes.
					parameters.Add(Get(item));
				}
			}
			
			// The UPDATE's trailing WHERE placeholder takes the key last, matching the SQL text.
			if (_persisted)
			{
				var primaryKey = PrimaryKey();
				parameters.Add(StoredValue(primaryKey));
			}
			
			return parameters;
		}

		/// <summary>
		/// The value the field has in the stored row: a changed field gives the value it had when
		/// the record was loaded or last saved, so a changed key still matches its row.
		/// </summary>
		object StoredValue(string field)
		{
			return _oldValues != null && _oldValues.ContainsKey(field) ? _oldValues[field] : Get(field);
		}

		protected void AddChange(string field, object value)
		{
			if (_changes == null)
				_changes = new Dictionary<string, object>();
			
			if (_oldValues == null)
				_oldValues = new Dictionary<string, object>();
			
			// Captures the value before the property is overwritten; Set calls this before
			// SetValue. Only the first change of a field since the last save records it, so the
			// stored value is kept.
			if (!_oldValues.ContainsKey(field))
				_oldValues[field] = Get(field);
			_changes[field] = value;
		}

		void ResetChanges()
		{
			// Nulled rather than cleared; AddChange recreates both dictionaries on the next
			// change.
			_changes = null;
			_oldValues = null;
			_hasChanges = false;
		}
		#endregion
	}
}
