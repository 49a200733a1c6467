/*
 * Describes the device's sync data: the message type codes, the table names, a per-line byte
 * limit, and Tables, which gives the name and quoted column header for each table ID and schema
 * version. Commands uses the Preset code and the byte limit when it builds a preset line. The
 * header strings have the same quoted, comma-separated form that CsvTools.CommaJoin builds.
 */
using System;

namespace Common.Devices.Sync;
public class inReachSE
{
	/// <summary>
	/// One schema entry: a byte table ID, the table name, a byte schema version and the header line
	/// for that version.
	/// </summary>
	public class TableInfo
	{
		public byte TableID;
		public string Name;
		public byte Version;
		/// <summary>
		/// Each column name is in double quotes, separated by commas. It is null where no header is
		/// given, as for MessageThreads, Conversations and Words.
		/// </summary>
		public string Columns;
	}

	/// <summary>
	/// Values count from zero, so Preset is 3, and Commands writes it as the second field of a
	/// preset line (i,3,...). Reordering the members changes the numbers sent.
	/// </summary>
	public enum inReachSEMessageTypes
	{
		None,
		Address,
		QuickText,
		Preset,
	}

	/// <summary>
	/// Values count from Unknown = 0 and equal the TableID numbers in Tables only through EventLog
	/// = 10. Forms is 11 here but has TableID 12, and Locations is 16 against 18, so entries are
	/// tied to these names only through ToString.
	/// </summary>
	public enum TableNames : byte
	{
		Unknown,
		Contacts,
		TrackPoints,
		Messages,
		MessageThreads,
		Conversations,
		Words,
		Settings,
		Configuration,
		SyncData,
		EventLog,
		Forms,
		FormFields,
		Waypoints,
		TrackBlocks,
		Routes,
		Locations
	}

	/// <summary>
	/// The limit is in UTF-8 bytes, not chars. With the 6 bytes of headroom Commands adds, a
	/// 1994-byte line fits exactly (2000), while a 1995-byte line gives 2001 and is trimmed.
	/// </summary>
	public const int MAX_SCRIPT_LENGTH = 2000;

