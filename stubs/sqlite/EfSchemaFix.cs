// Stand-in for what Windows' .NET Framework gives: Mono's System.Data.Entity.dll is built without
// its embedded XSD resources (System.Data.Resources.CSDLSchema_2.xsd, SSDLSchema_2.xsd, CSMSL_2.xsd,
// ...), so EF metadata loading dies with a NullReferenceException. Mono raises
// AppDomain.ResourceResolve for a missing manifest resource; this hands it EntityFramework.dll
// (EF6 package), which embeds the same XSDs under the same names.
using System;
using System.IO;
using System.Reflection;

namespace SQLiteMono
{
    static class EfSchemaFix
    {
        static Assembly _schemas;

        public static void Install()
        {
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
        }

        static Assembly OnResourceResolve(object sender, ResolveEventArgs e)
        {
            if (e.Name == null || !e.Name.StartsWith("System.Data.Resources.", StringComparison.Ordinal))
                return null;
            if (_schemas == null)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EntityFramework.dll");
                _schemas = Assembly.ReflectionOnlyLoadFrom(path);
            }
            return _schemas;
        }
    }
}
