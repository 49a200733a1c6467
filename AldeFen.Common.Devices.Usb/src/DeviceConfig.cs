/*
 * Holds a device's settings, configuration, sync data, contacts and forms in memory, and moves
 * them between an XML file and the device's tables. Load reads table elements under the root, each
 * marked by a tableName attribute, and LoadForms then fills the form list. Store writes the
 * non-form tables back in the same shape. ApplyUpdates pushes each collection to the device one
 * line at a time, after GetTable has resolved the table and its version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using inReach.Sync;
using static Common.Devices.Sync.inReachSE;

namespace AldeFen.Common.Devices.Usb
{
	public class DeviceConfig
	{
		//keys are column names
		public Dictionary<string, string> settings = new Dictionary<string,string>();
		public Dictionary<string, string> configuration = new Dictionary<string,string>();
		public Dictionary<string, string> syncData = new Dictionary<string, string>();
		public List<string> contacts = new List<string>();
		public List<SEForm> forms = new List<SEForm>();

		/// <summary>
		/// These tag each table in the stored XML and must equal the version GetTable resolves for
		/// that table, or ApplyUpdates throws; Load never reads them back from the file.
		/// </summary>
		int settingsVersion = 1;
		int configurationVersion = 1;
		int contactsVersion = 3;
		int syncDataVersion = 1;
		int formsVersion = 1;
		int fieldsVersion = 1;

		public DeviceConfig()
		{
		}

		public bool Load(string fileName)
		{
			//clear and create new structure
			settings.Clear();
			configuration.Clear();
			syncData.Clear();
			contacts.Clear();
			forms.Clear();

			// A table element without a tableName attribute throws midway, leaving the
			// just-cleared collections partly filled.
			XDocument doc = XDocument.Load(fileName);
			foreach (XElement table in doc.Root.Elements())
			{
				string tableName = GetAttributeOrThrow(table, "tableName");
				Dictionary<string, string> dict = null;
				List<string> list = null;
				// Names are compared lowercased; any other table, Forms included, leaves dict and
				// list null and its entries are skipped here.
				if (tableName.ToLower().Equals("settings")) dict = settings;
				else if (tableName.ToLower().Equals("configuration")) dict = configuration;
				else if (tableName.ToLower().Equals("contacts")) list = contacts;
				else if (tableName.ToLower().Equals("syncdata")) dict = syncData;

				foreach (XElement entry in table.Elements())
				{
					// A repeated key overwrites the earlier value, so the last entry in the file
					// wins.
					if (dict != null)
						dict[GetAttributeOrThrow(entry, "key")] = entry.Value;
					else if (list != null)
						list.Add(entry.Value);
				}
			}


			LoadForms(doc, forms);
			return true;
		}

		/// <summary>
		/// Only elements named exactly "form" inside a Forms table become SEForm objects; names
		/// below them are matched lowercased and unknown ones are ignored. Ids and limits go
		/// through Convert, so non-numeric or out-of-range text throws.
		/// </summary>
		public bool LoadForms(XDocument doc, List<SEForm> forms)
		{
			foreach (XElement table in doc.Root.Elements())
			{
				if (GetAttributeOrThrow(table, "tableName").ToLower().Equals("forms"))
				{
					foreach (XElement form in table.Elements())
					{
						if (form.Name.ToString().Equals("form"))
						{
							SEForm newForm = new SEForm();
							forms.Add(newForm);

							newForm.id = System.Convert.ToUInt16(GetAttributeOrThrow(form, "id"));
							foreach (XElement formElement in form.Elements())
							{
								switch (formElement.Name.ToString().ToLower())
								{
									case "title": newForm.title = formElement.Value; break;
									case "destination": newForm.destination = formElement.Value; break;
									case "prefix": newForm.prefix = formElement.Value; break;
									case "delimiter": newForm.delimiter = formElement.Value; break;
									case "field":
										SEFormField field = new SEFormField();
										newForm.fields.Add(field);
										field.id = System.Convert.ToUInt16(GetAttributeOrThrow(formElement, "id"));

										foreach (XElement fieldElement in formElement.Elements())
										{
											string fieldValue = fieldElement.Value;
											switch (fieldElement.Name.ToString().ToLower())
											{
												case "name": field.name = fieldValue; break;
												case "type": field.type = SEFormField.FieldType(fieldValue); break;
												case "length": field.length = System.Convert.ToInt32(fieldValue); break;
												case "required":
													// Only the exact text "Y" marks a field required;
													// "y" or "Yes" leave it optional.
													field.required = fieldValue.Equals("Y");
													break;
												case "default": field.defaultValue = fieldValue; break;
												case "min": field.minValue = System.Convert.ToInt32(fieldValue); break;
												case "max": field.maxValue = System.Convert.ToInt32(fieldValue); break;
												case "value":
													//sanitize the values before passing them to the main device for storage
													fieldValue = fieldValue.Replace(",", "-");
													// ApplyUpdates later joins the values with commas
													// into one column, so a value "A,B" is kept as "A-B"
													// and adds no separator of its own.
													field.values.Add(fieldValue);
													break;
											}
										}
										break;
								}
							}

						}
					}
				}
			}


			return true;
		}

		/// <summary>
		/// An attribute that is present but empty returns an empty string rather than throwing.
		/// </summary>
		private string GetAttributeOrThrow(XElement element, string attrName)
		{
			var attr = element.Attribute(attrName);
			if (attr == null)
				throw new Exception("Missing Attribute " + attrName + " in Element " + element.Name);
			return attr.Value;
		}

		/// <summary>
		/// A null value is written as empty text, so after a reload it comes back as "" and
		/// ApplyUpdates sends an insert instead of a delete.
		/// </summary>
		static void AddValuesToElement(Dictionary<string, string> dict, XElement element)
		{
			foreach (var pair in dict)
			{
				var newField = new XElement("entry");
				newField.SetAttributeValue("key", pair.Key);
				newField.SetValue(pair.Value == null ? "" : pair.Value);
				element.Add(newField);
			}
		}

		static void AddValuesToElement(List<string> list, XElement element)
		{
			foreach (var item in list)
			{
				var newField = new XElement("entry");
				newField.SetValue(item);
				element.Add(newField);
			}
		}

		public bool Store(string fileName)
		{
			//create a new doc structure
			XDocument doc = Store();
			doc.Save(fileName);
			return true;
		}

		public bool Store(StreamWriter writer)
		{
			XDocument doc = Store();
			doc.Save(writer);
			return true;
		}

		/// <summary>
		/// Only Settings, Configuration, Contacts and SyncData are written; the forms list is not,
		/// so a file saved here reloads with no forms.
		/// </summary>
		private XDocument Store()
		{
			//create a new doc structure
			XDocument doc = new XDocument();
			var root = new XElement("root");
			doc.Add(root);

			//note: we are always replacing the current file, so we will start with a clean file
			var settingsElement = new XElement("table");
			var configurationElement = new XElement("table");
			var contactsElement = new XElement("table");
			var syncDataElement = new XElement("table");

			root.Add(settingsElement);
			root.Add(configurationElement);
			root.Add(contactsElement);
			root.Add(syncDataElement);

			settingsElement.SetAttributeValue("tableName", "Settings");
			configurationElement.SetAttributeValue("tableName", "Configuration");
			contactsElement.SetAttributeValue("tableName", "Contacts");
			syncDataElement.SetAttributeValue("tableName", "SyncData");

			settingsElement.SetAttributeValue("version", settingsVersion);
			configurationElement.SetAttributeValue("version", configurationVersion);
			contactsElement.SetAttributeValue("version", contactsVersion);
			syncDataElement.SetAttributeValue("version", syncDataVersion);

			AddValuesToElement(settings, settingsElement);
			AddValuesToElement(configuration, configurationElement);
			AddValuesToElement(contacts, contactsElement);
			AddValuesToElement(syncData, syncDataElement);

			return doc;
		}

		/// <summary>
		/// Each pair goes out in its own WriteTable call: a value gives "i,key,value" and null
		/// gives "d,key", both ending in CRLF, so pair (A, 5) sends "i,A,5\r\n". The first
		/// non-empty device result returns false and leaves later pairs unsent.
		/// </summary>
		public static bool ApplyUpdates(Dictionary<string, string> dict, AldeFenBinary device, string tableName, int version)
		{
			var tableInfo = GetTable(device, tableName);
			if (tableInfo == null) return false;
			if (tableInfo.Version != version) throw new Exception("tableInfo.Version " + tableInfo.Version + " != version " + version);

			foreach (var pair in dict)
			{
				string line = pair.Value != null ? "i," + pair.Key + "," + pair.Value + "\r\n" : "d," + pair.Key + "\r\n";
				string res = device.WriteTable(tableInfo.TableID, tableInfo.Version, line);
				if (!string.IsNullOrEmpty(res)) return false;
			}
			return true;
		}

		/// <summary>
		/// With clearTable set, "d,*" is sent before any inserts; each item then goes out unchanged
		/// as "i,item" plus CRLF.
		/// </summary>
		public static bool ApplyUpdates(List<string> list, AldeFenBinary device, string tableName, int version, bool clearTable = false)
		{
			var tableInfo = GetTable(device, tableName);
			if (tableInfo == null) return false;
			if (tableInfo.Version != version) throw new Exception("tableInfo.Version " + tableInfo.Version + " != version " + version);

			if (clearTable)
			{
				string line = "d,*" + "\r\n";
				string res = device.WriteTable(tableInfo.TableID, tableInfo.Version, line);
				if (!string.IsNullOrEmpty(res)) return false;
			}

			foreach (var item in list)
			{
				string line = "i," + item + "\r\n";
				string res = device.WriteTable(tableInfo.TableID, tableInfo.Version, line);
				if (!string.IsNullOrEmpty(res)) return false;
			}
			return true;
		}

		//do not call this in production code without a surrounding try/catch to catch exceptions
		public bool ApplyUpdates(AldeFenBinary device)
		{
			// All four tables are attempted even when an earlier one returns false, but a version
			// mismatch in any of them throws and stops the rest.
			var settingsResults = ApplyUpdates(settings, device, "settings", settingsVersion);
			var configurationResults = ApplyUpdates(configuration, device, "configuration", configurationVersion);
			var contactsResults = ApplyUpdates(contacts, device, "contacts", contactsVersion);
			var syncDataResults = ApplyUpdates(syncData, device, "syncData", syncDataVersion);
			var userFormsResults = true;
			var formFieldsResults = true;

			List<string> formLines = new List<string>();
			List<string> formFieldLines = new List<string>();
			var formId = 1;
			foreach (var form in forms)
			{
				// Title, destination, prefix and delimiter are quoted, with embedded quotes doubled.
				var formLine = string.Format("{0},\"{1}\",\"{2}\",\"{3}\",\"{4}\"", form.id, CsvTools.EscapeField(form.title), CsvTools.EscapeField(form.destination), CsvTools.EscapeField(form.prefix), CsvTools.EscapeField(form.delimiter));
				formLines.Add(formLine);

				foreach (var field in form.fields)
				{
					// Picklist values A, B and C become "A,B,C", sent as the last quoted column.
					StringBuilder values = new StringBuilder();
					foreach (var value in field.values)
					{
						if (values.Length > 0) values.Append(",");
						values.Append(value);
					}
					// This overwrites maxValue on the field object itself, so the form in memory
					// changes with each call.
					if (field.type == SEFormField.FormFieldType.TextField) field.maxValue = field.length;
					// Columns are unique id, form id, type number, required as 1 or 0, min, max,
					// then quoted name, default and values; required number field 2 of form 3 with
					// range 0 to 10 starts "196610,3,1,1,0,10".
					var formFieldLine = string.Format("{0},{1},{2},{3},{4},{5},\"{6}\",\"{7}\",\"{8}\"", 
						field.GetUniqueId(form.id), form.id, (int)field.type, field.required ? 1 : 0, field.minValue, field.maxValue, CsvTools.EscapeField(field.name), CsvTools.EscapeField(field.defaultValue), CsvTools.EscapeField(values.ToString()));
					formFieldLines.Add(formFieldLine);
				}
				formId++;
			}

			//if there are no forms then delete all the entries on the device
			userFormsResults = ApplyUpdates(formLines, device, "Forms", formsVersion, true);
			// FormFields is rewritten only after Forms succeeded; otherwise it is skipped and
			// counted as failed.
			formFieldsResults = userFormsResults ? ApplyUpdates(formFieldLines, device, "FormFields", fieldsVersion, true) : false;
			return settingsResults && configurationResults && contactsResults && syncDataResults && userFormsResults && formFieldsResults;
		}

		/// <summary>
		/// Returns the first Tables entry with this id, or null if none has it.
		/// </summary>
		public static TableInfo GetTableInfo(byte tableID) { return Tables.FirstOrDefault(x => x.TableID == tableID); }

		/// <summary>
		/// Gathers the Tables entries matching the name ignoring case, asks the device for the
		/// version of the first one's id, and returns the entry with that Version. An unknown name,
		/// no device version, or not exactly one match prints a console message and returns null.
		/// </summary>
		public static TableInfo GetTable(AldeFenBinary device, string name)
		{
			var sqTables = Tables.Where(x => String.Compare(name, x.Name, ignoreCase: true) == 0).ToArray();
			if (sqTables.Length == 0) { Console.WriteLine("Unknown table: " + name); return null; }

			var tblVersion = device.TableVersion(sqTables[0].TableID);
			if (tblVersion == null) { Console.WriteLine("Error obtaining database version for table " + sqTables[0].Name); return null; }

			var table = sqTables.Where(x => x.Version == tblVersion.Value).ToArray();
			if (table.Length == 1) return table[0];

			var versions = String.Join(",", sqTables.Select(x => x.Version.ToString()));
			Console.WriteLine(String.Format("{0} version {1} is unsupported.{2}The following {0} versions are supported: {3}", sqTables[0].Name, tblVersion, Environment.NewLine, versions));
			return null;
		}
	}
}
