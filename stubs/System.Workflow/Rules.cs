// Stand-in for Windows Workflow Foundation 3's System.Workflow.Activities.Rules (Mono has no WF3):
// RuleConditionReference looks its condition up in the "<class>.rules" resource that the declaring
// activity's assembly embeds, and evaluates the subset of RuleDefinitions XML (CodeDom
// expressions) the project's .rules files use: this, field/property references, primitive and
// null literals, comparisons, boolean and/or (not as "== false"), arithmetic, method calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Workflow.ComponentModel;
using System.Xml;

namespace System.Workflow.Activities.Rules
{
    /// <summary>
    /// Evaluates a named rule condition by walking from the given activity up through its parents
    /// and taking the first whose type has a condition by that name; a name found on none throws
    /// InvalidOperationException. Each type's conditions are read once from the embedded resource
    /// whose name matches the type, then kept in a shared cache under a lock. RuleExpression then
    /// interprets the CodeDom XML recursively, reaching members by reflection, comparing and
    /// computing numbers as decimal, and short-circuiting boolean and/or.
    /// </summary>
    [Serializable]
    public class RuleConditionReference : ActivityCondition
    {
        public string ConditionName { get; set; }

        static readonly Dictionary<Type, Dictionary<string, XmlElement>> _cache = new Dictionary<Type, Dictionary<string, XmlElement>>();

        public override bool Evaluate(Activity activity, IServiceProvider provider)
        {
            for (Activity a = activity; a != null; a = a.Parent)
            {
                XmlElement expr;
                if (Conditions(a.GetType()).TryGetValue(ConditionName, out expr))
                    return Convert.ToBoolean(RuleExpression.Eval(FirstElement(expr), a));
            }
            throw new InvalidOperationException("Rule condition \"" + ConditionName + "\" not found in the .rules resource of any activity above " + activity.Name + ".");
        }

        static Dictionary<string, XmlElement> Conditions(Type type)
        {
            lock (_cache)
            {
                Dictionary<string, XmlElement> map;
                if (_cache.TryGetValue(type, out map)) return map;
                map = new Dictionary<string, XmlElement>();
                string res = null;
                foreach (string n in type.Assembly.GetManifestResourceNames())
                    if (n == type.FullName + ".rules" || (res == null && n.EndsWith("." + type.Name + ".rules"))) res = n;
                if (res != null)
                {
                    XmlDocument doc = new XmlDocument();
                    using (Stream s = type.Assembly.GetManifestResourceStream(res)) doc.Load(s);
                    foreach (XmlNode n in doc.GetElementsByTagName("*"))
                        if (n.LocalName == "RuleExpressionCondition")
                        {
                            XmlElement holder = Child((XmlElement)n, "RuleExpressionCondition.Expression");
                            map[((XmlElement)n).GetAttribute("Name")] = holder;
                        }
                }
                _cache[type] = map;
                return map;
            }
        }

        internal static XmlElement FirstElement(XmlElement parent)
        {
            foreach (XmlNode n in parent.ChildNodes) if (n is XmlElement) return (XmlElement)n;
            return null;
        }

        internal static XmlElement Child(XmlElement e, string localName)
        {
            foreach (XmlNode n in e.ChildNodes) if (n is XmlElement && n.LocalName == localName) return (XmlElement)n;
            return null;
        }
    }

    internal static class RuleExpression
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        static object Sub(XmlElement e, string part, object self)
        {
            XmlElement holder = RuleConditionReference.Child(e, e.LocalName + "." + part);
            return holder == null ? null : Eval(RuleConditionReference.FirstElement(holder), self);
        }