	/// <summary>
	/// Entries for one TableID are listed in ascending version order. Contacts has versions 1 to 5,
	/// Messages has 2 and 3, and Waypoints has 1 to 3, so both TableID and Version are needed to
	/// pick an entry. Later versions insert columns, for example Contacts 2 adds Synced after ID,
	/// so field positions depend on the version. IDs 11 and 17 have no entry.
	/// </summary>
	public static TableInfo[] Tables = {
		new TableInfo
		{
			TableID = 1,
			Name = TableNames.Contacts.ToString(),
			Version = 1,
			Columns = "\"ID\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\""
		},
		new TableInfo
		{
			TableID = 1,
			Name = TableNames.Contacts.ToString(),
			Version = 2,
			Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\""
		},
		new TableInfo
		{
			TableID = 1,
			Name = TableNames.Contacts.ToString(),
			Version = 3,
			Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\",\"IMEI\""
		},
		new TableInfo
		{
			TableID = 1,
			Name = TableNames.Contacts.ToString(),
			Version = 4,
			Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\",\"IMEI\",\"TeamDisplayName\",\"TeamEst\""
		},
		new TableInfo
		{
			TableID = 1,
			Name = TableNames.Contacts.ToString(),
			Version = 5,
			Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\",\"IMEI\",\"TeamDisplayName\",\"TeamEst\",\"MembersID\""
		},
		new TableInfo
		{
			TableID = 2,
			Name = TableNames.TrackPoints.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Created\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Point Type\""
		},
		new TableInfo
		{
			TableID = 3,
			Name = TableNames.Messages.ToString(),
			Version = 2,
			Columns = "\"ID\",\"GUID\",\"Created\",\"Received\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Message Type\",\"Sent to Iridium\",\"Delivered to App\",\"Sent by App\",\"Send Failed\",\"Waiting for GPS\",\"Address\",\"Message\""
		},
		new TableInfo
		{
			TableID = 3,
			Name = TableNames.Messages.ToString(),
			Version = 3,
			Columns = "\"ID\",\"GUID\",\"Created\",\"Received\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Message Type\",\"Sent to Iridium\",\"Delivered to App\",\"Sent by App\",\"Send Failed\",\"Waiting for GPS\",\"Encrypted\",\"Address\",\"Message\""
		},
		new TableInfo
		{
			TableID = 4,
			Name = TableNames.MessageThreads.ToString(),
			Version = 2,
			Columns = null
		},
		new TableInfo
		{
			TableID = 5,
			Name = TableNames.Conversations.ToString(),
			Version = 1,
			Columns = null
		},
		new TableInfo
		{
			TableID = 6,
			Name = TableNames.Words.ToString(),
			Version = 1,
			Columns = null
		},
		new TableInfo
		{
			TableID = 7,
			Name = TableNames.Settings.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Current Value\",\"Default Value\""
		},
		new TableInfo
		{
			TableID = 8,
			Name = TableNames.Configuration.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Value1\",\"Value2\",\"Value3\",\"Value4\",\"Value5\",\"Value6\",\"Value7\",\"Value8\",\"Value9\""
		},
		new TableInfo
		{
			TableID = 9,
			Name = TableNames.SyncData.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Type\",\"ShortCode\",\"Value\""
		},
		new TableInfo
		{
			TableID = 10,
			Name = TableNames.EventLog.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Type\",\"Time\",\"Message\""
		},
		new TableInfo
		{
			TableID = 12,
			Name = TableNames.Forms.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Title\",\"Destination\",\"Prefix\",\"Delimiter\""
		},
		new TableInfo
		{
			TableID = 13,
			Name = TableNames.FormFields.ToString(),
			Version = 1,
			Columns = "\"ID\",\"FormID\",\"Type\",\"Min\",\"Max\",\"Required\",\"Name\",\"DefaultValue\",\"PickList\""
		},
		new TableInfo
		{
			TableID = 14,
			Name = TableNames.Waypoints.ToString(),
			Version = 1,
			Columns = "\"ID\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""
		},
		new TableInfo
		{
			TableID = 14,
			Name = TableNames.Waypoints.ToString(),
			Version = 2,
			Columns = "\"ID\",\"SyncState\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""
		},
		new TableInfo
		{
			TableID = 14,
			Name = TableNames.Waypoints.ToString(),
			Version = 3,
			Columns = "\"ID\",\"SyncState\",\"Hidden\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""
		},
		new TableInfo
		{
			TableID = 15,
			Name = TableNames.TrackBlocks.ToString(),
			Version = 5,
			Columns = "\"TrackID\",\"Level\",\"FragmentID\",\"North\",\"West\",\"South\",\"East\",\"Lat\",\"Lon\",\"Time\",\"Elevation\",\"Speed\",\"TimeBytes\",\"LatBytes\",\"LatScale\",\"LonBytes\",\"LonScale\",\"ElevBytes\",\"ElevScale\",\"SpeedBytes\",\"SpeedScale\",\"IndexOfFirstPointInParent\",\"NextFragmentID\",\"DataBlock\""
		},
		new TableInfo
		{
			TableID = 16,
			Name = TableNames.Routes.ToString(),
			Version = 1,
			Columns = "\"RouteID\",\"TrackID\",\"Created\",\"Updated\",\"Color\",\"BorderColor\",\"Deleted\",\"VisibleOnMap\",\"Name\""
		}
		,
		new TableInfo
		{
			TableID = 18,
			Name = TableNames.Locations.ToString(),
			Version = 1,
			Columns = "\"LocationID\",\"Lat\",\"Lon\",\"Name\",\"Premium\",\"Marine\",\"Aviation\""
		}
	};

}
