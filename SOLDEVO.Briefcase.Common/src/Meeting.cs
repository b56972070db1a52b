/*
 * Holds meeting data for XML serialization: Meeting has points, invited users, chairmen,
 * secretaries and attachments, and MeetingPoint has responsible users and attachments.
 * Interface-typed lists are hidden from XmlSerializer and mirrored by underscore-prefixed List
 * properties. Chairmen, Secretary and Responsible are written not as users but as comma-joined
 * positions in the meeting's InvitedUsers, so they only make sense together with that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class Meeting : IPersistent
    {
        /// <summary>
        /// Lists start empty so the _MeetingPoints and _Attachments getters, which call ToList
        /// without a null check, work on a new instance.
        /// </summary>
        public Meeting()
        {
            MeetingPoints = new List<MeetingPoint>();
            Attachments = new List<Attachment>();
        }

        public virtual DateTime Changed { get; set; }

        public virtual Guid Id { get; set; }

        [DisplayName("Название")]
        public virtual string Title { get; set; }

        [DisplayName("Место проведения")]
        public virtual string Location { get; set; }

        [DisplayName("Ответственный")]
        [XmlIgnore]
        public virtual IList<InvitedUser> Chairmen { get; set; }

        /// <summary>
        /// There is no setter, so nothing here turns the index string back into users.
        /// </summary>
        [XmlElement("Chairman")]
        public virtual List<string> _Chairmen
        {
            get
            {
                // If InvitedUsers is [A, B, C] and Chairmen is [C, A], this yields the single
                // string "2,0", and a chairman not in InvitedUsers gives -1. A null or empty list
                // yields null, so no element is written.
                if (Chairmen != null && Chairmen.Any())
                    return
                        new List<string>
                        {
                            Chairmen.Select(u => InvitedUsers.IndexOf(u).ToString())
                                    .Aggregate((c, a) => c + "," + a)
                        };
                return null;
            }
        }

        [DisplayName("Секретарь")]
        [XmlIgnore]
        public virtual IList<InvitedUser> Secretary { get; set; }

        [XmlElement("Secretary")]
        public virtual List<string> _Secretary
        {
            get
            {
                // Uses the same index encoding as _Chairmen, for the secretaries.
                if (Secretary != null && Secretary.Any())
                    return
                        new List<string>
                        {
                            Secretary.Select(u => InvitedUsers.IndexOf(u).ToString())
                                     .Aggregate((c, a) => c + "," + a)
                        };
                return null;
            }
        }

        [DisplayName("Дата")]
        public virtual DateTime Date { get; set; }

        [XmlIgnore]
        [DisplayName("Вопросы")]
        public virtual IList<MeetingPoint> MeetingPoints { get; set; }

        [XmlElement(ElementName = "MeetingPoints")]
        public virtual List<MeetingPoint> _MeetingPoints
        {
            // The getter returns a copy, so adding to it leaves MeetingPoints unchanged, while the
            // setter stores the given list itself.
            get { return MeetingPoints.ToList(); }
            set { MeetingPoints = value; }
        }

        [DisplayName("Приглашенные сотрудники")]
        [XmlIgnore]
        public virtual IList<InvitedUser> InvitedUsers { get; set; }


        [XmlElement(ElementName = "InvitedUsers")]
        public virtual List<InvitedUser> _InvitedUsers
        {
            get
            {
                // Unlike the other mirrors, this one returns null for a missing list instead of
                // calling ToList on it.
                if (InvitedUsers != null)
                    return InvitedUsers.ToList();
                return null;
            }
            set { InvitedUsers = value; }
        }

        [DisplayName("Файлы")]
        [XmlIgnore]
        public virtual IList<Attachment> Attachments { get; set; }

        [XmlElement(ElementName = "Attachments")]
        public virtual List<Attachment> _Attachments
        {
            get { return Attachments.ToList(); }
            set { Attachments = value; }
        }

        public virtual NewsStates State { get; set; }
    }

    [Serializable]
    public class MeetingPoint
    {
        public MeetingPoint()
        {
            Attachments = new List<Attachment>();
            Responsible = new List<InvitedUser>();            
        }

        public virtual Guid Id { get; set; }

        [XmlIgnore]
        public virtual Meeting Meeting { get; set; }

        [DisplayName("Название")]
        public virtual string Title { get; set; }

        [XmlIgnore]
        [DisplayName("Ответственный")]
        public virtual IList<InvitedUser> Responsible { get; set; }

        [XmlElement("Responsible")]
        public virtual List<string> _Responsible
        {
            get
            {
                // Indices are positions in the parent meeting's InvitedUsers, reached through the
                // Meeting back reference, so Meeting must be set before this getter runs.
                if (Responsible != null && Responsible.Any())
                    return
                        new List<string>
                        {
                            Responsible.Select(r => Meeting.InvitedUsers.IndexOf(r).ToString())
                                       .Aggregate((c, a) => c + "," + a)
                        };
                return null;
            }
        }

        [XmlIgnore]
        [DisplayName("Файлы")]
        public virtual IList<Attachment> Attachments { get; set; }

        [XmlElement(ElementName = "Attachments")]
        public virtual List<Attachment> _Attachments
        {
            get { return Attachments.ToList(); }
            set { Attachments = value; }
        }

    }

    [Serializable]
    public class Attachment
    {
        /// <summary>
        /// Id is written as an XML attribute instead of a child element.
        /// </summary>
        [XmlAttribute]
        public virtual Guid Id { get; set; }

        [DisplayName("Описание")]
        public virtual string Title { get; set; }

        [DisplayName("Имя файла")]
        public virtual string FileName { get; set; }

        public virtual long Size { get; set; }

        public virtual string Checksum { get; set; }

        public virtual string PdfFileName { get; set; }

        public virtual long PdfSize { get; set; }

        public virtual string PdfChecksum { get; set; }
    }
}
