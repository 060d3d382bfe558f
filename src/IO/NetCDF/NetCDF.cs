using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GURU.Core.IO.NetCDF
{
	// =========================================================================
	//  Data model: a file is a tree of groups; groups hold variables, dimensions,
	//  attributes. NetCDF-3 files contribute exactly one root group; NetCDF-4
	//  (HDF5 underneath) can nest.
	// =========================================================================

	/// <summary>Which on-disk format a <see cref="NetCDFFile"/> was read from.</summary>
	public enum NcFormat
	{
		/// <summary>NetCDF-3 "classic": 32-bit offsets.</summary>
		Classic,
		/// <summary>NetCDF-3 64-bit offsets (CDF-2): a variable may exceed 2GB.</summary>
		Offset64,
		/// <summary>NetCDF-3 64-bit data (CDF-5): NC_UINT/NC_INT64/NC_UINT64 and unsigned everywhere.</summary>
		Data64,
		/// <summary>NetCDF-4: the file is a valid HDF5 file with netCDF conventions layered on top.</summary>
		NetCDF4
	}

	/// <summary>Helpers for the netCDF types: element sizes, natural fill values and numeric conversion.</summary>
	public static class NcTypes
	{
		/// <summary>Size in bytes of one element of <paramref name="t"/> (0 for strings and unknown types).</summary>
		public static int Size(NcType t)
		{
			switch (t)
			{
				case NcType.Byte:
				case NcType.Char:
				case NcType.UByte:
					return 1;
				case NcType.Short:
				case NcType.UShort:
					return 2;
				case NcType.Int:
				case NcType.Float:
				case NcType.UInt:
					return 4;
				case NcType.Double:
				case NcType.Int64:
				case NcType.UInt64:
					return 8;
				default:
					return 0;
			}
		}

		/// <summary>True for the numeric types (not char, string or the unset type).</summary>
		public static bool IsNumeric(NcType t)
		{
			if (t == NcType.Char || t == NcType.String) return false;
			// The enum's default (0) is the unset type. Every other non-text type counts as
			// numeric here.
			return t != 0;
		}

		/// <summary>The natural fill value netCDF uses for <paramref name="t"/> (NaN when it has none).</summary>
		public static double DefaultFill(NcType t)
		{
			switch (t)
			{
				case NcType.Byte: return -127.0;
				case NcType.Short: return -32767.0;
				case NcType.Int: return -2147483647.0;
				case NcType.Float: return 9.969209968386869e+36;
				case NcType.Double: return 9.969209968386869e+36;
				case NcType.UByte: return 255.0;
				case NcType.UShort: return 65535.0;
				case NcType.UInt: return 4294967295.0;
				case NcType.Int64: return -9.223372036854776e+18;
				case NcType.UInt64: return 1.8446744073709552e+19;
				default: return double.NaN;
			}
		}

		/// <summary>Converts a numeric array to doubles; with <paramref name="unsigned"/> the signed integer
		/// types are read as their unsigned bit patterns.</summary>
		/// <exception cref="InvalidCastException">The array isn't numeric.</exception>
		public static double[] ToDoubles(Array a, bool unsigned = false)
		{
			// Only one-dimensional arrays work: casting a rank-2 array to float[] and the like
			// throws InvalidCastException.
			Type elementType = a.GetType().GetElementType();
			int n = a.Length;
			var result = new double[n];
			if (elementType == typeof(double))
			{
				// Always returns a new array, even for double input, so callers may modify the
				// result freely.
				Array.Copy((double[])a, result, n);
			}
			else if (elementType == typeof(float))
			{
				float[] v = (float[])a;
				for (int i = 0; i < n; i++) result[i] = v[i];
			}
			else if (elementType == typeof(sbyte))
			{
				sbyte[] v = (sbyte[])a;
				// With unsigned set, the bit pattern is reread as unsigned: sbyte -1 becomes 255.
				for (int i = 0; i < n; i++) result[i] = unsigned ? (double)(byte)v[i] : v[i];
			}
			else if (elementType == typeof(byte))
			{
				byte[] v = (byte[])a;
				for (int i = 0; i < n; i++) result[i] = v[i];
			}
			else if (elementType == typeof(short))
			{
				short[] v = (short[])a;
				for (int i = 0; i < n; i++) result[i] = unsigned ? (double)(ushort)v[i] : v[i];
			}
			else if (elementType == typeof(ushort))
			{
				ushort[] v = (ushort[])a;
				for (int i = 0; i < n; i++) result[i] = v[i];
			}
			else if (elementType == typeof(int))
			{
				int[] v = (int[])a;
				// Int -1 becomes 4294967295.
				for (int i = 0; i < n; i++) result[i] = unsigned ? (double)(uint)v[i] : v[i];
			}
			else if (elementType == typeof(uint))
			{
				uint[] v = (uint[])a;
				for (int i = 0; i < n; i++) result[i] = v[i];
			}
			else if (elementType == typeof(long))
			{
				long[] v = (long[])a;
				// Above 2^53, the conversion to double rounds, so neighbouring large values can
				// collapse to one double.
				for (int i = 0; i < n; i++) result[i] = unsigned ? (double)(ulong)v[i] : v[i];
			}
			else if (elementType == typeof(ulong))
			{
				ulong[] v = (ulong[])a;
				for (int i = 0; i < n; i++) result[i] = v[i];
			}
			else
			{
				throw new InvalidCastException("Not a numeric array: " + a.GetType().Name);
			}
			return result;
		}

		/// <summary>Decodes <paramref name="count"/> bytes from <paramref name="offset"/> as UTF-8 text,
		/// stopping at the first NUL and trimming trailing whitespace.</summary>
		public static string DecodeChars(byte[] b, int offset, int count)
		{
			// The scan never leaves the count-byte window. "ab\0cd" gives "ab"; leading whitespace
			// is kept.
			int end = offset, stop = offset + count;
			while (end < stop && b[end] != 0) end++;
			return Encoding.UTF8.GetString(b, offset, end - offset).TrimEnd(' ', '\t', '\r', '\n');
		}
	}

	/// <summary>One dimension. <see cref="IsUnlimited"/> dimensions are the "record" dimension: each
	/// fixed-size variable that uses it repeats once per record.</summary>
	public sealed class NcDimension
	{
		/// <summary>Position in the owning group's dimension list.</summary>
		internal int Id = -1;
		public NcDimension() { }
		/// <summary>The dimension's name (used by the variables that index into it).</summary>
		public string Name { get; internal set; }
		/// <summary>Current length (the record count for an unlimited dimension).</summary>
		public long Length { get; internal set; }
		/// <summary>True for the classic-format record dimension; always false for NetCDF-4.</summary>
		public bool IsUnlimited { get; internal set; }
		/// <summary>The group that declares this dimension.</summary>
		public NcGroup Group { get; internal set; }

		/// <summary>Name and length as the ncdump header writes it.</summary>
		public override string ToString()
		{
			// For example "x=5", or "time=UNLIMITED(12)" for the record dimension.
			return Name + "=" + (IsUnlimited ? "UNLIMITED(" + Length + ")" : Length.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>A typed, named attribute: global (owned by a <see cref="NcGroup"/>), per-group, or
	/// per-variable.</summary>
	public sealed class NcAttribute
	{
		public NcAttribute() { }
		/// <summary>The attribute's name.</summary>
		public string Name { get; internal set; }
		/// <summary>Its declared netCDF type.</summary>
		public NcType Type { get; internal set; }
		/// <summary>The decoded value: a scalar (string for text, numeric scalar otherwise) or a 1-D array.</summary>
		public object Value { get; internal set; }

		/// <summary>Element count: 1 for a scalar value, the array length for an array (0 when null).</summary>
		public int Length
		{
			get
			{
				// A string counts as one element, however many characters it has.
				if (Value is string) return 1;
				Array a = Value as Array;
				return a != null ? a.Length : 0;
			}
		}

		/// <summary>The value as text: strings pass through, numbers are formatted, arrays are joined with ','.</summary>
		public string GetString()
		{
			if (Value == null) return null;
			if (Value is string) return (string)Value;
			if (Value is string[]) return string.Join(",", (string[])Value);
			Array a = (Array)Value;
			// A single element prints without a separator, so a one-element array looks the same
			// as a scalar.
			if (a.Length == 1) return Convert.ToString(a.GetValue(0), CultureInfo.InvariantCulture);
			var parts = new System.Collections.Generic.List<string>();
			foreach (object o in a) parts.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
			return string.Join(",", parts);
		}

		/// <summary>The value at <paramref name="index"/> as a double (ignoring the variable's signedness
		/// attribute - this is the raw annotation value, e.g. the scale_factor as written). Unparsable text returns
		/// <paramref name="def"/>.</summary>
		public double GetDouble(int index = 0, double def = double.NaN)
		{
			if (Value is string)
			{
				double d;
				// Invariant culture with NumberStyles.Float, so "1.5e3" parses the same under any
				// locale. Surrounding whitespace is ignored.
				return double.TryParse(((string)Value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
			}
			Array a = Value as Array;
			// String arrays and out-of-range indexes yield def rather than throwing.
			if (a == null || index >= a.Length || (a is string[])) return def;
			return Convert.ToDouble(a.GetValue(index), CultureInfo.InvariantCulture);
		}

		/// <summary>The whole value as doubles (a non-array value yields its single parsed number, or
		/// nothing when it isn't one).</summary>
		public double[] GetDoubles()
		{
			Array a = Value as Array;
			if (a == null || (a is string[]))
			{
				double d = GetDouble();
				// A parsed NaN (text "NaN", or def for unparsable text) yields an empty array, not
				// [NaN].
				return double.IsNaN(d) ? new double[0] : new[] { d };
			}
			return NcTypes.ToDoubles(a);
		}

		/// <summary>Name (type) = value, as ncdump does.</summary>
		public override string ToString()
		{
			return Name + " (" + Type + ") = " + GetString();
		}
	}

	/// <summary>An ordered, name-keyed collection of <see cref="NcAttribute"/>s with case-sensitive
	/// lookup (netCDF names are case-sensitive).</summary>
	public sealed class NcAttributeSet : System.Collections.Generic.IEnumerable<NcAttribute>
	{
		private readonly List<NcAttribute> list = new List<NcAttribute>();
		private readonly Dictionary<string, NcAttribute> byName = new Dictionary<string, NcAttribute>(StringComparer.Ordinal);
		/// <summary>
		/// For a duplicate name both entries stay in the list (enumeration shows both), but name
		/// lookup finds the last one added.
		/// </summary>
		internal void Add(NcAttribute a) { list.Add(a); byName[a.Name] = a; }

		/// <summary>Number of attributes in the set.</summary>
		public int Count { get { return list.Count; } }
		/// <summary>Case-sensitive lookup by name (with a case-insensitive fallback), null if absent.</summary>
		public NcAttribute this[string name]
		{
			get
			{
				NcAttribute a;
				// An exact match wins. Otherwise the first case-insensitive match in declaration
				// order is returned.
				if (byName.TryGetValue(name, out a)) return a;
				// netCDF name lookup is case-sensitive, but annotation software is often sloppy.
				return System.Linq.Enumerable.FirstOrDefault(list, x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			}
		}
		/// <summary>True if an attribute with the given name exists.</summary>
		public bool Contains(string name) { return this[name] != null; }
		/// <summary>Text value of <paramref name="name"/>, or <paramref name="def"/> when absent.</summary>
		public string GetString(string name, string def = null) { NcAttribute a = this[name]; return a != null ? a.GetString() : def; }
		/// <summary>Numeric scalar/first element of <paramref name="name"/>, or <paramref name="def"/> when absent.</summary>
		public double GetDouble(string name, double def = double.NaN) { NcAttribute a = this[name]; return a != null ? a.GetDouble(0, def) : def; }
		/// <summary>Enumerates the attributes in declaration order.</summary>
		public IEnumerator<NcAttribute> GetEnumerator() { return list.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
	}

	/// <summary>One netCDF variable: a named N-dimensional array with a type and attributes.</summary>
	public abstract class NcVariable
	{
		/// <summary>Slash-separated path from the root: "scene_root" or "moving-platform/bone_5".</summary>
		public string FullName
		{
			// A root variable has no slash. A variable v in the root's child group g becomes
			// "/g/v", which Variable() accepts because it trims leading slashes.
			get { return Group != null && Group.Parent != null ? Group.FullName + "/" + Name : Name; }
		}
		/// <summary>The variable's name.</summary>
		public string Name { get; internal set; }
		/// <summary>Its declared netCDF type.</summary>
		public NcType Type { get; internal set; }
		/// <summary>Its dimensions, slowest-varying first (empty for a scalar).</summary>
		public NcDimension[] Dimensions { get; internal set; }
		/// <summary>The group that declares it (which also scopes <see cref="FullName"/>).</summary>
		public NcGroup Group { get; internal set; }
		/// <summary>Number of dimensions (0 for a scalar).</summary>
		public int Rank { get { return Dimensions.Length; } }
		/// <summary>Length of each dimension (the record count for unlimited dimensions).</summary>
		public long[] Shape { get { return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Dimensions, d => d.Length)); } }
		/// <summary>Total element count: the product of the shape (1 for a scalar).</summary>
		public long ElementCount
		{
			// Shape [3, 4] gives 12. Any zero-length dimension gives 0.
			get { long n = 1; foreach (NcDimension d in Dimensions) n *= d.Length; return n; }
		}
		/// <summary>True if the first dimension is the record (unlimited) dimension.</summary>
		public bool IsRecordVariable { get { return Dimensions.Length > 0 && Dimensions[0].IsUnlimited; } }
		/// <summary>True if the variable has the same name as a 1-D dimension it indexes (netCDF coordinate variable).</summary>
		public bool IsCoordinateVariable { get { return Dimensions.Length == 1 && Dimensions[0].Name == Name; } }
		/// <summary>The variable's attributes (metadata; "_FillValue", "scale_factor", ...).</summary>
		public NcAttributeSet Attributes { get; private set; }
		/// <summary>Creates the variable's empty attribute set.</summary>
		protected NcVariable() { Attributes = new NcAttributeSet(); }

		/// <summary>Reads the whole raw value as a 1-D array of the variable's C# element type
		/// (sbyte/byte/short/ushort/int/uint/long/ulong/float/double, or string[] for strings; bytes for char).
		/// For a multi-dimensional variable the array is the C-order flattening: row-major, last dimension
		/// fastest - so for a 2-D variable it's rows back to back.</summary>
		/// <remarks>No annotation is applied here: char stays bytes, fill values stay, unsigned stays as
		/// the raw bit pattern. Use <see cref="ReadUnpacked"/> for the unpacked values.</remarks>
		public abstract Array ReadRaw();

		/// <summary>Whether the <c>_Unsigned="true"</c> attribute is set, which makes signed integer
		/// values read as unsigned.</summary>
		private bool IsUnsigned
		{
			get
			{
				string u = Attributes.GetString("_Unsigned", null);
				// Only "true" (any case, surrounding whitespace ignored) counts. Any other text,
				// including "1", leaves integers signed.
				return u != null && u.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>All numeric elements as doubles (row-major flattening), interpreting signed integer arrays
		/// as UNSIGNED when flagged by <c>_Unsigned="true"</c> (the raw bits, before fill/scale handling).</summary>
		/// <exception cref="InvalidOperationException">The variable isn't a numeric type.</exception>
		public double[] ReadDoubles()
		{
			if (!NcTypes.IsNumeric(Type)) throw new InvalidOperationException(Name + " is " + Type + ", not numeric");
			// For example, a short -1 flagged _Unsigned reads as 65535.
			return NcTypes.ToDoubles(ReadRaw(), IsUnsigned);
		}

		/// <summary>Unpacked values: missing values - elements equal to <c>_FillValue</c> (or
		/// <c>missing_value</c>), out-of-<c>valid_range</c> values, and natural fill for the type when no
		/// fill attribute exists - become <paramref name="missing"/>, and the rest are scaled:
		/// <c>value*scale_factor + add_offset</c>. Integers are signed (flag <c>_Unsigned="true"</c> first to
		/// change that).</summary>
		/// <exception cref="InvalidOperationException">The variable isn't a numeric type.</exception>
		public double[] ReadUnpacked(double missing = double.NaN)
		{
			if (!NcTypes.IsNumeric(Type)) throw new InvalidOperationException(Name + " is " + Type + ", not numeric");
			Array raw = ReadRaw();
			bool unsigned = IsUnsigned;
			// Both views are kept because fill and missing_value may be written in either form.
			// For a byte variable flagged _Unsigned, raw 0xFF is 255 unsigned but -1 signed, so a
			// _FillValue of -1 still matches.
			double[] signed = NcTypes.ToDoubles(raw, false);
			double[] elements = unsigned ? NcTypes.ToDoubles(raw, true) : signed;
			// Effective fill: the attribute if present, else the natural fill constant for the type.
			// For bytes the natural fill is ambiguous between NC_FILL_BYTE (-127) and NC_FILL_UBYTE (255),
			// so without an attribute we can't pin one - treat it as no natural fill and rely on the
			// explicit attribute / missing_value.
			NcAttribute fv = Attributes["_FillValue"];
			// The fill attribute's value is used as written. If it can't be read as a number it
			// becomes NaN, which turns off fill matching entirely.
			double fill = fv != null ? fv.GetDouble(0)
						  : (Type == NcType.Byte || Type == NcType.UByte) ? double.NaN
						  : NcTypes.DefaultFill(Type);
			// missing_value may be scalar or list; valid_range / valid_min / valid_max compare against
			// the signed/unsigned interpretation per the variable.
			double[] missingValues = Attributes.Contains("missing_value") ? Attributes["missing_value"].GetDoubles() : new double[0];
			double vmin = double.NegativeInfinity, vmax = double.PositiveInfinity;
			if (Attributes.Contains("valid_range"))
			{
				double[] vr = Attributes["valid_range"].GetDoubles();
				// A valid_range that doesn't have exactly two elements is ignored.
				if (vr.Length == 2) { vmin = vr[0]; vmax = vr[1]; }
			}
			// valid_min and valid_max are applied after valid_range and override the matching
			// bound. If one can't be parsed it becomes NaN; comparisons with NaN are false, so
			// that bound then rejects nothing.
			if (Attributes.Contains("valid_min")) vmin = Attributes.GetDouble("valid_min");
			if (Attributes.Contains("valid_max")) vmax = Attributes.GetDouble("valid_max");
			// Without these attributes the scale is 1 and the offset 0, so values pass through
			// unchanged. An unparsable attribute also falls back to these defaults.
			double scale = Attributes.GetDouble("scale_factor", 1.0);
			double offset = Attributes.GetDouble("add_offset", 0.0);
			// Floating-point fills near the huge natural fill constant are matched with a relative epsilon.
			bool isFloat = (Type == NcType.Float || Type == NcType.Double);
			var result = new double[elements.Length];
			for (int i = 0; i < elements.Length; i++)
			{
				double v = elements[i];     // value we compare/scale with
				double sv = signed[i];      // signed view, for missing_value matching
				// NaN is always missing. The range is checked against v in packed units, before
				// scaling. For floats with a fill larger than 1e35, any magnitude within a
				// relative 1e-6 of it counts as fill, whatever its sign. With the natural fill of
				// about 9.97e36, that means everything from about 9.969199e36 upward.
				bool miss = double.IsNaN(v)
							|| (!double.IsNaN(fill) && (sv == fill || v == fill
								  || (isFloat && Math.Abs(fill) > 1e35 && Math.Abs(v) >= Math.Abs(fill) * (1 - 1e-6))))
							|| v < vmin || v > vmax;
				// Stops at the first match, and is skipped when fill or range already marked the
				// element.
				for (int m = 0; m < missingValues.Length && !miss; m++)
				{
					if (sv == missingValues[m] || v == missingValues[m]) miss = true;
				}
				// Missing elements bypass scaling, so they come back exactly as the missing
				// argument.
				result[i] = miss ? missing : (v * scale + offset);
			}
			return result;
		}

		/// <summary>All elements as unpacked floats (row-major): applies <see cref="ReadUnpacked"/> and sets
		/// missing elements to <paramref name="missing"/>.</summary>
		public float[] ReadFloats(float missing = float.NegativeInfinity)
		{
			// Because NaN is used as the marker, both missing elements and any NaN produced by
			// scaling become the missing argument. Doubles beyond the float range become infinity
			// in the cast.
			double[] d = ReadUnpacked(double.NaN);
			float[] f = new float[d.Length];
			for (int i = 0; i < d.Length; i++) f[i] = double.IsNaN(d[i]) ? missing : (float)d[i];
			return f;
		}

		/// <summary>A 2-D variable as a jagged [rows][cols] float array.</summary>
		public float[][] ReadFloatRows(float missing = float.NegativeInfinity)
		{
			if (Rank != 2) throw new InvalidOperationException(Name + " has rank " + Rank);
			float[] flat = ReadFloats(missing);
			// Both lengths must fit in int. The long offset below keeps y*cols from overflowing
			// int on large grids.
			int rows = (int)Dimensions[0].Length, cols = (int)Dimensions[1].Length;
			var jagged = new float[rows][];
			for (int y = 0; y < rows; y++)
			{
				jagged[y] = new float[cols];
				Array.Copy(flat, (long)y * cols, jagged[y], 0, cols);
			}
			return jagged;
		}

		/// <summary>A text variable is one string (NC_STRING scalar or a char vector).</summary>
		public string ReadString()
		{
			if (Type == NcType.String)
			{
				string[] v = (string[])ReadRaw();
				// An empty string variable returns "" rather than null.
				return v.Length > 0 ? v[0] : "";
			}
			if (Type != NcType.Char) throw new InvalidOperationException(Name + " is " + Type + ", not text");
			byte[] b = (byte[])ReadRaw();
			return NcTypes.DecodeChars(b, 0, b.Length);
		}

		/// <summary>A char variable of rank &gt;1 is an array of strings, one per row of the last dimension
		/// (the classic ragged-name-list idiom). Rank 1 returns a single element; an NC_STRING variable returns its values.</summary>
		public string[] ReadStrings()
		{
			if (Type == NcType.String) return (string[])ReadRaw();
			if (Type != NcType.Char) throw new InvalidOperationException(Name + " is " + Type + ", not text");
			byte[] b = (byte[])ReadRaw();
			if (Rank <= 1) return new[] { NcTypes.DecodeChars(b, 0, b.Length) };
			int len = (int)Dimensions[Rank - 1].Length;
			// For example, a 3×8 char variable gives 24 bytes and 3 strings. Integer division
			// drops a trailing partial row, and a zero-length last dimension gives no strings.
			int count = len == 0 ? 0 : b.Length / len;
			var r = new string[count];
			for (int i = 0; i < count; i++) r[i] = NcTypes.DecodeChars(b, i * len, len);
			return r;
		}

		/// <summary>ncdump-style declaration, e.g. "double scene_root(bone)".</summary>
		public override string ToString()
		{
			return Type.ToString().ToLowerInvariant() + " " + FullName + "(" + string.Join(", ", System.Linq.Enumerable.Select(Dimensions, d => d.Name)) + ")";
		}
	}

	/// <summary>A named container: the root group ("/") is the whole file for NetCDF-3; NetCDF-4 files
	/// can nest groups, and variable names may be ambiguous across groups (always address them by path,
	/// e.g. "moving-platform/bone_5").</summary>
	public sealed class NcGroup
	{
		/// <summary>The group's own name ("/" for the root).</summary>
		public string Name { get; internal set; }
		/// <summary>The enclosing group (null for the root).</summary>
		public NcGroup Parent { get; internal set; }
		/// <summary>The root has no component; children are "/game", "/game/cutscene".</summary>
		public string FullName
		{
			// The root is "/". A child of the root gets "" + "/" + name = "/game" rather than
			// "//game", and a grandchild gets "/game/cutscene".
			get { return Parent == null ? "/" : (Parent.Parent == null ? "" : Parent.FullName) + "/" + Name; }
		}
		/// <summary>Dimensions declared directly in this group.</summary>
		public List<NcDimension> Dimensions { get; } = new List<NcDimension>();
		/// <summary>Variables declared directly in this group (not in subgroups).</summary>
		public List<NcVariable> Variables { get; } = new List<NcVariable>();
		/// <summary>Attributes attached to this group (the file's global attributes for the root).</summary>
		public NcAttributeSet Attributes { get; } = new NcAttributeSet();
		/// <summary>Child groups (NetCDF-4 nesting; always empty for classic files).</summary>
		public List<NcGroup> Groups { get; } = new List<NcGroup>();
		/// <summary>Looks up one of this group's own variables by name (case-sensitive, null if absent).</summary>
		public NcVariable Variable(string name) { return System.Linq.Enumerable.FirstOrDefault(Variables, v => v.Name == name); }
		/// <summary>Looks up one of this group's direct child groups by name (case-sensitive, null if absent).</summary>
		public NcGroup Group(string name) { return System.Linq.Enumerable.FirstOrDefault(Groups, g => g.Name == name); }
		/// <summary>A dimension declared here or in any ancestor group.</summary>
		public NcDimension FindDimension(string name)
		{
			// Searches from this group outward, so a nearer declaration hides an ancestor's
			// dimension of the same name.
			for (NcGroup g = this; g != null; g = g.Parent)
			{
				NcDimension d = System.Linq.Enumerable.FirstOrDefault(g.Dimensions, x => x.Name == name);
				if (d != null) return d;
			}
			return null;
		}
		/// <summary>Every nested group, depth-first.</summary>
		public System.Collections.Generic.IEnumerable<NcGroup> Descendants()
		{
			// Pre-order: each group comes before its own children.
			foreach (NcGroup g in Groups) { yield return g; foreach (NcGroup d in g.Descendants()) yield return d; }
		}
	}

	// =========================================================================
	//  File
	// =========================================================================

	/// <summary>
	/// An open netCDF file: NetCDF-3 classic/64-bit offset/64-bit data, or NetCDF-4 (HDF5), detected from
	/// the first bytes exactly like netCDF itself.
	/// </summary>
	public abstract class NetCDFFile : IDisposable
	{
		/// <summary>The HDF5 file signature ("\211HDF\r\n\032\n") - netCDF-4/HDF5 files are HDF5 underneath.</summary>
		public static readonly byte[] HDF5Signature = new byte[] { 0x89, 0x48, 0x44, 0x46, 0x0D, 0x0A, 0x1A, 0x0A };

		/// <summary>Anomalies noticed while parsing. Empty for clean files.</summary>
		public List<string> Warnings { get; } = new List<string>();

		/// <summary>Which on-disk format was detected (and is being parsed).</summary>
		public NcFormat Format { get; protected set; }
		/// <summary>The single top group for classic files; nested groups under NetCDF-4.</summary>
		public NcGroup Root { get; protected set; }
		/// <summary>Source path, or null when the file came from a stream.</summary>
		public string Path { get; protected set; }

		/// <summary>The root group's direct dimensions (netCDF-3; NetCDF-4 may keep more in subgroups).</summary>
		public List<NcDimension> Dimensions { get { return Root.Dimensions; } }
		/// <summary>The root group's direct variables.</summary>
		public List<NcVariable> Variables { get { return Root.Variables; } }
		/// <summary>The root group's attributes (the file's global attributes).</summary>
		public NcAttributeSet Attributes { get { return Root.Attributes; } }

		/// <summary>Variable by name or by slash path ("moving-platform/bone_5") -
		/// the only addressing that works when a name repeats under several groups.</summary>
		public NcVariable Variable(string nameOrPath)
		{
			// Leading and trailing slashes are trimmed, so "/g/v" and "g/v" resolve the same way.
			// Every part but the last names a child group starting from the root; a missing group
			// gives null.
			string[] parts = nameOrPath.Trim('/').Split('/');
			NcGroup g = Root;
			for (int i = 0; i < parts.Length - 1 && g != null; i++) g = g.Group(parts[i]);
			return g != null ? g.Variable(parts[parts.Length - 1]) : null;
		}

		/// <summary>True if a variable with the given name or slash path exists.</summary>
		public bool HasVariable(string nameOrPath) { return Variable(nameOrPath) != null; }

		/// <summary>Variable by name or by slash path; throws <see cref="KeyNotFoundException"/> rather than
		/// returning null when it's missing.</summary>
		public NcVariable RequireVariable(string nameOrPath)
		{
			NcVariable v = Variable(nameOrPath);
			if (v == null) throw new KeyNotFoundException("NetCDF variable '" + nameOrPath + "' not found in " + Path);
			return v;
		}

		/// <summary>Convenience: a text attribute - or, when the attribute is missing, a char/string
		/// variable of that name - decoded as one string.</summary>
		public string GetText(string name)
		{
			// Only the root's global attributes are searched, and they take precedence over a
			// variable with the same name.
			NcAttribute a = Attributes[name];
			if (a != null) return a.GetString();
			NcVariable v = Variable(name);
			if (v != null && (v.Type == NcType.Char || v.Type == NcType.String))
				return v.Rank > 1 ? System.Linq.Enumerable.FirstOrDefault(v.ReadStrings()) : v.ReadString();
			return null;
		}

		/// <summary>Sniff the signature without disturbing the position.</summary>
		public static NcFormat? DetectFormat(Stream s)
		{
			// The position is restored in the finally block on every path, including the early
			// returns and any exception.
			long p0 = s.Position;
			try
			{
				byte[] h = new byte[8];
				s.Position = 0;
				// The header needs at least 4 bytes. A "CDF" header with any version byte other
				// than 1, 2 or 5 returns null immediately, without probing for HDF5.
				if (s.Read(h, 0, 8) >= 4 && h[0] == 'C' && h[1] == 'D' && h[2] == 'F')   // "CDF?" + version
				{
					if (h[3] == 1) return NcFormat.Classic;
					if (h[3] == 2) return NcFormat.Offset64;
					if (h[3] == 5) return NcFormat.Data64;
					return null;
				}
				// NetCDF-4 = HDF5. The signature is probed at 0, 512, 1024, 2048... like HDF5 itself,
				// but we cap it at 1MB.
				for (long off = 0; off + 8 <= s.Length && off <= 1 << 20; off = off == 0 ? 512 : off * 2)
				{
					s.Position = off;
					if (s.Read(h, 0, 8) == 8 && System.Linq.Enumerable.SequenceEqual(h, HDF5Signature))
						return NcFormat.NetCDF4;
				}
				return null;
			}
			finally { s.Position = p0; }
		}

		/// <summary>Open and parse a .nc file (classic or NetCDF-4), detecting the format by content.</summary>
		public static NetCDFFile Open(string path)
		{
			// 64 KiB buffer with a random-access hint because the readers seek around the file.
			// FileShare.Read lets other readers open the file at the same time.
			var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
			try
			{
				// leaveOpen is false, so the returned file owns fs. On failure nothing else holds
				// fs, so it is disposed here.
				var f = Open(fs, false);
				f.Path = path;
				return f;
			}
			catch { fs.Dispose(); throw; }
		}

		/// <summary>Factory that sniffs the 8-byte signature: "CDF" + 1/2/5 is NetCDF-3 classic, the HDF5
		/// magic (possibly at 512/1024/2048... offsets) is NetCDF-4, anything else throws. The stream must
		/// be seekable.</summary>
		public static NetCDFFile Open(Stream s, bool leaveOpen)
		{
			// Detection and parsing both set Position directly, which requires a seekable stream.
			if (!s.CanSeek) throw new ArgumentException("NetCDF requires a seekable stream");
			NcFormat? fmt = DetectFormat(s);
			if (fmt == null) throw new System.IO.InvalidDataException("Not a NetCDF-3 or NetCDF-4/HDF5 file");
			if (fmt == NcFormat.NetCDF4)
				return new NetCDF4Reader(s, leaveOpen);
			return new NetCDF3Reader(s, leaveOpen, fmt.Value);
		}

		/// <summary>ncdump-style header dump (data blocks omitted); every warning is emitted after the body.</summary>
		public string Describe()
		{
			var sb = new System.Text.StringBuilder();
			// A file opened from a stream has no Path, so "<stream>" is shown instead.
			sb.AppendLine("netcdf " + (Path ?? "<stream>") + " {  // " + Format);
			DescribeGroup(Root, sb, "");
			sb.AppendLine("}");
			foreach (string w in Warnings) sb.AppendLine("// ! " + w);
			return sb.ToString();
		}

		private static void DescribeGroup(NcGroup g, System.Text.StringBuilder sb, string ind)
		{
			if (g.Dimensions.Count > 0)
			{
				sb.AppendLine(ind + "dimensions:");
				foreach (NcDimension d in g.Dimensions) sb.AppendLine(ind + "\t" + d);
			}
			if (g.Variables.Count > 0)
			{
				sb.AppendLine(ind + "variables:");
				foreach (NcVariable v in g.Variables)
				{
					// Uses Name rather than FullName because nesting is already shown by the
					// enclosing group blocks.
					sb.AppendLine(ind + "\t" + v.Type.ToString().ToLowerInvariant() + " " + v.Name
						+ "(" + string.Join(", ", System.Linq.Enumerable.Select(v.Dimensions, d => d.Name)) + ") ;");
					foreach (NcAttribute a in v.Attributes)
						sb.AppendLine(ind + "\t\t" + v.Name + ":" + a.Name + " = " + Quote(a) + " ;");
				}
			}
			if (g.Attributes.Count > 0)
			{
				// Only the root's attributes are labelled global.
				sb.AppendLine(ind + (g.Parent == null ? "// global attributes:" : "// group attributes:"));
				foreach (NcAttribute a in g.Attributes) sb.AppendLine(ind + "\t\t:" + a.Name + " = " + Quote(a) + " ;");
			}
			foreach (NcGroup child in g.Groups)
			{
				sb.AppendLine(ind + "group: " + child.Name + " {");
				DescribeGroup(child, sb, ind + "  ");
				sb.AppendLine(ind + "}");
			}
		}

		private static string Quote(NcAttribute a)
		{
			// Text and string attributes are wrapped in double quotes; numbers print bare.
			return a.Type == NcType.Char || a.Type == NcType.String ? "\"" + a.GetString() + "\"" : a.GetString();
		}

		/// <summary>Release the underlying stream.</summary>
		public abstract void Dispose();
	}
}
