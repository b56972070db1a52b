/*
 * Holds the stylesheets embedded as resources and copies them into a working directory when they
 * are missing or stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SOLDEVO.Briefcase.WF.Resources;
using log4net;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public static class XsltHelper
    {
        public static XsltItem Collision = new XsltItem(
            "Collision.xslt",
            Resource.Collision
            );

        public static XsltItem CollisionSubject = new XsltItem(
            "CollisionSubject.xslt",
            Resource.CollisionSubject
            );

        /// <summary>
        /// Static fields initialize in text order, so this list must stay below the items it holds;
        /// if moved above them, it would hold nulls.
        /// </summary>
        private static readonly List<XsltItem> AllItems = new List<XsltItem>
        {
            Collision,
            CollisionSubject
        };

        /// <summary>
        /// Creates the directory if needed, then writes each item's content as UTF-8 when its file
        /// is absent or was last written before updateDate. Newer files are left untouched.
        /// </summary>
        public static void CheckXsltDir(string xsltDir, DateTime updateDate)
        {
            if (!Directory.Exists(xsltDir))
            {
                Directory.CreateDirectory(xsltDir);
            }

            foreach (var item in AllItems)
            {
                var fileName = Path.Combine(xsltDir, item.FileName);
                FileInfo info = new FileInfo(fileName);
                if (!info.Exists || info.LastWriteTime < updateDate)
                {
                    File.WriteAllText(fileName, item.Content, Encoding.UTF8);
                }
            }
        }

        public class XsltItem
        {
            public string FileName;
            public string Content;

            public XsltItem(string fileName, string content)
            {
                FileName = fileName;
                Content = content;
            }
        }
    }
}
