/*
 * Three database-backed record classes describe channels, the fields each channel has, and the
 * options of select-type fields. Each class keeps its rows in its own table and reads them through
 * NKDbQuery. A channel loads its fields and options on first access and builds lookup maps from
 * them: per field, option id to name and name back to id; field name to type; and field name to
 * reference for relational fields. Fields and options point back to their channel (and field) by
 * id and fetch those records on demand. The channel also turns its field list into a per-channel
 * table schema, choosing a column type for each field type. The cached values are filled once, and
 * nothing in these classes clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlelix {
	/// <summary>
	/// A channel row whose instance members layer lazily built caches over the fields that belong
	/// to it.
	/// </summary>
	internal class NKChannel : NkDbObject {

		public NKChannel (string objectId): base(objectId) {}
		public NKChannel (Dictionary<string, object> values): base(values) {}

		public string objectId { get; set; }

		public string slug { get; set; }

		public DateTime? last_sync { get; set; }

		public int version { get; set; }

		/// <summary>
		/// Descriptors for the three built-in columns. GetFieldWithName creates each one on its
		/// first request and reuses it afterwards.
		/// </summary>
		private NKField _objectIdField;
		private NKField _createdAtField;
		private NKField _updatedAtField;
		/// <summary>
		/// Memoized results of ValidFieldNames and the four Get...Fields methods, computed once
		/// from the data at first call and kept for the object's lifetime.
		/// </summary>
		private string[] _validFieldNames;

		private string[] _selectFieldNames;
		private string[] _multiSelectFieldNames;
		private string[] _belongsToFieldNames;
		private string[] _belongsToManyFieldNames;

		public static string tableName = "RenlelixChannels";
		public static NKDbTable schema = new NKDbTable () {
			{ "objectId", new NKDbColumn ("objectId", "CHAR(24)", true, true)},
			{ "slug", new NKDbColumn ("slug", "VARCHAR") },
			{ "last_sync", new NKDbColumn ("last_sync", "DATETIME") },
			{ "version", new NKDbColumn ("version", "INT") }
		};

		private List<NKField> _fields = null;
		/// <summary>
		/// Queried and materialized with ToList on first access, so the fields table is read once
		/// per channel object; later changes to that table are not seen here.
		/// </summary>
		public List<NKField> fields {
			get {
				if (_fields is null) {
					_fields = NKField.GetAllFieldsForChannel (this).ToList();
				}
				return _fields;
			}
		}
	
		private IEnumerable<NKFieldOption> _options = null;
		/// <summary>
		/// Holds every option of the channel regardless of field. CacheFieldOptions does not use
		/// it; it reads each field's own options instead.
		/// </summary>
		public IEnumerable<NKFieldOption> options {
			get {
				if (_options is null) {
					_options = NKFieldOption.GetAllOptionsForChannel (this).ToList();
				}
				return _options;
			}
		}

		private IDictionary<string, IDictionary<string, string>> _optionsCache = null;
		/// <summary>
		/// Maps each field name to a map of option objectId to option name. The first read runs
		/// CacheFieldOptions, which also fills the inverse map.
		/// </summary>
		private IDictionary<string, IDictionary<string, string>> optionsCache {
			get {
				if (_optionsCache is null) {
					CacheFieldOptions ();
				}
				return _optionsCache;
			}
		}

		private IDictionary<string, IDictionary<string, string>> _inverseOptionsCache = null;
		/// <summary>
		/// Maps each field name to a map of option name to objectId. If two options of one field
		/// share a name, the later one in position order wins.
		/// </summary>
		private IDictionary<string, IDictionary<string, string>> inverseOptionsCache {
			get {
				if (_inverseOptionsCache is null) {
					CacheFieldOptions ();
				}
				return _inverseOptionsCache;
			}
		}

		private IDictionary<string, string> _referencesCache = null;
		/// <summary>
		/// Filled by CacheFields together with fieldTypesCache, so reading either one builds both.
		/// </summary>
		private IDictionary<string, string> referencesCache {
			get {
				if (_referencesCache is null) {
					CacheFields ();
				}
				return _referencesCache;
			}
		}

		private IDictionary<string, string> _fieldTypesCache = null;
		private IDictionary<string, string> fieldTypesCache {
			get {
				if (_fieldTypesCache is null) {
					CacheFields ();
				}
				return _fieldTypesCache;
			}
		}

		public static NKChannel Find(string objectId) {
			// The id is passed as a bound parameter of the where clause, not spliced into the SQL
			// text.
			NKDbQuery<NKChannel> query = new NKDbQuery<NKChannel> (tableName).Where("[objectId] = ?", objectId);
			return query.First ();
		}

		public static NKChannel FindBySlug(string slug) {
			NKDbQuery<NKChannel> query = new NKDbQuery<NKChannel> (tableName).Where("[slug] = ?", slug);
			return query.First ();
		}

		public static IEnumerable<NKChannel> GetAllChannels() {
			NKDbQuery<NKChannel> query = new NKDbQuery<NKChannel> (tableName);
			return query.All ();
		}

		public static async System.Threading.Tasks.Task<IEnumerable<NKChannel>> GetAllChannelsAsync() {
			NKDbQuery<NKChannel> query = new NKDbQuery<NKChannel> (tableName);
			return await query.AllAsync ();
		}

		public static IEnumerable<NKChannel> GetAllChannelIds() {
			// Only restricts the selected columns to objectId, so these objects are meant for
			// their ids.
			NKDbQuery<NKChannel> query = new NKDbQuery<NKChannel> (tableName).Only ("objectId");
			return query.All ();
		}

		public string GetChannelTableName() {
			// The per-channel table name is "NK" followed by the slug passed through the Camelize
			// extension.
			return $"NK{slug.Camelize()}";
		}

		public NKDbTable GetChannelTableSchema() {
			// Starts with four fixed columns and adds one column per field, keyed by field name. A
			// field whose name matches a fixed column replaces that column's definition, because
			// the indexer overwrites.
			NKDbTable channelSchema = new NKDbTable () {
				{ "objectId", new NKDbColumn ("objectId", "CHAR(24)", true, true)},
				{ "createdAt", new NKDbColumn ("createdAt", "DATETIME") },
				{ "updatedAt", new NKDbColumn ("updatedAt", "DATETIME") },
				{ "_acl", new NKDbColumn ("_acl", "NVARCHAR") },
			};
			foreach (var field in fields) {
				channelSchema [field.name] = new NKDbColumn (field.name, field.databaseType);
			}
			return channelSchema;
		}

		public NKField GetFieldWithName(string name) {
			// The three built-in names get descriptors that are not rows in the fields table.
			// Their keys use the same "{objectId}-{name}" format as CalculatePrimaryKey, so
			// channel "abc" gives "abc-createdAt". Any other name is searched in fields, and
			// List.Find returns null when none matches.
			switch (name) {
			case "objectId":
				return _objectIdField ?? (_objectIdField = new NKField(new Dictionary<String, object> {
						{"primaryKey", $"{objectId}-objectId"},
						{"channelId", $"{objectId}"},
						{"name", "objectId"},
						{"required", true },
						{"type", "string"}
					}));
				case "createdAt":
					return _createdAtField ?? (_createdAtField = new NKField(new Dictionary<String, object> {
						{"primaryKey", $"{objectId}-createdAt"},
						{"channelId", $"{objectId}"},
						{"name", "createdAt"},
						{"required", true },
						{"type", "date_time"}
					}));
				case "updatedAt":
					return _updatedAtField ?? (_updatedAtField = new NKField(new Dictionary<String, object> {
						{"primaryKey", $"{objectId}-updatedAt"},
						{"channelId", $"{objectId}"},
						{"name", "updatedAt"},
						{"required", true },
						{"type", "date_time"}
					}));
			}
			return fields.Find(element => element.name == name);
		}

		public bool IsValidFieldName(string field) {
			// Does a linear Contains over the memoized array.
			return ValidFieldNames().Contains (field);
		}

		/// <summary>
		/// Names accepted as valid that have no column in the schema. Only the "customers" slug has
		/// any.
		/// </summary>
		public string[] NonDatabaseFields () {
			switch (slug) {
			case "customers":
				return new string[] { "password", "password_confirmation", "current_password" };
			default:
				return new string[] {};
			}
		}

		public string[] ValidFieldNames() {
			// Takes the column names that the persistence manager reports for the slug, not for
			// GetChannelTableName, and appends NonDatabaseFields.
			if (_validFieldNames is null) {
				NKDbTable schema = NKPersistence.SharedManager.GetTableSchemaForClassName (slug);
				List<String> validFieldNames = schema.Keys.ToList ();
				validFieldNames.AddRange (NonDatabaseFields());
				_validFieldNames = validFieldNames.ToArray ();
				return _validFieldNames;
			} else {
				return _validFieldNames;
			}
		}

		public string[] GetSelectFields() {
			if (_selectFieldNames is null) {
				// Type matching is exact and case-sensitive. The three methods below differ only
				// in the type string they filter on.
				_selectFieldNames = fields.Where(s => s.type == "select").Select(s => s.name).ToArray();
				return _selectFieldNames;
			} else {
				return _selectFieldNames;
			}
		}

		public string[] GetMultiSelectFields() {
			if (_multiSelectFieldNames is null) {
				_multiSelectFieldNames = fields.Where(s => s.type == "multi_select").Select(s => s.name).ToArray();
				return _multiSelectFieldNames;
			} else {
				return _multiSelectFieldNames;
			}
		}

		public string[] GetBelongsToFields() {
			if (_belongsToFieldNames is null) {
				_belongsToFieldNames = fields.Where(s => s.type == "belongs_to").Select(s => s.name).ToArray();
				return _belongsToFieldNames;
			} else {
				return _belongsToFieldNames;
			}
		}

		public string[] GetBelongsToManyFields() {
			if (_belongsToManyFieldNames is null) {
				_belongsToManyFieldNames = fields.Where(s => s.type == "belongs_to_many").Select(s => s.name).ToArray();
				return _belongsToManyFieldNames;
			} else {
				return _belongsToManyFieldNames;
			}
		}

		public string GetFieldOptionValue(string fieldName, string optionId) {
			// Returns null when the field has no option map (it is not a select type, or the name
			// is unknown) and when optionId is null or unknown. The null check matters because
			// Dictionary.TryGetValue throws on a null key.
			IDictionary<string, string> fieldCache = null;
			string value = null;
			optionsCache.TryGetValue (fieldName, out fieldCache);
			if (fieldCache != null && optionId != null) {
				fieldCache.TryGetValue (optionId, out value);
			}
			return value;
		}

		public IEnumerable<string> GetPossibleFieldOptionValues(string fieldName) {
			// Returns the cached dictionary's live Values collection. A field with no option map
			// gives null, not an empty sequence.
			IDictionary<string, string> fieldCache = null;
			IEnumerable<string> values = null;
			optionsCache.TryGetValue (fieldName, out fieldCache);
			if (fieldCache != null) {
				values = fieldCache.Values;
			}
			return values;
		}

		public string GetFieldOptionId(string fieldName, string optionValue) {
			// The inverse of GetFieldOptionValue, using the name-to-id map; the same null rules
			// apply.
			IDictionary<string, string> fieldCache = null;
			string optionId = null;
			inverseOptionsCache.TryGetValue (fieldName, out fieldCache);
			if (fieldCache != null && optionValue != null) {
				fieldCache.TryGetValue(optionValue, out optionId);
			}
			return optionId;
		}

		public IEnumerable<string> GetPossibleFieldOptionIds(string fieldName) {
			// Returns the option ids as the live Keys collection, or null for a field with no
			// option map.
			IDictionary<string, string> fieldCache = null;
			IEnumerable<string> optionIds = null;
			optionsCache.TryGetValue (fieldName, out fieldCache);
			if (fieldCache != null) {
				optionIds = fieldCache.Keys;
			}
			return optionIds;
		}

		public string GetReferenceClassName(string fieldName) {
			// Only relational fields have entries here, so attribute fields give null. Select
			// types count as relational, so they have an entry too.
			string referenceClassName = null;
			referencesCache.TryGetValue (fieldName, out referenceClassName);
			return referenceClassName;
		}

		public string GetFieldType(string fieldName) {
			// The built-in objectId, createdAt and updatedAt are not in fields, so they give null
			// here even though GetFieldWithName returns descriptors for them.
			string fieldType = null;
			fieldTypesCache.TryGetValue (fieldName, out fieldType);
			return fieldType;
		}

		private void CacheFieldOptions() {
			// Builds both maps in locals and assigns them only at the end, so an exception partway
			// through leaves both caches unset. Every select-type field gets a map even with no
			// options, so its lookups return empty collections instead of null. Each field.options
			// read runs one query per select field.
			IDictionary<string, IDictionary<string, string>> fieldsCache = new Dictionary<string, IDictionary<string, string>>();
			IDictionary<string, IDictionary<string, string>> inverseFieldsCache = new Dictionary<string, IDictionary<string, string>>();

			foreach (var field in fields) {
				if (!field.IsTypeWithOptions ()) {
					continue;
				}

				// Two fields with the same name share one map, so their options merge.
				if (!fieldsCache.ContainsKey (field.name)) {
					fieldsCache [field.name] = new Dictionary<string, string> ();
				}

				if (!inverseFieldsCache.ContainsKey (field.name)) {
					inverseFieldsCache [field.name] = new Dictionary<string, string> ();
				}

				IDictionary<string, string> fieldCache = fieldsCache[field.name];
				IDictionary<string, string> inverseFieldCache = inverseFieldsCache[field.name];

				// Options arrive ordered by position, and any repeated id or name is overwritten
				// by the later option.
				foreach (var option in field.options) {
					fieldCache [option.objectId] = option.name;
					inverseFieldCache [option.name] = option.objectId;
				}
			}

			_optionsCache = fieldsCache;
			_inverseOptionsCache = inverseFieldsCache;
		}

		private void CacheFields() {
			// Two fields with the same name leave the last one's type and reference.
			_referencesCache = new Dictionary<string, string> ();
			_fieldTypesCache = new Dictionary<string, string> ();

			foreach (var field in fields) {

				_fieldTypesCache [field.name] = field.type;

				if (field.IsRelationalType ()) {
					_referencesCache [field.name] = field.reference;
				}
			}
		}

		/// <summary>
		/// These three overrides tell the base class which key column, table and schema this record
		/// uses.
		/// </summary>
		protected override string PrimaryKey() {
			return "objectId";
		}

		protected override string TableName() {
			return tableName;
		}

		protected override NKDbTable	TableSchema() {
			return schema;
		}
	}

	/// <summary>
	/// A field row keyed by the composite string "{channelObjectId}-{name}".
	/// </summary>
	internal class NKField : NkDbObject {
		public NKField (Dictionary<string, object> values): base(values) {}

		// First use constructor to set primaryKey
		public NKField(NKChannel channel, string primaryKey) : base(primaryKey) {
			// The channel argument is used only to copy its objectId into channelId through the
			// base class's Set.
			Set ("channelId", channel.objectId);
		}

		public string primaryKey { get; set; }

		/// <summary>
		/// For channel objectId "c1" and name "price", this returns "c1-price".
		/// </summary>
		public static string CalculatePrimaryKey(NKChannel channel, string name) {
			return $"{channel.objectId}-{name}";
		}

		public string channelId { get; set; }

		public string name { get; set; }

		public string reference { get; set; }

		public static string tableName = "RenlelixFields";
		public static NKDbTable schema = new NKDbTable () {
			{ "primaryKey", new NKDbColumn ("primaryKey", "VARCHAR", true, true)},
			{ "channelId", new NKDbColumn ("channelId", "VARCHAR", true) },
			{ "name", new NKDbColumn ("name", "NVARCHAR") },
			{ "reference", new NKDbColumn ("reference", "VARCHAR") },
			{ "type", new NKDbColumn ("type", "VARCHAR") },
			{ "required", new NKDbColumn ("required", "BOOLEAN") },
		};

		public string type { get; set; }

		public bool required { get; set; }

		private NKChannel _channel = null;
		/// <summary>
		/// Returns null whenever channelId is null. If Find yields nothing, the lookup runs again
		/// on the next access, because _channel stays null.
		/// </summary>
		public NKChannel channel {
			get {
				if (_channel is null && channelId != null) {
					_channel = NKChannel.Find(channelId);
				}
				return _channel;
			}
		}

		private List<NKFieldOption> _options = null;
		/// <summary>
		/// Loaded once, in position order, through GetAllOptionsForField.
		/// </summary>
		public List<NKFieldOption> options {
			get {
				if (_options is null) {
					_options = NKFieldOption.GetAllOptionsForField (this).ToList();
				}
				return _options;
			}
		}

		/// <summary>
		/// selectTypes is a subset of relationalTypes, so every type with options is also
		/// relational. "customer" is relational but has no options.
		/// </summary>
		private static readonly string[] selectTypes = new string[] { "select", "multi_select" };
		private static readonly string[] relationalTypes = new string[] { "belongs_to", "belongs_to_many", "customer", "select", "multi_select" };

		public static NKField Find(string primaryKey) {
			NKDbQuery<NKField> query = new NKDbQuery<NKField> (tableName).Where("[primaryKey] = ?", primaryKey);
			return query.First ();
		}

		public static IEnumerable<NKField> GetAllFields() {
			NKDbQuery<NKField> query = new NKDbQuery<NKField> (tableName);
			return query.All ();
		}

		public static IEnumerable<NKField> GetAllFieldIds() {
			NKDbQuery<NKField> query = new NKDbQuery<NKField> (tableName).Only ("primaryKey");
			return query.All ();
		}

		public static IEnumerable<NKField> GetAllFieldsForChannel(NKChannel channel) {
			string channelId = channel.objectId;
			NKDbQuery<NKField> query = new NKDbQuery<NKField> (tableName).Where("[channelId] = ?", channelId);
			return query.All ();
		}

		public bool IsTypeWithOptions() {
			return selectTypes.Contains (type);
		}

		public bool IsRelationalType() {
			return relationalTypes.Contains (type);
		}

		/// <summary>
		/// The exact complement of IsRelationalType, so a null or unknown type counts as an
		/// attribute.
		/// </summary>
		public bool IsAttributeType() {
			return !relationalTypes.Contains (type);
		}

		public string databaseType {
			// Unknown and null types fall back to NVARCHAR. Single references are stored as
			// CHAR(24), the width of the objectId columns. Multi-valued types such as multi_select
			// and belongs_to_many are stored as NVARCHAR. "time" shares DATETIME with "date_time".
			get {
				switch (type) {
				case "string":
				case "email":
				case "file":
				case "multi_select":
				case "belongs_to_many":
				case "calculated":
				case "gallery":
					return "NVARCHAR";
				case "text":
					return "NTEXT";
				case "belongs_to":
				case "select":
				case "customer":
					return "CHAR(24)";
				case "boolean":
					return "BOOLEAN";
				case "date":
					return "DATE";
				case "time":
				case "date_time":
					return "DATETIME";
				case "integer":
					return "INTEGER";
				case "float":
					return "FLOAT";
				default:
					return "NVARCHAR";
				}
			}
		}

		protected override string PrimaryKey() {
			return "primaryKey";
		}

		protected override string TableName() {
			return tableName;
		}

		protected override NKDbTable	TableSchema() {
			return schema;
		}
	}

	/// <summary>
	/// An option row for a select-type field. It holds both its field's key and its channel's id,
	/// so it can be queried by either.
	/// </summary>
	internal class NKFieldOption : NkDbObject {
		public NKFieldOption (Dictionary<string, object> values): base(values) {}
		/// <summary>
		/// Copies the field's primaryKey and channelId, so both the field and the channel lookups
		/// below will find this option.
		/// </summary>
		public NKFieldOption (NKField field, string objectId): base(objectId) {
			Set ("fieldId", field.primaryKey);
			Set ("channelId", field.channelId);
		}

		public string objectId { get; set; }

		public string slug { get; set; }

		public string name { get; set; }

		public int position { get; set; }

		public string channelId { get; set; }

		public string fieldId { get; set; }

		public static string tableName = "RenlelixFieldOptions";
		public static NKDbTable schema = new NKDbTable () {
			{ "objectId", new NKDbColumn ("objectId", "CHAR(24)", true, true)},
			{ "channelId", new NKDbColumn ("channelId", "CHAR(24)", true) },
			{ "fieldId", new NKDbColumn ("fieldId", "VARCHAR", true) },
			{ "slug", new NKDbColumn ("slug", "VARCHAR") },
			{ "name", new NKDbColumn ("name", "NVARCHAR") },
			{ "position", new NKDbColumn ("position", "INT") }
		};

		private NKChannel _channel = null;
		/// <summary>
		/// Loaded on first access; if channelId is null, this returns null.
		/// </summary>
		public NKChannel channel {
			get {
				if (_channel is null && channelId != null) {
					_channel = NKChannel.Find (channelId);
				}
				return _channel;
			}
		}

		private NKField _field = null;
		/// <summary>
		/// Resolved through NKField.Find by the composite fieldId key; if fieldId is null, this
		/// returns null.
		/// </summary>
		public NKField field {
			get {
				if (_field is null && fieldId != null) {
					_field = NKField.Find (fieldId);
				}
				return _field;
			}
		}

		protected override string PrimaryKey() {
			return "objectId";
		}

		protected override string TableName() {
			return tableName;
		}

		protected override NKDbTable	TableSchema() {
			return schema;
		}

		public static NKFieldOption Find(string primaryKey) {
			NKDbQuery<NKFieldOption> query = new NKDbQuery<NKFieldOption> (tableName).Where("[objectId] = ?", primaryKey);
			return query.First ();
		}

		public static IEnumerable<NKFieldOption> GetAllOptions() {
			NKDbQuery<NKFieldOption> query = new NKDbQuery<NKFieldOption> (tableName);
			return query.All ();
		}

		public static IEnumerable<NKFieldOption> GetAllOptionIds() {
			NKDbQuery<NKFieldOption> query = new NKDbQuery<NKFieldOption> (tableName).Only ("objectId");
			return query.All ();
		}

		public static IEnumerable<NKFieldOption> GetAllOptionsForField(NKField field) {
			string fieldId = field.primaryKey;
			// Sorted by position, which sets the overwrite order in CacheFieldOptions; the
			// per-channel query below has no ordering.
			NKDbQuery<NKFieldOption> query = new NKDbQuery<NKFieldOption> (tableName).Where("[fieldId] = ?", fieldId).OrderBy("position");
			return query.All ();
		}

		public static IEnumerable<NKFieldOption> GetAllOptionsForChannel(NKChannel channel) {
			string channelId = channel.objectId;
			NKDbQuery<NKFieldOption> query = new NKDbQuery<NKFieldOption> (tableName).Where("[channelId] = ?", channelId);
			return query.All ();
		}
	}
}
