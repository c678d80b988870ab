/*
 * Implements ISmvAccessor by joining fixed select strings and column names into SQL text. Reads
 * run through Query and writes through Execute; each opens its own connection through Command and
 * binds every argument as a positional $n parameter, with null turned into DBNull. Rows become
 * objects through the static Read functions, whose column indexes must match the select constants.
 * ByName and Linked hold the name lookup and the link-table join that several getters share.
 * Inserts write the new id back into the passed object, so a link row can only be inserted after
 * both entities it joins have been inserted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace SmvAccessor
{
    /// <summary>
    /// ISmvAccessor over the PostgreSQL tables of Schema.sql. Every value reaches the database as
    /// a parameter; LastModified is kept as DateTime ticks.
    /// </summary>
    public class SmvDbAccessor : ISmvAccessor
    {
        /// <summary>
        /// Each select aliases its table as t, which ByName and Linked rely on when they append
        /// WHERE and JOIN clauses. The column order here is the index order the matching Read
        /// method uses.
        /// </summary>
        private const string ModuleSelect = "SELECT t.id, t.name, t.hash, t.last_modified FROM module t";
        private const string CompilationUnitSelect = "SELECT t.id, t.path, t.last_modified FROM compilation_unit t";
        private const string FunctionUnitSelect = "SELECT t.id, t.pure_name, t.orig_name, t.last_modified FROM function_unit t";
        private const string ArtifactSelect = "SELECT t.id, t.name, t.content FROM artifact t";

        /// <summary>
        /// Used on every call; no connection is kept between calls, because each query opens and
        /// disposes one of its own.
        /// </summary>
        private readonly string connectionString;

        public SmvDbAccessor(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public Module GetModule(int moduleId)
        {
            // An empty list makes FirstOrDefault return null when no row has this id.
            return Query(ModuleSelect + " WHERE t.id = $1", ReadModule, moduleId).FirstOrDefault();
        }

        public Module GetModuleByName(string name, DateTime dateTime = default(DateTime), bool getByLastModified = false)
        {
            return ByName(ModuleSelect, "name", name, dateTime, getByLastModified, ReadModule);
        }

        public Module GetModuleByHash(string hash)
        {
            // Nothing here assumes the hash is unique: when several rows match, the one with the
            // lowest id is returned.
            return Query(ModuleSelect + " WHERE t.hash = $1 ORDER BY t.id", ReadModule, hash).FirstOrDefault();
        }

        public IEnumerable<Module> GetAllModules()
        {
            return Query(ModuleSelect + " ORDER BY t.id", ReadModule);
        }

        public IEnumerable<Module> SearchModules(string searchText)
        {
            // Case-insensitive substring match. strpos returns the 1-based position, or 0 when the
            // text is absent, so "SYS" matches "example.sys" at position 9. strpos takes no
            // pattern, so % and _ in the text are matched as they stand.
            return Query(ModuleSelect + " WHERE strpos(lower(t.name), lower($1)) > 0 ORDER BY t.id", ReadModule, searchText);
        }

        public IEnumerable<Artifact> GetArtifactsForModule(Module moduleObject)
        {
            // Only the module's id is used; its other fields are not compared with the stored row.
            return Linked(ArtifactSelect, "module_artifact", "artifact_id", "module_id", moduleObject.ModuleId, ReadArtifact);
        }

        /// <summary>
        /// Prints a line for each module, or for every module when modules is null.
        /// </summary>
        public void PrintModuleStatistics(IEnumerable<Module> modules = null)
        {
            // GetAllModules runs only when modules is null; an empty sequence prints nothing.
            foreach (Module module in modules ?? GetAllModules())
            {
                // One round trip per module. The three scalar subqueries always produce exactly
                // one row, which Single needs. count(*) is bigint in PostgreSQL, hence GetInt64.
                long[] counts = Query(
                    "SELECT (SELECT count(*) FROM module_compilation_unit WHERE module_id = $1), " +
                    "(SELECT count(*) FROM module_function_unit WHERE module_id = $1), " +
                    "(SELECT count(*) FROM module_artifact WHERE module_id = $1)",
                    r => new[] { r.GetInt64(0), r.GetInt64(1), r.GetInt64(2) },
                    module.ModuleId).Single();
                Console.WriteLine("Module {0} {1}: {2} compilation units, {3} function units, {4} artifacts",
                    module.ModuleId, module.Name, counts[0], counts[1], counts[2]);
            }
        }

        public IEnumerable<CompilationUnit> GetCompilationUnitsByModuleId(int moduleId)
        {
            // A compilation unit appears once for each link row that joins it to this module.
            return Linked(CompilationUnitSelect, "module_compilation_unit", "compilation_unit_id", "module_id", moduleId, ReadCompilationUnit);
        }

        public CompilationUnit GetCompilationUnit(int compilationUnitId)
        {
            return Query(CompilationUnitSelect + " WHERE t.id = $1", ReadCompilationUnit, compilationUnitId).FirstOrDefault();
        }

        /// <summary>
        /// Same lookup rules as GetModuleByName, applied to the path column.
        /// </summary>
        public CompilationUnit GetCompilationUnit(string compilationUnitPath, DateTime dateTime = default(DateTime), bool getByLastModified = false)
        {
            return ByName(CompilationUnitSelect, "path", compilationUnitPath, dateTime, getByLastModified, ReadCompilationUnit);
        }

        public IEnumerable<Artifact> GetArtifactsForCompilationUnit(CompilationUnit compilationUnit)
        {
            return Linked(ArtifactSelect, "compilation_unit_artifact", "artifact_id", "compilation_unit_id", compilationUnit.CompilationUnitId, ReadArtifact);
        }

        public FunctionUnit GetFunctionUnit(int functionUnitId)
        {
            return Query(FunctionUnitSelect + " WHERE t.id = $1", ReadFunctionUnit, functionUnitId).FirstOrDefault();
        }

        public FunctionUnit GetFunctionUnitByPureName(string pureName, DateTime dateTime = default(DateTime), bool getByLastModified = false)
        {
            return ByName(FunctionUnitSelect, "pure_name", pureName, dateTime, getByLastModified, ReadFunctionUnit);
        }

        public FunctionUnit GetFunctionUnitByOrigName(string origName, DateTime dateTime = default(DateTime), bool getByLastModified = false)
        {
            return ByName(FunctionUnitSelect, "orig_name", origName, dateTime, getByLastModified, ReadFunctionUnit);
        }

        public IEnumerable<FunctionUnit> GetFunctionUnitsByModuleId(int moduleId)
        {
            return Linked(FunctionUnitSelect, "module_function_unit", "function_unit_id", "module_id", moduleId, ReadFunctionUnit);
        }

        public IEnumerable<FunctionUnit> GetFunctionUnitsByCompilationUnitId(int compilationUnitId)
        {
            return Linked(FunctionUnitSelect, "compilation_unit_function_unit", "function_unit_id", "compilation_unit_id", compilationUnitId, ReadFunctionUnit);
        }

        public IEnumerable<Artifact> GetArtifactsForFunctionUnit(FunctionUnit functionUnit)
        {
            return Linked(ArtifactSelect, "function_unit_artifact", "artifact_id", "function_unit_id", functionUnit.FunctionUnitId, ReadArtifact);
        }

        public void InsertModule(Module moduleObject)
        {
            // ExecuteScalar hands back the RETURNING id, which is written into ModuleId for the
            // link inserts that follow. LastModified is sent as a 64-bit tick count, the form
            // ReadModule reads back.
            moduleObject.ModuleId = Execute("INSERT INTO module (name, hash, last_modified) VALUES ($1, $2, $3) RETURNING id",
                moduleObject.Name, moduleObject.Hash, moduleObject.LastModified.Ticks);
        }

        public void UpdateModule(Module moduleObject)
        {
            // Parameters are numbered by their position in the argument list, so the id goes first
            // to fill $1 even though the statement uses it last.
            Execute("UPDATE module SET name = $2, hash = $3, last_modified = $4 WHERE id = $1",
                moduleObject.ModuleId, moduleObject.Name, moduleObject.Hash, moduleObject.LastModified.Ticks);
        }

        public void DeleteModule(Module moduleObject)
        {
            // Only the module row is deleted here; no link table is touched by this statement.
            Execute("DELETE FROM module WHERE id = $1", moduleObject.ModuleId);
        }

        public void InsertModuleCompilationUnit(ModuleCompilationUnit moduleCompilationUnit)
        {
            // Both ids must already hold database ids, so both entities have to be inserted first;
            // an id that was never set is 0.
            Execute("INSERT INTO module_compilation_unit (module_id, compilation_unit_id) VALUES ($1, $2)",
                moduleCompilationUnit.ModuleId, moduleCompilationUnit.CompilationUnitId);
        }

        public void InsertModuleFunctionUnit(ModuleFunctionUnit moduleFunctionUnit)
        {
            Execute("INSERT INTO module_function_unit (module_id, function_unit_id) VALUES ($1, $2)",
                moduleFunctionUnit.ModuleId, moduleFunctionUnit.FunctionUnitId);
        }

        public void InsertModuleArtifact(ModuleArtifact moduleArtifact)
        {
            Execute("INSERT INTO module_artifact (module_id, artifact_id) VALUES ($1, $2)",
                moduleArtifact.ModuleId, moduleArtifact.ArtifactId);
        }

        public void InsertCompilationUnit(CompilationUnit compilationUnit)
        {
            // Like InsertModule: the returned id is written into the object so link rows can use
            // it.
            compilationUnit.CompilationUnitId = Execute("INSERT INTO compilation_unit (path, last_modified) VALUES ($1, $2) RETURNING id",
                compilationUnit.Path, compilationUnit.LastModified.Ticks);
        }

        public void UpdateCompilationUnit(CompilationUnit compilationUnit)
        {
            Execute("UPDATE compilation_unit SET path = $2, last_modified = $3 WHERE id = $1",
                compilationUnit.CompilationUnitId, compilationUnit.Path, compilationUnit.LastModified.Ticks);
        }

        public void DeleteCompilationUnit(CompilationUnit compilationUnit)
        {
            Execute("DELETE FROM compilation_unit WHERE id = $1", compilationUnit.CompilationUnitId);
        }

        public void InsertCompilationUnitFunctionUnit(CompilationUnitFunctionUnit compilationUnitFunctionUnit)
        {
            Execute("INSERT INTO compilation_unit_function_unit (compilation_unit_id, function_unit_id) VALUES ($1, $2)",
                compilationUnitFunctionUnit.CompilationUnitId, compilationUnitFunctionUnit.FunctionUnitId);
        }

        public void InsertCompilationUnitArtifact(CompilationUnitArtifact compilationUnitArtifact)
        {
            Execute("INSERT INTO compilation_unit_artifact (compilation_unit_id, artifact_id) VALUES ($1, $2)",
                compilationUnitArtifact.CompilationUnitId, compilationUnitArtifact.ArtifactId);
        }

        public void InsertFunctionUnit(FunctionUnit functionUnit)
        {
            // The returned id goes into FunctionUnitId; both names are sent as given, and a null
            // name is stored as NULL.
            functionUnit.FunctionUnitId = Execute("INSERT INTO function_unit (pure_name, orig_name, last_modified) VALUES ($1, $2, $3) RETURNING id",
                functionUnit.PureName, functionUnit.OrigName, functionUnit.LastModified.Ticks);
        }

        public void UpdateFunctionUnit(FunctionUnit functionUnit)
        {
            Execute("UPDATE function_unit SET pure_name = $2, orig_name = $3, last_modified = $4 WHERE id = $1",
                functionUnit.FunctionUnitId, functionUnit.PureName, functionUnit.OrigName, functionUnit.LastModified.Ticks);
        }

        public void DeleteFunctionUnit(FunctionUnit functionUnit)
        {
            Execute("DELETE FROM function_unit WHERE id = $1", functionUnit.FunctionUnitId);
        }

        public void InsertFunctionUnitArtifact(FunctionUnitArtifact functionUnitArtifact)
        {
            Execute("INSERT INTO function_unit_artifact (function_unit_id, artifact_id) VALUES ($1, $2)",
                functionUnitArtifact.FunctionUnitId, functionUnitArtifact.ArtifactId);
        }

        public void InsertArtifact(Artifact artifact)
        {
            // Content is sent as a byte array parameter, and a null Content as DBNull.
            artifact.ArtifactId = Execute("INSERT INTO artifact (name, content) VALUES ($1, $2) RETURNING id",
                artifact.Name, artifact.Content);
        }

        public void UpdateArtifact(Artifact artifact)
        {
            // The id is again the first argument so that it fills $1.
            Execute("UPDATE artifact SET name = $2, content = $3 WHERE id = $1",
                artifact.ArtifactId, artifact.Name, artifact.Content);
        }

        public void DeleteArtifact(Artifact artifact)
        {
            Execute("DELETE FROM artifact WHERE id = $1", artifact.ArtifactId);
        }

        private static Module ReadModule(IDataRecord r)
        {
            // Hash is read with an as cast, so a NULL hash becomes null; Name and the other fields
            // use typed getters. new DateTime(ticks) rebuilds the value that Insert and Update
            // stored as ticks.
            return new Module { ModuleId = r.GetInt32(0), Name = r.GetString(1), Hash = r[2] as string, LastModified = new DateTime(r.GetInt64(3)) };
        }

        private static CompilationUnit ReadCompilationUnit(IDataRecord r)
        {
            return new CompilationUnit { CompilationUnitId = r.GetInt32(0), Path = r.GetString(1), LastModified = new DateTime(r.GetInt64(2)) };
        }

        private static FunctionUnit ReadFunctionUnit(IDataRecord r)
        {
            // Both names use as casts, so either may come back null; the id and ticks use typed
            // getters.
            return new FunctionUnit { FunctionUnitId = r.GetInt32(0), PureName = r[1] as string, OrigName = r[2] as string, LastModified = new DateTime(r.GetInt64(3)) };
        }

        private static Artifact ReadArtifact(IDataRecord r)
        {
            // Name and Content are read with as casts, so a NULL in either column comes back as
            // null.
            return new Artifact { ArtifactId = r.GetInt32(0), Name = r[1] as string, Content = r[2] as byte[] };
        }

        /// <summary>
        /// Among the rows whose column holds value: the latest by LastModified when
        /// getByLastModified is set, else the one stored with dateTime when that is given, else
        /// the first stored.
        /// </summary>
        private T ByName<T>(string select, string column, string value, DateTime dateTime, bool getByLastModified, Func<IDataRecord, T> read)
        {
            // column is pasted into the SQL text, so it must be one of the fixed column names the
            // callers pass; only the value travels as parameter $1.
            string where = select + " WHERE t." + column + " = $1";
            // getByLastModified wins over dateTime: when both are given, dateTime is ignored. Rows
            // that tie on last_modified go to the lowest id.
            if (getByLastModified)
            {
                return Query(where + " ORDER BY t.last_modified DESC, t.id LIMIT 1", read, value).FirstOrDefault();
            }
            // A dateTime equal to default(DateTime), tick 0, means no date filter, so that one
            // instant cannot be searched for.
            if (dateTime != default(DateTime))
            {
                // Compares whole tick counts: a row stored at 100 ticks is found with 100 and not
                // with 99, so a time rounded to seconds finds nothing.
                return Query(where + " AND t.last_modified = $2 ORDER BY t.id LIMIT 1", read, value, dateTime.Ticks).FirstOrDefault();
            }
            // With no filter, the row with the lowest id is returned, or null when none matches.
            return Query(where + " ORDER BY t.id LIMIT 1", read, value).FirstOrDefault();
        }

        /// <summary>
        /// The rows of select that the link table joins to the owner's id.
        /// </summary>
        private List<T> Linked<T>(string select, string link, string idColumn, string ownerColumn, int ownerId, Func<IDataRecord, T> read)
        {
            // Every identifier comes from the callers' literals. For example,
            // GetFunctionUnitsByModuleId(7) joins function_unit t to module_function_unit l on
            // l.function_unit_id = t.id and keeps the rows where l.module_id = 7, ordered by id.
            return Query(select + " JOIN " + link + " l ON l." + idColumn + " = t.id WHERE l." + ownerColumn + " = $1 ORDER BY t.id", read, ownerId);
        }

        private List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] values)
        {
            // The using blocks close the reader first, then the command, then the connection.
            using (NpgsqlConnection connection = new NpgsqlConnection(this.connectionString))
            using (NpgsqlCommand command = Command(connection, sql, values))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                List<T> rows = new List<T>();
                // Every row is copied into the list before the reader and connection are disposed;
                // a lazily yielded sequence would be read after they were closed.
                while (reader.Read())
                {
                    rows.Add(read(reader));
                }
                return rows;
            }
        }

        /// <summary>
        /// Runs a statement; gives the id that an INSERT ... RETURNING id hands back, else 0.
        /// </summary>
        private int Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(this.connectionString))
            using (NpgsqlCommand command = Command(connection, sql, values))
            {
                // ExecuteScalar gives the first column of the first row: the RETURNING id for an
                // insert, and null for a statement that returns no rows, such as UPDATE or DELETE.
                object id = command.ExecuteScalar();
                // Unboxing with (int) needs the id to arrive as a 32-bit integer, the same type
                // GetInt32 reads in the Read methods.
                return id == null ? 0 : (int)id;
            }
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] values)
        {
            // The connection is opened here so every caller gets a ready command; the caller's
            // using block closes it.
            connection.Open();
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            foreach (object value in values)
            {
                // The parameters have no names and bind in order, so the first value fills $1, the
                // second $2, and so on; null is replaced with DBNull.Value, the ADO.NET marker for
                // SQL NULL.
                command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            }
            return command;
        }
    }
}
