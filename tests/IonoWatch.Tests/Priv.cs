using System;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }

namespace IonoWatch.Tests
{
    static class Offline
    {
        // every test's downloads and feeds go to this machine (nothing listens on 8599 unless a test starts it)
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            UtcPropClock.Net.UseServer("127.0.0.1:8599");
            // the forms of many tests share one process: Mono adds pool threads only slowly while the CPU is busy
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            // Mono does not end the test domain while a pool thread still waits for a web request: let the forms' last fetches finish
            AppDomain.CurrentDomain.DomainUnload += delegate
            {
                // Waits at most 600 × 50 ms = 30 s, then lets the unload go on.
                for (int i = 0; i < 600 && Busy() > 0; i++) System.Threading.Thread.Sleep(50);
            };
        }
        /// <summary>
        /// Worker threads in use are the maximum minus those available. I/O threads are not
        /// counted.
        /// </summary>
        static int Busy()
        {
            int w, io, mw, mio;
            System.Threading.ThreadPool.GetAvailableThreads(out w, out io); System.Threading.ThreadPool.GetMaxThreads(out mw, out mio);
            return mw - w;
        }
    }

    // Reaches the program's own non-public members, as the program itself calls them.
    static class Priv
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Looks the name up in the UtcPropClock namespace. A missing type throws rather than
        /// returning null.
        /// </summary>
        public static Type T(string name) { return typeof(UtcPropClock.ClockForm).Assembly.GetType("UtcPropClock." + name, true); }
        /// <summary>
        /// Searches the type and then its bases, a field before a property at each level. The first
        /// name match wins.
        /// </summary>
        static MemberInfo M(Type t, string n)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(n, All); if (f != null) return f;
                var p = t.GetProperty(n, All); if (p != null) return p;
            }
            throw new MissingMemberException(n);
        }
        public static object Get(object o, string n) { return Get(o.GetType(), o, n); }
        public static object Get(Type t, object o, string n)
        {
            var m = M(t, n);
            return m is FieldInfo ? ((FieldInfo)m).GetValue(o) : ((PropertyInfo)m).GetValue(o);
        }
        public static void Set(object o, string n, object v) { Set(o.GetType(), o, n, v); }
        public static void Set(Type t, object o, string n, object v)
        {
            var m = M(t, n);
            if (m is FieldInfo) ((FieldInfo)m).SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v);
        }
        public static object Call(object o, string n, params object[] a) { return Call(o.GetType(), o, n, a); }
        public static object Static(Type t, string n, params object[] a) { return Call(t, (object)null, n, a); }
        /// <summary>
        /// Picks the first method with this name and argument count that accepts the arguments. An
        /// ArgumentException from a mismatched overload moves on to the next one. Out and ref
        /// values are written back into a.
        /// </summary>
        public static object Call(Type t, object o, string n, params object[] a)
        {
            for (var tt = t; tt != null; tt = tt.BaseType)
                foreach (var mi in tt.GetMethods(All))
                    if (mi.Name == n && mi.GetParameters().Length == a.Length)
                        try { return mi.Invoke(o, a); }
                        catch (TargetInvocationException e) { throw e.InnerException; }
                        catch (ArgumentException) { }
            throw new MissingMethodException(n);
        }
    }
}
