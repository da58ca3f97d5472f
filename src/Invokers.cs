/*
 * Reflection helpers that turn failures into logged warnings and null results instead of
 * exceptions. SafeInvoker calls a public method by name on an object and checks the name of the
 * result's type. SafeConstruct looks up a type by its full name across all loaded assemblies and
 * calls the public constructor that matches the given parameter types. The dump helpers write a
 * type's constructors, methods, properties and parameters to the log.
 */
using System;
using System.Linq;
using System.Reflection;

namespace AthleticAnims {
    // SafeInvoker is used for previously un-tested invocations. It
    //logs warnings (silently, nothing thrown) when expectations
    //aren't met.
    public class Invokers {

        /// <summary>
        /// Set MethodName, ExpectedReturnType and Instance before calling Run. They persist between
        /// calls, so one invoker can be run repeatedly with different arguments.
        /// </summary>
        public class SafeInvoker {
            public string MethodName { get; set; }
            public string ExpectedReturnType { get; set; }
            public object Instance { get; set; }

            public SafeInvoker() {
                MethodName = "";
                ExpectedReturnType = "";
                Instance = null;
            }

            public object Run() {
                return Run(new object[0], null);
            }

            public object Run(object[] args) {
                return Run(args, null);
            }

            // notes:
            // args.Length == 0: passing <args> removes need for <arg_types>
            //
            // if specifying <arg_types>, it must have same length as <args>
            //
            public object Run(object[] args, Type[] arg_types) {
                Log.Writer log = Log.Get("SafeInvoker.Run");

                // These three checks happen before any reflection. Each failure logs a warning and
                // returns null, the same result a void method gives.
                if (MethodName.Length == 0) {
                    log.Warning("empty MethodName");
                    return null;
                }

                if (ExpectedReturnType.Length == 0) {
                    log.Warning("empty ExpectedReturnType");
                    return null;
                }

                if (Instance == null) {
                    log.Warning("Instance is null");
                    return null;
                }

                if (arg_types != null && arg_types.Length != args.Length) {
                    log.Warning("inconsistent arg_types/args arrays lengths (" +
                                arg_types.Length.ToString() + " vs " + 
                                args.Length.ToString() + ")");
                    return null;
                }
                

                Type itype = Instance.GetType();
                try {
                    MethodInfo minfo = null;

                    if (arg_types == null) {
                        // A lookup by name alone considers only public methods and throws
                        // AmbiguousMatchException when overloads exist. That exception is caught
                        // below, so the call returns null.
                        minfo = itype.GetMethod(MethodName);
                    } else {
                        // Parameter types must match exactly here. This is how overloads are told
                        // apart.
                        minfo = itype.GetMethod(MethodName, arg_types);
                    }

                    if (minfo == null) {
                        log.Warning("method '" + MethodName + "' not found");
                        return null;
                    }

                    var ret = minfo.Invoke(Instance, args);

                    // The check compares exact full type names, not assignability. A method
                    // returning int gives a boxed System.Int32, so ExpectedReturnType must be that
                    // string. A derived type's name does not match its base type's name.
                    if (ret != null && ret.GetType().FullName != ExpectedReturnType) {
                        log.Warning("wrong return type, got " +
                                    ret.GetType().FullName + ", expected " +
                                    ExpectedReturnType);
                        return null;
                    }

                    return ret;
                }
                catch (Exception e) {
                    // Exceptions thrown inside the invoked method arrive wrapped in
                    // TargetInvocationException and are logged here as well.
                    log.Warning("got exception: " + e.ToString());
                    return null;
                }
            }
        }

        private static Type[] AssemblyGetTypesNoThrow(Assembly assembly) {
            try {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e) {
                // When some types in an assembly fail to load, the exception still carries the
                // ones that loaded, with null in the failed slots. Dropping the nulls keeps
                // FindType's scan working.
                return e.Types.Where(x => x != null).ToArray();
            }
        }

        private static void DumpType(Type type) {
            Log.Writer log = Log.Get("Invokers.DumpType");

            if (type == null) {
                log.Warning("null value");
                return;
            }

            string name = type.FullName;
            log.Info(". " + name);
            log.Info(". . ctors:");
            foreach (var x in type.GetConstructors()) {
                log.Info(". . . " + x.Name +
                          (x.IsPrivate ? "[private] " : "") +
                          (x.IsStatic ? "[static] " : ""));

                // Parameterless constructors get an explicit "no args" line so they are not logged
                // with nothing under them. Methods do not get this line.
                if (x.GetParameters().Length == 0) {
                    log.Info(". . . . no args");
                    continue;
                }

                DumpMethodArgs(x, log);
            }

            log.Info(". . methods:");
            foreach (var x in type.GetMethods()) {                
                log.Info(". . . " + x.Name +
                         " (returns " + x.ReturnType.FullName + ") " +
                         (x.IsPrivate ? "[private] " : "") +
                         (x.IsStatic ? "[static] " : ""));

                DumpMethodArgs(x, log);
            }

            log.Info(". . properties:");
            foreach (var x in type.GetProperties()) {
                log.Info(". . . " + x.Name + 
                         " (" + x.PropertyType.FullName + ") " +
                         (x.CanRead ? "get " : "") +
                         (x.CanWrite ? "set " : ""));
            }
        }

        private static void DumpMethodArgs(MethodBase mbase, Log.Writer log) {
            var pinfo = mbase.GetParameters();

            foreach (var p in pinfo) {
                log.Info(". . . . " +
                         p.Position.ToString() + ": " +
                         p.Name + " (" + p.ParameterType.FullName +")");
            }
        }

        private static Type FindType(string full_name) {
            // Every call scans all loaded assemblies again and returns the first full-name match.
            // If two assemblies define the same full name, the order of GetAssemblies decides
            // which one is returned.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type[] assembly_types = AssemblyGetTypesNoThrow(assembly);
                foreach (var x in assembly_types) {
                    if (x.FullName == full_name) {
                        return x;
                    }
                }
            }

            Log.Get("Invokers.FindType").Warning("name " + full_name + " not found");
            return null;
        }

        public static object SafeConstruct(
            string full_type_name,
            Type[] arg_types,
            object[] args
        ) {
            Log.Writer log = Log.Get("Invokers.SafeConstruct");

            Type type = FindType(full_type_name);

            if (type == null) {
                log.Warning("type not found");
                return null;
            }

            if (arg_types.Length != args.Length) {
                log.Warning("inconsistent arg_types/args arrays lengths (" +
                            arg_types.Length.ToString() + " vs " + 
                            args.Length.ToString() + ")");
                return null;
            }

            try {
                // If no public constructor matches, GetConstructor returns null and the Invoke
                // call throws. The catch below logs that failure and returns null.
                var ctor = type.GetConstructor(arg_types);
                return ctor.Invoke(args);
            }
            catch (Exception e) {
                log.Warning("exception: " + e.ToString());
                return null;
            }
        }
    }
}