        internal static object Eval(XmlElement e, object self)
        {
            if (e == null) return null;
            switch (e.LocalName)
            {
                case "CodeThisReferenceExpression": return self;
                case "CodePrimitiveExpression":
                    {
                        XmlElement holder = RuleConditionReference.Child(e, "CodePrimitiveExpression.Value");
                        XmlElement v = holder == null ? null : RuleConditionReference.FirstElement(holder);
                        if (v == null) return null;
                        Type t = Type.GetType("System." + v.LocalName);
                        return t == typeof(string) ? v.InnerText : Convert.ChangeType(v.InnerText, t, System.Globalization.CultureInfo.InvariantCulture);
                    }
                case "CodeFieldReferenceExpression":
                case "CodePropertyReferenceExpression":
                    {
                        string name = e.GetAttribute(e.LocalName == "CodeFieldReferenceExpression" ? "FieldName" : "PropertyName");
                        object target = Sub(e, "TargetObject", self);
                        Type type = target as Type ?? target.GetType();
                        object inst = target is Type ? null : target;
                        PropertyInfo p = type.GetProperty(name, Any);
                        if (p != null) return p.GetValue(inst, null);
                        for (Type t = type; t != null; t = t.BaseType)
                        {
                            FieldInfo f = t.GetField(name, Any);
                            if (f != null) return f.GetValue(inst);
                        }
                        throw new MissingMemberException(type.FullName, name);
                    }
                case "CodeTypeReferenceExpression":
                    {
                        XmlElement tr = RuleConditionReference.FirstElement(RuleConditionReference.Child(e, "CodeTypeReferenceExpression.Type"));
                        string name = tr.GetAttribute("BaseType");
                        return Type.GetType(name) ?? typeof(string).Assembly.GetType(name, true);
                    }
                case "CodeMethodInvokeExpression":
                    {
                        XmlElement mref = RuleConditionReference.FirstElement(RuleConditionReference.Child(e, "CodeMethodInvokeExpression.Method"));
                        object target = Sub(mref, "TargetObject", self);
                        List<object> args = new List<object>();
                        XmlElement ps = RuleConditionReference.Child(e, "CodeMethodInvokeExpression.Parameters");
                        if (ps != null) foreach (XmlNode n in ps.ChildNodes) if (n is XmlElement) args.Add(Eval((XmlElement)n, self));
                        Type type = target as Type ?? target.GetType();
                        string name = mref.GetAttribute("MethodName");
                        foreach (MethodInfo m in type.GetMethods(Any))
                            if (m.Name == name && m.GetParameters().Length == args.Count)
                                return m.Invoke(target is Type ? null : target, args.ToArray());
                        throw new MissingMethodException(type.FullName, name);
                    }
                case "CodeBinaryOperatorExpression":
                    return Binary(e.GetAttribute("Operator"), e, self);
                default:
                    throw new NotSupportedException("Rule expression " + e.LocalName + " is not supported.");
            }
        }

        static object Binary(string op, XmlElement e, object self)
        {
            if (op == "BooleanAnd") return Convert.ToBoolean(Sub(e, "Left", self)) && Convert.ToBoolean(Sub(e, "Right", self));
            if (op == "BooleanOr") return Convert.ToBoolean(Sub(e, "Left", self)) || Convert.ToBoolean(Sub(e, "Right", self));
            object l = Sub(e, "Left", self), r = Sub(e, "Right", self);
            switch (op)
            {
                case "ValueEquality": return Equal(l, r);
                case "IdentityEquality": return l is ValueType || l is string ? Equal(l, r) : ReferenceEquals(l, r);
                case "IdentityInequality": return l is ValueType || l is string ? !Equal(l, r) : !ReferenceEquals(l, r);
                case "LessThan": return Compare(l, r) < 0;
                case "LessThanOrEqual": return Compare(l, r) <= 0;
                case "GreaterThan": return Compare(l, r) > 0;
                case "GreaterThanOrEqual": return Compare(l, r) >= 0;
                case "Add": return l is string || r is string ? (object)(Convert.ToString(l) + Convert.ToString(r)) : Convert.ToDecimal(l) + Convert.ToDecimal(r);
                case "Subtract": return Convert.ToDecimal(l) - Convert.ToDecimal(r);
                case "Multiply": return Convert.ToDecimal(l) * Convert.ToDecimal(r);
                case "Divide": return Convert.ToDecimal(l) / Convert.ToDecimal(r);
                case "Modulus": return Convert.ToDecimal(l) % Convert.ToDecimal(r);
                default: throw new NotSupportedException("Rule operator " + op + " is not supported.");
            }
        }

        static bool IsNumber(object o)
        {
            return o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        static bool Equal(object l, object r)
        {
            if (l == null || r == null) return l == null && r == null;
            if (IsNumber(l) && IsNumber(r)) return Convert.ToDecimal(l) == Convert.ToDecimal(r);
            if (l.GetType().IsEnum && IsNumber(r)) return Convert.ToInt64(l) == Convert.ToInt64(r);
            return l.Equals(r);
        }

        static int Compare(object l, object r)
        {
            if (IsNumber(l) && IsNumber(r)) return Convert.ToDecimal(l).CompareTo(Convert.ToDecimal(r));
            return ((IComparable)l).CompareTo(r);
        }
    }
}
