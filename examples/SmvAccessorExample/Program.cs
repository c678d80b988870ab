/*
 * Runs one pass against the database named by SMV_CONNECTION. It inserts five entities, which
 * fills in their ids, then uses those ids to insert five link rows. It then finds the module again
 * by its hash and prints its compilation units, the function units under each, its artifacts and
 * its link counts. The inserts must come before the links, because every link object copies ids
 * that stay 0 until the inserts have run.
 */
using System;
using System.Text;
using SmvAccessor;

namespace SmvAccessorExample
{
    /// <summary>
    /// Stores a module with two compilation units, a function unit and an artifact in the
    /// database named by SMV_CONNECTION, links them and reads them back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ISmvAccessor accessor = new SmvDbAccessor(Environment.GetEnvironmentVariable("SMV_CONNECTION"));
            DateTime now = DateTime.Now;
            // A fresh GUID hash lets GetModuleByHash find this run's module even when earlier runs
            // left rows named example.sys.
            Module module = new Module { Name = "example.sys", Hash = Guid.NewGuid().ToString("N"), LastModified = now };
            CompilationUnit main = new CompilationUnit { Path = @"src\driver.c", LastModified = now };
            CompilationUnit queue = new CompilationUnit { Path = @"src\queue.c", LastModified = now };
            FunctionUnit entry = new FunctionUnit { PureName = "DriverEntry", OrigName = "_DriverEntry@8", LastModified = now };
            Artifact artifact = new Artifact { Name = "driver.li", Content = Encoding.UTF8.GetBytes("intermediate") };
            accessor.InsertModule(module);
            accessor.InsertCompilationUnit(main);
            accessor.InsertCompilationUnit(queue);
            accessor.InsertFunctionUnit(entry);
            accessor.InsertArtifact(artifact);
            // Only driver.c is linked to the function unit, so queue.c prints with nothing beneath
            // it.
            accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = main.CompilationUnitId });
            accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = queue.CompilationUnitId });
            accessor.InsertModuleFunctionUnit(new ModuleFunctionUnit { ModuleId = module.ModuleId, FunctionUnitId = entry.FunctionUnitId });
            accessor.InsertCompilationUnitFunctionUnit(new CompilationUnitFunctionUnit { CompilationUnitId = main.CompilationUnitId, FunctionUnitId = entry.FunctionUnitId });
            accessor.InsertModuleArtifact(new ModuleArtifact { ModuleId = module.ModuleId, ArtifactId = artifact.ArtifactId });

            // Read back by hash rather than reusing module, so the output shows what was stored.
            // LastModified comes back from ticks with Kind Unspecified, so the o format prints it
            // without an offset.
            Module stored = accessor.GetModuleByHash(module.Hash);
            Console.WriteLine("Module {0}: {1}, last modified {2:o}", stored.ModuleId, stored.Name, stored.LastModified);
            foreach (CompilationUnit unit in accessor.GetCompilationUnitsByModuleId(stored.ModuleId))
            {
                Console.WriteLine("  compilation unit {0}: {1}", unit.CompilationUnitId, unit.Path);
                foreach (FunctionUnit function in accessor.GetFunctionUnitsByCompilationUnitId(unit.CompilationUnitId))
                {
                    Console.WriteLine("    function unit {0}: {1} ({2})", function.FunctionUnitId, function.PureName, function.OrigName);
                }
            }
            foreach (Artifact found in accessor.GetArtifactsForModule(stored))
            {
                // Prints 12 bytes, the UTF-8 length of "intermediate".
                Console.WriteLine("  artifact {0}: {1}, {2} bytes", found.ArtifactId, found.Name, found.Content.Length);
            }
            // Passing one module skips GetAllModules; expected counts are 2 compilation units, 1
            // function unit and 1 artifact.
            accessor.PrintModuleStatistics(new[] { stored });
        }
    }
}
