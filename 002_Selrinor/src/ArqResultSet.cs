/*
 * Wraps a SQLite data reader, moving through rows with Next and reading the current row's columns
 * as .NET values. Each value type has the same set of readers: by name that throws, by name that
 * logs and returns a default, by name reporting an FError and returning false, and by index. For
 * each type, all of them go through one private converter, which maps a database null to 0, false
 * or null and converts the integer values the reader returns. The result set owns the reader and
 * disposes it.
 */
using System;
using System.Reflection;
using System.Data.SQLite;

namespace Selrinor
{
    public class ArqResultSet : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owned reader; set to null on dispose, after which any access throws.
        /// </summary>
        private SQLiteDataReader _reader;

        public ArqResultSet(SQLiteDataReader theReader)
        {
            _reader = theReader;
        }

        /// <summary>
        /// Instance method here, giving the domain tagged onto FErrors this class creates.
        /// </summary>
        public string GetErrorDomain()
        {
            return @"ArqResultSetErrorDomain";
        }


        /// <summary>
        /// Must return true before any column is read; each call moves to the next row, and false
        /// means none is left.
        /// </summary>
        public bool Next()
        {
            return _reader.Read();
        }

        /// <summary>
        /// Matches names exactly and case-sensitively, so Name does not match a column called name.
        /// </summary>
        public bool ContainsColumn(string colName)
        {
            for (int i = 0; i < _reader.FieldCount; i++)
            {
                if (_reader.GetName(i).Equals(colName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for a database null; an unknown column name throws from the reader lookup.
        /// </summary>
        public bool ColumnIsNull(string colName)
        {
            return this._reader[colName] is System.DBNull;
        }

        public bool ColumnIndexIsNull(int index)
        {
            return this._reader[index] is System.DBNull;
        }

        #region ulong

        public ulong GetUInt64ForColumn(string colName)
        {
            return UInt64Value(_reader[colName]);
        }

        /// <summary>
        /// outValue is reset before reading, so on failure the caller sees 0, false or null beside
        /// the error; every reader of this form below does the same.
        /// </summary>
        public bool GetUInt64ForColumn(string colName, out ulong outValue, ref FError error)
        {
            outValue = 0;

            try
            {
                outValue = UInt64Value(_reader[colName]);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Any failure, such as an unknown column or a type the converter rejects, is logged at
        /// debug level and replaced by defaultValue; a database null still gives 0, not the
        /// default.
        /// </summary>
        public ulong GetUInt64ForColumn(string colName, ulong defaultValue)
        {
            try
            {
                return UInt64Value(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }
        /// <summary>
        /// Index overloads use zero-based column positions and throw on an out-of-range index.
        /// </summary>
        public ulong GetUInt64ForColumnIndex(int index)
        {
            return UInt64Value(_reader[index]);
        }

        /// <summary>
        /// Integer columns arrive as Int64 and are cast without a range check, so in the default
        /// unchecked context -1 becomes 18446744073709551615. Any other type must be a boxed ulong
        /// exactly, or the unboxing cast throws.
        /// </summary>
        private ulong UInt64Value(Object value)
        {
            if (value is System.Int64)
            {
                return (ulong)(System.Int64)value;
            }
            else if (value is System.DBNull)
            {
                return 0;
            }
            return (ulong)value;
        }

        #endregion

        #region int

        /// <summary>
        /// Delegates to the throwing overload; the long, double, bool, date and string readers
        /// below pair up the same way.
        /// </summary>
        public bool GetIntForColumn(string colName, out int outValue, ref FError error)
        {
            outValue = 0;

            try
            {
                outValue = GetIntForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        public int GetIntForColumn(string colName, int defaultValue)
        {
            try
            {
                return IntValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public int GetIntForColumn(string colName)
        {
            return IntValue(_reader[colName]);
        }

        public int GetIntForColumnIndex(int index)
        {
            return IntValue(_reader[index]);
        }

        /// <summary>
        /// An Int64 keeps only its low 32 bits: 4294967297 reads as 1 and 2147483648 as
        /// -2147483648. Any other value must be a boxed int exactly.
        /// </summary>
        private int IntValue(Object value)
        {
            if (value is System.Int64)
            {
                return (int)(System.Int64)value;
            }
            else if (value is System.DBNull)
            {
                return 0;
            }
            return (int)value;
        }


        #endregion

        #region long

        public bool GetLongForColumn(string colName, out long outValue, ref FError error)
        {
            outValue = 0;

            try
            {
                outValue = GetLongForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        public long GetLongForColumn(string colName, long defaultValue)
        {
            try
            {
                return LongValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public long GetLongForColumn(string colName)
        {
            return LongValue(_reader[colName]);
        }

        public long GetLongForColumnIndex(int index)
        {
            return LongValue(_reader[index]);
        }

        /// <summary>
        /// Only DBNull is special-cased; an Int64 unboxes directly, while a boxed int or double
        /// throws an invalid cast.
        /// </summary>
        private long LongValue(Object value)
        {
            if (value is System.DBNull)
            {
                return 0;
            }
            return (long)value;
        }

        #endregion



        #region double

        public bool GetDoubleForColumn(string colName, out double outValue, ref FError error)
        {
            outValue = 0;

            try
            {
                outValue = GetDoubleForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        public double GetDoubleForColumn(string colName, double defaultValue)
        {
            try
            {
                return DoubleValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public double GetDoubleForColumn(string colName)
        {
            return DoubleValue(_reader[colName]);
        }

        public double GetDoubleForColumnIndex(int index)
        {
            return DoubleValue(_reader[index]);
        }

        /// <summary>
        /// A boxed double passes through; text or any other type throws.
        /// </summary>
        private double DoubleValue(Object value)
        {
            if (value is System.DBNull)
            {
                return 0;
            }
            else if (value is System.Int64)
            {
                // An integer-affinity value, such as a whole number stored as INTEGER, arrives as
                // Int64 and is converted here.
                return (double)(System.Int64)value;
            }
            return (double)value;
        }


        #endregion




        #region bool

        public bool GetBoolForColumn(string colName, out bool outValue, ref FError error)
        {
            outValue = false;

            try
            {
                outValue = GetBoolForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        public bool GetBoolForColumn(string colName, bool defaultValue)
        {
            try
            {
                return BoolValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public bool GetBoolForColumn(string colName)
        {
            return BoolValue(_reader[colName]);
        }

        public bool GetBoolForColumnIndex(int index)
        {
            return BoolValue(_reader[index]);
        }

        /// <summary>
        /// Integers count as true when nonzero, so 2 reads as true; a boxed bool passes through,
        /// and anything else, such as text, throws.
        /// </summary>
        private bool BoolValue(Object value)
        {
            if (value is System.DBNull)
            {
                return false;
            }
            else if (value is int)
            {
                return ((int)value) != 0;
            }
            else if (value is Int64)
            {
                return ((Int64)value) != 0;
            }
            return (bool)value;
        }


        #endregion

        #region date

        /// <summary>
        /// outValue is null both on failure and for a database null, so only the return value tells
        /// those cases apart.
        /// </summary>
        public bool GetDateForColumn(string colName, out DateTime? outValue, ref FError error)
        {
            outValue = null;

            try
            {
                outValue = GetDateForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;
        }

        public DateTime? GetDateForColumn(string colName, DateTime? defaultValue)
        {
            try
            {
                return DateValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public DateTime? GetDateForColumn(string colName)
        {
            return DateValue(_reader[colName]);
        }

        public DateTime? GetDateForColumnIndex(int index)
        {
            return DateValue(_reader[index]);
        }

        /// <summary>
        /// A stored number is read as seconds since 1970 UTC, so 0.0 becomes 1970-01-01 00:00:00
        /// UTC. An Int64 value is read as whole seconds.
        /// </summary>
        private DateTime? DateValue(Object value)
        {
            if (value is System.DBNull)
            {
                return null;
            }
            else if (value is DateTime)
            {
                // A value the reader already gives as DateTime is returned unchanged, with no
                // conversion to UTC.
                return (DateTime)value;
            }
            try
            {
                // Any other type, such as text, fails the double cast and the exception reaches
                // the caller.
                return Dates.UtcDateWithTimeIntervalSince1970(value is System.Int64 ? (double)(System.Int64)value : (double)value);
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        #endregion

        #region string

        public bool GetStringForColumn(string colName, out string outValue, ref FError error)
        {
            outValue = null;

            try
            {
                outValue = GetStringForColumn(colName);
                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, @"error reading column '" + colName + @"': " + exc.Message);
            }
            return false;

        }

        /// <summary>
        /// Returns defaultValue only when the column lookup fails; a null or non-string value gives
        /// null, not the default.
        /// </summary>
        public string GetStringForColumn(string colName, string defaultValue)
        {
            try
            {
                return StringValue(_reader[colName]);
            }
            catch (Exception exc)
            {
                log.Debug(@"getting value for column " + colName + @": " + exc.ToString());
            }
            return defaultValue;
        }

        public string GetStringForColumn(string colName)
        {
            return StringValue(_reader[colName]);
        }

        public string GetStringForColumnIndex(int index)
        {
            return StringValue(_reader[index]);
        }

        /// <summary>
        /// Uses as, so DBNull and any non-string value, numbers included, give null instead of
        /// throwing; string readers therefore fail only on a bad column name.
        /// </summary>
        private string StringValue(Object value)
        {
            return value as string;
        }

        #endregion








        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ArqResultSet()
        {
            Dispose(false);
        }

        /// <summary>
        /// The reader is disposed only on explicit disposal; the finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_reader != null)
                {
                    _reader.Dispose();
                    _reader = null;
                }
            }
        }
    }
}
