/*
 * Writes a DataTable as delimited text to a StreamWriter, either one the caller supplies or one
 * opened on a file path. Each public entry point writes an optional header row of column names and
 * then the data rows, using the four settings that the constructor fills with defaults. Each field
 * can be wrapped in the qualifier, with any qualifier inside the value doubled. The delimiter goes
 * between fields and the row delimiter goes between rows. The writer-based path also turns '^'
 * into a space and can add a trailing row delimiter, depending on an app setting. A small helper
 * reads the StringValue attribute text attached to an enum member.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Resources;
using System.Data;
using System.IO;
using System.Text;

namespace PELTANIX.VUE.ProcessEngine
{
    internal class Exporter
    {
        /// <summary>
        /// The defaults give comma-separated fields wrapped in double quotes, a header row, and the
        /// platform newline between rows.
        /// </summary>
        public Exporter()
        {
            // setup defaults
            TextDelimiter = ",";
            // A null or empty qualifier turns quoting off, so values are written as they are and
            // embedded delimiters are not escaped.
            TextQualifiers = "\"";
            HasColumnHeaders = true;
            RowDelimiter = Environment.NewLine;
        }
        /// <summary>
        /// The delimiter is written only between fields, never after the last column.
        /// </summary>
        public string TextDelimiter { get; set; }

        public string TextQualifiers { get; set; }

        public bool HasColumnHeaders { get; set; }

        /// <summary>
        /// The row delimiter always follows the header row and separates data rows, but it is not
        /// written after the last data row unless the config setting in the writer-based path asks
        /// for one.
        /// </summary>
        public string RowDelimiter { get; set; }

        /// <summary>
        /// Write the dataTable as delimited text to the writer provided, using the configured delimiter and text qualifier.
        /// </summary>
        /// <param name="InputTable">DataTable containing data to output</param>
        /// <param name="CSVWriter">Writer that receives the output</param>
        /// <returns>The contents of the internal builder</returns>
        public string CsvFromDatatable(DataTable InputTable, StreamWriter CSVWriter)
        {
            // All output goes to CSVWriter, which the caller owns; this method neither flushes nor
            // disposes it.
            try
            {
                var CsvBuilder = new StringBuilder();

                //  Create Header Row
                if (HasColumnHeaders)
                {
                    CreateHeader(InputTable, CsvBuilder,CSVWriter);
                }

                //  Create Our Rows
                CreateRows(InputTable, CsvBuilder,CSVWriter);

                return CsvBuilder.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Returns true when the whole table was written and false if any exception occurs while
        /// opening or writing, so the caller does not see the error itself. Unlike the writer
        /// overload, this path keeps '^' characters and never adds a trailing row delimiter.
        /// </summary>
        public Boolean CsvFromDatatable(DataTable InputTable, string fileName)
        {
            try
            {
                // The StreamWriter(string) constructor replaces any existing file, and the using
                // block flushes and closes it even when an exception is thrown.
                using (var sw = new StreamWriter(fileName))
                {
                    //  Create Header Row
                    if (HasColumnHeaders)
                    {
                        CreateHeader(InputTable, sw);
                    }

                    //  Create Our Rows
                    CreateRows(InputTable, sw);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create the Data Rows
        /// </summary>
        /// <param name="InputTable"></param>
        /// <param name="CsvBuilder"></param>
        /// <param name="CSVWriter"></param>
        private void CreateRows(DataTable InputTable, StringBuilder CsvBuilder, StreamWriter CSVWriter)
        {
            // This flag stays false when the table has no rows or no columns, so an empty result
            // never gets the configured trailing delimiter.
            Boolean iscolumnDataAvalible = false;
            for (int rowCount = 0; rowCount < InputTable.Rows.Count; rowCount++)
            {
                DataRow row = InputTable.Rows[rowCount];
                for (int columnCount = 0; columnCount < InputTable.Columns.Count; columnCount++)
                {
                    DataColumn column = InputTable.Columns[columnCount];
                    // A DBNull cell converts to an empty string, so with quoting on it is written
                    // as two adjacent qualifiers.
                    string str = row[column.ColumnName].ToString();
                    // For example, a^b becomes "a b". Only this overload makes this replacement.
                    string val = str.Replace('^', ' ');
                    if (!string.IsNullOrEmpty(TextQualifiers))
                    {
                        // Doubling keeps the qualifier as literal text: He said "hi" is written as
                        // "He said ""hi""".
                        val = val.Replace(TextQualifiers, TextQualifiers + TextQualifiers);
                        CSVWriter.Write(TextQualifiers);
                        CSVWriter.Write(val);
                        CSVWriter.Write(TextQualifiers);
                    }
                    else
                    {
                        CSVWriter.Write(val);
                    }
                    // With three columns the output is value, delimiter, value, delimiter, value.
                    if (columnCount != InputTable.Columns.Count - 1) CSVWriter.Write(TextDelimiter);
                    iscolumnDataAvalible = true;
                }
                // So a table of n rows produces n-1 row delimiters here.
                if (rowCount != InputTable.Rows.Count - 1) CSVWriter.Write(RowDelimiter);
            }
            // A missing key reads as null and appends nothing. The comparison ignores case, so
            // "yes" and "Yes" also match.
            var _createRowDelimiter = ConfigurationManager.AppSettings["CreateRowDelimiter"];
            if (_createRowDelimiter != null && _createRowDelimiter.ToUpper() == "YES" && iscolumnDataAvalible)
            {
                CSVWriter.Write(RowDelimiter);
            }
        }

        /// <summary>
        /// Create the Header Row
        /// </summary>
        /// <param name="InputTable"></param>
        /// <param name="CsvBuilder"></param>
        /// <param name="CSVWriter"></param>
        private void CreateHeader(DataTable InputTable, StringBuilder CsvBuilder, StreamWriter CSVWriter)
        {
            // Unlike data cells, header names get no '^' replacement.
            for (int columnCount = 0; columnCount < InputTable.Columns.Count; columnCount++)
            {
                DataColumn column = InputTable.Columns[columnCount];
                string str = column.ColumnName;
                if (!string.IsNullOrEmpty(TextQualifiers))
                {
                    str = str.Replace(TextQualifiers,
                       TextQualifiers + TextQualifiers);
                    CSVWriter.Write(TextQualifiers);
                    CSVWriter.Write(str);
                    CSVWriter.Write(TextQualifiers);
                }
                else
                    CSVWriter.Write(column.ColumnName);

                if (columnCount != InputTable.Columns.Count - 1) CSVWriter.Write(TextDelimiter);
            }
            // The header row is always ended, even when no data rows follow.
            CSVWriter.Write(RowDelimiter);
        }

        /// <summary>
        /// This does the same work as the three-argument header writer, but it writes the qualified
        /// name in a single Write call.
        /// </summary>
        private void CreateHeader(DataTable InputTable, StreamWriter CSVWriter)
        {
            try
            {
                for (int columnCount = 0; columnCount < InputTable.Columns.Count; columnCount++)
                {
                    DataColumn column = InputTable.Columns[columnCount];
                    string str = column.ColumnName;
                    if (!string.IsNullOrEmpty(TextQualifiers))
                    {
                        str = str.Replace(TextQualifiers, TextQualifiers + TextQualifiers);

                        CSVWriter.Write(TextQualifiers + str + TextQualifiers);
                    }
                    else
                        CSVWriter.Write(column.ColumnName);

                    if (columnCount != InputTable.Columns.Count - 1) CSVWriter.Write(TextDelimiter);
                    column = null;
                }
                CSVWriter.Write(RowDelimiter);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// This writes rows for the file-path export and, unlike the writer-based version, has no
        /// '^' replacement and no config-driven trailing delimiter.
        /// </summary>
        private void CreateRows(DataTable InputTable, StreamWriter CSVWriter)
        {
            try
            {
                for (int rowCount = 0; rowCount < InputTable.Rows.Count; rowCount++)
                {
                    DataRow row = InputTable.Rows[rowCount];
                    for (int columnCount = 0; columnCount < InputTable.Columns.Count; columnCount++)
                    {
                        DataColumn column = InputTable.Columns[columnCount];
                        string str = row[column.ColumnName].ToString();
                        if (!string.IsNullOrEmpty(TextQualifiers))
                        {
                            str = str.Replace(TextQualifiers, TextQualifiers + TextQualifiers);

                            CSVWriter.Write(TextQualifiers + str + TextQualifiers);
                        }
                        else
                            CSVWriter.Write(str);

                        if (columnCount != InputTable.Columns.Count - 1) CSVWriter.Write(TextDelimiter);
                        column = null;
                    }
                    if (rowCount != InputTable.Rows.Count - 1) CSVWriter.Write(RowDelimiter);
                    row = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }


    /// <summary>
    /// Maps an enum member to the text given in its StringValue attribute.
    /// </summary>
    public static class StringEnum
    {
      public static string GetStringValue(Enum value)
        {
            // Get the type
            string output = null;
            // The member is found by using its ToString() name to look up the matching public
            // static field of the enum type.
            Type type = value.GetType();

            //Get fieldinfo for this type
            FieldInfo fi = type.GetField(value.ToString());

            //Get the string value attributes
           StringValue[] attrs =
               fi.GetCustomAttributes(typeof(StringValue),
               false) as StringValue[];

            // Return the first if there was a match.
            if(attrs.Length > 0)
            {
                // Only the first attribute is used, and because inherited attributes are not
                // searched, a member with no StringValue attribute returns null.
                output = attrs[0].Value;
            }

            return output;
        }
    }

}
