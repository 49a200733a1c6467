/*
 * Data holders for a form and its fields, filled from XML by DeviceConfig and turned into rows of
 * the device's Forms and FormFields tables.
 */
using System.Collections.Generic;

namespace AldeFen.Common.Devices.Usb
{
	public class SEFormField
	{
		public enum FormFieldType
		{
			TextField=0,
			NumberField,
			PickListField,
		}

		public ushort id;
		public string name;
		public FormFieldType type;
		public bool required;
		public int length;
		public int minValue;
		public int maxValue;
		public List<string> values;
		public string defaultValue;

		public SEFormField()
		{
			values = new List<string>();
		}
		/// <summary>
		/// Form 3, field 7 gives 3 &lt;&lt; 16 | 7 = 196615; a form id of 32768 or more sets the
		/// sign bit and the result is negative.
		/// </summary>
		public int GetUniqueId(ushort formId)
		{
			int uniqueID = formId;			//upper 16 bits are formID
			uniqueID <<= 16;
			return uniqueID | id;			//bottom 16 bits are field Id
		}

		/// <summary>
		/// Matching is case-sensitive, and any unrecognised name, including null, falls back to
		/// TextField.
		/// </summary>
		public static FormFieldType FieldType(string s)
		{
			switch (s)
			{
				case "Text":
					return FormFieldType.TextField;
				case "Number":
					return FormFieldType.NumberField;
				case "PickList":
					return FormFieldType.PickListField;
			}
			//return default
			return FormFieldType.TextField;
		}

	}

	public class SEForm
	{
		public ushort id;
		public string title;
		public string destination;
		public string prefix;
		public string delimiter = ",";
		public List<SEFormField> fields;

		public SEForm()
		{
			fields = new List<SEFormField>();
		}

	}
}
