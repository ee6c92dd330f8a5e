/*
 * Holds id strings that the assembly carries as repeatable assembly-level attributes and reports
 * them in raw or parsed form. The constructor strips the "$Id: " prefix and the " $" suffix, and
 * ParsedSvnId splits what remains into file name, revision, date-time and author. The static
 * properties gather every such attribute from the executing assembly and return the ids sorted by
 * text or by file name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace brabevex.Stm32
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class SvnAttribute : Attribute
    {
        public class Id
        {
            public string FileName { get; set; }
            public int Revision { get; set; }
            public DateTime DateTime { get; set; }
            public string Author { get; set; }

            public override string ToString()
            {
                return string.Format("{0} {1} {2} {3}", FileName, Revision, DateTime, Author);
            }
        }

        private readonly string m_svn_id;

        public SvnAttribute(string svn_id)
        {
            // Replace removes every occurrence of each marker, not only at the ends of the string.
            m_svn_id = svn_id.Replace("$Id: ", "");
            m_svn_id = m_svn_id.Replace(" $", "");
        }

        public string SvnId
        {
            get
            {
                return m_svn_id;
            }
        }

        public Id ParsedSvnId
        {
            get
            {
                string[] tokens;
                Id parsed_id;

                // Expects at least five space-separated tokens: file, revision, date, time and
                // author. Fewer throw IndexOutOfRangeException, a non-numeric revision throws
                // FormatException, and a file name containing a space shifts every later token.
                // The date and time tokens are joined with "T" into one combined string for
                // DateTime.Parse.
                tokens = m_svn_id.Split(' ');

                parsed_id = new Id()
                {
                    FileName = tokens[0],
                    Revision = int.Parse(tokens[1]),
                    DateTime = DateTime.Parse(tokens[2] + "T" + tokens[3]),
                    Author = tokens[4]
                };

                return parsed_id;
            }
        }

        private static SvnAttribute[] GetAttributes()
        {
            Type tp;
            object[] attributes;
            List<SvnAttribute> matching_attributes;
            SvnAttribute svn_attribute;

            tp = typeof(SvnAttribute);

            // Reads the attributes of the assembly that contains this class, not of the caller's
            // assembly.
            attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(tp, false);

            matching_attributes = new List<SvnAttribute>();

            foreach (object attribute in attributes)
            {
                svn_attribute = attribute as SvnAttribute;

                if (svn_attribute != null)
                {
                    matching_attributes.Add(svn_attribute);
                }
            }

            return matching_attributes.ToArray();
        }

        public static string[] AllSvnIds
        {
            get
            {
                List<string> svn_ids;
                SvnAttribute[] attributes;

                attributes = GetAttributes();

                svn_ids = new List<string>();

                foreach (SvnAttribute attribute in attributes)
                {
                    svn_ids.Add(attribute.SvnId);
                }

                // Each id starts with its file name, so sorting the text orders the ids mainly by
                // file.
                svn_ids.Sort();

                return svn_ids.ToArray();
            }
        }

        public static Id[] AllParsedSvnIds
        {
            get
            {
                List<Id> ids;
                SvnAttribute[] attributes;

                attributes = GetAttributes();

                ids = new List<Id>();

                foreach (SvnAttribute attribute in attributes)
                {
                    ids.Add(attribute.ParsedSvnId);
                }

                // List.Sort is not stable, so ids sharing a file name may come back in any order.
                ids.Sort((id1, id2) =>
                {
                    return id1.FileName.CompareTo(id2.FileName);
                });

                return ids.ToArray();
            }
        }

    }
}
