/* -----------------------------------------------------------------------------
 * SQL40.cs > SQLCompact
 * ---------------------------------------------------------------------------*/
using System;
using System.Data;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SQLCompact
{
    /// <summary>
    /// Rewrites the ADO.NET provider factory table read from the system.data configuration section
    /// so the SQL Server Compact 4.0 factory answers to the 3.5 invariant name, and adjusts storage
    /// paths for a 32-bit process on 64-bit Windows, creating missing folders. The two methods
    /// share no state, and Initialize affects only provider lookups made after it runs.
    /// </summary>
    internal static class SQL40
    {
        /// <summary>
        /// Connection to SQLCE.
        /// </summary>
        public static void Initialize()
        {
            // Only ConstraintException is caught here; any other exception leaves Initialize and
            // reaches its caller.
            try
            {
                const string invariantName = @"Microsoft SQL Server Compact Data Provider 4.0";
                const string oldInvariantName = @"System.Data.SqlServerCe.3.5";
                const string description = @".NET Framework Data Provider for Microsoft SQL Server Compact";
                const string assemblyQualifiedName = @"System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

                // The section comes back as a DataSet whose first table lists the registered
                // providers. It is null when the section is absent or of another type, and then
                // nothing is changed.
                var dataSet = ConfigurationManager.GetSection(@"system.data") as DataSet;
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    var dataTable = dataSet.Tables[0];
                    foreach (var row in dataTable.Rows.Cast<DataRow>())
                    {
                        if (row[@"InvariantName"] as string == oldInvariantName)
                        {
                            // The loop ends right after Remove because continuing to enumerate the
                            // modified Rows collection would throw, so only the first matching row
                            // is removed.
                            dataTable.Rows.Remove(row);
                            break;
                        }
                    }
                    // Column order is Name, Description, InvariantName, AssemblyQualifiedName, so
                    // the 4.0 factory is registered under the old 3.5 invariant name. A second call
                    // throws ConstraintException because the invariant name already exists, and the
                    // catch below handles that.
                    dataTable.Rows.Add(invariantName, description, oldInvariantName, assemblyQualifiedName);
                }
                Resto.Front.Api.PluginContext.Log.Info(@"Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException)
            {
                Resto.Front.Api.PluginContext.Log.Info(@"Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

        /* -----------------------------------------------------------------------------
         * Если 32-битный процесс работает в 64-битной ОС, заменяет system32 в пути на SysWOW64 и создаёт недостающие папки.
         * ---------------------------------------------------------------------------*/
        public static string EnsureStoragePath(string storagePath)
        {
            // Paths stay unchanged unless a 32-bit process runs on a 64-bit OS.
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return storagePath;
            }

            // Matching ignores case, so System32 or SYSTEM32 also becomes SysWOW64. A path without
            // that segment is returned unchanged just below.
            var parts = storagePath.Split(Path.DirectorySeparatorChar).Select(s => s.ToLower() != "system32" ? s : "SysWOW64").ToArray();
            if (!parts.Contains("SysWOW64"))
            {
                return storagePath;
            }

            var currentPath = string.Empty;
            var isFirst = true;
            foreach (var partOfPath in parts)
            {
                // The first part must be a drive such as C:, which becomes C:\ so that every
                // combined path is rooted. For C:\Windows\system32\Db, the levels C:\, C:\Windows,
                // C:\Windows\SysWOW64 and C:\Windows\SysWOW64\Db are each checked and created if
                // missing.
                currentPath = Path.Combine(currentPath, isFirst ? partOfPath.Insert(2, Path.DirectorySeparatorChar.ToString()) : partOfPath);
                if (isFirst)
                {
                    isFirst = false;
                }

                if (!Directory.Exists(currentPath))
                {
                    Resto.Front.Api.PluginContext.Log.InfoFormat(@"Creating '{0}'", currentPath);
                    Directory.CreateDirectory(currentPath);
                }
            }
            // Joins the rewritten parts, which gives C:\Windows\SysWOW64\Db for the example above.
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}
