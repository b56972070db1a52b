/*
 * Builds the compact XML notification text for one parcel addressed to a chief, using the request,
 * export data and file list cached under a folder per addressee and key. GetMessageText is the
 * entry point. When the folder is missing for a non-blank event, it calls RestoreFiles, which
 * chains ToRequest, GenerateMessage, GenerateExportInfo and GenerateHttpInfo and writes the
 * results back to that folder. For non-blank parcels, GetMessageText may call CheckRead, which
 * queries the database over OLE DB to set Read. A parcel that becomes read is then saved. The
 * output is a single "e" (event) or "m" (blank) element serialized to a string, with '[' and ']'
 * escaped afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.OleDb;
using SOLDEVO.Briefcase.Common;
using System.Xml;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.DeloExport;
using System.CodeDom.Compiler;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;
using Category = SOLDEVO.Briefcase.WF.DeloExport.Category;
using Visa = SOLDEVO.Briefcase.WF.DeloExport.Visa;
using Rubric = SOLDEVO.Briefcase.WF.DeloExport.Rubric;
using DALDeloFile = SOLDEVO.Briefcase.Common.DAL.DeloFile;
using DALVisa = SOLDEVO.Briefcase.Common.DAL.Visa;
using DALApproval = SOLDEVO.Briefcase.Common.DAL.Approval;
using DALLink = SOLDEVO.Briefcase.Common.DAL.Link;
using DALTask = SOLDEVO.Briefcase.Common.DAL.Task;
using DALEDS = SOLDEVO.Briefcase.Common.DAL.EDS;

namespace SOLDEVO.Briefcase.WF
{
	/// <summary>
	/// Notification parcel for one addressee and key. Its flags feed the envelope attributes, and
	/// Read is also updated by CheckRead.
	/// </summary>
	public class Parcel
	{
		private NotifyItem _notifyItem;

		/// <summary>
		/// ParcelIdentifier is created up front because GetMessageText and the generators read its
		/// Adressee and Key without a null check.
		/// </summary>
		public Parcel()
		{
			ParcelIdentifier = new ParcelIdentifier();
		}

		public virtual NotifyItem NotifyItem
		{
			get { return _notifyItem; }
			set { _notifyItem = value; }
		}

		public virtual ParcelIdentifier ParcelIdentifier { get; set; }

		public virtual ParcelState State { get; set; }

		/// <summary>
		/// ORed with the exported event's Finished flag to produce the envelope's "f" attribute.
		/// </summary>
		public virtual bool FinishedNotification { get; set; }

		public virtual bool WithdrawNotification { get; set; }

		public virtual bool Priority { get; set; }

		public virtual Guid ParentId { get; set; }

		/// <summary>
		/// Emitted as "rd". When it is already true, GetMessageText skips the database check in
		/// CheckRead.
		/// </summary>
		public virtual bool Read { get; set; }

		public virtual bool Loaded { get; set; }

		/// <summary>
		/// Returns the envelope XML string, or null when the parcel folder does not exist even
		/// after a restore attempt. It also returns null when Email.qry is missing for a non-blank
		/// event. The chief is resolved by the addressee's email when NotifyItem carries none.
		/// </summary>
		public virtual string GetMessageText(CompilerResults cr, MobileChiefSettings settings, bool addDicInfo,
			UserRepository repository, NHibernate.ISession session)
		{
			var archiveDir = SettingsHelper.GetHttpOutDir(settings.RequestCreateSettings);
			
			// Folder layout is archiveDir/Adressee/Key; for example, archive "out", addressee
			// "chief1" and key "K1" give out\chief1\K1.
			var dir = Path.Combine(Path.Combine(archiveDir, ParcelIdentifier.Adressee), ParcelIdentifier.Key);

			// These stay null unless RestoreFiles fills them, so the blocks below know which ones
			// still have to be read from disk.
			Request request = null;
			ExportInfo exportInfo = null;
			HttpInfo httpInfo = null;

			var chief = NotifyItem == null || NotifyItem.Chief == null ?
				repository.GetChiefByEmail(ParcelIdentifier.Adressee, session) :
				NotifyItem.Chief;
			
			// Only non-blank events with a NotifyItem can be rebuilt, because the rebuild needs
			// the event's entity ISN. A blank parcel without files is dropped by the next check.
			if (!Directory.Exists(dir) && NotifyItem != null && NotifyItem.EventType != EventType.Blank)
			{
				RestoreFiles(cr, settings, repository, session, dir, chief, ref request, ref exportInfo, ref httpInfo);
			}

			if (!Directory.Exists(dir))
				return null;

			string filename; 
			if (request == null)
			{
				filename = Path.Combine(dir, "Email.qry");
				// A missing Email.qry is fatal only for a non-blank event. For a blank parcel, the
				// read below fails silently and request stays null.
				if (!File.Exists(filename) && NotifyItem != null && NotifyItem.EventType != EventType.Blank)
					return null;

				// Deserialization errors are swallowed, so a corrupt Email.qry is treated like a
				// missing one and the key falls back further down.
				try
				{
					request = Serializer.DeserializeFromFile<Request>(filename);
				}
				catch (Exception)
				{ }
			}

			if (exportInfo == null)
			{
				// An empty ExportInfo is the default, so exportInfo itself is never null below
				// even when Message.xml is absent or unreadable.
				exportInfo = new ExportInfo();
				filename = Path.Combine(dir, "Message.xml");
				if (File.Exists(filename))
				{
					try
					{
						exportInfo = Serializer.DeserializeFromFile<ExportInfo>(filename);
					}
					catch (Exception)
					{ }
				}
			}

			if (httpInfo == null)
			{
				// Same fallback as above: an empty HttpInfo when HttpInfo.xml is absent or cannot
				// be read.
				httpInfo = new HttpInfo();

				filename = Path.Combine(dir, "HttpInfo.xml");
				if (File.Exists(filename))
				{
					try
					{
						httpInfo = Serializer.DeserializeFromFile<HttpInfo>(filename);
					}
					catch (Exception)
					{ }
				}
			}

			var isBlank = false;
			// Blank mode applies when there is no NotifyItem or the event is Blank. It switches
			// the envelope to "m", carries subject, body and a flat file list, and skips the read
			// check.
			if (NotifyItem == null || NotifyItem.EventType == EventType.Blank)
			{
				if (httpInfo == null)
					return null;
				isBlank = true;
			}

			// The first document flagged MainDocument becomes the main one. In blank mode, or with
			// no document list, there is none and "m" is written as "0".
			var mainDoc = isBlank || exportInfo.DocumentList == null || exportInfo.DocumentList.Document == null ?
				null : 
				exportInfo.DocumentList.Document.FirstOrDefault(d => d.MainDocument);

			var mainDocStr = mainDoc == null ? "0" : mainDoc.LID;

			var folderName = "";
			if (mainDoc != null && mainDoc.AdditionalField != null)
			{
				// The folder name comes from the main document's "_bc_FOLDER_NAME" additional
				// field. It stays empty when that field is absent.
				var af = mainDoc.AdditionalField.FirstOrDefault(a => a.Name == "_bc_FOLDER_NAME");
				if (af != null)
					folderName = (string) af.Value;
			}

			// Key precedence is request.Key, then httpInfo.Key, then the parcel's own key. A
			// restored request carries the event's parent key when one exists.
			var key = request == null ? 
				httpInfo == null ? 
				ParcelIdentifier.Key : 
				httpInfo.Key : 
				request.Key;

			ParcelRepository parcelRepository = null;

			// The read state is queried only for unread, non-blank parcels whose chief has a
			// department DUE and no workers.
			if (!isBlank && !Read && chief.Department != null && !string.IsNullOrEmpty(chief.Department.Due))
			{
				if (chief.Workers == null || chief.Workers.Count == 0)
				{
					CheckRead(settings, chief, mainDoc);

					// Once the query marks the parcel read, it is saved immediately, so later
					// calls see Read = true and skip the query.
					if (Read)
					{
						parcelRepository = new ParcelRepository();
						parcelRepository.SaveParcel(this);
					}
				}
			}

			// The element is never attached to the document. Only its OuterXml is used as the
			// result.
			var parcelDoc = new XmlDocument();
			var envelope = isBlank ? parcelDoc.CreateElement("m") : parcelDoc.CreateElement("e");

			var parcelKeyAttr = parcelDoc.CreateAttribute("k");
			parcelKeyAttr.Value = key;
			envelope.Attributes.Append(parcelKeyAttr);

			var parcelMainDocAttr = parcelDoc.CreateAttribute("m");
			parcelMainDocAttr.Value = mainDocStr;
			envelope.Attributes.Append(parcelMainDocAttr);

			// "cd" uses the round-trip "O" format. Blank parcels use the event date, other parcels
			// use the export header time, and the current time is used when either source is
			// missing.
			var controlDateAttr = parcelDoc.CreateAttribute("cd");
			if (isBlank)
				controlDateAttr.Value = (NotifyItem == null || NotifyItem.Event == null ? DateTime.Now : NotifyItem.Event.EventDate).ToString("O");
			else
				controlDateAttr.Value = (exportInfo.Header == null ? DateTime.Now : exportInfo.Header.Time).ToString("O");
			envelope.Attributes.Append(controlDateAttr);

			if (!isBlank)
			{
				var eventFinishedAttr = parcelDoc.CreateAttribute("f");
				// "f" is "1" when the exported event is finished or this parcel has
				// FinishedNotification set. It is always "0" when no event was exported.
				eventFinishedAttr.Value = exportInfo.Event == null ? "0" : (exportInfo.Event.Finished || FinishedNotification) ? "1" : "0";
				envelope.Attributes.Append(eventFinishedAttr);

				var folderAttr = parcelDoc.CreateAttribute("fl");
				folderAttr.Value = folderName;
				envelope.Attributes.Append(folderAttr);

				var controlFlagAttr = parcelDoc.CreateAttribute("ctrl");
				// "ctrl" is "1" when the event targets the responsible person or the controller.
				controlFlagAttr.Value = exportInfo.Event == null ? "0" : (exportInfo.Event.ForResponsible || exportInfo.Event.ForController) ? "1" : "0";
				envelope.Attributes.Append(controlFlagAttr);

				var parentAttr = parcelDoc.CreateAttribute("p");
				// "p" always holds the parcel's own key. It can differ from "k" when the request
				// key was taken from the event's parent key.
				parentAttr.Value = ParcelIdentifier.Key;
				envelope.Attributes.Append(parentAttr);

				var readFlagAttr = parcelDoc.CreateAttribute("rd");
				readFlagAttr.Value = Read ? "1" : "0";
				envelope.Attributes.Append(readFlagAttr);
			}
			else
			{
				var subjectAttr = parcelDoc.CreateAttribute("sb");
				subjectAttr.Value = httpInfo.Subject;
				envelope.Attributes.Append(subjectAttr);

				// The body attribute "b" is omitted entirely when the body is empty, while "sb" is
				// always written.
				if (!string.IsNullOrEmpty(httpInfo.Body))
				{
					var bodyAttr = parcelDoc.CreateAttribute("b");
					bodyAttr.Value = httpInfo.Body;
					envelope.Attributes.Append(bodyAttr);
				}
			}

			var adresseeAttr = parcelDoc.CreateAttribute("a");
			adresseeAttr.Value = ParcelIdentifier.Adressee;
			envelope.Attributes.Append(adresseeAttr);

			// Dictionary version stamps let the receiver compare its cached reference lists.
			// Without an export header, all seven get the current time. Otherwise only the stamps
			// present in the header are emitted.
			if (addDicInfo)
			{
				var blank = (exportInfo.Header == null);
				if (blank)
				{
					var versionStr = DateTime.Now.ToString("O");

					var departmentListAttr = parcelDoc.CreateAttribute("DEPARTMENT_LIST");
					departmentListAttr.Value = versionStr;
					envelope.Attributes.Append(departmentListAttr);

					var sttextListAttr = parcelDoc.CreateAttribute("STTEXT_LIST");
					sttextListAttr.Value = versionStr;
					envelope.Attributes.Append(sttextListAttr);

					var visaTypeAttr = parcelDoc.CreateAttribute("VISA_TYPE");
					visaTypeAttr.Value = versionStr;
					envelope.Attributes.Append(visaTypeAttr);

					var resolutionCatAttr = parcelDoc.CreateAttribute("RESOLUTION_CATEGORY");
					resolutionCatAttr.Value = versionStr;
					envelope.Attributes.Append(resolutionCatAttr);

					var statusReplyAttr = parcelDoc.CreateAttribute("STATUS_REPLY");
					statusReplyAttr.Value = versionStr;
					envelope.Attributes.Append(statusReplyAttr);

					var usersAttr = parcelDoc.CreateAttribute("USERS");
					usersAttr.Value = versionStr;
					envelope.Attributes.Append(usersAttr);

					var foldersAttr = parcelDoc.CreateAttribute("FOLDERS");
					foldersAttr.Value = versionStr;
					envelope.Attributes.Append(foldersAttr);
				} else
				{
					if (exportInfo.Header.DEPARTMENT_LIST != null)
					{
						var departmentListAttr = parcelDoc.CreateAttribute("DEPARTMENT_LIST");
						departmentListAttr.Value = exportInfo.Header.DEPARTMENT_LIST.Value.ToString("O");
						envelope.Attributes.Append(departmentListAttr);
					}

					if (exportInfo.Header.STTEXT_LIST != null)
					{
						var sttextListAttr = parcelDoc.CreateAttribute("STTEXT_LIST");
						sttextListAttr.Value = exportInfo.Header.STTEXT_LIST.Value.ToString("O");
						envelope.Attributes.Append(sttextListAttr);
					}

					if (exportInfo.Header.VISA_TYPE != null)
					{
						var visaTypeAttr = parcelDoc.CreateAttribute("VISA_TYPE");
						visaTypeAttr.Value = exportInfo.Header.VISA_TYPE.Value.ToString("O");
						envelope.Attributes.Append(visaTypeAttr);
					}

					if (exportInfo.Header.RESOLUTION_CATEGORY != null)
					{
						var resolutionCatAttr = parcelDoc.CreateAttribute("RESOLUTION_CATEGORY");
						resolutionCatAttr.Value = exportInfo.Header.RESOLUTION_CATEGORY.Value.ToString("O");
						envelope.Attributes.Append(resolutionCatAttr);
					}

					if (exportInfo.Header.STATUS_REPLY != null)
					{
						var statusReplyAttr = parcelDoc.CreateAttribute("STATUS_REPLY");
						statusReplyAttr.Value = exportInfo.Header.STATUS_REPLY.Value.ToString("O");
						envelope.Attributes.Append(statusReplyAttr);
					}

					if (exportInfo.Header.USERS != null)
					{
						var usersAttr = parcelDoc.CreateAttribute("USERS");
						usersAttr.Value = exportInfo.Header.USERS.Value.ToString("O");
						envelope.Attributes.Append(usersAttr);
					}

					if (exportInfo.Header.FOLDERS != null)
					{
						var foldersAttr = parcelDoc.CreateAttribute("FOLDERS");
						foldersAttr.Value = exportInfo.Header.FOLDERS.Value.ToString("O");
						envelope.Attributes.Append(foldersAttr);
					}
				}
			}

			if (isBlank)
			{
				// Blank mode lists the transferred files themselves. Each file is paired with a
				// same-named ".pdf" companion, matched case-insensitively. The companion is
				// recorded in added so it is not listed again on its own. For example, with
				// [a.doc, a.pdf], "a.doc" gets pdf="a.pdf" and "a.pdf" is then skipped.
				var added = new List<HttpFile>();
				foreach (var f in httpInfo.Files)
				{
					if (added.Contains(f)) continue;

					var path = Path.Combine(dir, f.Name);
					// Files named in HttpInfo but absent from the parcel folder are left out.
					if (!File.Exists(path)) continue;

					var pdfName = "";
					ulong pdfSize = 0;
					var pdfChecksum = "";

					var dotPos = f.Name.LastIndexOf('.');
					// A dot at position 0 or no dot at all (for example ".cfg" or "README") means
					// no base name, so no PDF companion is searched.
					if (dotPos > 0)
					{
						var name = f.Name.Substring(0, dotPos);

						var pdf = httpInfo.Files.FirstOrDefault(f1 => f1.Name.ToLower() == name.ToLower() + ".pdf");
						
						if (pdf != null)
						{
							added.Add(pdf);
							pdfName = pdf.Name;
							pdfSize = pdf.Size;
							pdfChecksum = pdf.Checksum;
						}
					}
						
						
					var fNode = parcelDoc.CreateElement("f");

					var nAttr = parcelDoc.CreateAttribute("n");
					nAttr.Value = f.Name;
					fNode.Attributes.Append(nAttr);

					var sAttr = parcelDoc.CreateAttribute("s");
					sAttr.Value = (f == null ? (ulong)0 : f.Size).ToString();
					fNode.Attributes.Append(sAttr);

					var cAttr = parcelDoc.CreateAttribute("c");
					cAttr.Value = (f == null ? "" : (f.Checksum));
					fNode.Attributes.Append(cAttr);

					if (!string.IsNullOrEmpty(pdfName))
					{
						var pdfAttr = parcelDoc.CreateAttribute("pdf");
						pdfAttr.Value = pdfName;
						fNode.Attributes.Append(pdfAttr);

						var pdfSAttr = parcelDoc.CreateAttribute("pdfs");
						pdfSAttr.Value = pdfSize.ToString();
						fNode.Attributes.Append(pdfSAttr);

						var pdfCAttr = parcelDoc.CreateAttribute("pdfc");
						pdfCAttr.Value = pdfChecksum;
						fNode.Attributes.Append(pdfCAttr);
					}

					envelope.AppendChild(fNode);
				}
			}

			// Each exported document becomes a "d" element. "n" and "d" hold the registration
			// number and the date in sortable "s" format, and "cd" holds the document timestamp.
			if (exportInfo != null && exportInfo.DocumentList != null && exportInfo.DocumentList.Document != null)
			{
				foreach (var dNode in exportInfo.DocumentList.Document)
				{
					var document = parcelDoc.CreateElement("d");

					var lidAttr = parcelDoc.CreateAttribute("l");
					lidAttr.Value = dNode.LID;
					document.Attributes.Append(lidAttr);

					var rdnAttr = parcelDoc.CreateAttribute("n");
					rdnAttr.Value = dNode.RegistrationInfo.Number;
					document.Attributes.Append(rdnAttr);

					var rddAttr = parcelDoc.CreateAttribute("d");
					rddAttr.Value = dNode.RegistrationInfo.Date.ToString("s");
					document.Attributes.Append(rddAttr);

					var ctAttr = parcelDoc.CreateAttribute("cd");
					ctAttr.Value = dNode.Timestamp.ToString("O");
					document.Attributes.Append(ctAttr);

					var banAttr = parcelDoc.CreateAttribute("a");
					banAttr.Value = String.IsNullOrEmpty(dNode.Annotation) ? "" : dNode.Annotation;
					document.Attributes.Append(banAttr);

					if (dNode.File != null)
					{
						foreach (var file in dNode.File)
						{
							// A document file is listed only when its ResourceID resolves to a
							// header resource and that resource's unique name appears among the
							// transferred files. Unresolved files are skipped silently.
							var mResource = exportInfo.Header.ResourceList.Resource.FirstOrDefault
								(r => r.UID == file.ResourceID);

							if (mResource == null) continue;

							var mFile = httpInfo.Files == null ? null :
								httpInfo.Files.FirstOrDefault(f => f != null && f.Name == mResource.UniqueName);

							if (mFile == null) continue;

							var pdfName = "";
							ulong pdfSize = 0;
							var pdfChecksum = "";

							// The PDF companion is searched in three steps, and the first match
							// wins. Take "report[12].docx" as an example. Step 1 looks for
							// "report-comments*.pdf", using the part before the last '['. Step 2
							// looks for "report[12]-comments*.pdf". Step 3 accepts any PDF
							// starting with "report[12]". Step 1 is skipped when there is no '['
							// after the first character.
							var dotPos = mResource.UniqueName.LastIndexOf('.');
							var bracketPos = mResource.UniqueName.LastIndexOf('[');
							if (dotPos > 0)
							{
								var name = mResource.UniqueName.Substring(0, dotPos);
								var plainName = bracketPos <= 0 ? null : mResource.UniqueName.Substring(0, bracketPos);

								var pdf = httpInfo.Files == null || plainName == null ? null :
									httpInfo.Files.FirstOrDefault(f => f != null && f.Name != null &&
										f.Name.ToLower().StartsWith(plainName.ToLower()+"-comments") && f.Name.ToLower().EndsWith(".pdf"));
								if (pdf == null && httpInfo.Files != null && name != null)
									pdf = httpInfo.Files.FirstOrDefault(f => f.Name.ToLower().StartsWith(name.ToLower() + "-comments") && f.Name.ToLower().EndsWith(".pdf"));
								if (pdf == null && httpInfo.Files != null && name != null)
									pdf = httpInfo.Files.FirstOrDefault(f => f.Name.ToLower().StartsWith(name.ToLower()) && f.Name.ToLower().EndsWith(".pdf"));

								if (pdf != null)
								{
									pdfName = pdf.Name;
									pdfSize = pdf.Size;
									pdfChecksum = pdf.Checksum;
								}
							}

							var dFile = parcelDoc.CreateElement("f");

							var nameAttr = parcelDoc.CreateAttribute("n");
							nameAttr.Value = mResource.UniqueName;
							dFile.Attributes.Append(nameAttr);

							var sizeAttr = parcelDoc.CreateAttribute("s");
							// "s" and "c" describe the transferred file from HttpInfo, while "sz"
							// further down is the size recorded on the exported document file.
							sizeAttr.Value = (mFile == null ? 0 : (ulong)mFile.Size).ToString();
							dFile.Attributes.Append(sizeAttr);

							var checksumAttr = parcelDoc.CreateAttribute("c");
							checksumAttr.Value = (mFile == null ? "" : mFile.Checksum);
							dFile.Attributes.Append(checksumAttr);

							var descriptionAttr = parcelDoc.CreateAttribute("d");
							descriptionAttr.Value = file.Description;
							dFile.Attributes.Append(descriptionAttr);

							var extensionAttr = parcelDoc.CreateAttribute("e");
							extensionAttr.Value = file.Extension;
							dFile.Attributes.Append(extensionAttr);

							var orderNumAttr = parcelDoc.CreateAttribute("o");
							orderNumAttr.Value = file.OrderNum.ToString();
							dFile.Attributes.Append(orderNumAttr);

							var fLidAttr = parcelDoc.CreateAttribute("l");
							fLidAttr.Value = file.LID;
							dFile.Attributes.Append(fLidAttr);

							var fSizeAttr = parcelDoc.CreateAttribute("sz");
							fSizeAttr.Value = file.Size.ToString();
							dFile.Attributes.Append(fSizeAttr);

							if (!string.IsNullOrEmpty(pdfName))
							{
								var pdfAttr = parcelDoc.CreateAttribute("pdf");
								pdfAttr.Value = pdfName;
								dFile.Attributes.Append(pdfAttr);

								var pdfSAttr = parcelDoc.CreateAttribute("pdfs");
								pdfSAttr.Value = pdfSize.ToString();
								dFile.Attributes.Append(pdfSAttr);

								var pdfCAttr = parcelDoc.CreateAttribute("pdfc");
								pdfCAttr.Value = pdfChecksum;
								dFile.Attributes.Append(pdfCAttr);
							}

							if (file.EDS != null)
							{
								// Each signature becomes an "es" child of the file element. Its
								// name, size and checksum come from the resource resolved through
								// the file's ResourceID.
								foreach (var eds in file.EDS)
								{
									var edsRes = exportInfo.Header.ResourceList.Resource.FirstOrDefault
										(r => r.UID == file.ResourceID);

									var edsFile = httpInfo.Files == null ? null :
										httpInfo.Files.FirstOrDefault(f => f.Name == edsRes.UniqueName);

									var edsNode = parcelDoc.CreateElement("es");

									var certificateAttr = parcelDoc.CreateAttribute("cer");
									certificateAttr.Value = eds.Certificate;
									edsNode.Attributes.Append(certificateAttr);

									var edsDateAttr = parcelDoc.CreateAttribute("d");
									// A signature without a date gets an empty "d" attribute
									// rather than none.
									edsDateAttr.Value = eds.Date.HasValue ? eds.Date.Value.ToString("s") : "";
									edsNode.Attributes.Append(edsDateAttr);

									var edsLidAttr = parcelDoc.CreateAttribute("l");
									edsLidAttr.Value = eds.LID;
									edsNode.Attributes.Append(edsLidAttr);

									var edsKindAttr = parcelDoc.CreateAttribute("k");
									edsKindAttr.Value = eds.KindID.ToString();
									edsNode.Attributes.Append(edsKindAttr);

									var edsNameAttr = parcelDoc.CreateAttribute("n");
									edsNameAttr.Value = edsRes == null ? "" : edsRes.UniqueName;
									edsNode.Attributes.Append(edsNameAttr);

									var edsSizeAttr = parcelDoc.CreateAttribute("s");
									edsSizeAttr.Value = (edsFile == null ? 0 : (ulong)edsFile.Size).ToString();
									edsNode.Attributes.Append(edsSizeAttr);

									var edsChecksumAttr = parcelDoc.CreateAttribute("c");
									edsChecksumAttr.Value = (edsFile == null ? "" : edsFile.Checksum);
									edsNode.Attributes.Append(edsChecksumAttr);

									dFile.AppendChild(edsNode);
								}
							}

							document.AppendChild(dFile);
						}
					}

					envelope.AppendChild(document);
				}
			}

			var post = envelope.OuterXml;

			// Brackets are replaced in the serialized text, so every '[' and ']' in attribute
			// values becomes a numeric character reference that XML parsers read back unchanged;
			// for example, "a[1].doc" becomes "a&#91;1&#93;.doc".
			return post.Replace("[", "&#91;").Replace("]", "&#93;");
		}

		/// <summary>
		/// Sets Read from the folder items in cabinets of the department whose node is the high
		/// node of the chief's department. The query is picked by event type. Resolution events
		/// look up the document and resolution. Visa and sign events look up the project and the
		/// visa/sign record. Blank events look up the project or the document, adding the
		/// resolution for resolution forwards. Any other event type leaves Read unchanged.
		/// NotifyItem and its Event must be non-null.
		/// </summary>
		private void CheckRead(MobileChiefSettings settings, Chief chief, DeloExport.Document mainDoc)
		{
			var sql = "";

			if (NotifyItem.EventType == EventType.ResProject || NotifyItem.EventType == EventType.InitiativeResolutionDocument)
			{
				sql = @"
				    SELECT DISTINCT GREEN_FLAG F 
				    FROM DOC_FOLDER_ITEM ITM
					    INNER JOIN FOLDER FLD  ON FLD.ISN_FOLDER=ITM.ISN_FOLDER
					    INNER JOIN CABINET CAB ON CAB.ISN_CABINET=FLD.ISN_CABINET
					    INNER JOIN DEPARTMENT DEP ON DEP.DUE=CAB.DUE
					    INNER JOIN DEPARTMENT DL ON DEP.ISN_NODE=DL.ISN_HIGH_NODE
				    WHERE ITM.ISN_DOC=" + NotifyItem.Event.EntityIsn +
				" AND ITM.ISN_RESOLUTION=" + NotifyItem.Event.SubEntityIsn +
				@" AND DL.DUE=?
				AND NOT GREEN_FLAG IS NULL";
			}
			else
				if (NotifyItem.EventType == EventType.Visa || NotifyItem.EventType == EventType.Sign)
				{
					sql = @"
				SELECT DISTINCT GREEN_FLAG F 
				FROM PRJ_FOLDER_ITEM ITM
					INNER JOIN FOLDER FLD  ON FLD.ISN_FOLDER=ITM.ISN_FOLDER
					INNER JOIN CABINET CAB ON CAB.ISN_CABINET=FLD.ISN_CABINET
					INNER JOIN DEPARTMENT DEP ON DEP.DUE=CAB.DUE
					INNER JOIN DEPARTMENT DL ON DEP.ISN_NODE=DL.ISN_HIGH_NODE
				WHERE ITM.ISN_PRJ=" + NotifyItem.Event.EntityIsn +
				" AND ITM.ISN_PRJ_VISA_SIGN=" + NotifyItem.Event.SubEntityIsn +
				@" AND DL.DUE=?
				AND NOT GREEN_FLAG IS NULL";
				}
				else
					if (NotifyItem.EventType == EventType.Blank && NotifyItem.Event.ForwardType == ForwardType.Project)
					{
						sql = @"
				SELECT DISTINCT GREEN_FLAG F 
				FROM PRJ_FOLDER_ITEM ITM
					INNER JOIN FOLDER FLD  ON FLD.ISN_FOLDER=ITM.ISN_FOLDER
					INNER JOIN CABINET CAB ON CAB.ISN_CABINET=FLD.ISN_CABINET
					INNER JOIN DEPARTMENT DEP ON DEP.DUE=CAB.DUE
					INNER JOIN DEPARTMENT DL ON DEP.ISN_NODE=DL.ISN_HIGH_NODE
				WHERE ITM.ISN_PRJ=" + NotifyItem.Event.EntityIsn +
				@" AND DL.DUE=?
				AND NOT GREEN_FLAG IS NULL";
					}
					else
						if (NotifyItem.EventType == EventType.Blank)
						{
							if (NotifyItem.Event.ForwardType == ForwardType.Resolution)
							{
								sql = @"
				        SELECT DISTINCT GREEN_FLAG F 
				        FROM DOC_FOLDER_ITEM ITM
					        INNER JOIN FOLDER FLD  ON FLD.ISN_FOLDER=ITM.ISN_FOLDER
					        INNER JOIN CABINET CAB ON CAB.ISN_CABINET=FLD.ISN_CABINET
					        INNER JOIN DEPARTMENT DEP ON DEP.DUE=CAB.DUE
					        INNER JOIN DEPARTMENT DL ON DEP.ISN_NODE=DL.ISN_HIGH_NODE
				        WHERE ITM.ISN_DOC=" + NotifyItem.Event.EntityIsn +
							" AND ITM.ISN_RESOLUTION=" + NotifyItem.Event.SubEntityIsn +
							@" AND DL.DUE=?
				        AND NOT GREEN_FLAG IS NULL";
							}
							else
							{
								sql = @"
				        SELECT DISTINCT GREEN_FLAG F 
				        FROM DOC_FOLDER_ITEM ITM
					        INNER JOIN FOLDER FLD  ON FLD.ISN_FOLDER=ITM.ISN_FOLDER
					        INNER JOIN CABINET CAB ON CAB.ISN_CABINET=FLD.ISN_CABINET
					        INNER JOIN DEPARTMENT DEP ON DEP.DUE=CAB.DUE
					        INNER JOIN DEPARTMENT DL ON DEP.ISN_NODE=DL.ISN_HIGH_NODE
				        WHERE ITM.ISN_DOC=" + NotifyItem.Event.EntityIsn +
							@" AND DL.DUE=?
				        AND NOT GREEN_FLAG IS NULL";
							}
						}

			// No query was chosen for this event type, so the read state stays as it was.
			if (String.IsNullOrEmpty(sql))
				return;

			// The flag column is read as Int16 for connection strings starting with
			// "Provider=SQLOLEDB", and as a decimal otherwise.
			var gre6 = settings.DBConnectionString.StartsWith("Provider=SQLOLEDB");

			using (var cn = new OleDbConnection(settings.DBConnectionString))
			{
				cn.Open();
				using (var trans = cn.BeginTransaction(System.Data.IsolationLevel.Serializable))
				{
					using (var cmd = cn.CreateCommand())
					{
						cmd.Transaction = trans;
						cmd.CommandText = sql;
						// OLE DB binds parameters by position, so this value fills the single '?'
						// placeholder. The entity ISNs are already part of the query text.
						cmd.Parameters.AddWithValue("DUE", chief.Department.Due);

						using (var rdr = cmd.ExecuteReader())
						{
							if (rdr == null) return;

							bool found = false;
							// Read becomes true at the first row whose flag is 0, and the loop
							// stops there. Rows 1 then 0 end with Read = true. A single row with 1
							// ends with Read = false.
							while (rdr.Read())
							{
								if (!found)
									found = true;
								Read = (gre6 ? rdr.GetInt16(0) : (int) rdr.GetDecimal(0)) == 0;

								if (Read)
									break;
							}
							// No matching rows at all also counts as read.
							if (!Read && !found) Read = true;
						}
					}
					trans.Commit();
				}
			}
		}

		/// <summary>
		/// Rebuilds the parcel folder from the database and returns the request, export data and
		/// file list through the ref parameters. Exceptions from GenerateMessage propagate out, so
		/// nothing is written for a missing document. Message.xml is written before
		/// GenerateHttpInfo scans the folder and is excluded there by name. Message11.xml,
		/// HttpInfo.xml and Email.qry are written after the scan.
		/// </summary>
		public virtual void RestoreFiles(CompilerResults cr, MobileChiefSettings settings, UserRepository repository,
			NHibernate.ISession session, string directory, Chief chief, ref Request request, ref ExportInfo exportInfo, ref HttpInfo httpInfo)
		{
			request = ToRequest(repository, session);
			var message = GenerateMessage(repository, session);

			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			exportInfo = GenerateExportInfo(chief, message, repository, session);
			// UpdateData runs before the first write, so Message.xml already contains its changes.
			exportInfo.UpdateData(cr, chief);

			// This first copy keeps the chief's protocol version. The copy written further down is
			// stamped "1.1".
			Serializer.SerializeToFile(exportInfo, Path.Combine(directory, "Message.xml"));

			var cachePath = SettingsHelper.GetCacheDir(settings.RequestCreateSettings);
			httpInfo = GenerateHttpInfo(exportInfo, request, chief, directory, cachePath, repository, session);

			// The header, every approval and visa on each document, and every task control are
			// stamped "1.1". The same exportInfo object is then returned to the caller.
			exportInfo.Header.Version = "1.1";
			if (exportInfo.DocumentList != null)
			{
				foreach (var doc in exportInfo.DocumentList.Document)
				{
					if (doc.Approval != null)
					{
						foreach (var a in doc.Approval)
						{
							a._Version = "1.1";
						}
					}
					if (doc.Visa != null)
					{
						foreach (var v in doc.Visa)
						{
							v._Version = "1.1";
						}
					}
				}
			}
			if (exportInfo.TaskList != null)
			{
				foreach (var t in exportInfo.TaskList.Task)
				{
					if (t.Control != null)
					{
						t.Control._Version = "1.1";
					}
				}
			}

			Serializer.SerializeToFile(exportInfo, Path.Combine(directory, "Message11.xml"));

			Serializer.SerializeToFile(httpInfo, Path.Combine(directory, "HttpInfo.xml"));
			Serializer.SerializeToFile(request, Path.Combine(directory, "Email.qry"));
		}

		public virtual Request ToRequest(UserRepository repository, NHibernate.ISession session)
		{
			// Key and Subject use the event's parent key when present, else the parcel key.
			// Subject requires NotifyItem.Event to be non-null even though Key tolerates null.
			// CollisionUsers are the chief's workers with SendCollision set.
			var chief = NotifyItem.Chief ?? 
				repository.GetChiefByEmail(ParcelIdentifier.Adressee, session);

			return new Request()
			{
				Chief = chief,
				ChiefSequrityId = chief == null ? (int?) null : chief.SequrityId,
				ChiefUserId = chief == null ? 0 : chief.UserId,
				CollisionUsers = chief == null ? new List<User>() : chief.Workers.Where(w => w.SendCollision).Select(w => (User)w).ToList(),
				EventType = NotifyItem.EventType,
				IsnEntity = NotifyItem.Event == null ? 0 : NotifyItem.Event.EntityIsn,
				IsnSubEntity = NotifyItem.Event == null ? 0 : NotifyItem.Event.SubEntityIsn,
				Key = NotifyItem.Event == null || String.IsNullOrEmpty(NotifyItem.Event.ParentKey) ? 
					ParcelIdentifier.Key : 
					NotifyItem.Event.ParentKey,
				ServiceId = "MOBILE1C-HIEF-SUBS-SOLDEVO1-M1FOR1DELO96",
				Subject = ((NotifyItem.Finished && !String.IsNullOrEmpty(NotifyItem.Event.ParentKey)
						&& (NotifyItem.Event.ForController != true) && (NotifyItem.Event.ForResponsible != true)) ? "RE:" : "") +
						"ServiceSubject:REQUEST Key:" +
					(String.IsNullOrEmpty(NotifyItem.Event.ParentKey) ? 
						ParcelIdentifier.Key : 
						NotifyItem.Event.ParentKey) +
					((NotifyItem.Event.ForController == true) || (NotifyItem.Event.ForResponsible == true) ?
						" Server:Control" :
						(NotifyItem.Finished && !String.IsNullOrEmpty(NotifyItem.Event.ParentKey)) ?
							" Server:Finished" :
							"")
			};
		}

		/// <summary>
		/// Loads the event's document with a read lock and exports it into a new Message. It throws
		/// unless the exported documents include the entity ISN. For resolution events the tasks
		/// must also contain the sub-entity ISN, and for visa and sign events the visas must. Other
		/// event types get no sub-entity check.
		/// </summary>
		public virtual Message GenerateMessage(UserRepository repository, NHibernate.ISession session)
		{
			var result = new Message();
			var doc = repository.GetDocument(NotifyItem.Event.EntityIsn.ToString(), NHibernate.LockMode.Read, session);

			if (doc == null)
				throw new Exception("Document not found");

			DALExporter.AddDocumentToMessage(result, doc, repository, session);

			if (result == null || result.Documents == null ||
				result.Documents.All(d => d.LID != NotifyItem.Event.EntityIsn.ToString()))
				throw new Exception("Document not found");

			switch (NotifyItem.EventType)
			{
				case EventType.ResProject:
				case EventType.InitiativeResolutionDocument:
					if (result.Tasks == null || result.Tasks.All(t => t.LID != NotifyItem.Event.SubEntityIsn.ToString()))
						throw new Exception("Task not found");
					break;
				case EventType.Visa:
				case EventType.Sign:
					if (result.Visas == null || result.Visas.All(v => v.LID != NotifyItem.Event.SubEntityIsn.ToString()))
						throw new Exception("Visa/sign not found");
					break;
			}

			return result;
		}

		public virtual ExportInfo GenerateExportInfo(Chief chief, Message message, UserRepository repository, NHibernate.ISession session)
		{
			// Each dictionary's timestamp becomes the header version that GetMessageText later
			// emits as a dictionary stamp.
			var department_list = Types.Utils.GetDictionaryFromDatabase("DEPARTMENT_LIST", repository, session, chief);
			var sttext_list = Types.Utils.GetDictionaryFromDatabase("STTEXT_LIST", repository, session, chief);
			var resolution_category = Types.Utils.GetDictionaryFromDatabase("RESOLUTION_CATEGORY", repository, session, chief);
			var reply_status = Types.Utils.GetDictionaryFromDatabase("STATUS_REPLY", repository, session, chief);
			var visa_type = Types.Utils.GetDictionaryFromDatabase("VISA_TYPE", repository, session, chief);
			var users = Types.Utils.GetUsersFromDatabase(repository, session);

			// Header = { ... } is a nested object initializer: it sets properties on the Header
			// that ExportInfo already holds instead of creating a new one. DocumentList.Document
			// and TaskList.Task below are likewise used without being created here. The protocol
			// version defaults to "1.0" when the chief has none.
			var result = new ExportInfo
			{
				Header = {
					Time = DateTime.Now,
					Version = String.IsNullOrEmpty(chief.ProtocolVersion) ? "1.0" : chief.ProtocolVersion,
					DEPARTMENT_LIST = department_list.Timestamp,
					STTEXT_LIST = sttext_list.Timestamp,
					RESOLUTION_CATEGORY = resolution_category.Timestamp,
					STATUS_REPLY = reply_status.Timestamp,
					VISA_TYPE = visa_type.Timestamp,
					USERS = users.Timestamp
				},
				Event = new Types.Events.Event
				{
					EventType = NotifyItem.EventType,
					IsnEntity = NotifyItem.Event.EntityIsn,
					IsnSubEntity = NotifyItem.Event.SubEntityIsn,
					Key = ParcelIdentifier.Key,
					Finished = NotifyItem.Event.Finished,
					Control = NotifyItem.Event.Control,
					ForController = NotifyItem.Event.ForController == true,
					ForResponsible = NotifyItem.Event.ForResponsible == true
				}
			};

			// These accumulators are shared by every Convert call, so entries collect across all
			// documents. Of them, only tasks is read back here, into the task list.
			var rubrics = new List<Rubric>();
			var contacts = new List<Contact>();
			var userFolders = new List<UserFolder>();
			var organizations = new List<Organization>();
			var contactDepartments = new List<ContactDepartment>();
			var officialPersons = new List<OfficialPerson>();
			var privatePersons = new List<PrivatePerson>();
			var regions = new List<Region>();
			var deloFiles = new List<DeloFile>();
			var visas = new List<Visa>();
			var approvals = new List<Approval>();
			var links = new List<Link>();
			var linksTypes = new List<LinkType>();
			var tasks = new List<Task>();
			var executionStatuses = new List<ExecutionStatus>();
			var categories = new List<Category>();
			var taskFiles = new List<DALDeloFile>();
			var taskVisas = new List<DALVisa>();
			var taskApprovals = new List<DALApproval>();
			var taskLinks = new List<DALLink>();
			var taskTasks = new List<DALTask>();
			var taskEdss = new List<DALEDS>();
			// Null documents in the message are skipped.
			foreach (var d in message.Documents.Where(d => d != null))
			{
				result.DocumentList.Document.Add(ExportConverter.Convert(d, rubrics, contacts, userFolders,
					organizations, contactDepartments, officialPersons, privatePersons,
					regions, deloFiles, visas, approvals, links, linksTypes, tasks,
					executionStatuses, categories, taskFiles, taskVisas, taskApprovals, taskLinks, taskTasks, taskEdss));
			}

			result.TaskList.Task.AddRange(tasks);

			return result;
		}

		public virtual HttpInfo GenerateHttpInfo(ExportInfo passport, Request request, Chief chief,
			string path, string cachePath, UserRepository repository, NHibernate.ISession session)
		{
			// The main document supplies EntityDate and Annotation. Without one, EntityDate is
			// DateTime.MinValue and Annotation is null.
			var mainDocument = passport.DocumentList.Document.FirstOrDefault(d => d.MainDocument);

			var result = new HttpInfo
			{
				Subject = request.Subject,
				Date = DateTime.Now,
				Id = NotifyItem.Event.EntityIsn.ToString(),
				Key = ParcelIdentifier.Key,
				EntityNum = NotifyItem.Event.EntityNum,
				EntityDate = mainDocument == null ? DateTime.MinValue : mainDocument.RegistrationInfo.Date,
				Annotation = mainDocument == null ? null : mainDocument.Annotation,
				EventType = NotifyItem.EventType.ToString(),
				InfoType = InfoType.Message,
				UserName = chief.Name,
				UserAddress = chief.Email,
				Files = new List<HttpFile>(),
				FilesFullNames = new List<String>(),
				Request = request
			};

			// Message.xml and Operation.xml are passed as names to ignore in every folder scanned
			// below.
			var filesToIgnore = new[] {
				"Message.xml".ToUpper(), 
				"Operation.xml".ToUpper()
				}; 

			result.AddFilesFromDirectory(filesToIgnore, null, path, passport);

			foreach (var doc in passport.DocumentList.Document)
			{
				// Cached files come from cachePath/prj/LID for projects and cachePath/doc/LID for
				// other document types; for example, cache\doc\123. A folder that does not exist
				// is skipped.
				var cacheDir = Path.Combine(cachePath, doc.Type == DocumentType.Project ? "prj" : "doc");
				cacheDir = Path.Combine(cacheDir, doc.LID);

				if (Directory.Exists(cacheDir))
					result.AddFilesFromDirectory(filesToIgnore, null, cacheDir, passport);
			}

			return result;
		}
	}
}
