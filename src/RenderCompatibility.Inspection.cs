/*
 * Resolves the baseline methods and fields by reflection against a loaded assembly and packages
 * the outcome as an InspectionResult. InspectAssembly walks RequiredMethods and then
 * RequiredFields through TryResolveMethod and TryResolveField. Both rely on SignatureMatches and
 * the recursive TypeMatches for exact type comparison. The first unresolved member, or one of the
 * caught reflection exceptions, ends the walk with a failure reason; otherwise the resolved
 * members are returned, keyed by declaring type and name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace KSARS.Visuals
{
    internal static partial class RenderCompatibility
    {
        /// <summary>
        /// Created only through Matched or Failed; a failed result carries an empty read-only
        /// dictionary, so Members is not null in either case.
        /// </summary>
        internal sealed class InspectionResult
        {
            private InspectionResult(
                bool baselineMatched,
                string reason,
                IReadOnlyDictionary<string, MemberInfo> members)
            {
                BaselineMatched = baselineMatched;
                Reason = reason;
                Members = members;
            }

            public bool BaselineMatched { get; }
            public string Reason { get; }
            public IReadOnlyDictionary<string, MemberInfo> Members { get; }

            internal static InspectionResult Matched(IReadOnlyDictionary<string, MemberInfo> members)
                => new InspectionResult(true, "supported build", members);

            internal static InspectionResult Failed(string reason)
                => new InspectionResult(
                    false, reason, new ReadOnlyDictionary<string, MemberInfo>(
                        new Dictionary<string, MemberInfo>()));
        }

        internal static InspectionResult InspectAssembly(Assembly gameAssembly)
        {
            // Only the listed read and type-load exceptions become failure results; any other
            // exception propagates to the caller.
            try
            {
                // Keys are type::name with no signature. The baseline arrays hold no two entries
                // with the same key, so nothing is overwritten.
                var members = new Dictionary<string, MemberInfo>();
                foreach (var spec in RequiredMethods)
                {
                    if (!TryResolveMethod(gameAssembly, spec, out var method))
                    {
                        return InspectionResult.Failed("method signature not found: "
                            + spec);
                    }
                    members[spec.DeclaringType + "::" + spec.Name] = method;
                }

                foreach (var spec in RequiredFields)
                {
                    if (!TryResolveField(gameAssembly, spec, out var field))
                    {
                        return InspectionResult.Failed("field signature not found: "
                            + spec);
                    }
                    members[spec.DeclaringType + "::" + spec.Name] = field;
                }

                return InspectionResult.Matched(
                    new ReadOnlyDictionary<string, MemberInfo>(members));
            }
            catch (IOException e)
            {
                return InspectionResult.Failed(
                    "game assembly could not be read: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                return InspectionResult.Failed(
                    "game assembly could not be read: " + e.Message);
            }
            catch (BadImageFormatException e)
            {
                return InspectionResult.Failed(
                    "game assembly is malformed: " + e.Message);
            }
            catch (TypeLoadException e)
            {
                return InspectionResult.Failed(
                    "game assembly member type could not be loaded: " + e.Message);
            }
            catch (ReflectionTypeLoadException e)
            {
                return InspectionResult.Failed(
                    "game assembly types could not be inspected: " + e.Message);
            }
        }

        /// <summary>
        /// Searches only members declared on the type itself, public or not, with static or
        /// instance chosen by the spec. Zero matching signatures and more than one both fail, so an
        /// overload that makes the match ambiguous is treated as unsupported.
        /// </summary>
        private static bool TryResolveMethod(
            Assembly assembly, MethodSpec spec, out MethodBase member)
        {
            member = null;
            var declaringType = assembly.GetType(spec.DeclaringType, throwOnError: false);
            if (declaringType == null)
            {
                return false;
            }

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly
                | (spec.IsStatic ? BindingFlags.Static : BindingFlags.Instance);

            // Constructors come from GetConstructors; other methods are filtered by exact name
            // before their signatures are compared.
            var candidates = spec.Name == ".ctor"
                ? declaringType.GetConstructors(flags).Cast<MethodBase>().ToList()
                : declaringType.GetMethods(flags)
                    .Where(m => m.Name == spec.Name).Cast<MethodBase>().ToList();

            var matched = candidates.Where(m => SignatureMatches(m, spec)).ToList();
            if (matched.Count != 1)
            {
                return false;
            }

            member = matched[0];
            return true;
        }

        private static bool TryResolveField(
            Assembly assembly, FieldSpec spec, out FieldInfo member)
        {
            member = null;
            var declaringType = assembly.GetType(spec.DeclaringType, throwOnError: false);
            if (declaringType == null)
            {
                return false;
            }

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly
                | (spec.IsStatic ? BindingFlags.Static : BindingFlags.Instance);

            // Lookup is by name under the same declared-only flags; a field with the right name
            // but the wrong type or static-ness fails.
            var field = declaringType.GetField(spec.Name, flags);
            if (field == null || !TypeMatches(field.FieldType, spec.FieldType))
            {
                return false;
            }

            member = field;
            return true;
        }

        /// <summary>
        /// Parameter count and each parameter type must match in order. The return type is checked
        /// only when the member is a MethodInfo, so constructors pass on their parameters alone.
        /// </summary>
        private static bool SignatureMatches(MethodBase method, MethodSpec spec)
        {
            var parameters = method.GetParameters();
            if (parameters.Length != spec.Parameters.Length)
            {
                return false;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                if (!TypeMatches(parameters[i].ParameterType, spec.Parameters[i]))
                {
                    return false;
                }
            }

            return !(method is MethodInfo info) || TypeMatches(info.ReturnType, spec.ReturnType);
        }

        /// <summary>
        /// Compares recursively. With no spec arguments, the type must be non-generic with an equal
        /// FullName; otherwise its generic definition's FullName and each argument must match.
        /// Example: IReadOnlyList&lt;string&gt; matches
        /// T("System.Collections.Generic.IReadOnlyList`1", T("System.String")).
        /// </summary>
        private static bool TypeMatches(Type type, TypeSpec spec)
        {
            if (spec.Arguments.Length == 0)
            {
                return !type.IsGenericType && type.FullName == spec.FullName;
            }

            if (!type.IsGenericType || type.GetGenericTypeDefinition().FullName != spec.FullName)
            {
                return false;
            }

            var genericArguments = type.GetGenericArguments();
            if (genericArguments.Length != spec.Arguments.Length)
            {
                return false;
            }

            for (int i = 0; i < genericArguments.Length; i++)
            {
                if (!TypeMatches(genericArguments[i], spec.Arguments[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
