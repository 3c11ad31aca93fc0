// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): goo, the wrappers data travels in (IGH_Goo, GH_Goo<T>, text, numbers, booleans, any object).
using System;
using System.Globalization;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's interface also declares members such as TypeDescription and IsValidWhyNot,
    /// which this stub leaves out.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        IGH_Goo Duplicate();
        /// <summary>Takes its value from a raw value or from another goo; false when that cannot be converted.</summary>
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        /// <summary>The wrapped value.</summary>
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => typeof(T).Name;

        public abstract IGH_Goo Duplicate();

        public virtual bool CastFrom(object source)
        {
            if (Raw(source) is T value) { m_value = value; return true; }
            return false;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (m_value is Q q) { target = q; return true; }
            target = default;
            return false;
        }

        public virtual object ScriptVariable() => m_value;
        public override string ToString() => m_value == null ? "<null>" : Convert.ToString(m_value, CultureInfo.InvariantCulture);

        /// <summary>The value inside a goo (or the object itself).</summary>
        protected static object Raw(object source) => source is IGH_Goo goo ? goo.ScriptVariable() : source;

        protected static bool TryNumber(object raw, out double value)
        {
            switch (raw)
            {
                case double d: value = d; return true;
                case float f: value = f; return true;
                case int i: value = i; return true;
                case long l: value = l; return true;
                case short s: value = s; return true;
                case decimal m: value = (double)m; return true;
                case bool b: value = b ? 1 : 0; return true;
                case string text:
                    return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                        || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
                default: value = 0; return false;
            }
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = ""; }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);

        public override bool CastFrom(object source)
        {
            var raw = Raw(source);
            if (raw == null) return false;
            m_value = raw is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : raw.ToString();
            return true;
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(double) || typeof(Q) == typeof(int) || typeof(Q) == typeof(bool))
            {
                var goo = typeof(Q) == typeof(double) ? new GH_Number() : typeof(Q) == typeof(int) ? (IGH_Goo)new GH_Integer() : new GH_Boolean();
                if (goo.CastFrom(m_value)) return goo.CastTo(out target);
            }
            return base.CastTo(out target);
        }

        public override string ToString() => m_value ?? "<null>";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);

        public override bool CastFrom(object source)
        {
            if (!TryNumber(Raw(source), out var d)) return false;
            m_value = d;
            return true;
        }

        public override bool CastTo<Q>(out Q target)
        {
            object result = null;
            if (typeof(Q) == typeof(int)) result = (int)Math.Round(m_value);
            else if (typeof(Q) == typeof(bool)) result = m_value != 0;
            else if (typeof(Q) == typeof(string)) result = m_value.ToString(CultureInfo.InvariantCulture);
            if (result != null) { target = (Q)result; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);

        public override bool CastFrom(object source)
        {
            if (!TryNumber(Raw(source), out var d)) return false;
            m_value = (int)Math.Round(d);
            return true;
        }

        public override bool CastTo<Q>(out Q target)
        {
            object result = null;
            if (typeof(Q) == typeof(double)) result = (double)m_value;
            else if (typeof(Q) == typeof(bool)) result = m_value != 0;
            else if (typeof(Q) == typeof(string)) result = m_value.ToString(CultureInfo.InvariantCulture);
            if (result != null) { target = (Q)result; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);

        public override bool CastFrom(object source)
        {
            var raw = Raw(source);
            if (raw is string text)
            {
                switch (text.Trim().ToLowerInvariant())
                {
                    case "true": case "yes": case "1": m_value = true; return true;
                    case "false": case "no": case "0": m_value = false; return true;
                    default: return false;
                }
            }
            if (!TryNumber(raw, out var d)) return false;
            m_value = d != 0;
            return true;
        }

        public override bool CastTo<Q>(out Q target)
        {
            object result = null;
            if (typeof(Q) == typeof(double)) result = m_value ? 1.0 : 0.0;
            else if (typeof(Q) == typeof(int)) result = m_value ? 1 : 0;
            else if (typeof(Q) == typeof(string)) result = m_value ? "True" : "False";
            if (result != null) { target = (Q)result; return true; }
            return base.CastTo(out target);
        }
    }

    /// <summary>Carries any object (e.g. a project type) along a wire.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => m_value == null ? "Object" : m_value.GetType().Name;
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);

        public override bool CastFrom(object source)
        {
            m_value = Raw(source);
            return m_value != null;
        }
    }
}
