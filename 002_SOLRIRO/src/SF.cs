/*
 * Static helpers used throughout the program for several jobs: converting objects and DataRow
 * fields to strings and numbers while tolerating null and DBNull, building, quoting and comparing
 * strings, parsing delimited lines, rendering JSON as tab-separated text, and compressing strings
 * with GZip. The numeric converters catch conversion exceptions and return a default supplied by
 * the caller, so callers get a value instead of an error. Numbers are parsed with the invariant
 * culture. StringToDouble first turns commas into points, so "3,5" and "3.5" both give 3.5. On the
 * JSON path, DeserializeJson feeds FindEntity, which feeds ToTabbedString, and ToTabbedString uses
 * ConvertToFlatList for columnar output. On the delimited path, FindFieldDelimiter picks the
 * delimiter and SplitByDelimiter calls ParseString once per field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SOLRIRO
{
    public static class SF
    {
        /// <summary>
        /// Null items are skipped, so the result can be shorter than the input. A null list gives
        /// an empty list.
        /// </summary>
        public static List<string> ArrayListToStringList(ArrayList al)
        {
            List<string> lst = new List<string>();
            if (al != null)
                foreach (object v in al)
                {
                    if (v != null)
                        lst.Add(v.ToString());
                }
            return lst;
        }

        /// <summary>
        /// Flattens a parsed JSON object into string pairs, recursing into nested dictionaries and
        /// joining their keys with "_". For example, {"a":{"b":1},"c":null} gives ("a_b","1") and
        /// ("c","").
        /// </summary>
        public static List<KeyValuePair<string, string>> ConvertToFlatList(Dictionary<string, object> d)
        {
            List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
            if (d != null)
            {
                foreach (KeyValuePair<string, object> kvp in d)
                {
                    if (kvp.Value is Dictionary<string, object>)
                    {
                        List<KeyValuePair<string, string>> child = ConvertToFlatList((kvp.Value as Dictionary<string, object>));
                        if (child != null)
                        {
                            foreach (KeyValuePair<string, string> childv in child)
                            {
                                ret.Add(new KeyValuePair<string, string>(kvp.Key + "_" + childv.Key, childv.Value));
                            }
                        }
                    }
                    else
                    {
                        if (kvp.Value is ArrayList)
                        {
                            // An array becomes a single string with its items separated by "\r",
                            // with null items dropped. This keeps a list to one value in the flat
                            // output.
                            string s = string.Join("\r", ArrayListToStringList((ArrayList)kvp.Value));
                            ret.Add(new KeyValuePair<string, string>(kvp.Key, s));
                        }
                        else
                        {
                            ret.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value?.ToString() ?? ""));
                        }
                    }
                }
            }
            return ret;
        }

        public const string backslash = "\\";

        public const string slash = "/";
        public const char char_cr = '\r';
        public const char char_newline = '\n';
        public const char char_tab = '\t';
        public const char char_squote = '\'';
        public const char char_dquote = '\"';
        public const char char_null = '\0';

        //Hier wordt er van uitgegaan dat er zowel voor als achter een subdir een backslash moet komt (zolang het niet leeg was)
        public static string SubdirTrail(string subdir)
        {
            // Null or empty input is returned unchanged, and a path that already ends in either
            // separator is kept. Otherwise a backslash is added, so "sub" gives "sub\" and "sub/"
            // stays "sub/".
            if (string.IsNullOrEmpty(subdir)) return subdir;
            else
                if ((subdir.EndsWith(backslash) || subdir.EndsWith(slash))) return subdir;
            else
                return subdir + backslash;
        }

        public static string Bound(string prefix, string str, string suffix)
        {
            // Null or empty parts count as empty strings, so Bound("(", null, ")") gives "()".
            return NZ(prefix) + NZ(str) + NZ(suffix);
        }

        public static string BoundByParentheses(string str)
        {
            return "(" + NZ(str) + ")";
        }

        public static string Quote2(string str)
        {
            return "\"" + NZ(str) + "\"";
        }

        public static string Quote1(string str)
        {
            // Single quotes inside the value are doubled before it is wrapped, so it's becomes
            // 'it''s'.
            return "'" + SafeQuote(NZ(str)) + "'";
        }

        public static bool IsQuoted2(string str)
        {
            // Only the first character is checked; a closing quote is not required.
            return (!string.IsNullOrEmpty(str) && (str[0] == '\"'));
        }

        public static string TrimQuotes(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            // Strips every leading and trailing double quote, not just one pair.
            return str.Trim(new char[] { '\"' });
        }

        public static string NE(string v, string defaultOnWhiteSpace)
        {
            // A whitespace-only value counts as empty here. NZ(string, string) replaces only null
            // or "".
            return (IsNullOrWhiteSpace(v) ? defaultOnWhiteSpace : v);
        }

        public static bool IsNullOrWhiteSpace(string v)
        {
            return (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(v.Trim()));
        }

        public static bool FileExists(string fpath)
        {
            // A blank path returns false without touching the file system.
            return (!String.IsNullOrWhiteSpace(fpath) && File.Exists(fpath));
        }

        public static bool IsBetween(double getal, double minwaarde, double maxwaarde)
        {
            // Both bounds are inclusive, so IsBetween(5, 5, 10) is true.
            return (getal >= minwaarde && getal <= maxwaarde);
        }

        public static string SafeQuote(string s)
        {
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Appends s2 to s and puts the separator only between two non-empty parts. ("a", ", ",
        /// "b") gives "a, b", ("", ", ", "b") gives "b", and an empty s2 returns s unchanged, even
        /// when s is null.
        /// </summary>
        public static string Concat(string s, string prefix, string s2)
        {
            if (!string.IsNullOrEmpty(s2))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    if (!string.IsNullOrEmpty(prefix))
                        s += prefix;
                }
                if (string.IsNullOrEmpty(s))
                    s = s2;
                else
                    s += s2;
            }
            return s;
        }

        public static Object Default(Object v, Object defv)
        {
            return (IsNullOrDBNull(v) ? defv : v);
        }

        public static string NZ(string v)
        {
            return (string.IsNullOrEmpty(v) ? string.Empty : v);
        }

        public static string NZ(Object v)
        {
            return (IsNullOrDBNull(v) ? string.Empty : Convert.ToString(v));
        }

        public static Object ReplaceDBNull(Object obj)
        {
            return (IsNullOrDBNull(obj) ? null : obj);
        }

        public static string NullableString(Object v)
        {
            return (IsNullOrDBNull(v) ? null : Convert.ToString(v));
        }

        public static string NZ(string v, string defaultOnEmpty)
        {
            return (string.IsNullOrEmpty(v) ? defaultOnEmpty : v);
        }

        public static string PrefixNE(string prefix, string v)
        {
            return (string.IsNullOrEmpty(v) ? v : prefix + v);
        }

        public static string SuffixNE(string v, string suffix)
        {
            return (string.IsNullOrEmpty(v) ? v : v + suffix);
        }

        public static bool Is0(double? v)
        {
            return (IsNullOrDBNull(v) || v == 0);
        }

        public static bool Is0(int? v)
        {
            return (IsNullOrDBNull(v) || v == 0);
        }

        public static bool IsNullOrDBNull(object v)
        {
            return (v == null || (v == System.DBNull.Value));
        }

        public static double StringToDouble(string s)
        {
            return StringToDouble(s, 0);
        }

        /// <summary>
        /// Commas become points before invariant parsing, so "3,5" and " 3.5 " both give 3.5. A
        /// value that still fails, such as "1.234,5" (which becomes "1.234.5"), returns defval.
        /// </summary>
        public static double StringToDouble(string s, double defval)
        {
            if (string.IsNullOrEmpty(s)) return defval;
            string s2 = s.Trim().Replace(',', '.');
            if (string.IsNullOrEmpty(s2)) return defval;
            return Double(s2, defval);
        }

        public static string DoubleToString(double v, bool bEmptyString)
        {
            // Commas in the output become points, so the text matches the invariant parsing used
            // by StringToDouble even under a comma-decimal culture. Zero gives "" or "0" depending
            // on bEmptyString.
            return (IsNullOrDBNull(v) || (v == 0) ? (bEmptyString ? string.Empty : "0") : v.ToString().Replace(",", "."));
        }

        public static string NZ(Object v, string defaultOnEmpty)
        {
            // An object whose string form is empty also gets the default, because the last step is
            // NZ(string, string).
            return (IsNullOrDBNull(v) ? defaultOnEmpty : NZ(Convert.ToString(v), defaultOnEmpty));
        }

        /// <summary>
        /// Any value Convert.ToBoolean rejects, such as "yes", gives false.
        /// </summary>
        public static bool Bool(Object v)
        {
            bool ret = false;
            if (!IsNullOrDBNull(v))
            {
                try
                {
                    ret = Convert.ToBoolean(v);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        public static int Int(Object v)
        {
            // Calls Int(object, int?) with 0 as the default, so a failed conversion yields 0 and
            // .Value never meets null.
            return Int(v, 0).Value;
        }

        public static long Long(Object v, long defv)
        {
            // Null, DBNull, whitespace-only strings, values Convert.ToInt64 cannot convert, and
            // values that overflow all give defv.
            if (!IsNullOrEmptyString(v))
            {
                try
                {
                    return Convert.ToInt64(v);
                }
                catch (Exception)
                {
                }
            }
            return defv;
        }

        //s: partname1;partnumber1;3.2;grade1
        public static string Subfield(string s, int index)
        {
            string ret = "";
            if (!string.IsNullOrEmpty(s) && index >= 0)
            {
                // For "a;b;3.2;c", index 2 gives "3.2". A negative or too-large index, or an empty
                // input, gives "".
                string[] arr = s.Split(new char[] { ';' });
                if (index < arr.Length)
                {
                    ret = arr[index];
                }
            }
            return ret;
        }

        public static object FieldValue(DataRow r, string fieldname)
        {
            // Any exception from the row indexer, such as a column name the table lacks, becomes
            // null.
            try
            {
                return r[fieldname];
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string StringField(DataRow r, string fieldname)
        {
            // Null, DBNull and "" all give null, because the default passed down is null.
            return NZ(FieldValue(r, fieldname), (string)null);
        }

        public static double? DoubleField(DataRow r, string fieldname)
        {
            return Double(FieldValue(r, fieldname), (double?)null);
        }

        public static int? IntField(DataRow r, string fieldname)
        {
            return Int(FieldValue(r, fieldname), null);
        }

        public static int? Int(Object v, int? nullvalue)
        {
            if (!IsNullOrEmptyString(v))
            {
                try
                {
                    // Convert.ToInt32 rounds a double to the nearest integer, with ties going to
                    // the even number (2.5 gives 2). It throws on a string such as "2.5", which
                    // then yields nullvalue.
                    return Convert.ToInt32(v);
                }
                catch (Exception)
                {
                }
            }
            return nullvalue;
        }

        public static bool IsNullOrEmptyString(Object value)
        {
            // Only strings are trimmed and tested, so a whitespace-only string counts as empty
            // here. IsEmptyString accepts only "".
            return (value == null || value is System.DBNull || ((value is string) ? (value.ToString().Trim().Length == 0) : false));
        }

        public static float Float(Object v)
        {
            return Float(v, 0).Value;
        }

        public static float? Float(Object v, float? nullvalue)
        {
            if (!IsNullOrEmptyString(v))
            {
                try
                {
                    // Under the invariant culture a comma is a group separator, so a raw "1,5"
                    // reads as 15. StringToDouble turns commas into points before it gets here.
                    return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            return nullvalue;
        }

        public static double Double(Object v)
        {
            return Double(v, 0d);
        }

        public static double? Double(Object v, double? nullvalue)
        {
            if (!IsNullOrEmptyString(v))
            {
                try
                {
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            return nullvalue;
        }

        /// <summary>
        /// Same as the nullable overload but with a non-null default. A double argument selects
        /// this overload, and a (double?) argument selects the other.
        /// </summary>
        public static double Double(Object v, double nullvalue)
        {
            if (!IsNullOrEmptyString(v))
            {
                try
                {
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            return nullvalue;
        }

        public static string Rtrim(string data)
        {
            if (string.IsNullOrEmpty(data)) return data;
            // Passing null to TrimEnd removes trailing white-space characters.
            return data.TrimEnd(null);
        }

        public static bool IsInteger(string data)
        {
            if (string.IsNullOrEmpty(data)) return false;
            // Stripping trailing digits leaves nothing only when the whole string is digits. "123"
            // is true, while "-5", "1.0" and "12 " are false.
            return string.IsNullOrEmpty(data.TrimEnd(("0123456789").ToCharArray()));
        }

        public static bool StartsWithNoCase(string s1, string s2)
        {
            return !string.IsNullOrEmpty(s1) && !string.IsNullOrEmpty(s2) && s1.StartsWith(s2, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool EndsWithIgnoreCase(this string s1, string s2)
        {
            // Extension method on string. A null on either side gives false instead of throwing.
            return s1 != null && s2 != null && s1.EndsWith(s2, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool EqualsNoCase(string s1, string s2)
        {
            bool ret;
            // Two nulls count as equal; a single null counts as different.
            if (s1 != null)
                ret = (s2 != null && s1.Equals(s2, StringComparison.CurrentCultureIgnoreCase));
            else
                if (s2 != null)
                ret = false;
            else
                ret = true;
            return ret;
        }

        public static bool Equals(string s1, string s2)
        {
            bool ret;
            if (s1 != null)
                ret = (s2 != null && s1.Equals(s2));
            else
                if (s2 != null)
                ret = false;
            else
                ret = true;
            return ret;
        }

        public static int CompareString(string s1, string s2)
        {
            // Null sorts before any string, and two nulls compare as equal.
            if (s1 == null)
            {
                if (s2 == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (s2 == null)
                    return 1;
                else
                    return s1.CompareTo(s2);
            }
        }

        public static TimeSpan GetTimeSpan(Object v)
        {
            if (IsNullOrDBNull(v))
                return TimeSpan.Zero;
            // Any value that is not a TimeSpan makes this cast throw.
            return (TimeSpan)v;
        }

        public static string Left(string s, int maxl)
        {
            if (s == null) return null;
            return s.Length > maxl ? s.Substring(0, maxl) : s;
        }

        public static void Swap(ref double g1, ref double g2)
        {
            double temp = g1;
            g1 = g2;
            g2 = temp;
        }

        public static int RoundToInt(object v)
        {
            if (v != null)
                return Convert.ToInt32(Math.Round(SF.Double(v)));
            else
                return 0;
        }

        //compose an identifier that is possibly unique for this end-user
        public static string InstanceID(bool bWithUser, bool bWithPID)
        {
            string s = System.Environment.MachineName;
            if (bWithUser)
            {
                s = s + @"\" + System.Environment.UserName;
            }
            if (bWithPID)
            {
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                if (currentProcess != null) s = s + ":" + currentProcess.Id.ToString();
            }
            return s;
        }

        /// <summary>
        /// A delimiter goes between every pair of entries, empty ones included, so {"a", "", "b"}
        /// with "," gives "a,,b".
        /// </summary>
        public static string ArrayToString(string delim, string[] arr)
        {
            string ret = "";
            if (arr != null)
            {
                bool first = true;
                foreach (string s in arr)
                {
                    if (first) first = false;
                    else
                    if (!string.IsNullOrEmpty(delim)) ret += delim;
                    if (!string.IsNullOrEmpty(s)) ret += s;
                }
            }
            return ret;
        }

        public static bool EqualValue(Object o1, Object o2)
        {
            if (IsNullOrDBNull(o1)) return IsNullOrDBNull(o2);
            if (IsNullOrDBNull(o2)) return false;
            // Compares the string forms, so 5 and "5" are equal, and so are int 5 and double 5.0,
            // since both print as "5".
            return (o1.ToString().CompareTo(o2.ToString()) == 0);
        }

        public static bool EqualValueOrBothEmpty(Object o1, Object o2)
        {
            bool ret = false;
            // Null, DBNull and "" are treated as one empty value, so null equals "".
            if (IsNullOrDBNull(o1) || IsEmptyString(o1))
                ret = (IsNullOrDBNull(o2) || IsEmptyString(o2));
            else if (IsNullOrDBNull(o2) || IsEmptyString(o2))
                ret = false;
            else if (!(o1 is string) && (o1.GetType() != o2.GetType()))
            {
                // When the types differ, the value is converted to the type of the non-string
                // side, so int 5 and "5" compare as 5 and 5. A value Convert.ChangeType cannot
                // convert throws out of this method.
                ret = o1.Equals(Convert.ChangeType(o2, o1.GetType()));
            }
            else if (!(o2 is string) && (o1.GetType() != o2.GetType()))
            {
                ret = o2.Equals(Convert.ChangeType(o1, o2.GetType()));
            }
            else
            {
                ret = o1.Equals(o2);
            }
            return ret;
        }

        /// <summary>
        /// Returns the first argument whose string form is not empty, or null when there is none.
        /// </summary>
        public static string NotEmpty(params Object[] pars)
        {
            foreach (Object o in pars)
            {
                string s = SF.NZ(o);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return null;
        }

        public static string ListToString(string delim, IList<string> l)
        {
            string ret = "";
            if (l != null)
            {
                bool first = true;
                foreach (string s in l)
                {
                    if (first) first = false;
                    else
                    if (!string.IsNullOrEmpty(delim)) ret += delim;
                    if (!string.IsNullOrEmpty(s)) ret += s;
                }
            }
            return ret;
        }

        public static bool TableHasColumn(DataTable dt, string colname)
        {
            if (dt != null && !string.IsNullOrEmpty(colname))
            {
                return dt.Columns.Contains(colname);
            }
            return false;
        }

        public static string FormatNumber(string sFormat, int no)
        {
            //format met aaneengesloten hekjes (zonder voorloopnullen) wordt ergens gebruikt als speciaal teken gedurende postprocessing
            //en mag dus niet worden gebruikt bij het parameteriseren van prefixes en zo
            if (!string.IsNullOrEmpty(sFormat))
            {
                Regex r = new Regex("(#+)");
                Match m = r.Match(sFormat);
                if (m.Success)
                {
                    // The first run of '#' sets the zero-padded width, so "P###" with 7 gives
                    // "P007" and a single '#' gives "P7". Replace writes that same number into
                    // every run, so "A##B####" with 5 gives "A05B05". A format with no '#' has the
                    // number appended, so "P" gives "P7".
                    string ssno = (m.Value.Length > 1) ? no.ToString("D" + m.Value.Length.ToString()) : no.ToString();
                    return r.Replace(sFormat, ssno);
                }
            }
            return sFormat + no.ToString();
        }

        public static int? IntDivide(double? nominator, double? denominator)
        {
            if (!nominator.HasValue || !denominator.HasValue) return null;
            // A zero denominator is treated as 1, so 7/0 gives 7. The quotient goes through Int,
            // which rounds rather than truncates, so 7/2 = 3.5 gives 4.
            return Int((nominator / ((denominator == 0) ? 1 : denominator)));
        }

        public static bool IsInList(IEnumerable<string> list, string search)
        {
            // A match that is itself an empty string counts as not found.
            return !string.IsNullOrEmpty(FindInList(list, search));
        }

        public static string FindInList(IEnumerable<string> list, string search)
        {
            // The comparison is case-insensitive. A null list makes FirstOrDefault throw.
            return list.FirstOrDefault(cn => EqualsNoCase(cn, search));
        }

        public static bool IsEmptyString(Object o)
        {
            // Only exactly "" qualifies; whitespace strings and non-strings do not.
            return IsTypeString(o) && o.ToString() == "";
        }

        public static bool IsTypeString(Object o)
        {
            return o != null && typeof(string) == o.GetType();
        }

        public static string GetPropertyName<T>(this Expression<Func<T>> propertyExpression)
        {
            // A constant body such as () => "Name" yields the constant's text, and a member body
            // such as () => obj.Prop yields "Prop". Any other body gives null.
            ConstantExpression cexp = propertyExpression.Body as ConstantExpression;
            if (cexp != null) return cexp.Value.ToString();
            MemberExpression mexp = propertyExpression.Body as MemberExpression;
            return mexp != null ? mexp.Member.Name : null;
        }

        public static char FindFieldDelimiter(string l)
        {
            if (!string.IsNullOrEmpty(l))
            {
                // The delimiter is whichever of these characters appears first in the line, not
                // the first one in this list, so "a;b,c" gives ';'. An empty line, or one with
                // none of them, falls back to tab.
                char[] delims = new char[] { char_tab, '|', ';', ',' };
                int i = l.IndexOfAny(delims);
                if (i >= 0)
                    return l[i];
            }
            return char_tab;
        }

        public static string[] SplitByDelimiter(string l, char delim)
        {
            List<string> fields = new List<string>();
            // Each pass cuts one field off the front of l, and the loop ends when nothing is left.
            // A trailing delimiter also empties l, so "a," yields only "a", while "a,,b" yields
            // "a", "" and "b".
            while (!string.IsNullOrEmpty(l))
            {
                fields.Add(ParseString(ref l, delim));
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Reads one field from the start of l and replaces l with whatever follows that field's
        /// delimiter.
        /// </summary>
        public static string ParseString(ref string l, char delim)
        {
            string ret = string.Empty;
            char cquote = char_null;

            int i = 0;
            if (!string.IsNullOrEmpty(l))
            {
                for (i = 0; i < l.Length; ++i)
                {
                    char c = l[i];
                    if (cquote == char_null)
                    {
                        if (c == delim)
                        {
                            break;
                        }
                        else
                        {
                            // A quote starts quoting only while the text read so far is blank.
                            // Leading blanks before it are dropped, and a quote in the middle of a
                            // field stays as literal text.
                            if (IsNullOrWhiteSpace(ret) && (c == '\'' || c == '\"'))
                            {
                                ret = string.Empty;
                                cquote = c;
                            }
                            else
                                ret += c;
                        }
                    }
                    else
                    {
                        if (cquote == c)
                        {
                            // Inside quotes, a doubled quote stands for one quote character. With
                            // ',' as delimiter, 'it''s',x returns it's and leaves x in l.
                            if (i + 1 < l.Length && l[i + 1] == cquote)
                            {
                                ret += c;
                                ++i;
                            }
                            else
                            {
                                if (i + 1 < l.Length)
                                {
                                    // Anything between the closing quote and the next delimiter is
                                    // skipped. If no delimiter remains, the rest of the line is
                                    // consumed.
                                    int j = l.IndexOf(delim, i + 1);
                                    if (j > i)
                                    {
                                        i = j;
                                        break;
                                    }
                                }
                                i = l.Length - 1;
                                break;
                            }
                        }
                        else
                        {
                            ret += c;
                        }
                    }
                }
                // i points at the delimiter or the last character consumed, so the remainder
                // starts just after it.
                l = ((i + 1) < l.Length) ? l.Substring(i + 1) : string.Empty;
            }
            return ret;
        }

        public static string TrimLeft(string s, string trims)
        {
            // The prefix match is case-insensitive, so ("abcdef", "ABC") gives "def". Returns
            // null, not s, when s does not start with trims.
            return (StartsWithNoCase(s, trims) ? s.Substring(trims.Length) : null);
        }

        public static string ToStringInvariant(Object v)
        {
            if (IsNullOrDBNull(v))
                return null;
            // Numbers are written with the invariant culture, so the decimal mark is a point
            // whatever the machine's culture.
            if (v is double)
            {
                return ((double)v).ToString(CultureInfo.InvariantCulture);
            }
            else if (v is float)
            {
                return ((float)v).ToString(CultureInfo.InvariantCulture);
            }
            else if (v is decimal)
            {
                return ((decimal)v).ToString(CultureInfo.InvariantCulture);
            }
            else if (v is DateTime)
            {
                // A DateTime is written as yyyyMMddHHmmss with no separators.
                return ((DateTime)v).ToString("yyyyMMddHHmmss");
            }
            return v.ToString();
        }

        //========================== json utils =================================================
        public static object FindEntity(object o, string entityname)
        {
            // Searches depth-first and returns the first hit; an empty name returns o itself. In a
            // dictionary, its own keys are checked before its values are searched, in enumeration
            // order. A key that is present with a null value returns null at once, without
            // searching further.
            if (o == null) return null;
            if (string.IsNullOrEmpty(entityname)) return o;
            if (o is ArrayList)
            {
                foreach (object ao in (ArrayList)o)
                {
                    object ret = FindEntity(ao, entityname);
                    if (ret != null)
                        return ret;
                }
            }
            else if (o is Dictionary<string, object>)
            {
                if (((Dictionary<string, object>)o).ContainsKey(entityname))
                    return ((Dictionary<string, object>)o)[entityname];
                foreach (KeyValuePair<string, object> kvp in (Dictionary<string, object>)o)
                {
                    object ret = FindEntity(kvp.Value, entityname);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        public static string ToTabbedString(object o, bool bIsFirstItemOfList, bool bColumnar, string eol = "\r\n")
        {
            if (o == null) return "";
            string ret = "";
            // Each list item is rendered and followed by eol, and only the first item is flagged
            // as first. A list of dictionaries therefore becomes one header row of keys followed
            // by one row of values per item. Nested calls use the default eol.
            if (o is IList)
            {
                bool first = true;
                foreach (object ao in (IList)o)
                {
                    string s = ToTabbedString(ao, first, bColumnar);
                    first = false;
                    ret += s + eol;
                }
            }
            else if (o is Dictionary<string, object>) //structure like "key:value", "key:value"  --> columns... key..value..key  , o with value object[]
            {
                if (bColumnar)
                {
                    var fl = ConvertToFlatList((Dictionary<string, object>)o);
                    // Columnar mode writes one key, tab, value line per flattened entry. Any eol
                    // inside a value becomes "\r", so each value stays on one line.
                    fl.ForEach(kvp => { ret += kvp.Key + '\t' + kvp.Value?.ToString().Replace(eol, "\r") + eol; });
                }
                else
                {
                    // Pass i = 0 writes the key row and pass i = 1 writes the value row. A later
                    // list item starts at 1 and writes only its values.
                    for (int i = bIsFirstItemOfList ? 0 : 1; i <= 1; ++i)
                    {
                        bool first = true;
                        foreach (KeyValuePair<string, object> kvp in (Dictionary<string, object>)o)
                        {
                            if (!first) ret += "\t";
                            first = false;
                            // Nested values are rendered as non-first items, so a nested
                            // dictionary contributes only its tab-separated values.
                            ret += (i == 0) ? kvp.Key : ToTabbedString(kvp.Value, false, bColumnar);
                        }
                        if (i < 1) ret += eol;
                    }
                }
            }
            else if (o is KeyValuePair<string, object>)
            {
                KeyValuePair<string, object> kvp = (KeyValuePair<string, object>)o;
                ret = kvp.Key + '=' + ToStringInvariant(kvp.Value);
            }
            else ret = ToStringInvariant(o);
            return ret;
        }

        public static object DeserializeJson(string json)
        {
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var js = new JavaScriptSerializer();
                    // MaxJsonLength is set to the input's length so the serializer's default
                    // length limit does not reject large inputs.
                    js.MaxJsonLength = json.Length;

                    // Text starting with '[' after leading blanks is read as a list, and anything
                    // else as an object. Parse errors are traced and give null.
                    if (json.TrimStart().StartsWith("["))
                    {
                        return js.Deserialize<ArrayList>(json);
                    }
                    else
                        return js.Deserialize<Dictionary<string, object>>(json);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Error DeserializeJson " + e.Message);
                }
            }
            return null;
        }
        //Note: in method 'FindEntity' the first occurence of an entity in a Dictionary is returned
        //withoug checking if it's a valid unique entity.
        //This is fine for Paradigm, which generates a unique message for each entity using the json4 serializer
        //But won't do for FDEP's, where calculatedsteelmass can yield multiple results
        //But that is only going to in the indirect weight method, which is not being used as of now.
        public static string DeserializeJson(string json, string mainentityname, ResultFormatMode format, string eol = "\r\n")
        {
            try
            {
                if (format != ResultFormatMode.Raw)
                {
                    Trace.WriteLine(string.Format("Deserialize json {0} in format {1}", mainentityname, format));
                    // Any format other than Raw is parsed and rendered as tabbed text; Flat
                    // selects the columnar key/value layout.
                    object o = DeserializeJson(json);
                    // Without an entity name the whole parsed value is rendered. An entity that is
                    // not found, or JSON that fails to parse, gives null, which ToTabbedString
                    // renders as "".
                    object e = (!string.IsNullOrEmpty(mainentityname)) ? FindEntity(o, mainentityname) : o;
                    return ToTabbedString(e, true, (format == ResultFormatMode.Flat), eol);
                }
                else
                    return json;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error DeserializeJson " + e.Message);
            }
            return null;
        }

        public static string BasicAuthorizationID(string username, string password)
        {
            string usernamePassword = username + ":" + password;
            // Encoding.Default's code page depends on the machine, so non-ASCII characters in the
            // user name or password encode differently from one setting to another. The returned
            // text has the form of an HTTP Basic Authorization header value.
            usernamePassword = Convert.ToBase64String(Encoding.Default.GetBytes(usernamePassword));
            return "Basic " + usernamePassword;
        }

        public static byte[] CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new System.IO.MemoryStream();
            // leaveOpen keeps ms usable after the GZipStream is disposed. Disposing it writes the
            // gzip footer, so ms must be read only after this block.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            // Rewinds and copies the whole stream, gzip header included.
            ms.Position = 0;
            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            return compressed;
        }

        public static string DecompressString(byte[] gZipBuffer)
        {
            using (var memoryStream = new MemoryStream())
            {
                // The first four bytes are read as an Int32 in the machine's byte order and taken
                // as the decompressed byte count; the gzip data starts at offset 4.
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                var buffer = new byte[dataLength];
                memoryStream.Position = 0;

                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    // A read may return only part of the data, so reading goes on until the
                    // buffer is full or the stream ends.
                    int read = 0, n;
                    while (read < buffer.Length && (n = gZipStream.Read(buffer, read, buffer.Length - read)) > 0)
                        read += n;
                }
                // The whole buffer is decoded, so the length read from the prefix sets the length
                // of the returned text.
                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
