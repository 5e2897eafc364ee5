using System;
using System.Globalization;

namespace Belrovik.Sybedor.Communication
{
	/// <summary>
	/// A struct, so each copy carries its own field values; setters change only that copy.
	/// </summary>
	public struct DataField
	{
		#region Private Members

		private string id;
		private string name;
		private string description;
		private System.Type valueType;
		private int maxLength;
		private bool readOnly;
		private object defaultValue;
		#endregion
		#region Constructors

		public DataField(string id, string name, string description, string valueType, int maxLength, bool readOnly, string defaultValue)
		{
			this.id = id;
			this.name = name;
			this.description = description;
			// The type name is prefixed with "System." so only framework types such as "Int32" or
			// "String" resolve; an unknown name yields null instead of throwing.
			this.valueType = System.Type.GetType("System." + valueType, false);
			this.maxLength = maxLength;
			this.readOnly = readOnly;
			
			// A null defaultValue throws here; an empty string leaves the default null rather than
			// converting it.
			if (defaultValue.Length > 0)
			{
				// A cloned culture keeps the current culture untouched while forcing "." as
				// decimal separator, so "12.50" parses as 12.5 in any locale.
				CultureInfo cult = (CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
				cult.NumberFormat.NumberDecimalSeparator = ".";
				// With no group separator, text such as "1,000" does not parse as one thousand.
				cult.NumberFormat.NumberGroupSeparator = "";
				// Throws if valueType is null or the text cannot be converted to that type.
				this.defaultValue = System.Convert.ChangeType(defaultValue, this.valueType, cult);
			}
			else
			{
				this.defaultValue = null;
			}
		}

		#endregion
		#region Overriden methods

		/// <summary>
		/// Get the name of this field.
		/// </summary>
		/// <returns>The field name.</returns>
		public override string ToString()
		{
			return name;
		}

		#endregion
		#region Properties

		#region ID

		/// <summary>
		/// Gets or sets the assigned field ID .
		/// </summary>
		public string ID
		{
			get{return this.id;}
			set{this.id = value;}
		}

		#endregion

		#region Name

		/// <summary>
		/// Gets or sets the assigned field name.
		/// </summary>
		public string Name
		{
			get{return name;}
			set{name = value;}
		}

		#endregion

		#region Description

		/// <summary>
		/// Gets or sets the description of the field.
		/// </summary>
		public string Description
		{
			get{return description;}
			set{description = value;}
		}

		#endregion

		#region ValueType

		/// <summary>
		/// Gets or sets the value type of the data field.
		/// </summary>
		public System.Type ValueType
		{
			get{return this.valueType;}
			set{this.valueType = value;}
		}

		#endregion

		#region MaxLength

		/// <summary>
		/// Gets or sets the maximum length of all string values.
		/// </summary>
		public int MaxLength
		{
			get{return maxLength;}
			set{maxLength = value;}
		}

		#endregion

		#region ReadOnly

		/// <summary>
		/// Gets or sets the readonly status of the field.
		/// </summary>
		public bool ReadOnly
		{
			get{return readOnly;}
			set{readOnly =value;}
		}

		#endregion

		#region DefaultValue

		/// <summary>
		/// Gets or sets the default value as an object.
		/// </summary>
		public object DefaultValue
		{
			get{return this.defaultValue;}
			set{this.defaultValue = value;}
		}

		#endregion
		#endregion
	}
}
