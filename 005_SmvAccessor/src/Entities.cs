/*
 * Plain data classes for modules, compilation units, function units and artifacts, each with an
 * integer id, plus six link classes that each pair two such ids. SmvDbAccessor reads and writes
 * them, fills the id in on insert and stores LastModified as ticks.
 */
using System;

namespace SmvAccessor
{
    public class Module
    {
        /// <summary>
        /// Zero until InsertModule writes back the id the database returns; the link objects copy
        /// it from here, so insert the module before building its links.
        /// </summary>
        public int ModuleId { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        /// <summary>
        /// Kept in the database as DateTime.Ticks, so a value read back has
        /// DateTimeKind.Unspecified whatever Kind it had when stored.
        /// </summary>
        public DateTime LastModified { get; set; }
    }

    public class CompilationUnit
    {
        public int CompilationUnitId { get; set; }
        public string Path { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class FunctionUnit
    {
        public int FunctionUnitId { get; set; }
        public string PureName { get; set; }
        public string OrigName { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class Artifact
    {
        public int ArtifactId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ReadArtifact reads this with an as cast, so a NULL column comes back as null.
        /// </summary>
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// Link rows: each joins two entities that are already stored.
    /// </summary>
    public class ModuleCompilationUnit
    {
        public int ModuleId { get; set; }
        public int CompilationUnitId { get; set; }
    }

    public class ModuleFunctionUnit
    {
        public int ModuleId { get; set; }
        public int FunctionUnitId { get; set; }
    }

    public class ModuleArtifact
    {
        public int ModuleId { get; set; }
        public int ArtifactId { get; set; }
    }

    public class CompilationUnitFunctionUnit
    {
        public int CompilationUnitId { get; set; }
        public int FunctionUnitId { get; set; }
    }

    public class CompilationUnitArtifact
    {
        public int CompilationUnitId { get; set; }
        public int ArtifactId { get; set; }
    }

    public class FunctionUnitArtifact
    {
        public int FunctionUnitId { get; set; }
        public int ArtifactId { get; set; }
    }
}
