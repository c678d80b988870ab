/*
 * Runs SmvDbAccessor against a live PostgreSQL database for modules, compilation units, function
 * units, artifacts and the link rows between them. xUnit makes a new instance for each test, so
 * each test gets its own random tag. The New helpers put that tag in front of every name or path,
 * insert the row, and queue its deletion for Dispose. Name and search lookups therefore see only
 * the current test's rows. The tests cover round trips, link queries, lookups by name and time,
 * search, link removal on delete, foreign key refusal and the statistics line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Npgsql;
using SmvAccessor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs SmvDbAccessor on the database that SMV_CONNECTION names; each test gives its rows
    /// names of its own and deletes them afterwards.
    /// </summary>
    public class SmvDbAccessorTests : IDisposable
    {
        private readonly SmvDbAccessor accessor = new SmvDbAccessor(Environment.GetEnvironmentVariable("SMV_CONNECTION"));
        /// <summary>
        /// The "N" format gives 32 lowercase hex digits without hyphens, so the tag is safe inside
        /// names and paths.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Deletions run in the order the rows were created.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Adding 1234567 ticks gives a fraction of a second down to the single tick. The
        /// LastModified equality checks therefore require the stored value to come back tick for
        /// tick.
        /// </summary>
        private readonly DateTime time = new DateTime(2026, 3, 4, 5, 6, 7).AddTicks(1234567);

        public void Dispose()
        {
            foreach (Action delete in this.cleanup)
            {
                delete();
            }
        }

        [Fact]
        public void StoresReadsUpdatesAndDeletesEachEntity()
        {
            Module module = NewModule("module", this.time);
            module.Hash = "hash" + this.tag;
            this.accessor.UpdateModule(module);
            Module stored = this.accessor.GetModule(module.ModuleId);
            // The tick counts are compared, so any loss of precision on the round trip fails the
            // test.
            Assert.Equal(new object[] { module.Name, module.Hash, this.time.Ticks }, new object[] { stored.Name, stored.Hash, stored.LastModified.Ticks });
            Assert.Equal(module.ModuleId, this.accessor.GetModuleByHash(module.Hash).ModuleId);

            CompilationUnit unit = NewCompilationUnit("unit.c");
            // The path is changed after the insert so that reading it back proves the update
            // overwrote the row.
            unit.Path = this.tag + "renamed.c";
            this.accessor.UpdateCompilationUnit(unit);
            Assert.Equal(unit.Path, this.accessor.GetCompilationUnit(unit.CompilationUnitId).Path);
            Assert.Equal(this.time, this.accessor.GetCompilationUnit(unit.CompilationUnitId).LastModified);

            FunctionUnit function = NewFunctionUnit("f");
            function.OrigName = "_f@4" + this.tag;
            this.accessor.UpdateFunctionUnit(function);
            FunctionUnit storedFunction = this.accessor.GetFunctionUnit(function.FunctionUnitId);
            Assert.Equal(new object[] { function.PureName, function.OrigName, this.time }, new object[] { storedFunction.PureName, storedFunction.OrigName, storedFunction.LastModified });

            Artifact artifact = NewArtifact();
            // The bytes 0 and 255 cover both ends of the byte range in the stored content.
            artifact.Content = new byte[] { 0, 1, 255 };
            this.accessor.UpdateArtifact(artifact);
            Module owner = NewModule("owner", this.time);
            // The artifact is read back through a module link, because the accessor shown here
            // reads artifacts only through their owner.
            this.accessor.InsertModuleArtifact(new ModuleArtifact { ModuleId = owner.ModuleId, ArtifactId = artifact.ArtifactId });
            Assert.Equal(artifact.Content, this.accessor.GetArtifactsForModule(owner).Single().Content);

            // After these explicit deletes, lookups by id and by hash return null, and the owner's
            // link no longer yields the deleted artifact.
            this.accessor.DeleteModule(module);
            this.accessor.DeleteCompilationUnit(unit);
            this.accessor.DeleteFunctionUnit(function);
            this.accessor.DeleteArtifact(artifact);
            Assert.Null(this.accessor.GetModule(module.ModuleId));
            Assert.Null(this.accessor.GetModuleByHash(module.Hash));
            Assert.Null(this.accessor.GetCompilationUnit(unit.CompilationUnitId));
            Assert.Null(this.accessor.GetFunctionUnit(function.FunctionUnitId));
            Assert.Empty(this.accessor.GetArtifactsForModule(owner));
        }

        [Fact]
        public void LinksJoinModulesUnitsFunctionsAndArtifacts()
        {
            Module module = NewModule("module", this.time);
            CompilationUnit first = NewCompilationUnit("a.c");
            CompilationUnit second = NewCompilationUnit("b.c");
            FunctionUnit function = NewFunctionUnit("f");
            Artifact moduleArtifact = NewArtifact();
            Artifact unitArtifact = NewArtifact();
            Artifact functionArtifact = NewArtifact();
            // The module is linked to both units, but the function only to the second unit, so the
            // first unit's function list must stay empty.
            this.accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = first.CompilationUnitId });
            this.accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = second.CompilationUnitId });
            this.accessor.InsertModuleFunctionUnit(new ModuleFunctionUnit { ModuleId = module.ModuleId, FunctionUnitId = function.FunctionUnitId });
            this.accessor.InsertCompilationUnitFunctionUnit(new CompilationUnitFunctionUnit { CompilationUnitId = second.CompilationUnitId, FunctionUnitId = function.FunctionUnitId });
            this.accessor.InsertModuleArtifact(new ModuleArtifact { ModuleId = module.ModuleId, ArtifactId = moduleArtifact.ArtifactId });
            this.accessor.InsertCompilationUnitArtifact(new CompilationUnitArtifact { CompilationUnitId = second.CompilationUnitId, ArtifactId = unitArtifact.ArtifactId });
            this.accessor.InsertFunctionUnitArtifact(new FunctionUnitArtifact { FunctionUnitId = function.FunctionUnitId, ArtifactId = functionArtifact.ArtifactId });

            // The sequence check expects the units back in insertion order, a.c before b.c.
            Assert.Equal(new[] { first.Path, second.Path }, this.accessor.GetCompilationUnitsByModuleId(module.ModuleId).Select(unit => unit.Path));
            Assert.Equal(function.FunctionUnitId, this.accessor.GetFunctionUnitsByModuleId(module.ModuleId).Single().FunctionUnitId);
            Assert.Equal(function.FunctionUnitId, this.accessor.GetFunctionUnitsByCompilationUnitId(second.CompilationUnitId).Single().FunctionUnitId);
            Assert.Empty(this.accessor.GetFunctionUnitsByCompilationUnitId(first.CompilationUnitId));
            Assert.Equal(moduleArtifact.ArtifactId, this.accessor.GetArtifactsForModule(module).Single().ArtifactId);
            Assert.Equal(unitArtifact.ArtifactId, this.accessor.GetArtifactsForCompilationUnit(second).Single().ArtifactId);
            Assert.Equal(functionArtifact.ArtifactId, this.accessor.GetArtifactsForFunctionUnit(function).Single().ArtifactId);
        }

        [Fact]
        public void LookupsByNameTakeTheLatestTheGivenTimeOrTheFirst()
        {
            // Three modules share one name and are inserted as +1 day, +2 days, then +0 days, so
            // "first inserted", "latest" and "earliest" are three different rows.
            Module first = NewModule("same", this.time.AddDays(1));
            Module latest = NewModule("same", this.time.AddDays(2));
            Module earliest = NewModule("same", this.time);
            string name = first.Name;

            // With getByLastModified the greatest LastModified wins, here the +2 day row.
            Assert.Equal(latest.ModuleId, this.accessor.GetModuleByName(name, getByLastModified: true).ModuleId);
            // A given time selects the row with exactly that LastModified.
            Assert.Equal(earliest.ModuleId, this.accessor.GetModuleByName(name, this.time).ModuleId);
            // With no time and no flag the first inserted row is returned, which is neither the
            // earliest nor the latest.
            Assert.Equal(first.ModuleId, this.accessor.GetModuleByName(name).ModuleId);
            // One tick past the earliest row's time matches nothing, so the time match is exact to
            // the tick.
            Assert.Null(this.accessor.GetModuleByName(name, this.time.AddTicks(1)));
            Assert.Null(this.accessor.GetModuleByName(this.tag + "none"));

            CompilationUnit unit = NewCompilationUnit("unit.c");
            FunctionUnit function = NewFunctionUnit("f");
            Assert.Equal(unit.CompilationUnitId, this.accessor.GetCompilationUnit(unit.Path, this.time).CompilationUnitId);
            Assert.Equal(function.FunctionUnitId, this.accessor.GetFunctionUnitByPureName(function.PureName, getByLastModified: true).FunctionUnitId);
            Assert.Equal(function.FunctionUnitId, this.accessor.GetFunctionUnitByOrigName(function.OrigName).FunctionUnitId);
        }

        [Fact]
        public void SearchFindsNamesContainingTheTextInAnyCase()
        {
            Module module = NewModule("Driver.SYS", this.time);
            NewModule("other", this.time);

            // The search text is the tag from its ninth character on, upper-cased, followed by
            // "driver.s". The stored name is the full tag plus "Driver.SYS", so only a
            // case-insensitive substring match finds it. The "other" module does not contain
            // "driver.s", which is why Single succeeds.
            Assert.Equal(module.ModuleId, this.accessor.SearchModules(this.tag.Substring(8).ToUpperInvariant() + "driver.s").Single().ModuleId);
            Assert.Contains(this.accessor.GetAllModules(), stored => stored.ModuleId == module.ModuleId);
        }

        [Fact]
        public void DeletingAnEntityDropsItsLinks()
        {
            Module module = NewModule("module", this.time);
            CompilationUnit unit = NewCompilationUnit("unit.c");
            this.accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = unit.CompilationUnitId });

            // Deleting the unit must remove its module link without removing the module itself.
            this.accessor.DeleteCompilationUnit(unit);
            Assert.Empty(this.accessor.GetCompilationUnitsByModuleId(module.ModuleId));
            Assert.NotNull(this.accessor.GetModule(module.ModuleId));
        }

        [Fact]
        public void ALinkToAMissingEntityIsRefused()
        {
            Module module = NewModule("module", this.time);

            // No artifact has id -1, so the insert must fail with the database's foreign key
            // violation rather than store a dangling link.
            PostgresException refused = Assert.Throws<PostgresException>(
                () => this.accessor.InsertModuleArtifact(new ModuleArtifact { ModuleId = module.ModuleId, ArtifactId = -1 }));
            Assert.Equal(PostgresErrorCodes.ForeignKeyViolation, refused.SqlState);
        }

        [Fact]
        public void StatisticsPrintALineAModule()
        {
            Module module = NewModule("module", this.time);
            CompilationUnit unit = NewCompilationUnit("unit.c");
            Artifact artifact = NewArtifact();
            this.accessor.InsertModuleCompilationUnit(new ModuleCompilationUnit { ModuleId = module.ModuleId, CompilationUnitId = unit.CompilationUnitId });
            this.accessor.InsertModuleArtifact(new ModuleArtifact { ModuleId = module.ModuleId, ArtifactId = artifact.ArtifactId });

            // Console output is captured in a StringWriter. The finally block restores the
            // original writer so that a failing call does not leave later output redirected.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                this.accessor.PrintModuleStatistics(new[] { module });
            }
            finally
            {
                Console.SetOut(console);
            }
            // The counts in the expected line follow from the links made above: one unit, no
            // function, one artifact.
            Assert.Equal(
                "Module " + module.ModuleId + " " + module.Name + ": 1 compilation units, 0 function units, 1 artifacts" + Environment.NewLine,
                output.ToString());
        }

        /// <summary>
        /// The row is inserted before the deletion is queued, and callers read ModuleId right after
        /// this returns, relying on the insert to fill in the id.
        /// </summary>
        private Module NewModule(string name, DateTime lastModified)
        {
            Module module = new Module { Name = this.tag + name, LastModified = lastModified };
            this.accessor.InsertModule(module);
            this.cleanup.Add(() => this.accessor.DeleteModule(module));
            return module;
        }

        private CompilationUnit NewCompilationUnit(string path)
        {
            CompilationUnit unit = new CompilationUnit { Path = this.tag + path, LastModified = this.time };
            this.accessor.InsertCompilationUnit(unit);
            this.cleanup.Add(() => this.accessor.DeleteCompilationUnit(unit));
            return unit;
        }

        private FunctionUnit NewFunctionUnit(string name)
        {
            // OrigName adds a leading underscore to the tagged name, so pure and original names
            // differ and each lookup is tested on its own column.
            FunctionUnit function = new FunctionUnit { PureName = this.tag + name, OrigName = "_" + this.tag + name, LastModified = this.time };
            this.accessor.InsertFunctionUnit(function);
            this.cleanup.Add(() => this.accessor.DeleteFunctionUnit(function));
            return function;
        }

        private Artifact NewArtifact()
        {
            // Only the name is set before the insert; content is filled in only where a test needs
            // it.
            Artifact artifact = new Artifact { Name = this.tag + ".li" };
            this.accessor.InsertArtifact(artifact);
            this.cleanup.Add(() => this.accessor.DeleteArtifact(artifact));
            return artifact;
        }
    }
}
