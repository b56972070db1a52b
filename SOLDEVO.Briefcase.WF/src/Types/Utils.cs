/*
 * Builds the XML payloads of users, dictionaries and folders from records read through
 * UserRepository, and also resolves sign-in and per-user output directories. GetUser walks every
 * chief and then that chief's workers, matching a login name against primary, mirror and copy
 * addresses. The Get...FromDatabase methods map repository rows into the Users, Dictionary, Item,
 * Folders and Folder classes and stamp each payload with its latest change time. Those classes
 * keep nullable values behind XmlIgnore and expose surrogate properties with matching Specified
 * flags, so XmlSerializer leaves out absent attributes and writes timestamps in round-trip "O"
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.DAL;
using SOLDEVO.Briefcase.WF.Helpers;
using NHibernate;
using System.IO;
using System.Globalization;

namespace SOLDEVO.Briefcase.WF.Types
{
	public static class Utils
	{
		/// <summary>
		/// Returns the first chief or worker whose primary address, or any trimmed comma-separated
		/// mirror or copy address, equals userName exactly. Each chief is checked before that
		/// chief's own workers. The search stops at the first address match, so a wrong password
		/// there yields null even if a later user has the same address. A stored password matches
		/// only when it is non-null and equals UserUtils.EncryptString(password).
		/// </summary>
		public static User GetUser(string userName, string password, global::NHibernate.ISession session)
		{
			var repository = new UserRepository();
			// All chiefs are loaded with no filter arguments; workers are reached only through
			// chief.Workers.
			var chiefs = repository.GetChiefs(null, null, null, null, false, session);

			foreach (Chief chief in chiefs)
			{
				if (chief != null)
				{
					if (chief.Email == userName)
					{
						return chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? (User)chief : null;
					}
					if (chief.MirrorEmails != null)
					{
						string[] emails = chief.MirrorEmails.Split(',');
						// Example: MirrorEmails "a@x, b@x" splits into "a@x" and " b@x", and the
						// Trim lets a login of "b@x" match the second entry.
						if (emails.Any(email => email.Trim() == userName))
						{
							return chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? (User)chief : null;
						}
					}
					if (chief.EmailCopies != null)
					{
						string[] emails = chief.EmailCopies.Split(',');
						if (emails.Any(email => email.Trim() == userName))
						{
							return chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? (User)chief : null;
						}
					}
					foreach (Worker worker in chief.Workers)
					{
						if (worker.Email == userName)
						{
							return worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? (User)worker : null;
						}

						if (worker.MirrorEmails != null)
						{
							string[] emails = worker.MirrorEmails.Split(',');
							if (emails.Any(email => email.Trim() == userName))
							{
								return worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? (User)worker : null;
							}
						}

						if (worker.EmailCopies != null)
						{
							string[] emails = worker.EmailCopies.Split(',');
							if (emails.Any(email => email.Trim() == userName))
							{
								return worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? (User)worker : null;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A non-empty username replaces the user's Email as the folder name. Either way the folder
		/// sits under the HTTP output directory taken from settings.RequestCreateSettings and is
		/// checked by CombineWithinDirectory.
		/// </summary>
		public static string GetUserDirectory(MobileChiefSettings settings, User user, string username)
		{
			if (!string.IsNullOrEmpty(username))
				return CombineWithinDirectory(SettingsHelper.GetHttpOutDir(settings.RequestCreateSettings), username);
			return CombineWithinDirectory(SettingsHelper.GetHttpOutDir(settings.RequestCreateSettings), user.Email.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Returns Path.Combine(baseDir, name) unchanged, but first resolves both paths to absolute
		/// form and throws ArgumentException if the result does not start with the base. Example:
		/// base "out" with name "ann" gives "out\ann", while name "..\other" resolves beside "out"
		/// and is rejected. An empty base counts as the current directory, and the comparison
		/// ignores case.
		/// </summary>
		private static string CombineWithinDirectory(string baseDir, string name)
		{
			string path = Path.Combine(baseDir, name);
			// The trailing separator added here stops a sibling such as "out2" from passing the
			// prefix test for "out".
			string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("User directory must be located inside the output directory.", "name");
			return path;
		}

		#region Dictionaries Helpers

		/// <summary>
		/// Fills a Dictionary with the given name. VISA_TYPE, RESOLUTION_CATEGORY and STATUS_REPLY
		/// come from shared tables read with user id 0. Any other name is a per-user list gathered
		/// for the user and, for a chief, each worker with ExportLists set. Timestamp is the newest
		/// Modified among the items, or null when there are none.
		/// </summary>
		public static Types.Dictionary GetDictionaryFromDatabase(string name, UserRepository repository,
			global::NHibernate.ISession session, User user)
		{
			var result = new Types.Dictionary
			{
				Item = new List<Types.Item>(),
				Name = name
			};

			switch (name)
			{
				case "VISA_TYPE":
				{
					var visas = repository.GetVisaTypes(session);
					result.Item.AddRange(visas.Select(d => 
						new Types.Item 
						{ 
							Id = d.Id, 
							Value = d.Name, 
							Modified = d.Changed, 
							Sign = d.Sign, 
							Type = (int?)d.Type 
						}));
					break;
				}
				case "RESOLUTION_CATEGORY":
				{
					var resolutions = repository.GetDictionary(0, name, session, false);
					result.Item.AddRange(resolutions.Select(d => 
						new Types.Item 
						{ 
							Group = d.Group, 
							Id = d.ElementId, 
							Modified = d.Changed, 
							Value = d.Value 
						}));
					break;
				}
				case "STATUS_REPLY":
				{
					var statuses = repository.GetDictionary(0, name, session, false);
					result.Item.AddRange(statuses.Select(d => 
						new Types.Item 
						{ 
							Id = d.ElementId, 
							Modified = d.Changed, 
							Value = d.Value
						}));
					break;
				}
				default:
				{
					var users = new List<User>();
					if (user is Chief)
					{
						users.Add(user);
						// Worker entries are appended after the chief's, in the order of
						// chief.Workers.
						users.AddRange((user as Chief).Workers.Where(w => w.ExportLists).Select(w => (User)w));
					}
					else if (user is Worker)
					{
						users.Add((User)(user as Worker));
					}

					foreach (var currentUser in users)
					{
						// The last argument of GetDictionary is true here for personal lists and
						// false for the shared reads.
						var dictionaries = repository.GetDictionary(currentUser.UserId, name, session, true);
						result.Item.AddRange(dictionaries.Select(d => UserDictionaryToItem(d)));
					}

					// The shared list with user id 0 is read only when no personal entries were
					// found for any of the gathered users.
					if (result.Item.Count == 0)
					{
						var dictionaries = repository.GetDictionary(0, name, session, false);
						result.Item.AddRange(dictionaries.Select(d => UserDictionaryToItem(d)));
					}

					break;
				}
			}

			// Sorting by Value happens after every branch, so it also covers VISA_TYPE and the
			// other shared lists. It uses the default culture-aware string comparer.
			if (user is Chief && (user as Chief).DictionariesOrderByName)
				result.Item = result.Item.OrderBy(i => i.Value).ToList();

			if (result.Item.Count > 0)
			{
				result.Timestamp = result.Item.Select(i => i.Modified).Max();
			}
			else
			{
				result.Timestamp = null;
			}
			return result;
		}

		/// <summary>
		/// Maps a stored dictionary row to an Item. A DEPARTMENT_LIST row with no group gets the
		/// fixed default group name. When the row has a Contact with an OfficialPerson, or failing
		/// that a non-empty LID, the element id moves to DepartmentId. Id then becomes that
		/// person's LID, and Post comes from the same source. The Contact route takes precedence
		/// over the row's own LID.
		/// </summary>
		public static Types.Item UserDictionaryToItem(SOLDEVO.Briefcase.Common.UserDictionary record)
		{
			var item = new Types.Item 
			{
				Group = string.IsNullOrEmpty(record.Group) && record.DictionaryType == "DEPARTMENT_LIST" 
						? "Основная" 
						: record.Group, 
				Id = record.ElementId, 
				Modified = record.Changed, 
				Value = record.Value,
				Organization = record.Organization
			};
            // Null or empty Contact text skips deserialization and leaves contact null.
            var contact = string.IsNullOrEmpty(record.Contact) ? null : Serializer.Deserialize<DeloExport.Contact>(record.Contact);
			if (contact != null && contact.OfficialPerson != null)
			{
				item.DepartmentId = item.Id;
				item.Id = contact.OfficialPerson.LID;
				item.Post = contact.OfficialPerson.Post;
			}
			else if (!string.IsNullOrEmpty(record.LID))
			{
				item.DepartmentId = item.Id;
				item.Id = record.LID;
				item.Post = record.Post;
			}
			return item;
		}

		#endregion

		#region Folders Helpers
		
		/// <summary>
		/// Maps the user's folders into a Folders payload, with Timestamp set to the latest Changed
		/// value. With no folders, Folder stays null rather than an empty list, so no Folder
		/// elements are written.
		/// </summary>
		public static Types.Folders GetFoldersFromDatabase(UserRepository repository, User user, global::NHibernate.ISession session)
		{
			var result = new Types.Folders();

			var folders = repository.GetFoldersForUser(user, session);

			if (folders.Count > 0)
			{
				result.Timestamp = folders.Select(i => i.Changed).Max();
				result.Folder = folders.Select(f => new Types.Folder
				{
					Color = f.Color,
					Comment = f.Comment,
					Initial = f.Initial,
					Name = f.Name,
					Order = f.Order,
					Style = f.Style
				}).ToList();
			}
			else
			{
				result.Timestamp = null;
			}

			return result;
		}

		#endregion

		#region Users Helpers

		/// <summary>
		/// Lists every chief first, then all workers, each converted by
		/// HttpHelper.ToRegisteredUser. Workers pass their chief's Id as text and chiefs pass null.
		/// Timestamp is the newest Changed value, or the current time when there are no users,
		/// since Users.Timestamp cannot be null.
		/// </summary>
		public static Types.Users GetUsersFromDatabase(UserRepository repository,
			global::NHibernate.ISession session)
		{
			var users = new List<DeloExport.RegisteredUser>();

			var chiefs = repository.GetChiefs(null, null, null, null, false, session);

			users.AddRange(chiefs.Select(c => HttpHelper.ToRegisteredUser(c, null, session)));

			foreach (var chief in chiefs)
			{
				users.AddRange(chief.Workers.Select(c => HttpHelper.ToRegisteredUser(c, chief.Id.ToString(), session)));
			}

			var timestamp = users.Count == 0 ?
				DateTime.Now :
				users.Select(u => u.Changed).Max();

			return new Types.Users
			{
				User = users,
				Timestamp = timestamp
			};
		}

		#endregion
	}

	#region XML объекты

	/// <summary>
	/// The Timestamp attribute is always written here because it has no Specified companion.
	/// </summary>
	public class Users
	{
		[System.Xml.Serialization.XmlElement]
		public List<DeloExport.RegisteredUser> User { get; set; }

		private DateTime _timestamp;

		[System.Xml.Serialization.XmlIgnore]
		public DateTime Timestamp
		{
			get { return _timestamp; }
			// SpecifyKind relabels the value as Local without shifting it, so the "O" text
			// includes the local offset.
			set { _timestamp = DateTime.SpecifyKind(value, DateTimeKind.Local); }
		}

		[System.Xml.Serialization.XmlAttribute("Timestamp")]
		public string _xmlSurrogateTimestamp
		{
			get { return Timestamp.ToString("O"); }
			// The parsed value passes through the Timestamp setter, which forces Local kind again.
			set { Timestamp = DateTime.Parse(value); }
		}
	}

	public class Dictionary
	{
		[System.Xml.Serialization.XmlElement("Item")]
		public List<Item> Item { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }

		private DateTime? _timestamp;

		[System.Xml.Serialization.XmlIgnore]
		public DateTime? Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value;  }
		}

		[System.Xml.Serialization.XmlAttribute("Timestamp")]
		public string _xmlSurrogateTimestamp
		{
			get
			{
				// An empty string is produced when there is no timestamp, but then
				// _xmlSurrogateTimestampSpecified is false and the attribute is omitted.
				return Timestamp.HasValue ? Timestamp.Value.ToString("O") : "";
			}
			set { Timestamp = DateTime.Parse(value); }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateTimestampSpecified
		{
			get { return Timestamp.HasValue; }
			set
			{
				// Setting the flag to false clears Timestamp; setting it to true leaves the value
				// unchanged.
				if (!value) Timestamp = null;
			}
		}
	}

	/// <summary>
	/// Responsible, Sign and Type are nullable and exposed through non-null surrogates. Their
	/// getters read .Value, so they depend on the serializer consulting the matching Specified flag
	/// first; a null value then produces no attribute.
	/// </summary>
	public class Item
	{
        [System.Xml.Serialization.XmlIgnore]
		private string _group;

		[System.Xml.Serialization.XmlAttribute]
		public string Id { get; set; }
        
        [System.Xml.Serialization.XmlAttribute]
        public string Value { get; set; }

		[System.Xml.Serialization.XmlIgnore]
		public bool? Responsible { get; set; }

		[System.Xml.Serialization.XmlAttribute("Responsible")]
		public bool _xmlSurrogateResponsible
		{
			get { return this.Responsible.Value; }
			set { this.Responsible = value;  }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateResponsibleSpecified
		{
			get { return this.Responsible.HasValue; }
			set { if (!value) this.Responsible = null; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool? Sign { get; set; }

		[System.Xml.Serialization.XmlAttribute("Sign")]
		public bool _xmlSurrogateSign
		{
			get { return this.Sign.Value; }
			set { this.Sign = value; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateSignSpecified
		{
			get { return this.Sign.HasValue; }
			set { if (!value) this.Sign = null; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public int? Type { get; set; }

		[System.Xml.Serialization.XmlAttribute("Type")]
		public int _xmlSurrogateType
		{
			get { return Type.Value; }
			set { Type = value; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateTypeSpecified
		{
			get { return Type.HasValue; }
			set { if (!value) Type = null; }
		}

		/// <summary>
		/// Values starting with "ММР" have that prefix removed and the remainder trimmed, and an
		/// empty remainder becomes the fixed default group name. Example: "ММР  Sales" reads as
		/// "Sales", and "ММР" alone reads as the default. Null, empty and other values come back
		/// unchanged, and the setter stores the raw text.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute]
		public string Group 
		{ 
			get
			{
                if (String.IsNullOrEmpty(_group))
                    return _group;
                if (_group.StartsWith("ММР"))
                {
                    string gr = _group.Substring("ММР".Length).Trim();
                    if (String.IsNullOrEmpty(gr))
                        gr = "Основная";
                    return String.IsNullOrEmpty(gr) ? null : gr;
                }
                else
                    return _group;
			}
            set
            {
                _group = value;
            }
		}

		private DateTime _modified;

		/// <summary>
		/// Modified is never serialized; it only feeds the Dictionary timestamp and is stored with
		/// Local kind.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
        public DateTime Modified
		{
			get { return _modified; }
			set { _modified = DateTime.SpecifyKind(value, DateTimeKind.Local); }
		}

		[System.Xml.Serialization.XmlAttribute]
		public string DepartmentId { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string Post { get; set; }

		/// <summary>
		/// Organization is written only when it is not null, through the surrogate and its
		/// Specified flag.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string Organization { get; set; }

		[System.Xml.Serialization.XmlAttribute("Organization")]
		public string _xmlSurrogateOrganization
		{
			get { return this.Organization; }
			set { this.Organization = value; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateOrganizationSpecified
		{
			get { return this.Organization != null; }
			set { if (!value) this.Organization = null; }
		}
	}

	/// <summary>
	/// Uses the same timestamp handling as Dictionary, so a missing Timestamp is left out of the
	/// XML.
	/// </summary>
	public class Folders
	{
		[System.Xml.Serialization.XmlElement("Folder")]
		public List<Folder> Folder { get; set; }

		private DateTime? _timestamp;

		[System.Xml.Serialization.XmlIgnore]
		public DateTime? Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
		}

		[System.Xml.Serialization.XmlAttribute("Timestamp")]
		public string _xmlSurrogateTimestamp
		{
			get
			{
				return Timestamp.HasValue ? Timestamp.Value.ToString("O") : "";
			}
			set { Timestamp = DateTime.Parse(value); }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool _xmlSurrogateTimestampSpecified
		{
			get { return Timestamp.HasValue; }
			set
			{
				if (!value) Timestamp = null;
			}
		}
	}

	/// <summary>
	/// Every attribute is written as given; Initial is always emitted because a bool has no
	/// Specified companion here.
	/// </summary>
	public class Folder
	{
		[System.Xml.Serialization.XmlAttribute]
		public virtual string Name { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public virtual string Color { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public virtual string Order { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public virtual bool Initial { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public virtual string Style { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public virtual string Comment { get; set; }
	}

	#endregion
}
