/*
 * Finds a named parameter on a Revit element and wraps it, so callers can read, compare, write,
 * clear or copy its value through plain strings. Resolve searches the element's own parameters
 * first and then its type's, each by exact name and then ignoring case. It returns a
 * ResolvedParameter tagged with where the parameter was found, or the shared NotFound value.
 * ResolvedParameter sorts the parameter into a ParamKind by storage type and data spec, and that
 * kind chooses the Units conversion used when parsing, displaying and comparing. Write methods
 * return a failure message instead of throwing; if Revit refuses a Set, for example outside an
 * open transaction, its exception message is what comes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Resolution order: instance -> type. Shared and project parameters resolve
    /// through the same LookupParameter calls, so no special casing is needed.
    /// </summary>
    public static class ParameterResolver
    {
        /// <summary>
        /// Resolve a parameter by exact name, then case-insensitively. Instance
        /// parameters win over type parameters of the same name.
        /// </summary>
        public static ResolvedParameter Resolve(Element e, Document doc, string name)
        {
            // A null element or an empty name returns the shared NotFound instead of throwing.
            if (e == null || string.IsNullOrEmpty(name))
                return ResolvedParameter.NotFound;

            // The exact match is tried first so that a parameter spelled exactly as asked wins
            // over one that differs only in case. Asking for "Mark" prefers "Mark" to "MARK".
            var p = e.LookupParameter(name);
            if (p != null) return new ResolvedParameter(p, "instance");

            // The fallback scan takes the first parameter, in the set's iteration order, whose
            // name matches while ignoring case, so "comments" finds "Comments".
            p = FindByNameCI(e.Parameters, name);
            if (p != null) return new ResolvedParameter(p, "instance");

            // When no type element comes back for the element's type id, the search ends as not
            // found.
            var type = doc.GetElement(e.GetTypeId());
            if (type != null)
            {
                // The type gets the same two-step search in one expression. It runs only when no
                // instance parameter matches at any casing, so "width" on the instance beats
                // "Width" on the type.
                p = type.LookupParameter(name) ?? FindByNameCI(type.Parameters, name);
                // A Source of "type" means that writing through this wrapper changes the type, and
                // so every element that uses it.
                if (p != null) return new ResolvedParameter(p, "type");
            }

            return ResolvedParameter.NotFound;
        }

        /// <summary>
        /// The deduplicated, sorted set of parameter names visible on an
        /// element across its instance and type parameters.
        /// </summary>
        public static List<string> AvailableNames(Element e, Document doc)
        {
            // Names are deduplicated while ignoring case, so "Mark" and "mark" appear once.
            // Instance names are added before type names, so an instance spelling is the one kept.
            var index = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null entries and parameters without a definition are skipped, both here and for the
            // type below.
            foreach (Parameter p in e.Parameters)
                if (p?.Definition != null) index.Add(p.Definition.Name);

            var type = doc.GetElement(e.GetTypeId());
            if (type != null)
                foreach (Parameter p in type.Parameters)
                    if (p?.Definition != null) index.Add(p.Definition.Name);

            // Sorting uses the default culture-aware string comparer rather than the set's ordinal
            // ignore-case comparer.
            return index.OrderBy(n => n).ToList();
        }

        /// <summary>
        /// This is a linear scan with ordinal ignore-case matching that returns the first hit, or
        /// null. Resolve uses it for both the instance set and the type set.
        /// </summary>
        private static Parameter FindByNameCI(ParameterSet set, string name)
        {
            foreach (Parameter p in set)
                if (p?.Definition != null &&
                    string.Equals(p.Definition.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }
    }

    /// <summary>
    /// Wrapper over a Revit Parameter that hides StorageType and unit handling from
    /// callers.
    /// </summary>
    public class ResolvedParameter
    {
        /// <summary>
        /// A single sentinel serves every failed lookup. It wraps no Parameter and has a null
        /// Source, and each public member checks Found before using _param.
        /// </summary>
        public static readonly ResolvedParameter NotFound = new ResolvedParameter();

        /// <summary>
        /// The length and angle spec ids are read once into static fields and compared against in
        /// the Kind checks.
        /// </summary>
        private static readonly ForgeTypeId SpecLength = SpecTypeId.Length;
        private static readonly ForgeTypeId SpecAngle = SpecTypeId.Angle;

        /// <summary>
        /// This is null for NotFound, and also when the public constructor is given null.
        /// </summary>
        private readonly Parameter _param;

        public bool Found { get; }

        /// <summary>"instance" or "type".</summary>
        public string Source { get; }

        /// <summary>
        /// This is false for a parameter that was not found, so a false value does not mean
        /// writable; check Found separately.
        /// </summary>
        public bool IsReadOnly => Found && _param.IsReadOnly;

        /// <summary>
        /// StorageType.None stands for "nothing to read" when the parameter was not found.
        /// </summary>
        public StorageType Storage => Found ? _param.StorageType : StorageType.None;

        /// <summary>
        /// The Revit parameter's own ElementId, or the invalid id when the
        /// parameter was not found.
        /// </summary>
        public ElementId ParameterId
            => Found ? _param.Id : ElementId.InvalidElementId;

        /// <summary>
        /// Convert a raw value to internal units according to this parameter's kind.
        /// </summary>
        public double ToInternal(double raw, string unit)
        {
            // Only lengths and angles are converted. Numbers, integers, yes/no values and any
            // not-found parameter return raw unchanged, whatever the unit, so 90 on a Number
            // parameter stays 90.
            switch (Kind)
            {
                case ParamKind.Length:
                    return Units.LengthToInternal(raw, unit);
                case ParamKind.Angle:
                    return Units.AngleToInternal(raw, unit);
            }
            return raw;
        }

        /// <summary>
        /// This is used only by NotFound, and Source stays null.
        /// </summary>
        private ResolvedParameter()
        {
            Found = false;
        }

        /// <summary>
        /// A null Parameter is accepted and gives a not-found wrapper that still carries the given
        /// Source.
        /// </summary>
        public ResolvedParameter(Parameter param, string source)
        {
            _param = param;
            Source = source;
            Found = param != null;
        }

        /// <summary>
        /// Kind is worked out again on every read and is not cached. It drives unit conversion in
        /// ToInternal, TrySet, TryQueryToInternal and Display.
        /// </summary>
        public ParamKind Kind
        {
            get
            {
                if (!Found) return ParamKind.Unknown;
                switch (_param.StorageType)
                {
                    case StorageType.String:
                        return ParamKind.Text;
                    case StorageType.ElementId:
                        return ParamKind.ElementId;
                    case StorageType.Integer:
                        // An integer is YesNo only when its spec is the yes/no boolean. Other
                        // integer parameters, such as counts, stay Integer.
                        return IsYesNo() ? ParamKind.YesNo : ParamKind.Integer;
                    case StorageType.Double:
                        if (IsOfSpec(SpecLength)) return ParamKind.Length;
                        if (IsOfSpec(SpecAngle)) return ParamKind.Angle;
                        // Doubles that are neither lengths nor angles, areas and volumes for
                        // example, become Number. They are then written and compared as raw
                        // internal values with no unit conversion.
                        return ParamKind.Number;
                    default:
                        return ParamKind.Unknown;
                }
            }
        }

        public bool IsEmpty()
        {
            // A missing parameter counts as empty, so "is_empty" matches elements that lack the
            // parameter altogether.
            if (!Found) return true;
            switch (_param.StorageType)
            {
                case StorageType.String:
                    return string.IsNullOrEmpty(_param.AsString());
                case StorageType.ElementId:
                    // An element-id parameter that points at nothing holds the invalid id, and
                    // that counts as empty.
                    return _param.AsElementId() == null ||
                           _param.AsElementId() == ElementId.InvalidElementId;
                default:
                    // Integers and doubles rely on HasValue rather than on comparing the value
                    // with zero.
                    return !_param.HasValue;
            }
        }

        /// <summary>
        /// String form of the current value. Lengths are returned in millimetres.
        /// </summary>
        public string Display()
        {
            // A missing parameter displays as "". Matches returns false for it before any string
            // test, so "equals" with "" cannot match a missing parameter.
            if (!Found) return "";
            switch (_param.StorageType)
            {
                case StorageType.String:
                    return _param.AsString() ?? "";
                case StorageType.Integer:
                    // Integers, yes/no included, are shown as invariant-culture digits, so a
                    // checked box displays "1".
                    return _param.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // A length shows as the Units.InternalToMm result followed by "mm". Every
                    // other double, angles included, shows its raw internal value to four
                    // decimals, so a 90-degree angle shows the radian value "1.5708".
                    if (Kind == ParamKind.Length)
                        return Units.InternalToMm(_param.AsDouble()) + "mm";
                    return _param.AsDouble().ToString("F4", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    // Element ids are shown as the text RevitCompat.IdStr gives.
                    return RevitCompat.IdStr(_param.AsElementId());
                default:
                    return "";
            }
        }

        /// <summary>
        /// Numeric comparison in internal units when both sides parse as numbers,
        /// otherwise a case-insensitive string comparison.
        /// </summary>
        public bool Matches(string op, string value, string unit)
        {
            // The operator is trimmed and lower-cased, so " GT " acts as "gt". A null operator
            // becomes "", which matches none of the cases and ends as false.
            op = (op ?? "").Trim().ToLowerInvariant();

            // Emptiness tests run before the Found check so that a missing parameter can still
            // satisfy "is_empty".
            if (op == "is_empty") return IsEmpty();
            if (op == "is_not_empty") return !IsEmpty();

            if (!Found) return false;

            // Numeric comparison when both sides look numeric.
            if (IsNumericOp(op) && TryGetInternalNumeric(out var internalValue) &&
                TryQueryToInternal(value, unit, out var queryValue))
            {
                // Both sides are now in internal units, because the query went through the same
                // kind-based conversion as writes. Integer and yes/no values compare as plain
                // numbers, so "gt" with "0" on a yes/no parameter matches when it is checked.
                int cmp = internalValue.CompareTo(queryValue);
                switch (op)
                {
                    case "eq":
                    case "equals":
                        // Equality uses an absolute tolerance of 1e-9 internal units, so small
                        // rounding from unit conversion does not break "eq" or "neq".
                        return Math.Abs(internalValue - queryValue) < 1e-9;
                    case "neq":
                    case "not_equals":
                        return Math.Abs(internalValue - queryValue) >= 1e-9;
                    case "gt":
                    case "greater_than":
                        return cmp > 0;
                    case "gte":
                        return cmp >= 0;
                    case "lt":
                    case "less_than":
                        return cmp < 0;
                    case "lte":
                        return cmp <= 0;
                }
            }

            // This point is reached for text and id parameters, for query values that don't parse
            // as numbers, and for the contains operators. The test runs against Display, so a
            // length is compared as its "...mm" text.
            string display = Display();
            switch (op)
            {
                case "eq":
                case "equals":
                    return display.Equals(value, StringComparison.OrdinalIgnoreCase);
                case "neq":
                case "not_equals":
                    return !display.Equals(value, StringComparison.OrdinalIgnoreCase);
                case "contains":
                    // A null value becomes "", which every string contains, so "contains" with no
                    // value always matches and "not_contains" never does.
                    return display.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "not_contains":
                    return display.IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) < 0;
            }
            // Ordering operators such as "gt" on text, and any unknown operator, end here as
            // false.
            return false;
        }

        /// <summary>
        /// Set the parameter from a string, converting lengths and angles to
        /// internal units. Returns null on success or an error message.
        /// </summary>
        public string TrySet(string value, string unit)
        {
            // A missing or read-only parameter is reported before any Set is attempted.
            if (!Found) return "parameter not found on this element";
            if (_param.IsReadOnly) return "parameter is read-only (calculated or locked by Revit)";

            try
            {
                switch (_param.StorageType)
                {
                    case StorageType.String:
                        // A null value is stored as an empty string.
                        _param.Set(value ?? "");
                        return null;
                    case StorageType.Integer:
                        if (IsYesNo())
                        {
                            // A yes/no parameter accepts only the words TryParseBool knows and
                            // stores 1 or 0.
                            if (!TryParseBool(value, out bool yn))
                                return "'" + value + "' is not a yes/no value";
                            _param.Set(yn ? 1 : 0);
                            return null;
                        }
                        // NumberStyles.Any with the invariant culture allows signs, thousands
                        // separators and a zero fraction, so "1,000" sets 1000 and "3.0" sets 3,
                        // while "2.5" is rejected.
                        if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out int iv))
                        {
                            _param.Set(iv);
                            return null;
                        }
                        return "'" + value + "' is not an integer";
                    case StorageType.Double:
                        if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dv))
                            return "'" + value + "' is not a number";
                        // The kind decides the conversion, so a Number parameter such as an area
                        // takes the parsed value as internal units directly.
                        double internal_ = Kind == ParamKind.Length
                            ? Units.LengthToInternal(dv, unit)
                            : Kind == ParamKind.Angle
                                ? Units.AngleToInternal(dv, unit)
                                : dv;
                        _param.Set(internal_);
                        return null;
                    case StorageType.ElementId:
                        // The text must parse as a 32-bit int before RevitCompat.MakeId builds the
                        // id, so larger values return the error message.
                        if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out int idValue))
                        {
                            _param.Set(RevitCompat.MakeId(idValue));
                            return null;
                        }
                        return "expected an element id";
                    default:
                        return "unsupported parameter storage type";
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by Set is returned as its message, so the caller always gets
                // either null or text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Clear the parameter. Returns null on success or an error message.
        /// </summary>
        public string TryClear()
        {
            // Clearing writes a neutral value for each storage type instead of removing the value.
            if (!Found) return "parameter not found on this element";
            if (_param.IsReadOnly) return "parameter is read-only (calculated or locked by Revit)";

            try
            {
                switch (_param.StorageType)
                {
                    case StorageType.String:
                        _param.Set(string.Empty);
                        return null;
                    case StorageType.Integer:
                        // Zero is written to yes/no parameters too, which sets them to No.
                        _param.Set(0);
                        return null;
                    case StorageType.Double:
                        _param.Set(0.0);
                        return null;
                    case StorageType.ElementId:
                        // The invalid id is exactly what IsEmpty treats as empty for id
                        // parameters.
                        _param.Set(ElementId.InvalidElementId);
                        return null;
                    default:
                        return "unsupported parameter storage type";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Copy the source parameter's value into this one. Same-storage copies are
        /// direct; cross-storage copies convert through the displayed value.
        /// </summary>
        public string TryCopyFrom(ResolvedParameter src)
        {
            // The target is checked before the source, so when both are missing the target message
            // comes back.
            if (!Found) return "target parameter not found on this element";
            if (src == null || !src.Found) return "source parameter not found on this element";
            if (_param.IsReadOnly) return "target parameter is read-only";

            try
            {
                // A text target receives the source's Display text, so a length arrives as
                // millimetres with the "mm" suffix and an id arrives as its id text.
                if (_param.StorageType == StorageType.String)
                {
                    _param.Set(src.Display());
                    return null;
                }

                if (_param.StorageType == StorageType.Integer)
                {
                    // A double source is rounded with Math.Round's default half-to-even rule, so
                    // 2.5 becomes 2. Angles and other non-length doubles are rounded from their
                    // internal values.
                    if (src._param.StorageType == StorageType.Integer)
                        _param.Set(src._param.AsInteger());
                    else if (src._param.StorageType == StorageType.Double)
                        // A length copies as its millimetres, the value Display shows.
                        _param.Set((int)Math.Round(src.Kind == ParamKind.Length ? Units.InternalToMm(src._param.AsDouble()) : src._param.AsDouble()));
                    else
                        return "cannot copy a non-numeric source into an integer parameter";
                    return null;
                }

                if (_param.StorageType == StorageType.Double)
                {
                    // A double-to-double copy moves the raw internal value with no conversion,
                    // even when the two specs differ.
                    if (src._param.StorageType == StorageType.Double)
                        _param.Set(src._param.AsDouble());
                    else if (src._param.StorageType == StorageType.Integer)
                        // The integer is read as TrySet reads a number: mm for a length, degrees
                        // for an angle.
                        return TrySet(src.Display(), null);
                    else
                        return "cannot copy a non-numeric source into a numeric parameter";
                    return null;
                }

                if (_param.StorageType == StorageType.ElementId)
                {
                    // Only id-to-id copies are allowed, and the id is copied as it is.
                    if (src._param.StorageType != StorageType.ElementId)
                        return "cannot copy a non-id source into an element-id parameter";
                    _param.Set(src._param.AsElementId());
                    return null;
                }

                // Targets with any other storage type are refused with this message.
                return "unsupported target storage type";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string TextValue() => Display();

        /// <summary>
        /// This is true only for string-stored parameters, while TextValue returns text for any
        /// kind.
        /// </summary>
        public bool IsText => Found && _param.StorageType == StorageType.String;

        /// <summary>
        /// The value is trimmed and compared ignoring case. Anything other than these words, such
        /// as "on" or a blank, fails, and TrySet then reports it as not a yes/no value.
        /// </summary>
        private static bool TryParseBool(string value, out bool result)
        {
            result = false;
            if (string.IsNullOrWhiteSpace(value)) return false;
            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "y":
                    result = true;
                    return true;
                case "0":
                case "false":
                case "no":
                case "n":
                    result = false;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Yes/no and integer values count as numbers here, so numeric operators work on them. Text
        /// and id parameters return false and go on to string comparison.
        /// </summary>
        private bool TryGetInternalNumeric(out double result)
        {
            result = 0;
            if (!Found) return false;
            switch (_param.StorageType)
            {
                case StorageType.Double:
                    result = _param.AsDouble();
                    return true;
                case StorageType.Integer:
                    result = _param.AsInteger();
                    return true;
            }
            return false;
        }

        // Convert a query value to internal units using the same unit as the stored
        // lengths, so comparisons line up.
        private bool TryQueryToInternal(string value, string unit, out double result)
        {
            result = 0;
            // Any text that parses as a double succeeds. Only lengths and angles are converted, so
            // a query on an area or a plain number is compared in raw internal units.
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dv))
                return false;
            switch (Kind)
            {
                case ParamKind.Length:
                    result = Units.LengthToInternal(dv, unit);
                    return true;
                case ParamKind.Angle:
                    result = Units.AngleToInternal(dv, unit);
                    return true;
                default:
                    result = dv;
                    return true;
            }
        }

        /// <summary>
        /// These are the operators that can compare numerically. "contains", "not_contains" and
        /// unknown operators are left out and always use the string rules.
        /// </summary>
        private static bool IsNumericOp(string op)
            => op == "eq" || op == "equals" || op == "neq" || op == "not_equals" ||
               op == "gt" || op == "greater_than" || op == "gte" ||
               op == "lt" || op == "less_than" || op == "lte";

        /// <summary>
        /// Compares the parameter's data type with a spec; false when the
        /// definition cannot report one.
        /// </summary>
        private bool IsOfSpec(ForgeTypeId spec)
        {
            try
            {
                return _param.Definition.GetDataType() == spec;
            }
            catch { return false; }
        }

        private bool IsYesNo()
        {
            // An exception from GetDataType is treated as "not yes/no", so the value is handled as
            // a plain integer.
            try
            {
                return _param.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
            }
            catch { return false; }
        }
    }
}
