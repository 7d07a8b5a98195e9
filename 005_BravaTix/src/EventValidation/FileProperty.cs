/*
 * A rule field that tests the file attribute the server picks. setValue stores the OBJECT_ID from
 * the server JSON as an attribute code. getEventMapData returns that same code when the event's
 * file has the attribute, and 0 otherwise, so the rule value and the event value are equal exactly
 * when the attribute is present.
 */
using System;
using System.IO;
using BravaTix.Log;

namespace BravaTix.EventValidation
{
	public class FileProperty : Field
	{

		public override void setValue(Object valueFromServer)
		{
			Int64 objectId = Convert.ToInt64(Utility.JsonAPI.JsonToHashtable(valueFromServer.ToString())["OBJECT_ID"]);
			value = objectId;
		}

		public override Object getEventMapData(Event eventMap)
		{
			FileInfo info = eventMap.GetFileInfo();

			Int64 result = 0;

			if (info != null)
			{
				// Directories, removed files and events without a FileInfo all give 0; the casts
				// expect IsDirectory to be a Boolean and ActionID an Int64.
				if (!((Boolean)eventMap.eventMap["IsDirectory"]) && (Int64)eventMap.eventMap["ActionID"] != (Int64)Constants.fileActions.FILE_ACTION_REMOVED)
				{
					FileAttributes attr = info.Attributes;
					// A code that is not one of the six cases below leaves the result at 0, the
					// same as a file without the attribute.
					switch ((Int64)value)
					{
						case (Int64)Constants.filePropertyType.IsHidden:
							if ((attr & FileAttributes.Hidden) == FileAttributes.Hidden)
								result = (Int64)Constants.filePropertyType.IsHidden;
							break;
						case (Int64)Constants.filePropertyType.IsEncrypted:
							if ((attr & FileAttributes.Encrypted) == FileAttributes.Encrypted)
								result = (Int64)Constants.filePropertyType.IsEncrypted;
							break;
						case (Int64)Constants.filePropertyType.IsCompressed:
							if ((attr & FileAttributes.Compressed) == FileAttributes.Compressed)
								result = (Int64)Constants.filePropertyType.IsCompressed;
							break;
						case (Int64)Constants.filePropertyType.IsReadOnly:
							if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
								result = (Int64)Constants.filePropertyType.IsReadOnly;
							break;
						case (Int64)Constants.filePropertyType.IsSystem:
							if ((attr & FileAttributes.System) == FileAttributes.System)
								result = (Int64)Constants.filePropertyType.IsSystem;
							break;
						case (Int64)Constants.filePropertyType.IsTemporary:
							if ((attr & FileAttributes.Temporary) == FileAttributes.Temporary)
								result = (Int64)Constants.filePropertyType.IsTemporary;
							break;
					}
				}
			}

			return result;
		}
	}
}
