/*
 * Turns line-based CSV text into a TIA Portal watch table XML document built as a plain string.
 * BuildWatchTableXml writes the document header, the table element with ID 0 and an ObjectList,
 * then one entry per input line, then the footers. GetObjectList decides the entry kind per line
 * from its comma count and shares a running ID counter through a ref parameter, so every element
 * ID in the document is unique. Text values pass through EscapeXml, and display formats are
 * normalized through DisplayFormatMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TiaBridge.Openness
{
    /// <summary>
    /// Writes Siemens Watch/Force Table XML files compatible with TIA Portal Openness.
    /// </summary>
    public static class WatchTableXmlWriter
    {
        /// <summary>
        /// Keys ignore case; canonical format names map to themselves, and PLC data type names fold
        /// into a format, so "DINT" and "dint" both become "DEC_signed".
        /// </summary>
        private static readonly Dictionary<string, string> DisplayFormatMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"undef",        "Undef"},
                {"bool",         "Bool"},
                {"bin",          "Bin"},
                {"hex",          "Hex"},
                {"octal",        "Octal"},
                {"bcd",          "BCD"},
                {"string",       "String"},
                {"float",        "Float"},
                {"date",         "Date"},
                {"time",         "Time"},
                {"dec_signed",    "DEC_signed"},
                {"dec_unsigned",  "DEC_unsigned"},
                {"dec_sequence",   "DEC_sequence"},
                {"sint",         "DEC_signed"},
                {"int",          "DEC_signed"},
                {"dint",         "DEC_signed"},
                {"lint",         "DEC_signed"},
                {"usint",        "DEC_unsigned"},
                {"uint",         "DEC_unsigned"},
                {"udint",        "DEC_unsigned"},
                {"ulint",        "DEC_unsigned"},
                {"real",         "Float"},
                {"lreal",        "Float"},
                {"wstring",      "String"},
                {"tod",          "TIME_OF_DAY"},
                {"dt",           "DATE_AND_TIME"}
            };

        /// <summary>
        /// Line endings are normalized first, so CRLF, CR and LF input split into the same lines.
        /// </summary>
        public static string BuildWatchTableXml(string engineeringVersion, string tableName, string csvData)
        {
            var sb = new StringBuilder();
            string[] lines = (csvData ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            sb.Append(GetXmlHeader(engineeringVersion));
            sb.Append(GetWatchTableHeader(tableName));
            sb.Append("\t\t<ObjectList>" + "\n");

            int idCounter = 1;

            for (int i = 0; i < lines.Length; i++)
            {
                // Only the empty string left after a trailing newline is skipped; empty lines
                // elsewhere still become blank watch entries.
                if (i == lines.Length - 1 && lines[i].Length == 0)
                    continue;

                // The counter starts at 1 because the table element itself uses ID 0, and each
                // emitted entry advances it by three.
                sb.Append(GetObjectList(lines[i], ref idCounter));
            }

            sb.Append("\t\t</ObjectList>" + "\n");
            sb.Append(GetWatchTableFooter());
            sb.Append(GetXmlFooter());

            return sb.ToString();
        }

        private static string GetXmlHeader(string version)
        {
            // Uses local time for the Created value.
            DateTime dateTime = DateTime.Now;
            string created = dateTime.Year + "-" + dateTime.Month + "-" + dateTime.Day + "T" + dateTime.TimeOfDay + "Z";

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "\n" +
                   "<Document>" + "\n" +
                   "\t" + "<Engineering version=\"" + NormalizeVersion(version) + "\"/>" + "\n" +
                   "\t" + "<DocumentInfo>" + "\n" +
                   "\t\t" + "<Created> " + created + "</Created>" + "\n" +
                   "\t\t" + "<ExportSetting>WithDefaults</ExportSetting>" + "\n" +
                   "\t\t<InstalledProducts>" + "\n" +
                   "\t\t</InstalledProducts>" + "\n" +
                   "\t</DocumentInfo>" + "\n";
        }

        private static string GetWatchTableHeader(string name)
        {
            // ID 0 is fixed here; entry IDs start after it.
            return "\t<SW.WatchAndForceTables.PlcWatchTable ID=\"0\">" + "\n" +
                   "\t\t<AttributeList>" + "\n" +
                   "\t\t\t<Name>" + EscapeXml(name) + "</Name>" + "\n" +
                   "\t\t</AttributeList>" + "\n";
        }

        /// <summary>
        /// Field count picks the output: one empty field gives a blank watch entry, one field
        /// starting with '#' gives a comment entry, and exactly four fields give a watch entry. Any
        /// other count, such as "# a, b" with two fields, returns an empty string without using
        /// IDs.
        /// </summary>
        private static string GetObjectList(string objData, ref int id)
        {
            string result = "";
            // Removes stray line breaks so a caller passing an unsplit line cannot break the
            // element layout.
            objData = objData.Replace("\n", "").Replace("\r", "");

            int entryCount = objData.Split(',').Length;

            // A blank line becomes a watch entry with empty Address, ModifyValue and Name plus an
            // empty comment, using three IDs.
            if (entryCount == 1 && objData == "")
            {
                result += "\t\t\t" + "<SW.WatchAndForceTables.PlcWatchTableEntry ID=\"" + id.ToString() + "\" CompositionName=\"Entries\">" + "\n";
                id++;

                result += "\t\t\t\t" + "<AttributeList>" + "\n" +
                          "\t\t\t\t\t<Address />" + "\n" +
                          "\t\t\t\t\t<ModifyValue />" + "\n" +
                          "\t\t\t\t\t<Name />" + "\n" +
                          "\t\t\t\t</AttributeList>" + "\n";

                result += "\t\t\t\t" + "<ObjectList>" + "\n" +
                          "\t\t\t\t\t" + "<MultilingualText ID=\"" + id.ToString() + "\" CompositionName=\"Comment\">" + "\n";
                id++;

                result += "\t\t\t\t\t\t" + "<ObjectList>" + "\n" +
                          "\t\t\t\t\t\t\t" + "<MultilingualTextItem ID=\"" + id.ToString() + "\" CompositionName=\"Items\">" + "\n";
                id++;

                result += "\t\t\t\t\t\t\t\t" + "<AttributeList>" + "\n" +
                          "\t\t\t\t\t\t\t\t\t<Culture>en-US</Culture>" + "\n" +
                          "\t\t\t\t\t\t\t\t\t<Text>" + EscapeXml(objData.Replace("#", "")) + "</Text>" + "\n" +
                          "\t\t\t\t\t\t\t\t</AttributeList>" + "\n";

                result += "\t\t\t\t\t\t\t" + "</MultilingualTextItem>" + "\n" +
                          "\t\t\t\t\t\t" + "</ObjectList>" + "\n" +
                          "\t\t\t\t\t" + "</MultilingualText>" + "\n" +
                          "\t\t\t\t" + "</ObjectList>" + "\n" +
                          "\t\t\t" + "</SW.WatchAndForceTables.PlcWatchTableEntry>" + "\n";
            }
            else if (entryCount == 1 && objData.StartsWith("#"))
            {
                // A comment row takes three IDs: the entry, its MultilingualText and the text
                // item.
                result += "\t\t\t" + "<SW.WatchAndForceTables.PlcTableCommentEntry ID=\"" + id.ToString() + "\" CompositionName=\"Entries\">" + "\n";
                id++;

                result += "\t\t\t\t" + "<ObjectList>" + "\n" +
                          "\t\t\t\t\t" + "<MultilingualText ID=\"" + id.ToString() + "\" CompositionName=\"Comment\">" + "\n";
                id++;

                result += "\t\t\t\t\t\t" + "<ObjectList>" + "\n" +
                          "\t\t\t\t\t\t\t" + "<MultilingualTextItem ID=\"" + id.ToString() + "\" CompositionName=\"Items\">" + "\n";
                id++;

                if (objData != "")
                {
                    // Every '#' is removed, not just the leading one, so "#Pump #2" is written as
                    // "Pump 2".
                    result += "\t\t\t\t\t\t\t\t" + "<AttributeList>" + "\n" +
                               "\t\t\t\t\t\t\t\t\t<Culture>en-US</Culture>" + "\n" +
                               "\t\t\t\t\t\t\t\t\t<Text>" + EscapeXml(objData.Replace("#", "")) + "</Text>" + "\n" +
                               "\t\t\t\t\t\t\t\t</AttributeList>" + "\n";
                }
                else
                {
                    result += "\t\t\t\t\t\t\t\t" + "<AttributeList>" + "\n" +
                               "\t\t\t\t\t\t\t\t\t<Culture>en-US</Culture>" + "\n" +
                               "\t\t\t\t\t\t\t\t\t<Text />" + "\n" +
                               "\t\t\t\t\t\t\t\t</AttributeList>" + "\n";
                }

                result += "\t\t\t\t\t\t\t" + "</MultilingualTextItem>" + "\n" +
                          "\t\t\t\t\t\t" + "</ObjectList>" + "\n" +
                          "\t\t\t\t\t" + "</MultilingualText>" + "\n" +
                          "\t\t\t\t" + "</ObjectList>" + "\n" +
                          "\t\t\t" + "</SW.WatchAndForceTables.PlcTableCommentEntry>" + "\n";
            }
            else if (entryCount == 4)
            {
                // Fields are name, address, display format and comment, in that order; for example
                // "Start,%M0.0,bool,Start button" gives Name Start, Address %M0.0, DisplayFormat
                // Bool.
                string[] csv = objData.Split(',');

                result += "\t\t\t" + "<SW.WatchAndForceTables.PlcWatchTableEntry ID=\"" + id.ToString() + "\" CompositionName=\"Entries\">\n" +
                          "\t\t\t\t" + "<AttributeList>\n";
                id++;

                // An empty address omits the Address element instead of writing it empty.
                if (csv[1] != "")
                {
                    result += "\t\t\t\t\t<Address>" + EscapeXml(csv[1]) + "</Address>\n";
                }

                // DisplayFormat is always written, falling back to Undef for blank or unknown
                // types.
                result += "\t\t\t\t\t<DisplayFormat>" + EscapeXml(MapDisplayFormat(csv[2])) + "</DisplayFormat>\n";
                // Both triggers are fixed to Permanent and no modify value is carried over from
                // the CSV.
                result += "\t\t\t\t\t<ModifyTrigger>Permanent</ModifyTrigger>\n" +
                          "\t\t\t\t\t<ModifyValue/>\n" +
                          "\t\t\t\t\t<MonitorTrigger>Permanent</MonitorTrigger>\n";

                // An empty name omits the Name element.
                if (csv[0] != "")
                {
                    result += "\t\t\t\t\t<Name>" + EscapeXml(csv[0]) + "</Name>\n";
                }

                result += "\t\t\t\t" + "</AttributeList>\n";
                result += "\t\t\t\t" + "<ObjectList>\n" +
                          "\t\t\t\t\t" + "<MultilingualText ID=\"" + id.ToString() + "\" CompositionName=\"Comment\">\n";
                id++;

                result += "\t\t\t\t\t\t" + "<ObjectList>\n" +
                          "\t\t\t\t\t\t\t" + "<MultilingualTextItem ID=\"" + id.ToString() + "\" CompositionName=\"Items\">\n";
                id++;

                result += "\t\t\t\t\t\t\t\t" + "<AttributeList>\n";
                result += "\t\t\t\t\t\t\t\t\t<Culture>en-US</Culture>\n";
                // An empty comment field gives an empty Text element.
                result += "\t\t\t\t\t\t\t\t\t<Text>" + EscapeXml(csv[3]) + "</Text>\n";
                result += "\t\t\t\t\t\t\t\t" + "</AttributeList>\n";

                result += "\t\t\t\t\t\t\t" + "</MultilingualTextItem>\n" +
                          "\t\t\t\t\t\t" + "</ObjectList>\n" +
                          "\t\t\t\t\t" + "</MultilingualText>\n" +
                          "\t\t\t\t" + "</ObjectList>\n" +
                          "\t\t\t" + "</SW.WatchAndForceTables.PlcWatchTableEntry>\n";
            }
            else
            {
                // Returns before touching the counter, so skipped lines leave no gaps in the IDs.
                return "";
            }

            return result;
        }

        private static string GetWatchTableFooter()
        {
            return "\t" + "</SW.WatchAndForceTables.PlcWatchTable>" + "\n";
        }

        private static string GetXmlFooter()
        {
            return "</Document>" + "\n";
        }

        /// <summary>
        /// Reduces input to "V" plus a major number, e.g. "v21.0" becomes "21.0", then "21", then
        /// "V21"; null, blank or digit-free input gives "V18".
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return "V18";

            string value = version.Trim();
            if (value.StartsWith("V", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(1);

            int dotIndex = value.IndexOf('.');
            if (dotIndex >= 0)
                value = value.Substring(0, dotIndex);

            // Keeps the first run of digits after cutting at the first dot, e.g. "21 SP1" becomes "21".
            value = new string(value.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return value.Length > 0 ? "V" + value : "V18";
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string EscapeXml(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// Trims before lookup, so " Real " maps to Float, while a type missing from the map, such
        /// as "word", becomes Undef.
        /// </summary>
        private static string MapDisplayFormat(string csvType)
        {
            if (string.IsNullOrWhiteSpace(csvType))
                return "Undef";

            // TIA Portal watch tables use a fixed set of display formats.
            // Normalize common HMI aliases to those supported values.
            string formatted;
            return DisplayFormatMap.TryGetValue(csvType.Trim(), out formatted) ? formatted : "Undef";
        }
    }
}
